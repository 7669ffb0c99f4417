/*
 * Wraps Newtonsoft.Json so every call shares one contract resolver that drops members marked with
 * JSON.Ignore in both directions. Settings builds a fresh settings object per call around that
 * resolver, optionally with converters such as a date format. Deserialize accepts raw JSON, an
 * already parsed token or an arbitrary object, which it round-trips through a token to reach the
 * target type.
 */
using System;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Core.Common
{
    /// <summary>
    /// Сериализация JSON (Newtonsoft); члены с [JSON.Ignore] не пишутся и не читаются
    /// </summary>
    public static class JSON
    {
        [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
        public class IgnoreAttribute : Attribute
        {
        }

        private class IgnoreResolver : DefaultContractResolver
        {
            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                JsonProperty p = base.CreateProperty(member, memberSerialization);
                // Ignored makes Newtonsoft skip the member both when writing and when reading, so
                // an incoming JSON field of that name is dropped.
                if (member.IsDefined(typeof(IgnoreAttribute), true)) p.Ignored = true;
                return p;
            }
        }

        /// <summary>
        /// A single resolver instance is shared so Newtonsoft can reuse the contracts it caches per
        /// type.
        /// </summary>
        private static readonly IContractResolver resolver = new IgnoreResolver();

        private static JsonSerializerSettings Settings(params JsonConverter[] converters)
        {
            return new JsonSerializerSettings { ContractResolver = resolver, Converters = converters };
        }

        public static string Serialize(object o)
        {
            return JsonConvert.SerializeObject(o, Settings());
        }

        public static string Serialize(object o, IsoDateTimeConverter conv)
        {
            return JsonConvert.SerializeObject(o, Settings(conv));
        }

        /// <summary>
        /// src - строка JSON, JToken или любой объект (переводится через JSON); null даёт null
        /// </summary>
        public static object Deserialize(object src, Type t)
        {
            if (src == null) return null;
            if (src is string s) return JsonConvert.DeserializeObject(s, t, Settings());
            JsonSerializer ser = JsonSerializer.Create(Settings());
            // A source that is neither a string nor a token is first turned into a token with the
            // same settings, so members of its type marked JSON.Ignore are lost before the
            // conversion.
            JToken token = src as JToken ?? JToken.FromObject(src, ser);
            return token.ToObject(t, ser);
        }

        public static JToken Parse(string json)
        {
            return JToken.Parse(json);
        }
    }
}
