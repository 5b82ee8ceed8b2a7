// Ошибки, на которых стоит обмен с модемом: плохие начало, конец, заголовок, CRC, номер кадра в ответе
// и коды ошибок модема (0x08 -> 13, 0x01 -> 11) в MODBUSCOM_Class, MODBUSTCP_Class, VTP_Class и Find_Class;
// ответ сервера двумя сегментами, ERROR вместо OK в AT, ошибки диапазона LTE, обработчики приёма и таймера при повторных чтениях
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Commands;
using ModemStandIn;
using Protocols;
using Xunit;

namespace Modem2SIM.Tests
{
    /// <summary>
    /// Each test drives one reader against a scripted answer and checks the number it returns, so
    /// the expected codes here are the contract of those readers.
    /// </summary>
    public class ErrorTests
    {
        /// <summary>Ответ на сырой кадр запроса с ошибкой fault (MODBUS: A F CMD ERR; TCP: 8 байт заголовка, ERR; VTP: 20 83 73 N ERR)</summary>
        private static byte[] Answer(byte[] request, string protocol, string fault)
        {
            var body = new List<byte>();
            // The VTP header is 0x20, 0x83, 0x73 and then the frame number copied from request
            // byte 4. "title" changes 0x83 to 0x84, and "number" answers with that byte plus one,
            // so the reader sees a reply to another frame.
            if (protocol == "VTP") body.AddRange(new byte[] { 0x20, fault == "title" ? (byte)0x84 : (byte)0x83, 0x73, (byte)(request[4] + (fault == "number" ? 1 : 0)) });
            else if (protocol == "TCP") body.AddRange(request.Skip(1).Take(8));
            else body.AddRange(new byte[] { (byte)(request[1] ^ (fault == "title" ? 1 : 0)), request[2], request[3] });
            // Status byte: 0x08 or 0x01 simulates a modem error, and 0 is a plain answer. Every
            // other fault, including "split" and "short", gets 0 here.
            body.Add(fault == "err08" ? (byte)0x08 : fault == "err01" ? (byte)0x01 : (byte)0);
            if (fault == "short") body.Add(5);                              // один байт данных там, где ждут два
            // The VTP checksum is two bytes from Window.VTP.CalcCRC over the body. "crc" flips its
            // lowest bit, so the frame's length and markers stay valid. The MODBUS and TCP branch
            // instead adds one to a one-byte checksum.
            if (protocol == "VTP") body.AddRange(BitConverter.GetBytes((ushort)(Window.VTP.CalcCRC(body.ToArray()) ^ (fault == "crc" ? 1 : 0))));
            else body.Add((byte)(Links_Class.MODBUS.CalcCRC(body.ToArray()) + (fault == "crc" ? 1 : 0)));
            // Corruption of the start and end bytes is applied after framing, so the body and
            // checksum inside stay correct. Only the marker check can fail.
            byte[] frame = Links_Class.Frame(body);
            if (fault == "start") frame[0] = 0xAA;
            if (fault == "end") frame[frame.Length - 1] = 0xAA;
            return frame;
        }

        /// <summary>
        /// Expected codes: bad start 1, bad end 2, bad header 3, wrong frame number 4 (VTP only),
        /// bad checksum 5, modem error 0x08 gives 13 and 0x01 gives 11.
        /// </summary>
        [Theory]
        [InlineData("MODBUS", "start", 1)]
        [InlineData("MODBUS", "end", 2)]
        [InlineData("MODBUS", "title", 3)]
        [InlineData("MODBUS", "crc", 5)]
        [InlineData("MODBUS", "err08", 13)]
        [InlineData("MODBUS", "err01", 11)]
        [InlineData("VTP", "start", 1)]
        [InlineData("VTP", "end", 2)]
        [InlineData("VTP", "title", 3)]
        [InlineData("VTP", "number", 4)]
        [InlineData("VTP", "crc", 5)]
        [InlineData("VTP", "err08", 13)]
        [InlineData("VTP", "err01", 11)]
        [InlineData("FindMODBUS", "start", 1)]
        [InlineData("FindMODBUS", "end", 2)]
        [InlineData("FindMODBUS", "title", 3)]
        [InlineData("FindMODBUS", "crc", 5)]
        [InlineData("FindMODBUS", "err08", 13)]
        [InlineData("FindMODBUS", "err01", 11)]
        [InlineData("FindVTP", "start", 1)]
        [InlineData("FindVTP", "end", 2)]
        [InlineData("FindVTP", "title", 3)]
        [InlineData("FindVTP", "number", 4)]
        [InlineData("FindVTP", "crc", 5)]
        [InlineData("FindVTP", "err08", 13)]
        [InlineData("FindVTP", "err01", 11)]
        public void SerialReadersRejectBadAnswersAndMapModemErrors(string reader, string fault, int code)
        {
            // No model is given, so the other end of the pty stays raw and only the scripted
            // answer is sent.
            using (var pty = new PtyPort())
            {
                // The reply thread is started before the write and blocks until the request's 0xC1
                // arrives. Readers whose name ends in "VTP" get VTP frames and all others get
                // MODBUS frames.
                pty.ReplyLater(request => Answer(request, reader.EndsWith("VTP") ? "VTP" : "MODBUS", fault));
                byte[] Data;
                if (reader == "MODBUS")
                {
                    ModemCommandsClass CMD = Window.CMD();
                    CMD.InitCOMPortModem2xSIM(pty.Name, 115200, 8, 1, 0);
                    // ConfigurationMode reports the reader code with 0x100 set. For example, "crc"
                    // gives 0x105 and "err01" gives 0x10B.
                    Assert.Equal(0x100 | code, CMD.ConfigurationMode(2, true));
                }
                else if (reader == "VTP")
                {
                    Window.VTP.InitCOMPort(pty.Name, 115200, 8, 1, 0);
                    Window.VTP.COMPortWrite(0x07);
                    // Calling the reader directly returns the bare code without the 0x100 flag.
                    Assert.Equal(code, Window.VTP.COMPortRead(350, out Data));
                }
                else
                {
                    var FIND = new Find_Class();
                    FIND.InitCOMPort(pty.Name, 115200, 8, 1, 0);
                    if (reader == "FindVTP") FIND.COMPortWriteVTP(0x07);
                    else FIND.COMPortWriteMODBUS(0x07);
                    Assert.Equal(code, reader == "FindVTP" ? FIND.COMPortReadVTP(350, out Data) : FIND.COMPortReadMODBUS(350, out Data));
                    FIND.CloseCOMPort();
                }
            }
        }

        [Theory]
        [InlineData("start", 1)]
        [InlineData("end", 2)]
        [InlineData("crc", 5)]
        [InlineData("err08", 13)]
        [InlineData("err01", 11)]
        [InlineData("split", 0)]        // верный ответ без данных двумя сегментами TCP: кадр собран, "нет данных" - 0x100
        public void ServerReaderRejectsBadAnswersAndMapsModemErrors(string fault, int code)
        {
            // Port 0 lets the system choose a free port, which is read back from LocalEndpoint on
            // connect.
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            // The thread serves exactly one client and answers exactly one request.
            new Thread(() =>
            {
                using (TcpClient client = server.AcceptTcpClient())
                {
                    NetworkStream stream = client.GetStream();
                    var request = new List<byte>();
                    while (!request.Contains(0xC1)) request.Add((byte)stream.ReadByte());
                    // For TCP, Answer copies request bytes 1 to 8 as the header, so the reply
                    // echoes the request's address part.
                    byte[] a = Answer(request.ToArray(), "TCP", fault);
                    int part = fault == "split" ? a.Length / 2 : a.Length;      // "split": вторая половина через 300 мс
                    stream.Write(a, 0, part);
                    // The second half arrives 300 ms later, well inside the 2000 ms timeout set
                    // below. The reader must keep collecting until the frame is complete.
                    Thread.Sleep(fault == "split" ? 300 : 0);
                    stream.Write(a, part, a.Length - part);
                    // The connection stays open for 500 ms after the answer, so the client is not
                    // closed while the reader is still parsing.
                    Thread.Sleep(500);
                }
            }).Start();
            // The shared instance is switched to remote mode. The finally block switches it back,
            // because the other tests reuse it.
            ModemCommandsClass CMD = Window.CMD(true);
            try
            {
                Assert.Equal(0, CMD.RemoteServerConnect("127.0.0.1", ((IPEndPoint)server.LocalEndpoint).Port.ToString()));
                CMD.SetAddr(new byte[] { 0x07, 0x5C, 0x14, 0xEF });
                CMD.SetTimeOut(2000);
                byte type = 0;
                // "split" gets status 0 and no corruption, so the expected value is 0x100 with a
                // zero code.
                Assert.Equal(0x100 | code, CMD.ConfigurationModeRemote(true, ref type));
            }
            finally
            {
                CMD.Disconnect();
                CMD.RemoteMode = false;
                server.Stop();
            }
        }

        [Fact]
        public void LteRangeErrorsAreReturned()
        {
            using (var pty = new PtyPort())
            {
                ModemCommandsClass CMD = Window.CMD();
                CMD.InitCOMPortModem2xSIM(pty.Name, 115200, 8, 1, 0);
                // The "short" answer carries one data byte where two are expected.
                pty.ReplyLater(request => Answer(request, "MODBUS", "short"));
                byte Mode, Band;
                // Only the high byte is checked. GetRangeLTE puts the error kind there.
                Assert.Equal(3, CMD.GetRangeLTE(out Mode, out Band) >> 8);                  // "Ошибка чтения конфигурации"
                // Three "err08" replies are queued, one for each request the save sends before it
                // gives up.
                pty.ReplyLater(request => Answer(request, "MODBUS", "err08"), count: 3);     // диапазон LTE (0x32) не принят
                var conf = new ModemCommandsClass.Modem2xSIMConfiguration();
                conf.ON4G = "1";
                // All 29 flags are false, so only what SaveModem2xSIMConfiguration itself sends
                // for ON4G is exercised.
                CMD.ChangeParams = new bool[29];
                Assert.Equal(3, CMD.SaveModem2xSIMConfiguration(conf) >> 8);                // без сохранения (0x20)
                CMD.CloseCOMPortModem2xSIM();
            }
        }

        [Theory]
        [InlineData("AT")]
        [InlineData("FindAT")]
        public void AtReadersTakeOnlyOkAsConfirmation(string reader)
        {
            // The reply thread waits for a CR (0x0D) instead of 0xC1, because AT commands end with
            // a carriage return.
            using (var pty = new PtyPort())
            {
                // ERROR на первую команду; чуть позже, чем читатель подпишется на приём после записи
                pty.ReplyLater(request => { Thread.Sleep(50); return Encoding.ASCII.GetBytes("ERROR\r\n> "); }, 0x0D);
                if (reader == "AT")
                {
                    ModemCommandsClass CMD = Window.CMD();
                    CMD.InitCOMPortModem1xSIM(pty.Name, 115200, 8, 1, 0);
                    // The save stops at the first ERROR. The result carries 5 in the high byte and
                    // 7 in the low byte.
                    Assert.Equal(0x507, CMD.SaveModem1xSIMConfiguration(new ModemCommandsClass.Modem1xSIMConfiguration()));
                    CMD.CloseCOMPortModem1xSIM();
                }
                else
                {
                    var FIND = new Find_Class();
                    FIND.InitCOMPort(pty.Name, 115200, 8, 1, 0);
                    FIND.COMPortWriteAT("PIN=1234", true);
                    string DataS;
                    // For the Find reader, an ERROR answer gives 7 instead of success.
                    Assert.Equal(7, FIND.COMPortReadAT(350, true, out DataS));
                    FIND.CloseCOMPort();
                }
            }
        }

        /// <summary>
        /// Looks up a private or static field by its exact name through reflection. A misspelled
        /// name makes GetField return null, and the call throws.
        /// </summary>
        internal static object Field(object owner, string name)
        {
            return owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).GetValue(owner);
        }

        /// <summary>Сколько раз подписаны обработчики handlers у порта или таймера читателя (поле field)</summary>
        private static int Handlers(object reader, string field, string handlers)
        {
            // The invocation list length is the number of times the handler delegate was
            // subscribed. For example, two subscriptions left from two reads would give 2.
            return ((Delegate)Field(Field(reader, field), handlers)).GetInvocationList().Length;
        }

        [Fact]
        public void ReadersSubscribeTheirHandlersOnlyOnce()
        {
            ModemCommandsClass CMD = Window.CMD();
            var MODBUS = (MODBUSCOM_Class)Field(CMD, "MODBUS");
            var AT = (AT_Class)Field(CMD, "AT");
            var LAN = (MODBUSTCP_Class)Field(CMD, "LAN");
            var FIND = new Find_Class();
            byte[] Data = null;
            string DataS = null;
            // No port is opened, so each call runs the subscribe and timeout path twice. A reader
            // that subscribes on every read would end with 2.
            for (int i = 0; i < 2; i++)                                   // без ответа: каждое чтение кончается тайм-аутом
            {
                MODBUS.COMPortRead(20, ref Data);
                Window.VTP.COMPortRead(20, out Data);
                AT.COMPortRead(20, false, ref DataS);
                LAN.ReadTCP(20, out Data);
                FIND.COMPortReadMODBUS(20, out Data);
                FIND.COMPortReadVTP(20, out Data);
                FIND.COMPortReadAT(20, false, out DataS);
            }
            // LAN is left out of this loop because it reads from TCP and has no serial port field.
            // It is still checked for its watchdog timer.
            foreach (object reader in new object[] { MODBUS, Window.VTP, AT, FIND })
                Assert.Equal(1, Handlers(reader, "_serialPort", "_dataReceived"));
            foreach (object reader in new object[] { MODBUS, Window.VTP, AT, LAN, FIND })
                Assert.Equal(1, Handlers(reader, "WatchdogTimer", "_onIntervalElapsed"));
        }
    }
}
