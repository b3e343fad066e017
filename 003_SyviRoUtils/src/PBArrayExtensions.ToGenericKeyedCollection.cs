/*
 * Builds a keyed collection from a sequence by adding each item in order, with getKey deriving
 * every item's key.
 */
namespace SyviRo.Utils
{
    public static partial class PBArrayExtensions
    {
        public static GenericKeyedCollection<TKey, TVal>? ToGenericKeyedCollection<TKey, TVal>(this IEnumerable<TVal>? list, Func<TVal, TKey> getKey)
            where TKey : notnull
        {
            // A null sequence yields null, not an empty collection, so callers must check the
            // result.
            if (list == null)
                return null;

            var ret = new GenericKeyedCollection<TKey, TVal>(getKey);
            // Duplicate keys make Add throw.
            foreach (var item in list!)
                ret.Add(item);

            return ret;
        }
    }
}
