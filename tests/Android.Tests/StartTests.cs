/*
 * Starts the Android entry activity against a temporary HOME folder and checks what the start
 * leaves behind: the main menu on screen, the saved config and cert folder, the wares loaded from
 * disk, the platform registered with Xamarin.Forms and the 1251 code page. A second test connects
 * the platform's taxi socket to an IPv6 loopback listener and checks the bytes that arrive.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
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
            // Each run gets its own empty HOME, and the checks below expect Config.xml, the cert
            // folder and the wares file under it, so the app data folder is taken from this
            // variable.
            var home = Directory.CreateTempSubdirectory().FullName;
            Environment.SetEnvironmentVariable("HOME", home);
            // The wares file must exist before PerformCreate, because the start reads it; the
            // single entry is what the last nomenclature check finds.
            File.WriteAllText(Path.Combine(home, POSTerminalService.WaresFile), "[{\"CODE\":\"1\",\"NAME\":\"Хліб\",\"PRICE\":\"25.50\"}]");
            var activity = new MainActivity();
            // A null bundle means a first start with no saved activity state.
            activity.PerformCreate(null);

            Assert.Contains("POS-термінал", activity.Platform.Screen);
            Assert.Contains("Архів", activity.Platform.Screen);
            // The same object must serve both Config and Xamarin.Forms, or the shared code and the
            // forms would see different platforms.
            Assert.Same(Config.PlatformInfo, Xamarin.Forms.DependencyService.Get<IPlatformInfo>());
            Assert.True(File.Exists(Path.Combine(home, "Config.xml")));
            Assert.True(Directory.Exists(Path.Combine(home, "cert")));
            Assert.Equal("Хліб", Assert.Single(POSTerminalService.NomenclatureWares).NAME);
            // GetEncoding(1251) throws unless a code-page provider was registered, so this shows
            // that the start registered one.
            Assert.NotNull(System.Text.Encoding.GetEncoding(1251));
        }

        // The platform's taxi socket connects to an IPv6 address as well as to an IPv4 one.
        [Fact]
        public void TaxiClientConnectsToAnIPv6Address()
        {
            var listener = new TcpListener(IPAddress.IPv6Loopback, 0);
            listener.Start();
            var platform = new PlatformInfo();
            // The byte array is appended to every send: sending {65} puts 65 then 10 on the wire,
            // as the read below expects. The callback ignores errors and data, since only the
            // connect and the send are tested.
            platform.StartTaxiClient("::1", ((IPEndPoint)listener.LocalEndpoint).Port, 1000, 256, new byte[] { 10 }, (error, data, len) => { });
            using (var peer = listener.AcceptTcpClient())
            {
                Assert.True(platform.SendTaxiClient(new byte[] { 65 }));
                var buf = new byte[2];
                // ReadAtLeast blocks until both bytes have come, so a send split into two TCP
                // segments still passes.
                Assert.Equal(2, peer.GetStream().ReadAtLeast(buf, 2));
                Assert.Equal(new byte[] { 65, 10 }, buf);
            }
            // The client is stopped before the listener so that the socket it owns is closed
            // first.
            platform.StopTaxiClient();
            listener.Stop();
        }
    }
}
