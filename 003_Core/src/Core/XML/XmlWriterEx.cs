using System;
using System.Globalization;
using System.Xml;

namespace Core.XML
{
    public static class XmlWriterEx
    {
        /// <summary>
        /// Элемент пишется всегда (пустой для null)
        /// </summary>
        public static void WriteElement<T>(this XmlWriter writer, string name, T value)
        {
            writer.WriteElementString(name, Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty);
        }

        /// <summary>
        /// Элемент пишется, только если значение не null и не пустое
        /// </summary>
        public static void WriteElementNN<T>(this XmlWriter writer, string name, T value)
        {
            string s = Convert.ToString(value, CultureInfo.InvariantCulture);
            if (!string.IsNullOrWhiteSpace(s)) writer.WriteElementString(name, s);
        }
    }
}
