using System;
using System.IO;
using Core;
using ERClient.Android;
using Logic.POSTerminal;
using Xunit;

namespace Android.Tests
{
    public class StartTests
    {
        // J1: Android starts MainActivity; its OnCreate sets up the app data folder and loads App with the main menu.
        [Fact]
        public void MainActivityStartsTheProgramOnItsMainMenu()
        {
            var home = Directory.CreateTempSubdirectory().FullName;
            Environment.SetEnvironmentVariable("HOME", home);
            File.WriteAllText(Path.Combine(home, POSTerminalService.WaresFile), "[{\"CODE\":\"1\",\"NAME\":\"Хліб\",\"PRICE\":\"25.50\"}]");
            var activity = new MainActivity();
            activity.PerformCreate(null);

            Assert.Contains("POS-термінал", activity.Platform.Screen);
            Assert.Contains("Архів", activity.Platform.Screen);
            Assert.Same(Config.PlatformInfo, Xamarin.Forms.DependencyService.Get<IPlatformInfo>());
            Assert.True(File.Exists(Path.Combine(home, "Config.xml")));
            Assert.True(Directory.Exists(Path.Combine(home, "cert")));
            Assert.Equal("Хліб", Assert.Single(POSTerminalService.NomenclatureWares).NAME);
            Assert.NotNull(System.Text.Encoding.GetEncoding(1251));
        }
    }
}
