namespace Language.Dialogs
{
    /// <summary>
    /// Тексты диалогов
    /// </summary>
    public static class Dialog
    {

        /// <summary>
        /// Выберите страницу
        /// </summary>
        public static string SelectPage { get { return Lang.Text("Select the page", "Оберіть сторінку", "Выберите страницу"); } }

        /// <summary>
        /// Внимание!
        /// </summary>
        public static string Attention { get { return Lang.Text("Attention!", "Увага!", "Внимание!"); } }

        /// <summary>
        /// Ошибка!
        /// </summary>
        public static string TitleError { get { return Lang.Text("Error!", "Помилка!", "Ошибка!"); } }

        /// <summary>
        /// Сообщение
        /// </summary>
        public static string TitleMessage { get { return Lang.Text("Message", "Повідомлення", "Оповещение"); } }

        /// <summary>
        /// Введите данные
        /// </summary>
        public static string TitleInput { get { return Lang.Text("Input", "Введіть дані", "Введите данные"); } }

        /// <summary>
        /// Введите e-mail
        /// </summary>
        public static string EnterEmail { get { return Lang.Text("Enter E-mail address", "Введіть адресу E-mail", "Введите адрес E-mail"); } }

        /// <summary>
        /// Отправлено на
        /// </summary>
        public static string SentToEmail { get { return Lang.Text("Sent on", "Відправлено на", "Отправлено на"); } }

        /// <summary>
        /// Введите номер телефона
        /// </summary>
        public static string EnterPhone { get { return Lang.Text("Enter cell number", "Введіть номер мобільного", "Введите номер мобильного"); } }

        /// <summary>
        /// Номер заказа отправлен на телефон
        /// </summary>
        public static string SentToPhone { get { return Lang.Text("Order number sent to phone", "Номер замовлення відправлений на телефон", "Номер заказа отправлен на телефон"); } }


        /// <summary>
        /// Сообщение об отправке на почту
        /// </summary>
        /// <param name="mail">Почта</param>
        /// <returns>Сообщение</returns>
        public static string SentEmail(string mail) { return SentToEmail + " " + mail; }

        /// <summary>
        /// Сообщение об отправке на телефон
        /// </summary>
        /// <param name="phone">Номер</param>
        /// <returns>Сообщение</returns>
        public static string SentPhone(string phone) { return SentToPhone + " " + phone; }

        /// <summary>
        /// Разрешить доступ к адресной книге?
        /// </summary>
        public static string AddressBookRequest { get { return Lang.Text("Allow access to the address book?", "Дозволити доступ до адресної книги?", "Разрешить доступ к адресной книге?"); } }
        /// <summary>
        /// Запись была добавлена в историю поездок
        /// </summary>
        public static string RecordWasAddedToTheHistoryOfTravel { get { return Lang.Text("The record was added to the history of travel", "Запис була додана в історію поїздок", "Запись была добавлена в историю поездок"); } }
    }

    /// <summary>
    /// Тексты форм ожидания
    /// </summary>
    public static class WaitMask
    {
        /// <summary>
        /// Ожидание завершения операций
        /// </summary>
        public static string Title { get { return Lang.Text("Wait operations", "Очікування завершення операцій", "Ожидание завершения операций"); } }

        /// <summary>
        /// Обмен данными
        /// </summary>
        public static string Exchange { get { return Lang.Text("Exchange data", "Обмін даними", "Обмен данными"); } }

        /// <summary>
        /// Передача данных
        /// </summary>
        public static string Send { get { return Lang.Text("Send data", "Передача даних", "Передача данных"); } }

        /// <summary>
        /// Прием данных
        /// </summary>
        public static string Recive { get { return Lang.Text("Recive data", "Прийом даних", "Прием данных"); } }

        /// <summary>
        /// Подождите
        /// </summary>
        public static string Wait { get { return Lang.Text("Wait", "Зачекайте", "Подождите"); } }
    }
}
