using Core.Common;
using Core.XML;
using System.Globalization;
using System.Xml.Serialization;

namespace Logic.POSTerminal
{
    /// <summary>
    /// Даний елемент представляє собою данній елемент містить інформацію про повернення/реалізація
    /// </summary>
    public class ZPay
    {
        /// <summary>
        /// Визначає додатковий атрибут «Грошовий тип» 
        /// Загалом у гривні.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public decimal _SUM { set; get; }

        /// <summary>
        /// Визначає додатковий атрибут «Грошовий тип» 
        /// Загалом у гривні.
        /// </summary>
        [XmlElement("SUM", Order = 1)]
        public string SUM {
            // Written with two decimals and the invariant culture; ZREP uses _SUM, not this
            // string, to decide whether the section is written.
            get
            {
                return _SUM.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
            }
            // Parsed with uk-UA first and then en-US; a value that neither accepts becomes zero,
            // which makes ZREP skip the section.
            set
            {
                decimal res;
                if (!decimal.TryParse(value, NumberStyles.Any, new CultureInfo("uk-UA"), out res))
                {
                    decimal.TryParse(value, NumberStyles.Any, new CultureInfo("en-US"), out res);
                }
                _SUM = res;
            }
        }

        /// <summary>
        /// Визначає додатковий атрибут «Числовий цілий тип»
        /// Кількість чеків, а якщо чеки не обробляються, то транзакцій.
        /// </summary>
        [XmlElement("ORDERSCNT", Order = 2)]
        public int ORDERSCNT { set; get; }

        /// <summary>
        /// Визначає додатковий атрибут «Таблиця оплати» 
        /// Таблиця додаткових атрибутів форм платежів
        /// </summary>
        [XmlArray("PAYFORMS", Order = 3)]
        [XmlArrayItem(ElementName = "ROW")]
        public ZREPPAY[] PAYFORMS { set; get; }

        /// <summary>
        /// Визначає додатковий атрибут «Розбивка за формами розрахунків» 
        /// Розбивка по типам оподаткування
        /// </summary>
        [XmlArray("TAXES", Order = 4)]
        [XmlArrayItem(ElementName = "ROW")]
        public ZREPTAX[] TAXES { set; get; }
    }
}
