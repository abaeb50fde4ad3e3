using System;
using System.IO;
using System.Linq;
using WelmeVik.PrintQueue.Agent.Config;
using Xunit;

namespace WelmeVik.PrintQueue.Agent.Tests
{
    [Collection("Agente")]
    public class ConfigServiceTests
    {
        [Fact]
        public void SaveAndLoadKeepEveryFieldWithThePasswordProtected()
        {
            var printer = new PrinterConfig
            {
                Name = "Caja 1",
                Id = "caja1",
                BaseUrl = "http://127.0.0.1:8085",
                ProtectedPasswd = ConfigService.ProtectPassword("clave-ñandú"),
                PhysicalPrinter = "EPSON TM-T20",
                Enabled = false
            };
            ConfigService.Save(new AppConfig { Printers = { printer } });

            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WelmeVik", "PrintQueue");
            Assert.DoesNotContain("clave", File.ReadAllText(Directory.GetFiles(file).Single()));
            PrinterConfig loaded = ConfigService.Load().Printers.Single();
            Assert.Equal(new object[] { "Caja 1", "caja1", "http://127.0.0.1:8085", "EPSON TM-T20", false },
                new object[] { loaded.Name, loaded.Id, loaded.BaseUrl, loaded.PhysicalPrinter, loaded.Enabled });
            Assert.Equal("clave-ñandú", ConfigService.UnprotectPassword(loaded.ProtectedPasswd));
        }

        [Fact]
        public void AnUndecryptablePasswordGivesEmpty()
        {
            Assert.Equal("", ConfigService.UnprotectPassword(Convert.ToBase64String(new byte[64])));
        }
    }
}
