using System.Linq;
using System.Xml.Serialization;
using System.Globalization;

namespace Logic.POSTerminal
{
    /// <summary>
    /// Даний елемент представляє собою табличка розбивки по типам оподаткування 
    /// </summary>
    public class ZREPTAX
    {
        /// <summary>
        /// Визначає додатковий атрибут «Кількість формату розрахунків» 
        /// Задається автоматично списком.
        /// </summary>
        [XmlAttribute("ROWNUM")]
        public int ROWNUM { set; get; }

        /// <summary>
        /// Визначає основний атрибут «Числовий цілий тип»
        /// 1 − патентний, 0 – загальна система оподаткування, 2 – акциз, 
        /// 3 (-3) – комплексний, 4 (-4) – простий неоподатковуваний 
        /// прибуток, 5 (-5) – простий оподатковуваний прибуток 
        /// (1,2,3,4 – ставка задається за замовченням згідно оподаткування), −1 – АГП, −2 – НСП.
        /// </summary>
        public int TYPE { set; get; }

        /// <summary>
        /// Визначає основний атрибут «Загальне текстове поле»
        /// Відповідає 2,3 символа умовного позначення ставки згідно системи оподаткування
        /// На кожному типі якої активні наступні реквізити відповідно їх типу оподаткування
        ///•	1 =  «ПДВ»;
        ///•	0 = «ЗС»;
        ///•	2 = «АК»;
        ///•	3,(-3) = «КО»;
        ///•	4,(-4) = «НП»;
        ///•	5,(-5) = «ОП»;
        ///•	-1 = «АГ».
        /// </summary>
        public string NAME { set; get; }

        /// <summary>
        /// Визначає основний атрибут «Загальне текстове поле» 
        /// Буквена назва ставки(А, Б…).
        /// </summary>
        public string LETTER { set; get; }

        /// <summary>
        /// Визначає основний атрибут «Грошовий тип». 
        /// Ставка стягнутого відповідного виду податку (збору).
        /// </summary>
        [XmlIgnore]
        public decimal _PRC { set; get; }

        /// <summary>
        /// Визначає основний атрибут «Грошовий тип». 
        /// Ставка стягнутого відповідного виду податку (збору).
        /// </summary>
        public string PRC { get { 
            // The rate is written with two decimals, so 20 becomes "20.00".
            return _PRC.ToString("F2", System.Globalization.CultureInfo.InvariantCulture); }
            // Parsed with uk-UA first and then en-US; an unparsable value becomes zero.
            set {
                decimal res;
                if (!decimal.TryParse(value, NumberStyles.Any, new CultureInfo("uk-UA"), out res))
                {
                    decimal.TryParse(value, NumberStyles.Any, new CultureInfo("en-US"), out res);
                }
                _PRC = res;
            }
        }

        /// <summary>
        /// Визначає основний атрибут «Булевий тип».
        /// True – це результат (SUM) з мінусом, False –це результат (SUM) без мінусу.
        /// </summary>
        public bool SIGN { set; get; }

        /// <summary>
        /// Визначає основний атрибут «Грошовий тип». 
        /// База оподаткування відповідного виду податку (збору).
        /// </summary>
        [XmlIgnore]
        public decimal _TURNOVER {set; get; }

        /// <summary>
        /// Визначає основний атрибут «Грошовий тип». 
        /// База оподаткування відповідного виду податку (збору).
        /// </summary>
        public string TURNOVER {
            // Written with two decimals and the invariant culture.
            get {
                return _TURNOVER.ToString("F2", System.Globalization.CultureInfo.InvariantCulture); 
            }
            // Parsed with uk-UA first and then en-US; an unparsable value becomes zero.
            set {
                decimal res;
                if (!decimal.TryParse(value, NumberStyles.Any, new CultureInfo("uk-UA"), out res))
                {
                    decimal.TryParse(value, NumberStyles.Any, new CultureInfo("en-US"), out res);
                }
                _TURNOVER = res;
            }
        }

        /// <summary>
        /// Визначає основний атрибут «Грошовий тип». [Опціонально]
        /// База оподаткування з правої сторони з мінусом(над базою оподаткування зі знаком мінус).
        /// </summary>
        public decimal? _SourceSum { set; get; }

        /// <summary>
        /// Визначає основний атрибут «Грошовий тип». [Опціонально]
        /// База оподаткування з правої сторони з мінусом(над базою оподаткування зі знаком мінус).
        /// </summary>
        public string SOURCESUM {
            // Returns null when no value is set. ZREP writes SOURCESUM only for values above zero.
            get {
                if (_SourceSum == null)
                    return null;
                else
                    return _SourceSum.Value.ToString("F2", System.Globalization.CultureInfo.InvariantCulture); 
            }
            // Any assignment, including null or an unparsable string, stores a non-null value; a
            // failed parse becomes 0 rather than null.
            set {
                decimal res;
                if (!decimal.TryParse(value, NumberStyles.Any, new CultureInfo("uk-UA"), out res))
                {
                    decimal.TryParse(value, NumberStyles.Any, new CultureInfo("en-US"), out res);
                }
                _SourceSum = res;
            }
        }

        /// <summary>
        /// Визначає основний атрибут «Грошовий тип».
        /// Сума стягнутого відповідного виду податку (збору).
        /// </summary>
        [XmlIgnore]
        public decimal _SUM { set; get; }
        
        /// <summary>
        /// Визначає основний атрибут «Грошовий тип».
        /// Сума стягнутого відповідного виду податку (збору).
        /// </summary>
        public string SUM {
            // Written with two decimals and the invariant culture; SIGN does not change the sign
            // of this output.
            get { 
                return _SUM.ToString("F2", System.Globalization.CultureInfo.InvariantCulture); }
            // Parsed with uk-UA first and then en-US; an unparsable value becomes zero.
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
