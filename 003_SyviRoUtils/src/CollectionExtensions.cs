/*
 * Extension helpers on read-only collections: a linear search for the first position of a value,
 * and two dictionary equality checks. The equality checks treat two null dictionaries as equal and
 * one null as unequal; otherwise they compare counts, then look up each key of the first
 * dictionary in the second.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SyviRo.Utils
{
    public static class CollectionExtensions
    {
        public static int IndexOf<T>(this IReadOnlyList<T> list, T value)
        {
            var comparer = EqualityComparer<T>.Default;

            // The scan starts at index 0, so the first of several equal elements wins. An empty
            // list skips the loop and returns -1.
            for (int index = 0; index < list.Count; index++)
            {
                // Use the equality comparer to check for a match
                if (comparer.Equals(list[index], value))
                {
                    return index; // Return the index if a match is found
                }
            }

            return -1; // Return -1 if the value is not found
        }

        public static bool DictionaryIntStringEquals(this IReadOnlyDictionary<int, string> dict, IReadOnlyDictionary<int, string> otherDict)
        {
            if (dict == null && otherDict == null) return true;
            else if (dict == null || otherDict == null) return false;
            else if (dict.Count != otherDict.Count) return false;

            // The counts are equal and keys are unique, so finding every key of dict in otherDict
            // means the key sets match, and checking one direction is enough.
            foreach (var pair in dict)
            {
                if (!otherDict.TryGetValue(pair.Key, out var value)) return false;
                // Ordinal comparison goes by character code, so {1:"a"} against {1:"A"} returns
                // false.
                if (!String.Equals(pair.Value, value, StringComparison.Ordinal)) return false;
            }

            return true;
        }

        public static bool DictionaryEquals<TKey, TVal>(this IReadOnlyDictionary<TKey, TVal> dict, IReadOnlyDictionary<TKey, TVal> otherDict)
        {
            if (dict == null && otherDict == null) return true;
            else if (dict == null || otherDict == null) return false;
            else if (dict.Count != otherDict.Count) return false;

            foreach (var pair in dict)
            {
                if (!otherDict.TryGetValue(pair.Key, out var value)) return false;
                // Object.Equals counts two null values as equal, and otherwise calls the stored
                // value's own Equals.
                if (!Object.Equals(pair.Value, value)) return false;
            }

            return true;
        }
    }
}
