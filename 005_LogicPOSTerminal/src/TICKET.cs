using Core.DataIO;
using System;
using System.Xml.Serialization;

namespace Logic.POSTerminal
{
    /// <summary>
    /// A ticket header with the server's reply. Numbers are kept as strings, and the offline fields
    /// are filled in when the session has gone online.
    /// </summary>
    public class TICKET
    {
        /// <summary>
        /// Загальний унікальний номер документа «UID – Unique ID» (згідно діючих 
        /// специфікацій).
        /// </summary>
        public string UID{ get; set; }

        /// <summary>
        /// Візначає основний атрибут «Загальне текстове поле» 
        /// Дата формування документа (у форматі ддммрррр).
        /// </summary>
        public string ORDERDATE{ get; set; }

        /// <summary>
        /// Візначає основний атрибут «Загальне текстове поле» 
        /// Час формування документа (у форматі ччммсс).
        /// </summary>
        public string ORDERTIME{ get; set; }

        /// <summary>
        /// Візначає основний атрибут «Числовий цілий тип»
        /// Номер документа в системі реєстрації операторів РРО.
        /// </summary>
        public string ORDERNUM{ get; set; }

        /// <summary>
        /// Візначає основний атрибут «Числовий цілий тип»
        /// Номер у Державному реєстрі платників ПДВ(ттт- це код платника ПДВ,а хх – код реєстру; при відсутності податкової решітки – порожнє)
        /// або інший номер податкової накладної документа.
        /// </summary>
        public string ORDERTAXNUM{ get; set; }
        
        /// <summary>
        /// Код файлу (у разі, якщо сесія перейшла в онлайн)
        /// </summary>
        public long? OFFLINESESSIONID { get; set; }
        
        /// <summary>
        /// Seed, який було отримано від CS та показаний у штрихкоді (у разі, якщо сесія перейшла в онлайн)
        /// </summary>
        public long? OFFLINESEED { get; set; }

        /// <summary>
        /// The raw document bytes are kept out of XML serialization.
        /// </summary>
        [XmlIgnore]
        public byte[] XML{ get; set; }

        /// <summary>
        /// The transport response is excluded from serialization; only the offline fields copied
        /// from it are written.
        /// </summary>
        [XmlIgnore]
        public POSPackageResp PackResp { get; set; }

        [XmlIgnore]
        public POSServerErrorCode _ERRORCODE { get; set; }

        /// <summary>
        /// Written as the enum's numeric value, such as "7". On read, Enum.Parse takes either a
        /// number or a name, case-insensitive; an unknown name, or a null or empty string, throws.
        /// </summary>
        public string ERRORCODE { get { return ((int)_ERRORCODE).ToString(); } set { _ERRORCODE = (POSServerErrorCode)Enum.Parse(typeof(POSServerErrorCode), value, true); } }
        
        public string ERRORTEXT { get; set; }

        public string VER { get; set; }
    }
}
