/*
 * Wraps a decimal that keeps a fixed number of fractional digits (0 to 28) and rounds midpoints
 * away from zero. Only the constructor and the private setter v write the stored value, and both
 * round it, so every instance holds an already-rounded number. Results choose their precision in
 * different ways. Addition, subtraction, remainder and static Divide take the larger of the two
 * precisions, operator * adds them, and ++, --, Negate, Floor, Truncate and Round keep the
 * operand's. Unary minus and plus, operator /, static Multiply, Ceiling, Parse, FromOACurrency and
 * conversions from decimal, double, float and char fall back to 28. Comparison, equality and
 * hashing look at the value only, so precision never affects them.
 */
using System.Globalization;

namespace SyviRo.Utils
{
    /// <summary>
    /// Zmiennoprzecinkowa wartość liczbowa (decimal) o ograniczonej precyzji - liczba cyfr po przecinku.<br />
    /// Ma zakres wartości od ±1.0 x 10e-28 .. 7.9 x 10e28<br />
    /// Dodatkowo wartości są zaokrąglane metodą AwayFromZero - zaokrąglania od zera.<br />
    /// </summary>
    public struct PBDecimal : IFormattable, IComparable, IConvertible, IComparable<PBDecimal>, IEquatable<PBDecimal>
    {
        /// <summary>
        /// Holds the value already rounded to p fractional digits; the constructor and setter v are
        /// its only writers.
        /// </summary>
        private decimal _v;
        /// <summary>
        /// Fractional digit count, clamped to 0..28 and fixed per instance; default(PBDecimal) has
        /// p 0 and value 0.
        /// </summary>
        private readonly byte p;
        private const byte maxPrecision = 28;

        /// <summary>
        /// The setter rounds the incoming value to p places with away-from-zero midpoints, e.g.
        /// with p 2, 1.005 is stored as 1.01 and -1.005 as -1.01.
        /// </summary>
        private decimal v
        {
            set
            {
                _v = Math.Round(value, p, MidpointRounding.AwayFromZero);
            }

            get => _v;
        }

        /// <summary>
        /// Converting to double can lose digits beyond what a double can represent.
        /// </summary>
        public double Value => (double)(_v);
        public int Precision => p;

        /// <summary>
        /// The default 255 is clamped to 28, so omitting precision keeps as many digits as decimal
        /// allows. For example, (2.345m, 2) gives 2.35 with precision 2, and (2.345m) gives 2.345
        /// with precision 28.
        /// </summary>
        public PBDecimal(decimal value, byte precision = 255)
        {
            p = Math.Min(precision, maxPrecision);
            _v = Math.Round(value, p, MidpointRounding.AwayFromZero);
        }

        /* Operators. */
        public static PBDecimal operator -(PBDecimal d)
        {
            // No precision is passed, so the negated value carries precision 28 instead of d's.
            return new PBDecimal(-d._v);
        }

        public static PBDecimal operator -(PBDecimal d1, PBDecimal d2)
        {
            // Takes the larger precision, e.g. 1.25 (p 2) minus 0.1 (p 1) gives 1.15 with p 2.
            return new PBDecimal(d1.v - d2.v, Math.Max(d1.p, d2.p));
        }

        public static PBDecimal operator --(PBDecimal d)
        {
            // Keeps d's precision; subtracting 1 never adds fractional digits.
            return new PBDecimal(d.v - 1, d.p);
        }

        public static bool operator !=(PBDecimal d1, PBDecimal d2)
        {
            // Compares values only, so 1.5 with p 1 and 1.50 with p 2 are not unequal.
            return d1.v != d2.v;
        }

        public static PBDecimal operator %(PBDecimal d1, PBDecimal d2)
        {
            // A zero divisor throws DivideByZeroException from decimal's %.
            return new PBDecimal(d1.v % d2.v, Math.Max(d1.p, d2.p));
        }

        public static PBDecimal operator *(PBDecimal d1, PBDecimal d2)
        {
            // A product of numbers with p1 and p2 digits needs p1+p2 digits to be exact, e.g. 1.25
            // (p 2) times 0.5 (p 1) is 0.625 at p 3. The 255 cap keeps the byte cast in range, and
            // the constructor then clamps to 28.
            var pres = d1.p + d2.p;
            return new PBDecimal(d1.v * d2.v, (byte)(pres > 255 ? 255 : pres));
        }

        public static PBDecimal operator /(PBDecimal d1, PBDecimal d2)
        {
            // The quotient always gets precision 28, whatever the operands' precisions; a zero
            // divisor throws DivideByZeroException.
            return new PBDecimal(d1.v / d2.v);
        }

        public static PBDecimal operator +(PBDecimal d)
        {
            // Keeps the value but resets precision to 28.
            return new PBDecimal(d._v);
        }

        public static PBDecimal operator +(PBDecimal d1, PBDecimal d2)
        {
            // Takes the larger precision, as subtraction does.
            return new PBDecimal(d1.v + d2.v, Math.Max(d1.p, d2.p));
        }

        public static PBDecimal operator ++(PBDecimal d)
        {
            return new PBDecimal(d.v + 1, d.p);
        }

        public static bool operator <(PBDecimal d1, PBDecimal d2)
        {
            return d1.v < d2.v;
        }

        public static bool operator <=(PBDecimal d1, PBDecimal d2)
        {
            return d1.v <= d2.v;
        }

        public static bool operator ==(PBDecimal d1, PBDecimal d2)
        {
            // Value-only equality; it matches Equals and GetHashCode, which also ignore precision.
            return d1.v == d2.v;
        }

        public static bool operator >(PBDecimal d1, PBDecimal d2)
        {
            return d1.v > d2.v;
        }

        public static bool operator >=(PBDecimal d1, PBDecimal d2)
        {
            return d1.v >= d2.v;
        }

        /// <summary>
        /// These casts truncate toward zero and throw OverflowException when the result is out of
        /// range, e.g. -0.5 becomes 0 but -1.5 throws.
        /// </summary>
        public static explicit operator uint(PBDecimal value)
        {
            return (uint)value.v;
        }

        public static explicit operator sbyte(PBDecimal value)
        {
            return (sbyte)value.v;
        }

        public static explicit operator ulong(PBDecimal value)
        {
            return (ulong)value.v;
        }

        public static explicit operator float(PBDecimal value)
        {
            return (float)value.v;
        }

        public static explicit operator double(PBDecimal value)
        {
            return (double)value.v;
        }

        public static explicit operator short(PBDecimal value)
        {
            return (short)value.v;
        }

        public static explicit operator int(PBDecimal value)
        {
            return (int)value.v;
        }

        public static explicit operator ushort(PBDecimal value)
        {
            return (ushort)value.v;
        }

        public static explicit operator long(PBDecimal value)
        {
            return (long)value.v;
        }

        public static explicit operator char(PBDecimal value)
        {
            return (char)value.v;
        }

        public static explicit operator byte(PBDecimal value)
        {
            return (byte)value.v;
        }

        public static explicit operator PBDecimal(double value)
        {
            // new decimal(double) keeps at most 15 significant digits and throws OverflowException
            // for NaN, infinity or out-of-range values; the result has precision 28.
            return new PBDecimal(new decimal(value));
        }

        public static explicit operator PBDecimal(float value)
        {
            // new decimal(float) keeps at most 7 significant digits; the result has precision 28.
            return new PBDecimal(new decimal(value));
        }

        public static implicit operator PBDecimal(byte value)
        {
            // Integer sources get precision 0, so ToString prints them without a fractional part.
            return new PBDecimal(value, 0);
        }

        public static implicit operator PBDecimal(char value)
        {
            // Uses the character's code value with precision 28, unlike the other integer
            // conversions, so 'A' becomes 65 and ToString prints 28 fractional zeros.
            return new PBDecimal(value);
        }

        public static implicit operator PBDecimal(int value)
        {
            return new PBDecimal(value, 0);
        }

        public static implicit operator PBDecimal(long value)
        {
            return new PBDecimal(value, 0);
        }

        public static implicit operator PBDecimal(sbyte value)
        {
            return new PBDecimal(value, 0);
        }

        public static implicit operator PBDecimal(short value)
        {
            return new PBDecimal(value, 0);
        }

        public static implicit operator PBDecimal(uint value)
        {
            return new PBDecimal(value, 0);
        }

        public static implicit operator PBDecimal(ulong value)
        {
            return new PBDecimal(value, 0);
        }

        public static implicit operator PBDecimal(ushort value)
        {
            return new PBDecimal(value, 0);
        }

        /* Static methods. */
        public static PBDecimal Add(PBDecimal d1, PBDecimal d2)
        {
            return new PBDecimal(decimal.Add(d1.v, d2.v), Math.Max(d1.p, d2.p));
        }

        public static PBDecimal Ceiling(PBDecimal d)
        {
            // decimal.Ceiling gives a whole number, but the result carries precision 28, not d's.
            return new PBDecimal(decimal.Ceiling(d._v));
        }

        public static int Compare(PBDecimal d1, PBDecimal d2)
        {
            // Returns negative, zero or positive from the stored rounded values.
            return decimal.Compare(d1._v, d2._v);
        }

        /// <summary>
        /// Instance method: CompareTo<br />
        /// Compare `this` with an another value.
        /// </summary>
        /// <param name="value"></param>
        /// <returns>int, 0 = equal or not defined</returns>
        public int CompareTo(PBDecimal value)
        {
            return v.CompareTo(value.v);
        }

        /// <returns>int, 0 = equal or not defined</returns>
        public int CompareTo(object? value)
        {
            // A PBDecimal argument is compared by value, ignoring precision.
            if (value is PBDecimal other)
                return v.CompareTo(other.v);
            // Other arguments go to decimal.CompareTo(object), which returns 1 for null, compares
            // a boxed decimal, and throws ArgumentException for any other type, such as a boxed
            // int.
            return v.CompareTo(value);
        }

        public static PBDecimal Divide(PBDecimal d1, PBDecimal d2)
        {
            // Unlike operator /, this keeps the larger operand precision, so 1 divided by 3, both
            // at p 0, gives 0 here but 0.333… from operator /.
            return new PBDecimal(decimal.Divide(d1.v, d2.v), Math.Max(d1.p, d2.p));
        }

        public bool Equals(PBDecimal value)
        {
            return v.Equals(value.v);
        }

        public override bool Equals(object? value)
        {
            if (value is PBDecimal other)
                return v.Equals(other.v);
            // decimal.Equals(object) is true only for a boxed decimal of equal value; null and
            // other types give false.
            return v.Equals(value);
        }

        public static bool Equals(PBDecimal d1, PBDecimal d2)
        {
            return decimal.Equals(d1._v, d2._v);
        }

        public static PBDecimal Floor(PBDecimal d)
        {
            // The result keeps d's precision.
            return new PBDecimal(decimal.Floor(d._v), d.p);
        }

        public static PBDecimal FromOACurrency(long cy)
        {
            // The OLE currency value is scaled by 10000, e.g. 12345 becomes 1.2345; the result has
            // precision 28.
            return new PBDecimal(decimal.FromOACurrency(cy));
        }

        public static int[] GetBits(PBDecimal d)
        {
            // Returns the bits of the stored rounded value; the precision is not part of them.
            return decimal.GetBits(d._v);
        }

        public override int GetHashCode()
        {
            // Hashes the value only, so instances equal under == also hash equally, whatever their
            // precision.
            return v.GetHashCode();
        }

        public TypeCode GetTypeCode()
        {
            // Reports TypeCode.Decimal, so conversion code treats instances as decimals.
            return v.GetTypeCode();
        }

        public static PBDecimal Multiply(PBDecimal d1, PBDecimal d2)
        {
            // Unlike operator *, which adds the precisions, the product here gets precision 28.
            return new PBDecimal(decimal.Multiply(d1.v, d2.v));
        }

        public static PBDecimal Negate(PBDecimal d)
        {
            return new PBDecimal(decimal.Negate(d.v), d.p);
        }

        public static PBDecimal Parse(string s)
        {
            // Parses with the current culture; FormatException and OverflowException from
            // decimal.Parse propagate, and results have precision 28.
            return new PBDecimal(decimal.Parse(s));
        }

        public static PBDecimal Parse(string s, IFormatProvider provider)
        {
            return new PBDecimal(decimal.Parse(s, provider));
        }

        public static PBDecimal Parse(string s, NumberStyles style)
        {
            return new PBDecimal(decimal.Parse(s, style));
        }

        public static PBDecimal Parse(string s, NumberStyles style, IFormatProvider provider)
        {
            return new PBDecimal(decimal.Parse(s, style, provider));
        }

        public static PBDecimal Remainder(PBDecimal d1, PBDecimal d2)
        {
            return new PBDecimal(decimal.Remainder(d1.v, d2.v), Math.Max(d1.p, d2.p));
        }

        public static PBDecimal Round(PBDecimal d, int decimals = default)
        {
            // Rounds to the given number of places and keeps d's precision, e.g. 2.45 (p 2) with 1
            // decimal gives 2.5, and with the default 0 decimals gives 2.
            return new PBDecimal(decimal.Round(d.v, decimals, MidpointRounding.AwayFromZero), d.p);
        }

        public static PBDecimal Round(PBDecimal d, MidpointRounding mode)
        {
            // Rounds to a whole number with the given mode, e.g. ToEven turns 2.5 into 2, while
            // AwayFromZero gives 3.
            return new PBDecimal(decimal.Round(d.v, mode), d.p);
        }

        public static PBDecimal Round(PBDecimal d, int decimals, MidpointRounding mode)
        {
            return new PBDecimal(decimal.Round(d.v, decimals, mode), d.p);
        }

        public static PBDecimal Subtract(PBDecimal d1, PBDecimal d2)
        {
            return new PBDecimal(decimal.Subtract(d1.v, d2.v), Math.Max(d1.p, d2.p));
        }

        public static byte ToByte(PBDecimal value)
        {
            // These methods truncate toward zero and throw OverflowException when the value is out
            // of the target range.
            return decimal.ToByte(value.v);
        }

        public static double ToDouble(PBDecimal d)
        {
            return decimal.ToDouble(d.v);
        }

        public static short ToInt16(PBDecimal value)
        {
            return decimal.ToInt16(value.v);
        }

        public static int ToInt32(PBDecimal d)
        {
            return decimal.ToInt32(d.v);
        }

        public static long ToInt64(PBDecimal d)
        {
            return decimal.ToInt64(d.v);
        }

        public static long ToOACurrency(PBDecimal value)
        {
            return decimal.ToOACurrency(value.v);
        }

        public static sbyte ToSByte(PBDecimal value)
        {
            return decimal.ToSByte(value.v);
        }

        public static float ToSingle(PBDecimal d)
        {
            return decimal.ToSingle(d.v);
        }

        /// <returns>the number as-is, for the `SqlCommand` (ADO.NET)</returns>
        public override string ToString()
        {
            // With precision 0, the "0" format prints the whole number as it is, so 5 prints as "5".
            // Otherwise the value prints with exactly p fractional digits in the current culture,
            // and 1.5 with p 3 prints as "1.500".
            if (p == 0)
                return v.ToString("0");   // the number as-is => SqlCommand(...)
            // p is at most 28, so the pattern holds at most 28 zeros.
            var xf = new string('0', p);
            return v.ToString("0." + xf);
        }

        /// <summary>ToString(IFormatProvider) output; the invariant culture gives the plain decimal form</summary>
        /// <param name="provider">for `ToStringInvariant()` or for the `JsonSerializer` .ctor</param>
        public string ToString(IFormatProvider provider)
        {
            // Equals is called on provider, so a null provider throws. Both branches print
            // decimal's general format without padding to p; the invariant culture gives '.' as
            // the separator.
            if (provider.Equals(CultureInfo.InvariantCulture))  // to product compatible format of decimal like 12.34 for SQL parser
                return v.ToString(CultureInfo.InvariantCulture);
            return v.ToString(provider);
        }

        public string ToString(string? format)
        {
            // The format string alone decides the digits, with the current culture; p plays no
            // part.
            return v.ToString(format);
        }

        public string ToString(string? format, IFormatProvider? provider)
        {
            return v.ToString(format, provider);
        }

        public string ToStringSql() => ToStringSqlNormalised(this);
        /// <summary>
        /// The int and long overloads delegate to a ToStringSql extension on those types.
        /// </summary>
        public static string ToStringSqlNormalised(int number) => number.ToStringSql();
        public static string ToStringSqlNormalised(long number) => number.ToStringSql();

        /// <summary>
        /// Rudimentary implantation of `ToStringSqlNormalised`
        /// </summary>
        public static string ToStringSqlNormalised(PBDecimal number)
        {
            // Rounds to 10 fractional places with away-from-zero midpoints first, so 0.12345678901
            // becomes 0.1234567890 and prints as "0.123456789".
            number = new PBDecimal(decimal.Round(number, 10, MidpointRounding.AwayFromZero));
            var s0 = number.v.ToStringInvariant();
            var s = s0;
            int trim = 0;
            var count = s0.Length;
            bool start = true;
            bool hasComma = false;
            // Scans from the end, counting trailing zeros and then the '.' itself, and stops at
            // the first '.'.
            for (int i = count - 1; i >= 0; i--)
            {
                var c = s[i];
                // hasComma is reassigned for each character, so a text without '.' ends the loop
                // with it false and trailing zeros of whole numbers such as "1200" stay.
                hasComma = c == '.';
                if (start && (c == '0' | hasComma))
                    ++trim;
                else
                    start = false;
                if (hasComma) break;
            }
            // "12.3400" counts 2 zeros and gives "12.34", while "5.000" counts three zeros plus
            // the dot and gives "5".
            if (hasComma && trim > 0)
            {
                // When every character was counted for trimming, the text becomes "0".
                if (count == trim)
                    s0 = "0";
                else
                    s0 = s0.Substring(0, count - trim);
            }
            return s0;
        }

        public static ushort ToUInt16(PBDecimal value)
        {
            return decimal.ToUInt16(value.v);
        }

        public static uint ToUInt32(PBDecimal d)
        {
            return decimal.ToUInt32(d.v);
        }

        public static ulong ToUInt64(PBDecimal d)
        {
            return decimal.ToUInt64(d.v);
        }

        public static PBDecimal Truncate(PBDecimal d)
        {
            // decimal.Truncate drops the fraction; the result keeps d's precision.
            return new PBDecimal(decimal.Truncate(d._v), d.p);
        }

        /* Others. */
        public PBDecimal AssignFrom(PBDecimal v)
        {
            // The argument becomes a decimal through the implicit conversion, and the setter
            // rounds it to this instance's p. For example, a p 2 target given 1.235 stores 1.24.
            // The variable the method is called on changes, and a copy is returned.
            this.v = v;
            return this;
        }

        public static implicit operator PBDecimal(decimal v)
        {
            // Decimals convert with precision 28, so their digits are kept as given.
            return new PBDecimal(v);
        }

        public static implicit operator decimal(PBDecimal v)
        {
            // Returns the stored, already-rounded value.
            return v._v;
        }

        public static implicit operator PBDecimalNull(PBDecimal v)
        {
            // Passes the rounded value together with the precision.
            return new PBDecimalNull(v.v, v.p);
        }

        TypeCode IConvertible.GetTypeCode()
        {
            return ((decimal)this).GetTypeCode();
        }

        bool IConvertible.ToBoolean(IFormatProvider provider)
        {
            // Each IConvertible member converts to decimal first and delegates to decimal's own
            // IConvertible implementation; ToBoolean, for example, is true for any non-zero value.
            return ((IConvertible)(decimal)this).ToBoolean(provider);
        }

        byte IConvertible.ToByte(IFormatProvider provider)
        {
            return ((IConvertible)(decimal)this).ToByte(provider);
        }

        char IConvertible.ToChar(IFormatProvider provider)
        {
            return ((IConvertible)(decimal)this).ToChar(provider);
        }

        DateTime IConvertible.ToDateTime(IFormatProvider provider)
        {
            return ((IConvertible)(decimal)this).ToDateTime(provider);
        }

        decimal IConvertible.ToDecimal(IFormatProvider provider)
        {
            return ((IConvertible)(decimal)this).ToDecimal(provider);
        }

        double IConvertible.ToDouble(IFormatProvider provider)
        {
            return ((IConvertible)(decimal)this).ToDouble(provider);
        }

        short IConvertible.ToInt16(IFormatProvider provider)
        {
            return ((IConvertible)(decimal)this).ToInt16(provider);
        }

        int IConvertible.ToInt32(IFormatProvider provider)
        {
            return ((IConvertible)(decimal)this).ToInt32(provider);
        }

        long IConvertible.ToInt64(IFormatProvider provider)
        {
            return ((IConvertible)(decimal)this).ToInt64(provider);
        }

        sbyte IConvertible.ToSByte(IFormatProvider provider)
        {
            return ((IConvertible)(decimal)this).ToSByte(provider);
        }

        float IConvertible.ToSingle(IFormatProvider provider)
        {
            return ((IConvertible)(decimal)this).ToSingle(provider);
        }

        string IConvertible.ToString(IFormatProvider provider)
        {
            // A CultureInfo goes through ToString(IFormatProvider); any other provider, null
            // included, goes straight to decimal's ToString.
            if (provider is CultureInfo info) { return ToString(info); }
            return ((decimal)this).ToString(provider);
        }

        object IConvertible.ToType(Type conversionType, IFormatProvider provider)
        {
            return ((IConvertible)(decimal)this).ToType(conversionType, provider);
        }

        ushort IConvertible.ToUInt16(IFormatProvider provider)
        {
            return ((IConvertible)(decimal)this).ToUInt16(provider);
        }

        uint IConvertible.ToUInt32(IFormatProvider provider)
        {
            return ((IConvertible)(decimal)this).ToUInt32(provider);
        }

        ulong IConvertible.ToUInt64(IFormatProvider provider)
        {
            return ((IConvertible)(decimal)this).ToUInt64(provider);
        }
    }


    /// <summary>
    /// Double gives the same result as the explicit double cast.
    /// </summary>
    public static class PBDecimalExtensions
    {
        /// <summary>
        /// Converts the value to double
        /// </summary>
        public static double Double(this PBDecimal val) => (double)val;
    }


}
