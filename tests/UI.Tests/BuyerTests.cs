/*
 * Drives the buyer's menu items through the shared UITests helpers. A sale is made at the cash
 * register so that the server holds a receipt. That receipt is then added back by scanning its QR
 * text and checked in the archive. Receipts are identified by the registrar and fiscal number read
 * from the server's data file after each sale. The archive text goes through Rows before it is
 * compared, so only month, number, kind and sum remain.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using ERClient.Android;
using FiscalServer;
using Logic.POSTerminal;
using Xunit;

namespace UI.Tests
{
    /// <summary>The buyer's side: receipts added by their QR code, and the archive of them.</summary>
    public partial class UITests
    {
        /// <summary>
        /// Reads the registrar from the newest document in the server's data file; every QR text
        /// built below joins it with a receipt number, as in registrar/number.
        /// </summary>
        string Registrar => FiscalData.Load(dataFile).Docs.Last().Registrar.ToString();

        /// <summary>From the cash register menu: a sale of these wares, then back to the main menu.</summary>
        void Sell(params string[] wares)
        {
            // Expects the cash register menu with a shift already open, as OpenShift or choosing
            // the register leaves it.
            Do("tap Новий чек");
            Do(wares);
            Do("header", "header", "ok", "header", "back");
        }

        /// <summary>The archive's rows without their numbers and day columns: month, receipt number, kind, sum.</summary>
        static string Rows(string archive) => Regex.Replace(archive, @"\[\d+\] (\d\d  \S+  \d\d:\d\d  )?", "");

        [Fact]
        public void AddCheck_BothQrForms_OpenTheSaleStoredOnce_GarbageAsksAgain_UnknownIsPending()
        {
            OpenShift();
            Sell("scan 1");
            // The sale's fiscal number, read right after the sale is registered.
            string number = LastFiscalNumber;

            // The URL form carries the registrar as fn and the receipt number as id; 25.50 is the
            // sum of one ware scanned as 1.
            string byUrl = Do("tap Додати чек", "scan https://cabinet.tax.gov.ua/cashregs/check?fn=" + Registrar + "&id=" + number);
            Assert.Contains("Фіскальний номер чека: " + number, byUrl);
            Assert.Contains("25.50", byUrl);
            // A number the server has not registered is refused with a message, yet the archive
            // below still lists it as pending.
            Assert.Contains("Документ 999 не зареєстровано", Do("back", "tap Додати чек", "scan " + Registrar + "/999"));
            server.Dispose(); // the stored receipt opens without the server
            // ok leaves the message and stays on the scanning step, so the slash form of the same
            // receipt is scanned next and must give the very same screen as the URL form.
            Assert.Equal(byUrl, Do("ok", "scan " + Registrar + "/" + number));
            // Text that is in neither QR form asks for another scan instead of leaving the page.
            Assert.Contains("Неможливо розпізнати QR-код. Спробуйте ще.", Do("back", "tap Додати чек", "scan hello"));

            string archive = Rows(Do("ok", "back", "tap Архів"));
            // Although it was scanned twice in two forms, the sale appears in one row only.
            Assert.Single(Regex.Matches(archive, "№ " + number + "  Придбання товару  25.50"));
            Assert.Contains("№ 999  Очікується реєстрація", archive);
        }

        [Fact]
        public void Archive_ShowsAReturnReceiptAsAReturn_AndTakesItOffTheMonthsSum()
        {
            OpenShift();
            Sell("scan 1");
            string sale = LastFiscalNumber;
            // A return of the same ware, entered at the first register after signing in again,
            // gets the next fiscal number.
            Do("tap POS-термінал", "answer pass", "choose 1", "tap Повернення товару", "scan 1", "header", "header", "ok", "header", "back");
            string ret = LastFiscalNumber;
            // Both the sale and the return are added by their slash QR form, each followed by back
            // to the main menu.
            Do("tap Додати чек", "scan " + Registrar + "/" + sale, "back", "tap Додати чек", "scan " + Registrar + "/" + ret, "back");

            string archive = Rows(Do("tap Архів"));
            Assert.Contains("№ " + ret + "  Повернення товару  25.50", archive);
            // The month sum takes the return off: 25.50 − 25.50 gives 0.00.
            Assert.Contains("Сума  0.00", archive);
        }

        [Fact]
        public void Archive_ByMonthWithEachMonthsSum_OpensAReceipt_AndAPendingOneOnceRegistered()
        {
            // With nothing added yet, the archive shows only its empty banner.
            Assert.Contains("АРХІВ ПОРОЖНІЙ", Do("tap Архів"));
            Do("back");
            OpenShift();
            Sell("scan 1");
            // next is one past the sale's number and no document has it yet, so adding it leaves a
            // pending row; the sale made below then receives that number.
            string first = LastFiscalNumber, next = (long.Parse(first) + 1).ToString();
            Do("tap Додати чек", "scan " + Registrar + "/" + first, "back", "tap Додати чек", "scan " + Registrar + "/" + next, "ok", "back");
            // the first receipt as one of the month before
            DateTime before = DateTime.Now.AddMonths(-1);
            // Only the loaded receipt has NotLoaded false; its order date is moved a month back,
            // in the ddMMyyyy form, so the archive groups it under the earlier month.
            POSTerminalService.HistoryMyChecks.Single(c => !c.NotLoaded).CHECKHEAD.ORDERDATE = before.ToString("ddMMyyyy");
            Do("tap POS-термінал", "answer pass", "choose 1");
            // Two of ware 1, 2 × 25.50 = 51.00, registered under the number that was pending.
            Sell("scan 1", "tap +");

            string now = Language.DateTimes.MonthDateToString(DateTime.Now), then = Language.DateTimes.MonthDateToString(before);
            // Newest month first, each month followed by its sum; a pending row adds nothing, so
            // the current month reads 0.00.
            Assert.Contains(now + "\n№ " + next + "  Очікується реєстрація\nСума  0.00\n" + then + "\n№ " + first + "  Придбання товару  25.50\nСума  25.50", Rows(Do("tap Архів")));
            // Tapping the pending row fetches it, now that the server has registered it.
            Assert.Contains("Фіскальний номер чека: " + next, Do("tap Очікується реєстрація"));
            // Once loaded, the row shows its kind and 51.00, and the month sum follows it.
            Assert.Contains(now + "\n№ " + next + "  Придбання товару  51.00\nСума  51.00\n" + then + "\n№ " + first + "  Придбання товару  25.50\nСума  25.50", Rows(Do("back")));

            // kept over a restart, apart from the register's own documents
            var again = new MainActivity();
            // A new activity under the same HOME reads what the first one stored.
            again.PerformCreate(null);
            again.Platform.Do("tap Архів");
            // The two loaded receipts, counted on the fresh activity's screen.
            Assert.Equal(2, Regex.Matches(again.Platform.Screen, "Придбання товару").Count);
        }
    }
}
