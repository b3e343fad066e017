/*
 * Converts loosely typed values, usually the cells of an object[] row, into typed CLR values, SQL
 * or DataWindow literal text and PBParmType codes, and adds small comparison, enumeration and
 * string-building helpers. Each row getter GetX reads data[index] and hands it to ConvertToX,
 * which maps null and DBNull to a default or to null and otherwise converts through IConvertible's
 * invariant extensions, throwing NotImplementedException for other types. GetStringSql combines
 * these pieces: GetParmType classifies the cell, then the matching getter re-reads it before
 * formatting. The cached Type fields serve the Type overload of GetParmType. ArgsToSql turns
 * arguments into literals before string.Format substitutes them into a command.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SqlTypes;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace SyviRo.Utils
{
    public static class ObjectExtensions
    {
        /// <summary>
        /// Casts obj to T, where T is inferred from the example argument, so callers can name a
        /// type they cannot spell, such as an anonymous type; the example value itself is never
        /// read.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static T CastByExample<T>(this object obj, T example) { return (T)obj; }

        /// <summary>
        /// Wall-clock time captured once, when the type's static fields are initialized.
        /// </summary>
        [TaltatiaStaticConstantOK]
        public static readonly DateTime StartTime = DateTime.Now;

        /// <summary>
        /// Started during the same type initialization; Cpu reads its elapsed milliseconds, which
        /// are unaffected by changes to the system clock.
        /// </summary>
        [TaltatiaStaticConstantOK]
        private static readonly Stopwatch startStopwatch = Stopwatch.StartNew();

        /// <summary>
        /// Cached Type objects that GetParmType(Type) compares by reference. The nullable variants
        /// defined here match no branch there, so a type such as int? maps to TypeUnknown.
        /// </summary>
        [TaltatiaStaticConstantOK]
        public static readonly Type TypeOfString = typeof(string);
        [TaltatiaStaticConstantOK]
        public static readonly Type TypeOfInt = typeof(int);
        [TaltatiaStaticConstantOK]
        public static readonly Type TypeOfNullableInt = typeof(int?);
        [TaltatiaStaticConstantOK]
        public static readonly Type TypeOfDecimal = typeof(decimal);
        [TaltatiaStaticConstantOK]
        public static readonly Type TypeOfNullableDecimal = typeof(decimal?);
        [TaltatiaStaticConstantOK]
        public static readonly Type TypeOfDouble = typeof(double);
        [TaltatiaStaticConstantOK]
        public static readonly Type TypeOfNullableDouble = typeof(double?);
        [TaltatiaStaticConstantOK]
        public static readonly Type TypeOfDateTime = typeof(DateTime);
        [TaltatiaStaticConstantOK]
        public static readonly Type TypeOfNullableDateTime = typeof(DateTime?);
        [TaltatiaStaticConstantOK]
        public static readonly Type TypeOfBool = typeof(bool);
        [TaltatiaStaticConstantOK]
        public static readonly Type TypeOfNullableBool = typeof(bool?);
        [TaltatiaStaticConstantOK]
        public static readonly Type TypeOfTaltatiaBool = typeof(TaltatiaBool);
        [TaltatiaStaticConstantOK]
        public static readonly Type TypeOfLong = typeof(long);
        [TaltatiaStaticConstantOK]
        public static readonly Type TypeOfULong = typeof(ulong);
        [TaltatiaStaticConstantOK]
        public static readonly Type TypeOfFloat = typeof(float);
        [TaltatiaStaticConstantOK]
        public static readonly Type TypeOfPBDecimal = typeof(PBDecimal);
        [TaltatiaStaticConstantOK]
        public static readonly Type TypeOfPBDecimalNull = typeof(PBDecimalNull);

        [TaltatiaStaticConstantOK]
        public static readonly Type TypeOfShort = typeof(short);
        [TaltatiaStaticConstantOK]
        public static readonly Type TypeOfSByte = typeof(sbyte);
        [TaltatiaStaticConstantOK]
        public static readonly Type TypeOfUInt = typeof(uint);
        [TaltatiaStaticConstantOK]
        public static readonly Type TypeOfUShort = typeof(ushort);
        [TaltatiaStaticConstantOK]
        public static readonly Type TypeOfByte = typeof(byte);

        [TaltatiaStaticConstantOK]
        public static readonly Type TypeOfGuid = typeof(Guid);
        [TaltatiaStaticConstantOK]
        public static readonly Type TypeOfType = typeof(Type);

        [TaltatiaStaticConstantOK]
        public static readonly Type TypeOfByteArray = typeof(byte[]);
        [TaltatiaStaticConstantOK]
        public static readonly Type TypeOfStream = typeof(Stream);
        [TaltatiaStaticConstantOK]
        public static readonly Type TypeOfTimeSpan = typeof(TimeSpan);
        [TaltatiaStaticConstantOK]
        public static readonly Type TypeOfChar = typeof(char);
        [TaltatiaStaticConstantOK]
        public static readonly Type TypeOfObject = typeof(object);


        /// <summary>
        /// Returns res when val.Equals(eq), otherwise val; for example 0.IfEquals(0, 5) gives 5. A
        /// null reference-type val throws NullReferenceException, because Equals is called on it.
        /// </summary>
        public static T IfEquals<T>(this T val, T eq, T res)
        {
            return val.Equals(eq) ? res : val;
        }
        public static T IfNotEquals<T>(this T val, T eq, T res)
        {
            return !val.Equals(eq) ? res : val;
        }
        /// <summary>
        /// A null val is treated as comparing greater than eq, so it is kept rather than replaced;
        /// 3.IfLessThan(5, 5) gives 5.
        /// </summary>
        public static T IfLessThan<T>(this T val, T eq, T res) where T: IComparable
        {
            return ((val != null ? val.CompareTo(eq) : 1) < 0) ? res : val;
        }
        public static T IfLessOrEquals<T>(this T val, T eq, T res) where T : IComparable
        {
            return ((val != null ? val.CompareTo(eq) : 1) <= 0) ? res : val;
        }
        /// <summary>
        /// A null val is treated as comparing less than eq, so it is kept; 12.IfGraterThan(10, 10)
        /// gives 10.
        /// </summary>
        public static T IfGraterThan<T>(this T val, T eq, T res) where T : IComparable
        {
            return ((val != null ? val.CompareTo(eq) : -1) > 0) ? res : val;
        }
        public static T IfGraterOrEqual<T>(this T val, T eq, T res) where T : IComparable
        {
            return ((val != null ? val.CompareTo(eq) : -1) >= 0) ? res : val;
        }
        /// <summary>
        /// Applies the lower bound first, then the upper bound: 12.Clamp(0, 10) leaves 12, then
        /// caps it to 10. If min exceeds max, max wins: 5.Clamp(8, 3) becomes 8, then 3. A null val
        /// passes through unchanged.
        /// </summary>
        public static T Clamp<T>(this T val, T min, T max) where T : IComparable
        {
            return val.IfLessThan(min, min).IfGraterThan(max, max);
        }

        /// <summary>
        /// Null-safe Clone: returns null for a null argument instead of throwing.
        /// </summary>
        public static object PBClone(ICloneable o) { return o == null ? null : o.Clone(); }

        /// <summary>
        /// return ms since the start of the program
        /// </summary>
        public static long Cpu() { return startStopwatch.ElapsedMilliseconds; }

        /// <summary>
        /// Packs red into the low byte, green into the middle byte and blue into the high byte,
        /// each taken modulo 256; 255.Rgb(128, 0) = 0 + 32768 + 255 = 33023.
        /// </summary>
        public static int Rgb(this int red, int green, int blue) { return 256*256*(blue%256) + 256*(green%256) + (red%256); }

        /// <summary>
        /// Formats a value as an SQL literal. null becomes the bare keyword null, a DateTime is
        /// wrapped in single quotes, and numbers use invariant formatting. Any other type is
        /// converted with ToString and passed to the string ToStringSql overload with the unicode
        /// flag.
        /// </summary>
        public static string ToStringSql(object obj, bool unicode = false)
        {
            return obj == null ? "null" :
                obj is DateTime  ? "'" + ((DateTime)obj).ToSqlDateTimeString() + "'" :
                obj is int       ? ((int)obj).ToString() :
                obj is decimal   ? ((decimal)obj).ToStringSql() :
                obj is double    ? ((double)obj).ToString(NumberFormatInfo.InvariantInfo) :
                obj is PBDecimalNull ? ((PBDecimalNull)obj).ToStringSql() :
                obj is PBDecimal ? ((PBDecimal)obj).ToStringSql() :
                // string or else
                obj.ToString().ToStringSql(unicode);
        }

        /// <summary>
        /// Same type dispatch as ToStringSql, but DateTime is not quoted and the final fallback
        /// returns plain ToString(), with no string escaping.
        /// </summary>
        public static string ToStringSqlData(object obj)
        {
            return obj == null ? "null" :
                obj is DateTime  ? ((DateTime)obj).ToSqlDateTimeString() :
                obj is int       ? ((int)obj).ToString() :
                obj is decimal   ? ((decimal)obj).ToStringSql() :
                obj is double    ? ((double)obj).ToString(NumberFormatInfo.InvariantInfo) :
                obj is PBDecimalNull ? ((PBDecimalNull)obj).ToStringSql() :
                obj is PBDecimal ? ((PBDecimal)obj).ToStringSql() :
                // string or else
                obj.ToString();
        }

        /// <summary>
        /// DataWindow variant: a DateTime becomes a DateTime('...') expression, and strings go
        /// through ToStringDw(true) instead of ToStringSql.
        /// </summary>
        public static string ToStringDw(object obj)
        {
            return obj == null ? "null" :
                obj is DateTime  ? "DateTime('" + ((DateTime)obj).ToSqlDateTimeString() + "')" :
                obj is int       ? ((int)obj).ToString() :
                obj is decimal   ? ((decimal)obj).ToStringSql() :
                obj is double    ? ((double)obj).ToString(NumberFormatInfo.InvariantInfo) :
                obj is PBDecimalNull ? ((PBDecimalNull)obj).ToStringSql() :
                obj is PBDecimal ? ((PBDecimal)obj).ToStringSql() :
                // string or else
                obj.ToString().ToStringDw(true);
        }

        /// <summary>
        /// null and DBNull give an empty string. Numbers, dates and PB decimals use their SQL text
        /// forms. Any type not listed, for example long or bool, throws NotImplementedException.
        /// </summary>
        public static string GetString(this object[] data, int index)
        {
            var obj = data[index];
            return
                obj == null || obj is DBNull ? string.Empty :
                (obj as string)?.TrimEnd(' ') ?? // because of constant padding
                // or numbers or else
                (obj is int ? ((int)obj).ToStringSql() :
                obj is decimal ? ((decimal)obj).ToStringSql() :
                obj is double ? ((double)obj).ToStringSql() :
                obj is DateTime ? ((DateTime)obj).ToSqlDateTimeString() :
                obj is PBDecimalNull ? ((PBDecimalNull)obj).ToStringSql() :
                obj is PBDecimal ? ((PBDecimal)obj).ToStringSql() :
                throw new NotImplementedException()
                );
        }

        /// <summary>
        /// Cases are matched top to bottom. Wider or fractional numerics map to TypeDecimal and the
        /// smaller integer types to TypeInt. bool, Guid and Type reach the default branch here,
        /// whereas the Type overload maps them to TypeInt or TypeString.
        /// </summary>
        public static PBParmType GetParmType(object o)
        {
            switch (o)
            {
                case DateTime _:
                    return PBParmType.TypeDateTime;
                case long _:
                case ulong _:
                case decimal _:
                case double _:
                case float _:
                case PBDecimal _:
                case PBDecimalNull _:
                    return PBParmType.TypeDecimal;
                case int _:
                case short _:
                case sbyte _:
                case uint _:
                case ushort _:
                case byte _:
                    return PBParmType.TypeInt;
                case string _:
                    return PBParmType.TypeString;
                case byte[] _:
                case Stream _:
                    return PBParmType.TypeBlob;
                case DBNull _:
                case null:
                    return PBParmType.TypeUnknown;
                default:
                    // The ApplicationException is thrown and caught in the same statement, so it
                    // never reaches the caller, who only receives TypeUnknown.
                    // ThreadAbortException alone is rethrown.
                    try { throw new ApplicationException($"Unknown DataType [{o.GetType().Name}] of [{o}]"); } catch (ThreadAbortException) { throw; } catch { }
                    return PBParmType.TypeUnknown;
            }
        }


        /// <summary>
        /// Compares t by reference against the cached Type fields. Unlike the object overload, bool
        /// maps to TypeInt and Guid and Type map to TypeString, while Stream and nullable types
        /// fall through to TypeUnknown.
        /// </summary>
        public static PBParmType GetParmType(Type t)
        {
            if(t == TypeOfDateTime) return PBParmType.TypeDateTime;
            if(t == TypeOfLong || t == TypeOfULong || t == TypeOfDecimal || t == TypeOfDouble || t == TypeOfFloat
                || t == TypeOfPBDecimal || t == TypeOfPBDecimalNull) return PBParmType.TypeDecimal;
            if(t == TypeOfInt || t == TypeOfShort || t == TypeOfSByte || t == TypeOfUInt || t == TypeOfUShort
                || t == TypeOfByte || t == TypeOfBool) return PBParmType.TypeInt;
            if (t == TypeOfString || t == TypeOfGuid || t == TypeOfType) return PBParmType.TypeString;
            if (t == TypeOfByteArray) return PBParmType.TypeBlob;
            try { throw new ApplicationException($"Unknown DataType [{t}]"); } catch (ThreadAbortException) { throw; } catch { }
            return PBParmType.TypeUnknown;
        }

        /// <summary>
        /// null or DBNull returns null when canNull is true, otherwise an empty string. Otherwise
        /// the value is classified and re-read with the matching getter. For example (short)7 is
        /// TypeInt, GetLong gives 7 and the result is "7". Blob and unknown types throw.
        /// </summary>
        public static string GetStringSql(this object[] data, int index, bool canNull = true)
        {
            var obj = data[index];
            if (obj == null || obj is DBNull) return canNull ? null : string.Empty;
            switch (GetParmType(obj))
            {
                case PBParmType.TypeString:
                    return GetString(data, index);
                case PBParmType.TypeInt:
                    return GetLong(data, index).ToStringSql();
                case PBParmType.TypeDecimal:
                    return GetDecimal(data, index).ToStringSql();
                case PBParmType.TypeDateTime:
                    // Any leading and trailing apostrophes are trimmed, so the date text comes
                    // back without SQL quoting.
                    return GetDateTime(data, index).ToStringSql().TrimStart('\'').TrimEnd('\'');
                default:
                    throw new NotImplementedException($"Object {obj} has unsupported type");
            }
        }

        public static string GetStringNull(this object[] data, int index)
        {
            return ConvertToStringNull(data[index]);
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public static string ConvertToStringNull(this object o)
        {
            // int, decimal and DateTime use the parameterless ToString(), which is
            // culture-sensitive, unlike the invariant forms GetString uses. Strings lose trailing
            // spaces, and any other type throws.
            if (o == null || o is DBNull) return null;
            if (o is int || o is decimal || o is DateTime) return o.ToString();
            return (o as string)?.TrimEnd(' ') ?? throw new NotImplementedException();
        }

        public static int GetInt(this object[] data, int index)
        {
            return ConvertToInt(data[index]);
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public static int ConvertToInt(this object o)
        {
            // null and DBNull give 0. Any IConvertible goes through ToIntInvariant. A value that
            // is not IConvertible makes the ?. yield null, which triggers the throw.
            if (o == null || o is DBNull) return 0;
            return (o as IConvertible)?.ToIntInvariant() ?? throw new NotImplementedException();
        }

        public static long GetLong(this object[] data, int index)
        {
            return ConvertToLong(data[index]);
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public static long ConvertToLong(this object o)
        {
            // Same rules as ConvertToInt, but the value is widened to long through
            // ToLongInvariant.
            if (o == null || o is DBNull) return 0;
            return (o as IConvertible)?.ToLongInvariant() ?? throw new NotImplementedException();
        }

        public static bool GetBool(this object[] data, int index)
        {
            return ConvertToBool(data[index]);
        }

        /// <summary>
        /// Returns bool value treating zero as false
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static bool ConvertToBool(this object o)
        {
            // The value is converted to int first, so any nonzero number is true.
            if (o == null || o is DBNull) return false;
            return ((o as IConvertible)?.ToIntInvariant() ?? throw new NotImplementedException()) != 0;
        }

        public static bool? GetBoolNull(this object[] data, int index)
        {
            return ConvertToBoolNull(data[index]);
        }

        /// <summary>
        /// Returns bool value treating zero as false and 2 as null
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static bool? ConvertToBoolNull(this object o)
        {
            // null and DBNull give false, not null. Only an integer value of 2 gives null: 0 is
            // false, 1 is true, 2 is null, 5 is true.
            if (o == null || o is DBNull) return false;
            var res = (o as IConvertible)?.ToIntInvariant() ?? throw new NotImplementedException();
            return res == 2 ? (bool?)null : res != 0;
        }

        public static int? GetIntNull(this object[] data, int index)
        {
            return ConvertToIntNull(data[index]);
        }

        /// <summary>
        /// Returns int value if it is not null in SQL
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static int? ConvertToIntNull(this object o)
        {
            // Unlike ConvertToInt, a missing value stays null instead of becoming 0.
            if (o == null || o is DBNull) return null;
            return (o as IConvertible)?.ToIntInvariant() ?? throw new NotImplementedException();
        }

        public static long? GetLongNull(this object[] data, int index)
        {
            return ConvertToLongNull(data[index]);
        }

        /// <summary>
        /// Returns long value if it is not null in SQL
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static long? ConvertToLongNull(this object o)
        {
            if (o == null || o is DBNull) return null;
            return (o as IConvertible)?.ToLongInvariant() ?? throw new NotImplementedException();
        }

        public static decimal GetDecimal(this object[] data, int index)
        {
            return ConvertToDecimal(data[index]);
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public static decimal ConvertToDecimal(this object o)
        {
            // null and DBNull give 0. A cell that is not IConvertible but holds an Exception has
            // that exception rethrown; otherwise NotImplementedException is thrown.
            if (o == null || o is DBNull) return 0;
            return (o as IConvertible)?.ToDecimalInvariant()
                ?? throw (o as Exception ?? new NotImplementedException());
        }

        public static decimal? GetDecimalNull(this object[] data, int index)
        {
            return ConvertToDecimalNull(data[index]);
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public static decimal? ConvertToDecimalNull(this object o)
        {
            // Same as ConvertToDecimal, except that null and DBNull give null instead of 0.
            if (o == null || o is DBNull) return null;
            return (o as IConvertible)?.ToDecimalInvariant()
                ?? throw (o as Exception ?? new NotImplementedException());
        }

        public static DateTime GetDateTime(this object[] data, int index)
        {
            return ConvertToDateTime(data[index]);
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public static DateTime ConvertToDateTime(this object o)
        {
            // A missing value yields the DateTimeExtensions.EmptyDate sentinel rather than null or
            // an exception.
            if (o == null || o is DBNull) return DateTimeExtensions.EmptyDate;
            return (o as IConvertible)?.ToDateTimeInvariant() ?? throw new NotImplementedException();
        }

        public static DateTime? GetDateTimeNull(this object[] data, int index)
        {
            return ConvertToDateTimeNull(data[index]);
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public static DateTime? ConvertToDateTimeNull(this object o)
        {
            // Nullable counterpart of ConvertToDateTime: null and DBNull give null rather than
            // EmptyDate.
            if (o == null || o is DBNull) return null;
            return (o as IConvertible)?.ToDateTimeInvariant() ?? throw new NotImplementedException();
        }

        public static T GetEnum<T>(this object[] data, int index) where T: struct
        {
            // Boxes the int and unboxes it as T. This succeeds only when T is int or an enum whose
            // underlying type is int; any other struct throws InvalidCastException.
            return (T)(object)GetInt(data, index);
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public static T GetEnum<T>(this object o) where T : struct
        {
            // Object counterpart of the row overload; a null value becomes 0 before the cast to T.
            return (T)(object)ConvertToInt(o);
        }


        public static byte[] GetBlob(this object[] data, int index)
        {
            return ConvertToBlob(data[index]);
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public static byte[] ConvertToBlob(this object o)
        {
            if (o == null || o is DBNull) return null;
            // A SqlBinary or SqlBytes whose IsNull flag is set gives null.
            if (o is SqlBinary a) return a.IsNull ? null : a.Value;
            if (o is SqlBytes b) return b.IsNull ? null : b.Value;
            // A Stream is read from its current position to the end into a new array. The source
            // stream is neither rewound nor disposed.
            if (o is Stream s)
            {
                using var m = new MemoryStream();
                s.CopyTo(m);
                return m.ToArray();
            }
            // Any value that is not a byte[] throws NotImplementedException.
            return (o as byte[]) ?? throw new NotImplementedException();
        }

        public static Stream GetStream(this object[] data, int index)
        {
            return ConvertToStream(data[index]);
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public static Stream ConvertToStream(this object o)
        {
            if (o == null || o is DBNull) return null;
            if (o is SqlBinary a) return a.IsNull ? null : new MemoryStream(a.Value);
            if (o is SqlBytes b) return b.IsNull ? null : new MemoryStream(b.Value);
            // The same Stream instance is returned, so the caller shares its position and lifetime
            // with whoever put it in the row.
            if (o is Stream s) return s;
            // The array is wrapped in a MemoryStream rather than copied to a new buffer.
            if (o is byte[] b2) return new MemoryStream(b2);
            throw new NotImplementedException();
        }

        public static bool IsStream(this object[] data, int index)
        { 
            // Only checks the cell's runtime type; SqlBinary and byte[] cells give false even
            // though GetStream can open them.
            return data[index] is Stream;
        }
        
        /// <summary>
        /// With no callback this is a plain CopyTo followed by Flush. With a callback, the copy
        /// runs in chunks and reports progress, and the callback returning false aborts with
        /// OperationCanceledException.
        /// </summary>
        public static void CopyToStream(this Stream sourceStream, FileStream targetStream, OperationProgressDelegate progressCallback)
        {
            if (progressCallback != null)
            {
                var sourceLength = sourceStream.Length;
                // The chunk is 1% of the length, clamped to 1 KB–32 KB: a 10 MB source gives
                // 104857, capped to 32768; a 50 KB source gives 512, raised to 1024.
                var chunkSize = sourceLength / 100;
                if (chunkSize > 32 * 1024) chunkSize = 32 * 1024;
                else if (chunkSize < 1024) chunkSize = 1024;
                var buff = new byte[chunkSize];
                var n = 0L;
                if (!progressCallback.Invoke(null, 0, sourceLength)) throw new OperationCanceledException();
                // The loop expects sourceStream.Length bytes to be readable. If the stream ends
                // early, for example because it was not positioned at its start, Read returns 0
                // and "Read failed" is thrown. An empty source skips the loop.
                while (n < sourceLength)
                {
                    var recvd = sourceStream.Read(buff, 0, buff.Length);
                    if (recvd == 0) throw new ApplicationException("Read failed");
                    // Progress is reported halfway through the chunk before the write and again
                    // after it, at n - 1. The final position, sourceLength, is reported only after
                    // Flush.
                    if (!progressCallback.Invoke(null, n + (recvd / 2), sourceLength)) throw new OperationCanceledException();
                    targetStream.Write(buff, 0, recvd);
                    n += recvd;
                    if (!progressCallback.Invoke(null, n - 1, sourceLength)) throw new OperationCanceledException();
                }
                targetStream.Flush();
                if (!progressCallback.Invoke(null, sourceLength, sourceLength)) throw new OperationCanceledException();
            }
            else
            {
                sourceStream.CopyTo(targetStream);
                targetStream.Flush();
            }
        }

        /// <summary>
        /// Compares two objects implementing IComparable. NULL is less than anything
        /// </summary>
        public static int CompareTo(this IComparable obj1, IComparable obj2)
        {
            // IComparable has an instance CompareTo(object), so a.CompareTo(b) written on an
            // IComparable binds to that method. This null ordering applies when the method is
            // called as ObjectExtensions.CompareTo(a, b); the final branch here is that instance
            // call.
            return obj1 == null && obj2 == null ? 0 : obj1 == null ? -1 : obj2 == null ? 1 : obj1.CompareTo(obj2);
        }

        public static bool EqualsTryComparable(object obj1, object obj2)
        {
            // int and decimal are compared numerically across the two types, so 1 and 1m are equal
            // here, whereas object.Equals(1m, 1) is false because the types differ. Other pairs,
            // such as long and int, fall back to Equals.
            if(obj1 is decimal d1 && obj2 is decimal d2) return d1.CompareTo(d2) == 0;
            if(obj1 is int i1 && obj2 is int i2) return i1.CompareTo(i2) == 0;
            if(obj1 is decimal d3 && obj2 is int) return d3.CompareTo(Convert.ToDecimal(obj2)) == 0;
            if(obj1 is int && obj2 is decimal d4) return Convert.ToDecimal(obj1).CompareTo(d4) == 0;
            return Equals(obj1, obj2);
        }

        /// <summary>
        /// A null sequence is a no-op. A null action throws only when there is at least one item.
        /// </summary>
        public static void ForEach<T>(this IEnumerable<T> array, Action<T> action)
        {
            if (array == null) return;
            foreach (var item in array)
            {
                action(item);
            }
        }

        public static string ArgsToSql(this object[] args, string sqlCommand)
        {
            // Each argument becomes SQL literal text that replaces {0}, {1}… in sqlCommand, so
            // literal braces in the command must be doubled as string.Format requires. For example
            // 5 replaces {0} as 5, and null becomes null.
            var sqlArgs = args.ArgsToSql();
            return string.Format(sqlCommand, sqlArgs);
        }

        private static object[] ArgsToSql(this object[] args)
        {
            var count = args.Length;
            var sqlArgs = new object[count];
            for (var i = 0; i < count; i++)
            {
                var arg = args[i];
                // Order matters. String and bool must be tested before IConvertible, because both
                // implement it and would otherwise be turned into numbers.
                sqlArgs[i] = arg == null ? "null" :
                    arg is string str     ? str.ToStringSql() :
                    arg is decimal dec    ? dec.ToStringSql() :
                    arg is double dbl     ? ((decimal)dbl).ToStringSql() :
                    arg is float flt      ? ((decimal)flt).ToStringSql() :
                    arg is int int1       ? int1.ToStringSql() :
                    arg is DateTime dt    ? dt.ToStringSql() :
                    arg is bool b         ? (b ? "1" : "0") :
                    arg is IConvertible c ? c.ToLongInvariant().ToStringSql() :
                    throw new ArgumentException($"Argument {i} has unknown type");
            }
            return sqlArgs;
        }


        /// <summary>
        /// Lazy iterators: nothing runs until the sequence is enumerated, and the bool overload
        /// yields nothing when 'when' is false.
        /// </summary>
        public static IEnumerable<T> EmptyEnumerable<T>() { yield break; }
        public static IEnumerable<T> ToEnumerable<T>(this T item) { yield return item; }
        public static IEnumerable<T> ToEnumerable<T>(this T item, bool when) { if(when) yield return item; }

        /// <summary>
        /// Appends data followed by the separator, so the output always ends with a separator.
        /// Separators inside data are replaced by escapedSepar, which by default removes them:
        /// appending "a^b" and then "c" gives "ab^c^". null data becomes nullValue, and an empty
        /// separator falls back to "^".
        /// </summary>
        public static void AppendItem(this StringBuilder sb,
            string data, string separ = "^", string escapedSepar = "", string nullValue = "")
        {
            if (sb == null) return;
            if (data == null) data = nullValue ?? "";
            if(string.IsNullOrEmpty(separ)) separ = "^";
            data = data.Replace(separ, escapedSepar ?? "");
            sb.Append(data);
            sb.Append(separ);
        }

        /// <summary>
        /// Writes name, then nameValueSepar, then the value, then the separator. Only the value is
        /// escaped, so the name must not contain separ: ("k", "1^2") gives "k=12^". An empty name
        /// becomes "none", and empty separators revert to "=" and "^".
        /// </summary>
        public static void AppendNamedItem(this StringBuilder sb,
            string name, string val, string nameValueSepar = "=",
            string separ = "^", string escapedSepar = "", string nullValue = "")
        {
            if (sb == null) return;
            if (val == null) val = nullValue ?? "";
            if (string.IsNullOrEmpty(separ)) separ = "^";
            if(string.IsNullOrEmpty(name)) name = "none";
            if (string.IsNullOrEmpty(nameValueSepar)) nameValueSepar = "=";
            val = val.Replace(separ, escapedSepar ?? "");
            sb.Append(name);
            sb.Append(nameValueSepar);
            sb.Append(val);
            sb.Append(separ);
        }

    }
}
