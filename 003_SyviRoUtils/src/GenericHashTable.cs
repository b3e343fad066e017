/*
 * Wraps a non-generic Hashtable and exposes it through IDictionary and through generic
 * enumerations of values and of key-value pairs. The lookup and mutating members are explicit
 * IDictionary implementations that forward to the Hashtable, so callers add and read entries
 * through an IDictionary reference. Stored objects are cast back to TKey and TVal only as each
 * item is read during enumeration, so an entry of another type fails at that point. The
 * non-generic GetEnumerator yields values, not entries.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace SyviRo.Utils
{
    public sealed class GenericHashTable<TKey, TVal> : IEnumerable<KeyValuePair<TKey, TVal>>, IEnumerable<TVal>, IDictionary
    {
        #region IEnumerable

        IEnumerator IEnumerable.GetEnumerator() { return ((IEnumerable<TVal>)this).GetEnumerator(); }

        class GenericHashTableKeyEnumerator : IEnumerator<TKey>
        {
            protected GenericHashTableKeyEnumerator() { }
            /// <summary>
            /// data is set at construction; the Hashtable enumerator is created lazily on the first
            /// MoveNext.
            /// </summary>
            Hashtable data = null;
            IEnumerator enumerator = null;
            public GenericHashTableKeyEnumerator(Hashtable data) { this.data = data; }

            public TKey Current
            {
                // Before the first MoveNext, and after Dispose, Current returns default(TKey)
                // without touching an enumerator.
                get { return enumerator == null ? default(TKey) : (TKey)(((DictionaryEntry)enumerator.Current)).Key; }
            }

            public void Dispose() { this.data = null; enumerator = null; }
            Object IEnumerator.Current { get { return Current; } }

            public bool MoveNext()
            {
                if (enumerator == null)
                    enumerator = data.GetEnumerator();
                return enumerator.MoveNext();
            }
            public void Reset()
            {
                // Does nothing until enumeration has started; after that it rewinds the underlying
                // Hashtable enumerator.
                if (enumerator != null)
                    enumerator.Reset();
            }
        }


        class GenericHashTableValueEnumerator : IEnumerator<TVal>
        {
            protected GenericHashTableValueEnumerator() { }
            Hashtable data = null;
            IEnumerator enumerator = null;
            public GenericHashTableValueEnumerator(Hashtable data) { this.data = data; }

            public TVal Current
            {
                // Each entry arrives as a boxed DictionaryEntry. Casting its Value to TVal throws
                // InvalidCastException if the stored value is of another type.
                get { return enumerator == null ? default(TVal) : (TVal)(((DictionaryEntry)enumerator.Current)).Value; }
            }

            public void Dispose() { this.data = null; enumerator = null; }
            Object IEnumerator.Current { get { return Current; } }

            public bool MoveNext()
            {
                if (enumerator == null)
                    enumerator = data.GetEnumerator();
                return enumerator.MoveNext();
            }
            public void Reset()
            {
                if (enumerator != null)
                    enumerator.Reset();
            }
        }

        class GenericHashTableKeyValueEnumerator : IEnumerator<KeyValuePair<TKey, TVal>>
        {
            protected GenericHashTableKeyValueEnumerator() { }
            Hashtable data = null;
            IEnumerator enumerator = null;
            public GenericHashTableKeyValueEnumerator(Hashtable data) { this.data = data; }

            public KeyValuePair<TKey, TVal> Current
            {
                get
                {
                    // Both casts read the same DictionaryEntry, and a new pair is built on every
                    // read of Current.
                    return enumerator == null ? default(KeyValuePair<TKey, TVal>)
                        : new KeyValuePair<TKey, TVal>(
                            (TKey)(((DictionaryEntry)enumerator.Current)).Key,
                            (TVal)(((DictionaryEntry)enumerator.Current)).Value);
                }
            }

            /// <summary>
            /// Dispose clears both references, so Current falls back to default afterwards.
            /// </summary>
            public void Dispose() { this.data = null; enumerator = null; }
            Object IEnumerator.Current { get { return Current; } }

            public bool MoveNext()
            {
                if (enumerator == null)
                    enumerator = data.GetEnumerator();
                return enumerator.MoveNext();
            }
            public void Reset()
            {
                if (enumerator != null)
                    enumerator.Reset();
            }
        }
        #endregion

        #region ICollection

        /// <summary>
        /// These forward to the Hashtable, so Count and CopyTo see the same entries as the
        /// enumerators.
        /// </summary>
        void ICollection.CopyTo(System.Array array, int index) { data.CopyTo(array, index); }
        int ICollection.Count { get { return data.Count; } }
        bool ICollection.IsSynchronized { get { return data.IsSynchronized; } }
        object ICollection.SyncRoot { get { return data.SyncRoot; } }

        #endregion

        #region IDictionary

        /// <summary>
        /// The one store that every interface member uses and each enumerator receives. Changing it
        /// through IDictionary during an enumeration makes that enumeration's next MoveNext throw
        /// InvalidOperationException.
        /// </summary>
        private readonly Hashtable data = new Hashtable();

        /// <summary>
        /// Add throws ArgumentException for an existing key, while the indexer setter below
        /// overwrites it.
        /// </summary>
        void IDictionary.Add(Object key, Object value) { data.Add(key, value); }
        void IDictionary.Clear() { data.Clear(); }
        bool IDictionary.Contains(object key) { return data.Contains(key); }
        IDictionaryEnumerator IDictionary.GetEnumerator() { return data.GetEnumerator(); }
        bool IDictionary.IsFixedSize { get { return data.IsFixedSize; } }
        bool IDictionary.IsReadOnly { get { return data.IsReadOnly; } }
        ICollection IDictionary.Keys { get { return data.Keys; } }
        void IDictionary.Remove(object key) { data.Remove(key); }
        ICollection IDictionary.Values { get { return data.Values; } }
        /// <summary>
        /// Reading a missing key through the Hashtable indexer yields null instead of throwing.
        /// </summary>
        Object IDictionary.this[Object key] { get { return data[key]; } set { data[key] = value; } }

        /// <summary>
        /// Each call returns a new enumerator over the same Hashtable, so separate loops do not
        /// share a position.
        /// </summary>
        IEnumerator<TVal> IEnumerable<TVal>.GetEnumerator() { return new GenericHashTableValueEnumerator(this.data); }
        IEnumerator<KeyValuePair<TKey, TVal>> IEnumerable<KeyValuePair<TKey, TVal>>.GetEnumerator() { return new GenericHashTableKeyValueEnumerator(this.data); }

        #endregion

        public GenericHashTable() { }
    }
}
