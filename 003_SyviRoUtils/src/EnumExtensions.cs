/*
 * Reflection helpers for enum types that read EnumDefaultAttribute, EnumDescriptionAttribute and
 * EnumStringValueAttribute from enum fields. They list names, values and attribute texts, convert
 * to and from int, and step to the next or previous member. The list helpers rely on GetEnumNames
 * and GetEnumValues returning members in the same sorted-by-value order, so index i in one array
 * matches index i in the other; GetEnumDefault and GetEnumValueByStringValue pair entries by that
 * index. Single-value lookups find the field through the value's ToString, so undefined or
 * combined values find no field and give the empty or false result.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace SyviRo.Utils;

/// <summary>
/// Extension methods for enums. Specifically for enums, with marks of descriptions, default values etc.
/// </summary>
public static class EnumExtensions
{
    #region Try methods

    /// <summary>
    /// These pass straight through to Enum.TryParse. Only the struct constraint is checked at
    /// compile time, so a non-enum TEnum is rejected by Enum.TryParse at run time.
    /// </summary>
    public static bool TryParse<TEnum>(string value, out TEnum result) where TEnum : struct => Enum.TryParse(value, out result);

    public static bool TryParse<TEnum>(string value, bool ignoreCase, out TEnum result) where TEnum : struct => Enum.TryParse(value, ignoreCase, out result);

    #endregion

    #region Description methods

    public static bool IsEnumDefault<TEnum>(this TEnum val) where TEnum : struct
    {
        Type enumType = typeof(TEnum);
        // For an undefined value such as (E)99, ToString gives "99", GetMember finds nothing and
        // the result is false.
        var memInfo = enumType.GetMember(val.ToString());
        if (memInfo == null || memInfo.Length == 0)
            return false;
        var attribArray = memInfo[0].GetCustomAttributes(true);
        if (attribArray == null || attribArray.Length == 0)
            return false;
        for (int j = 0; j < attribArray.Length; j++)
        {
            if (attribArray[j] is EnumDefaultAttribute)
                return true;
        }
        return false;
    }

    public static string GetEnumDescription<TEnum>(this TEnum val) where TEnum : struct
    {
        Type enumType = typeof(TEnum);
        var memInfo = enumType.GetMember(val.ToString());
        if (memInfo == null || memInfo.Length == 0)
            return String.Empty;
        var attribArray = memInfo[0].GetCustomAttributes(true);
        if (attribArray == null || attribArray.Length == 0)
            return String.Empty;
        // Only the first EnumDescriptionAttribute found is used. A field without one gives
        // String.Empty, as does a value with no matching field.
        for (int j = 0; j < attribArray.Length; j++)
        {
            var attrib = attribArray[j] as EnumDescriptionAttribute;
            if (attrib != null)
                return attrib.Description;
        }
        return String.Empty;
    }

    public static string GetEnumStringValue<TEnum>(this TEnum val) where TEnum : struct => GetObjectEnumStringValue(val);

    [EditorBrowsable(EditorBrowsableState.Never)] //hide from Intellisense
    public static string GetObjectEnumStringValue<TEnum>(this TEnum val)
    {
        // This method has no struct constraint, so it also serves callers holding an unconstrained
        // TEnum; GetEnumStringValue forwards here.
        Type enumType = typeof(TEnum);
        var memInfo = enumType.GetMember(val.ToString());
        if (memInfo == null || memInfo.Length == 0)
            return String.Empty;
        var attribArray = memInfo[0].GetCustomAttributes(true);
        if (attribArray == null || attribArray.Length == 0)
            return String.Empty;
        for (int j = 0; j < attribArray.Length; j++)
        {
            var attrib = attribArray[j] as EnumStringValueAttribute;
            if (attrib != null)
                return attrib.StringValue;
        }
        return String.Empty;
    }

    public static object[] GetEnumValues<TEnum>() where TEnum : struct
    {
        Type enumType = typeof(TEnum);
        Array arr = enumType.GetEnumValues();
        int arrLength = arr.Length;
        object[] ret = new object[arrLength];
        for (int i = 0; i < arrLength; i++)
        {
            ret[i] = arr.GetValue(i);
        }
        return ret;
    }

    public static int[] GetEnumIntValues<TEnum>()
    {
        Type enumType = typeof(TEnum);
        Array arr = enumType.GetEnumValues();
        int arrLength = arr.Length;
        int[] ret = new int[arrLength];
        for (int i = 0; i < arrLength; i++)
        {
            // Unboxing the enum value directly to int requires int as the underlying type; other
            // underlying types throw InvalidCastException here.
            ret[i] = (int)arr.GetValue(i);
        }
        return ret;
    }

    public static string[] GetEnumNames<TEnum>() where TEnum : struct
    {
        Type enumType = typeof(TEnum);
        return enumType.GetEnumNames();
    }

    public static string[] GetEnumDescriptions<TEnum>() where TEnum : struct
    {
        Type enumType = typeof(TEnum);
        string[] names = enumType.GetEnumNames();
        int namesLength = names.Length;
        string[] ret = new string[namesLength];
        for (int i = 0; i < namesLength; i++)
        {
            // Every slot starts as String.Empty, so members without a description still keep their
            // position aligned with GetEnumNames.
            ret[i] = String.Empty;
            var memInfo = enumType.GetMember(names[i]);
            if (memInfo == null || memInfo.Length == 0)
                continue;
            var attribArray = memInfo[0].GetCustomAttributes(true);
            if (attribArray == null || attribArray.Length == 0)
                continue;
            for (int j = 0; j < attribArray.Length; j++)
            {
                var attrib = attribArray[j] as EnumDescriptionAttribute;
                if (attrib != null)
                {
                    ret[i] = attrib.Description;
                    break;
                }
            }
        }
        return ret;
    }

    public static string[] GetEnumStringValues<TEnum>()
    {
        Type enumType = typeof(TEnum);
        string[] names = enumType.GetEnumNames();
        int namesLength = names.Length;
        string[] ret = new string[namesLength];
        for (int i = 0; i < namesLength; i++)
        {
            ret[i] = String.Empty;
            var memInfo = enumType.GetMember(names[i]);
            if (memInfo == null || memInfo.Length == 0)
                continue;
            var attribArray = memInfo[0].GetCustomAttributes(true);
            if (attribArray == null || attribArray.Length == 0)
                continue;
            for (int j = 0; j < attribArray.Length; j++)
            {
                var attrib = attribArray[j] as EnumStringValueAttribute;
                if (attrib != null)
                {
                    ret[i] = attrib.StringValue;
                    break;
                }
            }
        }
        return ret;
    }

    public static TEnum GetEnumDefault<TEnum>()
    {
        Type enumType = typeof(TEnum);
        Array arr = enumType.GetEnumValues();
        string[] names = enumType.GetEnumNames();

        int namesLength = names.Length;
        // This is returned when no member carries EnumDefaultAttribute: the value 0, even when no
        // member is 0.
        var ret = default(TEnum);
        for (int i = 0; i < namesLength; i++)
        {
            var memInfo = enumType.GetMember(names[i]);
            if (memInfo == null || memInfo.Length == 0)
                continue;
            var attribArray = memInfo[0].GetCustomAttributes(true);
            if (attribArray == null || attribArray.Length == 0)
                continue;
            for (int j = 0; j < attribArray.Length; j++)
            {
                if (attribArray[j] is EnumDefaultAttribute)
                    return (TEnum)arr.GetValue(i);
            }
        }
        return ret;
    }

    public static TEnum GetEnumValueByStringValue<TEnum>(string stringValue)
    {
        string[] arrStringValues = GetEnumStringValues<TEnum>();
        if (arrStringValues != null)
        {
            for (int i = 0; i < arrStringValues.Length; i++)
            {
                string s = arrStringValues[i];
                // The first index whose string value satisfies EqualsIgnoreCase wins. The int at
                // the same index is cast back through object, which needs int as the underlying
                // type.
                if (s.EqualsIgnoreCase(stringValue))
                {
                    int[] arrIntValues = GetEnumIntValues<TEnum>();
                    if (arrIntValues != null && i < arrIntValues.Length)
                        return (TEnum)(object)arrIntValues[i];
                }
            }
        }
        // No match, or a null list, falls back to the attribute-marked default.
        return GetEnumDefault<TEnum>();
    }

    public static string GetEnumDescriptionsString<TEnum>() where TEnum : struct => GetEnumDescriptions<TEnum>().ToString("|", "");

    public static string GetEnumStringValuesString<TEnum>() where TEnum : struct => GetEnumStringValues<TEnum>().ToString("|", "");

    public static string GetEnumDefaultStringValue<TEnum>() where TEnum : struct => GetEnumStringValue(GetEnumDefault<TEnum>());

    public static string ToDescriptionString(this Enum val)
    {
        // This reads System.ComponentModel.DescriptionAttribute, not EnumDescriptionAttribute.
        // GetField returns null for undefined or combined values, and the null-conditional then
        // leads to the plain ToString.
        var attribute = (System.ComponentModel.DescriptionAttribute)val.GetType().GetField(val.ToString())?.GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), false).SingleOrDefault();
        return attribute == null ? val.ToString() : attribute.Description;
    }

    public static List<KeyValuePair<string, string>> GetEnumValueDescriptionPairs(Type enumType)
    {
        // The key is the member name. The value is "Name(Description)" when a description differs
        // from the name, otherwise the name alone; for example, Red with Description "Rot" gives
        // ("Red", "Red(Rot)").
        return Enum.GetValues(enumType).Cast<Enum>().Select(e => new KeyValuePair<string, string>(e.ToString(), e.ToDescriptionString() == e.ToString() ? e.ToString() : e.ToString() + "(" + e.ToDescriptionString() + ")")).ToList();
    }

    #endregion

    #region Navigation

    /// <summary>
    /// Get a next entry of a generic enum
    /// </summary>
    /// <typeparam name="TEnum">Enum type</typeparam>
    /// <param name="src">Source value.</param>
    /// <param name="cycle">True for a loop through values.</param>
    public static TEnum Next<TEnum>(this TEnum src, bool cycle = false) where TEnum : struct, IConvertible
    {
        // Works on indexes in sorted value order. Without cycle the last member returns itself;
        // with cycle it wraps to index 0. A value not defined in the enum gets j = max(Length,
        // value + 1): for {A=0,B=1,C=2} and (E)7 that is 8, so without cycle the result is (E)8
        // and with cycle it is Arr[9 % 3], which is A. The single | evaluates both sides.
        if (!typeof(TEnum).IsEnum) throw new ArgumentException(String.Format("Argument {0} is not an Enum", typeof(TEnum).FullName));
        TEnum[] Arr = (TEnum[])Enum.GetValues(src.GetType());
        int j = Array.IndexOf<TEnum>(Arr, src);
        if (j < 0)
            j = Math.Max(Arr.Length, src.ToIntFromEnum() + 1);
        if (j < Arr.Length - 1 | cycle)
            return Arr[(j + 1) % Arr.Length];
        if (j < Arr.Length)
            return src;
        return j.ToEnumFromInt<TEnum>();
    }

    /// <summary>
    /// Get a previous entry of a generic enum
    /// </summary>
    /// <typeparam name="TEnum">Enum type</typeparam>
    /// <param name="src">Source value.</param>
    /// <param name="cycle">True for a loop through values.</param>
    public static TEnum Previous<TEnum>(this TEnum src, bool cycle = false) where TEnum : struct, IConvertible
    {
        if (!typeof(TEnum).IsEnum) throw new ArgumentException(String.Format("Argument {0} is not an Enum", typeof(TEnum).FullName));
        TEnum[] Arr = (TEnum[])Enum.GetValues(src.GetType());
        int j = Array.IndexOf<TEnum>(Arr, src);
        // An undefined value gets j = min(-1, value - 1), and without cycle that number itself is
        // returned, so (E)-5 gives (E)-6. A defined first member returns itself unless cycle wraps
        // it to the last.
        if (j < 0) j = Math.Min(-1, src.ToIntFromEnum() - 1);
        if (j > 0 | cycle)
            return Arr[(j - 1 + Arr.Length) % Arr.Length];
        if (j >= 0)
            return src;
        return j.ToEnumFromInt<TEnum>();
    }

    #endregion

    #region Expandable

    /// <summary>
    /// Creates a new <see cref="ExtendableEnum{TEnum,TExtKey}" /> based on the specified `extData` and `TEnum` data.
    /// </summary>
    /// <typeparam name="TEnum">The type of the data located in the enum.</typeparam>
    /// <typeparam name="TExtKey">The type of the extension key (data).</typeparam>
    public static ExtendableEnum<TEnum, TExtKey> ToExtendableEnum<TEnum, TExtKey>(this TEnum data, TExtKey extData) where TEnum : struct => new(data, extData);

    #endregion

    #region Integer

    public static IEnumerable<TEnum> GetValuesEnumerable<TEnum>() where TEnum : struct, IConvertible => Enum.GetValues(typeof(TEnum)).Cast<TEnum>();

    /// <summary>
    /// Unboxing the boxed int to TEnum succeeds only when TEnum's underlying type is int.
    /// </summary>
    public static TEnum ToEnumFromInt<TEnum>(this int e) where TEnum : struct, IConvertible => (TEnum)(object)e;
        
    public static int ToIntFromEnum<TEnum>(this TEnum e) where TEnum : struct, IConvertible => ((IConvertible)e).ToIntInvariant();
        
    /// <summary>
    /// First and Last follow GetValues order, which is sorted by unsigned magnitude, so negative
    /// members come last rather than first. An enum without members throws
    /// IndexOutOfRangeException.
    /// </summary>
    public static TEnum First<TEnum>() where TEnum : struct, IConvertible => ((TEnum[])Enum.GetValues(typeof(TEnum)))[0];

    public static TEnum Last<TEnum>() where TEnum : struct, IConvertible
    {
        TEnum[] Arr = (TEnum[])Enum.GetValues(typeof(TEnum));
        return Arr[^1];
    }

    #endregion

    #region ToString

    /// <summary>
    /// Writes the numeric value, so a member Blue = 3 gives "3". An underlying value outside the
    /// int range makes Convert.ToInt32 throw OverflowException.
    /// </summary>
    public static string ToStringSql(this Enum val) => Convert.ToInt32(val).ToString();
    #endregion

}
