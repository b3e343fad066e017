/*
 * Small extension helpers that pick strings, numbers or values from a boolean and test whether a
 * value is in a sequence. They also render booleans for SQL or JSON and convert convertible values
 * to bool using the invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SyviRo.Utils {
    public static class BoolExtensions {
        /// <summary>
        /// A false condition yields "" instead of null, so results can be concatenated directly;
        /// the int overloads likewise fall back to 0.
        /// </summary>
        public static string If(this bool when, string whenTrue) {
            return when ? whenTrue : "";
        }
        public static string IfNot(this bool when, string whenFalse) {
            return when ? "" : whenFalse;
        }
        public static int If(this bool when, int whenTrue) {
            return when ? whenTrue : 0;
        }
        public static int IfNot(this bool when, int whenFalse) {
            return when ? 0 : whenFalse;
        }
        public static T If<T>(
            this bool when,
            T whenTrue,
            T whenFalse) {
            return when ? whenTrue : whenFalse;
        }
        /// <summary>
        /// Calls Equals on each element with the value, so elements must be non-null. An empty
        /// sequence gives false here and true for NotIn.
        /// </summary>
        public static bool In<T>(this T what, IEnumerable<T> where) {
            return where.Any(t => t.Equals(what));
        }
        public static bool NotIn<T>(this T what, IEnumerable<T> where) {
            return where.All(t => !t.Equals(what));
        }
        public static bool In<T>(this T what, params T[] where) {
            return where.Any(t => t.Equals(what));
        }
        public static bool NotIn<T>(this T what, params T[] where) {
            return where.All(t => !t.Equals(what));
        }
        /// <summary>
        /// Null maps to "2", a third state beside "1" and "0".
        /// </summary>
        public static string ToStringSql(this bool? b) {
            if (!b.HasValue)
                return "2";
            return b.Value ? "1" : "0";
        }
        public static string ToStringSql(this bool b) {
            return b ? "1" : "0";
        }
        /// <summary>
        /// Null becomes the JSON literal null, written without quotes like true and false.
        /// </summary>
        public static string ToStringJson(this bool? b) {
            return b.HasValue ? (b.Value ? "true" : "false") : "null";
        }
        public static string ToStringJson(this bool b) {
            return b ? "true" : "false";
        }
        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        [System.Runtime.TargetedPatchingOptOut(
            "Performance critical to inline this type of method across NGen image boundaries")]
        public static bool ToBoolInvariant(this IConvertible convertible) {
            // Null gives false. Strings go to StringExtensions.TryParseBool with false as the
            // second argument. Other types use ToBoolean with the invariant culture, so a non-zero
            // number gives true and a type with no boolean conversion throws InvalidCastException.
            if (convertible == null)
                return false;
            var str = convertible as string;
            if (str != null)
                return StringExtensions.TryParseBool(str, false);
            return convertible.ToBoolean(System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
