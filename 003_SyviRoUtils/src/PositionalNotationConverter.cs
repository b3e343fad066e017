/*
 * Converts between an int and its digit string in a radix of at most 16, using the digits 0-9 and
 * A-F. The constructor computes the radix's base-2 logarithm once, and both directions use it as a
 * bit shift in place of division and multiplication.
 */
using System;
using System.Text;

// ReSharper disable once CheckNamespace
namespace SyviRo.Utils
{
    public sealed class PositionalNotationConverter : ConverterBase
    {
        private readonly byte radix;
        private readonly byte bits;
        private readonly string digits;

        public PositionalNotationConverter(byte radix)
        {
            this.radix = radix;
            bits = (byte)Math.Round(Math.Log(radix, 2));
            digits = "0123456789ABCDEF".Substring(0, radix);
        }

        public override string ToString(int value)
        {
            var result = new StringBuilder(128 >> bits);
            var unsignedValue = (uint)value;
            do
            {
                result.Insert(0, digits[(int)(unsignedValue % radix)]);
                // With radix 16, bits is 4: 255 yields F and shifts to 15, which yields F again,
                // giving FF. Negative ints are read as uint, so -1 gives FFFFFFFF.
                unsignedValue >>= bits;
            } while (unsignedValue != 0);
            return result.ToString();
        }

        public override int ToInt(string number)
        {
            var value = 0;
            var s = number.ToUpperInvariant();
            foreach (var c in s)
            {
                value <<= bits;
                var digit = digits.IndexOf(c);
                if (digit == -1) throw new ArgumentOutOfRangeException("number", number);
                value += digit;
            }
            return value;
        }
    }
}
