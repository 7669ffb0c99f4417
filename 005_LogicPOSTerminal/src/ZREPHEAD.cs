using System;

namespace Logic.POSTerminal
{
    /// <summary>
    /// Даний елемент представляє собою шапкa документу
    /// </summary>
    public class ZREPHEAD
    {
        /// <summary>
        /// Визначає основний атрибут «Загальне текстове поле» 
        /// Унікальний номер документу
        /// </summary>
        public string UID { set; get; }

        /// <summary>
        /// Визначає основний атрибут «Загальне текстове поле» 
        /// Вводиться нетипізований код та час,  тип і версію XML-документа.
        /// </summary>
        public string TIN { set; get; }

        /// <summary>
        /// Визначає основний атрибут «Загальне текстове поле» 
        /// Номер у реєстрі платників ПДВ
        /// </summary>
        public string IPN { set; get; }

        /// <summary>
        /// Визначає основний атрибут «Загальне текстове поле» 
        /// Найменування платника.
        /// </summary>
        public string ORGNM { set; get; }

        /// <summary>
        /// Визначає основний атрибут «Загальне текстове поле» 
        /// Найменування точки реалізації.
        /// </summary>
        public string POINTNM { set; get; }

        /// <summary>
        /// Визначає основний атрибут «Загальне текстове поле» 
        /// Адреса точки реалізації.
        /// </summary>
        public string POINTADDR { set; get; }

        /// <summary>
        /// Визначає основний атрибут «Загальне текстове поле» 
        /// Дата формування документа (у форматі ддммрррр).
        /// </summary>
        public string ORDERDATE { set; get; }

        /// <summary>
        /// Визначає основний атрибут «Загальне текстове поле» 
        /// Час формування документа (у форматі ччммсс).
        /// </summary>
        public string ORDERTIME { set; get; }

        /// <summary>
        /// Визначає основний атрибут «Числовий цілий тип»
        /// Номер документа в системі реєстрації операторів РРО.
        /// </summary>
        public long ORDERNUM { set; get; }

        /// <summary>
        /// Визначає основний атрибут «Загальне текстове поле» 
        /// Номер пункту обслуговування.
        /// </summary>
        public string CASHDESKNUM { set; get; }

        /// <summary>
        /// Визначає основний атрибут «Загальне текстове поле» 
        /// Унікальний заводський номер каси
        /// </summary>
        public string CASHREGISTERNUM { set; get; }

        /// <summary>
        /// Визначає основний атрибут «Загальне текстове поле» 
        /// Прізвище та ініціали відповідальної особи, уповноваженої на використання РРО.
        /// </summary>
        public string CASHIER { set; get; }

        /// <summary>
        /// Визначає основний атрибут «Числовий цілий тип» 
        /// Версія документа
        /// </summary>
        public int VER { set; get; }

        /// <summary>
        /// Ознака офлайн документу
        /// </summary>
        public bool OFFLINE { set; get; }

        /// <summary>
        /// Хеш  останньої ZREP
        /// </summary>
        public string PREVDOCHASH { set; get; }

        /// <summary>
        /// Визначає основний атрибут «Числовий цілий тип» 
        /// Номер документа в системі органів ДПС.
        /// </summary>
        public string ORDERTAXNUM { set; get; }

        /// <summary>
        /// Built from ORDERDATE in ddMMyyyy form and ORDERTIME in HHmmss form, for example
        /// "05032024" and "143005". The result is DateTime.MinValue only when ORDERDATE is blank.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public DateTime DtCreate { get {
                DateTime ordDate = DateTime.MinValue;
                // Only ORDERDATE is checked. A blank ORDERTIME, a short string or non-digits will
                // throw from Substring, Convert or the DateTime constructor.
                if (!string.IsNullOrWhiteSpace(ORDERDATE))
                {
                    ordDate = new DateTime(
                    Convert.ToInt32(ORDERDATE.Substring(4, 4)), Convert.ToInt32(ORDERDATE.Substring(2, 2)), Convert.ToInt32(ORDERDATE.Substring(0, 2)),
                    Convert.ToInt32(ORDERTIME.Substring(0, 2)), Convert.ToInt32(ORDERTIME.Substring(2, 2)), Convert.ToInt32(ORDERTIME.Substring(4, 2))
                    );
                }
                return ordDate;
                }
        }
    }
}
