/*
 * Bounds numeric input and rounds values to multiples. IncrementDecrementNumber parses and clamps
 * through ValidateNumber before stepping by one. The double SnapInput overloads scale by a power
 * of ten so the int-based SnapInput can snap to decimal multiples.
 */
namespace SyviRo.Utils;


public static class MathUtils
{
    public enum SnapInputDirection
    {
        Up,
        Down,
        Near
    }
    /// <summary>
    /// Decrement stops at minValue and increment at maxVal, so with minValue 5 a value of 5 stays 5.
    /// Text that cannot be parsed starts from 0.
    /// </summary>
    public static int IncrementDecrementNumber(string num, int minValue, int maxVal, bool increment)
    {
        int currentVal = ValidateNumber(num, minValue, maxVal);
        if (increment) currentVal = Math.Min(currentVal + 1, maxVal);
        else currentVal = Math.Max(currentVal - 1, minValue);

        return currentVal;
    }

    public static int ValidateNumber(string newNum, int minValue, int maxValue)
    {
        // Unparsable text returns 0 without going through the clamp, so 0 comes back even when it
        // lies below minValue.
        if (!Int32.TryParse(newNum, out int randNum)) return 0;

        return ValidateNumber(randNum, minValue, maxValue);
    }

    public static int ValidateNumber(int newNum, int minValue, int maxValue)
    {
        // Max is applied before Min, so when minValue exceeds maxValue, maxValue wins: (3, 5, 4)
        // gives 4.
        newNum = Math.Max(newNum, minValue);
        newNum = Math.Min(newNum, maxValue);
        return newNum;
    }

    /// <summary>
    /// Uses double so results beyond int range still fit. Any num of 1 or less, negatives included,
    /// gives 1.
    /// </summary>
    public static double Factorial(int num)
    {
        double result = 1;
        for (int i = num; i > 1; i--)
        {
            result *= i;
        }
        return result;
    }

    public static int SnapInput(double input, int multiple, SnapInputDirection direction)
    {
        try
        {
            switch (direction)
            {
                case SnapInputDirection.Up:
                    {
                        // For 7.2 with multiple 5, inp is 8 and z is 5, so 10 is returned. Integer
                        // division truncates toward zero, so for negative input z may already
                        // reach inp: -7 gives z = -5, returned directly.
                        var inp = (int)Math.Ceiling(input);
                        int d = inp / multiple;
                        int z = d * multiple;
                        if (z >= inp) return z;

                        return z + multiple;
                    }
                // Truncates toward zero, so -7 with multiple 5 gives -5.
                case SnapInputDirection.Down: return ((int)(input / multiple)) * multiple;
                case SnapInputDirection.Near: return Convert.ToInt32(Math.Floor((input + ((double)multiple / 2d)) / multiple)) * multiple;
                default: return ((int)(input + ((double)multiple / 2d)) / multiple) * multiple;
            }
        }
        catch (ThreadAbortException) { throw; }
        catch
        {
            // A failure, such as dividing by a zero multiple in Up, gives int.MaxValue.
            return int.MaxValue;
        }
    }

    public static int SnapInput(double input, int multiple) => Convert.ToInt32(Math.Floor((input + ((double)multiple / 2d)) / multiple)) * multiple;

    public static double SnapInput(double input, double multiple, int precision)
    {
        double p = Math.Pow(10, precision);
        // With precision 1, multiple 0.5 and input 1.26, the value 12.6 snaps to the nearest 5,
        // giving 15, and 15 / 10 gives 1.5.
        return SnapInput(p * input, (int)(p * multiple)) / p;
    }

    public static double SnapInput(double input, double multiple, int precision, SnapInputDirection direction)
    {
        double p = Math.Pow(10, precision);
        var r = SnapInput(p * input, (int)(p * multiple), direction) / p;
        return r;
    }

}
