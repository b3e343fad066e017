/*
 * Provides sets of pairs and triples stored as nested sets keyed by the first component. A pair
 * set maps each first value to a set of second values; a triple set maps each first value to a
 * pair set of the remaining two. Both classes derive from HashSet of tuples but hide Add,
 * Contains, Remove, Count and CopyTo with versions over their dictionary, so calls made through
 * the base type or its interfaces reach the base set, not the dictionary. Enumeration goes through
 * TupleEnumerator, which copies the members into an array when it is created.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SyviRo.Utils
{
	public class HashSet<T1, T2> : HashSet<Tuple<T1, T2>>
	{
		/// <summary>
		/// Add never leaves an empty inner set and Remove drops emptied ones, so the keys are
		/// exactly the distinct first values of the stored pairs.
		/// </summary>
		private readonly Dictionary<T1, HashSet<T2>> dict;
		/// <summary>
		/// Creates the inner set on the first use of item1; adding a pair that is already stored
		/// leaves the set unchanged.
		/// </summary>
		public void Add(T1 item1, T2 item2)
		{
			HashSet<T2> t2Set;
			if (!dict.TryGetValue(item1, out t2Set))
			{
				t2Set = new HashSet<T2>();
				dict.Add(item1, t2Set);
			}
			t2Set.Add(item2);
		}
		/// <summary>
		/// Unpacks the tuple so that both overloads share one storage path.
		/// </summary>
		public void Add(Tuple<T1, T2> item) { Add(item.Item1, item.Item2); }

		public void Clear() { dict.Clear(); }

		public bool Contains(T1 item1, T2 item2)
		{
			return (dict.TryGetValue(item1, out var t2Set) && t2Set.Contains(item2));
		}
		public bool Contains(Tuple<T1, T2> item) { return Contains(item.Item1, item.Item2); }

		/// <summary>
		/// The size check uses Count before anything is written, so a short array fails without
		/// partial writes. Pairs come out grouped by first value, in dictionary order.
		/// </summary>
		public void CopyTo(Tuple<T1, T2>[] array, int arrayIndex)
		{
			if (array == null) throw new ArgumentNullException("array", "The array cannot be null.");
			if (arrayIndex < 0) throw new ArgumentOutOfRangeException("arrayIndex", "The starting array index cannot be negative.");
			if (Count > array.Length - arrayIndex) throw new ArgumentException("The destination array has fewer elements than the collection.");

			foreach (var kv in dict)
			{
				foreach (var t2 in kv.Value)
				{
					array[arrayIndex] = new Tuple<T1, T2>(kv.Key, t2);
					arrayIndex++;
				}
			}
		}

		/// <summary>
		/// Example: with (1,a) and (1,b) stored, removing (1,a) leaves the inner set {b} and key 1.
		/// Removing (1,b) then empties it, so key 1 is dropped. When item1 is absent, t2Count stays
		/// 0 and removing it from the dictionary changes nothing.
		/// </summary>
		public bool Remove(T1 item1, T2 item2)
		{
			bool result = false;
			int t2Count = 0;
			HashSet<T2> t2Set;
			if (dict.TryGetValue(item1, out t2Set))
			{
				result = t2Set.Remove(item2);
				t2Count = t2Set.Count;
			}
			if (t2Count == 0) dict.Remove(item1); //cleaning
			return result;
		}
		public bool Remove(Tuple<T1, T2> item) { return Remove(item.Item1, item.Item2); }

		/// <summary>
		/// Recomputed on every read by summing the sizes of the inner sets.
		/// </summary>
		public int Count => (dict.Select(kv => kv.Value.Count)).Sum();

		public bool IsReadOnly => false;

		public IEnumerator<Tuple<T1, T2>> GetEnumerator()
		{
			return new TupleEnumerator<T1, T2>(this);
		}

		public HashSet() : base() { dict = new Dictionary<T1, HashSet<T2>>(); }
	}

	/// <summary>
	/// The same layout one level deeper: each first value maps to a pair set holding the second and
	/// third components, so the pair set's cleanup also applies inside it.
	/// </summary>
	public class HashSet<T1, T2, T3> : HashSet<Tuple<T1, T2, T3>>
	{
		private readonly Dictionary<T1, HashSet<T2, T3>> dict;
		public void Add(T1 item1, T2 item2, T3 item3)
		{
			HashSet<T2,T3> tSet;
			if (!dict.TryGetValue(item1, out tSet))
			{
				tSet = new HashSet<T2, T3>();
				dict.Add(item1, tSet);
			}
			tSet.Add(item2, item3);
		}
		public void Add(Tuple<T1, T2, T3> item) { Add(item.Item1, item.Item2, item.Item3); }

		public void Clear() { dict.Clear(); }

		public bool Contains(T1 item1, T2 item2, T3 item3)
		{
			return (dict.TryGetValue(item1, out HashSet<T2, T3> tSet) && tSet.Contains(item2, item3));
		}
		public bool Contains(Tuple<T1, T2, T3> item) { return Contains(item.Item1, item.Item2, item.Item3); }

		public void CopyTo(Tuple<T1, T2, T3>[] array, int arrayIndex)
		{
			if (array == null) throw new ArgumentNullException("array", "The array cannot be null.");
			if (arrayIndex < 0) throw new ArgumentOutOfRangeException("arrayIndex", "The starting array index cannot be negative.");
			if (Count > array.Length - arrayIndex) throw new ArgumentException("The destination array has fewer elements than the collection.");

			foreach (var kv in dict)
			{
				foreach (var kv2 in kv.Value)
				{
					array[arrayIndex] = new Tuple<T1, T2, T3>(kv.Key, kv2.Item1, kv2.Item2);
					arrayIndex++;
				}
			}
		}

		/// <summary>
		/// Drops item1 once its nested pair set reports Count 0, in the same way as the pair-set
		/// cleanup.
		/// </summary>
		public bool Remove(T1 item1, T2 item2, T3 item3)
		{
			bool result = false;
			int itemsCount = 0;
			if (dict.TryGetValue(item1, out HashSet<T2, T3> tSet))
			{
				result = tSet.Remove(item2, item3);
				itemsCount = tSet.Count;
			}
			if (itemsCount == 0) dict.Remove(item1); //cleaning
			return result;
		}
		public bool Remove(Tuple<T1, T2, T3> item) { return Remove(item.Item1, item.Item2, item.Item3); }

		public int Count => (dict.Select(kv => kv.Value.Count)).Sum();

		public bool IsReadOnly => false;

		public IEnumerator<Tuple<T1, T2, T3>> GetEnumerator()
		{
			return new TupleEnumerator<T1, T2, T3>(this);
		}

		public HashSet() : base() { dict = new Dictionary<T1, HashSet<T2, T3>>(); }
	}

	/// <summary>
	/// Snapshot enumerator: the constructor copies all members into an array, so changes to the set
	/// after it is created are not seen.
	/// </summary>
	public class TupleEnumerator<T1, T2> : IEnumerator<Tuple<T1, T2>>
	{
		readonly Tuple<T1, T2>[] collection;
		Int32 index = default;
		public Tuple<T1, T2> Current { get => current; }
		object System.Collections.IEnumerator.Current { get => Current; }
		void IDisposable.Dispose() { }
		public bool MoveNext()      // IMPLEMENTATION NOT SUITABLE FOR READ/WRITE COLLECTIONS
		{
			// Reset leaves index at -1, so the first call moves to element 0. Past the end it
			// keeps returning false, and Current keeps the last element.
			if (++index >= collection.Length) return false;
			current = collection[index];
			return true;
		}
		public void Reset() { index = -1; current = default; }
		Tuple<T1, T2> current = default;
		/// <summary>
		/// The cast matters because HashSet&lt;T1,T2&gt; hides Count and CopyTo instead of
		/// overriding them; called through ICollection, they would reach the base tuple set rather
		/// than the pair dictionary.
		/// </summary>
		public TupleEnumerator(ICollection<Tuple<T1, T2>> collection)
		{
			var set = collection as HashSet<T1, T2>;
			this.collection = new Tuple<T1, T2>[set != null ? set.Count : collection.Count];
			if (set != null) set.CopyTo(this.collection, 0); else collection.CopyTo(this.collection, 0);
			Reset();
		}

	}
	/// <summary>
	/// Same snapshot scheme for triples; the cast to HashSet&lt;T1,T2,T3&gt; is needed for the same
	/// reason as in the pair enumerator.
	/// </summary>
	public class TupleEnumerator<T1, T2, T3> : IEnumerator<Tuple<T1, T2, T3>>
	{
		readonly Tuple<T1, T2, T3>[] collection;
		Int32 index = default;
		public Tuple<T1, T2, T3> Current { get => current; }
		object System.Collections.IEnumerator.Current { get => Current; }
		void IDisposable.Dispose() { }
		public bool MoveNext()      // IMPLEMENTATION NOT SUITABLE FOR READ/WRITE COLLECTIONS
		{
			if (++index >= collection.Length) return false;
			current = collection[index];
			return true;
		}
		public void Reset() { index = -1; current = default; }
		Tuple<T1, T2, T3> current = default;
		public TupleEnumerator(ICollection<Tuple<T1, T2, T3>> collection)
		{
			var set = collection as HashSet<T1, T2, T3>;
			this.collection = new Tuple<T1, T2, T3>[set != null ? set.Count : collection.Count];
			if (set != null) set.CopyTo(this.collection, 0); else collection.CopyTo(this.collection, 0);
			Reset();
		}
	}
}
