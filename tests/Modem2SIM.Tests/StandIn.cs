// Помощники тестов: пара pty с модемом-заглушкой, сырой конец pty, сравнение полей как в GetConfigurationFromExpander*
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Reflection;
using System.Threading;
using Commands;
using ModemStandIn;
using Protocols;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Modem2SIM.Tests
{
    /// <summary>
    /// A pty pair whose ends are Name and Name + ".modem".
    /// </summary>
    public sealed class PtyPort : IDisposable
    {
        /// <summary>
        /// The random suffix keeps pty names of different tests apart in the temp directory.
        /// </summary>
        public readonly string Name = Path.Combine(Path.GetTempPath(), "m2s-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        public readonly SimModem_Class Modem;
        private readonly Process Socat;
        private readonly SerialPort Other;

        /// <summary>Пара pty; с моделью - модем-заглушка на другом конце, без неё - другой конец открыт для сырых байтов</summary>
        public PtyPort(string model = null, string name = null)
        {
            Socat = Links_Class.StartPtyPair(Name);
            if (model != null)
            {
                Modem = new SimModem_Class(model, name);
                Other = Links_Class.StartSerial(Name + ".modem", Modem);
            }
            else
            {
                // The raw end runs at 115200, the same rate Window.Init uses.
                Other = new SerialPort(Name + ".modem", 115200);
                Other.Open();
            }
        }

        /// <summary>Ждёт count запросов на другом конце (до байта end: C1 кадра, CR команды AT) и отвечает тем, что построит answer</summary>
        public void ReplyLater(Func<byte[], byte[]> answer, byte end = 0xC1, int count = 1)
        {
            // Replies come from another thread, so the test thread can send the request and block
            // waiting for the answer.
            new Thread(() =>
            {
                for (int i = 0; i < count; i++)
                {
                    var request = new List<byte>();
                    while (!request.Contains(end)) request.Add((byte)Other.ReadByte());
                    byte[] a = answer(request.ToArray());
                    Other.Write(a, 0, a.Length);
                }
            }).Start();
        }

        public void Dispose()
        {
            // The pty process is killed and awaited so that the next test's pair does not meet the
            // old one.
            Other.Close();
            Socat.Kill();
            Socat.WaitForExit();
        }
    }

    public static class Window
    {
        private static readonly ModemCommandsClass Shared = new ModemCommandsClass();
        public static readonly VTP_Class VTP = new VTP_Class();

        /// <summary>
        /// Один ModemCommandsClass (и один VTP_Class) на все тесты, как CMD окна: порты классов протоколов статические,
        /// и обработчик приёма второго экземпляра забрал бы ответ. Режим и адрес - как после конструктора MainWindow
        /// </summary>
        public static ModemCommandsClass CMD(bool remote = false)
        {
            // Every call resets mode, LoadConfigFile and title, because the shared instance keeps
            // state from earlier tests.
            Shared.RemoteMode = remote;
            Shared.LoadConfigFile = false;
            Shared.ChangeModemTitle(0, 0xD3);
            return Shared;
        }

        /// <summary>Открытие COM-порта, как ConnectModem для выбранной модели</summary>
        public static ushort Init(ModemCommandsClass CMD, byte model, string port)
        {
            // Any model code other than 1, 2 or 3 opens the port as ISM.
            switch (model)
            {
                case 1: return CMD.InitCOMPortModem1xSIM(port, 115200, 8, 1, 0);
                case 2: return CMD.InitCOMPortModem2xSIM(port, 115200, 8, 1, 0);
                case 3: return CMD.InitCOMPortModemWiFi(port, 115200, 8, 1, 0);
                default: return CMD.InitCOMPortModemISM(port, 115200, 8, 1, 0);
            }
        }

        /// <summary>ChangeParams так, как их строит GetConfigurationFromExpander*</summary>
        public static bool[] ChangeParams(object current, object read)
        {
            // Both objects must be of the same type, since current's fields are read from read
            // too.
            FieldInfo[] fCurrent = current.GetType().GetFields();
            bool[] changed = new bool[fCurrent.Length];
            for (int i = 0; i < fCurrent.Length; i++)
                changed[i] = fCurrent[i].GetValue(current).ToString() != fCurrent[i].GetValue(read).ToString();
            return changed;
        }
    }
}
