using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml;
using System.Xml.Schema;
using SoltaVo.Standard;

namespace MELTETIX.SimpleTestGUI
{
    /// <summary>
    /// Extension forms of the text and XML checks the pages call on strings and XML nodes; the
    /// conversions hand on to SoltaVo.Standard.MyUtility.
    /// </summary>
    public static class MyUtilityExtensions
    {
        /// <summary>Non-empty text of hex digit pairs only, e.g. "4142".</summary>
        public static bool IsHexString(this string text)
        {
            var value = text?.Trim();
            return !string.IsNullOrEmpty(value) && value.Length % 2 == 0 && value.All(Uri.IsHexDigit);
        }

        /// <summary>Non-empty text that decodes as base64, e.g. "QUI=".</summary>
        public static bool IsBase64(this string text)
        {
            var value = text?.Trim();
            if (string.IsNullOrEmpty(value) || value.Length % 4 != 0)
                return false;
            return Convert.TryFromBase64String(value, new byte[value.Length], out _);
        }

        /// <summary>True when the text is an XML schema (xs:schema root) that compiles.</summary>
        public static bool IsXsd(this string text, out XmlSchema schema)
        {
            schema = null;
            try
            {
                using var reader = new StringReader(text ?? "");
                var candidate = XmlSchema.Read(reader, null);
                var set = new XmlSchemaSet();
                set.Add(candidate);
                set.Compile();
                schema = candidate;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Absolute http or https address.</summary>
        public static bool IsValidUrl(this string text)
            => Utilities.LocalUtils.IsValidUrl(text);

        /// <summary>Text with its HTML entities decoded.</summary>
        public static string Decode(this string text) => WebUtility.HtmlDecode(text);

        public static int StringToInt(this string text) => MyUtility.StringToInt(text);

        public static DateTime StringToDateTime(this string text) => MyUtility.StringToDateTime(text);

        public static string GetStringXmlValue(this XmlNode node, string element) => MyUtility.GetStringXmlValue(node, element);

        public static string GetStringXmlValueXml(this XmlNode node, string element) => MyUtility.GetStringXmlValueXml(node, element);
    }
}
