/*
 * Keeps a growable list whose public indexer, positions and events are one-based, PowerBuilder
 * style, while the standard .NET list interfaces see zero-based positions. Items sit in an inner
 * list, and a separate counter holds the logical length that the indexer, the searches and the
 * string output read. Each public mutation keeps that counter in step with the inner list and
 * raises DataChanged with the one-based position and the old and new values. Writing past the end
 * grows the array and fills the gap with GetDefault values. Assign and clone methods rebuild
 * contents through Clear and Add, so subscribers see each deletion and addition.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime;
using System.Runtime.CompilerServices;
using static System.Collections.Specialized.BitVector32;
using System.ComponentModel.Design;
using System.Collections;


namespace SyviRo.Utils
{
    /// <summary>
    /// Array with 1..x bounds (PowerBuilder X .. MAX)
    /// </summary>
    public class PBArray<T> : ICloneable, IEnumerable<T>, IPBArray, IList<T>, IList, ICollection, IDeepClone<PBArray<T>>
    {
        /// <summary>
        /// Passes straight through to the inner list's capacity; it reserves room and does not
        /// change Count.
        /// </summary>
        public int Capacity { get => listData.Capacity; set => listData.Capacity = value; }

        protected TaltatiaArray<T> listData = null;
        /// <summary>
        /// Logical length; the indexer checks bounds against this rather than the inner list, so
        /// every mutation must update both.
        /// </summary>
        protected int listDataCount = default;
        /// <summary>
        /// Public delegate field; null means no listeners, and every raise uses ?. so mutations
        /// work without subscribers.
        /// </summary>
        public PBArrayDataChanged DataChanged = default;
        /// <summary>
        /// Row length for the two-index indexer; it must be positive before that indexer is used.
        /// </summary>
        public int Dimmension = default;
        /// <summary>
        /// Offset subtracted by the one-based indexer and GetValue; RemoveAt, Insert and the IList
        /// members subtract a fixed 1 instead.
        /// </summary>
        public int StartIndex = 1;
        private object syncRoot = null;

        #region CTor

        public PBArray()
        {
            listData = new TaltatiaArray<T>();
        }

        public PBArray(int capacity)
        {
            // Zero or negative capacities fall back to the default constructor, so Create with a
            // negative count yields an empty array.
            if (capacity > 0) listData = new TaltatiaArray<T>(capacity);
            else listData = new TaltatiaArray<T>();
        }
        public PBArray(T[] src) : this(src?.Length ?? 0)
        {
            if (src != null)
            {
                int len = src.Length;
                for (int i = 0; i < len; i++)
                {
                    T x = src[i];
                    listData.Add(x);
                }
                listDataCount = len;
            }
        }
        public PBArray(List<T> src) : this(src?.Count ?? 0)
        {
            if (src != null)
            {
                int len = src.Count;
                for (int i = 0; i < len; i++)
                {
                    T x = src[i];
                    listData.Add(x);
                }
                listDataCount = len;
            }
        }
        /// <summary>
        /// Reads the source through its own indexer from 1 to Count, so each read goes through the
        /// source's StartIndex offset.
        /// </summary>
        public PBArray(PBArray<T> src) : this(src?.Count ?? 0)
        {
            if (src != null)
            {
                int len = src.Count;
                for (int i = 1; i <= len; i++)
                {
                    T x = src[i];
                    listData.Add(x);
                }
                listDataCount = len;
            }
        }
        public PBArray(IEnumerable<T> src) : this()
        {
            if (src != null)
            {
                foreach (T x in src)
                {
                    listData.Add(x);
                    listDataCount++;
                }
            }
        }
        public PBArray(int count, T value) : this(count)
        {
            for (int i = 1; i <= count; i++)
            {
                listData.Add(value);
                listDataCount++;
            }
        }
        /// <summary>
        /// Sets Dimmension before filling, so a count of Dimmension*rows lays out rows for the
        /// two-index indexer.
        /// </summary>
        public PBArray(int count, T value, int dimmension) : this()
        {
            Dimmension = dimmension;
            for (int i = 1; i <= count; i++)
            {
                listData.Add(value);
                listDataCount++;
            }
        }

        #endregion CTor

        #region implicit operators

        /// <summary>
        /// Copies the items into a new List; a null PBArray throws here, unlike the array
        /// conversion, which returns null.
        /// </summary>
        public static implicit operator List<T>(PBArray<T> pbArray)
        {
            return pbArray.listData.ToList();
        }
        public static implicit operator T[](PBArray<T> pbArray)
        {
            return pbArray?.listData?.ToArray();
        }
        public static implicit operator PBArray<T>(List<T> list)
        {
            return new PBArray<T>(list);
        }
        public static implicit operator PBArray<T>(T[] array)
        {
            return new PBArray<T>(array);
        }

        #endregion implicit operators

        #region operators

        /// <summary>
        /// Concatenates into a new array without touching either operand and without raising
        /// events; the result's Dimmension stays 0.
        /// </summary>
        public static PBArray<T> operator +(PBArray<T> array1, PBArray<T> array2)
        {
            PBArray<T> result = new PBArray<T>();
            result.listData.AddRange(array1.listData);
            result.listData.AddRange(array2.listData);
            result.listDataCount = result.listData.Count;

            return result;
        }

        #endregion operators

        #region Indexers

        // New code - index 1...x
        /// <summary>
        /// Bounds: 1..x
        /// </summary>
        public T this[int index]
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                // Converts to a zero-based slot: with StartIndex 1, index 3 reads slot 2.
                index -= StartIndex;
                if (index < 0 || index >= listDataCount)
                {
                    throw new ArgumentException(string.Format("{0}={1} - index is out of range", nameof(index), index));
                }
                return listData[index];
            }
            set
            {
                // Writes may land past the end: the loop below appends filler up to the target,
                // and only a write inside the current range takes the replace path.
                index -= StartIndex;
                if (index < 0)
                {
                    throw new IndexOutOfRangeException(string.Format("Index {0} is out of range", index));
                }

                // Example: Count 2, this[5] = v gives index 4; slots 2 and 3 get GetDefault filler
                // (ItemAdded at 3 and 4), then v is added at slot 4 (ItemAdded at 5) and the
                // setter returns without raising ItemChanged.
                for (int i = listDataCount; i <= index; i++)
                { // if needed, data are filled before with null
                    T newItem;
                    if (i == index) newItem = value;
                    else
                    {
                        newItem = (T)GetDefault();
                    }

                    listData.Add(newItem);
                    listDataCount++;
                    DataChanged?.Invoke(PBArrayDataChangeType.ItemAdded, i + StartIndex, default, newItem);

                    if (i == index) return; // now added - end
                }

                // Set new Value
                var oldValue = listData[index];
                listData[index] = value;
                DataChanged?.Invoke(PBArrayDataChangeType.ItemChanged, index + StartIndex, oldValue, value);
            }
        }
        // for MultyDimmensional arrays
        public T this[int lo, int hi]
        {
            get
            {
                // Maps (lo, hi) onto the one-based flat index (hi-1)*Dimmension+lo; with
                // Dimmension 3, [2,2] reaches index 5. Only hi is checked, so lo outside
                // 1..Dimmension lands in a neighbouring row.
                if (!(Dimmension > 0)) throw new ArgumentException(string.Format("{0}={1} - is out of range", nameof(Dimmension), Dimmension));
                if (!(hi > 0)) throw new ArgumentException(string.Format("{0}={1} - index is out of range", nameof(hi), hi));
                return this[((hi - 1) * Dimmension) + lo];
            }
            set
            {
                if (!(Dimmension > 0)) throw new ArgumentException(string.Format("{0}={1} - is out of range", nameof(Dimmension), Dimmension));
                if (!(hi > 0)) throw new ArgumentException(string.Format("{0}={1} - index is out of range", nameof(hi), hi));
                // Goes through the one-based setter, so writes beyond the end grow the array the
                // same way.
                this[((hi - 1) * Dimmension) + lo] = value;
            }
        }

        #endregion Indexers

        #region public Methods

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
        public T ArrayItem(int index) // 0..x
        {
            return listData[index];
        }
        public static PBArray<T> Create(T item, int count)
        {
            var result = new PBArray<T>(count);

            for (int i = 0; i < count; i++)
            {
                result.Add(item);
            }
            return result;
        }
        public static PBArray<T> Create(T firstValue, T nextValues, int count)
        {
            // The collection initializer calls Add for firstValue before the loop runs, so even a
            // count of 0 yields one element; count 3 gives firstValue, nextValues, nextValues.
            var result = new PBArray<T>(count) { firstValue };

            for (int i = 1; i < count; i++)
            {
                result.Add(nextValues);
            }
            return result;
        }

        public void Add(T item)
        {
            listData.Add(item);
            listDataCount++;
            // Reports the inner count after the append, which is the new item's one-based
            // position.
            DataChanged?.Invoke(PBArrayDataChangeType.ItemAdded, listData.Count, default, item);
        }
        public void AddRange(T[] array)
        {
            int count = array.Length;
            for (int i = 0; i < count; i++)
            {
                Add(array[i]);
            }
        }
        public void AddRange(List<T> array)
        {
            int count = array.Count;
            for (int i = 0; i < count; i++)
            {
                Add(array[i]);
            }
        }
        public void AddRange(IEnumerable<T> array)
        {
            foreach (var item in array)
            {
                Add(item);
            }
        }
        /// <summary>
        /// from and to are one-based and inclusive; from is raised to 1 and to is capped at the
        /// length. Example: from 2, to 10 on a 4-element array adds items 2..4, and from greater
        /// than to adds nothing.
        /// </summary>
        public void AddRange(T[] array, int from, int to)
        {
            if (from < 1) from = 1;
            int count = array.Length;
            if (to > count) to = count;

            for (int i = from - 1; i < to; i++)
            {
                Add(array[i]);
            }
        }
        public void AddRange(List<T> array, int from, int to)
        {
            if (from < 1) from = 1;
            int count = array.Count;
            if (to > count) to = count;

            for (int i = from - 1; i < to; i++)
            {
                Add(array[i]);
            }
        }
        public int IndexOf(T data)
        {
            if (listData == null) throw new ApplicationException("listData is null");
            var result = listData.IndexOf(data); // clr the 'IndexOf' function is very fast and efficient
            // Adds one to the inner list's zero-based position to give a one-based result.
            return ++result; // converting (new bounds: 1..x)
        }
        public int IndexOf(string data, StringComparison stringComparison)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            var count = listDataCount;
            for (var i = 0; i < count; i++)
            {
                // Matches on each item's ToString text under the given comparison; returns the
                // one-based position of the first match or 0 when none matches.
                if (data.Equals(listData[i].ToString(), stringComparison)) return i + 1;
            }
            return 0;
        }
        public int IndexOf<TData>(Func<T, TData, bool> equalsFunc, TData data) // Result - 0..x
        {
            var count = listDataCount;
            for (var i = 0; i < count; i++)
            {
                if (equalsFunc.Invoke(listData[i], data)) return i + 1;
            }
            return 0;
        }
        public int IndexOf<TData>(Func<T, TData> getDataFunc, TData data, IEqualityComparer<TData> comparer) // Result - 0..x
        {
            var count = listDataCount;
            for (var i = 0; i < count; i++)
            {
                // Compares a value projected from each item with the comparer; returns the
                // one-based position of the first hit, or 0 when nothing matches.
                if (comparer.Equals(getDataFunc.Invoke(listData[i]), data)) return i + 1;
            }
            return 0;
        }

        /// <summary>
        /// Bounds: 1..x
        /// </summary>
        public void RemoveAt(int index)
        {
            // Converts the one-based index by subtracting 1, not StartIndex; the removed value is
            // read first so the ItemDeleted event can carry it.
            var removedData = listData[index - 1];

            listData.RemoveAt(index - 1);
            listDataCount--;
            DataChanged?.Invoke(PBArrayDataChangeType.ItemDeleted, index, removedData, default);
        }
        public void TrimExcess()
        {
            listData.TrimExcess();
        }

        public override string ToString()
        {
            return ToString(",", true);
        }
        /// <summary>
        /// A separator follows each item by default, so [a,b] gives "a,b,"; with addLastSeparator
        /// false it gives "a,b". Null items print as "[null]".
        /// </summary>
        public string ToString(string separator, bool addLastSeparator = true)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < listDataCount; i++)
            {
                var item = listData[i];
                sb.Append(item == null ? "[null]" : item.ToString());
                if (addLastSeparator || i < listDataCount - 1)
                {
                    sb.Append(separator);
                }
            }
            return sb.ToString();
        }
        public string ToString(string separator, Func<T, string> toStringFunc, bool addLastSeparator = true)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < listDataCount; i++)
            {
                var item = listData[i];
                // toStringFunc is called only for non-null items, so it never receives null.
                sb.Append(item == null ? "[null]" : toStringFunc.Invoke(item));
                if (addLastSeparator || i < listDataCount - 1)
                {
                    sb.Append(separator);
                }
            }
            return sb.ToString();
        }
        public void Clear()
        {
            // Walks from the end so each one-based RemoveAt index stays valid; listeners get one
            // ItemDeleted per item, highest position first.
            for (int i = listDataCount; i >= 1; i--)
            {
                RemoveAt(i);
            }
        }
        public void Sort()
        {
            listData.Sort();
            // Sort reports index 0 and default values, signalling that every position may have
            // changed.
            DataChanged?.Invoke(PBArrayDataChangeType.Sort, 0, default, default);
        }
        public void Sort(Comparison<T> comparison)
        {
            listData.Sort(comparison);
            DataChanged?.Invoke(PBArrayDataChangeType.Sort, 0, default, default);
        }
        public void Sort(IComparer<T> comparer)
        {
            listData.Sort(comparer);
            DataChanged?.Invoke(PBArrayDataChangeType.Sort, 0, default, default);
        }
        /// <summary>
        /// Bounds: 1..x
        /// </summary>
        /// <param name="beforeIndex">position before this index - min value is '1'</param>
        /// <param name="data">inserted data</param>
        public void Insert(int beforeIndex, T data)
        {
            // beforeIndex 1 puts the item at the front; beforeIndex Count+1 places it after the
            // last item.
            listData.Insert(beforeIndex - 1, data);
            listDataCount++;
            // The reported index is the one-based position the item now holds, which is beforeIndex.
            DataChanged?.Invoke(PBArrayDataChangeType.ItemInserted, beforeIndex, default, data);
        }

        /// <summary>
        /// Shallow clone
        /// Return only top class - all references to child objects are the same (not cloned)
        /// </summary>
        /// <returns></returns>
        public virtual object Clone()
        {
            // The copy constructor shares element references; Dimmension is copied, while
            // StartIndex and DataChanged subscribers are not carried over.
            var result = new PBArray<T>(this)
            {
                Dimmension = Dimmension,
            };
            return result;
        }
        /// <summary>
        /// Shallow clone
        /// Return only top class - all references to child objects are the same (not cloned)
        /// </summary>
        /// <returns></returns>
        public PBArray<T> MyClone()
        {
            return (PBArray<T>)this.Clone();
        }
        /// <summary>
        /// Return new instance with cloned elements in this instance + IDeepClone or ICloned elements types
        /// </summary>
        /// <returns></returns>
        public PBArray<T> MyDeepClone()
        {
            // Starts from a shallow copy, then replaces each non-null element, preferring
            // IDeepClone over ICloneable; other elements stay shared. The copy has no subscribers,
            // so these writes raise no events.
            var result = this.MyClone();
            for (var i = 1; i <= result.Count; i++)
            {
                var curRow = result[i];
                if (curRow != null)
                {
                    if (curRow is IDeepClone<T> clone) result[i] = clone.MyDeepClone();
                    else
                    if (curRow is ICloneable clone1) result[i] = (T)clone1.Clone();
                }
            }
            return result;
        }
        /// <summary>
        /// Replace contents of this with cloned contents of zdroj
        /// </summary>
        public void AssignFrom(PBArray<T> zdroj)
        {
            // Guards self-assignment: Clear would otherwise empty the source before anything is
            // copied.
            if (zdroj == this) return;

            Clear();
            Capacity = zdroj.Capacity;
            // Iterates the source's inner list directly; each Add raises ItemAdded on this array
            // after Clear's ItemDeleted events.
            foreach (var item in zdroj.listData) Add(item);
            Dimmension = zdroj.Dimmension;
        }
        /// <summary>
        /// Replace contents of this with cloned contents of zdroj
        /// </summary>
        public void AssignFrom<T1>(PBArray<T1> zdroj)
        {
            if ((object)zdroj == (object)this) return;

            Clear();
            Capacity = zdroj.Capacity;
            foreach (var oitem in zdroj.listData)
            {
                // Boxes and casts each element, so T1 values that are not T throw
                // InvalidCastException; int to long fails under unboxing rules.
                var item = (T)(object)oitem;
                Add(item);
            }
            Dimmension = zdroj.Dimmension;
        }
        /// <summary>
        /// Replace contents of this with cloned contents of zdroj
        /// </summary>
        public void AssignFrom(IReadOnlyCollection<T> zdroj)
        {
            // Unlike the PBArray overloads, this keeps the current Dimmension and trims capacity
            // after copying.
            if (zdroj == this) return;

            Clear();
            foreach (var item in zdroj) Add(item);
            TrimExcess();
        }
        /// <summary>
        /// Replace contents of this with deep cloned contents of Zdroj ( it is a bit slower than the shallow clone)
        /// </summary>
        public void AssignDeepFrom(PBArray<T> zdroj)
        {
            if (zdroj == this) return;

            Clear();
            Capacity = zdroj.Capacity;
            var nAdded = 1;
            foreach (var item in zdroj.listData)
            {
                // Adds the shared reference first so the slot exists, then overwrites it through
                // the indexer; cloned items therefore raise ItemAdded and then ItemChanged.
                Add(item);                              // shallow

                if (item != null)
                {
                    if (item is IDeepClone<T> clone) this[nAdded] = clone.MyDeepClone();
                    else
                    if (item is ICloneable clone1) this[nAdded] = (T)clone1.Clone();
                }
                // nAdded tracks the one-based position just added; the indexer subtracts
                // StartIndex from it, which lines up with the inner slot when StartIndex is 1.
                nAdded++;
            }
            Dimmension = zdroj.Dimmension;
        }
        /// <summary>
        /// Replace contents of this with deep cloned contents of Zdroj ( it is a bit slower than the shallow clone)
        /// </summary>
        public void AssignDeepFrom<T1>(PBArray<T1> zdroj)
        {
            if ((object)zdroj == (object)this) return;

            Clear();
            Capacity = zdroj.Capacity;
            var nAdded = 1;
            foreach (var oitem in zdroj.listData)
            {
                // The same boxing cast as in AssignFrom<T1>; mismatched element types throw before
                // anything is added for that item.
                var item = (T)(object)oitem;
                Add(item);                              // shallow

                if (item != null)
                {
                    if (item is IDeepClone<T> clone) this[nAdded] = clone.MyDeepClone();
                    else
                    if (item is ICloneable clone1) this[nAdded] = (T)clone1.Clone();
                }
                nAdded++;
            }
            Dimmension = zdroj.Dimmension;
        }

        /// <summary>
        /// Supplies the filler used when the indexer setter grows the array; subclasses can
        /// override it to fill gaps with non-default values.
        /// </summary>
        protected virtual object GetDefault()
        {
            return default(T);
        }
        public void AssignFrom(string zdroj)
        {
            // This clears the inner list directly, so no ItemDeleted events are raised.
            listData.Clear();
            listDataCount = 0;
            // A null string throws here after the inner list has already been emptied.
            var zdrojLen = zdroj.Length;
            var zdrojStr = (string)zdroj;
            Capacity = zdrojLen;
            for (int i = 0; i < zdrojLen; i++)
            {
                // Each char is boxed and cast to T, so T must be char or the cast throws
                // InvalidCastException.
                Add((T)(object)zdrojStr[i]);
            }
        }
        public string PBArrayOfCharToString()
        {
            var len = listData.Count;
            var sb = new StringBuilder(len);
            for (int i = 0; i < len; i++)
            {
                // Stops at the first '\0' like a C string: ['a','b','\0','c'] gives "ab". Requires
                // T to be char.
                if ((char)(object)listData[i] == '\0') return sb.ToString();
                sb.Append((char)(object)listData[i]);
            }
            return sb.ToString();
        }
        public T[] ToArray()
        {
            return listData.ToArray();
        }

        public T GetValue(int index)
        {
            // A read past the end first writes default through the setter, growing the array with
            // filler and ItemAdded events. Example: Count 2, GetValue(4) grows to 4 and returns
            // default. Indexes below StartIndex still throw from the setter.
            if (index - StartIndex >= listDataCount) this[index] = default;

            return this[index];
        }
        #endregion public Methods

        #region public properties

        public int Count
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return listDataCount; }
        }

        #endregion public properties

        #region IEnumerable
        public IEnumerator<T> GetEnumerator()
        {
            // Enumerates the inner list directly, bypassing the indexer and its StartIndex offset.
            return listData.GetEnumerator();
        }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return listData.GetEnumerator();
        }
        #endregion IEnumerable

        #region Implement ICollection

        public bool Contains(T item)
        {
            var count = Count;
            for (int i = 0; i < count; i++)
            {
                // Object.Equals handles null on either side, so searching for null finds null
                // items.
                if (Object.Equals(listData[i], item)) return true;
            }
            return false;
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            // Copies via a ToArray snapshot, so the destination must have Count free slots from
            // arrayIndex.
            listData.ToArray().CopyTo(array, arrayIndex);
        }

        public bool IsReadOnly => false;

        /// <summary>
        /// Removes every match, not just the first, and returns true if any were removed. Example:
        /// [x,y,x] with x calls RemoveAt(1), then RemoveAt(2).
        /// </summary>
        public bool Remove(T item)
        {
            var result = false;
            var count = Count;
            for (int i = 0; i < count; i++)
            {
                if (Object.Equals(listData[i], item))
                {
                    result = true;
                    RemoveAt(i + 1);
                    // The later items shift down after RemoveAt, so i-- rechecks the same slot and
                    // count shrinks to match.
                    i--;
                    count--;
                }
            }
            return result;
        }

        #endregion Implement ICollection

        #region Implement IList
        int IList.Add(object value)
        {
            Add((T)value);
            // IList expects the zero-based position of the new item, which is Count-1 after the
            // append.
            return Count - 1;
        }
        void IList.Clear()
        {
            Clear();
        }
        bool IList.Contains(object value)
        {
            return Contains((T)value);
        }

        int IList.IndexOf(object value)
        {
            // Turns the one-based result back into zero-based form, so not found becomes -1.
            return IndexOf((T)value) - 1;
        }

        void IList.Insert(int index, object value)
        {
            Insert(index + 1, (T)value);
        }

        bool IList.IsFixedSize => false;

        bool IList.IsReadOnly => false;

        void IList.Remove(object value)
        {
            Remove((T)value);
        }

        void IList.RemoveAt(int index)
        {
            RemoveAt(index + 1);
        }
        object IList.this[int index]
        {
            // IList callers use zero-based indexes; adding one maps them to the one-based indexer,
            // including its grow-on-write setter.
            get => this[index + 1];
            set => this[index + 1] = (T)value;
        }
        #endregion Implement IList

        #region Implement ICollection interface
        void ICollection.CopyTo(Array array, int index)
        {
            listData.ToArray().CopyTo(array, index);
        }

        int ICollection.Count => Count;

        bool ICollection.IsSynchronized => false;

        /// <summary>
        /// Created lazily on first request and then reused, so every caller locks the same object.
        /// </summary>
        object ICollection.SyncRoot => syncRoot ?? (syncRoot = new object());
        #endregion Implement ICollection interface

        #region Port
        int IList<T>.IndexOf(T item)
        {
            // Converts the one-based result to the zero-based form that IList<T> callers expect.
            return IndexOf(item) - 1;
        }
        void IList<T>.Insert(int index, T item)
        {
            Insert(index + 1, item);
        }

        void IList<T>.RemoveAt(int index)
        {
            RemoveAt(index + 1);
        }

        T IList<T>.this[int index]
        {
            // Zero-based IList<T> access goes through the one-based indexer, so its bounds check
            // and growth rules apply here too.
            get => this[index + 1];
            set => this[index + 1] = value;
        }

        #endregion Port

        /// <summary>
        /// Receives the change type, the one-based position (0 for Sort), and the old and new
        /// values; an absent value is passed as default.
        /// </summary>
        public delegate void PBArrayDataChanged(PBArrayDataChangeType changeType, int changedIndex, T oldData, T newData);
    }
}
