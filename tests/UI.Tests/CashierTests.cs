/*
 * Tests the cash register menu's return, service issue and journal pages. Each test reads the
 * newest document from the server's data file and compares what was registered with what the app
 * shows. Every test except the journal one starts by opening a shift on the first register.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Core;
using FiscalServer;
using Xunit;

namespace UI.Tests
{
    /// <summary>The cashier's return receipt, service issue and journal, through the cash register menu.</summary>
    public partial class UITests
    {
        [Fact]
        public void Return_IsRegisteredAsAReturn_Shown_AndTakenOffTheShiftSum()
        {
            OpenShift();
            // back from the ware steps back to scanning, inside the page
            string receipt = Do("tap Повернення товару", "scan 1", "back", "scan 1", "header", "header", "ok");
            // Last is the return just registered, the newest document in the file.
            var doc = FiscalData.Load(dataFile).Docs.Last();
            Assert.Equal(1, doc.DocSubType);
            Assert.Contains("ВИДАТКОВИЙ ЧЕК", receipt);
            Assert.Contains("Фіскальний номер чека: " + doc.NumFiscal, receipt);

            // The journal's shift sum turns the one returned ware into −25.50.
            Assert.Contains("Сума  -25.50", Do("header", "tap Журнал"));
        }

        [Fact]
        public void ServiceIssue_RegistersTheTypedSum_AndIsNoSale()
        {
            OpenShift();
            // The sum is typed into field 2, and header then ok register the issue before the
            // journal is opened.
            string journal = Do("tap Службова видача", "type 2 40.25", "header", "ok", "tap Журнал");
            var doc = FiscalData.Load(dataFile).Docs.Last();
            // The stored document is signed; ParseP7S gives back the signed XML, which is read as
            // code page 1251 text to find the sum.
            Crypto.ParseP7S(doc.Signed, out _, out byte[] xml);
            Assert.Equal(4, doc.DocSubType);
            Assert.Contains("<SUM>40.25</SUM>", Encoding.GetEncoding(1251).GetString(xml));
            // The journal sum stays 0.00 because the issue is no sale.
            Assert.Contains("Сума  0.00", journal);
        }

        [Fact]
        public void Journal_EmptyAtFirst_ThenOneGroupPerShift_AndBackGoesToTheCashRegisterMenu()
        {
            Assert.Contains("ЖУРНАЛ КАСИ ПОРОЖНІЙ", Do("tap POS-термінал", "answer pass", "choose 1", "tap Журнал"));
            Assert.Contains("Каса № 1, Зміна закрита", Do("back"));

            // Opens a shift, closes it (ok dismisses its Z report), then opens another, all on the
            // same day.
            string journal = Do("tap Відкрити зміну", "yes", "tap Закрити зміну", "yes", "ok", "tap Відкрити зміну", "yes", "tap Журнал");
            // Escaped so that the dots of the date match only dots.
            string shift = Regex.Escape("Зміна " + DateTime.Today.ToString("dd.MM.yyyy"));
            // Groups run newest first: the open shift with its 0.00 sum comes first. The closed
            // shift follows, its rows also newest first, ending with its opening and sum.
            Assert.Matches(shift + @"\n.*Відкриття зміни\n.*Сума  0\.00\n.*" + shift + @"\n.*Закриття зміни\n.*Z-звіт.*\n.*Відкриття зміни\n.*Сума  0\.00$", journal);
        }
    }
}
