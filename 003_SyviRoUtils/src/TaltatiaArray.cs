/*
 * A growable list over a plain array that tracks the used length (count) apart from the allocated
 * length (capacity), exposed through both the generic and non-generic list interfaces. Adds pass
 * through testCapacity, which grows storage by doubling; removals shift later elements down and
 * decrement count. Each implicit conversion to or from an array, a List or a PBArray produces a
 * new copy. TaltatiaArrayEnumerator reads the live list by index, not a snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Collections;

namespace SyviRo.Utils
{
	public sealed class TaltatiaArray<T> : IList<T>, IList
	{
		private const int minimalCapacity = 0;
		private T[] array;
		private int capacity;
		private int count;
		/// <summary>
		/// Returns a fresh copy trimmed to count on every read.
		/// </summary>
		public T[] Items => ToArray();

		/// <summary>
		/// Array.Resize keeps the leading elements, so any new value not below count preserves
		/// every stored item; capacity 0 switches to the shared empty array.
		/// </summary>
		public int Capacity
		{
			get => capacity;
			set
			{
				if (value < count)
					throw new ArgumentOutOfRangeException(nameof(Capacity), "Capacity must be greater or equal to Count.");
				if (capacity != value)
				{
					capacity = value;
					if (value == 0)
						array = Array.Empty<T>();
					else
						Array.Resize(ref array, value);
				}
			}
		}

		public TaltatiaArray() : this(0) { }
		object syncRoot = null;
		/// <summary>
		/// A negative or zero capacity starts with the shared empty array, so the first add
		/// allocates.
		/// </summary>
		public TaltatiaArray(int capacity)
		{
			if (capacity <= 0) capacity = 0;
			this.capacity = capacity;

			if (capacity == 0)
				array = Array.Empty<T>();
			else
				array = new T[capacity];
		}
		/// <summary>
		/// The array allocated by the chained this(1) is replaced at once by a copy of the list, so
		/// capacity ends equal to the list's count.
		/// </summary>
		public TaltatiaArray(List<T> array)
			: this(1)
		{
			this.count = array.Count;
			this.capacity = count;
			this.array = array.ToArray();
		}
		/// <summary>
		/// Allocates exactly the source length and copies into it, so count and capacity both equal
		/// array.Length and the caller's array is not shared.
		/// </summary>
		public TaltatiaArray(T[] array)
			: this(array.Length)
		{
			this.count = this.capacity;
			Array.Copy(array, this.array, count);

		}

		public TaltatiaArray(PBArray<T> array)
			: this(array.Count)
		{
			this.count = array.Count;
			this.capacity = count;
			this.array = array.ToArray();
		}

		public T[] ToArray()
		{
			T[] result = new T[count];
			if (count > 0) Array.Copy(array, result, count);
			return result;
		}

		public List<T> ToList()
		{
			var result = new List<T>(count);
			for (int i = 0; i < count; i++)
			{
				result.Add(array[i]);
			}
			return result;
		}

		public PBArray<T> ToPBArray()
		{
			var result = new PBArray<T>(count);
			for (int i = 0; i < count; i++)
			{
				result.Add(array[i]);
			}
			return result;
		}
		public static implicit operator T[] (TaltatiaArray<T> array)
		{
			return array.ToArray();
		}

		public static implicit operator List<T>(TaltatiaArray<T> array)
		{
			return array.ToList();
		}

		public static implicit operator PBArray<T>(TaltatiaArray<T> array)
		{
			return array.ToPBArray();
		}

		public static implicit operator TaltatiaArray<T>(T[] array)
		{
			return new TaltatiaArray<T>(array);
		}

		public static implicit operator TaltatiaArray<T>(List<T> array)
		{
			return new TaltatiaArray<T>(array);
		}

		public static implicit operator TaltatiaArray<T>(PBArray<T> array)
		{
			return new TaltatiaArray<T>(array);
		}

		/// <summary>
		/// Grows only when count + increment exceeds capacity, to the larger of double the capacity
		/// and the size needed. Example: capacity 4, count 4, adding 1 gives max(8, 5) = 8;
		/// capacity 4, count 3, adding 10 gives max(8, 13) = 13; from capacity 0 it allocates
		/// exactly increment.
		/// </summary>
		void testCapacity(int increment)
		{
			if (capacity < 0)
				Capacity = 0;
			if (count + increment > capacity)
			{
				if (capacity <= 0) Capacity = increment;
				else Capacity = Math.Max(capacity + capacity, count + increment);
			}
		}
		/// <summary>
		/// Copies straight from the other list's backing array, reading only its first count slots.
		/// </summary>
		public void AddRange(TaltatiaArray<T> collection)
		{
			int iCount = collection.count;
			if (iCount > 0)
			{
				testCapacity(iCount);
				Array.Copy(collection.array, 0, array, count, iCount);
				count += iCount;
			}
		}
		public void AddRange(T[] collection)
		{
			int iCount = collection.Length;
			if (iCount > 0)
			{
				testCapacity(iCount);
				Array.Copy(collection, 0, array, count, iCount);
				count += iCount;
			}
		}

		/// <summary>
		/// Adds one item at a time, so capacity may grow several times for a long sequence.
		/// </summary>
		public void AddRange(IEnumerable<T> collection)
		{
			foreach (var item in collection)
			{
				this.Add(item);
			}
		}

		/// <summary>
		/// Shrinking capacity to count first makes the backing array hold exactly the live items,
		/// so the sort does not mix in stale slots past count; afterwards capacity still equals the
		/// array length.
		/// </summary>
		public void Sort()
		{
			Capacity = count;
			var array2 = array.ToList();
			array2.Sort();
			array = array2.ToArray();
		}

		public void Sort(Comparison<T> comparison)
		{
			Capacity = count;
			var array2 = array.ToList();
			array2.Sort(comparison);
			array = array2.ToArray();
		}
		public void Sort(IComparer<T> comparer)
		{
			Capacity = count;
			var array2 = array.ToList();
			array2.Sort(comparer);
			array = array2.ToArray();
		}

		/// <summary>
		/// Compares with the static object.Equals, so two null elements match and value types are
		/// boxed.
		/// </summary>
		public bool StartsWith(TaltatiaArray<T> value)
		{
			if (Count < value.Count)
				return false;
			for (int i = 0; i < value.Count; i++)
			{
				if (!Equals(this[i], value[i]))
					return false;
			}
			return true;
		}

		public void TrimExcess()
		{
			Capacity = Count;
		}

		public int IndexOf(T item)
		{
			for (int i = 0; i < count; i++)
			{
				if (Equals(array[i], item)) return i;
			}
			return -1;
		}

		/// <summary>
		/// testCapacity runs first so the shift has room for one more element; when index equals
		/// count nothing shifts and the item is appended.
		/// </summary>
		public void Insert(int index, T item)
		{
			testCapacity(1);
			if (count > index && index >= 0)	// если 2-й и 3-й аргумент НЕЛЬЗЯ использовать с отрицательными числами
				Array.Copy(array, index, array, index + 1, count - index);
			array[index] = item;
			count++;
		}

		/// <summary>
		/// Removing the last element needs no shift; the vacated slot keeps its old value until it
		/// is overwritten.
		/// </summary>
		public void RemoveAt(int index)
		{
			if (count - 1 > index && index >= 0)	// если 2-й и 3-й аргумент НЕЛЬЗЯ использовать с отрицательными числами
				Array.Copy(array, index + 1, array, index, count - 1 - index);
			count--;
		}

		/// <summary>
		/// Bounds are checked against count, not capacity, so spare slots cannot be reached; the
		/// getter throws ArgumentException and the setter throws IndexOutOfRangeException.
		/// </summary>
		public T this[int index]
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				if (count <= index || index < 0)
					throw new ArgumentException(string.Format("{0}={1} - index is out of range", nameof(index), index));
				return array[index];
			}
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				if (count <= index || index < 0)
					throw new IndexOutOfRangeException();
				array[index] = value;
			}
		}
		#region IList Members

		int IList.Add(object value)
		{
			Add((T)value);
			// Returns the index the item was stored at, which is one less than the new count.
			return count - 1;
		}

		void IList.Clear() => Clear();


		bool IList.Contains(object value) => Contains((T)value);


		int IList.IndexOf(object value) => IndexOf((T)value);


		void IList.Insert(int index, object value) => Insert(index, (T)value);


		bool IList.IsFixedSize => false;

		bool IList.IsReadOnly => false;


		void IList.Remove(object value) => Remove((T)value);


		void IList.RemoveAt(int index) => RemoveAt(index);


		object IList.this[int index]
		{
			get => this[index];
			set => this[index] = (T)value;
		}

		#endregion

		#region ICollection<T> Members
		public void Add(T item)
		{
			testCapacity(1);
			array[count] = item;
			count++;
		}

		/// <summary>
		/// Only resets count; the backing array keeps its length and old values until later adds
		/// overwrite them.
		/// </summary>
		public void Clear()
		{
			count = 0;
		}


		public bool Contains(T item)
		{
			return !(this.IndexOf(item) == -1);
		}

		/// <summary>
		/// Copies only the first count elements.
		/// </summary>
		public void CopyTo(T[] array, int arrayIndex)
		{
			Array.Copy(this.array, 0, array, arrayIndex, count);
		}

		public int Count
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return count;
			}
		}

		public bool IsReadOnly
		{
			get { return false; }
		}

		public bool Remove(T item)
		{
			int i = IndexOf(item);
			if (i == -1)
				return false;
			RemoveAt(i);
			return true;
		}

		#region ICollection Members

		void ICollection.CopyTo(Array array, int index)
		{
			Array.Copy(this.array, 0, array, index, count);
		}


		int ICollection.Count { get => count;
		}


		bool ICollection.IsSynchronized => false;

		/// <summary>
		/// Created on the first request and reused afterwards.
		/// </summary>
		object ICollection.SyncRoot => syncRoot ?? (syncRoot = new object());

		#endregion

		#endregion

		#region IEnumerable<T> Members

		public IEnumerator<T> GetEnumerator()
		{
			return new TaltatiaArrayEnumerator<T>(this);
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return this.GetEnumerator();
		}

		#endregion


	}

	/// <summary>
	/// Reads through the list's indexer on every Current, so it sees later writes. MoveNext rereads
	/// Count, so items appended during iteration are also visited.
	/// </summary>
	public sealed class TaltatiaArrayEnumerator<T> : IEnumerator<T>
	{
		private TaltatiaArray<T> array;

		private int currentIndex = -1;
		public TaltatiaArrayEnumerator(TaltatiaArray<T> array)
		{
			this.array = array;
		}


		/// <summary>
		/// Before the first MoveNext, or after the end, the indexer's bounds check throws
		/// ArgumentException.
		/// </summary>
		public T Current => array[currentIndex];

		object IEnumerator.Current => array[currentIndex];

		public bool MoveNext()
		{
			currentIndex++;
			return currentIndex < array.Count;
		}

		public void Reset()
		{
			currentIndex = -1;
		}

		public void Dispose()
		{
			array = null;
		}
	}
}
