/*
 * Exposes one shared Cfg instance and the platform services through static members. init runs
 * first: it sets the platform, seeds defaults, starts the logger and local store, then loads the
 * configuration file or creates it from defaults, and onPreInit sets the clock offset and hands
 * the success callback to Crypto.Init. isHasServer joins network state with the stored HasServer
 * flag and reports changes to OnHasServer on the main thread.
 */
using System;
using System.Globalization;
using Core.DataIO;
using SQLite;

namespace Core
{
    /// <summary>
    /// Статический класс для доступа к конфигурации почти всего приложения
    /// </summary>
    public static class Config
    {
        private static readonly Cfg C = new Cfg();
        public static Events.Obj OnHasServer;
        public static IPlatformInfo PlatformInfo;
        private static Events.EmptyDelegate onInit;

        /// <summary>
        /// Отладочный режим
        /// </summary>
        public static bool isDebugMode => false;

        /// <summary>
        /// Нужно ли синхронизировать локальное хранилище с сервером
        /// </summary>
        public static bool isSyncStore => (bool)Values["SyncLocalStore"];

        /// <summary>
        /// Есть ли подключение к серверу
        /// </summary>
        public static bool isHasServer
        {
            get
            {
                // The flag is cleared in place while the network is down, so it stays false until
                // isHasServer is set again, for example by the network handler registered in init.
                if (!PlatformInfo.NetworkEnabled && ((bool)Values["HasServer"])){
                    Values["HasServer"] = false;
                }
                return PlatformInfo.NetworkEnabled && (bool)Values["HasServer"];
            }
            set
            {
                Values["HasServer"] = value;
                if (OnHasServer != null)
                {
                    PlatformInfo.InvokeOnMainThread(() => OnHasServer(value), false);
                }
            }
        }

        /// <summary>
        /// Нет соединия
        /// </summary>
        public static bool isOffline => true;

        /// <summary>
        /// Параметры нашетки
        /// </summary>
        public static Cfg Values => C;

        public static void init(Events.EmptyDelegate success)
        {
            init(PlatformInfo, LocalStore.db, success);
        }

        // Инициализация конфигурации,логгера,хранилища
        public static void init(IPlatformInfo pl, SQLiteConnection con, Events.EmptyDelegate success)
        {
            onInit = success;
            PlatformInfo = pl;
            // Defaults must exist before ConfigurationFile is read below and before LoadSettings
            // parses stored text by each default's type.
            C.DefaultSettings();
            Logger.init();
            Logger.Start();
            Logger.Write(LogLevel.INFO, "Старт приложения");

            //инициализируем локальное хранилище
            LocalStore.init(con);

            //читаем настройки

            string fname = PlatformInfo.PathCombine(PlatformInfo.AppFolder, (string)Values["ConfigurationFile"]);
            // ConfigurationFile is not storable, so the file cannot rename itself; a first run
            // writes the defaults out instead of loading.
            if (!PlatformInfo.FileExists(fname))
            {
                //записываем конфигурацию с настройками по умолчанию
                C.SaveSettings(fname);
            }
            else
            {
                C.LoadSettings(fname);
            }
            onPreInit();

            //подписки на обработку событий о переключении сети
            pl.OnNetworkStatusChanged += reachable =>
                isHasServer = reachable;
        }

        private static void onPreInit()
        {
            // DateTimeSync has no default and exists only when read from the file, as a
            // yyyyMMddHHmmss string.
            if (Values["DateTimeSync"] != null)
            {
                //время рассинхронизации с сервером
                DateTime dt = DateTime.ParseExact((string)Values["DateTimeSync"], "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
                // A server time 30 seconds ahead of the local clock gives 300,000,000 ticks.
                SyncDate.syncStamp = (dt - DateTime.Now).Ticks;
            }
            Crypto.Init(onInit, true, true);
        }

        public static void Save()
        {
            string fname = PlatformInfo.PathCombine(PlatformInfo.AppFolder, (string)Values["ConfigurationFile"]);
            C.SaveSettings(fname);
        }
    }
}
