// Поиск модема на одном COM-порте в фоновом потоке (для MainWindow.FindModem)
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Protocols
{
    /// <summary>
    /// Probes one port on a background thread started by the constructor. The caller shares
    /// ModemList and SearchComplete among several instances; each instance writes only its own
    /// ModemList slot, and any instance that finds a modem sets SearchComplete[0]. The caller gets
    /// the result by polling those arrays.
    /// </summary>
    public class ThreadFind_Class
    {
        /// <summary>
        /// Wait passed to COMPortReadMODBUS for each binary reply; DefTimeOut2 is the shorter wait
        /// used only for the AT reply.
        /// </summary>
        private const int DefTimeOut = 350;
        private const int DefTimeOut2 = 200;
        /// <summary>
        /// Each instance owns its own Find_Class, so parallel searches on different ports keep
        /// separate ports and frame headers.
        /// </summary>
        private Find_Class FIND = new Find_Class();
        private string PortName;
        private byte Index;
        private byte[] ModemList;
        private bool[] SearchComplete;
        private bool AutoFindWismo;

        /// <summary>
        /// Запускает поиск модема на порте; модель (1 - 1xSIM, 2 - 2xSIM, 3 - Wi-Fi, 4 - ISM, 0 - нет) пишется в ModemList[Index]
        /// </summary>
        public ThreadFind_Class(string _PortName, byte _Index, byte[] _ModemList, bool[] _SearchComplete, byte Addr, byte Func, bool _AutoFindWismo)
        {
            PortName = _PortName;
            Index = _Index;
            ModemList = _ModemList;
            SearchComplete = _SearchComplete;
            AutoFindWismo = _AutoFindWismo;
            // Address and function bytes go into the frame header, so every binary frame of the
            // probe carries them; they are set before the thread starts so the first frame already
            // uses them.
            FIND.TitleToModemMODBUS[0] = Addr;
            FIND.TitleToModemMODBUS[1] = Func;
            // The constructor returns at once; the result appears later in ModemList[Index]. The
            // background flag keeps an unfinished probe from holding the process open.
            Thread t = new Thread(Find);
            t.IsBackground = true;
            t.Start();
        }

        private void Find()
        {
            byte model = 0;
            // Opens the port with the last InitCOMPort argument 0 and then 1, and stops as soon as
            // a model is found. A setting whose port fails to open is skipped, so two open
            // failures leave model 0.
            for (int DtrRts = 0; DtrRts < 2 && model == 0; DtrRts++)
            {
                if (FIND.InitCOMPort(PortName, 115200, 8, 1, DtrRts) != 0) continue;
                // Any exception during the exchange is swallowed and leaves model 0 for this
                // attempt. The port is closed after each attempt either way.
                try { model = FindModel(); }
                catch { }
                FIND.CloseCOMPort();
            }
            // The slot is written once, after all attempts, so a caller that prefills it with a
            // value such as 255 can tell pending from finished; 0 means no modem.
            // SearchComplete[0] is only ever set to true here, never reset.
            ModemList[Index] = model;
            if (model != 0) SearchComplete[0] = true;
        }

        /// <summary>
        /// Определение модели, как ModemCommandsClass.ConfigurationModeRemote и ConfigurationMode1xSIM
        /// </summary>
        private byte FindModel()
        {
            byte[] Data = null;
            byte StatusCode = 0xFF;
            // Sends command 0x07 up to three times until a status of 0 arrives, so one lost answer
            // does not end the probe.
            for (int K = 0; K < 3 && StatusCode != 0; K++)
            {
                FIND.COMPortWriteMODBUS(0x07);
                StatusCode = FIND.COMPortReadMODBUS(DefTimeOut, out Data);
            }
            if (StatusCode == 0 && Data.Length > 0)
            {
                // A first reply byte of 1 leads to a login before the queries: 0x08, then 0x12
                // with four random bytes. The reply's first four bytes and the random value go
                // through CalcPSW, and 0x55 sends the result. A non-zero status at any step
                // returns 0. Any other first byte skips straight to the queries.
                if (Data[0] == 1)
                {
                    FIND.COMPortWriteMODBUS(0x08);
                    if (FIND.COMPortReadMODBUS(DefTimeOut, out Data) != 0) return 0;
                    var arr = new byte[4];
                    RandomNumberGenerator.Fill(arr);
                    FIND.COMPortWriteMODBUS(0x12, arr);
                    if (FIND.COMPortReadMODBUS(DefTimeOut, out Data) != 0) return 0;
                    // ToInt32 needs at least four reply bytes; a shorter reply throws, which Find
                    // catches as "no model".
                    int psw = Find_Class.CalcPSW(BitConverter.ToInt32(arr, 0), BitConverter.ToInt32(Data, 0));
                    FIND.COMPortWriteMODBUS(0x55, BitConverter.GetBytes(psw));
                    if (FIND.COMPortReadMODBUS(DefTimeOut, out Data) != 0) return 0;
                }
                // Sends each query with 0x16 in turn; the first one answered with status 0 gives
                // the model as index + 2, so PIN1? gives 2, MODE? gives 3 and FREQ? gives 4. The
                // order decides the result if a modem would answer more than one query.
                string[] names = { "PIN1?", "MODE?", "FREQ?" };
                for (byte i = 0; i < names.Length; i++)
                {
                    FIND.COMPortWriteMODBUS(0x16, Encoding.ASCII.GetBytes(names[i]));
                    if (FIND.COMPortReadMODBUS(DefTimeOut, out Data) == 0) return (byte)(i + 2);
                }
            }
            // Runs only when the binary probe found nothing and auto-detection is on. Ten spaces
            // are sent as AT text, and a reply containing lowercase "wismo" gives model 1.
            if (AutoFindWismo)
            {
                string DataS;
                FIND.COMPortWriteAT("          ", false);
                if (FIND.COMPortReadAT(DefTimeOut2, false, out DataS) == 0 && DataS.IndexOf("wismo") != -1) return 1;
            }
            return 0;
        }
    }
}
