// Заглушка (stand-in): запуск модемов-заглушек и сервера-ретранслятора из командной строки.
//   --modem PORT MODEL [NAME]    модем (1xSIM, 2xSIM, Wi-Fi, ISM) за парой pty: программа открывает PORT
//   --server PORT                сервер-ретранслятор на 127.0.0.1:PORT
//   --remote SERIAL MODEL [NAME] модем за сервером с серийным номером SERIAL (8 шестнадцатеричных цифр)
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace ModemStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var socats = new List<Process>();
            var remote = new Dictionary<string, SimModem_Class>();
            int server = 0;
            var signals = new List<PosixSignalRegistration>();
            foreach (PosixSignal signal in new[] { PosixSignal.SIGINT, PosixSignal.SIGTERM, PosixSignal.SIGHUP })
                signals.Add(PosixSignalRegistration.Create(signal, c => socats.ForEach(p => p.Kill())));
            for (int i = 0; i < args.Length; i++)
            {
                string name = i + 3 < args.Length && !args[i + 3].StartsWith("--") ? args[i + 3] : null;
                switch (args[i])
                {
                    case "--modem":
                        socats.Add(Links_Class.StartPtyPair(args[i + 1]));
                        Links_Class.StartSerial(args[i + 1] + ".modem", new SimModem_Class(args[i + 2], name));
                        Console.WriteLine("Модем " + args[i + 2] + ": " + args[i + 1]);
                        break;
                    case "--server":
                        server = Convert.ToInt32(args[i + 1]);
                        continue;
                    case "--remote":
                        remote[args[i + 1].ToUpper()] = new SimModem_Class(args[i + 2], name);
                        Console.WriteLine("Модем " + args[i + 2] + " за сервером: " + args[i + 1]);
                        break;
                    default:
                        continue;
                }
                i += name == null ? 2 : 3;
            }
            if (server != 0)
            {
                Links_Class.StartServer(server, remote);
                Console.WriteLine("Сервер: 127.0.0.1:" + server);
            }
            Thread.Sleep(Timeout.Infinite);
            GC.KeepAlive(signals);
        }
    }
}
