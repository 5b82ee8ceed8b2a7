/*
 * Saves and loads modem configurations as small XML files, with one layout per modem kind. The
 * root configuration element has a modem attribute naming the kind, and child elements hold each
 * field as attribute text. Each Save method writes the whole document in one pass and reports 0 or
 * 0x21. Each Open method first checks that the file exists, then calls CheckModel to confirm the
 * modem attribute before reading. It returns 0, 0x22 for a missing or unparsable file, or 0x23 for
 * a different kind. A Save and its matching Open must use the same element and attribute names for
 * a file to round-trip.
 */
using System;

using System.Xml;
using System.IO;
using Commands;

namespace Modem2SIM
{
    /// <summary>
    /// Holds no state besides constants, so one instance can serve any number of calls.
    /// </summary>
    public class XML_Configuration
    {
        /// <summary>
        /// Model codes returned by CheckModel, each matching one modem attribute value written by a
        /// Save method. A CheckModel result of 0 means no recognized value was found.
        /// </summary>
        private const byte MODE_1xSIM = 1;
        private const byte MODE_2xSIM = 2;
        private const byte MODE_WIFI = 3;
        private const byte MODE_ISM = 4;

        /// <summary>
        /// Packs two bytes into a 16-bit code with he as the high byte. For example, he = 0x02 and
        /// le = 0x21 gives 0x0221; with both defaults it returns 0.
        /// </summary>
        private ushort _err(byte he = 0, byte le = 0) { return Convert.ToUInt16(he << 8 | le); }

        /// <summary>
        /// Writes a 1xSIM file: a root with modem="1xSIM", then SIM, SERVER and SPEED elements.
        /// Several attribute names differ from the field names: USER is written as USR, PASS as
        /// PWD, IP as DNS, PORT as PRT and TIM as TIMS. Open1xSIMConfiguration reads them back by
        /// those same attribute names.
        /// </summary>
        public byte Save1xSIMConfiguration(string ConfigurationXMLFileName, ModemCommandsClass.Modem1xSIMConfiguration Configuration)
        {
            try
            {
                // Indented output, with all attributes of an element kept on one line.
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;
                settings.NewLineOnAttributes = false;

                using XmlWriter xmlWriter = XmlWriter.Create(ConfigurationXMLFileName, settings);

                // XmlWriter.Create has already opened the named file for writing, replacing any
                // earlier content. The using declaration disposes the writer when the try block
                // ends.
                xmlWriter.WriteStartDocument();
                xmlWriter.WriteStartElement("configuration");
                xmlWriter.WriteAttributeString("modem", "1xSIM");
                xmlWriter.WriteStartElement("SIM");
                xmlWriter.WriteAttributeString("PIN", Configuration.PIN);
                xmlWriter.WriteAttributeString("APN", Configuration.APN);
                xmlWriter.WriteAttributeString("USR", Configuration.USER);
                xmlWriter.WriteAttributeString("PWD", Configuration.PASS);
                xmlWriter.WriteEndElement();
                xmlWriter.WriteStartElement("SERVER");
                xmlWriter.WriteAttributeString("DNS", Configuration.IP);
                xmlWriter.WriteAttributeString("PRT", Configuration.PORT);
                xmlWriter.WriteEndElement();
                xmlWriter.WriteStartElement("SPEED");
                xmlWriter.WriteAttributeString("TIMS", Configuration.TIM);
                xmlWriter.WriteAttributeString("BAUD", Configuration.BAUD);
                xmlWriter.WriteEndElement();
                xmlWriter.WriteEndElement();
                xmlWriter.WriteEndDocument();

                // Flush and Close push the buffered text to the file before success is reported.
                // The later disposal finds the writer already closed.
                xmlWriter.Flush();
                xmlWriter.Close();
            }
            catch { return 0x21; }
            // Any exception while opening or writing, such as a bad path or denied access, has
            // already become 0x21. Reaching this line means the whole document was written.
            return 0;
        }
        /// <summary>
        /// Follows the same pattern for 2xSIM. SIM holds two slots, SERVER holds three DNS/port
        /// pairs plus MUX1, and SPEED holds the radio options. There is also an UPDATE element,
        /// which the 1xSIM layout lacks.
        /// </summary>
        public byte Save2xSIMConfiguration(string ConfigurationXMLFileName, ModemCommandsClass.Modem2xSIMConfiguration Configuration)
        {
            try
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;
                settings.NewLineOnAttributes = false;

                using XmlWriter xmlWriter = XmlWriter.Create(ConfigurationXMLFileName, settings);

                xmlWriter.WriteStartDocument();
                xmlWriter.WriteStartElement("configuration");
                xmlWriter.WriteAttributeString("modem", "2xSIM");
                xmlWriter.WriteStartElement("SIM");
                xmlWriter.WriteAttributeString("PIN1", Configuration.PIN1);
                xmlWriter.WriteAttributeString("OPR1", Configuration.OPR1);
                xmlWriter.WriteAttributeString("APN1", Configuration.APN1);
                xmlWriter.WriteAttributeString("USR1", Configuration.USR1);
                xmlWriter.WriteAttributeString("PWD1", Configuration.PWD1);
                xmlWriter.WriteAttributeString("PIN2", Configuration.PIN2);
                xmlWriter.WriteAttributeString("OPR2", Configuration.OPR2);
                xmlWriter.WriteAttributeString("APN2", Configuration.APN2);
                xmlWriter.WriteAttributeString("USR2", Configuration.USR2);
                xmlWriter.WriteAttributeString("PWD2", Configuration.PWD2);
                xmlWriter.WriteEndElement();
                xmlWriter.WriteStartElement("SERVER");
                xmlWriter.WriteAttributeString("DNS1", Configuration.DNS1);
                xmlWriter.WriteAttributeString("PRT1", Configuration.PRT1);
                xmlWriter.WriteAttributeString("DNS2", Configuration.DNS2);
                xmlWriter.WriteAttributeString("PRT2", Configuration.PRT2);
                xmlWriter.WriteAttributeString("DNS3", Configuration.DNS3);
                xmlWriter.WriteAttributeString("PRT3", Configuration.PRT3);
                xmlWriter.WriteAttributeString("MUX1", Configuration.MUX1);
                xmlWriter.WriteEndElement();
                // SPEED carries eleven attributes here against two in the 1xSIM layout. Each Open
                // method reads only the attributes its own layout defines.
                xmlWriter.WriteStartElement("SPEED");
                xmlWriter.WriteAttributeString("TIMS", Configuration.TIMS);
                xmlWriter.WriteAttributeString("BAUD", Configuration.BAUD);
                xmlWriter.WriteAttributeString("CGPS", Configuration.CGPS);
                xmlWriter.WriteAttributeString("ON2G", Configuration.ON2G);
                xmlWriter.WriteAttributeString("ON3G", Configuration.ON3G);
                xmlWriter.WriteAttributeString("ON4G", Configuration.ON4G);
                xmlWriter.WriteAttributeString("SIOT", Configuration.SIOT);
                xmlWriter.WriteAttributeString("SCAN", Configuration.SCAN);
                xmlWriter.WriteAttributeString("CSSL", Configuration.CSSL);
                // IoTMode and IoTBand are the only fields not written as plain strings. They are
                // written with ToString and read back with Convert.ToByte, so their text must be a
                // whole number from 0 to 255 for the file to reload with 0.
                xmlWriter.WriteAttributeString("MODE", Configuration.IoTMode.ToString());
                xmlWriter.WriteAttributeString("BAND", Configuration.IoTBand.ToString());
                xmlWriter.WriteEndElement();
                // UPDATE holds UPDM and UPDP. Both Open2xSIMConfiguration and
                // OpenWiFiConfiguration read this element.
                xmlWriter.WriteStartElement("UPDATE");
                xmlWriter.WriteAttributeString("UPDM", Configuration.UPDM);
                xmlWriter.WriteAttributeString("UPDP", Configuration.UPDP);
                xmlWriter.WriteEndElement();
                xmlWriter.WriteEndElement();
                xmlWriter.WriteEndDocument();

                xmlWriter.Flush();
                xmlWriter.Close();
            }
            catch { return 0x21; }
            return 0;
        }
        /// <summary>
        /// Writes the Wi-Fi layout: WIFI, LAN, SERVER, SPEED and UPDATE elements. The root carries
        /// modem="Wi-Fi", the value CheckModel maps to MODE_WIFI.
        /// </summary>
        public byte SaveWiFiConfiguration(string ConfigurationXMLFileName, ModemCommandsClass.ModemWiFiConfiguration Configuration)
        {
            try
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;
                settings.NewLineOnAttributes = false;

                using XmlWriter xmlWriter = XmlWriter.Create(ConfigurationXMLFileName, settings);

                xmlWriter.WriteStartDocument();
                xmlWriter.WriteStartElement("configuration");
                xmlWriter.WriteAttributeString("modem", "Wi-Fi");
                xmlWriter.WriteStartElement("WIFI");
                xmlWriter.WriteAttributeString("MODE", Configuration.MODE);
                xmlWriter.WriteAttributeString("DHCP", Configuration.DHCP);
                xmlWriter.WriteAttributeString("DHSV", Configuration.DHSV);
                xmlWriter.WriteAttributeString("ATWM", Configuration.ATWM);
                xmlWriter.WriteAttributeString("SERV", Configuration.SERV);
                xmlWriter.WriteAttributeString("CLNT", Configuration.CLNT);
                xmlWriter.WriteEndElement();
                xmlWriter.WriteStartElement("LAN");
                xmlWriter.WriteAttributeString("ATWA", Configuration.ATWA);
                xmlWriter.WriteAttributeString("ATIP", Configuration.ATIP);
                xmlWriter.WriteAttributeString("ATSN", Configuration.ATSN);
                xmlWriter.WriteAttributeString("ATGW", Configuration.ATGW);
                xmlWriter.WriteAttributeString("KWEP", Configuration.KWEP);
                xmlWriter.WriteAttributeString("KWPA", Configuration.KWPA);
                xmlWriter.WriteEndElement();
                xmlWriter.WriteStartElement("SERVER");
                xmlWriter.WriteAttributeString("DNS1", Configuration.DNS1);
                xmlWriter.WriteAttributeString("PRT1", Configuration.PRT1);
                xmlWriter.WriteAttributeString("DNS2", Configuration.DNS2);
                xmlWriter.WriteAttributeString("PRT2", Configuration.PRT2);
                xmlWriter.WriteAttributeString("DNS3", Configuration.DNS3);
                xmlWriter.WriteAttributeString("PRT3", Configuration.PRT3);
                // SRV1 and SRV2 take the place of the 2xSIM layout's MUX1 in the SERVER element.
                xmlWriter.WriteAttributeString("SRV1", Configuration.SRV1);
                xmlWriter.WriteAttributeString("SRV2", Configuration.SRV2);
                xmlWriter.WriteEndElement();
                xmlWriter.WriteStartElement("SPEED");
                xmlWriter.WriteAttributeString("TIMS", Configuration.TIMS);
                xmlWriter.WriteAttributeString("BAUD", Configuration.BAUD);
                xmlWriter.WriteEndElement();
                xmlWriter.WriteStartElement("UPDATE");
                xmlWriter.WriteAttributeString("UPDM", Configuration.UPDM);
                xmlWriter.WriteAttributeString("UPDP", Configuration.UPDP);
                xmlWriter.WriteEndElement();
                xmlWriter.WriteEndElement();
                xmlWriter.WriteEndDocument();

                xmlWriter.Flush();
                xmlWriter.Close();
            }
            catch { return 0x21; }
            return 0;
        }
        /// <summary>
        /// The ISM layout holds one value, FREQ, in a MAIN element. The root's modem text "868 MHz"
        /// is exactly what CheckModel compares against, so changing it on one side only makes saved
        /// files open as 0x23.
        /// </summary>
        public byte SaveISMConfiguration(string ConfigurationXMLFileName, ModemCommandsClass.ModemISMConfiguration Configuration)
        {
            try
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;
                settings.NewLineOnAttributes = false;

                using XmlWriter xmlWriter = XmlWriter.Create(ConfigurationXMLFileName, settings);

                xmlWriter.WriteStartDocument();
                xmlWriter.WriteStartElement("configuration");
                xmlWriter.WriteAttributeString("modem", "868 MHz");
                xmlWriter.WriteStartElement("MAIN");
                xmlWriter.WriteAttributeString("FREQ", Configuration.FREQ);
                xmlWriter.WriteEndElement();
                xmlWriter.WriteEndElement();
                xmlWriter.WriteEndDocument();

                xmlWriter.Flush();
                xmlWriter.Close();
            }
            catch { return 0x21; }
            return 0;
        }

        /// <summary>
        /// Returns 0 on success, 0x22 if the file is missing or cannot be parsed, and 0x23 if it
        /// belongs to another modem kind. Configuration gets a value with every field empty before
        /// any check, so the out parameter is set on every return path. Callers should test the
        /// return code before using it.
        /// </summary>
        public byte Open1xSIMConfiguration(string ConfigurationXMLFileName, out ModemCommandsClass.Modem1xSIMConfiguration Configuration)
        {
            ModemCommandsClass.Modem1xSIMConfiguration conf
                = new ModemCommandsClass.Modem1xSIMConfiguration("", "", "", "", "", "", "", "");
            Configuration = conf;

            // The existence check comes first, so a missing file gives 0x22 without CheckModel
            // opening it. CheckModel then parses the whole file once before this method parses it
            // again.
            if (File.Exists(ConfigurationXMLFileName) == false) return 0x22;
            byte model = CheckModel(ConfigurationXMLFileName);
            if (model == 0x22) return 0x22;
            // CheckModel returns 0 when no configuration element carries a known modem value.
            // Since 0 is not MODE_1xSIM, such files also give 0x23.
            if (model != MODE_1xSIM) return 0x23;

            try
            {
                using XmlReader xmlReader = XmlReader.Create(ConfigurationXMLFileName);

                // Elements are matched by name at any depth and in any order. If an element name
                // repeats, the later one overwrites the fields set by the earlier one, and
                // unlisted elements are skipped.
                while (xmlReader.Read())
                {
                    if (xmlReader.NodeType == XmlNodeType.Element)
                    {
                        switch (xmlReader.Name)
                        {
                            case "SIM":
                                // GetAttribute returns null for an absent attribute. A missing
                                // attribute therefore replaces the empty default with null rather
                                // than leaving it.
                                Configuration.PIN = xmlReader.GetAttribute("PIN");
                                Configuration.APN = xmlReader.GetAttribute("APN");
                                Configuration.USER = xmlReader.GetAttribute("USR");
                                Configuration.PASS = xmlReader.GetAttribute("PWD");
                                break;

                            case "SERVER":
                                Configuration.IP = xmlReader.GetAttribute("DNS");
                                Configuration.PORT = xmlReader.GetAttribute("PRT");
                                break;

                            case "SPEED":
                                Configuration.TIM = xmlReader.GetAttribute("TIMS");
                                Configuration.BAUD = xmlReader.GetAttribute("BAUD");
                                break;

                            default:
                                break;
                        }
                    }
                }
                xmlReader.Close();
            }
            catch { return 0x22; }
            // If parsing throws part way, the catch returns 0x22. Configuration then keeps
            // whatever fields were already read.
            return 0;
        }
        /// <summary>
        /// Uses the same checks and return codes as Open1xSIMConfiguration. The initial value has
        /// empty strings for the text fields and 0 for the two trailing numeric arguments.
        /// </summary>
        public byte Open2xSIMConfiguration(string ConfigurationXMLFileName, out ModemCommandsClass.Modem2xSIMConfiguration Configuration)
        {
            ModemCommandsClass.Modem2xSIMConfiguration conf
                = new ModemCommandsClass.Modem2xSIMConfiguration("", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", 0, 0);
            Configuration = conf;

            if (File.Exists(ConfigurationXMLFileName) == false) return 0x22;
            byte model = CheckModel(ConfigurationXMLFileName);
            if (model == 0x22) return 0x22;
            if (model != MODE_2xSIM) return 0x23;

            try
            {
                using XmlReader xmlReader = XmlReader.Create(ConfigurationXMLFileName);

                while (xmlReader.Read())
                {
                    if (xmlReader.NodeType == XmlNodeType.Element)
                    {
                        switch (xmlReader.Name)
                        {
                            case "SIM":
                                Configuration.PIN1 = xmlReader.GetAttribute("PIN1");
                                Configuration.OPR1 = xmlReader.GetAttribute("OPR1");
                                Configuration.APN1 = xmlReader.GetAttribute("APN1");
                                Configuration.USR1 = xmlReader.GetAttribute("USR1");
                                Configuration.PWD1 = xmlReader.GetAttribute("PWD1");
                                Configuration.PIN2 = xmlReader.GetAttribute("PIN2");
                                Configuration.OPR2 = xmlReader.GetAttribute("OPR2");
                                Configuration.APN2 = xmlReader.GetAttribute("APN2");
                                Configuration.USR2 = xmlReader.GetAttribute("USR2");
                                Configuration.PWD2 = xmlReader.GetAttribute("PWD2");
                                break;

                            case "SERVER":
                                Configuration.DNS1 = xmlReader.GetAttribute("DNS1");
                                Configuration.PRT1 = xmlReader.GetAttribute("PRT1");
                                Configuration.DNS2 = xmlReader.GetAttribute("DNS2");
                                Configuration.PRT2 = xmlReader.GetAttribute("PRT2");
                                Configuration.DNS3 = xmlReader.GetAttribute("DNS3");
                                Configuration.PRT3 = xmlReader.GetAttribute("PRT3");
                                Configuration.MUX1 = xmlReader.GetAttribute("MUX1");
                                break;

                            case "SPEED":
                                Configuration.TIMS = xmlReader.GetAttribute("TIMS");
                                Configuration.BAUD = xmlReader.GetAttribute("BAUD");
                                Configuration.CGPS = xmlReader.GetAttribute("CGPS");
                                Configuration.ON2G = xmlReader.GetAttribute("ON2G");
                                Configuration.ON3G = xmlReader.GetAttribute("ON3G");
                                Configuration.ON4G = xmlReader.GetAttribute("ON4G");
                                Configuration.SIOT = xmlReader.GetAttribute("SIOT");
                                Configuration.SCAN = xmlReader.GetAttribute("SCAN");
                                Configuration.CSSL = xmlReader.GetAttribute("CSSL");
                                // Convert.ToByte turns a null from a missing attribute into 0.
                                // Text that is not a whole number, or is above 255 (for example
                                // "300"), throws instead, and the catch reports 0x22 even though
                                // the XML itself parsed.
                                Configuration.IoTMode = Convert.ToByte(xmlReader.GetAttribute("MODE"));
                                Configuration.IoTBand = Convert.ToByte(xmlReader.GetAttribute("BAND"));

                                break;

                            case "UPDATE":
                                Configuration.UPDM = xmlReader.GetAttribute("UPDM");
                                Configuration.UPDP = xmlReader.GetAttribute("UPDP");
                                break;

                            default:
                                break;
                        }
                    }
                }
                xmlReader.Close();
            }
            catch { return 0x22; }
            return 0;
        }
        /// <summary>
        /// Reads the Wi-Fi layout with the same checks and return codes. Every field is copied as
        /// attribute text with no conversion.
        /// </summary>
        public byte OpenWiFiConfiguration(string ConfigurationXMLFileName, out ModemCommandsClass.ModemWiFiConfiguration Configuration)
        {
            ModemCommandsClass.ModemWiFiConfiguration conf
                = new ModemCommandsClass.ModemWiFiConfiguration("", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "");
            Configuration = conf;

            if (File.Exists(ConfigurationXMLFileName) == false) return 0x22;
            byte model = CheckModel(ConfigurationXMLFileName);
            if (model == 0x22) return 0x22;
            if (model != MODE_WIFI) return 0x23;

            try
            {
                using XmlReader xmlReader = XmlReader.Create(ConfigurationXMLFileName);

                while (xmlReader.Read())
                {
                    if (xmlReader.NodeType == XmlNodeType.Element)
                    {
                        switch (xmlReader.Name)
                        {
                            // This MODE attribute belongs to the WIFI element and is copied as
                            // text. The numeric MODE in the 2xSIM SPEED element is a different
                            // attribute, because each Open method reads only its own layout.
                            case "WIFI":
                                Configuration.MODE = xmlReader.GetAttribute("MODE");
                                Configuration.DHCP = xmlReader.GetAttribute("DHCP");
                                Configuration.DHSV = xmlReader.GetAttribute("DHSV");
                                Configuration.ATWM = xmlReader.GetAttribute("ATWM");
                                Configuration.SERV = xmlReader.GetAttribute("SERV");
                                Configuration.CLNT = xmlReader.GetAttribute("CLNT");
                                break;

                            case "LAN":
                                Configuration.ATWA = xmlReader.GetAttribute("ATWA");
                                Configuration.ATIP = xmlReader.GetAttribute("ATIP");
                                Configuration.ATSN = xmlReader.GetAttribute("ATSN");
                                Configuration.ATGW = xmlReader.GetAttribute("ATGW");
                                Configuration.KWEP = xmlReader.GetAttribute("KWEP");
                                Configuration.KWPA = xmlReader.GetAttribute("KWPA");
                                break;

                            case "SERVER":
                                Configuration.DNS1 = xmlReader.GetAttribute("DNS1");
                                Configuration.PRT1 = xmlReader.GetAttribute("PRT1");
                                Configuration.DNS2 = xmlReader.GetAttribute("DNS2");
                                Configuration.PRT2 = xmlReader.GetAttribute("PRT2");
                                Configuration.DNS3 = xmlReader.GetAttribute("DNS3");
                                Configuration.PRT3 = xmlReader.GetAttribute("PRT3");
                                Configuration.SRV1 = xmlReader.GetAttribute("SRV1");
                                Configuration.SRV2 = xmlReader.GetAttribute("SRV2");
                                break;

                            case "SPEED":
                                Configuration.TIMS = xmlReader.GetAttribute("TIMS");
                                Configuration.BAUD = xmlReader.GetAttribute("BAUD");
                                break;

                            case "UPDATE":
                                Configuration.UPDM = xmlReader.GetAttribute("UPDM");
                                Configuration.UPDP = xmlReader.GetAttribute("UPDP");
                                break;

                            default:
                                break;
                        }
                    }
                }
                xmlReader.Close();
            }
            catch { return 0x22; }
            return 0;
        }
        /// <summary>
        /// Only FREQ is set from the file; whatever else the two-argument constructor fills keeps
        /// its empty value.
        /// </summary>
        public byte OpenISMConfiguration(string ConfigurationXMLFileName, out ModemCommandsClass.ModemISMConfiguration Configuration)
        {
            ModemCommandsClass.ModemISMConfiguration conf = new ModemCommandsClass.ModemISMConfiguration("", "");
            Configuration = conf;

            if (File.Exists(ConfigurationXMLFileName) == false) return 0x22;
            byte model = CheckModel(ConfigurationXMLFileName);
            if (model == 0x22) return 0x22;
            if (model != MODE_ISM) return 0x23;

            try
            {
                using XmlReader xmlReader = XmlReader.Create(ConfigurationXMLFileName);

                while (xmlReader.Read())
                {
                    if (xmlReader.NodeType == XmlNodeType.Element)
                    {
                        switch (xmlReader.Name)
                        {
                            // Without a MAIN element, FREQ keeps its empty starting value, and
                            // without the FREQ attribute it becomes null. The method still returns
                            // 0 in both cases.
                            case "MAIN":
                                Configuration.FREQ = xmlReader.GetAttribute("FREQ");
                                break;

                            default:
                                break;
                        }
                    }
                }
                xmlReader.Close();
            }
            catch { return 0x22; }
            return 0;
        }

        /// <summary>
        /// Finds the modem kind by scanning for configuration elements and mapping their modem
        /// attribute to a MODE_ constant. It returns 0 when none is found or the value is
        /// unrecognized, and 0x22 when parsing fails. The Open methods test for 0x22 before
        /// comparing with their own mode, and the codes 1 to 4 never equal it.
        /// </summary>
        private byte CheckModel(string ConfigurationXMLFileName)
        {
            byte result = 0;
            try
            {
                using XmlReader xmlReader = XmlReader.Create(ConfigurationXMLFileName);

                // The whole file is read even after a match. If several configuration elements
                // carry known values, the last one decides, and an unknown value leaves the
                // earlier result in place.
                while (xmlReader.Read())
                {
                    if (xmlReader.NodeType == XmlNodeType.Element)
                    {
                        if (xmlReader.Name == "configuration")
                        {
                            // A missing modem attribute gives null, which matches no case and
                            // falls to default. Matching is exact and case-sensitive: for example,
                            // "wi-fi" yields 0 and the calling Open method reports 0x23.
                            switch (xmlReader.GetAttribute("modem"))
                            {
                                case "868 MHz":
                                    result = MODE_ISM;
                                    break;

                                case "Wi-Fi":
                                    result = MODE_WIFI;
                                    break;

                                case "2xSIM":
                                    result = MODE_2xSIM;
                                    break;

                                case "1xSIM":
                                    result = MODE_1xSIM;
                                    break;

                                default:
                                    break;
                            }
                        }
                    }
                }
                xmlReader.Close();
            }
            catch { return 0x22; }                              // файл не читается: ошибка чтения, а не чужая модель
            // A result of 0 here means the file parsed but named no known modem.
            return result;
        }
    }
}
