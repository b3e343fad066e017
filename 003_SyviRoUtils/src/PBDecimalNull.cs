/*
 * Stores a decimal, a null flag and a precision p between 0 and 28. Each constructor rounds the
 * value to p places, and so does the v setter used by AssignFrom. Arithmetic operators and most
 * static methods check the null flags first, then build the result through a constructor, which
 * fixes its precision and rounds it, while the comparison operators lift to TaltatiaBool.
 * Conversions, IConvertible members and formatting read the stored decimal; only ToString() pads
 * the text to p places.
 */
using System;
using System.Globalization;

// ReSharper disable once CheckNamespace
namespace SyviRo.Utils
{
    /// <summary>
    /// Nullable decimal that keeps a precision p and rounds its value to p places, away from zero.
    /// Arithmetic returns the first null operand. Comparison operators return TaltatiaBool.Null when
    /// either side is null. default(PBDecimalNull) is a non-null 0 with precision 0.
    /// </summary>
    public struct PBDecimalNull : IFormattable, IComparable, IConvertible, IComparable<PBDecimalNull>,
        IEquatable<PBDecimalNull>
    {
        /// <summary>
        /// Holds 0 while the value is null, because the null constructor and SetNull both reset it.
        /// </summary>
        private decimal _v;
        private bool isn; // isNull flag 

        /// <summary>
        ///     v must always be accessible via property-syntax
        ///     otherwise, it will NOT be rounded to the proper precision
        /// </summary>
        private decimal v
        {
            get => _v;
            // Rounding uses the readonly p of the instance being assigned to, so AssignFrom rounds
            // an incoming value to the target's precision: assigning 1.236 to a field of precision
            // 2 stores 1.24.
            set => _v = Math.Round(value, p, MidpointRounding.AwayFromZero);
        }

        public PBDecimalNull(decimal value, byte precision)
        {
            isn = false;
            // Math.Round on a decimal accepts at most 28 places and throws
            // ArgumentOutOfRangeException above that, so the precision is capped here; the
            // operators that pass byte.MaxValue rely on this cap and end up with 28.
            p = Math.Min(precision, maxPrecision);
            _v = Math.Round(value, p, MidpointRounding.AwayFromZero);
        }

        public PBDecimalNull(decimal value)
        {
            isn = false;
            // Every conversion from a non-nullable built-in number uses this constructor, so
            // (PBDecimalNull)5 has precision 28 and ToString prints it with 28 places after the
            // point.
            p = maxPrecision;
            _v = Math.Round(value, p, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Every call in this type passes true, so this only builds nulls, with precision 28 and a
        /// stored 0.
        /// </summary>
        private PBDecimalNull(bool isnull)
        {
            isn = isnull;
            p = maxPrecision;
            _v = default;
        }

        #region Static properties

        /// <summary>
        /// A new value on each read, since the type is a struct; ToString prints it as 0 and
        /// ToStringSql as null.
        /// </summary>
        public static PBDecimalNull Null => new PBDecimalNull(true);

        #endregion

        #region Properties

        public bool IsNull => isn;

        #endregion

        #region Methods

        /// <summary>
        /// Keeps p, so a later AssignFrom on this instance still rounds to the same precision.
        /// </summary>
        public void SetNull()
        {
            isn = true;
            _v = default;
        }

        #endregion

        #region priority

        /// <summary>
        /// Readonly, so only constructors set it; the stored value never has more than p decimal
        /// places.
        /// </summary>
        private readonly byte p;
        private const byte maxPrecision = 28;

        #endregion

        #region Operator Methods

        public static PBDecimalNull operator -(PBDecimalNull d)
        {
            if (d.isn) return d;
            // Goes through the implicit conversion from decimal, so the result has precision 28
            // rather than d.p; Negate keeps d.p instead.
            return (PBDecimalNull)(-d.v);
        }

        public static PBDecimalNull operator -(PBDecimalNull d1, PBDecimalNull d2)
        {
            if (d1.isn) return d1;
            if (d2.isn) return d2;
            // The result keeps the larger precision: 1.5 at precision 1 minus 0.25 at precision 2
            // gives 1.25 at precision 2.
            return new PBDecimalNull(d1.v - d2.v, Math.Max(d1.p, d2.p));
        }

        public static PBDecimalNull operator --(PBDecimalNull d)
        {
            if (d.isn) return d;
            // Keeps the operand's precision: 2.50 at precision 2 gives 1.50 at precision 2.
            return new PBDecimalNull(d.v - 1, d.p);
        }

        /// <summary>
        /// Either side null gives TaltatiaBool.Null, so a null is neither equal nor unequal to
        /// anything, another null included.
        /// </summary>
        public static TaltatiaBool operator !=(PBDecimalNull d1, PBDecimalNull d2)
        {
            if (d1.isn) return TaltatiaBool.Null;
            if (d2.isn) return TaltatiaBool.Null;
            return (TaltatiaBool)(d1.v != d2.v);
        }

        public static PBDecimalNull operator %(PBDecimalNull d1, PBDecimalNull d2)
        {
            if (d1.isn) return d1;
            if (d2.isn) return d2;
            // decimal % throws DivideByZeroException when d2 holds zero.
            return new PBDecimalNull(d1.v % d2.v, Math.Max(d1.p, d2.p));
        }

        public static PBDecimalNull operator *(PBDecimalNull d1, PBDecimalNull d2)
        {
            if (d1.isn) return d1;
            if (d2.isn) return d2;

            // Precisions add, as decimal places do in a product: 1.25 at precision 2 times 0.5 at
            // precision 1 gives 0.625 at precision 3. The sum is capped at byte.MaxValue to fit
            // the byte parameter, and the constructor caps it again at 28.
            var tempPrecision = d1.p + d2.p;

            var newPr = tempPrecision > byte.MaxValue ? byte.MaxValue : (byte)tempPrecision;
            return new PBDecimalNull(d1.v * d2.v, newPr);
        }

        public static PBDecimalNull operator /(PBDecimalNull d1, PBDecimalNull d2)
        {
            if (d1.isn) return d1;
            if (d2.isn) return d2;
            // The constructor cuts byte.MaxValue to 28, so 1 divided by 3 keeps 28 places whatever
            // the operands' precisions; the static Divide uses the larger of the two instead. A
            // zero divisor throws DivideByZeroException.
            return new PBDecimalNull(d1.v / d2.v, byte.MaxValue);
        }

        public static PBDecimalNull operator +(PBDecimalNull d)
        {
            if (d.isn) return d;
            // Like unary minus, this passes through the decimal conversion and so returns
            // precision 28.
            return (PBDecimalNull)d.v;
        }

        public static PBDecimalNull operator +(PBDecimalNull d1, PBDecimalNull d2)
        {
            if (d1.isn) return d1;
            if (d2.isn) return d2;
            return new PBDecimalNull(d1.v + d2.v, Math.Max(d1.p, d2.p));
        }

        public static PBDecimalNull operator ++(PBDecimalNull d)
        {
            if (d.isn) return d;
            return new PBDecimalNull(d.v + 1, d.p);
        }

        public static TaltatiaBool operator <(PBDecimalNull d1, PBDecimalNull d2)
        {
            // The ordering operators follow the same rule as == and !=, giving TaltatiaBool.Null
            // when either side is null.
            if (d1.isn) return TaltatiaBool.Null;
            if (d2.isn) return TaltatiaBool.Null;
            return (TaltatiaBool)(d1.v < d2.v);
        }

        public static TaltatiaBool operator <=(PBDecimalNull d1, PBDecimalNull d2)
        {
            if (d1.isn) return TaltatiaBool.Null;
            if (d2.isn) return TaltatiaBool.Null;
            return (TaltatiaBool)(d1.v <= d2.v);
        }

        /// <summary>
        /// Three-valued: null on either side yields TaltatiaBool.Null, not false.
        /// </summary>
        public static TaltatiaBool operator ==(PBDecimalNull d1, PBDecimalNull d2)
        {
            if (d1.isn) return TaltatiaBool.Null;
            if (d2.isn) return TaltatiaBool.Null;
            return (TaltatiaBool)(d1.v == d2.v);
        }

        public static TaltatiaBool operator >(PBDecimalNull d1, PBDecimalNull d2)
        {
            if (d1.isn) return TaltatiaBool.Null;
            if (d2.isn) return TaltatiaBool.Null;
            return (TaltatiaBool)(d1.v > d2.v);
        }

        public static TaltatiaBool operator >=(PBDecimalNull d1, PBDecimalNull d2)
        {
            if (d1.isn) return TaltatiaBool.Null;
            if (d2.isn) return TaltatiaBool.Null;
            return (TaltatiaBool)(d1.v >= d2.v);
        }

        public static explicit operator uint?(PBDecimalNull value)
        {
            // The nullable conversions to integral types map null to null; otherwise the decimal
            // cast truncates toward zero and throws OverflowException when out of range, so 2.7
            // gives 2 and 300 throws for byte?.
            return value.isn ? null : (uint?)value.v;
        }

        public static explicit operator sbyte?(PBDecimalNull value)
        {
            return value.isn ? null : (sbyte?)value.v;
        }

        public static explicit operator ulong?(PBDecimalNull value)
        {
            return value.isn ? null : (ulong?)value.v;
        }

        public static explicit operator float?(PBDecimalNull value)
        {
            return value.isn ? null : (float?)value.v;
        }

        public static explicit operator double?(PBDecimalNull value)
        {
            return value.isn ? null : (double?)value.v;
        }

        public static explicit operator short?(PBDecimalNull value)
        {
            return value.isn ? null : (short?)value.v;
        }

        public static explicit operator int?(PBDecimalNull value)
        {
            return value.isn ? null : (int?)value.v;
        }

        public static explicit operator ushort?(PBDecimalNull value)
        {
            return value.isn ? null : (ushort?)value.v;
        }

        public static explicit operator long?(PBDecimalNull value)
        {
            return value.isn ? null : (long?)value.v;
        }

        public static explicit operator char?(PBDecimalNull value)
        {
            return value.isn ? null : (char?)value.v;
        }

        public static explicit operator byte?(PBDecimalNull value)
        {
            return value.isn ? null : (byte?)value.v;
        }

        public static explicit operator PBDecimalNull(double? value)
        {
            // The double is cast to decimal first, which throws OverflowException for NaN,
            // infinity or a magnitude beyond decimal's range; the result has precision 28.
            return value.HasValue ? new PBDecimalNull((decimal)value.Value) : new PBDecimalNull(true);
        }

        public static explicit operator PBDecimalNull(float? value)
        {
            return value.HasValue ? new PBDecimalNull((decimal)value.Value) : new PBDecimalNull(true);
        }

        public static implicit operator PBDecimalNull(byte? value)
        {
            // The integral nullable conversions use precision 0, so an int? of 5 prints as 5,
            // while the non-nullable int conversion keeps 28 places.
            return value.HasValue ? new PBDecimalNull(value.Value, 0) : new PBDecimalNull(true);
        }

        public static implicit operator PBDecimalNull(char? value)
        {
            // Unlike the other integral nullable conversions, char? goes through the one-argument
            // constructor and gets precision 28.
            return value.HasValue ? new PBDecimalNull(value.Value) : new PBDecimalNull(true);
        }

        public static implicit operator PBDecimalNull(int? value)
        {
            return value.HasValue ? new PBDecimalNull(value.Value, 0) : new PBDecimalNull(true);
        }

        public static implicit operator PBDecimalNull(long? value)
        {
            return value.HasValue ? new PBDecimalNull(value.Value, 0) : new PBDecimalNull(true);
        }

        public static implicit operator PBDecimalNull(sbyte? value)
        {
            return value.HasValue ? new PBDecimalNull(value.Value, 0) : new PBDecimalNull(true);
        }

        public static implicit operator PBDecimalNull(short? value)
        {
            return value.HasValue ? new PBDecimalNull(value.Value, 0) : new PBDecimalNull(true);
        }

        public static implicit operator PBDecimalNull(uint? value)
        {
            return value.HasValue ? new PBDecimalNull(value.Value, 0) : new PBDecimalNull(true);
        }

        public static implicit operator PBDecimalNull(ulong? value)
        {
            return value.HasValue ? new PBDecimalNull(value.Value, 0) : new PBDecimalNull(true);
        }

        public static implicit operator PBDecimalNull(ushort? value)
        {
            return value.HasValue ? new PBDecimalNull(value.Value, 0) : new PBDecimalNull(true);
        }

        public static explicit operator uint(PBDecimalNull value)
        {
            // The fraction is truncated toward zero, and values outside the target range throw
            // OverflowException, as with the other integral casts below.
            return (uint)value.v;
        }

        public static explicit operator sbyte(PBDecimalNull value)
        {
            return (sbyte)value.v;
        }

        public static explicit operator ulong(PBDecimalNull value)
        {
            return (ulong)value.v;
        }

        public static explicit operator float(PBDecimalNull value)
        {
            return (float)value.v;
        }

        public static explicit operator double(PBDecimalNull value)
        {
            return (double)value.v;
        }

        public static explicit operator short(PBDecimalNull value)
        {
            return (short)value.v;
        }

        public static explicit operator int(PBDecimalNull value)
        {
            return (int)value.v;
        }

        public static explicit operator ushort(PBDecimalNull value)
        {
            return (ushort)value.v;
        }

        public static explicit operator long(PBDecimalNull value)
        {
            return (long)value.v;
        }

        public static explicit operator char(PBDecimalNull value)
        {
            return (char)value.v;
        }

        public static explicit operator byte(PBDecimalNull value)
        {
            return (byte)value.v;
        }

        public static explicit operator PBDecimalNull(double value)
        {
            // Same path as the nullable double conversion: cast to decimal, then precision 28.
            return new PBDecimalNull((decimal)value);
        }

        public static explicit operator PBDecimalNull(float value)
        {
            return new PBDecimalNull((decimal)value);
        }

        public static implicit operator PBDecimalNull(byte value)
        {
            return new PBDecimalNull(value);
        }

        public static implicit operator PBDecimalNull(char value)
        {
            return new PBDecimalNull(value);
        }

        public static implicit operator PBDecimalNull(int value)
        {
            return new PBDecimalNull(value);
        }

        public static implicit operator PBDecimalNull(long value)
        {
            return new PBDecimalNull(value);
        }

        public static implicit operator PBDecimalNull(sbyte value)
        {
            return new PBDecimalNull(value);
        }

        public static implicit operator PBDecimalNull(short value)
        {
            return new PBDecimalNull(value);
        }

        public static implicit operator PBDecimalNull(uint value)
        {
            return new PBDecimalNull(value);
        }

        public static implicit operator PBDecimalNull(ulong value)
        {
            return new PBDecimalNull(value);
        }

        public static implicit operator PBDecimalNull(ushort value)
        {
            return new PBDecimalNull(value);
        }

        #endregion Operator Methods

        #region PBToDec methods

        public static PBDecimalNull Add(PBDecimalNull d1, PBDecimalNull d2)
        {
            if (d1.isn) return d1;
            if (d2.isn) return d2;
            // Same result as the binary + operator.
            return new PBDecimalNull(decimal.Add(d1.v, d2.v), Math.Max(d1.p, d2.p));
        }

        public static PBDecimalNull Ceiling(PBDecimalNull d)
        {
            if (d.isn) return d;
            // No precision is passed, so the result has precision 28 whatever d.p was; Floor keeps
            // d.p.
            return new PBDecimalNull(decimal.Ceiling(d.v));
        }

        public static int Compare(PBDecimalNull d1, PBDecimalNull d2)
        {
            // Compares the stored decimals only, so 1.5 and 1.50 of different precisions give 0.
            return decimal.Compare(d1.v, d2.v);
        }

        public int CompareTo(PBDecimalNull value)
        {
            // Same ordering as Compare, on the stored decimals.
            return v.CompareTo(value.v);
        }

        public int CompareTo(object value)
        {
            if (value is PBDecimalNull other)
                return v.CompareTo(other.v);
            // Any other argument goes to decimal.CompareTo(object), which accepts only null or a
            // boxed decimal and throws ArgumentException for anything else.
            return v.CompareTo(value);
        }

        public static PBDecimalNull Divide(PBDecimalNull d1, PBDecimalNull d2)
        {
            if (d1.isn) return d1;
            if (d2.isn) return d2;
            // Keeps the larger precision, unlike the / operator, which keeps 28: 1.00 divided by
            // 3.00, both at precision 2, gives 0.33 here.
            return new PBDecimalNull(decimal.Divide(d1.v, d2.v), Math.Max(d1.p, d2.p));
        }

        public bool Equals(PBDecimalNull value)
        {
            // Precision plays no part in equality: 1.5 at precision 1 equals 1.50 at precision 2.
            // This agrees with GetHashCode, which hashes the same stored decimal.
            return v.Equals(value.v);
        }

        public override bool Equals(object value)
        {
            if (value is PBDecimalNull other)
                return v.Equals(other.v);
            // Any other argument goes to decimal.Equals(object), which is true only for a boxed
            // decimal of equal value.
            return v.Equals(value);
        }

        /// <summary>
        /// Three-valued counterpart of Equals(PBDecimalNull); null on either side gives
        /// TaltatiaBool.Null.
        /// </summary>
        public static TaltatiaBool Equals(PBDecimalNull d1, PBDecimalNull d2)
        {
            if (d1.isn) return TaltatiaBool.Null;
            if (d2.isn) return TaltatiaBool.Null;
            // decimal.Equals compares values, not scale, so 2.0 and 2.00 give true.
            return (TaltatiaBool)decimal.Equals(d1.v, d2.v);
        }

        public static PBDecimalNull Floor(PBDecimalNull d)
        {
            if (d.isn) return d;
            // decimal.Floor rounds toward negative infinity: -1.25 at precision 2 gives -2 at
            // precision 2.
            return new PBDecimalNull(decimal.Floor(d.v), d.p);
        }

        public static PBDecimalNull FromOACurrency(long cy)
        {
            // Gets precision 28, so all four implied decimal places of the OLE Automation currency
            // value survive.
            return new PBDecimalNull(decimal.FromOACurrency(cy));
        }

        public static int[] GetBits(PBDecimalNull d)
        {
            // Returns the four-int layout of the stored decimal; neither p nor the null flag
            // appears in it.
            return decimal.GetBits(d.v);
        }

        public override int GetHashCode()
        {
            return v.GetHashCode();
        }

        public TypeCode GetTypeCode()
        {
            // Always TypeCode.Decimal, the code of the stored decimal.
            return v.GetTypeCode();
        }

        public static PBDecimalNull Multiply(PBDecimalNull d1, PBDecimalNull d2)
        {
            if (d1.isn) return d1;
            if (d2.isn) return d2;
            // No precision is passed, so the product keeps 28 places, unlike the * operator, which
            // adds the precisions.
            return new PBDecimalNull(decimal.Multiply(d1.v, d2.v));
        }

        public static PBDecimalNull Negate(PBDecimalNull d)
        {
            if (d.isn) return d;
            return new PBDecimalNull(decimal.Negate(d.v), d.p);
        }

        public static PBDecimalNull Parse(string s)
        {
            // Parsed values get precision 28. decimal.Parse uses the current culture and throws
            // FormatException on malformed text and ArgumentNullException on null.
            return new PBDecimalNull(decimal.Parse(s));
        }

        public static PBDecimalNull Parse(string s, IFormatProvider provider)
        {
            return new PBDecimalNull(decimal.Parse(s, provider));
        }

        public static PBDecimalNull Parse(string s, NumberStyles style)
        {
            return new PBDecimalNull(decimal.Parse(s, style));
        }

        public static PBDecimalNull Parse(string s, NumberStyles style, IFormatProvider provider)
        {
            return new PBDecimalNull(decimal.Parse(s, style, provider));
        }

        public static PBDecimalNull Remainder(PBDecimalNull d1, PBDecimalNull d2)
        {
            if (d1.isn) return d1;
            if (d2.isn) return d2;
            return new PBDecimalNull(decimal.Remainder(d1.v, d2.v), Math.Max(d1.p, d2.p));
        }

        public static PBDecimalNull Round(PBDecimalNull d, int decimals = 0)
        {
            if (d.isn) return d;
            // Rounds twice, first to decimals and then to d.p in the constructor, so the coarser
            // of the two wins: 2.345 at precision 3 rounded to 2 gives 2.35 and prints as 2.350,
            // while rounding it to 5 changes nothing.
            return new PBDecimalNull(decimal.Round(d.v, decimals, MidpointRounding.AwayFromZero), d.p);
        }

        public static PBDecimalNull Round(PBDecimalNull d, MidpointRounding mode)
        {
            if (d.isn) return d;
            // decimal.Round with only a mode rounds to a whole number: 2.5 gives 2 with ToEven and
            // 3 with AwayFromZero, and the precision stays d.p.
            return new PBDecimalNull(decimal.Round(d.v, mode), d.p);
        }

        public static PBDecimalNull Round(PBDecimalNull d, int decimals, MidpointRounding mode)
        {
            if (d.isn) return d;
            return new PBDecimalNull(decimal.Round(d.v, decimals, mode), d.p);
        }

        public static PBDecimalNull Subtract(PBDecimalNull d1, PBDecimalNull d2)
        {
            if (d1.isn) return d1;
            if (d2.isn) return d2;
            return new PBDecimalNull(decimal.Subtract(d1.v, d2.v), Math.Max(d1.p, d2.p));
        }

        public static byte ToByte(PBDecimalNull value)
        {
            return decimal.ToByte(value.v);
        }

        public static double ToDouble(PBDecimalNull d)
        {
            return decimal.ToDouble(d.v);
        }

        public static short ToInt16(PBDecimalNull value)
        {
            return decimal.ToInt16(value.v);
        }

        public static int ToInt32(PBDecimalNull d)
        {
            return decimal.ToInt32(d.v);
        }

        public static long ToInt64(PBDecimalNull d)
        {
            return decimal.ToInt64(d.v);
        }

        public static long ToOACurrency(PBDecimalNull value)
        {
            return decimal.ToOACurrency(value.v);
        }

        public static sbyte ToSByte(PBDecimalNull value)
        {
            return decimal.ToSByte(value.v);
        }

        public static float ToSingle(PBDecimalNull d)
        {
            return decimal.ToSingle(d.v);
        }

        /// <summary>
        ///     Converts the value of this instance to its equivalent string representation
        ///     with 'p' decimal places, including trailing zeroes if needed.
        /// </summary>
        /// <returns>
        ///     The string representation of the value of this instance.
        /// </returns>
        public override string ToString()
        {
            // Format "0" prints the whole number as it is: 5 at precision 0 prints "5". A
            // null holds 0 and prints "0".
            if (p == 0 || isn)
            {
                return v.ToString("0");
            }
            else
            {
                // p zeros after the point fix the number of places and keep trailing zeros, so 1.5
                // at precision 2 prints as 1.50; the point in the format is output as the current
                // culture's decimal separator.
                var preZeroes = new string('0', p);
                return v.ToString("0." + preZeroes);
            }
        }

        /// <summary>
        ///     Converts the numeric value of this instance to its equivalent string representation using the
        ///     specified culture-specific format information.
        /// </summary>
        /// <param name="provider">
        ///     An System.IFormatProvider that supplies culture-specific formatting information.
        /// </param>
        /// <returns>
        ///     The string representation of the value of this instance as specified by provider.
        /// </returns>
        public string ToString(IFormatProvider provider)
        {
            // Both branches hand the provider to decimal.ToString, whose default format follows
            // the stored decimal's own scale, so p adds no padding here: 1.5 at precision 2 prints
            // as 1.5.
            return provider.Equals(CultureInfo.InvariantCulture) ? v.ToString(CultureInfo.InvariantCulture) : v.ToString(provider);
        }

        /// <summary>
        ///     Converts the numeric value of this instance to its equivalent string representation,
        ///     using the specified format.
        /// </summary>
        /// <param name="format">A numeric format string.</param>
        /// <returns>
        ///     The string representation of the value of this instance as specified by format.
        /// </returns>
        public string ToString(string format)
        {
            // The format applies to the stored decimal under the current culture, and p plays no
            // part.
            return v.ToString(format);
        }

        /// <summary>
        ///     Converts the numeric value of this instance to its equivalent string representation using
        ///     the specified format and culture-specific format information.
        /// </summary>
        /// <param name="format">A numeric format string.</param>
        /// <param name="provider">
        ///     An System.IFormatProvider that supplies culture-specific formatting information.
        /// </param>
        /// <returns>
        ///     The string representation of the value of this instance as specified by provider.
        /// </returns>
        public string ToString(string format, IFormatProvider provider)
        {
            return v.ToString(format, provider);
        }

        /// <summary>
        ///     Converts the value of this instance to its equivalent SQL string representation.
        ///     T-SQL requires a fixed format: culture-independent.
        /// </summary>
        /// <returns>
        ///     The string representation containing the value of this instance in a specific format.
        /// </returns>
        public string ToStringSql()
        {
            // NumberFormatInfo.InvariantInfo is not a CultureInfo, so ToString(IFormatProvider)
            // takes its second branch; the result uses a point as separator, has no grouping, and
            // carries no padding from p.
            if (IsNull) return "null";
            return ToString(NumberFormatInfo.InvariantInfo);
        }

        /// <summary>
        /// This function returns a string which can be imbedded in a SQL string.
        /// It rounds to the default decimal place (10).
        /// It will remove redundant zeroes up to the decimal place.
        ///  23.00 -> 23
        /// 193.60 -> 193.6
        /// -12.30 -> -12.3
        ///  21.3  -> 21.3
        /// </summary>
        /// <param name="number">Number to be converted.</param>
        /// <returns>The normalised number as a string, or "null".</returns>
        public static string ToStringSqlNormalised(PBDecimalNull number)
        {
            if (object.ReferenceEquals(number, null)) return "null";
            if (number.IsNull) return "null";
            
            // Normalise the value with a precision of 10 for minor inexact rounding errors during decimal operations
            number = decimal.Round(number, 10, MidpointRounding.AwayFromZero);
            // The rounding above goes to decimal and back through the implicit conversion, so
            // number now has precision 28, and ToStringSql prints the decimal's own digits,
            // including the trailing zeros of its scale.
            var numstring = number.ToStringSql();
            string sql = numstring;

            // cnt counts the trailing characters to cut: the zeros at the end, plus the point
            // itself if the zero run reaches it.
            int cnt = 0, n = numstring.Length;
            bool stillZero = true, gotPoint = false;
            // The loop scans from the right and stops at the first point. gotPoint is reassigned
            // on every character, so after the loop it is true only if the loop broke at a point;
            // an integer such as 100 runs to the start with gotPoint false and keeps its zeros.
            for (int i = n - 1; i >= 0; i--)
            {
                char ch = sql[i];
                gotPoint = (ch == '.');
                // For 193.60, the 0 counts, the 6 ends the zero run and the point breaks the loop,
                // so cnt is 1. For 23.00, both zeros and the point count, so cnt is 3.
                if (stillZero && (ch == '0' || gotPoint))
                    cnt++;
                else
                    stillZero = false;
                if (gotPoint)
                {
                    break;
                }
            }
            // 193.60 becomes 193.6 and 23.00 becomes 23; a value with a point but no trailing
            // zero, such as 21.3, has cnt 0 and is returned unchanged.
            if (gotPoint && cnt > 0)
            {
                // Cutting every character would leave an empty string, so 0 is returned instead.
                if (n == cnt)
                    numstring = "0";
                else
                    numstring = numstring.Substring(0, n - cnt);
            }

            return numstring;
        }

        public static ushort ToUInt16(PBDecimalNull value)
        {
            return decimal.ToUInt16(value.v);
        }

        public static uint ToUInt32(PBDecimalNull d)
        {
            return decimal.ToUInt32(d.v);
        }

        public static ulong ToUInt64(PBDecimalNull d)
        {
            return decimal.ToUInt64(d.v);
        }

        public static PBDecimalNull Truncate(PBDecimalNull d)
        {
            if (d.isn) return d;
            return new PBDecimalNull(decimal.Truncate(d.v), d.p);
        }

        #endregion PBToDec methods

        #region assignment and conversion to and from PBDec

        public PBDecimalNull AssignFrom(PBDecimalNull v)
        {
            // The v setter rounds to this instance's precision, not the source's, and isn is then
            // copied from the source. The method changes this value in place and returns a copy,
            // so calling it on a temporary or a readonly field changes nothing the caller keeps.
            this.v = (decimal)v;
            isn = v.IsNull;
            return this;
        }

        public PBDecimalNull AssignFrom(PBDecimal v)
        {
            // Rounded to this instance's precision, as in the other overload.
            this.v = (decimal)v; // PBDec cannot be null
            isn = false;
            return this;
        }

        #endregion assignment and conversion to and from PBDec

        #region upgrading framework to PBTypesNull

        public static implicit operator PBDecimalNull(decimal v)
        {
            return new PBDecimalNull(v);
        }

        public static implicit operator PBDecimalNull(decimal? v)
        {
            // A null decimal? gives Null; any other value gets precision 28.
            return v == null ? Null : new PBDecimalNull((decimal)v);
        }

        public static implicit operator decimal(PBDecimalNull v)
        {
            // Implicit, so a PBDecimalNull can be passed wherever a decimal is expected; it yields
            // the stored value.
            return v.v;
        }

        public static explicit operator PBDecimal(PBDecimalNull v)
        {
            // Passes the stored value and this instance's precision on to PBDecimal.
            return new PBDecimal(v.v, v.p);
        }

        #endregion upgrading framework to PBTypesNull

        #region Explicity defined to use ToString with invariant culture

        TypeCode IConvertible.GetTypeCode() => ((decimal)this).GetTypeCode();
        /// <summary>
        /// These members convert to decimal first and delegate to decimal's IConvertible, so
        /// decimal's rules apply: ToBoolean is true for any non-zero value, and ToDateTime throws
        /// InvalidCastException.
        /// </summary>
        bool IConvertible.ToBoolean(IFormatProvider provider) => ((IConvertible)(decimal)this).ToBoolean(provider);
        byte IConvertible.ToByte(IFormatProvider provider) => ((IConvertible)(decimal)this).ToByte(provider);
        char IConvertible.ToChar(IFormatProvider provider) => ((IConvertible)(decimal)this).ToChar(provider);
        DateTime IConvertible.ToDateTime(IFormatProvider provider) => ((IConvertible)(decimal)this).ToDateTime(provider);
        decimal IConvertible.ToDecimal(IFormatProvider provider) => ((IConvertible)(decimal)this).ToDecimal(provider);
        double IConvertible.ToDouble(IFormatProvider provider) => ((IConvertible)(decimal)this).ToDouble(provider);
        short IConvertible.ToInt16(IFormatProvider provider) => ((IConvertible)(decimal)this).ToInt16(provider);
        int IConvertible.ToInt32(IFormatProvider provider) => ((IConvertible)(decimal)this).ToInt32(provider);
        long IConvertible.ToInt64(IFormatProvider provider) => ((IConvertible)(decimal)this).ToInt64(provider);
        sbyte IConvertible.ToSByte(IFormatProvider provider) => ((IConvertible)(decimal)this).ToSByte(provider);
        float IConvertible.ToSingle(IFormatProvider provider) => ((IConvertible)(decimal)this).ToSingle(provider);

        string IConvertible.ToString(IFormatProvider provider)
        {
            // A CultureInfo goes to ToString(IFormatProvider) above; any other provider, such as a
            // NumberFormatInfo, is handed directly to decimal.ToString.
            if (provider is CultureInfo c)
            {
                return ToString(c);
            }

            return ((decimal)this).ToString(provider);
        }

        object IConvertible.ToType(Type conversionType, IFormatProvider provider) => ((IConvertible)(decimal)this).ToType(conversionType, provider);
        ushort IConvertible.ToUInt16(IFormatProvider provider) => ((IConvertible)(decimal)this).ToUInt16(provider);
        uint IConvertible.ToUInt32(IFormatProvider provider) => ((IConvertible)(decimal)this).ToUInt32(provider);
        ulong IConvertible.ToUInt64(IFormatProvider provider) => ((IConvertible)(decimal)this).ToUInt64(provider);

        #endregion Explicity defined to use ToString with invariant culture
    }
}
