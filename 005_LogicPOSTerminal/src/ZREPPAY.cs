using System.Globalization;
using System.Linq;
using System.Xml.Serialization;

namespace Logic.POSTerminal
{
    /// <summary>
    /// Даний елемент представляє собою дані форм оплати 
    /// </summary>
    public class ZREPPAY
    {
        /// <summary>
        /// Визначає додатковий атрибут «Кількість формату розрахунків» 
        /// Задається автоматично списком.
        /// </summary>
        [XmlAttribute("ROWNUM")]
        public int ROWNUM { set; get; }

        /// <summary>
        /// Визначає додатковий атрибут «Код форми платежу» 
        /// Код форми оплати пов’язаний з відповідним значенням форм оплати (PAYFORMCD).
        /// </summary>
        public string PAYFORMCD { set; get; }

        /// <summary>
        /// Визначає додатковий атрибут «Форма платежу» 
        /// Найменування форми оплати (PAYFORMNM) пов’язаний з відповідним значенням форм і кодами форм оплати (PAYFORMCD).
        /// </summary>
        public string PAYFORMNM { set; get; }

        /// <summary>
        /// Визначає додатковий атрибут «Сума» 
        /// Підсумкова сума за відповідною формою оплати.
        /// </summary>
        [XmlIgnore]
        public decimal _SUM { set; get; }

        /// <summary>
        /// Підсумкова сума за відповідною формою оплати.
        /// </summary>
        public string SUM {
            // Written with two decimals and the invariant culture. ZREP.WriteXml drops rows whose
            // _SUM is not positive.
            get { 
                return _SUM.ToString("F2", System.Globalization.CultureInfo.InvariantCulture); 
            }
            // Parsed with uk-UA first and then en-US; an unparsable value becomes zero, and the
            // row is then left out of the report.
            set {
                decimal res;
                if (!decimal.TryParse(value, NumberStyles.Any, new CultureInfo("uk-UA"), out res))
                {
                    decimal.TryParse(value, NumberStyles.Any, new CultureInfo("en-US"), out res);
                }
                _SUM = res;
            }
        }
    }
}
