namespace Language
{
    /// <summary>
    /// Язык интерфейса
    /// </summary>
    public static class Lang
    {
        /// <summary>
        /// Текущий язык: "UA", "RU" или "EN"
        /// </summary>
        public static string Current { get; set; } = "UA";

        /// <summary>
        /// Текст на текущем языке
        /// </summary>
        public static string Text(string en, string ua, string ru)
        {
            switch (Current)
            {
                case "EN": return en;
                case "RU": return ru;
                default: return ua;
            }
        }
    }
}
