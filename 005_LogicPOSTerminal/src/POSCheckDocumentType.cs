namespace Logic.POSTerminal
{
    /// <summary>
    /// Shift and offline control operations start at 100, apart from the sales-type operations
    /// numbered from 0.
    /// </summary>
    public enum POSCheckDocumentType
    {
        /// <summary>
        /// Продажа товаров и услуг.
        /// Сгенерированный некорректный документ приводит к появлению документа POSCheckDocumentSubType.CheckStorno,
        /// сторнирующего полностью или частично уже зарегистрированный документ продажи.
        /// Сторнирование выполняется без разрешения склада.
        /// </summary>
        SaleGoods = 0,

        /// <summary>
        /// Перевод средств между формами расчетов (например, из безналичного расчета в наличный).
        /// </summary>
        TransferFunds = 1,

        /// <summary>
        /// Операция по обмену валюты.
        /// </summary>
        CurrencyExchange = 2,

        /// <summary>
        /// Операция получения наличных средств.
        /// </summary>
        CashWithdrawal = 3,

        /// <summary>
        /// Открытие смены кассира.
        /// </summary>
        OpenShift = 100,

        /// <summary>
        /// Закрытие смены кассира.
        /// </summary>
        CloseShift = 101,

        /// <summary>
        /// Начало работы в режиме офлайн
        /// </summary>
        OfflineBegin = 102,

        /// <summary>
        /// Конец работы в режиме офлайн
        /// </summary>
        OfflineEnd = 103,

        /// <summary>
        /// Тип невідомий
        /// </summary>
        Unknown = -1
    }
}
