using System.Globalization;

namespace Logic.POSTerminal
{
    /// <summary>
    /// Даний елемент представляє собою  службове поле документа
    /// </summary>
    public class ZREPBODY
    {
        /// <summary>
        /// Визначає основний атрибут «Грошовий тип»
        /// Нарахування на товари/послуги. 
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public decimal _SERVICEINPUT { set; get; }

        /// <summary>
        /// Визначає основний атрибут «Грошовий тип»
        /// Нарахування на товари/послуги. 
        /// </summary>
        public string SERVICEINPUT { 
            // Written with two decimals and the invariant culture; a zero value is still written
            // by ZREP as "0.00".
            get { 
                return _SERVICEINPUT.ToString("F2", System.Globalization.CultureInfo.InvariantCulture); 
            }
            // Parsed with uk-UA first and then en-US; an unparsable value becomes zero.
            set {
                decimal res;
                if (!decimal.TryParse(value, NumberStyles.Any, new CultureInfo("uk-UA"), out res))
                {
                    decimal.TryParse(value, NumberStyles.Any, new CultureInfo("en-US"), out res);
                }
                _SERVICEINPUT = res;
            }
        }

        /// <summary>
        /// Визначає основний атрибут «Грошовий тип» 
        /// Нарахування від товарів/послуги.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public decimal _SERVICEOUTPUT { set; get; }

        /// <summary>
        /// Визначає основний атрибут «Грошовий тип» 
        /// Нарахування від товарів/послуги.
        /// </summary>
        public string SERVICEOUTPUT { 
            // Written with two decimals and the invariant culture.
            get { 
                return _SERVICEOUTPUT.ToString("F2", System.Globalization.CultureInfo.InvariantCulture); 
            }
            // Parsed with uk-UA first and then en-US; an unparsable value becomes zero.
            set {
                decimal res;
                if (!decimal.TryParse(value, NumberStyles.Any, new CultureInfo("uk-UA"), out res))
                {
                    decimal.TryParse(value, NumberStyles.Any, new CultureInfo("en-US"), out res);
                }
                _SERVICEOUTPUT = res;
            }
        }
    }
}
