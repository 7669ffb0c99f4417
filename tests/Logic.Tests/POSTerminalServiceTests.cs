/*
 * Runs fiscal operations through POSTerminalService against a local fiscal server. Each test gets
 * a fresh folder, a server on a free port with its own JSON data file, a cashier certificate for
 * the taxpayer in that file, and Config pointed at the server with the key open. The constructor
 * then fetches the tax objects and the registrar state and sets the static service selection and
 * the next local number. Register sends a document, advances NextLocalNum, copies the fiscal
 * number into the document and saves it, so the tests can compare the server's data file with the
 * local store.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Core;
using Core.DataIO;
using Core.Tests;
using CryptoIO;
using FiscalServer;
using Logic.POSTerminal;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Logic.Tests
{
    /// <summary>
    /// The fiscal operations through POSTerminalService against the fiscal server stand-in, with a cashier key
    /// of the server's taxpayer, register chosen as the main menu does.
    /// </summary>
    public class POSTerminalServiceTests : IDisposable
    {
        private readonly string dataFile;
        private readonly int port;
        /// <summary>
        /// Not readonly, because the offline test stops the server and starts a new one on the same
        /// port and data file.
        /// </summary>
        private Server.Running server;
        private readonly POSTerminalService service;

        public POSTerminalServiceTests()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            string dir = TestPlatform.NewFolder();
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            dataFile = Path.Combine(dir, "fiscalserver.json");
            server = Server.Start(port, dataFile);
            FiscalData fiscal = FiscalData.Load(dataFile);
            // The certificate takes the taxpayer number and name from the server's own data, so
            // the server accepts the cashier, and the port points its time-stamp address at this
            // server.
            CertificationCentre.IssueCashier(Path.Combine(dir, "ca"), Path.Combine(dir, "cert"), "pass", port, fiscal.Tin, fiscal.Name, "Петренко Олена Іванівна", "1234567890");
            Config.init(new TestPlatform(dir), null, null);
            Config.Values["FiscalServerURL"] = "http://127.0.0.1:" + port + "/fs";
            Assert.Equal(KeyItem.CheckResult.OK, Crypto.KeyCheck("pass"));

            service = POSTerminalService.Instance();
            // The first tax object and its first registrar are chosen, and numbering continues
            // from the server's NextLocalNum.
            TaxObjectItem taxObject = ((ResponseObjects)Call(cb => service.GetObjects(cb)).Response).TaxObjects[0];
            POSTerminalService.TaxObject = taxObject;
            POSTerminalService.CashRegisterItem = taxObject.TransactionsRegistrars[0];
            POSTerminalService.RROState = (RequestStatusRRO)Call(cb => service.GetRegistrarState(cb, taxObject.TransactionsRegistrars[0].NumFiscal)).Response;
            POSTerminalService.NextLocalNum = POSTerminalService.RROState.NextLocalNum;
        }

        public void Dispose()
        {
            // In the offline test this disposes the restarted server.
            server.Dispose();
        }

        private static POSTerminalResponseObjects Call(Action<LoadDataDelegate> op)
        {
            var done = new TaskCompletionSource<POSTerminalResponseObjects>();
            // Turns the callback into a blocking wait of up to a minute; a second callback would
            // make SetResult throw.
            op(res => done.SetResult(res));
            Assert.True(done.Task.Wait(60000));
            return done.Task.Result;
        }

        /// <summary>As the forms do: the ticket's fiscal number goes into the document, which is then saved.</summary>
        private T Register<T>(Action<LoadDataDelegate> op)
        {
            POSTerminalResponseObjects res = Call(op);
            Assert.True(res.StatusCode == HttpStatusCode.OK, res.Message);
            TICKET ticket = (TICKET)res.Response;
            // The next local number follows the ticket's ORDERNUM: a ticket numbered 3 makes the
            // next document 4.
            POSTerminalService.NextLocalNum = Convert.ToInt64(ticket.ORDERNUM) + 1;
            // A Z report and a check are saved through different store calls, each after its
            // fiscal number is set.
            if (res.RequestDocument is ZREP zRep)
            {
                zRep.ZREPHEAD.ORDERTAXNUM = ticket.ORDERTAXNUM;
                service.SaveZRep(zRep, null);
            }
            else
            {
                ((CHECK)res.RequestDocument).CHECKHEAD.ORDERTAXNUM = ticket.ORDERTAXNUM;
                service.SaveCheck((CHECK)res.RequestDocument, null);
            }
            return (T)res.RequestDocument;
        }

        private static List<string> StoredCheckNumbers()
        {
            // The fiscal numbers of all stored checks, in store order.
            return ServerStore.getData(new List<StoreType> { StoreType.CHECK }).Select(i => ((CHECK)i[typeof(CHECK)]).CHECKHEAD.ORDERTAXNUM).ToList();
        }

        [Fact]
        public void Shift_WithSaleDepositAndZReport_IsRegisteredAndSavedWithTheServersTotals()
        {
            // The sale total is 2 × 25.50 + 38 = 89.00, and the 20% tax included in it is 89 × 20
            // / 120 = 14.83.
            var wares = new List<CHECKBODY>
            {
                new CHECKBODY { CODE = "1", NAME = "Хліб", _AMOUNT = 2, _PRICE = 25.50m, LETTER = "А", LETTER_PRC = 20 },
                new CHECKBODY { CODE = "2", NAME = "Молоко", _AMOUNT = 1, _PRICE = 38m, LETTER = "А", LETTER_PRC = 20 }
            };
            Register<CHECK>(cb => service.OpenShift(cb, null, POSTerminalService.NextLocalNum));
            CHECK sale = Register<CHECK>(cb => service.SendFiscalCheck(cb, null, POSTerminalService.NextLocalNum, wares, null));
            // COST is written with a comma as the decimal separator and is read as 100.50.
            Register<CHECK>(cb => service.SendServiceIntroductionCheck(cb, null, POSTerminalService.NextLocalNum, new List<CHECKBODY> { new CHECKBODY { COST = "100,50" } }));
            ZREP zRep = Register<ZREP>(cb => service.RegisterZRep(cb, null, POSTerminalService.NextLocalNum));
            Register<CHECK>(cb => service.CloseShift(cb, null, POSTerminalService.NextLocalNum));

            Assert.Equal(89.00m, sale.CHECKTOTAL._SUM);
            Assert.Equal(89.00m, zRep.ZREPREALIZ._SUM);
            Assert.Equal(1, zRep.ZREPREALIZ.ORDERSCNT);
            Assert.Equal(14.83m, zRep.ZREPREALIZ.TAXES.Single()._SUM);
            Assert.Equal(100.50m, zRep.ZREPBODY._SERVICEINPUT);

            List<DocRec> registered = FiscalData.Load(dataFile).Docs;
            // In order: shift opening, sale, deposit, Z report, shift closing.
            Assert.Equal(new[] { 100, 0, 0, -1, 101 }, registered.Select(d => d.DocType));
            // Every document the server classed as a check, openings and closings included, was
            // saved locally with the same fiscal number and in the same order.
            Assert.Equal(registered.Where(d => d.Class == "Check").Select(d => d.NumFiscal), StoredCheckNumbers());
            Assert.Equal(registered[3].NumFiscal, POSTerminalService.HistoryZReps.Last().ZREPHEAD.ORDERTAXNUM);
        }

        [Fact]
        public void ServerStopped_ShiftGoesOnOffline_NextOperationSendsItAndNumberingFollowsOn()
        {
            Register<CHECK>(cb => service.OpenShift(cb, null, POSTerminalService.NextLocalNum));
            // With the server gone, the remaining operations of the shift go offline.
            server.Dispose();
            CHECK sale = Register<CHECK>(cb => service.SendFiscalCheck(cb, null, POSTerminalService.NextLocalNum, new List<CHECKBODY> { new CHECKBODY { CODE = "1", NAME = "Хліб", _AMOUNT = 1, _PRICE = 25.50m } }, null));
            CHECK deposit = Register<CHECK>(cb => service.SendServiceIntroductionCheck(cb, null, POSTerminalService.NextLocalNum, new List<CHECKBODY> { new CHECKBODY { COST = "100" } }));
            ZREP zRep = Register<ZREP>(cb => service.RegisterZRep(cb, null, POSTerminalService.NextLocalNum));
            Register<CHECK>(cb => service.CloseShift(cb, null, POSTerminalService.NextLocalNum));
            long session = POSTerminalService.RROState.OfflineSessionId.Value;
            Assert.StartsWith(session + ".2.", sale.CHECKHEAD.ORDERTAXNUM);
            Assert.StartsWith(session + ".3.", deposit.CHECKHEAD.ORDERTAXNUM);

            // Same port and data file, so the client finds the server again; the opening sent now
            // carries the queued offline documents with it.
            server = Server.Start(port, dataFile);
            CHECK open = Register<CHECK>(cb => service.OpenShift(cb, null, POSTerminalService.NextLocalNum));

            List<DocRec> registered = FiscalData.Load(dataFile).Docs;
            // The server now has eight documents numbered 1 to 8 with no gap: two that no test
            // sent directly (102 after the first opening, 103 after the closing) surround the
            // offline block.
            Assert.Equal(new[] { 100, 102, 0, 0, -1, 101, 103, 100 }, registered.Select(d => d.DocType));
            Assert.Equal(new long[] { 1, 2, 3, 4, 5, 6, 7, 8 }, registered.Select(d => d.LocalNum));
            // The server keeps the fiscal numbers that were given offline.
            Assert.Equal(new[] { sale.CHECKHEAD.ORDERTAXNUM, deposit.CHECKHEAD.ORDERTAXNUM }, registered.Skip(2).Take(2).Select(d => d.NumFiscal));
            Assert.Equal(registered[7].NumFiscal, open.CHECKHEAD.ORDERTAXNUM);
            // Eight documents were registered, so numbering goes on at 9.
            Assert.Equal(9, POSTerminalService.NextLocalNum);
            // the offline Z report was completed with the server's totals before it was sent
            Assert.Equal(100m, ((ZREP)ServerStore.getData(zRep.idData)[0][typeof(ZREP)]).ZREPBODY._SERVICEINPUT);
        }

        [Fact]
        public void RefusedDocument_GivesTheServersMessageAndNothingIsSaved()
        {
            // Closing a shift that was never opened is refused; the server's message is passed on,
            // and nothing is stored locally or on the server.
            POSTerminalResponseObjects res = Call(cb => service.CloseShift(cb, null, POSTerminalService.NextLocalNum));

            Assert.NotEqual(HttpStatusCode.OK, res.StatusCode);
            Assert.Equal("Зміну не відкрито", res.Message);
            Assert.Empty(StoredCheckNumbers());
            Assert.Empty(FiscalData.Load(dataFile).Docs);
        }
    }
}
