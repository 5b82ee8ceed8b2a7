// Чтение конфигурации, запись изменённых полей (или всех после открытия файла), сохранение, сброс, повторное чтение
using System.Text;
using Commands;
using Xunit;

namespace Modem2SIM.Tests
{
    public class ConfigurationTests
    {
        /// <summary>
        /// Opens the port for model number 1 to 4 and enters configuration mode. Both calls must
        /// return 0, so every test below starts in configuration mode.
        /// </summary>
        private static ModemCommandsClass Connect(PtyPort pty, byte model)
        {
            ModemCommandsClass CMD = Window.CMD();
            Assert.Equal(0, Window.Init(CMD, model, pty.Name));
            Assert.Equal(0, CMD.ConfigurationMode(model, true));
            return CMD;
        }

        [Fact]
        public void Modem2xSIM4G_ReadsAndWritesChangedFieldsAndLteRange()
        {
            using (var pty = new PtyPort("2xSIM", "Модем 2xSIM 4G"))
            {
                ModemCommandsClass CMD = Connect(pty, 2);
                var read = new ModemCommandsClass.Modem2xSIMConfiguration();
                Assert.Equal(0, CMD.GetModem2xSIMConfiguration(ref read));
                Assert.Equal("internet", read.APN1);
                Assert.Equal("0", read.ON4G);
                Assert.Equal("0", read.SCN8);

                var changed = read;
                changed.APN1 = "m2m.apn";
                changed.IoTMode = 5;
                changed.IoTBand = 0x21;
                CMD.ChangeParams = Window.ChangeParams(changed, read);
                byte[] answer;
                pty.Modem.Command(0x16, Encoding.ASCII.GetBytes("PIN2=1111"), out answer);   // не изменено в окне: не пишется
                Assert.Equal(0, CMD.SaveModem2xSIMConfiguration(changed));
                Assert.Equal(0, CMD.ConfigurationMode(2, false));

                Assert.Equal(0, CMD.ConfigurationMode(2, true));
                var again = new ModemCommandsClass.Modem2xSIMConfiguration();
                Assert.Equal(0, CMD.GetModem2xSIMConfiguration(ref again));
                Assert.Equal("m2m.apn", again.APN1);
                Assert.Equal("1111", again.PIN2);
                Assert.Equal(5, again.IoTMode);
                Assert.Equal(0x21, again.IoTBand);

                // Now PIN2 is written too, taking changed's "0000" over the "1111" the modem held.
                // This shows the full write, not just the changed fields.
                CMD.LoadConfigFile = true;                                                   // после открытия файла пишутся все поля
                Assert.Equal(0, CMD.SaveModem2xSIMConfiguration(changed));
                Assert.Equal(0, CMD.GetModem2xSIMConfiguration(ref again));
                Assert.Equal("0000", again.PIN2);
                CMD.ConfigurationMode(2, false);
                CMD.CloseCOMPortModem2xSIM();
            }
        }

        [Fact]
        public void GprsModelHasNoGpsAndNoLteRange()
        {
            using (var pty = new PtyPort("2xSIM", "Модем GPRS 2xSIM"))
            {
                ModemCommandsClass CMD = Connect(pty, 2);
                var read = new ModemCommandsClass.Modem2xSIMConfiguration();
                Assert.Equal(0, CMD.GetModem2xSIMConfiguration(ref read));
                Assert.Equal("0000", read.PIN1);
                Assert.Equal("", read.CGPS);
                Assert.Equal("", read.ON4G);
                CMD.ConfigurationMode(2, false);
                CMD.CloseCOMPortModem2xSIM();
            }
        }

        [Fact]
        public void WiFi_ReadsAndWritesChangedFields()
        {
            using (var pty = new PtyPort("Wi-Fi"))
            {
                ModemCommandsClass CMD = Connect(pty, 3);
                var read = new ModemCommandsClass.ModemWiFiConfiguration();
                Assert.Equal(0, CMD.GetModemWiFiConfiguration(ref read));
                var changed = read;
                changed.KWPA = "secret";
                changed.TRDC = "10.12.2026";
                CMD.ChangeParams = Window.ChangeParams(changed, read);
                Assert.Equal(0, CMD.SaveModemWiFiConfiguration(changed));
                Assert.Equal(0, CMD.ConfigurationMode(3, false));

                Assert.Equal(0, CMD.ConfigurationMode(3, true));
                var again = new ModemCommandsClass.ModemWiFiConfiguration();
                Assert.Equal(0, CMD.GetModemWiFiConfiguration(ref again));
                Assert.Equal("secret", again.KWPA);
                var info = new ModemCommandsClass.ModemInfo();
                Assert.Equal(0, CMD.GetModemRequisitesInfo(3, ref info));
                Assert.Equal("10.12.2026", info.dateConfig);
                CMD.ConfigurationMode(3, false);
                CMD.CloseCOMPortModemWiFi();
            }
        }

        [Fact]
        public void ISM_ReadsAndWritesChangedFields()
        {
            using (var pty = new PtyPort("ISM"))
            {
                ModemCommandsClass CMD = Connect(pty, 4);
                var read = new ModemCommandsClass.ModemISMConfiguration();
                Assert.Equal(0, CMD.GetModemISMConfiguration(ref read));
                var changed = read;
                changed.FREQ = "3";
                CMD.ChangeParams = Window.ChangeParams(changed, read);
                Assert.Equal(0, CMD.SaveModemISMConfiguration(changed));
                Assert.Equal(0, CMD.ConfigurationMode(4, false));

                Assert.Equal(0, CMD.ConfigurationMode(4, true));
                // Reuses read for the re-read; only FREQ is checked.
                Assert.Equal(0, CMD.GetModemISMConfiguration(ref read));
                Assert.Equal("3", read.FREQ);
                CMD.ConfigurationMode(4, false);
                CMD.CloseCOMPortModemISM();
            }
        }

        [Fact]
        public void Modem1xSIM_ReadsAndWritesConfiguration()
        {
            using (var pty = new PtyPort("1xSIM"))
            {
                ModemCommandsClass CMD = Connect(pty, 1);
                var read = new ModemCommandsClass.Modem1xSIMConfiguration();
                Assert.Equal(0, CMD.GetModem1xSIMConfiguration(ref read));
                Assert.Equal("internet", read.APN);
                read.PORT = "4001";
                Assert.Equal(0, CMD.SaveModem1xSIMConfiguration(read));
                var again = new ModemCommandsClass.Modem1xSIMConfiguration();
                Assert.Equal(0, CMD.GetModem1xSIMConfiguration(ref again));
                Assert.Equal("4001", again.PORT);
                Assert.Equal("0", again.BAUD);
                CMD.CloseCOMPortModem1xSIM();
            }
        }
    }
}
