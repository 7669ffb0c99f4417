namespace Logic.POSTerminal
{
    /// <summary>
    /// The numbers are exchanged as text through TICKET.ERRORCODE, so the values must stay stable.
    /// </summary>
    public enum POSServerErrorCode
    {
        /// <summary>
        /// Успешно
        /// </summary>
        Ok = 0,

        /// <summary>
        /// Для доступа к фискальному серверу не определен ни один регистратор расчетных операций.
        /// </summary>
        TransactionsRegistrarAbsent = 1,

        /// <summary>
        /// Нет разрешения на выполнение регистраций фискальных документов от имени указанного регистратора.
        /// </summary>
        OperatorAccessToTransactionsRegistrarNotGranted = 2,

        /// <summary>
        /// Указанный код налогоплательщика не соответствует данным регистратора.
        /// </summary>
        InvalidTin = 3,

        /// <summary>
        /// Получен запрос на открытие смены, но рабочая смена уже открыта.
        /// </summary>
        ShiftAlreadyOpened = 4,

        /// <summary>
        /// Получен запрос на регистрацию документа класса Check типа CheckGoods,
        /// какого либо документа, но предварительно рабочая смена не была открыта.
        /// </summary>
        ShiftNotOpened = 5,

        /// <summary>
        /// Получен запрос на регистрацию документа класса Check типа CheckGoods,
        /// какого либо документа, но последним по времени регистрации на момент получения запроса должен быть
        /// отчет фискального регистратора документ класса ZRep типа ZRepDaily.
        /// </summary>
        LastDocumentMustBeZRep = 6,

        /// <summary>
        /// В запросе на регистрацию документа класса Check типа CheckGoods указан локальный номер чека,
        /// который не совпадает с последним зарегистрированным номером.
        /// Для текущей смены файл событий РРО может содержать два документа с одинаковыми номерами, например, в случае
        /// использования функции для работы в offline и последующего переключения в функционирование в online.
        /// </summary>
        CheckLocalNumberInvalid = 7,

        /// <summary>
        /// В запросе на регистрацию документа класса ZRep был указан номер смены, а файл событий РРО уже содержит
        /// зарегистрированный документ данного класса.
        /// </summary>
        ZRepAlreadyRegistered = 8,

        /// <summary>
        /// Документ содержит логические ошибки (сумма итогов не соответствует сумме платежей, сумма налогов не соответствует детализации).
        /// </summary>
        DocumentValidationError = 9,

        /// <summary>
        /// Пакет содержит ошибочные данные : <AssociatedDocuments> пуста или содержит ссылки на несуществующие документы, данные в <Signature> не соотвествуют <ObjectList>.
        /// </summary>
        PackageValidationError = 10,

        /// <summary>
        /// Неверный параметр запроса.
        /// </summary>
        InvalidQueryParameter = 11,

        /// <summary>
        /// Отсутствует сертификат регистратора РРО, либо он не действителен.
        /// </summary>
        CryptographyError = 12
    }
}
