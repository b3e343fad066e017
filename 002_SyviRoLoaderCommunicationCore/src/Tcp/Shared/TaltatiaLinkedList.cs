/*
 * Stores a doubly linked list in three parallel arrays, so nodes are addressed by slot number
 * rather than by reference. forwards and backwards hold each node's next and previous slot, with
 * -1 marking an end, and data holds the value. New nodes always take the next unused slot, so
 * freed slots wait until Pack rebuilds the arrays in link order. That happens when an add finds
 * the arrays full (doubling capacity) and when live nodes drop below half the slots handed out.
 * The Enumerator follows the links, while the indexer, IndexOf, Contains and CopyTo read slots 0
 * to count-1 directly.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace SyviRo.Loader.CommunicationCore.Tcp.Shared {

    public class TaltatiaLinkedList<T> : IList<T>, ICollection {
        int    count;
        int    capacity;
        /// <summary>
        /// startIndex and lastIndex are the slots of the first and last node, both -1 when empty.
        /// currentIndex is the next slot to hand out.
        /// </summary>
        int    startIndex;
        int    lastIndex;
        int    currentIndex;
        int[]  forwards;
        int[]  backwards;
        T[]    data;

        public TaltatiaLinkedList() : this(20) {
        }

        public TaltatiaLinkedList(int capacity) {
            this.count = 0;
            this.capacity = capacity;
            startIndex = -1;
            lastIndex = -1;
            currentIndex = 0;
            this.forwards  = new int[capacity];
            this.backwards = new int[capacity];
            this.data      = new T[capacity];
        }

        /// <summary>
        /// Sized to the source collection, with at least one slot, so nothing grows while copying;
        /// adding one more item afterwards doubles the capacity.
        /// </summary>
        public TaltatiaLinkedList(ICollection<T> collection) : this(Math.Max(collection.Count, 1)) {
            foreach(var value in collection) {
                AddLast(value);
            }
        }

        /// <summary>
        /// Returns the new node's slot. For example, with capacity 2 holding A and B, adding C
        /// calls Pack(4), which keeps A and B in slots 0 and 1, and C takes slot 2 linked after B.
        /// </summary>
        public int AddLast(T value) {
            if(currentIndex >= capacity) {
                Pack(capacity * 2); // double the capacity should be sufficient
            }
            forwards[currentIndex]  = -1;
            backwards[currentIndex] = lastIndex;
            data[currentIndex]      = value;
            if(lastIndex >= 0) {
                forwards[lastIndex] = currentIndex;
            }
            lastIndex = currentIndex;
            // On an empty list the new node is both first and last.
            if(startIndex < 0) {
                startIndex = currentIndex;
            }
            count++;
            return currentIndex++;
        }

        /// <summary>
        /// The new node takes the next free slot but is linked in front, so until the next Pack its
        /// slot number is higher than that of the node after it.
        /// </summary>
        public int AddFirst(T value) {
            if(currentIndex >= capacity) {
                Pack(capacity * 2); // double the capacity should be sufficient
            }
            forwards[currentIndex]  = startIndex;
            backwards[currentIndex] = -1;
            data[currentIndex]      = value;
            if(startIndex >= 0) {
                backwards[startIndex] = currentIndex;
            }
            startIndex = currentIndex;
            if(lastIndex < 0) {
                lastIndex = currentIndex;
            }
            count++;
            return currentIndex++;
        }

        /// <summary>
        /// Splices the new node between slot index and its old successor; it becomes lastIndex when
        /// that successor was -1.
        /// </summary>
        public int AddAfter(int index,T value) {
            if(index < 0 || index >= count) {
                throw new IndexOutOfRangeException();
            }
            if(currentIndex >= capacity) {
                Pack(capacity * 2); // double the capacity should be sufficient
            }
            var backward = index;
            var forward  = forwards[index];
            forwards[currentIndex]  = forward;
            backwards[currentIndex] = backward;
            data[currentIndex]      = value;
            if(backward >= 0) {
                forwards[backward] = currentIndex;
            } else {
                startIndex = currentIndex;
            }
            if(forward >= 0) {
                backwards[forward] = currentIndex;
            } else {
                lastIndex = currentIndex;
            }
            count++;
            return currentIndex++;
        }

        /// <summary>
        /// Splices the new node between slot index and its old predecessor; it becomes startIndex
        /// when index had none.
        /// </summary>
        public int AddBefore(int index,T value) {
            if(index < 0 || index >= count) {
                throw new IndexOutOfRangeException();
            }
            if(currentIndex >= capacity) {
                Pack(capacity * 2); // double the capacity should be sufficient
            }
            var backward = backwards[index];
            var forward  = index;
            forwards[currentIndex]  = forward;
            backwards[currentIndex] = backward;
            data[currentIndex]      = value;
            if(backward >= 0) {
                forwards[backward] = currentIndex;
            } else {
                startIndex = currentIndex;
            }
            if(forward >= 0) {
                backwards[forward] = currentIndex;
            } else {
                lastIndex = currentIndex;
            }
            count++;
            return currentIndex++;
        }

        public void RemoveFirst() {
            Remove(startIndex);
        }

        public void RemoveLast() {
            Remove(lastIndex);
        }

        /// <summary>
        /// Joins the node's neighbours to each other, moves startIndex or lastIndex when the node
        /// was at an end, and clears the slot. Example: after adding A to D in slots 0-3 and
        /// removing D, C and B, count is 1 against currentIndex 4, so Pack moves A to slot 0 and
        /// the next add uses slot 1.
        /// </summary>
        public bool Remove(int index) {
            if(index < 0 || index >= count) {
                throw new IndexOutOfRangeException();
            }
            var backward = backwards[index];
            var forward  = forwards[index];
            backwards[index] = -1;
            forwards[index]  = -1;
            data[index]      = default(T);
            if(backward >= 0) {
                forwards[backward] = forward;
            } else {
                startIndex = forward;
            }
            if(forward >= 0) {
                backwards[forward] = backward;
            } else {
                lastIndex = backward;
            }
            count--;
            if((count * 2) < currentIndex) {
                Pack();
            }
            return true;
        }

        /// <summary>
        /// Walks the links from startIndex and writes the nodes into slots 0 to count-1 in list
        /// order. A capacity of -1, or one below count, keeps the current capacity. Example:
        /// AddLast(A) then AddFirst(Z) leaves Z in slot 1; after Pack, Z is in slot 0 and A in slot
        /// 1. Slot numbers returned earlier no longer apply.
        /// </summary>
        public void Pack(int capacity = -1) { // -1 for the same capacity
            if(capacity < count) {
                capacity = this.capacity;
            }
            // An empty list is only reallocated when the capacity changes. Otherwise currentIndex
            // is left as it is.
            if(count <= 0) {
                if(this.capacity != capacity) {
                    startIndex = -1;
                    lastIndex = -1;
                    currentIndex = 0;
                    forwards  = new int[capacity];
                    backwards = new int[capacity];
                    data      = new T[capacity];
                    this.capacity = capacity;
                }
            } else {
                int current    = startIndex;
                var _forwards  = forwards;
                var _data      = data;
                startIndex     = 0;
                lastIndex      = count - 1;
                currentIndex   = count;
                forwards       = new int[capacity];
                backwards      = new int[capacity];
                data           = new T[capacity];
                this.capacity = capacity;
                // Stops after exactly count nodes and gives the last one a forward link of -1.
                for(int i = 0;;) {
                    data[i]      = _data[current];
                    backwards[i] = i - 1;
                    var prev = i;
                    i++;
                    if(i == count) {
                        forwards[prev] = -1;
                        break;
                    }
                    forwards[prev] = i;
                    current = _forwards[current];
                }
            }
        }

        /// <summary>
        /// Resets the indices so the next add starts at slot 0. The arrays keep their capacity.
        /// </summary>
        public void Clear() {
            for(int i = 0; i < count; i++) {
                forwards[i]  = 0;
                backwards[i] = 0;
                data[i]      = default(T);
            }
            count        = 0;
            startIndex   = -1;
            lastIndex    = -1;
            currentIndex = 0;
        }

        public void Add(T item) {
            AddLast(item);
        }

        public bool Contains(T item) {
            for(int i = 0; i < count; i++) {
                if(Equals(data[i],item)) {
                    return true;
                }
            }
            return false;
        }

        public void CopyTo(T[] array,int arrayIndex) {
            for(int i = 0; i < count; i++) {
                array[i + arrayIndex] = data[i];
            }
        }

        public int Count {
            get { return count; }
        }

        public bool IsReadOnly {
            get { return false; }
        }

        public bool Remove(T item) {
            int index = IndexOf(item);
            if(index < 0) {
                return false;
            }
            RemoveAt(index);
            return true;
        }

        public void CopyTo(Array array,int index) {
            for(int i = 0; i < count; i++) {
                array.SetValue(data[i],i + index);
            }
        }

        public bool IsSynchronized {
            get { return false; }
        }

        public object SyncRoot {
            get { return null; }
        }

        public IEnumerator<T> GetEnumerator() {
            return new Enumerator(this);
        }

        IEnumerator IEnumerable.GetEnumerator() {
            return new Enumerator(this);
        }

        /// <summary>
        /// Scans slots with object.Equals and returns a slot number, which Remove(T) passes
        /// straight to RemoveAt.
        /// </summary>
        public int IndexOf(T item) {
            for(int i = 0; i < count; i++) {
                if(Equals(data[i],item)) {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// The IList position is used as a slot number, and the item goes before the node in that
        /// slot.
        /// </summary>
        public void Insert(int index,T item) {
            AddBefore(index,item);
        }

        public void RemoveAt(int index) {
            Remove(index);
        }

        /// <summary>
        /// Addresses the slot directly, not the index-th node in link order. The two match after
        /// Pack or Clear as long as nothing but AddLast has been called since.
        /// </summary>
        public T this[int index] {
            get {
                if(index < 0 || index >= count) {
                    throw new ArgumentOutOfRangeException();
                }
                return data[index];
            }
            set {
                if(index < 0 || index >= count) {
                    throw new ArgumentOutOfRangeException();
                }
                data[index] = value;
            }
        }

        /// <summary>
        /// Follows the links from startIndex, or backwards from lastIndex when isForward is false.
        /// At the end currentIndex becomes Int32.MaxValue, so further MoveNext calls return false
        /// and Current throws until Reset.
        /// </summary>
        public class Enumerator : IEnumerator<T> {
            TaltatiaLinkedList<T> list;
            bool               isForward;
            int                currentIndex;
            public Enumerator(TaltatiaLinkedList<T> list,bool isForward = true) {
                this.list = list;
                this.isForward = isForward;
                currentIndex = -1;
            }
            public T Current {
                get {
                    if(currentIndex < 0 || currentIndex >= list.count) {
                        throw new InvalidOperationException();
                    }
                    return list.data[currentIndex];
                }
            }
            /// <summary>
            /// Drops the list reference, so the enumerator cannot be used after disposal.
            /// </summary>
            public void Dispose() {
                list = null;
                currentIndex = -1;
            }
            object IEnumerator.Current {
                get {
                   if(currentIndex < 0 || currentIndex >= list.count) {
                       throw new InvalidOperationException();
                   }
                  return list.data[currentIndex];
                }
            }

            public bool MoveNext() {
                if(currentIndex >= list.count) {
                    return false;
                } else if(isForward) {
                    if(currentIndex < 0) {
                        currentIndex = list.startIndex;
                    } else {
                        currentIndex = list.forwards[currentIndex];
                    }
                } else {
                    if(currentIndex < 0) {
                        currentIndex = list.lastIndex;
                    } else {
                        currentIndex = list.backwards[currentIndex];
                    }
                }
                if(currentIndex < 0) {
                    currentIndex = Int32.MaxValue;
                    return false;
                }
                return true;
            }

            public void Reset() {
                currentIndex = -1;
            }
        }


    }
}
