/*
 * Converts between the runtime's major version and a target-framework label, and parses such
 * labels back to a major number.
 */
using System;
using System.Globalization;

namespace SyviRo.Loader.CommunicationCore
{
    public static class RuntimeVersionHelper
    {
        public const int NetFrameworkMajor = 4;

        public const string NetFrameworkTfm = "net48";

        public static int GetRuntimeMajor() => Environment.Version.Major;

        public static string GetRuntimeLabel() => GetRuntimeLabelFromMajor(GetRuntimeMajor());

        /// <summary>
        /// Any major up to 4 maps to "net48"; 8 gives "net8.0-windows".
        /// </summary>
        public static string GetRuntimeLabelFromMajor(int major)
        {
            if (major <= NetFrameworkMajor)
            {
                return NetFrameworkTfm;
            }

            return string.Format(CultureInfo.InvariantCulture, "net{0}.0-windows", major);
        }

        /// <summary>
        /// After trimming and a case-insensitive "net" prefix, any label starting "net4" gives 4,
        /// e.g. "net472". Otherwise the leading digits are the major, so "net10.0-windows" gives
        /// 10, while "netcoreapp3.1" has none and returns false.
        /// </summary>
        public static bool TryParseRuntimeLabel(string value, out int major)
        {
            major = 0;
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            var trimmed = value.Trim();
            if (!trimmed.StartsWith("net", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var rest = trimmed.Substring(3);
            if (rest.Length > 0 && rest[0] == '4')
            {
                major = NetFrameworkMajor;
                return true;
            }

            var digits = 0;
            while (digits < rest.Length && char.IsDigit(rest[digits]))
            {
                digits++;
            }

            if (digits > 0 && int.TryParse(rest.Substring(0, digits), NumberStyles.None, CultureInfo.InvariantCulture, out major))
            {
                return true;
            }

            return false;
        }
    }
}
