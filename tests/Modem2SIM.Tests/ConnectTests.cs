// Подключение к модему, поиск на COM-портах, адрес в кадре, обмен ВТП
using System.Threading;
using Commands;
using ModemStandIn;
using Protocols;
using Xunit;

namespace Modem2SIM.Tests
{
    public class ConnectTests
    {
        [Theory]
        [InlineData(1, "1xSIM", "")]
        [InlineData(2, "2xSIM", "Модем 2xSIM 4G")]
        [InlineData(3, "Wi-Fi", "Модем Wi-Fi")]
        [InlineData(4, "ISM", "Модем ISM")]
        public void ConnectsLocallyToEachModel(byte model, string modemModel, string name)
        {
            using (var pty = new PtyPort(modemModel))
            {
                var CMD = Window.CMD();
                Assert.Equal(0, Window.Init(CMD, model, pty.Name));
                Assert.Equal(0, CMD.ConfigurationMode(model, true));
                bool connected = model == 1 ? CMD.CheckConnect1xSIM() : model == 2 ? CMD.CheckConnect2xSIM()
                               : model == 3 ? CMD.CheckConnectWiFi() : CMD.CheckConnectISM();
                Assert.True(connected);
                var info = new ModemCommandsClass.ModemInfo("", "", "", "", "", "", "");
                Assert.Equal(0, CMD.GetModemRequisitesInfo(model, ref info));
                Assert.Equal(name, info.nameMake);
                CMD.CloseCOMPortModem2xSIM();
                CMD.CloseCOMPortModem1xSIM();
            }
        }

        [Fact]
        public void AnotherModelOrNoModemIsReported()
        {
            var CMD = Window.CMD();
            using (var wifi = new PtyPort("Wi-Fi"))
            {
                CMD.InitCOMPortModem2xSIM(wifi.Name, 115200, 8, 1, 0);
                Assert.Equal(288, CMD.ConfigurationMode(2, true));      // ConnectModem: 32 -> ReConnect как Wi-Fi
            }
            using (var sim2 = new PtyPort("2xSIM"))
            {
                CMD.InitCOMPortModemWiFi(sim2.Name, 115200, 8, 1, 0);
                Assert.Equal(287, CMD.ConfigurationMode(3, true));      // ConnectModem: 31 -> ReConnect как 2xSIM
            }
            using (var silent = new PtyPort())
            {
                CMD.InitCOMPortModem2xSIM(silent.Name, 115200, 8, 1, 0);
                Assert.Equal(262, CMD.ConfigurationMode(2, true));      // "Модем не обнаружен"
                var info = new ModemCommandsClass.ModemInfo();
                Assert.Equal(0x406, CMD.GetModemRequisitesInfo(2, ref info));   // "Ошибка чтения реквизитов", не пустые реквизиты
            }
            CMD.CloseCOMPortModem2xSIM();
        }

        [Fact]
        public void ThreadFindTellsTheModelOnEachPort()
        {
            using (var ism = new PtyPort("ISM"))
            using (var silent = new PtyPort())
            {
                // 255 marks a slot not yet written, since ThreadFind writes 0 for "no modem".
                // Polling waits until both slots change, for at most 300 × 50 ms = 15 s.
                byte[] ModemList = { 255, 255 };
                bool[] SearchComplete = { false };
                // Address 0 and function 0xD3 go into every frame header. AutoFindWismo is true,
                // so the silent port also gets the AT probe before it reports 0.
                new ThreadFind_Class(ism.Name, 0, ModemList, SearchComplete, 0, 0xD3, true);
                new ThreadFind_Class(silent.Name, 1, ModemList, SearchComplete, 0, 0xD3, true);
                for (int wait = 300; wait > 0 && (ModemList[0] == 255 || ModemList[1] == 255); wait--)
                    Thread.Sleep(50);
                // ISM answers FREQ?, the third query, giving 2 + 2 = 4. The silent port gives 0,
                // and SearchComplete[0] is set because one port found a modem.
                Assert.Equal(new byte[] { 4, 0 }, ModemList);
                Assert.True(SearchComplete[0]);
            }
        }

        [Fact]
        public void ThreadFindAsksCheckModeAgainWhenTheAnswerIsLost()
        {
            using (var pty = new PtyPort())
            {
                var ism = new SimModem_Class("ISM", null);
                // первый кадр (0x07) остаётся без ответа, дальше отвечает модем ISM
                pty.ReplyLater(request => { Links_Class.StartSerial(pty.Name + ".modem", ism); return new byte[0]; });
                byte[] ModemList = { 255 };
                bool[] SearchComplete = { false };
                new ThreadFind_Class(pty.Name, 0, ModemList, SearchComplete, 0, 0xD3, false);
                for (int wait = 300; wait > 0 && ModemList[0] == 255; wait--)
                    Thread.Sleep(50);
                Assert.Equal(4, ModemList[0]);
            }
        }

        [Fact]
        public void AddressCheckBoxPutsAddressOneInFrames()
        {
            using (var pty = new PtyPort("2xSIM"))
            {
                pty.Modem.Address = 1;
                var CMD = Window.CMD();
                CMD.InitCOMPortModem2xSIM(pty.Name, 115200, 8, 1, 0);
                Assert.Equal(262, CMD.ConfigurationMode(2, true));
                CMD.ChangeModemTitle(1, 0xD3);
                Assert.Equal(0, CMD.ConfigurationMode(2, true));
                Assert.True(CMD.CheckConnect2xSIM());
                CMD.ChangeModemTitle(0, 0xD3);
                CMD.CloseCOMPortModem2xSIM();
            }
        }

        [Fact]
        public void VtpExchangeFramesCommandAndChecksAnswer()
        {
            using (var pty = new PtyPort("ISM"))
            {
                VTP_Class VTP = Window.VTP;
                byte[] Data;
                Assert.Equal(0, VTP.InitCOMPort(pty.Name, 115200, 8, 1, 0));
                VTP.COMPortWrite(0x07);
                Assert.Equal(0, VTP.COMPortRead(350, out Data));
                Assert.Equal(new byte[] { 1 }, Data);
                VTP.COMPortWrite(0x00);                                   // следующий номер кадра
                Assert.Equal(0, VTP.COMPortRead(350, out Data));
                Assert.StartsWith("tr:", System.Text.Encoding.ASCII.GetString(Data));
                VTP.CloseCOMPort();
            }
        }
    }
}
