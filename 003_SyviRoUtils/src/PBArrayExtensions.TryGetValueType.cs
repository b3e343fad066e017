namespace SyviRo.Utils
{
    public static partial class PBArrayExtensions
    {
        /// <summary>
        /// Will return 'true' and set <paramref name="ret"/> to the 'cast' value stored in the given 'key' only if can be possible to parse it to TRetVal type.
        /// </summary>
        public static bool TryGetValueType<TKey, TVal, TRetVal>(this Dictionary<TKey, TVal> dict, TKey key, out TRetVal ret)
            where TVal : class
            where TRetVal: class
        {
            // Returns true only when the key exists and its value is a TRetVal, so a null value
            // gives false. On failure ret is set to null.
            if (dict.TryGetValue(key, out var v) && v is TRetVal r)
            {
                ret = r;
                return true;
            }
            ret = default!;
            return false;
        }
    }
}
