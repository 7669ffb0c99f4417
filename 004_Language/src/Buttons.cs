namespace Language
{
    /// <summary>
    /// Тексты кнопок
    /// </summary>
    public static class Buttons
    {
        /// <summary>
        /// Готово
        /// </summary>
        public static string Done { get { return Lang.Text("Done", "Готово", "Готово"); } }

        /// <summary>
        /// Добавить
        /// </summary>
        public static string Add { get { return Lang.Text("Add", "Додати", "Добавить"); } }

        /// <summary>
        /// Фискализировать
        /// </summary>
        public static string Fiscal { get { return Lang.Text("Fiscalize", "Фіскалізувати", "Фискализировать"); } }
    }
}
