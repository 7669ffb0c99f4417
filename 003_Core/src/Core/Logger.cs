using System;
using System.IO;

namespace Core
{
    /// <summary>
    /// Уровни журнала; запись идёт, если уровень не выше настройки "LogLevel"
    /// </summary>
    public enum LogLevel
    {
        ERROR,
        WARNING,
        INFO,
        TRACE
    }

    /// <summary>
    /// Журнал приложения: файл на каждый день в папке настройки "LogDir" внутри папки приложения
    /// </summary>
    public static class Logger
    {
        private static readonly object locker = new object();
        private static string logDir;
        private static string logFile;

        public static void init()
        {
            logDir = Config.PlatformInfo.PathCombine(Config.PlatformInfo.AppFolder, (string)Config.Values["LogDir"]);
            if (!Config.PlatformInfo.DirectoryExists(logDir))
                Config.PlatformInfo.CreateDirectory(logDir);
        }

        public static void Start()
        {
            logFile = Config.PlatformInfo.PathCombine(logDir, DateTime.Now.ToString("yyyyMMdd") + ".log");
        }

        /// <summary>
        /// До init/Start записи не ведутся
        /// </summary>
        public static void Write(LogLevel level, string msg, params object[] args)
        {
            if (logFile == null || level > (Config.Values["LogLevel"] as LogLevel? ?? LogLevel.ERROR)) return;
            if (args != null && args.Length > 0) msg = string.Format(msg, args);
            lock (locker)
            {
                File.AppendAllText(logFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + level + " " + msg + Environment.NewLine);
            }
        }

        public static void LogException(string where, Exception ex)
        {
            Write(LogLevel.ERROR, where + ": " + ex);
        }
    }
}
