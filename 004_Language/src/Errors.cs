namespace Language
{
    /// <summary>
    /// Тексты ошибок
    /// </summary>
    public static class Errors
    {
        /// <summary>
        /// Ошибка
        /// </summary>
        public static string Err { get { return Lang.Text("Error", "Помилка", "Ошибка"); } }

        /// <summary>
        /// Ошибка разбора ответа сервера
        /// </summary>
        public static string ConvertResponseErr { get { return Lang.Text("Server response can not be read", "Помилка розбору відповіді сервера", "Ошибка разбора ответа сервера"); } }

        /// <summary>
        /// Нет связи с сервером
        /// </summary>
        public static string ServerNoConnection { get { return Lang.Text("No connection to the server", "Немає зв'язку з сервером", "Нет связи с сервером"); } }

        /// <summary>
        /// Пользователь не авторизован
        /// </summary>
        public static string NoUser { get { return Lang.Text("User is not signed in", "Користувач не авторизований", "Пользователь не авторизован"); } }

        /// <summary>
        /// Доступно только в режиме онлайн
        /// </summary>
        public static string NotOnlineMode { get { return Lang.Text("Available in online mode only", "Доступно лише в режимі онлайн", "Доступно только в режиме онлайн"); } }
    }
}
