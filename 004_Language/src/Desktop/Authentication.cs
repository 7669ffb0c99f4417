namespace Language.Desktop
{
    /// <summary>
    /// Тексты авторизации
    /// </summary>
    public static class Authentication
    {
        /// <summary>
        /// Неверный сертификат
        /// </summary>
        public static string WrongCert { get { return Lang.Text("Wrong certificate", "Невірний сертифікат", "Неверный сертификат"); } }

        /// <summary>
        /// Неверный пароль ключа
        /// </summary>
        public static string WrongKeyPass { get { return Lang.Text("Wrong key password", "Невірний пароль ключа", "Неверный пароль ключа"); } }

        /// <summary>
        /// Неверный пароль
        /// </summary>
        public static string WrongPass { get { return Lang.Text("Wrong password", "Невірний пароль", "Неверный пароль"); } }
    }
}
