// Заглушка (stand-in): линии связи модемов-заглушек — COM-порт (пара pty от socat вместо кабеля)
// и сервер-ретранслятор TCP, который передаёт кадр модему с серийным номером из кадра.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Protocols;

namespace ModemStandIn
{
    public static class Links_Class
    {
        #region ============ SLIP ============
        public static byte[] Frame(List<byte> body)
        {
            var frame = new List<byte> { 0xC0 };
            foreach (byte b in body)
            {
                if (b == 0xC0) frame.AddRange(new byte[] { 0xDB, 0xDC });
                else if (b == 0xDB) frame.AddRange(new byte[] { 0xDB, 0xDD });
                else if (b == 0xC1) frame.AddRange(new byte[] { 0xDB, 0xDE });
                else frame.Add(b);
            }
            frame.Add(0xC1);
            return frame.ToArray();
        }

        private static byte[] Unescape(List<byte> raw)
        {
            var body = new List<byte>();
            for (int i = 0; i < raw.Count; i++)
            {
                if (raw[i] == 0xDB && i + 1 < raw.Count) body.Add(raw[++i] == 0xDC ? (byte)0xC0 : raw[i] == 0xDD ? (byte)0xDB : (byte)0xC1);
                else body.Add(raw[i]);
            }
            return body.ToArray();
        }

        // CRC кадров - функции классов протоколов
        public static readonly MODBUSCOM_Class MODBUS = new MODBUSCOM_Class();
        private static readonly VTP_Class VTP = new VTP_Class();

        /// <summary>
        /// Выделяет из буфера кадры C0 .. C1 (без C0 и C1, замены восстановлены)
        /// </summary>
        private static IEnumerable<byte[]> Frames(List<byte> buffer)
        {
            int start, end;
            while ((start = buffer.IndexOf(0xC0)) >= 0 && (end = buffer.IndexOf(0xC1, start)) > start)
            {
                byte[] body = Unescape(buffer.GetRange(start + 1, end - start - 1));
                buffer.RemoveRange(0, end + 1);
                yield return body;
            }
            if (buffer.IndexOf(0xC0) < 0) buffer.Clear();
        }
        #endregion

        #region ============ COM-ПОРТ ============
        /// <summary>
        /// Ответ модема на кадр COM-порта: двоичный протокол (A F CMD DATA CRC) или ВТП (20 03 73 N CMD DATA CRC16)
        /// </summary>
        public static byte[] AnswerSerial(SimModem_Class modem, byte[] f)
        {
            if (f.Length >= 7 && f[0] == 0x20 && f[1] == 0x03 && f[2] == 0x73)
            {
                byte[] data = new byte[0];
                bool crcOk = VTP.CalcCRC(f[..^2]) == (f[^2] | f[^1] << 8);
                byte err = crcOk ? modem.Command(f[4], f[5..^2], out data) : (byte)0x02;
                var body = new List<byte> { 0x20, 0x83, 0x73, f[3], err };
                body.AddRange(data);
                body.AddRange(BitConverter.GetBytes(VTP.CalcCRC(body.ToArray())));
                return Frame(body);
            }
            if (f.Length < 4 || f[0] != modem.Address) return null;
            return AnswerBinary(modem, f, 3);
        }

        /// <summary>
        /// Ответ на кадр двоичного протокола: заголовок запроса (последний байт - команда), ERR, DATA, CRC
        /// </summary>
        private static byte[] AnswerBinary(SimModem_Class modem, byte[] f, int header)
        {
            byte[] data = new byte[0];
            byte err = MODBUS.CalcCRC(f[..^1]) == f[^1] ? modem.Command(f[header - 1], f[header..^1], out data) : (byte)0x02;
            var answer = new List<byte>(f[..header]) { err };
            answer.AddRange(data);
            answer.Add(MODBUS.CalcCRC(answer.ToArray()));
            return Frame(answer);
        }

        /// <summary>
        /// Модем на COM-порте: принимает кадры (или текст AT для 1xSIM) и отвечает
        /// </summary>
        public static SerialPort StartSerial(string portName, SimModem_Class modem)
        {
            var port = new SerialPort(portName, 115200, Parity.None, 8, StopBits.One);
            port.Open();
            new Thread(() =>
            {
                var buffer = new List<byte>();
                var chunk = new byte[4096];
                string text = "";
                while (true)
                {
                    try
                    {
                        int n = port.Read(chunk, 0, chunk.Length);
                        if (modem.Model == "1xSIM")
                        {
                            text += Encoding.ASCII.GetString(chunk, 0, n);
                            string s;
                            while ((s = modem.CommandAT(ref text)) != null) port.Write(s);
                            continue;
                        }
                        buffer.AddRange(chunk.Take(n));
                        foreach (byte[] f in Frames(buffer).ToList())
                        {
                            byte[] a = AnswerSerial(modem, f);
                            if (a != null) port.Write(a, 0, a.Length);
                        }
                    }
                    catch (TimeoutException) { }
                    catch { return; }
                }
            }) { IsBackground = true }.Start();
            return port;
        }

        /// <summary>
        /// Пара pty от socat вместо кабеля: программа открывает portName, модем - portName + ".modem"
        /// </summary>
        public static Process StartPtyPair(string portName)
        {
            File.Delete(portName);
            File.Delete(portName + ".modem");
            Process socat = Process.Start("socat", "pty,raw,echo=0,link=" + portName + " pty,raw,echo=0,link=" + portName + ".modem");
            for (int i = 0; i < 100 && !(File.Exists(portName) && File.Exists(portName + ".modem")); i++) Thread.Sleep(50);
            return socat;
        }
        #endregion

        #region ============ СЕРВЕР ============
        /// <summary>
        /// Сервер на 127.0.0.1: кадр FF FF S0 S1 S2 S3 D3 CMD DATA CRC уходит модему с номером S3 S2 S1 S0 (как "075C14EF"),
        /// ответ: 8 байт заголовка, ERR, DATA, CRC. Неизвестному номеру ответа нет.
        /// </summary>
        public static TcpListener StartServer(int port, Dictionary<string, SimModem_Class> modems)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client;
                    try { client = listener.AcceptTcpClient(); }
                    catch { return; }
                    new Thread(() => ServeClient(client, modems)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        private static void ServeClient(TcpClient client, Dictionary<string, SimModem_Class> modems)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                var buffer = new List<byte>();
                var chunk = new byte[4096];
                int n;
                try
                {
                    while ((n = stream.Read(chunk, 0, chunk.Length)) > 0)
                    {
                        buffer.AddRange(chunk.Take(n));
                        foreach (byte[] f in Frames(buffer).ToList())
                        {
                            SimModem_Class modem;
                            if (f.Length < 9 || !modems.TryGetValue(Convert.ToHexString(f[2..6].Reverse().ToArray()), out modem)) continue;
                            byte[] a = AnswerBinary(modem, f, 8);
                            stream.Write(a, 0, a.Length);
                        }
                    }
                }
                catch { }
            }
        }
        #endregion
    }
}
