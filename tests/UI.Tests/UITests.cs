/*
 * Sets up each test in a fresh temporary HOME. It starts a local fiscal server on a free port with
 * its own data file and issues a cashier key, under password pass, for the server's taxpayer. It
 * then copies in the wares list and creates the app's main activity, pointed at that server. Tests
 * drive the screen through Do and read the server's data file to learn the numbers the app should
 * show. Parallel runs are turned off for the assembly because HOME, Config values and the check
 * history are process-wide.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Core;
using ERClient.Android;
using FiscalServer;
using FormsPlatform;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UI.Tests
{
    /// <summary>
    /// The app started as the phone starts it (MainActivity), its pages driven through the text platform's
    /// commands, against the fiscal server stand-in; the cashier key is issued for the server's taxpayer.
    /// </summary>
    public partial class UITests : IDisposable
    {
        readonly Server.Running server;
        readonly TextPlatform screen;
        readonly string dataFile;

        public UITests()
        {
            // xUnit builds a new instance for every test, so each test gets its own directory and
            // starts with no stored data.
            string home = Path.Combine(Path.GetTempPath(), "uitests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            // Set process-wide before the activity is created below.
            Environment.SetEnvironmentVariable("HOME", home);
            // Binding port 0 lets the OS pick a free port; the listener is stopped at once so the
            // server can take that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            dataFile = Path.Combine(home, "fiscalserver.json");
            server = Server.Start(port, dataFile);
            FiscalData fiscal = FiscalData.Load(dataFile);
            // pass is the key password the tests answer with; the certificate is made for the
            // taxpayer TIN and name read from the server's data.
            CertificationCentre.IssueCashier(Path.Combine(home, "ca"), Path.Combine(home, "cert"), "pass", port, fiscal.Tin, fiscal.Name, "Петренко Олена Іванівна", "1234567890");
            // Copied from the build output so the sale tests have wares to scan.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "wares.json"), Path.Combine(home, "wares.json"));
            var activity = new MainActivity();
            activity.PerformCreate(null);
            // The URL carries the same port, so the app's requests reach the server started above.
            Config.Values["FiscalServerURL"] = "http://127.0.0.1:" + port + "/fs";
            screen = activity.Platform;
        }

        public void Dispose()
        {
            // Stops the server; the temporary directory is left in place.
            server.Dispose();
        }

        string Do(params string[] commands)
        {
            // Commands run in order, and only the screen after the last one is returned.
            foreach (string command in commands)
                screen.Do(command);
            return screen.Screen;
        }

        /// <summary>
        /// The data file is reloaded on each read, so this gives the number of the newest
        /// registered document.
        /// </summary>
        string LastFiscalNumber => FiscalData.Load(dataFile).Docs.Last().NumFiscal;

        /// <summary>Main menu → POS-термінал → key password → first cash register → open shift.</summary>
        void OpenShift()
        {
            // Leaves the app in the cash register menu of register 1 with a shift open.
            Do("tap POS-термінал", "answer pass", "choose 1", "tap Відкрити зміну", "yes");
        }

        [Fact]
        public void MainMenu_SignsInWithAWrongThenTheRightPassword_AndListsTheCashRegisters()
        {
            string refused = Do("tap POS-термінал", "answer wrong");
            // A wrong password shows the message and no list of registers.
            Assert.Contains(Language.Desktop.Authentication.WrongKeyPass, refused);
            Assert.DoesNotContain("Каса", refused);

            // ok dismisses the message; the second try, with the right password, lists both
            // registers.
            string registers = Do("ok", "tap POS-термінал", "answer pass");

            Assert.Contains("Каса № 1", registers);
            Assert.Contains("Каса № 2", registers);
            Assert.Contains("Каса № 2, Зміна закрита", Do("choose 2"));
        }

        [Fact]
        public void Sale_OfTwoWares_EndsOnTheReceiptOfThisSale()
        {
            OpenShift();
            // scanned 3, one picked by name, then the first scanned again 2
            Do("tap Новий чек", "scan 1", "tap +", "tap +", "header", "tap addproduct", "type 2 молок", "tap Молоко");
            Do("header", "header", "tap addproduct", "scan 1", "tap +");
            string list = Do("header");
            // 3 + 2 of the first ware on one line, because scanning it again adds to its quantity.
            Assert.Contains("х 5.000", list);
            Assert.Contains("СУМА  165.50", list);

            string receipt = Do("header", "ok");

            Assert.Contains("Фіскальний номер чека: " + LastFiscalNumber, receipt);
            Assert.Contains("Хліб житній", receipt);
            Assert.Contains("165.50", receipt);
        }

        [Fact]
        public void ServiceDeposit_IsRegistered_AndTheJournalsZReportShowsIt()
        {
            OpenShift();
            Do("tap Службове внесення", "type 2 100.50", "header", "ok", "tap Закрити зміну", "yes");
            // The only document with DocType -1; its number is the one the Z report page must
            // show.
            string zNumber = FiscalData.Load(dataFile).Docs.Single(d => d.DocType == -1).NumFiscal;
            string journal = Do("ok", "tap Журнал");
            // The journal lists the deposit together with its sum.
            Assert.Contains("Службове внесення  100.50", journal);

            string report = Do("tap Z-звіт");

            Assert.Contains("Z-ЗВІТ № " + zNumber, report);
            // The Z report shows the deposited 100.50 on the line after its label.
            Assert.Contains("Службовий внесок, грн\n100.50", report);
        }
    }
}
