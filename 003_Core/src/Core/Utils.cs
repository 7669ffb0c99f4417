namespace Core
{
    /// <summary>Данные по владельцу сертификата</summary>
    public class TUASubjectInfo
    {
        public string Adres;               //* Адрес
        public string DRFO;                //* Получить ИНН владельца из сертификата (  )
        public string EDRPOU;              //* Получить ЕДРПОУ владельца из сертификата (  )
        public string Email;               //* Получить email владельца из сертификата (  )
        public string GivenName;           //* Получить имя владельца из сертификата (  )
        public string Name;                //* Получить ФИО владельца из сертификата (  )
        public string Obl;                 //* Область
        public string OrganizationalUnitName;
        //* Получить подразделение организации из сертификата (  )
        public string OrganizationName;    //* Получить полное наименование организации из сертификата (  )
        public string PostalCode;          //* Получить номер почтового индекса из сертификата (  )
        public string Qualifier;           //* Получить квалификатор предоставления СУБА (  )
        public string Rayon;               //* Район
        public string SerialNumber;        //* Получить другие идентиф данные субъекта (  )
        public string Surname;             //* Получить фамилию владельца из сертификата (  )
        public string Tel;                 //* Телефон
        public string Title;               //* Получить должность владельца из сертификата (  )
    }

    /// <summary>
    /// Данные сертификата
    /// </summary>
    public class TUACertificateInfo
    {
        public string accessCaIssuers;
        public string accessCaRepository;  //* Получить адрес размещения базы действующих сертификатов CA (  )
        public string accessOCSP;           //* Получить адрес размещения ответов OCSP (  )
        public string accessTimeStamping;
        //* Получить адрес размещения служб штампов времени TSP (  )
        public int amount;
        public string authorityKeyIdentifier;
        public bool BasicConstraints;
        public string CRLDistributionPoints;//		Получить адрес размещения списков отзыва сертификатов (  )

        public string currencyCode;        //* Получить код валюты ограничений
        public string dtBeg;
        public string dtEnd;               //* Получить время окончания
        public int exponent;
        /// <summary>
        /// Holds an integer value, even though its comment speaks of an OID.
        /// </summary>
        public int ExtKeyUsage;            //		Расширенные ключевые параметры (OID)
        public bool hasLimitValue;
        public bool isQualified;

        public string issuer;
        public string issuerID;            //		Получить идентификатор издателя сертификата (  )
        public int KeyUsage;
        public string serialNumber;
        public TUASubjectInfo subject;    //* Получить данные владельца сертификата (  )
        public string subjectKeyIdentifier;//		Уникальный идентификатор открытого ключа владельца сертификата
    }
}
