/*
 * Runs configuration sessions with several modem models over three transports. The AT object
 * serves model 1, the MODBUS object serves models 2 to 4, and the LAN object is used by the remote
 * entry point and whenever RemoteMode is set. A session opens a port, enters configuration mode
 * through a random-key password handshake, reads parameters with NAME? queries, writes NAME=value
 * commands with per-parameter retries, and ends with a save command. Results are 16-bit codes
 * built by _err: the high byte names the stage and the low byte carries the transport status. All
 * methods share the scratch fields Data, DataS and StatusCode and the progress counter pbRefresh,
 * so each call overwrites what the previous one left there.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Protocols;

namespace Commands
{
    /// <summary>
    /// A caller picks a model number from the dispatch switches (1 = 1xSIM, 2 = 2xSIM, 3 = WiFi, 4
    /// = ISM) and opens the matching COM port. It then calls ConfigurationMode with true, then the
    /// Get or Save methods, and can end the session with ConfigurationMode(false), which sends the
    /// reset command. One instance holds one object of each transport, and every method works on
    /// that shared state.
    /// </summary>
    public class ModemCommandsClass
    {
        #region COMMANDS
        /// <summary>
        /// These are command bytes passed as the first argument of every WriteTCP or COMPortWrite
        /// call. They are public and writable, so changing one affects every later request made by
        /// this instance.
        /// </summary>
        public byte CMD_GO_CONFIG = 0x12;
        public byte CMD_GO_ACCESS = 0x08;
        public byte CMD_CHECK_MODE = 0x07;
        /// <summary>
        /// CheckConnectWiFi, CheckConnect2xSIM and CheckConnectISM compare the first reply byte to
        /// these fields. The three hold the same value, so that byte test alone does not tell the
        /// models apart, and each check follows it with a model-specific query.
        /// </summary>
        public byte CONFIG_MODE_WF = 0x82;
        public byte CONFIG_MODE_2S = 0x82;
        public byte CONFIG_MODE_ISM = 0x82;
        public byte CMD_PWD = 0x55;
        public byte CMD_RESET = 0x0f;
        /// <summary>
        /// This is the request sent by the three requisites readers; the reply is the tagged text
        /// parsed into ModemInfo.
        /// </summary>
        public byte CMD_SEND_REKV = 0x00;
        public byte CMD_PARAM = 0x16;
        public byte CMD_SAVE_CONFIG = 0x20;
        /// <summary>
        /// ConfigurationMode1xSIM sends this as text through the AT transport to enter
        /// configuration mode; it counts as accepted only if the reply contains "wismo".
        /// </summary>
        public String CMD_GO_ACCESS_1xSIM = "          ";
        /// <summary>
        /// This text command makes the 1xSIM modem list its settings. GetModem1xSIMConfiguration
        /// parses the reply as NAME [value] entries.
        /// </summary>
        public String CMD_LIST = "LIST";
        #endregion

        #region HELPERS
        /// <summary>
        /// This is the read timeout for every MODBUS read. DefTimeOut2 is used only for AT reads,
        /// and TCP reads use TimeOutTCP instead.
        /// </summary>
        private const int DefTimeOut = 350;
        private const int DefTimeOut2 = 200;
        /// <summary>
        /// This progress counter is raised in steps during handshakes, reads and writes, and some
        /// exits set it to 100. It is a byte and no method resets it at its start, so it keeps
        /// growing from whatever value the caller left and wraps past 255.
        /// </summary>
        public byte pbRefresh = 0;
        /// <summary>
        /// Order matters here. The read and save loops pair index i of this array with
        /// ParamValue[i], ChangeParams[i] and a fixed struct field, so inserting or reordering a
        /// name shifts every field after it. Reads query all 37 names; saves send only the first
        /// 29.
        /// </summary>
        public string[] ConfigCommand2xSIM = { "PIN1", "APN1", "USR1", "PWD1", "PIN2", "APN2", "USR2", "PWD2", "DNS1", "PRT1", "DNS2", "PRT2", "DNS3", "PRT3", "MUX1", "TIMS", "BAUD", "UPDM", "UPDP", "TRDC", "CGPS", "OO2G", "OO3G", "OO4G", "OPR1", "OPR2", "SIOT", "SCAN", "CSSL", "SCN1", "SCN2", "SCN3", "SCN4", "SCN5", "SCN6", "SCN7", "SCN8" };
        /// <summary>
        /// The 25 names are used in this order by both the WiFi read loop and the WiFi save loop.
        /// The index of a name is also the index of its ParamValue slot, its ChangeParams flag and
        /// its struct field.
        /// </summary>
        public string[] ConfigCommandWiFi = { "MODE", "DHCP", "DHSV", "ATWM", "SERV", "CLNT", "UPDM", "UPDP", "ATWA", "ATIP", "ATSN", "ATGW", "KWEP", "KWPA", "DNS1", "PRT1", "DNS2", "PRT2", "DNS3", "PRT3", "TIMS", "BAUD", "TRDC", "SRV1", "SRV2" };
        /// <summary>
        /// The position of a name found in the LIST reply picks its ParamValue slot. The save loop
        /// sends the names in the same order.
        /// </summary>
        private string[] ConfigCommand1xSIM = { "PIN", "APN", "USER", "PASS", "IP", "PORT", "TIM", "BAUD" };
        /// <summary>
        /// Index 0 maps to FREQ and index 1 to TRDC in both ISM loops and in ChangeParams.
        /// </summary>
        private string[] ConfigCommandISM = { "FREQ", "TRDC" };
        /// <summary>
        /// These are the two-letter tags of the requisites reply. The position of a tag picks the
        /// ModemInfo field, in the order verTextProperties, nameMake, verBoard, verLoader,
        /// verApplication, dateRecord, dateConfig.
        /// </summary>
        private string[] SensorInfoStr = { "tr", "hd", "hp", "bv", "av", "ad", "dc" };
        private VTP_Class VTP = new VTP_Class();
        /// <summary>
        /// This is the serial transport for the entry, reset and check methods of models 2 to 4.
        /// The requisites, parameter and LTE methods also use it when RemoteMode is false.
        /// </summary>
        private MODBUSCOM_Class MODBUS = new MODBUSCOM_Class();
        /// <summary>
        /// This TCP transport is used by the DEBUG-region methods, by ConfigurationModeRemote, and
        /// by the requisites, parameter and LTE methods whenever RemoteMode is true.
        /// </summary>
        private MODBUSTCP_Class LAN = new MODBUSTCP_Class();
        /// <summary>
        /// This object is used only by the 1xSIM methods.
        /// </summary>
        private AT_Class AT = new AT_Class();
        /// <summary>
        /// This object opens the search port, and its TitleToModemMODBUS array is kept in step with
        /// MODBUS by ChangeModemTitle.
        /// </summary>
        private Find_Class FIND = new Find_Class();
        /// <summary>
        /// This is a zero-length payload for commands that carry no data. Several reads also pass
        /// it as their reply buffer.
        /// </summary>
        private byte[] NoData = new byte[0];
        /// <summary>
        /// This is the timeout for every LAN.ReadTCP in this class. It starts at 500 and is changed
        /// only through SetTimeOut.
        /// </summary>
        private int TimeOutTCP = 500;
        /// <summary>
        /// This reply buffer is shared by all methods and replaced by each read, so a reply must be
        /// used before the next request.
        /// </summary>
        private byte[] Data;
        private string DataS;
        /// <summary>
        /// This holds the last transport status, where 0 means success. The parameter and LTE loops
        /// treat 11 and 12 as a final answer that is not retried.
        /// </summary>
        private byte StatusCode;
        /// <summary>
        /// This holds composite _err codes returned by sub-methods and passed on unchanged.
        /// </summary>
        private UInt16 StatusCodeF;
        /// <summary>
        /// This flag picks the transport in the requisites, parameter and LTE methods: false uses
        /// MODBUS, true uses LAN. The entry, reset and CheckConnect methods of each model ignore
        /// it.
        /// </summary>
        public bool RemoteMode = false;
        /// <summary>
        /// These per-index flags are read by the three save loops. A false entry skips that
        /// parameter unless LoadConfigFile is true. A null or too short array throws inside an
        /// empty catch, so the filter is bypassed and the parameter is sent.
        /// </summary>
        public bool[] ChangeParams;
        /// <summary>
        /// When true, the save loops send every parameter whatever ChangeParams holds.
        /// </summary>
        public bool LoadConfigFile = false;
        /// <summary>
        /// Registration happens once per process, before any instance exists. Without it,
        /// Encoding.GetEncoding(1251) throws on .NET Core-based runtimes, and each requisites
        /// reader would end in _err(4).
        /// </summary>
        static ModemCommandsClass() { Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); }  // cp1251 для реквизитов
        #endregion

        #region DEBUG

        /// <summary>
        /// This fixed debug sequence stores a hard-coded serial and connects to a fixed endpoint.
        /// It sends command 0 with a null payload, waits for a reply with a timeout of 500 * 10 =
        /// 5000, and closes; every status byte it gets is discarded.
        /// </summary>
        public void Conn()
        {
            byte[] serial = { 0x07, 0x5C, 0x14, 0xEF };
            // Array.Reverse works in place, so LAN receives the literal with its first byte last.
            Array.Reverse(serial);
            LAN.serial = serial;

            byte st;
            st = LAN.Connect("192.168.1.1", "4001");
            st = LAN.WriteTCP(0, null);
            byte[] data;
            st = LAN.ReadTCP(500 * 10, out data);

            LAN.CloseClient();
        }
        /// <summary>
        /// This opens the TCP link used by ConfigurationModeRemote and by every method that honours
        /// RemoteMode. It returns the transport status byte itself, not an _err code.
        /// </summary>
        public byte RemoteServerConnect(string _ipAddr, string _port)
        {
            byte st = LAN.Connect(_ipAddr, _port);
            return st;
        }
        public void RemoteServerClose()
        {
            LAN.CloseClient();
        }
        /// <summary>
        /// The LAN result is passed through unchanged as a byte.
        /// </summary>
        public byte CheckConnect()
        {
            return LAN.CheckConnect();
        }
        /// <summary>
        /// The parameter loops call the same LAN.Reconnect after three failed remote attempts. This
        /// wrapper exposes it to callers directly.
        /// </summary>
        public byte Reconnect()
        {
            return LAN.Reconnect();
        }
        public byte Disconnect()
        {
            return LAN.Disconnect();
        }
        /// <summary>
        /// The caller's array is reversed in place before it is stored, so the caller's own array
        /// stays reversed after the call.
        /// </summary>
        public void SetAddr(byte[] serial)
        {
            Array.Reverse(serial);
            LAN.serial = serial;
        }
        /// <summary>
        /// The new value applies to every later TCP read of this instance, including the remote
        /// handshake and all remote parameter loops.
        /// </summary>
        public void SetTimeOut(int timeOut)
        {
            TimeOutTCP = timeOut;
        }
        #endregion

        #region UNIVERSAL
        /// <summary>
        /// Переводит модем в режим конфигурации (дистанционная конфигурация)
        /// </summary>
        /// <returns>Код типа: bbbbbbbb (b - byte)
        /// bbbbbbbb - код ошибки</returns>
        public UInt16 ConfigurationModeRemote(bool mode, ref byte type)
        {
            // Any exception ends in the catch below, which returns _err(255) = 0xFF00 with type
            // reset to 0. One example is a reply shorter than four bytes reaching
            // BitConverter.ToInt32.
            try
            {
                // type stays 0 unless a probe query further down succeeds.
                type = 0;
                if (mode)
                {
                    // Пробуем в режим перейти и проверить
                    pbRefresh += 20;
                    // Write results are never checked in this class; each step is judged only by
                    // the status of the read that follows it. This request asks for the current
                    // mode, and the first byte of the reply decides whether the access steps run.
                    LAN.WriteTCP(CMD_CHECK_MODE, NoData);
                    StatusCode = LAN.ReadTCP(TimeOutTCP, out Data);
                    if (StatusCode != 0)
                        return _err(1, StatusCode);

                    // A reply that is empty but has a zero status is still rejected here before
                    // Data[0] is read, and is reported as _err(1, 0) = 0x0100.
                    if (Data.Length == 0)
                        return _err(1, StatusCode);

                    // A first byte of 1 runs the access, key and password steps. Any other value
                    // goes straight to type detection.
                    if (Data[0] == 1)
                    {
                        // Если не в режиме, вводим модем в режим конфигурации
                        LAN.WriteTCP(CMD_GO_ACCESS, NoData);
                        StatusCode = LAN.ReadTCP(TimeOutTCP, out Data);
                        pbRefresh += 20;
                        if (StatusCode != 0)
                        {
                            return _err(1, StatusCode);
                        }

                        // Получение случайной последовательности bytes
                        var arr = new byte[4];
                        // A fresh random key is drawn for each entry. The same four bytes are the
                        // payload of CMD_GO_CONFIG, and MyKey is those bytes read as an Int32 in
                        // machine byte order.
                        using (var rng = new RNGCryptoServiceProvider())
                            rng.GetBytes(arr);
                        int MyKey = BitConverter.ToInt32(arr, 0);
                        LAN.WriteTCP(CMD_GO_CONFIG, arr);
                        StatusCode = LAN.ReadTCP(TimeOutTCP, out Data);
                        pbRefresh += 20;
                        if (StatusCode != 0)
                        {
                            return _err(1, StatusCode);
                        }

                        // Расчет пароля
                        var pkey = BitConverter.ToInt32(Data, 0);
                        // The modem's key pkey is the first four bytes of its CMD_GO_CONFIG reply.
                        // Find_Class.CalcPSW combines the two keys, and its Int32 result goes back
                        // as four bytes with CMD_PWD. A failing acknowledgement returns _err(1,
                        // status).
                        int CalculatedPSW = Find_Class.CalcPSW(MyKey, pkey);
                        var Password = BitConverter.GetBytes(CalculatedPSW);
                        LAN.WriteTCP(CMD_PWD, Password);
                        StatusCode = LAN.ReadTCP(TimeOutTCP, out NoData);
                        pbRefresh += 20;
                        if (StatusCode != 0)
                        {
                            return _err(1, StatusCode);
                        }
                    }

                    // Determine configuration modem's type
                    var cmd = Encoding.ASCII.GetBytes("PIN1?");
                    // Type detection probes in a fixed order and keeps the first success: PIN1?
                    // gives type 2, MODE? type 3 and FREQ? type 4, matching the model numbers of
                    // ConfigurationMode. A failed probe is not an error; the next probe simply
                    // overwrites its status.
                    LAN.WriteTCP(CMD_PARAM, cmd);
                    StatusCode = LAN.ReadTCP(TimeOutTCP, out Data);
                    // Only the first probe raises progress, so a full handshake plus this probe
                    // adds 5 * 20 = 100 to whatever value the counter held before.
                    pbRefresh += 20;
                    if (StatusCode == 0)
                    {
                        type = 2;
                        return 0;
                    }

                    cmd = Encoding.ASCII.GetBytes("MODE?");
                    LAN.WriteTCP(CMD_PARAM, cmd);
                    StatusCode = LAN.ReadTCP(TimeOutTCP, out Data);
                    if (StatusCode == 0)
                    {
                        type = 3;
                        return 0;
                    }

                    cmd = Encoding.ASCII.GetBytes("FREQ?");
                    LAN.WriteTCP(CMD_PARAM, cmd);
                    StatusCode = LAN.ReadTCP(TimeOutTCP, out Data);
                    if (StatusCode == 0)
                    {
                        type = 4;
                        return 0;
                    }
                }
                else
                {
                    // Сбрасываем модем
                    LAN.WriteTCP(CMD_RESET, NoData);
                    // With mode false only the reset command is sent. A failure gets high byte 2;
                    // for example, status 12 gives _err(2, 12) = 0x020C.
                    StatusCode = LAN.ReadTCP(TimeOutTCP, out NoData);
                    if (StatusCode != 0)
                    {
                        return _err(2, StatusCode);
                    }
                }
            }
            catch
            {
                type = 0;
                return _err(255);
            }

            // This is reached after a successful reset, or when none of the three probes answered.
            // In the second case type is still 0, so a zero code alone does not mean a type was
            // found.
            return 0;
        }
        /// <summary>
        /// This stores Addr and Func as the first two bytes of both TitleToModem arrays. MODBUS and
        /// FIND therefore always receive the same pair, and no other method here changes those
        /// bytes.
        /// </summary>
        public void ChangeModemTitle(byte Addr, byte Func)
        {
            MODBUS.TitleToModem[0] = Addr;
            MODBUS.TitleToModem[1] = Func;
            FIND.TitleToModemMODBUS[0] = Addr;
            FIND.TitleToModemMODBUS[1] = Func;
        }
        /// <summary>
        /// The request is routed by model number. Model 1 and any unknown number return 0 with all
        /// seven fields empty, without sending any request.
        /// </summary>
        public UInt16 GetModemRequisitesInfo(byte ModemModel, ref ModemInfo RequisitesInfo)
        {
            // The out value is set to an all-empty struct first. Every path, including the ones
            // that send nothing, then leaves a struct with no null fields until a reader fills it.
            ModemInfo r = new ModemInfo("", "", "", "", "", "", "");
            RequisitesInfo = r;
            switch (ModemModel)
            {
                case 1:
                    break;
                case 2:
                    return GetModem2xSIMRequisitesInfo(out RequisitesInfo);
                case 3:
                    return GetModemWiFiRequisitesInfo(out RequisitesInfo);
                case 4:
                    return GetModemISMRequisitesInfo(out RequisitesInfo);
            }
            return 0;
        }
        /// <summary>
        /// Переводит модем в режим конфигурации (локалная конфигурация)
        /// </summary>
        /// <returns>Код типа: bbbbbbbb (b - byte)
        /// bbbbbbbb - код ошибки</returns>
        public UInt16 ConfigurationMode(byte ModemModel, bool Mode)
        {
            // Each branch returns the sub-method's code unchanged. Model 1 ignores Mode and runs
            // the 1xSIM entry command in both cases. An unknown model returns 0 without any I/O.
            switch (ModemModel)
            {
                case 1:
                    StatusCodeF = ConfigurationMode1xSIM();
                    if (StatusCodeF != 0)
                        return StatusCodeF;
                    break;
                case 2:
                    StatusCodeF = ConfigurationMode2xSIM(Mode);
                    if (StatusCodeF != 0)
                        return StatusCodeF;
                    break;
                case 3:
                    StatusCodeF = ConfigurationModeWiFi(Mode);
                    if (StatusCodeF != 0)
                        return StatusCodeF;
                    break;
                case 4:
                    StatusCodeF = ConfigurationModeISM(Mode);
                    if (StatusCodeF != 0)
                        return StatusCodeF;
                    break;
            }
            return 0;
        }
        #endregion
        //
        #region FIND
        /// <summary>
        /// Открывает указанный COM-Порт для поиска модемов
        /// </summary>
        /// <param name="_PortName">Имя Ком-порта (пример СОМ1)</param>
        /// <param name="_BaudRate">Скорость порта (стандартно 115200)</param>
        /// <param name="_DataBits">Биты данных (стандартно 8)</param>
        /// <param name="_StopBits">Стоп биты (стандартно 1)</param>
        /// <param name="_DtrRts">DtrRts (стандартно без флажка)</param>
        /// <returns>Код типа: bbbbbbbb (b - byte)
        /// bbbbbbbb - код ошибки</returns>
        public UInt16 InitCOMPortModemFind(String _PortName, Int32 _BaudRate, Int32 _DataBits, Int32 _StopBits, Int32 _DtrRts)
        {
            // The port opened here belongs to FIND. Any nonzero result is reported as the plain
            // value 25, with high byte 0 rather than an _err code.
            if (FIND.InitCOMPort(_PortName, _BaudRate, _DataBits, _StopBits, _DtrRts) != 0)
                return 25;
            return 0;
        }
        /// <summary>
        /// Закрывает ранее открытый COM-Порт для поиска модемов
        /// </summary>
        /// <returns>Код типа: bbbbbbbb (b - byte)
        /// bbbbbbbb - код ошибки</returns>
        public UInt16 CloseCOMPortModemFind()
        {
            // 0 is reported whatever CloseCOMPort does.
            FIND.CloseCOMPort();
            return 0;
        }
        #endregion
        //
        #region 1xSIM
        /// <summary>
        /// Открывает указанный COM-Порт для конфигурации 1хSIM
        /// </summary>
        /// <param name="_PortName">Имя Ком-порта (пример СОМ1)</param>
        /// <param name="_BaudRate">Скорость порта (стандартно 115200)</param>
        /// <param name="_DataBits">Биты данных (стандартно 8)</param>
        /// <param name="_StopBits">Стоп биты (стандартно 1)</param>
        /// <param name="_DtrRts">DtrRts (стандартно без флажка)</param>
        /// <returns>Код типа: bbbbbbbb (b - byte)
        /// bbbbbbbb - код ошибки</returns>
        public UInt16 InitCOMPortModem1xSIM(String _PortName, Int32 _BaudRate, Int32 _DataBits, Int32 _StopBits, Int32 _DtrRts)
        {
            // This opens the AT transport, which only the 1xSIM methods use. A failure gives the
            // plain value 25.
            if (AT.InitCOMPort(_PortName, _BaudRate, _DataBits, _StopBits, _DtrRts) != 0)
                return 25;
            return 0;
        }
        /// <summary>
        /// Закрывает ранее открытый COM-Порт для конфигурации 1хSIM
        /// </summary>
        /// <returns>Код типа: bbbbbbbb (b - byte)
        /// bbbbbbbb - код ошибки</returns>
        public UInt16 CloseCOMPortModem1xSIM()
        {
            AT.CloseCOMPort();
            return 0;
        }
        /// <summary>
        /// Переводит модем в режим конфигурации
        /// </summary>
        /// <returns>Код типа: bbbbbbbb (b - byte)
        /// bbbbbbbb - код ошибки</returns>
        public UInt16 ConfigurationMode1xSIM()
        {
            try
            {
                // The reply must contain "wismo" to count as entry; any other reply gives _err(1,
                // 30) = 0x011E. If DataS is null, IndexOf throws and the catch returns _err(255).
                AT.COMPortWrite(CMD_GO_ACCESS_1xSIM, false);
                StatusCode = AT.COMPortRead(DefTimeOut2, false, ref DataS);
                if (StatusCode != 0)
                    return _err(1, StatusCode);
                if (DataS.IndexOf("wismo") == -1)
                    return _err(1, 30);
                return 0;
            }
            catch
            {
                return _err(255);
            }
        }
        /// <summary>
        /// Читает конфигурацию 1хSIM
        /// </summary>
        /// <param name="Configuration">Конфигурация 1хSIM</param>
        /// <returns>Код типа: bbbbbbbb (b - byte)
        /// bbbbbbbb - код ошибки</returns>
        public UInt16 GetModem1xSIMConfiguration(ref Modem1xSIMConfiguration Configuration)
        {
            // Slots whose names never appear in the reply stay null, not empty, because only
            // matched names are written.
            String[] ParamValue = new String[8];
            // Configuration gets an all-empty copy of this struct now. It is a value type, so an
            // exception during parsing leaves the caller with that empty copy.
            Modem1xSIMConfiguration Configuration_ = new Modem1xSIMConfiguration("", "", "", "", "", "", "", "");
            Configuration = Configuration_;

            Int32 K, L;
            String A, S;
            Int32 j, i;
            try
            {
                // LIST is written without the flag that the save loop passes as true. The read
                // passes true, and its status decides success before any parsing starts.
                AT.COMPortWrite(CMD_LIST, false);
                StatusCode = AT.COMPortRead(DefTimeOut2, true, ref DataS);
                if (StatusCode != 0)
                    return _err(3, StatusCode);
                S = DataS;
                // At most eight NAME [value] entries are parsed. A is the text before the
                // character that precedes "[", and the value is what lies between the brackets.
                // For "APN [internet]PIN [1234]", K = 4 and L = 13, so A = "APN" and Substring(5,
                // 8) = "internet". Remove(0, 14) then leaves "PIN [1234]".
                for (i = 0; i < 8; i++)
                {
                    // Parsing stops early once fewer than three characters remain.
                    if (S.Length < 3)
                        break;
                    K = S.IndexOf("[");
                    L = S.IndexOf("]");
                    // A chunk without "[" gives K = -1, so Substring(0, -2) throws and the method
                    // returns _err(3) = 0x0300.
                    A = S.Substring(0, K - 1);
                    for (j = 0; j < ConfigCommand1xSIM.Length; j++)
                    {
                        if (A == ConfigCommand1xSIM[j])
                        {
                            // Names not found in ConfigCommand1xSIM are skipped without error and
                            // their value is dropped.
                            ParamValue[j] = S.Substring(A.Length + 2, L - K - 1);
                            break;
                        }
                    }
                    // Removing through "]" moves on to the next entry. Any separator left before
                    // the next name becomes part of A and keeps that name from matching.
                    S = S.Remove(0, L + 1);
                }
                Configuration_.PIN = ParamValue[0];
                Configuration_.APN = ParamValue[1];
                Configuration_.USER = ParamValue[2];
                Configuration_.PASS = ParamValue[3];
                Configuration_.IP = ParamValue[4];
                Configuration_.PORT = ParamValue[5];
                Configuration_.TIM = ParamValue[6];
                Configuration_.BAUD = ParamValue[7];
                // The parsed values reach the caller only through this final copy of the struct.
                Configuration = Configuration_;
            }
            catch
            {
                // A parse exception returns 0x0300. Its low byte is 0, which sets it apart from a
                // transport failure _err(3, status), because that path is taken only when the
                // status is nonzero.
                return _err(3);
            }
            return 0;
        }
        /// <summary>
        /// Cохраняет конфигурацию 1хSIM
        /// </summary>
        /// <param name="Configuration">Конфигурация 1хSIM</param>
        /// <returns>Код типа: bbbbbbbb (b - byte)
        /// bbbbbbbb - код ошибки</returns>
        public UInt16 SaveModem1xSIMConfiguration(Modem1xSIMConfiguration Configuration)
        {
            String[] ParamValue = new String[8];
            // The values are copied in ConfigCommand1xSIM order so index i pairs each name with
            // its value.
            ParamValue[0] = Configuration.PIN;
            ParamValue[1] = Configuration.APN;
            ParamValue[2] = Configuration.USER;
            ParamValue[3] = Configuration.PASS;
            ParamValue[4] = Configuration.IP;
            ParamValue[5] = Configuration.PORT;
            ParamValue[6] = Configuration.TIM;
            ParamValue[7] = Configuration.BAUD;
            Int32 i;
            String cmd;
            try
            {
                // Every setting is sent, with no ChangeParams filter, no retry and no separate
                // save command. The first failing status returns _err(5, status), and the settings
                // sent before it stay sent. A null field concatenates as an empty string, so
                // "PIN=" goes out.
                for (i = 0; i < ParamValue.Length; i++)
                {
                    cmd = ConfigCommand1xSIM[i] + "=" + ParamValue[i];
                    AT.COMPortWrite(cmd, true);
                    StatusCode = AT.COMPortRead(DefTimeOut2, true, ref DataS);
                    if (StatusCode != 0)
                        return _err(5, StatusCode);

                }
            }
            catch
            {
                return _err(5);
            }
            return 0;
        }
        /// <summary>
        /// Проверка подключения к модему
        /// </summary>
        /// <returns>true - подключен / false - не подключен</returns>
        public Boolean CheckConnect1xSIM()
        {
            // A full LIST read serves as the probe, so the check costs one AT round trip and
            // replaces DataS. Any nonzero code, including a parse failure, counts as not
            // connected.
            Modem1xSIMConfiguration Configuration_ = new Modem1xSIMConfiguration();
            StatusCodeF = GetModem1xSIMConfiguration(ref Configuration_);
            if (StatusCodeF != 0) { return false; }
            return true;
        }
        #endregion
        #region ISM
        /// <summary>
        /// Открывает указанный COM-Порт для конфигурации ISM
        /// </summary>
        /// <param name="_PortName">Имя Ком-порта (пример СОМ1)</param>
        /// <param name="_BaudRate">Скорость порта (стандартно 115200)</param>
        /// <param name="_DataBits">Биты данных (стандартно 8)</param>
        /// <param name="_StopBits">Стоп биты (стандартно 1)</param>
        /// <param name="_DtrRts">DtrRts (стандартно без флажка)</param>
        /// <returns>Код типа: bbbbbbbb (b - byte)
        /// bbbbbbbb - код ошибки</returns>
        public UInt16 InitCOMPortModemISM(String _PortName, Int32 _BaudRate, Int32 _DataBits, Int32 _StopBits, Int32 _DtrRts)
        {
            // The ISM, WiFi and 2xSIM init methods all open the same MODBUS object, so these
            // models use one port at a time per instance. A failure gives the plain value 25.
            if (MODBUS.InitCOMPort(_PortName, _BaudRate, _DataBits, _StopBits, _DtrRts) != 0)
                return 25;
            return 0;
        }
        /// <summary>
        /// Закрывает ранее открытый COM-Порт для конфигурации ISM
        /// </summary>
        /// <returns>Код типа: bbbbbbbb (b - byte)
        /// bbbbbbbb - код ошибки</returns>
        public UInt16 CloseCOMPortModemISM()
        {
            // This closes the same MODBUS port that the WiFi and 2xSIM close methods also close.
            MODBUS.CloseCOMPort();
            return 0;
        }
        /// <summary>
        /// Переводит модем в режим конфигурации
        /// </summary>
        /// <returns>Код типа: bbbbbbbb (b - byte)
        /// bbbbbbbb - код ошибки</returns>
        public UInt16 ConfigurationModeISM(Boolean Mode)
        {
            try
            {
                // No mode check comes first, unlike ConfigurationModeRemote. With Mode true the
                // full access and password sequence always runs, and FREQ? must then answer. Any
                // failed step returns _err(1, status).
                if (Mode)
                {
                    //Пробуем в режим перейти и проверить
                    MODBUS.COMPortWrite(CMD_GO_ACCESS, NoData);
                    StatusCode = MODBUS.COMPortRead(DefTimeOut, ref Data);
                    if (StatusCode != 0)
                        return _err(1, StatusCode);

                    // Получение случайной последовательности bytes
                    var arr = new byte[4];
                    // The same four random bytes are the payload of CMD_GO_CONFIG and, read as an
                    // Int32, the host half of the password input.
                    using (var rng = new RNGCryptoServiceProvider())
                        rng.GetBytes(arr);
                    int MyKey = BitConverter.ToInt32(arr, 0);
                    MODBUS.COMPortWrite(CMD_GO_CONFIG, arr);

                    StatusCode = MODBUS.COMPortRead(DefTimeOut, ref Data);
                    if (StatusCode != 0)
                        return _err(1, StatusCode);

                    // Расчет пароля
                    var pkey = BitConverter.ToInt32(Data, 0);
                    // The first four bytes of the reply become pkey. Fewer bytes make ToInt32
                    // throw, and the catch returns _err(255) = 0xFF00.
                    var CalculatedPSW = Find_Class.CalcPSW(MyKey, pkey);
                    var Password = BitConverter.GetBytes(CalculatedPSW);
                    MODBUS.COMPortWrite(CMD_PWD, Password);
                    StatusCode = MODBUS.COMPortRead(DefTimeOut, ref NoData);
                    if (
                        StatusCode
                        != 0)
                        return _err(1, StatusCode);

                    // Проверка режима ISM
                    var cmd = Encoding.ASCII.GetBytes("FREQ?");
                    // FREQ? is the same query that identifies type 4 in ConfigurationModeRemote,
                    // and its success is required for the entry to count.
                    MODBUS.COMPortWrite(CMD_PARAM, cmd);
                    StatusCode = MODBUS.COMPortRead(DefTimeOut, ref Data);
                    if (StatusCode != 0)
                        return _err(1, StatusCode);
                }
                else
                {
                    //Сбрасываем модем
                    MODBUS.COMPortWrite(CMD_RESET, NoData);
                    // As in every reset path, a failure gets high byte 2.
                    StatusCode = MODBUS.COMPortRead(DefTimeOut, ref NoData);
                    if (StatusCode != 0)
                        return _err(2, StatusCode);
                }
                return 0;
            }
            catch
            {
                return _err(255);
            }
        }
        /// <summary>
        /// Читает информацию о реквизитах модема
        /// </summary>
        /// <param name="RequisitesInfo">Структура реквизитов модема</param> 
        /// <returns>Код типа: bbbbbbbb (b - byte)
        /// bbbbbbbb - код ошибки</returns>
        public UInt16 GetModemISMRequisitesInfo(out ModemInfo RequisitesInfo)
        {
            // This local DataS hides the field of the same name, so the parse here does not change
            // the shared DataS.
            String DataS;
            String[] Sensor = new String[7];
            ModemInfo RequisitesInfo_ = new ModemInfo("", "", "", "", "", "", "");
            RequisitesInfo = RequisitesInfo_;
            Int32 K;
            String A;
            Int32 j, i;
            try
            {
                //Отсылаем запрос реквизитов
                if (!RemoteMode)
                {
                    // Both branches leave the reply in Data and the status in StatusCode; which
                    // transport is used depends on RemoteMode.
                    MODBUS.COMPortWrite(CMD_SEND_REKV);
                    StatusCode = MODBUS.COMPortRead(DefTimeOut, ref Data);
                }
                else
                {
                    LAN.WriteTCP(CMD_SEND_REKV);
                    StatusCode = LAN.ReadTCP(TimeOutTCP, out Data);
                }
                if (StatusCode != 0)
                    return _err(4, StatusCode);
                // The reply is decoded as code page 1251 and split into at most seven entries.
                // Each entry has a two-character tag, one separator character and a value ending
                // at ";". For "bv=2.1;", K = 6 and Substring(3, 3) = "2.1", which goes to
                // Sensor[3] and becomes verLoader.
                DataS = Encoding.GetEncoding(1251).GetString(Data);
                for (i = 0; i < 7; i++)
                {
                    if (DataS.Length < 3)
                        break;
                    // Without a ";", K is -1. A known tag then makes Substring(3, -4) throw,
                    // giving _err(4) = 0x0400. An unknown tag skips the assignment, and Remove(0,
                    // 0) leaves the string unchanged for the next pass.
                    K = DataS.IndexOf(";");
                    A = DataS.Substring(0, 2);
                    for (j = 0; j < SensorInfoStr.Length; j++)
                        if (A == SensorInfoStr[j])
                            Sensor[j] = DataS.Substring(3, K - 3);
                    DataS = DataS.Remove(0, K + 1);
                }
                // Tags missing from the reply leave their fields null rather than empty, because
                // Sensor starts out holding nulls.
                RequisitesInfo_.verTextProperties = Sensor[0];
                RequisitesInfo_.nameMake = Sensor[1];
                RequisitesInfo_.verBoard = Sensor[2];
                RequisitesInfo_.verLoader = Sensor[3];
                RequisitesInfo_.verApplication = Sensor[4];
                RequisitesInfo_.dateRecord = Sensor[5];
                RequisitesInfo_.dateConfig = Sensor[6];
                RequisitesInfo = RequisitesInfo_;
                // _err(0, 0) is simply 0.
                return _err(0, 0);
            }
            catch
            {
                return _err(4);
            }
        }
        /// <summary>
        /// Читает конфигурацию ISM
        /// </summary>
        /// <param name="Configuration">Конфигурация ISM</param>
        /// <returns>Код типа: bbbbbbbb (b - byte)
        /// bbbbbbbb - код ошибки</returns>
        public UInt16 GetModemISMConfiguration(ref ModemISMConfiguration Configuration)
        {
            // Configuration receives an empty copy now, and the parsed values only at the end. A
            // failure partway through therefore returns nothing already read.
            String[] ParamValue = new String[2];
            ModemISMConfiguration Configuration_ = new ModemISMConfiguration("", "");
            Configuration = Configuration_;
            byte TryCounter = 0;
            Int32 K;
            Byte[] cmd;
            Int32 i;
            try
            {
                // Each parameter is read with NAME? under CMD_PARAM, with up to three attempts.
                // Statuses 11 and 12 end the attempts at once and leave that value empty; any
                // other nonzero status retries. Progress grows by 20 per parameter, 40 for both.
                for (i = 0; i < ParamValue.Length; i++)
                {
                    pbRefresh += 20;
                    cmd = Encoding.ASCII.GetBytes(ConfigCommandISM[i] + "?");
                    TryCounter = 0;
                    for (K = 0; K < 3; K++)
                    {
                        if (!RemoteMode)
                        {
                            MODBUS.COMPortWrite(CMD_PARAM, cmd);
                            StatusCode = MODBUS.COMPortRead(DefTimeOut, ref Data);
                            if ((StatusCode == 11)
                                || (StatusCode == 12))
                                break;
                            if (StatusCode != 0)
                                continue;
                            else
                                break;
                        }
                        else
                        {
                            // TryCounter counts remote attempts only. It reaches 3 whenever a
                            // third attempt was made, even one that succeeded, and that is enough
                            // to enter the reconnect block below.
                            TryCounter++;
                            LAN.WriteTCP(CMD_PARAM, cmd);
                            StatusCode = LAN.ReadTCP(TimeOutTCP, out Data);
                            if ((StatusCode == 11)
                                || (StatusCode == 12))
                                break;
                            if (StatusCode != 0)
                                continue;
                            else
                                break;
                        }
                    }
                    // After three remote attempts the link is rebuilt with LAN.Reconnect and the
                    // query gets three more attempts. If reconnecting fails, progress jumps to 100
                    // and the code is _err(3, last status).
                    if (RemoteMode && TryCounter == 3)
                    {
                        if (LAN.Reconnect() != 0)
                        {
                            pbRefresh = 100;
                            return _err(3, StatusCode);
                        }
                        for (K = 0; K < 3; K++)
                        {
                            LAN.WriteTCP(CMD_PARAM, cmd);
                            StatusCode = LAN.ReadTCP(TimeOutTCP, out Data);
                            if ((StatusCode == 11)
                                || (StatusCode == 12))
                                break;
                            if (StatusCode != 0)
                                continue;
                            else
                                break;
                        }
                    }
                    // 11 and 12 count as answers that carry no value, so the field becomes empty
                    // and the next parameter follows.
                    if ((StatusCode == 11) ||
                        (StatusCode == 12))
                    {
                        ParamValue[i] = "";
                        continue;
                    }
                    // Any other failure left after all attempts stops the read with _err(3,
                    // status).
                    if (StatusCode != 0)
                        return _err(3, StatusCode);
                    // Only the text after the first "=" is kept. "TRDC=5" gives IndexOf = 4, and
                    // Remove(0, 5) leaves "5". A reply without "=" is kept whole, because IndexOf
                    // returns -1 and Remove(0, 0) removes nothing.
                    ParamValue[i] = Encoding.ASCII.GetString(Data);
                    K = ParamValue[i].IndexOf("=");
                    ParamValue[i] = ParamValue[i].Remove(0, K + 1);
                }
                Configuration_.FREQ = ParamValue[0];
                Configuration_.TRDC = ParamValue[1];
                Configuration = Configuration_;
            }
            catch
            {
                return _err(3);
            }
            return 0;
        }
        /// <summary>
        /// Cохраняет конфигурацию ISM
        /// </summary>
        /// <param name="Configuration">Конфигурация ISM</param>
        /// <returns>Код типа: bbbbbbbb (b - byte)
        /// bbbbbbbb - код ошибки</returns>
        public UInt16 SaveModemISMConfiguration(ModemISMConfiguration Configuration)
        {
            // Both values are copied in ConfigCommandISM order so ChangeParams[i], the name and
            // the value share index i.
            String[] ParamValue = new String[2];
            byte TryCounter = 0;
            ParamValue[0] = Configuration.FREQ;
            ParamValue[1] = Configuration.TRDC;
            int i;
            Byte[] cmd;
            try
            {
                Int32 k;
                for (i = 0; i < ParamValue.Length; i++)
                {
                    // Progress grows by 4 per parameter, counted before the filter, so the two ISM
                    // parameters add 8 even when both are skipped.
                    pbRefresh += 4;
                    // The empty catch lets a null or short ChangeParams through: the exception
                    // bypasses the filter and the parameter is sent.
                    try { if (!ChangeParams[i] && !LoadConfigFile) continue; }
                    catch { }
                    // This builds NAME=value. A null value gives "NAME=", because string
                    // concatenation treats null as empty.
                    cmd = Encoding.ASCII.GetBytes(ConfigCommandISM[i] +
                        "=" + ParamValue[i]);
                    TryCounter = 0;
                    for (k = 0; k < 3; k++)
                    {
                        if (!RemoteMode)
                        {
                            MODBUS.COMPortWrite(CMD_PARAM, cmd);
                            StatusCode = MODBUS.COMPortRead(DefTimeOut, ref NoData);
                            if ((StatusCode == 11) ||
                                (StatusCode == 12))
                                break;
                            if (StatusCode != 0)
                                continue;
                            else
                                break;
                        }
                        else
                        {
                            // The remote attempts are counted the same way as in the read loop, so
                            // a third attempt of any outcome leads to a reconnect and three more
                            // sends.
                            TryCounter++;
                            LAN.WriteTCP(CMD_PARAM, cmd);
                            StatusCode = LAN.ReadTCP(TimeOutTCP, out NoData);
                            if ((StatusCode == 11) ||
                                (StatusCode == 12))
                                break;
                            if (StatusCode != 0)
                                continue;
                            else
                                break;
                        }
                    }
                    if (RemoteMode && TryCounter == 3)
                    {
                        // If reconnecting fails, progress is set to 100 and the save stops with
                        // _err(5, last status) before any save command is sent.
                        if (LAN.Reconnect() != 0)
                        {
                            pbRefresh = 100;
                            return _err(5, StatusCode);
                        }
                        for (k = 0; k < 3; k++)
                        {
                            LAN.WriteTCP(CMD_PARAM, cmd);
                            StatusCode = LAN.ReadTCP(TimeOutTCP, out Data);
                            if ((StatusCode == 11) ||
                                (StatusCode == 12))
                                break;
                            if (StatusCode != 0)
                                continue;
                            else
                                break;
                        }
                    }
                    // A write answered with 11 or 12 skips that parameter without error, so one
                    // rejected setting does not stop the rest.
                    if ((StatusCode == 11) ||
                        (StatusCode == 12))
                    {
                        continue;
                    }
                    if (StatusCode != 0)
                        return _err(5, StatusCode);
                }
                //Сохранить конфигурацию
                for (k = 0; k < 3; k++)
                {
                    // After all parameters, CMD_SAVE_CONFIG is sent on the same transport, up to
                    // three times and without reconnecting. A status still nonzero after the third
                    // try gives _err(5, status).
                    if (!RemoteMode)
                    {
                        MODBUS.COMPortWrite(CMD_SAVE_CONFIG, NoData);
                        StatusCode = MODBUS.COMPortRead(DefTimeOut, ref NoData);
                        if (StatusCode != 0)
                            continue;
                        else
                            break;
                    }
                    else
                    {
                        LAN.WriteTCP(CMD_SAVE_CONFIG, NoData);
                        StatusCode = LAN.ReadTCP(TimeOutTCP, out NoData);
                        if (StatusCode != 0)
                            continue;
                        else
                            break;
                    }
                }
                if (StatusCode != 0)
                    return _err(5, StatusCode);
            }
            catch { return _err(5); }
            // An exception anywhere in the save returns _err(5) = 0x0500.
            return 0;
        }
        /// <summary>
        /// Проверка подключения к передатчику ISM
        /// </summary>
        /// <returns>true - подключен / false - не подключен</returns>
        public Boolean CheckConnectISM()
        {
            // There is no try block here. If the read succeeds but the reply is empty, Data[0]
            // throws and the exception reaches the caller. The status test is evaluated first, so
            // Data is never indexed after a failed read.
            MODBUS.COMPortWrite(CMD_CHECK_MODE);
            StatusCode = MODBUS.COMPortRead(DefTimeOut, ref Data);
            if (StatusCode != 0 ||
                (Data[0] != CONFIG_MODE_ISM))
                return false;
            // The mode byte is the same for all three models, so the FREQ? answer is what ties
            // this check to ISM.
            var cmd = Encoding.ASCII.GetBytes("FREQ?");
            MODBUS.COMPortWrite(CMD_PARAM, cmd);
            StatusCode = MODBUS.COMPortRead(DefTimeOut, ref Data);
            if (StatusCode != 0)
                return false;
            else
                return true;
        }
        #endregion
        #region WiFi
        /// <summary>
        /// Открывает указанный COM-Порт для конфигурации WiFi
        /// </summary>
        /// <param name="_PortName">Имя Ком-порта (пример СОМ1)</param>
        /// <param name="_BaudRate">Скорость порта (стандартно 115200)</param>
        /// <param name="_DataBits">Биты данных (стандартно 8)</param>
        /// <param name="_StopBits">Стоп биты (стандартно 1)</param>
        /// <param name="_DtrRts">DtrRts (стандартно без флажка)</param>
        /// <returns>Код типа: bbbbbbbb (b - byte)
        /// bbbbbbbb - код ошибки</returns>
        public UInt16 InitCOMPortModemWiFi(String _PortName, Int32 _BaudRate, Int32 _DataBits, Int32 _StopBits, Int32 _DtrRts)
        {
            // This is identical to InitCOMPortModemISM; both open the shared MODBUS object.
            if (MODBUS.InitCOMPort(_PortName, _BaudRate, _DataBits, _StopBits, _DtrRts) != 0)
                return 25;
            return 0;
        }
        /// <summary>
        /// Закрывает ранее открытый COM-Порт для конфигурации WiFi
        /// </summary>
        /// <returns>Код типа: bbbbbbbb (b - byte)
        /// bbbbbbbb - код ошибки</returns>
        public UInt16 CloseCOMPortModemWiFi()
        {
            MODBUS.CloseCOMPort();
            return 0;
        }
        /// <summary>
        /// Переводит модем в режим конфигурации
        /// </summary>
        /// <returns>Код типа: bbbbbbbb (b - byte)
        /// bbbbbbbb - код ошибки</returns>
        public UInt16 ConfigurationModeWiFi(Boolean Mode)
        {
            try
            {
                // The access, key and password steps match the ISM entry. Only the final probe
                // differs: MODE? must answer.
                if (Mode)
                {
                    MODBUS.COMPortWrite(CMD_GO_ACCESS, NoData);
                    StatusCode = MODBUS.COMPortRead(DefTimeOut, ref Data);
                    if (StatusCode != 0)
                        return _err(1, StatusCode);

                    // Получение случайной последовательности bytes
                    var arr = new byte[4];
                    using (var rng = new RNGCryptoServiceProvider())
                        rng.GetBytes(arr);
                    // MyKey is the four random bytes sent with CMD_GO_CONFIG, read as an Int32,
                    // and it is the host input to Find_Class.CalcPSW.
                    int MyKey = BitConverter.ToInt32(arr, 0);
                    MODBUS.COMPortWrite(CMD_GO_CONFIG, arr);
                    StatusCode = MODBUS.COMPortRead(DefTimeOut, ref Data);
                    if (StatusCode != 0)
                        return _err(1, StatusCode);

                    // Расчет пароля
                    var pkey = BitConverter.ToInt32(Data, 0);
                    // The modem's key is the first four bytes of its reply. A shorter reply throws
                    // inside ToInt32, and the catch returns _err(255).
                    var CalculatedPSW = Find_Class.CalcPSW(MyKey, pkey);
                    var Password = BitConverter.GetBytes(CalculatedPSW);
                    MODBUS.COMPortWrite(CMD_PWD, Password);
                    StatusCode = MODBUS.COMPortRead(DefTimeOut, ref NoData);
                    if (StatusCode != 0)
                        return _err(1, StatusCode);
                    // Проверка режима Wi-Fi

                    // Сначала ничего ранее не открыто
                    var cmd = Encoding.ASCII.GetBytes("MODE?");
                    // MODE? is the WiFi probe. If it fails, PIN1? is tried only to choose the
                    // error code. PIN1? is the query that ConfigurationModeRemote maps to type 2.
                    // An answer to it gives _err(1, 31) = 0x011F; otherwise the result is _err(1,
                    // status of MODE?).
                    MODBUS.COMPortWrite(CMD_PARAM, cmd);
                    StatusCode = MODBUS.COMPortRead(DefTimeOut, ref Data);
                    // The MODE? status is saved here because the PIN1? attempt overwrites
                    // StatusCode.
                    byte modeStatus = StatusCode;
                    if (StatusCode != 0)
                    {
                        // Ничего не открыто
                        // Попробуем проверить 
                        cmd = Encoding.ASCII.GetBytes("PIN1?");
                        MODBUS.COMPortWrite(CMD_PARAM, cmd);
                        StatusCode = MODBUS.COMPortRead(DefTimeOut, ref Data);
                        if (StatusCode == 0)
                            return _err(1, 31);
                        else
                            return _err(1, modeStatus);
                    }
                }
                else
                {
                    MODBUS.COMPortWrite(CMD_RESET, NoData);
                    // A reset failure returns _err(2, status), the same as for the other models.
                    StatusCode = MODBUS.COMPortRead(DefTimeOut, ref NoData);
                    if (StatusCode != 0)
                        return _err(2, StatusCode);
                }
                return 0;
            }
            catch
            {
                return _err(255);
            }
        }
        /// <summary>
        /// Читает информацию о реквизитах модема
        /// </summary>
        /// <param name="RequisitesInfo">Структура реквизитов модема</param>
        /// <returns>Код типа: bbbbbbbb (b - byte)
        /// bbbbbbbb - код ошибки</returns>
        public UInt16 GetModemWiFiRequisitesInfo(out ModemInfo RequisitesInfo)
        {
            String DataS;
            String[] Sensor = new String[7];
            ModemInfo RequisitesInfo_ = new ModemInfo("", "", "", "", "", "", "");
            RequisitesInfo = RequisitesInfo_;
            Int32 K;
            String A;
            Int32 j, i;
            try
            {
                //Отсылаем запрос реквизитов
                if (!RemoteMode)
                {
                    MODBUS.COMPortWrite(CMD_SEND_REKV);
                    StatusCode = MODBUS.COMPortRead(DefTimeOut, ref Data);
                }
                else
                {
                    LAN.WriteTCP(CMD_SEND_REKV);
                    StatusCode = LAN.ReadTCP(TimeOutTCP, out Data);
                }
                if (StatusCode != 0)
                    return _err(4, StatusCode);
                // The request and the parser are the same as in GetModemISMRequisitesInfo. Seven
                // tagged entries at most, the value between the third character and ";", and
                // missing tags left null.
                DataS = Encoding.GetEncoding(1251).GetString(Data);
                for (i = 0; i < 7; i++)
                {
                    if (DataS.Length < 3)
                        break;
                    // A reply with no ";" gives K = -1. A known tag then throws in Substring and
                    // returns _err(4); an unknown tag leaves the string as it is for the remaining
                    // passes.
                    K = DataS.IndexOf(";");
                    A = DataS.Substring(0, 2);
                    for (j = 0; j < SensorInfoStr.Length; j++)
                        if (A == SensorInfoStr[j])
                            Sensor[j] = DataS.Substring(3, K - 3);
                    DataS = DataS.Remove(0, K + 1);
                }
                RequisitesInfo_.verTextProperties = Sensor[0];
                RequisitesInfo_.nameMake = Sensor[1];
                RequisitesInfo_.verBoard = Sensor[2];
                RequisitesInfo_.verLoader = Sensor[3];
                RequisitesInfo_.verApplication = Sensor[4];
                RequisitesInfo_.dateRecord = Sensor[5];
                RequisitesInfo_.dateConfig = Sensor[6];
                RequisitesInfo = RequisitesInfo_;
                return _err(0, 0);
            }
            catch
            {
                return _err(4);
            }
        }
        /// <summary>
        /// Читает конфигурацию WiFi
        /// </summary>
        /// <param name="Configuration">Конфигурация WiFi</param>
        /// <returns>Код типа: bbbbbbbb (b - byte)
        /// bbbbbbbb - код ошибки</returns>
        public UInt16 GetModemWiFiConfiguration(ref ModemWiFiConfiguration Configuration)
        {
            // There are 25 slots, one for each ConfigCommandWiFi name.
            String[] ParamValue = new String[25];
            ModemWiFiConfiguration Configuration_ = new ModemWiFiConfiguration("", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "");
            Configuration = Configuration_;
            byte TryCounter = 0;
            Int32 K;
            Byte[] cmd;
            Int32 i;
            try
            {
                for (i = 0; i < ParamValue.Length; i++)
                {
                    // Progress grows by 4 per parameter, so the 25 queries add 100 to the starting
                    // value.
                    pbRefresh += 4;
                    cmd = Encoding.ASCII.GetBytes(ConfigCommandWiFi[i] + "?");
                    TryCounter = 0;
                    for (K = 0; K < 3; K++)
                    {
                        if (!RemoteMode)
                        {
                            MODBUS.COMPortWrite(CMD_PARAM, cmd);
                            StatusCode = MODBUS.COMPortRead(DefTimeOut, ref Data);
                            if ((StatusCode == 11)
                                || (StatusCode == 12))
                                break;
                            if (StatusCode != 0)
                                continue;
                            else
                                break;
                        }
                        else
                        {
                            // Counting only remote attempts means the serial path never
                            // reconnects; only the LAN path can reach the reconnect block.
                            TryCounter++;
                            LAN.WriteTCP(CMD_PARAM, cmd);
                            StatusCode = LAN.ReadTCP(TimeOutTCP, out Data);
                            if ((StatusCode == 11)
                                || (StatusCode == 12))
                                break;
                            if (StatusCode != 0)
                                continue;
                            else
                                break;
                        }
                    }
                    // After three remote attempts on one parameter, the link is rebuilt and the
                    // query is resent up to three times. A failed reconnect returns _err(3, last
                    // status) with progress at 100.
                    if (RemoteMode && TryCounter == 3)
                    {
                        if (LAN.Reconnect() != 0)
                        {
                            pbRefresh = 100;
                            return _err(3, StatusCode);
                        }
                        for (K = 0; K < 3; K++)
                        {
                            LAN.WriteTCP(CMD_PARAM, cmd);
                            StatusCode = LAN.ReadTCP(TimeOutTCP, out Data);
                            if ((StatusCode == 11)
                                || (StatusCode == 12))
                                break;
                            if (StatusCode != 0)
                                continue;
                            else
                                break;
                        }
                    }
                    // 11 or 12 leaves this field empty and moves on. Any other final failure
                    // returns _err(3, status), and no field reaches the caller.
                    if ((StatusCode == 11) ||
                        (StatusCode == 12))
                    {
                        ParamValue[i] = "";
                        continue;
                    }
                    if (StatusCode != 0)
                        return _err(3, StatusCode);
                    // The value is the text after the first "=". "MODE=1" gives IndexOf = 4 and
                    // Remove(0, 5) = "1".
                    ParamValue[i] = Encoding.ASCII.GetString(Data);
                    K = ParamValue[i].IndexOf("=");
                    ParamValue[i] = ParamValue[i].Remove(0, K + 1);
                }
                // Index i of ConfigCommandWiFi lands in the field of the same name. The name
                // table, this mapping and the save copy must keep one order when a parameter is
                // added.
                Configuration_.MODE = ParamValue[0];
                Configuration_.DHCP = ParamValue[1];
                Configuration_.DHSV = ParamValue[2];
                Configuration_.ATWM = ParamValue[3];
                Configuration_.SERV = ParamValue[4];
                Configuration_.CLNT = ParamValue[5];
                Configuration_.UPDM = ParamValue[6];
                Configuration_.UPDP = ParamValue[7];
                Configuration_.ATWA = ParamValue[8];
                Configuration_.ATIP = ParamValue[9];
                Configuration_.ATSN = ParamValue[10];
                Configuration_.ATGW = ParamValue[11];
                Configuration_.KWEP = ParamValue[12];
                Configuration_.KWPA = ParamValue[13];
                Configuration_.DNS1 = ParamValue[14];
                Configuration_.PRT1 = ParamValue[15];
                Configuration_.DNS2 = ParamValue[16];
                Configuration_.PRT2 = ParamValue[17];
                Configuration_.DNS3 = ParamValue[18];
                Configuration_.PRT3 = ParamValue[19];
                Configuration_.TIMS = ParamValue[20];
                Configuration_.BAUD = ParamValue[21];
                Configuration_.TRDC = ParamValue[22];
                Configuration_.SRV1 = ParamValue[23];
                Configuration_.SRV2 = ParamValue[24];
                Configuration = Configuration_;
            }
            catch
            {
                return _err(3);
            }
            return 0;
        }
        /// <summary>
        /// Cохраняет конфигурацию WiFi
        /// </summary>
        /// <param name="Configuration">Конфигурация WiFi</param>
        /// <returns>Код типа: bbbbbbbb (b - byte)
        /// bbbbbbbb - код ошибки</returns>
        public UInt16 SaveModemWiFiConfiguration(ModemWiFiConfiguration Configuration)
        {
            // All 25 values are copied in ConfigCommandWiFi order so ChangeParams[i], the name and
            // the value share index i.
            String[] ParamValue = new String[25];
            byte TryCounter = 0;
            ParamValue[0] = Configuration.MODE;
            ParamValue[1] = Configuration.DHCP;
            ParamValue[2] = Configuration.DHSV;
            ParamValue[3] = Configuration.ATWM;
            ParamValue[4] = Configuration.SERV;
            ParamValue[5] = Configuration.CLNT;
            ParamValue[6] = Configuration.UPDM;
            ParamValue[7] = Configuration.UPDP;
            ParamValue[8] = Configuration.ATWA;
            ParamValue[9] = Configuration.ATIP;
            ParamValue[10] = Configuration.ATSN;
            ParamValue[11] = Configuration.ATGW;
            ParamValue[12] = Configuration.KWEP;
            ParamValue[13] = Configuration.KWPA;
            ParamValue[14] = Configuration.DNS1;
            ParamValue[15] = Configuration.PRT1;
            ParamValue[16] = Configuration.DNS2;
            ParamValue[17] = Configuration.PRT2;
            ParamValue[18] = Configuration.DNS3;
            ParamValue[19] = Configuration.PRT3;
            ParamValue[20] = Configuration.TIMS;
            ParamValue[21] = Configuration.BAUD;
            ParamValue[22] = Configuration.TRDC;
            ParamValue[23] = Configuration.SRV1;
            ParamValue[24] = Configuration.SRV2;
            int i;
            Byte[] cmd;
            try
            {
                Int32 k;
                for (i = 0; i < ParamValue.Length; i++)
                {
                    // Progress grows by 4 per parameter, counted before the ChangeParams filter,
                    // so the 25 parameters add 100.
                    pbRefresh += 4;
                    // A null or short ChangeParams throws inside the empty catch, so the parameter
                    // is sent instead of skipped.
                    try { if (!ChangeParams[i] && !LoadConfigFile) continue; }
                    catch { }
                    cmd = Encoding.ASCII.GetBytes(ConfigCommandWiFi[i] +
                        "=" + ParamValue[i]);
                    TryCounter = 0;
                    for (k = 0; k < 3; k++)
                    {
                        if (!RemoteMode)
                        {
                            MODBUS.COMPortWrite(CMD_PARAM, cmd);
                            StatusCode = MODBUS.COMPortRead(DefTimeOut, ref NoData);
                            if ((StatusCode == 11) ||
                                (StatusCode == 12))
                                break;
                            if (StatusCode != 0)
                                continue;
                            else
                                break;
                        }
                        else
                        {
                            // The remote attempts are counted the same way as in the read loop;
                            // reaching the third attempt triggers the reconnect block.
                            TryCounter++;
                            LAN.WriteTCP(CMD_PARAM, cmd);
                            StatusCode = LAN.ReadTCP(TimeOutTCP, out NoData);
                            if ((StatusCode == 11) ||
                                (StatusCode == 12))
                                break;
                            if (StatusCode != 0)
                                continue;
                            else
                                break;
                        }
                    }
                    if (RemoteMode && TryCounter == 3)
                    {
                        // A failed reconnect sets progress to 100 and returns _err(5, last status)
                        // without sending the save command.
                        if (LAN.Reconnect() != 0)
                        {
                            pbRefresh = 100;
                            return _err(5, StatusCode);
                        }
                        for (k = 0; k < 3; k++)
                        {
                            LAN.WriteTCP(CMD_PARAM, cmd);
                            StatusCode = LAN.ReadTCP(TimeOutTCP, out Data);
                            if ((StatusCode == 11) ||
                                (StatusCode == 12))
                                break;
                            if (StatusCode != 0)
                                continue;
                            else
                                break;
                        }
                    }
                    // A write answered with 11 or 12 is skipped without error; any other final
                    // failure returns _err(5, status).
                    if ((StatusCode == 11) ||
                        (StatusCode == 12))
                    {
                        continue;
                    }
                    if (StatusCode != 0)
                        return _err(5, StatusCode);
                }
                //Сохранить конфигурацию
                for (k = 0; k < 3; k++)
                {
                    // The save command is tried up to three times with no reconnect; the status of
                    // the last try decides the result.
                    if (!RemoteMode)
                    {
                        MODBUS.COMPortWrite(CMD_SAVE_CONFIG, NoData);
                        StatusCode = MODBUS.COMPortRead(DefTimeOut, ref NoData);
                        if (StatusCode != 0)
                            continue;
                        else
                            break;
                    }
                    else
                    {
                        LAN.WriteTCP(CMD_SAVE_CONFIG, NoData);
                        StatusCode = LAN.ReadTCP(TimeOutTCP, out NoData);
                        if (StatusCode != 0)
                            continue;
                        else
                            break;
                    }
                }
                if (StatusCode != 0)
                    return _err(5, StatusCode);
            }
            catch { return _err(5); }
            return 0;
        }
        /// <summary>
        /// Проверка подключения к модему Wi-Fi
        /// </summary>
        /// <returns>true - подключен / false - не подключен</returns>
        public Boolean CheckConnectWiFi()
        {
            // There is no try block: an empty reply with status 0 throws at Data[0] to the caller.
            // Because the three mode constants are equal, MODE? is what ties this check to WiFi.
            MODBUS.COMPortWrite(CMD_CHECK_MODE);
            StatusCode = MODBUS.COMPortRead(DefTimeOut, ref Data);
            if (StatusCode != 0 ||
                (Data[0] != CONFIG_MODE_WF))
                return false;
            var cmd = Encoding.ASCII.GetBytes("MODE?");
            MODBUS.COMPortWrite(CMD_PARAM, cmd);
            StatusCode = MODBUS.COMPortRead(DefTimeOut, ref Data);
            if (StatusCode != 0)
                return false;
            else
                return true;
        }
        #endregion
        #region 2xSIM
        /// <summary>
        /// Открывает указанный COM-Порт для конфигурации
        /// </summary>
        /// <param name="_PortName">Имя Ком-порта (пример СОМ1)</param>
        /// <param name="_BaudRate">Скорость порта (стандартно 115200)</param>
        /// <param name="_DataBits">Биты данных (стандартно 8)</param>
        /// <param name="_StopBits">Стоп биты (стандартно 1)</param>
        /// <param name="_DtrRts">DtrRts (стандартно без флажка)</param>
        /// <returns>Код типа: bbbbbbbb (b - byte)
        /// bbbbbbbb - код ошибки</returns>
        public UInt16 InitCOMPortModem2xSIM(String _PortName, Int32 _BaudRate, Int32 _DataBits, Int32 _StopBits, Int32 _DtrRts)
        {
            // This opens the shared MODBUS object, like the ISM and WiFi variants, and returns the
            // plain value 25 on failure.
            if (MODBUS.InitCOMPort(_PortName, _BaudRate, _DataBits, _StopBits, _DtrRts) != 0)
                return 25;
            return 0;
        }
        /// <summary>
        /// Закрывает ранее открытый COM-Порт для конфигурации
        /// </summary>
        /// <returns>Код типа: bbbbbbbb (b - byte)
        /// bbbbbbbb - код ошибки</returns>
        public UInt16 CloseCOMPortModem2xSIM()
        {
            MODBUS.CloseCOMPort();
            return 0;
        }
        /// <summary>
        /// Переводит модем в режим конфигурации
        /// </summary>
        /// <returns>Код типа: bbbbbbbb (b - byte)
        /// bbbbbbbb - код ошибки</returns>
        public UInt16 ConfigurationMode2xSIM(Boolean Mode)
        {
            try
            {
                // The entry sequence matches the WiFi and ISM ones, except that the password frame
                // is sent twice and both sends must be acknowledged.
                if (Mode)
                {
                    //Пробуем в режим перейти и проверить
                    MODBUS.COMPortWrite(CMD_GO_ACCESS, NoData);
                    StatusCode = MODBUS.COMPortRead(DefTimeOut, ref Data);
                    if (StatusCode != 0)
                        return _err(1, StatusCode);

                    // Получение случайной последовательности bytes
                    var arr = new byte[4];
                    using (var rng = new RNGCryptoServiceProvider())
                        rng.GetBytes(arr);
                    // MyKey is the four random bytes that were just drawn, read as an Int32; the
                    // same bytes are the CMD_GO_CONFIG payload.
                    int MyKey = BitConverter.ToInt32(arr, 0);
                    MODBUS.COMPortWrite(CMD_GO_CONFIG, arr);
                    StatusCode = MODBUS.COMPortRead(DefTimeOut, ref Data);
                    if (StatusCode != 0)
                        return _err(1, StatusCode);

                    // Расчет пароля
                    var pkey = BitConverter.ToInt32(Data, 0);
                    // pkey is the first four bytes of the modem's reply. Fewer bytes throw and
                    // return _err(255).
                    var CalculatedPSW = Find_Class.CalcPSW(MyKey, pkey);
                    var Password = BitConverter.GetBytes(CalculatedPSW);
                    MODBUS.COMPortWrite(CMD_PWD, Password);
                    StatusCode = MODBUS.COMPortRead(DefTimeOut, ref NoData);
                    if (StatusCode != 0)
                        return _err(1, StatusCode);
                    // The same password bytes go out a second time. A failure here is reported
                    // like the first one, as _err(1, status).
                    MODBUS.COMPortWrite(CMD_PWD, Password);
                    StatusCode = MODBUS.COMPortRead(DefTimeOut, ref NoData);
                    if (StatusCode != 0)
                        return _err(1, StatusCode);
                    // Проверка режима 2xSIM

                    // Сначала ничего ранее не открыто
                    var cmd = Encoding.ASCII.GetBytes("PIN1?");
                    // PIN1? is the 2xSIM probe. If it fails, MODE? is tried only to choose the
                    // code: an answer gives _err(1, 32) = 0x0120; otherwise the result is _err(1,
                    // status of PIN1?).
                    MODBUS.COMPortWrite(CMD_PARAM, cmd);
                    StatusCode = MODBUS.COMPortRead(DefTimeOut, ref Data);
                    // The PIN1? status is saved here because the MODE? attempt overwrites
                    // StatusCode.
                    byte pinStatus = StatusCode;
                    if (StatusCode != 0)
                    {
                        // Попробуем проверить 
                        cmd = Encoding.ASCII.GetBytes("MODE?");
                        MODBUS.COMPortWrite(CMD_PARAM, cmd);
                        StatusCode = MODBUS.COMPortRead(DefTimeOut, ref Data);
                        if (StatusCode == 0)
                            return _err(1, 32);
                        return _err(1, pinStatus);
                    }
                }
                else
                {
                    //Сбрасываем
                    MODBUS.COMPortWrite(CMD_RESET, NoData);
                    // A reset failure gets high byte 2.
                    StatusCode = MODBUS.COMPortRead(DefTimeOut, ref NoData);
                    if (StatusCode != 0)
                        return _err(2, StatusCode);
                }
                return 0;
            }
            catch
            {
                return _err(255);
            }
        }
        /// <summary>
        /// Читает информацию о реквизитах модема
        /// </summary>
        /// <param name="RequisitesInfo">Структура реквизитов модема</param>
        /// <returns>Код типа: bbbbbbbb (b - byte)
        /// bbbbbbbb - код ошибки</returns>
        public UInt16 GetModem2xSIMRequisitesInfo(out ModemInfo RequisitesInfo)
        {
            String DataS;
            String[] Sensor = new String[7];
            ModemInfo RequisitesInfo_ = new ModemInfo("", "", "", "", "", "", "");
            RequisitesInfo = RequisitesInfo_;
            Int32 K;
            String A;
            Int32 j, i;
            try
            {
                //Отсылаем запрос реквизитов
                if (!RemoteMode)
                {
                    MODBUS.COMPortWrite(CMD_SEND_REKV);
                    StatusCode = MODBUS.COMPortRead(DefTimeOut, ref Data);
                }
                else
                {
                    LAN.WriteTCP(CMD_SEND_REKV);
                    StatusCode = LAN.ReadTCP(TimeOutTCP, out Data);
                }
                if (StatusCode != 0)
                    return _err(4, StatusCode);

                // The reply is parsed as in the ISM and WiFi readers. For "av=3;", K = 4 and
                // Substring(3, 1) = "3", which lands in Sensor[4] and becomes verApplication.
                DataS = Encoding.GetEncoding(1251).GetString(Data);
                for (i = 0; i < 7; i++)
                {
                    if (DataS.Length < 3)
                        break;
                    K = DataS.IndexOf(";");
                    A = DataS.Substring(0, 2);
                    for (j = 0; j < SensorInfoStr.Length; j++)
                        if (A == SensorInfoStr[j])
                            Sensor[j] = DataS.Substring(3, K - 3);
                    DataS = DataS.Remove(0, K + 1);
                }
                RequisitesInfo_.verTextProperties = Sensor[0];
                RequisitesInfo_.nameMake = Sensor[1];
                RequisitesInfo_.verBoard = Sensor[2];
                RequisitesInfo_.verLoader = Sensor[3];
                RequisitesInfo_.verApplication = Sensor[4];
                RequisitesInfo_.dateRecord = Sensor[5];
                RequisitesInfo_.dateConfig = Sensor[6];
                RequisitesInfo = RequisitesInfo_;
                return _err(0, 0);
            }
            catch
            {
                // The struct handed back is the empty one built at the start, because fields are
                // only copied after the loop has finished.
                RequisitesInfo = RequisitesInfo_;
                return _err(4);
            }
        }
        /// <summary>
        /// Mode and band are read as two bytes, in that order, with command 0x31 and no payload.
        /// The read uses up to three tries on the transport chosen by RemoteMode, with no reconnect
        /// step. Status 11 or 12 returns 0 and leaves both outputs at 0.
        /// </summary>
        public UInt16 GetRangeLTE(out byte Mode, out byte Band)
        {
            Mode = 0;
            Band = 0;
            try
            {
                for (int t = 0; t < 3; t++)
                {
                    if (!RemoteMode)
                    {
                        MODBUS.COMPortWrite(0x31);
                        StatusCode = MODBUS.COMPortRead(DefTimeOut, ref Data);
                        if ((StatusCode == 11) ||
                            (StatusCode == 12))
                            break;
                        if (StatusCode != 0)
                            continue;
                        else
                            break;
                    }
                    else
                    {
                        LAN.WriteTCP(0x31);
                        StatusCode = LAN.ReadTCP(TimeOutTCP, out Data);
                        if ((StatusCode == 11) ||
                            (StatusCode == 12))
                            break;
                        if (StatusCode != 0)
                            continue;
                        else
                            break;
                    }
                }
                if ((StatusCode == 11) ||
                    (StatusCode == 12))
                    return 0;
                // After three failed tries the code is _err(3, status).
                if (StatusCode != 0)
                    return _err(3, StatusCode);
                // Считываем
                Mode = Data[0];
                // A reply shorter than two bytes throws on Data[1] and returns _err(3) = 0x0300.
                Band = Data[1];
            }
            catch { return _err(3); }
            return 0;
        }
        /// <summary>
        /// Mode and band are sent as a two-byte payload with command 0x32, with up to three tries.
        /// Status 11 or 12 counts as success. A failure after the third try gives _err(3, status),
        /// while an exception gives _err(5).
        /// </summary>
        public UInt16 SetRangeLTE(byte Mode, byte Band)
        {
            Byte[] Data2 = new byte[2];
            Data2[0] = Mode;
            Data2[1] = Band;
            try
            {
                for (int t = 0; t < 3; t++)
                {
                    if (!RemoteMode)
                    {
                        MODBUS.COMPortWrite(0x32, Data2);
                        StatusCode = MODBUS.COMPortRead(DefTimeOut, ref Data2);
                        if ((StatusCode == 11) ||
                            (StatusCode == 12))
                            break;
                        if (StatusCode != 0)
                            continue;
                        else
                            break;
                    }
                    else
                    {
                        LAN.WriteTCP(0x32, Data2);
                        StatusCode = LAN.ReadTCP(TimeOutTCP, out Data2);
                        if ((StatusCode == 11) ||
                            (StatusCode == 12))
                            break;
                        if (StatusCode != 0)
                            continue;
                        else
                            break;
                    }
                }
                if ((StatusCode == 11) ||
                    (StatusCode == 12))
                    return 0;
                if (StatusCode != 0)
                    return _err(3, StatusCode);
            }
            catch { return _err(5); }
            return 0;
        }
        /// <summary>
        /// Читает конфигурацию 2хSIM
        /// </summary>
        /// <param name="Configuration">Конфигурация 2хSIM</param>
        /// <returns>Код типа: bbbbbbbb (b - byte)
        /// bbbbbbbb - код ошибки</returns>
        public UInt16 GetModem2xSIMConfiguration(ref Modem2xSIMConfiguration Configuration)
        {
            // There are 37 slots, one per ConfigCommand2xSIM name. IoTMode and IoTBand are not
            // among them; they come from GetRangeLTE.
            String[] ParamValue = new String[37];
            Modem2xSIMConfiguration Configuration_ = new Modem2xSIMConfiguration("", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", 0x00, 0x00);
            Configuration = Configuration_;
            byte TryCounter = 0;
            Int32 K;
            Byte[] cmd;
            Int32 i;
            try
            {
                for (i = 0; i < ParamValue.Length; i++)
                {
                    // Progress grows by 3 per parameter, so the 37 queries add 111. The counter is
                    // set to 100 at the end of a successful read.
                    pbRefresh += 3;
                    cmd = Encoding.ASCII.GetBytes(ConfigCommand2xSIM[i] + "?");
                    TryCounter = 0;
                    for (K = 0; K < 3; K++)
                    {
                        if (!RemoteMode)
                        {
                            MODBUS.COMPortWrite(CMD_PARAM, cmd);
                            StatusCode = MODBUS.COMPortRead(DefTimeOut, ref Data);
                            if ((StatusCode == 11)
                                || (StatusCode == 12))
                                break;
                            if (StatusCode != 0)
                                continue;
                            else
                                break;
                        }
                        else
                        {
                            // Remote attempts are counted so that a third attempt, whatever its
                            // result, triggers the reconnect block below.
                            TryCounter++;
                            LAN.WriteTCP(CMD_PARAM, cmd);
                            StatusCode = LAN.ReadTCP(TimeOutTCP, out Data);
                            if ((StatusCode == 11)
                                || (StatusCode == 12))
                                break;
                            if (StatusCode != 0)
                                continue;
                            else
                                break;
                        }
                    }
                    if (RemoteMode && TryCounter == 3)
                    {
                        // A failed reconnect sets progress to 100 and returns _err(3, last
                        // status).
                        if (LAN.Reconnect() != 0)
                        {
                            pbRefresh = 100;
                            return _err(3, StatusCode);
                        }
                        for (K = 0; K < 3; K++)
                        {
                            LAN.WriteTCP(CMD_PARAM, cmd);
                            StatusCode = LAN.ReadTCP(TimeOutTCP, out Data);
                            if ((StatusCode == 11)
                                || (StatusCode == 12))
                                break;
                            if (StatusCode != 0)
                                continue;
                            else
                                break;
                        }
                    }
                    // 11 or 12 leaves this field empty and moves on to the next name.
                    if ((StatusCode == 11) ||
                        (StatusCode == 12))
                    {
                        ParamValue[i] = "";
                        continue;
                    }
                    // Unlike the WiFi and ISM reads, a hard failure here also sets progress to 100
                    // before returning _err(3, status).
                    if (StatusCode != 0)
                    {
                        pbRefresh = 100;
                        return _err(3, StatusCode);
                    }
                    // Only the text after the first "=" is kept. A reply without "=" is kept
                    // whole.
                    ParamValue[i] = Encoding.ASCII.GetString(Data);
                    K = ParamValue[i].IndexOf("=");
                    ParamValue[i] = ParamValue[i].Remove(0, K + 1);
                }
                // Each ParamValue index goes to the field in the same position of the struct. The
                // names at indexes 21 to 23 of ConfigCommand2xSIM feed ON2G, ON3G and ON4G.
                Configuration_.PIN1 = ParamValue[0];
                Configuration_.APN1 = ParamValue[1];
                Configuration_.USR1 = ParamValue[2];
                Configuration_.PWD1 = ParamValue[3];
                Configuration_.PIN2 = ParamValue[4];
                Configuration_.APN2 = ParamValue[5];
                Configuration_.USR2 = ParamValue[6];
                Configuration_.PWD2 = ParamValue[7];
                Configuration_.DNS1 = ParamValue[8];
                Configuration_.PRT1 = ParamValue[9];
                Configuration_.DNS2 = ParamValue[10];
                Configuration_.PRT2 = ParamValue[11];
                Configuration_.DNS3 = ParamValue[12];
                Configuration_.PRT3 = ParamValue[13];
                Configuration_.MUX1 = ParamValue[14];
                Configuration_.TIMS = ParamValue[15];
                Configuration_.BAUD = ParamValue[16];
                Configuration_.UPDM = ParamValue[17];
                Configuration_.UPDP = ParamValue[18];
                Configuration_.TRDC = ParamValue[19];
                Configuration_.CGPS = ParamValue[20];
                Configuration_.ON2G = ParamValue[21];
                Configuration_.ON3G = ParamValue[22];
                Configuration_.ON4G = ParamValue[23];
                Configuration_.OPR1 = ParamValue[24];
                Configuration_.OPR2 = ParamValue[25];
                Configuration_.SIOT = ParamValue[26];
                Configuration_.SCAN = ParamValue[27];
                Configuration_.CSSL = ParamValue[28];
                Configuration_.SCN1 = ParamValue[29];
                Configuration_.SCN2 = ParamValue[30];
                Configuration_.SCN3 = ParamValue[31];
                Configuration_.SCN4 = ParamValue[32];
                Configuration_.SCN5 = ParamValue[33];
                Configuration_.SCN6 = ParamValue[34];
                Configuration_.SCN7 = ParamValue[35];
                Configuration_.SCN8 = ParamValue[36];
                // The LTE range is read only when ON4G holds text. An empty ON4G, including one
                // left empty by status 11 or 12, skips the read, and IoTMode and IoTBand stay 0. A
                // failed range read returns its own code and discards every parameter already
                // read.
                if (Configuration_.ON4G != "")
                {
                    byte Mode = 0, Band = 0;
                    StatusCodeF = GetRangeLTE(out Mode, out Band);
                    if (StatusCodeF != 0) return StatusCodeF;
                    Configuration_.IoTMode = Mode;
                    Configuration_.IoTBand = Band;
                }
                Configuration = Configuration_;
            }
            catch
            {
                return _err(3);
            }
            // Progress is forced to 100 only on this successful path and on the failure paths that
            // set it themselves.
            pbRefresh = 100;
            return 0;
        }
        /// <summary>
        /// Cохраняет конфигурацию 2хSIM
        /// </summary>
        /// <param name="Configuration">Конфигурация 2хSIM</param>
        /// <returns>Код типа: bbbbbbbb (b - byte)
        /// bbbbbbbb - код ошибки</returns>
        public UInt16 SaveModem2xSIMConfiguration(Modem2xSIMConfiguration Configuration)
        {
            // There are 29 slots. Only PIN1 through CSSL, the first 29 names of
            // ConfigCommand2xSIM, are written back. SCN1 to SCN8 are read by
            // GetModem2xSIMConfiguration but are not sent here.
            String[] ParamValue = new String[29];
            byte TryCounter = 0;
            ParamValue[0] = Configuration.PIN1;
            ParamValue[1] = Configuration.APN1;
            ParamValue[2] = Configuration.USR1;
            ParamValue[3] = Configuration.PWD1;
            ParamValue[4] = Configuration.PIN2;
            ParamValue[5] = Configuration.APN2;
            ParamValue[6] = Configuration.USR2;
            ParamValue[7] = Configuration.PWD2;
            ParamValue[8] = Configuration.DNS1;
            ParamValue[9] = Configuration.PRT1;
            ParamValue[10] = Configuration.DNS2;
            ParamValue[11] = Configuration.PRT2;
            ParamValue[12] = Configuration.DNS3;
            ParamValue[13] = Configuration.PRT3;
            ParamValue[14] = Configuration.MUX1;
            ParamValue[15] = Configuration.TIMS;
            ParamValue[16] = Configuration.BAUD;
            ParamValue[17] = Configuration.UPDM;
            ParamValue[18] = Configuration.UPDP;
            ParamValue[19] = Configuration.TRDC;
            ParamValue[20] = Configuration.CGPS;
            ParamValue[21] = Configuration.ON2G;
            ParamValue[22] = Configuration.ON3G;
            ParamValue[23] = Configuration.ON4G;
            ParamValue[24] = Configuration.OPR1;
            ParamValue[25] = Configuration.OPR2;
            ParamValue[26] = Configuration.SIOT;
            ParamValue[27] = Configuration.SCAN;
            ParamValue[28] = Configuration.CSSL;
            int i;
            Byte[] cmd;
            try
            {
                Int32 k;
                for (i = 0; i < ParamValue.Length; i++)
                {
                    // Progress grows by 3 per parameter, 87 for all 29, counted even when
                    // ChangeParams skips an entry.
                    pbRefresh += 3;
                    // A null or short ChangeParams throws into the empty catch, so the filter is
                    // bypassed and the parameter is sent.
                    try { if (!ChangeParams[i] && !LoadConfigFile) continue; }
                    catch { }
                    // A null field concatenates as an empty string, so "NAME=" is sent.
                    cmd = Encoding.ASCII.GetBytes(ConfigCommand2xSIM[i] + "=" + ParamValue[i]);
                    TryCounter = 0;
                    for (k = 0; k < 3; k++)
                    {
                        if (!RemoteMode)
                        {
                            MODBUS.COMPortWrite(CMD_PARAM, cmd);
                            StatusCode = MODBUS.COMPortRead(DefTimeOut, ref NoData);
                            if ((StatusCode == 11) ||
                                (StatusCode == 12))
                                break;
                            if (StatusCode != 0)
                                continue;
                            else
                                break;
                        }
                        else
                        {
                            // Reaching a third remote attempt, whatever its result, triggers the
                            // reconnect block below.
                            TryCounter++;
                            LAN.WriteTCP(CMD_PARAM, cmd);
                            StatusCode = LAN.ReadTCP(TimeOutTCP, out NoData);
                            if ((StatusCode == 11) ||
                                (StatusCode == 12))
                                break;
                            if (StatusCode != 0)
                                continue;
                            else
                                break;
                        }
                    }
                    if (RemoteMode && TryCounter == 3)
                    {
                        // A failed reconnect sets progress to 100 and returns _err(5, last
                        // status). Neither the LTE range nor the save command is sent.
                        if (LAN.Reconnect() != 0)
                        {
                            pbRefresh = 100;
                            return _err(5, StatusCode);
                        }
                        for (k = 0; k < 3; k++)
                        {
                            LAN.WriteTCP(CMD_PARAM, cmd);
                            StatusCode = LAN.ReadTCP(TimeOutTCP, out Data);
                            if ((StatusCode == 11) ||
                                (StatusCode == 12))
                                break;
                            if (StatusCode != 0)
                                continue;
                            else
                                break;
                        }
                    }
                    // A write answered with 11 or 12 skips the parameter without error.
                    if ((StatusCode == 11) ||
                        (StatusCode == 12))
                    {
                        continue;
                    }
                    if (StatusCode != 0)
                        return _err(5, StatusCode);
                }

                //SET IoT MODE + BAND

                if (Configuration.ON4G != "")
                {
                    // The LTE range is written after the parameters and before CMD_SAVE_CONFIG,
                    // and only when ON4G holds text. Its failure code is returned unchanged, and
                    // the save command is then not sent.
                    StatusCodeF = SetRangeLTE(Configuration.IoTMode, Configuration.IoTBand);
                    if (StatusCodeF != 0) return StatusCodeF;
                }

                //Сохранить конфигурацию
                for (k = 0; k < 3; k++)
                {
                    // The save command is tried up to three times with no reconnect. A status
                    // still nonzero after the last try gives _err(5, status).
                    if (!RemoteMode)
                    {
                        MODBUS.COMPortWrite(CMD_SAVE_CONFIG, NoData);
                        StatusCode = MODBUS.COMPortRead(DefTimeOut, ref NoData);
                        if (StatusCode != 0)
                            continue;
                        else
                            break;
                    }
                    else
                    {
                        LAN.WriteTCP(CMD_SAVE_CONFIG, NoData);
                        StatusCode = LAN.ReadTCP(TimeOutTCP, out NoData);
                        if (StatusCode != 0)
                            continue;
                        else
                            break;
                    }
                }
                if (StatusCode != 0)
                    return _err(5, StatusCode);
            }
            catch
            {
                return _err(5);
            }
            return 0;
        }
        /// <summary>
        /// Проверка подключения к передатчику 2хSIM
        /// </summary>
        /// <returns>true - подключен / false - не подключен</returns>
        public Boolean CheckConnect2xSIM()
        {
            // There is no try block: an empty reply with status 0 throws at Data[0] to the caller.
            // Since the three mode constants are equal, the PIN1? answer is what ties this check
            // to 2xSIM.
            MODBUS.COMPortWrite(CMD_CHECK_MODE);
            StatusCode = MODBUS.COMPortRead(DefTimeOut, ref Data);
            if (StatusCode != 0 ||
                (Data[0] != CONFIG_MODE_2S))
                return false;
            var cmd = Encoding.ASCII.GetBytes("PIN1?");
            MODBUS.COMPortWrite(CMD_PARAM, cmd);
            StatusCode = MODBUS.COMPortRead(DefTimeOut, ref Data);
            if (StatusCode != 0)
                return false;
            else
                return true;
        }
        #endregion
        //
        #region SERVICE
        private static Int32 CalcPSW(int ModemKey, int PCKey)
        {
            // Bit i of the result, for i from 0 to 31, is set when bit key1[i] of ModemKey differs
            // from bit key2[i] of PCKey.
            Int32 Ret = 0;
            byte[] key1 = new byte[32];
            byte[] key2 = new byte[32];

            for (int i = 0; i < 32; i++)
            {
                // C# masks an int shift count to its low five bits, so a table entry above 31
                // selects bit entry % 32.
                bool mk_val = (ModemKey & (1 << key1[i])) != 0;
                bool pk_val = (PCKey & (1 << key2[i])) != 0;
                if (mk_val ^ pk_val)
                    Ret |= (1 << i);
            }
            return Ret;
        }
        private static T[] ConcatArrays<T>(params T[][] list)
        {
            // The result is sized to the sum of all lengths and filled in argument order. {1, 2}
            // and {3} give {1, 2, 3}, no arguments give an empty array, and a null inner array
            // throws.
            var result = new T[list.Sum(a => a.Length)];
            int offset = 0;
            for (int x = 0; x < list.Length; x++)
            {
                list[x].CopyTo(result, offset);
                offset += list[x].Length;
            }
            return result;
        }
        private static UInt16 SwapBytes(UInt16 src)
        {
            // src << 8 is computed as an int, and the cast keeps its low 16 bits. For 0x1234,
            // 0x123400 | 0x12 = 0x123412 is truncated to 0x3412.
            return (UInt16)((src << 8) | (src >> 8));
        }
        private UInt16 _err(byte he = 0x00, byte le = 0x00)
        {
            // he becomes the high byte and le the low byte, so the result always fits 16 bits. For
            // example, _err(3, 12) = 0x030C = 780, and _err(255) = 0xFF00.
            return Convert.ToUInt16((he << 8) | le);
        }
        private byte[] ConvertCommandToByte(byte Command)
        {
            // This wraps one command byte in a new one-element array.
            byte[] cmd = { Command };
            return cmd;
        }
        #endregion
        //
        public struct Modem2xSIMConfiguration
        {
            /// <summary>
            /// Field order follows ConfigCommand2xSIM, and the read and save methods copy values by
            /// index. Adding a field needs matching changes in the name table, both methods and
            /// this constructor.
            /// </summary>
            public String PIN1;
            public String APN1;
            public String USR1;
            public String PWD1;
            public String PIN2;
            public String APN2;
            public String USR2;
            public String PWD2;
            public String DNS1;
            public String PRT1;
            public String DNS2;
            public String PRT2;
            public String DNS3;
            public String PRT3;
            public String MUX1;
            public String TIMS;
            public String BAUD;
            public String UPDM;
            public String UPDP;
            public String TRDC;
            public String CGPS;
            public String ON2G;
            public String ON3G;
            public String ON4G;
            public String OPR1;
            public String OPR2;
            public String SIOT;
            public String SCAN;
            public String CSSL;
            public String SCN1;
            public String SCN2;
            public String SCN3;
            public String SCN4;
            public String SCN5;
            public String SCN6;
            public String SCN7;
            public String SCN8;
            /// <summary>
            /// These are not text parameters. They are filled from the two bytes returned by
            /// GetRangeLTE and written back by SetRangeLTE, and only when ON4G holds text.
            /// </summary>
            public byte IoTMode;
            public byte IoTBand;
            /// <summary>
            /// Every field is taken positionally. GetModem2xSIMConfiguration passes 37 empty
            /// strings and two zero bytes to build its starting value.
            /// </summary>
            public Modem2xSIMConfiguration(String pin1, String apn1, String usr1, String pwd1, String pin2, String apn2, String usr2, String pwd2,
                String dns1, String prt1, String dns2, String prt2, String dns3, String prt3, String mux1,
                String tims, String baud, String updm, String updp, String trdc, String cgps,
                String on2g, String on3g, String on4g, String opr1, String opr2, String siot, String scan, String cssl,
                String scn1, String scn2, String scn3, String scn4, String scn5, String scn6, String scn7, String scn8,
                byte iotmode, byte iotband)
            {
                PIN1 = pin1; APN1 = apn1; USR1 = usr1; PWD1 = pwd1;
                PIN2 = pin2; APN2 = apn2; USR2 = usr2; PWD2 = pwd2;
                DNS1 = dns1; PRT1 = prt1;
                DNS2 = dns2; PRT2 = prt2;
                DNS3 = dns3; PRT3 = prt3;
                MUX1 = mux1; TIMS = tims; BAUD = baud; UPDM = updm; UPDP = updp; TRDC = trdc; CGPS = cgps;
                ON2G = on2g; ON3G = on3g; ON4G = on4g; OPR1 = opr1; OPR2 = opr2; SIOT = siot; SCAN = scan; CSSL = cssl;
                SCN1 = scn1; SCN2 = scn2; SCN3 = scn3; SCN4 = scn4; SCN5 = scn5; SCN6 = scn6; SCN7 = scn7; SCN8 = scn8;
                IoTMode = iotmode;
                IoTBand = iotband;
            }
        }
        public struct ModemWiFiConfiguration
        {
            /// <summary>
            /// Field order follows ConfigCommandWiFi. GetModem and SaveModemWiFiConfiguration copy
            /// the fields by that index.
            /// </summary>
            public String MODE;
            public String DHCP;
            public String DHSV;
            public String ATWM;
            public String SERV;
            public String CLNT;
            public String UPDM;
            public String UPDP;
            public String ATWA;
            public String ATIP;
            public String ATSN;
            public String ATGW;
            public String KWEP;
            public String KWPA;
            public String DNS1;
            public String PRT1;
            public String DNS2;
            public String PRT2;
            public String DNS3;
            public String PRT3;
            public String TIMS;
            public String BAUD;
            public String TRDC;
            public String SRV1;
            public String SRV2;
            /// <summary>
            /// GetModemWiFiConfiguration calls this with 25 empty strings so that every field
            /// starts out non-null.
            /// </summary>
            public ModemWiFiConfiguration(String mode, String dhcp, String dhsv, String atwm,
                String serv, String clnt, String updm, String updp, String atwa,
                String atip, String atsn, String atgw, String kwep, String kwpa,
                String dns1, String prt1, String dns2, String prt2, String dns3, String prt3, String tims,
                String baud, String trdc, String srv1, String srv2)
            {
                MODE = mode;
                DHCP = dhcp;
                DHSV = dhsv;
                ATWM = atwm;
                SERV = serv;
                CLNT = clnt;
                UPDM = updm;
                UPDP = updp;
                ATWA = atwa;
                ATIP = atip;
                ATSN = atsn;
                ATGW = atgw;
                KWEP = kwep;
                KWPA = kwpa;
                DNS1 = dns1;
                PRT1 = prt1;
                DNS2 = dns2;
                PRT2 = prt2;
                DNS3 = dns3;
                PRT3 = prt3;
                TIMS = tims;
                BAUD = baud;
                TRDC = trdc;
                SRV1 = srv1;
                SRV2 = srv2;
            }
        }
        public struct Modem1xSIMConfiguration
        {
            /// <summary>
            /// Field order follows ConfigCommand1xSIM. The LIST parser fills the fields by the
            /// position of each matched name.
            /// </summary>
            public String PIN;
            public String APN;
            public String USER;
            public String PASS;
            public String IP;
            public String PORT;
            public String TIM;
            public String BAUD;
            /// <summary>
            /// GetModem1xSIMConfiguration starts from eight empty strings. The parameterless
            /// default used by CheckConnect1xSIM starts from nulls.
            /// </summary>
            public Modem1xSIMConfiguration(String pin, String apn, String user, String pass, String ip, String port, String tim, String baud)
            {
                PIN = pin; APN = apn; USER = user; PASS = pass; IP = ip;
                PORT = port; TIM = tim; BAUD = baud;
            }
        }
        public struct ModemISMConfiguration
        {
            /// <summary>
            /// FREQ and TRDC match indexes 0 and 1 of ConfigCommandISM and of ChangeParams in the
            /// ISM save loop.
            /// </summary>
            public String FREQ;
            public String TRDC;
            public ModemISMConfiguration(String freq, String trdc)
            {
                FREQ = freq; TRDC = trdc;
            }
        }
        public struct ModemInfo
        {
            /// <summary>
            /// These fields are filled from the tagged requisites reply; each one takes the tag at
            /// the same position in SensorInfoStr.
            /// </summary>
            public string verTextProperties;
            public string nameMake;
            public string verBoard;
            public string verLoader;
            public string verApplication;
            public string dateRecord;
            public string dateConfig;
            /// <summary>
            /// The parameters are assigned by name, so the differing order of the assignments below
            /// has no effect on the result.
            /// </summary>
            public ModemInfo(string VerTextProperties, string NameMake, string VerBoard, string VerLoader, string VerApplication, string DateRecord, string DateConfig)
            {
                verTextProperties = VerTextProperties;
                verBoard = VerBoard;
                nameMake = NameMake;
                verApplication = VerApplication;
                dateRecord = DateRecord;
                verLoader = VerLoader;
                dateConfig = DateConfig;
            }
        }
    }
}
