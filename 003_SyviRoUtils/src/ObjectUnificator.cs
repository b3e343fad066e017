/*
 * Swaps strings and certain boxed values for shared instances, so that equal values can point to
 * one object instead of many. Strings go through a StringObjectUnificator built once in the
 * constructor. Boxed decimals, ints and DateTimes that match listed values are replaced by
 * ready-made boxes. Instance creates one shared unificator lazily on first access.
 */
namespace SyviRo.Utils;

public class ObjectUnificator {
    [TaltatiaStaticConstantOK]
    private static readonly Lazy<ObjectUnificator> instance = new(() => new ObjectUnificator());
    public static ObjectUnificator Instance {
        get {
            return instance.Value;
        }
    }
    private StringObjectUnificator stringObjectUnificator = null;
    public ObjectUnificator() {
        stringObjectUnificator = new StringObjectUnificator(
            queueBufferCapacity: 0x4000,
            histogramSlotsCapacity: 0x10000,
            queueThreshold: 1000,
            minStringLength: 1,
            maxStringLength: 200
        );
    }
    public void UnifyStr(ref string str) {
        // A null reference is left as it is.
        if (str == null) return;
        str = stringObjectUnificator.Unify(str);
    }
    public void Unify(ref object o) {
        if (o == null) return;
        if (o is string str) {
            o = stringObjectUnificator.Unify(str);
        } else if (o is decimal dec) {
            // A listed value is swapped for a cached box holding the same value, so equality is
            // kept. Any other value keeps its own box.
            o = dec switch {
                -1 => DecimalExtensions.MinusOne,
                0 => DecimalExtensions.Zero,
                1 => DecimalExtensions.One,
                2 => DecimalExtensions.Two,
                _ => o,
            };
        } else if (o is int n) {
            o = n switch {
                -1 => IntExtensions.MinusOne,
                0 => IntExtensions.Zero,
                1 => IntExtensions.One,
                >= 2 and <= 100 => IntExtensions.Int2to100[n - 2],
                >= 990 and <= 1000 => IntExtensions.Int990to1000[n - 990],
                2000 => IntExtensions.Int2000,
                3000 => IntExtensions.Int3000,
                4000 => IntExtensions.Int4000,
                _ => o
            };
        } else if (o is DateTime d) {
            if (d == DateTimeExtensions.EmptyDate) o = DateTimeExtensions.EmptyDateObject;
            else if (d == DateTimeExtensions.NullDate) o = DateTimeExtensions.NullDateObject;
            else if (d == DateTimeExtensions.MaxDate) o = DateTimeExtensions.MaxDateObject;
        }
    }
}
