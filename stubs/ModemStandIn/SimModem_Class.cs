// Заглушка (stand-in) модема: параметры в памяти, команды двоичного протокола и AT-протокола Wismo (1xSIM),
// написана по вызовам ModemCommandsClass и классов протоколов. Настоящий модем здесь недоступен.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Protocols;

namespace ModemStandIn
{
    public class SimModem_Class
    {
        public const byte WORK_MODE = 1;
        public const byte CONFIG_MODE = 0x82;
        public readonly string Model;                  // 1xSIM, 2xSIM, Wi-Fi, ISM
        public readonly string Name;                   // hd: наименование модели
        public byte Address = 0;                       // адрес в заголовке кадра
        public byte Mode = WORK_MODE;
        private Dictionary<string, string> Params = new Dictionary<string, string>();
        private Dictionary<string, string> Saved;
        private byte[] RangeLTE = { 0, 0 }, SavedRangeLTE = { 0, 0 };
        private int PCKey, ModemKey;
        private bool KeyReceived = false;

        public SimModem_Class(string model, string name = null)
        {
            Model = model;
            Name = name ?? (model == "2xSIM" ? "Модем 2xSIM 4G" : "Модем " + model);
            foreach (string p in ParamNames())
                Params[p] = p.StartsWith("PIN") ? "0000" : p.StartsWith("APN") ? "internet" : p == "TRDC" ? "01.01.2026" : "0";
            Saved = new Dictionary<string, string>(Params);
        }

        private bool Is4G { get { return Model == "2xSIM" && Name.Contains("4G"); } }

        private IEnumerable<string> ParamNames()
        {
            switch (Model)
            {
                case "1xSIM": return new[] { "PIN", "APN", "USER", "PASS", "IP", "PORT", "TIM", "BAUD" };
                case "ISM": return new[] { "FREQ", "TRDC" };
                case "Wi-Fi":
                    return new[] { "MODE", "DHCP", "DHSV", "ATWM", "SERV", "CLNT", "UPDM", "UPDP", "ATWA", "ATIP", "ATSN", "ATGW", "KWEP", "KWPA",
                                   "DNS1", "PRT1", "DNS2", "PRT2", "DNS3", "PRT3", "TIMS", "BAUD", "TRDC", "SRV1", "SRV2" };
            }
            var names = new List<string> { "PIN1", "APN1", "USR1", "PWD1", "PIN2", "APN2", "USR2", "PWD2", "DNS1", "PRT1", "DNS2", "PRT2",
                                            "DNS3", "PRT3", "MUX1", "TIMS", "BAUD", "UPDM", "UPDP", "TRDC", "OPR1", "OPR2" };
            if (!Name.Contains("GPRS")) names.AddRange(new[] { "CGPS", "OO2G", "OO3G" });
            if (Is4G) names.AddRange(new[] { "OO4G", "SIOT", "SCAN", "CSSL", "SCN1", "SCN2", "SCN3", "SCN4", "SCN5", "SCN6", "SCN7", "SCN8" });
            return names;
        }

        /// <summary>
        /// Команда двоичного протокола; возвращает код ошибки модема (0 - выполнено) и данные ответа
        /// </summary>
        public byte Command(byte cmd, byte[] data, out byte[] answer)
        {
            answer = new byte[0];
            lock (this)
            {
                switch (cmd)
                {
                    case 0x07: answer = new[] { Mode }; return 0;
                    case 0x08: return 0;
                    case 0x12:
                        if (data.Length != 4) return 0x02;
                        PCKey = BitConverter.ToInt32(data, 0);
                        ModemKey = Random.Shared.Next(int.MinValue, int.MaxValue);
                        KeyReceived = true;
                        answer = BitConverter.GetBytes(ModemKey);
                        return 0;
                    case 0x55:
                        if (!KeyReceived || data.Length != 4 || BitConverter.ToInt32(data, 0) != Find_Class.CalcPSW(PCKey, ModemKey)) return 0x08;
                        Mode = CONFIG_MODE;
                        return 0;
                    case 0x0F:
                        Params = new Dictionary<string, string>(Saved);
                        RangeLTE = (byte[])SavedRangeLTE.Clone();
                        Mode = WORK_MODE;
                        KeyReceived = false;
                        return 0;
                    case 0x00:
                        // cp1251 без CodePagesEncodingProvider, чтобы тесты проверяли его регистрацию в ModemCommandsClass
                        answer = ("tr:1.0;hd:" + Name + ";hp:1.0;bv:1.0;av:1.0;ad:01.01.2026;dc:" + Params.GetValueOrDefault("TRDC") + ";")
                                 .Select(c => c >= 'А' && c <= 'я' ? (byte)(c - 'А' + 0xC0) : c == 'Ё' ? (byte)0xA8 : c == 'ё' ? (byte)0xB8 : (byte)c).ToArray();
                        return 0;
                }
                if (Mode != CONFIG_MODE) return 0x08;
                switch (cmd)
                {
                    case 0x16:
                        string s = Encoding.ASCII.GetString(data);
                        int eq = s.IndexOf('=');
                        string name = s.EndsWith("?") ? s.Remove(s.Length - 1) : eq > 0 ? s.Substring(0, eq) : null;
                        if (name == null) return 0x02;
                        if (!Params.ContainsKey(name)) return 0x01;
                        if (s.EndsWith("?")) answer = Encoding.ASCII.GetBytes(name + "=" + Params[name]);
                        else Params[name] = s.Substring(eq + 1);
                        return 0;
                    case 0x20:
                        Saved = new Dictionary<string, string>(Params);
                        SavedRangeLTE = (byte[])RangeLTE.Clone();
                        return 0;
                    case 0x31:
                        if (!Is4G) return 0x01;
                        answer = (byte[])RangeLTE.Clone();
                        return 0;
                    case 0x32:
                        if (!Is4G) return 0x01;
                        if (data.Length != 2) return 0x02;
                        RangeLTE = data;
                        return 0;
                }
                return 0x01;
            }
        }

        /// <summary>
        /// AT-протокол 1xSIM: разбирает принятый текст, возвращает ответ или null, когда ответить нечего
        /// </summary>
        public string CommandAT(ref string input)
        {
            if (input.EndsWith("          ")) { input = ""; return "\r\nwismo\r\n> "; }
            // AT_Class.COMPortRead отбрасывает ">" и два знака перед "OK", поэтому "  OK"
            if (input.EndsWith("LIST")) { input = ""; return string.Concat(Params.Select(p => p.Key + ":[" + p.Value + "]\r\n")) + "  OK\r\n> "; }
            int cr = input.IndexOf('\r');
            if (cr < 0) return null;
            string line = input.Substring(0, cr);
            input = input.Substring(cr + 1);
            int eq = line.IndexOf('=');
            if (eq < 0 || !Params.ContainsKey(line.Substring(0, eq))) return "ERROR\r\n> ";
            Params[line.Substring(0, eq)] = line.Substring(eq + 1);
            return "  OK\r\n> ";
        }
    }
}
