namespace Core.Logging
{
    /// <summary>
    /// Краткая запись ошибки в общий журнал Core.Logger
    /// </summary>
    public static class Logger
    {
        public static void LogError(string where, string message)
        {
            Core.Logger.Write(LogLevel.ERROR, where + ": " + message);
        }
    }
}
