using Core;
using Core.Common;
using Core.DataIO;
using System;
using System.Globalization;

namespace Logic.POSTerminal
{
    /// <summary>
    /// Деталізація операції
    /// </summary>
    public class CHECKBODY : IStoreable
    {
        /// <summary>
        /// Номер рядка з деталізацією
        /// </summary>
        [System.Xml.Serialization.XmlAttribute("ROWNUM")]
        public int ROWNUM { get; set; }

        /// <summary>
        /// Код товару/послуги
        /// </summary>
        public string CODE { get; set; }

        /// <summary>
        /// штриход-код
        /// </summary>
        public string BARCODE { get; set; }

        /// <summary>
        /// Код товару відповідно до УКТ ЗЕД або дод. кодом (для алкоголю – 3 циф., для тютюну – 2 циф.)
        /// </summary>
        public string UKTZED { get; set; }

        /// <summary>
        /// Код відповідно до ДКПП
        /// </summary>
        public string DKPP { get; set; }

        /// <summary>
        /// Назва товару/послуги
        /// </summary>
        public string NAME { get; set; }

        /// <summary>
        /// Код одиниці виміру кількості
        /// </summary>
        public string UNITCD { get; set; }

        /// <summary>
        /// Назва одиниці виміру кількості
        /// </summary>
        public string UNITNM { get; set; }

        /// <summary>
        /// Кількість
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public decimal _AMOUNT = 0M;

        /// <summary>
        /// Кількість
        /// </summary>
        public string AMOUNT {
            // Quantity keeps three decimals, so 1.5 is written as "1.500".
            get 
            {
                return _AMOUNT.ToString("F3", CultureInfo.InvariantCulture); 
            }
            // Parsing follows the same order as the price fields: uk-UA first, then en-US; a value
            // neither culture accepts becomes zero.
            set
            {
                decimal res;
                if (!decimal.TryParse(value, NumberStyles.Any, new CultureInfo("uk-UA"), out res))
                {
                    decimal.TryParse(value, NumberStyles.Any, new CultureInfo("en-US"), out res);
                }
                _AMOUNT = res;
            }
        }

        /// <summary>
        /// Ціна одиниці в гривні
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public decimal _PRICE { set; get; }

        /// <summary>
        /// Ціна одиниці в гривні
        /// </summary>
        public string PRICE {
            // Written with two decimals and the invariant culture, so the output does not change
            // with the machine's locale.
            get { 
                return _PRICE.ToString("F2", System.Globalization.CultureInfo.InvariantCulture); 
            }
            // The value is parsed with uk-UA first and then en-US; a value that fails both sets
            // the price to zero.
            set {
                decimal res;
                if (!decimal.TryParse(value, NumberStyles.Any, new CultureInfo("uk-UA"), out res))
                {
                    decimal.TryParse(value, NumberStyles.Any, new CultureInfo("en-US"), out res);
                }
                _PRICE = res;
            }
        }

        /// <summary>
        /// Ціна одиниці в гривні з урахуванням знижки 
        /// (якщо є заповнення поля, то COST обчислюється з цієї ціни множенням на кількість)
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public decimal _PRICECHECK { set; get; }

        /// <summary>
        /// Ціна одиниці в гривні з урахуванням знижки 
        /// (якщо є заповнення поля, то COST обчислюється з цієї ціни множенням на кількість)
        /// </summary>
        public string PRICECHECK {
            // Written with two decimals and the invariant culture, matching PRICE.
            get { 
                return _PRICECHECK.ToString("F2", System.Globalization.CultureInfo.InvariantCulture); 
            }
            // A zero or negative discounted price here makes COST fall back to PRICE.
            set {
                decimal res;
                if (!decimal.TryParse(value, NumberStyles.Any, new CultureInfo("uk-UA"), out res))
                {
                    decimal.TryParse(value, NumberStyles.Any, new CultureInfo("en-US"), out res);
                }
                _PRICECHECK = res;
            }
        }

        /// <summary>
        /// літерні пільги та літерні акцизні пільги надані дод. коду товару
        /// </summary>
        public string LETTERS { get; set; }

        /// <summary>
        /// Сума по рядку в грн. _AMOUNT * _PRICECHECK якщо _PRICECHECK &lt;= 0 то _AMOUNT * PRICE
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public decimal _COST { set; get; }

        /// <summary>
        /// Сума по рядку в грн. _AMOUNT * _PRICECHECK якщо _PRICECHECK &lt;= 0 то _AMOUNT * PRICE
        /// </summary>
        public string COST { 
            // COST is recomputed on every read, which overwrites whatever the setter stored. The
            // discounted price is used only when it is above zero. Example: 3 units at 0.335 give
            // 1.005, which rounds away from zero to 1.01.
            get { 
                _COST = Math.Round(_AMOUNT * (_PRICECHECK > 0M ? _PRICECHECK : _PRICE), 2, MidpointRounding.AwayFromZero);
                return _COST.ToString("F2", System.Globalization.CultureInfo.InvariantCulture); }
            // The stored value lasts only until the next read of COST, which recalculates it from
            // the quantity and price.
            set {
                decimal res;
                if (!decimal.TryParse(value, NumberStyles.Any, new CultureInfo("uk-UA"), out res))
                {
                    decimal.TryParse(value, NumberStyles.Any, new CultureInfo("en-US"), out res);
                }
                _COST = res;
            }
        }

        /// <summary>
        /// Літерна пільга який застосовано до операції
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public string LETTER { set; get; }

        /// <summary>
        /// Відсоток літерної пільги який застосовано до операції
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public decimal LETTER_PRC { set; get; }

        /// <summary>
        /// Літерна акцизна пільга який застосовано до операції
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public string LETTEREXCISE { set; get; }

        /// <summary>
        /// Відсоток літерної акцизної пільги який застосовано до операції
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public decimal LETTEREXCISE_PRC { set; get; }

        /// <summary>
        /// Признак відповідних даних для зберігання
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public long idData;
        /// <summary>
        /// A new wrapper is built on each access with the current idData and a minimum date.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        [JSON.Ignore]
        public StoreItem Item { get { return new StoreItem { data = this, ID = idData, RDT = DateTime.MinValue, RTYPE = StoreType.POSTickedBody }; } }

        /// <summary>
        /// Копія рядка (у чек іде копія товару номенклатури, а не він сам)
        /// </summary>
        public CHECKBODY Clone() { return (CHECKBODY)MemberwiseClone(); }
    }

}
