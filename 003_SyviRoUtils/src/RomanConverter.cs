using System;
using System.Text;

// ReSharper disable once CheckNamespace
namespace SyviRo.Utils
{
    /// <summary>
    /// Roman numerals from 1 to 3999 in the subtractive form (4 is IV, 1994 is MCMXCIV). Reading
    /// accepts lower case and the additive forms (IIII).
    /// </summary>
    public sealed class RomanConverter : ConverterBase
    {
        private static readonly int[] values = { 1000, 900, 500, 400, 100, 90, 50, 40, 10, 9, 5, 4, 1 };
        private static readonly string[] numerals = { "M", "CM", "D", "CD", "C", "XC", "L", "XL", "X", "IX", "V", "IV", "I" };

        public override string ToString(int value)
        {
            if (value < 1 || value > 3999) throw new ArgumentOutOfRangeException(nameof(value), value, "Roman numerals cover 1 to 3999.");
            var result = new StringBuilder();
            for (int i = 0; i < values.Length; i++)
            {
                while (value >= values[i])
                {
                    result.Append(numerals[i]);
                    value -= values[i];
                }
            }
            return result.ToString();
        }

        public override int ToInt(string number)
        {
            int total = 0;
            int previous = 0;
            var s = number.ToUpperInvariant();
            for (int i = s.Length - 1; i >= 0; i--)
            {
                int v = s[i] switch
                {
                    'I' => 1,
                    'V' => 5,
                    'X' => 10,
                    'L' => 50,
                    'C' => 100,
                    'D' => 500,
                    'M' => 1000,
                    _ => throw new ArgumentOutOfRangeException("number", number),
                };
                // A smaller digit before a larger one is subtracted (IV, XC).
                if (v < previous) total -= v;
                else
                {
                    total += v;
                    previous = v;
                }
            }
            return total;
        }
    }
}
