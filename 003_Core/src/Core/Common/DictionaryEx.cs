using System.Collections.Generic;

namespace Core.Common
{
    public static class DictionaryEx
    {
        /// <summary>
        /// Значение как строка; нет ключа или null - null
        /// </summary>
        public static string GetString(this Dictionary<string, object> d, string key)
        {
            return d.TryGetValue(key, out object v) ? v?.ToString() : null;
        }
    }
}
