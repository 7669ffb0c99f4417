namespace Logic.POSTerminal
{
    /// <summary>
    /// Стан каси
    /// </summary>
    public enum CashRegisterState
    {
        /// <summary>
        /// Каса закрита
        /// </summary>
        Closed,
        /// <summary>
        /// Смена открыта
        /// </summary>
        Opened,
        /// <summary>
        /// Стан невідомий (сервер ще не запитано)
        /// </summary>
        Undefined
    }
}
