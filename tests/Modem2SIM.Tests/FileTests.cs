// Сохранение конфигурации в файл .mcf и открытие файла (каждая модель), чужой и отсутствующий файл
using System.IO;
using Commands;
using Xunit;

namespace Modem2SIM.Tests
{
    public class FileTests
    {
        [Fact]
        public void EachModelRoundTripsThroughMcfFile()
        {
            var XML = new XML_Configuration();
            // One temp file is reused for every model: each save overwrites it, and the file is
            // deleted at the end.
            string file = Path.GetTempFileName();
            var sim2 = new ModemCommandsClass.Modem2xSIMConfiguration("1234", "apn1", "u1", "p1", "5678", "apn2", "u2", "p2", "host1", "4001", "host2", "4002",
                "host3", "4003", "1", "30", "9", "1", "2", "", "1", "0", "1", "1", "Оператор 1", "op2", "1", "0", "1",
                "", "", "", "", "", "", "", "", 3, 0x21);
            Assert.Equal(0, XML.Save2xSIMConfiguration(file, sim2));
            ModemCommandsClass.Modem2xSIMConfiguration sim2Read;
            Assert.Equal(0, XML.Open2xSIMConfiguration(file, out sim2Read));
            // The configuration read back must equal the one that was saved.
            Assert.Equal(sim2, sim2Read);

            var wifi = new ModemCommandsClass.ModemWiFiConfiguration("1", "0", "1", "2", "1", "0", "1", "2", "ap", "10.0.0.2", "255.255.255.0", "10.0.0.1",
                "wep", "wpa", "host1", "4001", "host2", "4002", "host3", "4003", "30", "4", "", "1", "0");         // TRDC в файл не пишется
            Assert.Equal(0, XML.SaveWiFiConfiguration(file, wifi));
            ModemCommandsClass.ModemWiFiConfiguration wifiRead;
            Assert.Equal(0, XML.OpenWiFiConfiguration(file, out wifiRead));
            Assert.Equal(wifi, wifiRead);

            // The second ISM value is passed empty, so only FREQ is checked after reading.
            Assert.Equal(0, XML.SaveISMConfiguration(file, new ModemCommandsClass.ModemISMConfiguration("5", "")));
            ModemCommandsClass.ModemISMConfiguration ismRead;
            Assert.Equal(0, XML.OpenISMConfiguration(file, out ismRead));
            Assert.Equal("5", ismRead.FREQ);

            var sim1 = new ModemCommandsClass.Modem1xSIMConfiguration("1234", "apn", "user", "pass", "host", "4001", "30", "9");
            Assert.Equal(0, XML.Save1xSIMConfiguration(file, sim1));
            ModemCommandsClass.Modem1xSIMConfiguration sim1Read;
            Assert.Equal(0, XML.Open1xSIMConfiguration(file, out sim1Read));
            Assert.Equal(sim1, sim1Read);

            // The file now holds a 1xSIM configuration, so opening it as 2xSIM is refused with
            // 0x23 rather than failing as a read error.
            Assert.Equal(0x23, XML.Open2xSIMConfiguration(file, out sim2Read));       // "Выбран некорректный файл конфигурации!"

            // файл, который не удалось записать или прочитать, закрыт: его можно открыть без совместного доступа
            sim1.APN = "apn\u0001";
            // The control character in APN makes the save fail with 0x21.
            Assert.Equal(0x21, XML.Save1xSIMConfiguration(file, sim1));
            // Opening with FileShare.None throws if the failed call left the file open, so this
            // line is the check.
            File.Open(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Close();
            // Well-formed XML for the right model whose content cannot be read gives 0x22, not
            // 0x23.
            File.WriteAllText(file, "<configuration modem=\"2xSIM\"><SPEED MODE=\"4G\"/></configuration>");
            Assert.Equal(0x22, XML.Open2xSIMConfiguration(file, out sim2Read));
            File.Open(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Close();
            // Truncated XML also gives 0x22.
            File.WriteAllText(file, "<configuration modem=");
            Assert.Equal(0x22, XML.OpenWiFiConfiguration(file, out wifiRead));        // "Ошибка чтения файла конфигурации!"
            File.Open(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Close();
            File.Delete(file);
            // A missing file gives the same 0x22 as a broken one.
            Assert.Equal(0x22, XML.OpenWiFiConfiguration(file, out wifiRead));
        }
    }
}
