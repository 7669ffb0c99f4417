/*
 * Holds the overall settlement sum as a decimal and exposes it for XML as a string with two
 * decimals in invariant culture.
 */
using System.Globalization;
using System.Linq;

namespace Logic.POSTerminal
{
    /// <summary>
    /// Загальна інформація розрахунку
    /// </summary>
    public class CHECKTOTAL
    {
        /// <summary>
        /// Загальна сума розрахунку
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public decimal _SUM { set; get; }

        /// <summary>
        /// Загальна сума розрахунку
        /// </summary>
        public string SUM {
            get {
                return _SUM.ToString("F2", System.Globalization.CultureInfo.InvariantCulture); 
            }
            set {
                decimal res;
                // Parsing tries uk-UA first, so "12,50" reads as 12.50, then en-US; if both fail,
                // res is zero and so is _SUM.
                if (!decimal.TryParse(value, NumberStyles.Any, new CultureInfo("uk-UA"), out res))
                {
                    decimal.TryParse(value, NumberStyles.Any, new CultureInfo("en-US"), out res);
                }
                _SUM = res;
            }
        }
    }
}
