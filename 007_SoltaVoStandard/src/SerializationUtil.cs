/*
 * Converts objects to XML text and back with XmlSerializer, keeping one serializer per type in a
 * shared cache. Both directions go through GetSerializer, and its lock lets several threads use
 * the cache. The serializer is picked by the compile-time T, not by the runtime type of obj.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace SoltaVo.Standard
{
    /// <summary>
    /// Poskytuje XML serializer (převádí libovolný .NET objekt na 
    /// string a zpět).
    /// </summary>
    public static class SerializationUtil
    {
        private static readonly Dictionary<Type, XmlSerializer> _serializersCache =
            new Dictionary<Type, XmlSerializer>();

        /// <summary>
        /// Builds a serializer the first time a type is requested and reuses it afterwards, since
        /// constructing an XmlSerializer is costly.
        /// </summary>
        private static XmlSerializer GetSerializer(Type type)
        {
            lock (_serializersCache)
            {
                if (!_serializersCache.TryGetValue(type, out XmlSerializer serializer))
                {
                    serializer = new XmlSerializer(type);
                    _serializersCache[type] = serializer;
                }
                return serializer;
            }
        }

        public static string ToXml<T>(T obj)
        {
            XmlSerializer serializer = GetSerializer(typeof(T));
            var xml = new System.Text.StringBuilder();
            using (var writer = new StringWriter(xml))
            {
                // Because the target is a StringWriter, the XML declaration names UTF-16 as its
                // encoding.
                serializer.Serialize(writer, obj);
            }
            return xml.ToString();
        }

        public static T FromXml<T>(string xml)
        {
            XmlSerializer serializer = GetSerializer(typeof(T));
            using (var reader = new StringReader(xml))
            {
                // The cast expects xml written for T; a root element that does not match makes
                // Deserialize throw InvalidOperationException.
                return (T)serializer.Deserialize(reader);
            }
        }
    }
}
