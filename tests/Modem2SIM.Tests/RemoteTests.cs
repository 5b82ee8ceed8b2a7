// Сервер-ретранслятор на 127.0.0.1, модем по серийному номеру, чтение и запись, неизвестный номер
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Commands;
using ModemStandIn;
using Protocols;
using Xunit;

namespace Modem2SIM.Tests
{
    public class RemoteTests
    {
        [Fact]
        public void ReadsAndWritesModemBehindServer()
        {
            // The key "075C14EF" is the serial number that SetAddr sends below as bytes 07 5C 14
            // EF.
            var modems = new Dictionary<string, SimModem_Class> { { "075C14EF", new SimModem_Class("Wi-Fi") } };
            TcpListener server = Links_Class.StartServer(0, modems);
            string port = ((IPEndPoint)server.LocalEndpoint).Port.ToString();
            ModemCommandsClass CMD = Window.CMD(true);
            try
            {
                // Before RemoteServerConnect, CheckConnect returns 36.
                Assert.Equal(36, CMD.CheckConnect());
                Assert.Equal(37, new MODBUSTCP_Class().WriteTCP(0x07));              // до подключения кадр не ушёл: не успех
                Assert.Equal(0, CMD.RemoteServerConnect("127.0.0.1", port));
                Assert.Equal(0, CMD.CheckConnect());
                byte type = 0;
                CMD.SetAddr(new byte[] { 0x07, 0x5C, 0x14, 0xEF });
                CMD.SetTimeOut(5000);
                Assert.Equal(0, CMD.ConfigurationModeRemote(true, ref type));
                Assert.Equal(3, type);
                var info = new ModemCommandsClass.ModemInfo();
                Assert.Equal(0, CMD.GetModemRequisitesInfo(type, ref info));
                Assert.Equal("Модем Wi-Fi", info.nameMake);

                var read = new ModemCommandsClass.ModemWiFiConfiguration();
                object LAN = ErrorTests.Field(CMD, "LAN");
                object client = ErrorTests.Field(LAN, "tcpClient");
                Assert.Equal(0, CMD.GetModemWiFiConfiguration(ref read));
                // The same tcpClient object after the read shows that no reconnect happened.
                Assert.Same(client, ErrorTests.Field(LAN, "tcpClient"));                // все ответы пришли: без Reconnect
                var changed = read;
                changed.SRV2 = "backup.host";
                // Flags are computed by comparing the two objects field by field with ToString, so
                // only SRV2 should be marked as changed.
                CMD.ChangeParams = Window.ChangeParams(changed, read);
                Assert.Equal(0, CMD.SaveModemWiFiConfiguration(changed));
                // Leaving and re-entering configuration mode before reading back checks that SRV2
                // was saved, not just cached.
                Assert.Equal(0, CMD.ConfigurationModeRemote(false, ref type));
                Assert.Equal(0, CMD.ConfigurationModeRemote(true, ref type));
                Assert.Equal(0, CMD.GetModemWiFiConfiguration(ref read));
                Assert.Equal("backup.host", read.SRV2);

                CMD.SetAddr(new byte[] { 0x07, 0x5C, 0x14, 0xEE });
                CMD.SetTimeOut(500);
                // Changing the last byte to 0xEE addresses a modem the server does not know. With
                // a 500 ms timeout the result is 262, which is 0x100 | 6.
                Assert.Equal(262, CMD.ConfigurationModeRemote(true, ref type));        // неизвестный номер: нет ответа
                Assert.Equal(0, CMD.Disconnect());
            }
            finally
            {
                // Cleanup resets the shared instance's remote mode so later tests start in serial
                // mode.
                CMD.RemoteServerClose();
                CMD.RemoteMode = false;
                server.Stop();
            }
        }
    }
}
