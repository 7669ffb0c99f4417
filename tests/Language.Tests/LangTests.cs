/*
 * Checks that menu texts and date formatting follow Lang.Current, starting from the UA default. UA
 * is restored in finally so that later tests see Ukrainian texts.
 */
using System;
using Language;
using Language.POSTerminal;
using Xunit;

namespace Language.Tests
{
    public class LangTests
    {
        [Fact]
        public void TextsFollowTheCurrentLanguage()
        {
            try
            {
                Assert.Equal("Архів", Menu.Archive);
                Assert.Equal("Нд", DateTimes.DateDayOfWeek(new DateTime(2024, 3, 3)));
                Assert.Equal("Березень 2024", DateTimes.MonthDateToString(new DateTime(2024, 3, 3)));
                // The same static properties give different text once the language changes, so
                // they are looked up on each read.
                Lang.Current = "EN";
                Assert.Equal("Archive", Menu.Archive);
                Assert.Equal("March 2024", DateTimes.MonthDateToString(new DateTime(2024, 3, 3)));
            }
            finally { Lang.Current = "UA"; }
        }
    }
}
