using System.Collections.Generic;

namespace Core
{
    public enum AuthType
    {
        user,
        cert,
        common,
        Demo
    }

    /// <summary>
    /// Роль пользователя из ответа сервера на auth (поле "roles")
    /// </summary>
    public class RoleItem
    {
    }

    /// <summary>
    /// Текущий пользователь и его сессия
    /// </summary>
    public static class CurentUser
    {
        public static bool isSet;
        public static string userid;
        public static string pwd;
        public static string name;
        public static AuthType authType;
        public static string sessionGuid;
        public static string sessionKey;
        public static string PCsessionKey;
        public static string PCSiteURL;
        public static string DeviceUUID;
        public static string DbKey;
        public static bool ShowTips;
        public static bool ShowSetup;
        public static List<RoleItem> roles;

        /// <summary>
        /// Поле auth_by_login запроса: вход по логину, а не по сертификату
        /// </summary>
        public static bool authTypeServ => authType != AuthType.cert;
    }
}
