/*
 * LINQ-style builders that turn a sequence into the nested two- or three-key maps. The file also
 * holds an enumerable wrapper over a standard dictionary, plus read-only holders for keys and
 * values. The builders walk the source once and add through Add, so a repeated key combination
 * throws. DictionaryEnumerable creates a new DictionaryEnumerator on every GetEnumerator call, and
 * each enumerator keeps its own position over the shared dictionary. DictionaryKeys types compare
 * by their key fields, so they can serve as composite keys; DictionaryValues types define no
 * equality of their own.
 */
using System;
using System.Collections.Generic;


namespace SyviRo.Utils
{
    public static class DictionaryExtensions
    {
        public static SyviRo.Utils.Dictionary<TKey1, TKey2, TElement> ToDictionary<TSource, TKey1, TKey2, TElement>(this IEnumerable<TSource> source, Func<TSource, TKey1> key1Selector, Func<TSource, TKey2> key2Selector, Func<TSource, TElement> elementSelector)
        {
            SyviRo.Utils.Dictionary<TKey1, TKey2, TElement> dict = new SyviRo.Utils.Dictionary<TKey1, TKey2, TElement>();
            foreach (TSource src in source)
            {
                // Arguments are evaluated left to right, so for each element the selectors run in
                // the order key1, key2, element. Two elements with the same key1 and key2 make Add
                // throw ArgumentException, and the partly filled map is never returned.
                dict.Add(key1Selector(src), key2Selector(src), elementSelector(src));
            }
            return dict;
        }

        public static SyviRo.Utils.Dictionary<TKey1, TKey2, TKey3, TElement> ToDictionary<TSource, TKey1, TKey2, TKey3, TElement>(this IEnumerable<TSource> source, Func<TSource, TKey1> key1Selector, Func<TSource, TKey2> key2Selector, Func<TSource, TKey3> key3Selector, Func<TSource, TElement> elementSelector)
        {
            SyviRo.Utils.Dictionary<TKey1, TKey2, TKey3, TElement> dict = new SyviRo.Utils.Dictionary<TKey1, TKey2, TKey3, TElement>();
            foreach (TSource src in source)
            {
                // With three keys, only an exact repeat of key1, key2 and key3 throws. Elements
                // sharing key1 and key2 add to the existing inner map.
                dict.Add(key1Selector(src), key2Selector(src), key3Selector(src), elementSelector(src));
            }
            return dict;
        }
    }


    public class DictionaryEnumerable<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>>
    {
        /// <summary>
        /// The two-parameter Dictionary here is the standard one; the nested types in this
        /// namespace take three or four type parameters.
        /// </summary>
        private readonly Dictionary<TKey, TValue> dictionary;

        public DictionaryEnumerable(Dictionary<TKey, TValue> dictionary)
        {
            this.dictionary = dictionary;
        }

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            return new DictionaryEnumerator<TKey, TValue>(dictionary);
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class DictionaryEnumerator<TKey, TValue> : IEnumerator<KeyValuePair<TKey, TValue>>, IDisposable
    {
        private bool disposedValue;

        private readonly Dictionary<TKey, TValue> dictionary;

        /// <summary>
        /// This is a mutable field, not readonly. The enumerator is a struct, and a readonly field
        /// would give each MoveNext a copy, so the position would never advance.
        /// </summary>
        private Dictionary<TKey, TValue>.Enumerator enumerator;

        public DictionaryEnumerator(Dictionary<TKey, TValue> dictionary)
        {
            this.dictionary = dictionary;
            this.enumerator = dictionary.GetEnumerator();
        }

        public KeyValuePair<TKey, TValue> Current => enumerator.Current;

        object System.Collections.IEnumerator.Current => Current;

        public bool MoveNext()
        {
            return enumerator.MoveNext();
        }

        public void Reset()
        {
            // Restarts by taking a fresh enumerator from the same dictionary instead of rewinding
            // the existing struct.
            enumerator = dictionary.GetEnumerator();
        }

        protected virtual void Dispose(bool disposing)
        {
            // disposedValue makes every Dispose call after the first do nothing.
            if (!disposedValue)
            {
                if (disposing)
                {
                    enumerator.Dispose();
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            // Dispose(true) runs first; finalization is then suppressed for this instance.
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// Dictionary Key Example (Using Read-Only Values)
    /// </summary>
    public class DictionaryKeys<TKey1, TKey2>
    {
        public readonly TKey1 Key1;
        public readonly TKey2 Key2;

        public DictionaryKeys(TKey1 key1, TKey2 key2)
        {
            this.Key1 = key1;
            this.Key2 = key2;
        }

        public static bool operator ==(DictionaryKeys<TKey1, TKey2> o1, DictionaryKeys<TKey1, TKey2> o2)
        {
            // The null checks run first, so Equals is only called on a non-null left operand. Two
            // nulls are equal; a null and a non-null are not.
            if (o1 is null && o2 is null) return true;
            else if (o1 is null || o2 is null) return false;
            else return o1.Equals(o2);
        }

        public static bool operator !=(DictionaryKeys<TKey1, TKey2> o1, DictionaryKeys<TKey1, TKey2> o2)
        {
            return !(o1 == o2);
        }

        public override int GetHashCode()
        {
#pragma warning disable CS8602 // Dereference of a possibly null reference.
            // The key hashes are combined by XOR, so swapped keys collide. With int keys, (1, 2)
            // and (2, 1) both hash to 3, and (5, 5) hashes to 0. Equals still tells them apart.
            return Key1.GetHashCode() ^ Key2.GetHashCode();
#pragma warning restore CS8602 // Dereference of a possibly null reference.
        }

        public override bool Equals(object? obj)
        {
            if (!(obj is DictionaryKeys<TKey1, TKey2> other)) return false;
            // Only another DictionaryKeys with the same type arguments can be equal. Each key
            // field is compared with its own Equals, which requires Key1 and Key2 to be non-null.
            return Key1!.Equals(other.Key1) && Key2!.Equals(other.Key2);
        }
    }

    /// <summary>
    /// Dictionary Key Example (Using Read-Only Values)
    /// </summary>
    public class DictionaryKeys<TKey1, TKey2, TKey3>
    {
        public readonly TKey1 Key1;
        public readonly TKey2 Key2;
        public readonly TKey3 Key3;

        public DictionaryKeys(TKey1 key1, TKey2 key2, TKey3 key3)
        {
            this.Key1 = key1;
            this.Key2 = key2;
            this.Key3 = key3;
        }

        public static bool operator ==(DictionaryKeys<TKey1, TKey2, TKey3> o1, DictionaryKeys<TKey1, TKey2, TKey3> o2)
        {
            if (o1 is null && o2 is null) return true;
            else if (o1 is null || o2 is null) return false;
            else return o1.Equals(o2);
        }

        public static bool operator !=(DictionaryKeys<TKey1, TKey2, TKey3> o1, DictionaryKeys<TKey1, TKey2, TKey3> o2)
        {
            return !(o1 == o2);
        }

        public override int GetHashCode()
        {
#pragma warning disable CS8602 // Dereference of a possibly null reference.
            // The same XOR scheme over three keys, so any reordering of equal-typed keys gives the
            // same hash.
            return Key1.GetHashCode() ^ Key2.GetHashCode() ^ Key3.GetHashCode();
#pragma warning restore CS8602 // Dereference of a possibly null reference.
        }

        public override bool Equals(object? obj)
        {
            if (!(obj is DictionaryKeys<TKey1, TKey2, TKey3> other)) return false;
            return Key1!.Equals(other.Key1) && Key2!.Equals(other.Key2) && Key3!.Equals(other.Key3);
        }
    }

    /// <summary>
    /// Dictionary Value-Pair Example (Using Read-Only Values)
    /// </summary>
    public class DictionaryValues<TValue1, TValue2>
    {
        /// <summary>
        /// These holders override neither Equals nor GetHashCode, so two instances holding the same
        /// values compare unequal by reference.
        /// </summary>
        public readonly TValue1 Value1;
        public readonly TValue2 Value2;

        public DictionaryValues(TValue1 value1, TValue2 value2)
        {
            this.Value1 = value1;
            this.Value2 = value2;
        }
    }

    /// <summary>
    /// Dictionary Value-Pair Example (Using Read-Only Values)
    /// </summary>
    public class DictionaryValues<TValue1, TValue2, TValue3>
    {
        public readonly TValue1 Value1;
        public readonly TValue2 Value2;
        public readonly TValue3 Value3;

        public DictionaryValues(TValue1 value1, TValue2 value2, TValue3 value3)
        {
            this.Value1 = value1;
            this.Value2 = value2;
            this.Value3 = value3;
        }
    }

    /// <summary>
    /// Dictionary Value-Pair Example (Using Read-Only Values)
    /// </summary>
    public class DictionaryValues<TValue1, TValue2, TValue3, TValue4>
    {
        public readonly TValue1 Value1;
        public readonly TValue2 Value2;
        public readonly TValue3 Value3;
        public readonly TValue4 Value4;

        public DictionaryValues(TValue1 value1, TValue2 value2, TValue3 value3, TValue4 value4)
        {
            this.Value1 = value1;
            this.Value2 = value2;
            this.Value3 = value3;
            this.Value4 = value4;
        }
    }
}
