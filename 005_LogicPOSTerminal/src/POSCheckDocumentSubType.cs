namespace Logic.POSTerminal
{
    /// <summary>
    /// The numeric values are sent over the wire, so existing members must keep their numbers.
    /// </summary>
    public enum POSCheckDocumentSubType
    {
        /// <summary>
        /// Чек касира (товар/послуга, роздрібний продаж).
        /// Оринальний XML видається через Post Terminal для подальшої реєстації у обліковцій системі.
        /// </summary>
        CheckGoods = 0,

        /// <summary>
        /// Чек повернення товару/послуги.
        /// Оринальний XML видається через Post Terminal для подальшої реєстації у обліковцій системі.
        /// </summary>
        CheckReturn = 1,

        /// <summary>
        /// Чек приймання депозиту (форма платежу - депозит).
        /// Оринальний XML видається через Post Terminal для подальшої реєстації у обліковцій системі.
        /// </summary>
        ServiceDeposit = 2,

        /// <summary>
        /// Якщо разом з чеком приймання депозиту, додатково були видані/прийняті готівкові кошти.
        /// Оринальний XML видається через Post Terminal для подальшої реєстації у обліковцій системі.
        /// </summary>
        AdditionalDeposit = 3,

        /// <summary>
        /// Чек видачі готівки з ОРРО (комплексний, сервісний, чек видачі депозиту).
        /// Оринальний XML видається через Post Terminal для подальшої реєстації у обліковцій системі.
        /// </summary>
        ServiceIssue = 4,

        /// <summary>
        /// Чек сторнування кошту у випадку, якщо була повернена частина/решта вартості.
        /// Оринальний XML видається через Post Terminal для подальшої реєстації у обліковцій системі.
        /// </summary>
        CheckStorno = 5
    }
}
