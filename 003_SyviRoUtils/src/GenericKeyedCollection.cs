/*
 * Extends KeyedCollection so that each item's key comes from a delegate, supplied either at
 * construction or through SetGetKeyMethod, and adds key-based helpers, a dictionary snapshot and a
 * live IDictionary adapter. Every change reaches one of the four overridden protected hooks, which
 * throw while IsReadOnly is set; this covers Add, Remove, Clear, the indexer and AddRange. The
 * Keys view and the adapter both keep a reference to this collection and read it on each call, so
 * they follow later changes. The key delegate must be set before the first item is added, because
 * the base class calls GetKeyForItem on every insert.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;

namespace SyviRo.Utils
{
	public class GenericKeyedCollection<TKey, TItem> : KeyedCollection<TKey, TItem>, 
		IGenericKeyedCollection<TKey, TItem>, IGenericKeyedCollectionVariant<TKey, TKey, TItem, TItem>, IGenericKeyedCollectionRead<TKey, TItem>,
		IGenericKeyedCollectionWrite<TKey, TItem>
	{
		/// <summary>
		/// A plain settable flag that every changing path checks; clearing it again allows changes
		/// again.
		/// </summary>
		public bool IsReadOnly { get; set; }
		
		/// <summary>
		/// Null when the private parameterless constructor is used, so inserts and item-based
		/// lookups fail until SetGetKeyMethod is called.
		/// </summary>
		private Func<TItem, TKey> getKeyMethod;

		/// <summary>
		/// Each read builds a new live view over this collection, not a copy of the keys.
		/// </summary>
		public GenericKeyedCollectionKeys<TKey, TItem> Keys => new GenericKeyedCollectionKeys<TKey, TItem>(this);

		/// <summary>
		/// The base class calls this on each insert and replace to index the item in its lookup.
		/// </summary>
		protected override TKey GetKeyForItem(TItem item)
		{
			return getKeyMethod.Invoke(item);
		}

		public TKey GetKey(TItem item)
		{
			return getKeyMethod.Invoke(item);
		}

		/// <summary>
		/// Keys already recorded in the base lookup for stored items are not recomputed, so
		/// swapping the delegate after items exist can leave them indexed under keys the new
		/// delegate would not produce.
		/// </summary>
		public void SetGetKeyMethod(Func<TItem, TKey> getKeyMethod)
		{
			this.getKeyMethod = getKeyMethod;
		}

		public GenericKeyedCollection(Func<TItem, TKey> getKeyMethod)
		{
			this.getKeyMethod = getKeyMethod;
		}

		/// <summary>
		/// The comparer decides key equality for the base lookup, and so for ContainsKey and both
		/// TryGetValue forms.
		/// </summary>
		public GenericKeyedCollection(Func<TItem, TKey> getKeyMethod, IEqualityComparer<TKey> comparer)
			: base(comparer)
		{
			this.getKeyMethod = getKeyMethod;
		}

		GenericKeyedCollection() { }

		/// <summary>
		/// Looks up by the given item's key, so it returns the stored item with an equal key, which
		/// may be a different instance.
		/// </summary>
		public new TItem this[TItem item] => base[GetKeyForItem(item)];

		public TItem GetValueByIndex(int index) => base[index];
		public TItem GetValueByKey(TKey key) => base[key];

		public bool ContainsKey(TKey key) => base.Contains(key);

		public bool ContainsItem(TItem item) => base.Contains(GetKeyForItem(item));
		/// <summary>
		/// Hides the base Contains and matches by key instead of item equality: a new instance
		/// whose key equals a stored key counts as present.
		/// </summary>
		public bool Contains(TItem item) => base.Contains(GetKeyForItem(item));

		/// <summary>
		/// Returns default when the key is absent, so a missing key and a stored default item look
		/// the same to the caller.
		/// </summary>
		public TItem TryGetValue(TKey key) => base.Contains(key) ? base[key] : default;
		/// <summary>
		/// The up-front check makes the call throw even for an empty sequence. If base.Add throws
		/// on a duplicate key, the items before it stay added.
		/// </summary>
		public void AddRange(IEnumerable<TItem> items)
		{
			if (IsReadOnly) throw new InvalidOperationException("Collection is ReadOnly");
			foreach (TItem item in items)
			{
				base.Add(item);
			}
		}

		/// <summary>
		/// Builds a new Dictionary with the default key comparer, not the collection's comparer;
		/// the initial capacity is raised to 1 when the collection is empty.
		/// </summary>
		public Dictionary<TKey, TItem> ToDictionary()
		{
			int count = Count;
			if (count <= 0) count = 1;
			Dictionary<TKey, TItem> d = new Dictionary<TKey, TItem>(count);
			foreach (TItem i in this)
			{
				d.Add(GetKey(i), i);
			}

			return d;
		}

		/// <summary>
		/// Adapter that exposes the collection as IDictionary; it stores nothing itself, and every
		/// member forwards to the wrapped collection, deriving keys from items through GetKey.
		/// </summary>
		private class genericKeyedCollectionDictionary : IDictionary<TKey, TItem>
		{
			private readonly GenericKeyedCollection<TKey, TItem> collection;

			private genericKeyedCollectionDictionary() { }

			public genericKeyedCollectionDictionary(GenericKeyedCollection<TKey, TItem> collection)
			{
				this.collection = collection;
			}
			#region IDictionary<TKey,TItem> Members

			/// <summary>
			/// The key argument is ignored: Add(k, v) stores v under GetKey(v), even when that
			/// differs from k.
			/// </summary>
			void IDictionary<TKey, TItem>.Add(TKey key, TItem value)
			{
				if (collection.IsReadOnly) throw new InvalidOperationException("Collection is ReadOnly");
				collection.Add(value);
			}

			bool IDictionary<TKey, TItem>.ContainsKey(TKey key)
			{
				return collection.ContainsKey(key);
			}

			ICollection<TKey> IDictionary<TKey, TItem>.Keys
			{
				get { return collection.Keys; }
			}

			bool IDictionary<TKey, TItem>.Remove(TKey key)
			{
				if (collection.IsReadOnly) throw new InvalidOperationException("Collection is ReadOnly");
				return collection.Remove(key);
			}

			bool IDictionary<TKey, TItem>.TryGetValue(TKey key, out TItem value)
			{
				return collection.TryGetValue(key, out value);
			}

			/// <summary>
			/// Returns the collection itself, so the values view is live.
			/// </summary>
			ICollection<TItem> IDictionary<TKey, TItem>.Values
			{
				get { return collection; }
			}

			TItem IDictionary<TKey, TItem>.this[TKey key]
			{
				get
				{
					return collection[key];
				}
				// Adds value only when key is absent; when the key is present the existing item
				// stays as it is. The stored key is again derived from value, not taken from key.
				set
				{
					if (collection.IsReadOnly) throw new InvalidOperationException("Collection is ReadOnly");
					if (!collection.ContainsKey(key)) collection.Add(value);
				}
			}

			#endregion

			#region ICollection<KeyValuePair<TKey,TItem>> Members

			void ICollection<KeyValuePair<TKey, TItem>>.Add(KeyValuePair<TKey, TItem> item)
			{
				if (collection.IsReadOnly) throw new InvalidOperationException("Collection is ReadOnly");
				collection.Add(item.Value);
			}

			void ICollection<KeyValuePair<TKey, TItem>>.Clear()
			{
				if (collection.IsReadOnly) throw new InvalidOperationException("Collection is ReadOnly");
				collection.Clear();
			}

			/// <summary>
			/// Only the pair's key is checked; its value is not compared.
			/// </summary>
			bool ICollection<KeyValuePair<TKey, TItem>>.Contains(KeyValuePair<TKey, TItem> item)
			{
				return collection.ContainsKey(item.Key);
			}

			void ICollection<KeyValuePair<TKey, TItem>>.CopyTo(KeyValuePair<TKey, TItem>[] array, int arrayIndex)
			{
				int count = collection.Count;
				for (int i = 0; i < count; i++)
				{
					TItem item = collection.GetValueByIndex(i);
					array[arrayIndex + i] = new KeyValuePair<TKey, TItem>(collection.GetKey(item), item);
				}
			}

			int ICollection<KeyValuePair<TKey, TItem>>.Count
			{
				get { return collection.Count; }
			}

			bool ICollection<KeyValuePair<TKey, TItem>>.IsReadOnly
			{
				get { return collection.IsReadOnly; }
			}

			/// <summary>
			/// Removes the pair's value through the collection's item-based Remove; the pair's key
			/// is not consulted.
			/// </summary>
			bool ICollection<KeyValuePair<TKey, TItem>>.Remove(KeyValuePair<TKey, TItem> item)
			{
				if (collection.IsReadOnly) throw new InvalidOperationException("Collection is ReadOnly");
				return collection.Remove(item.Value);
			}

			#endregion

			#region IEnumerable<KeyValuePair<TKey,TItem>> Members

			/// <summary>
			/// Pairs are built lazily per item during enumeration, so they follow the collection's
			/// current contents and order.
			/// </summary>
			IEnumerator<KeyValuePair<TKey, TItem>> IEnumerable<KeyValuePair<TKey, TItem>>.GetEnumerator()
			{
				return collection.Select(item => new KeyValuePair<TKey, TItem>(collection.GetKey(item), item)).GetEnumerator();
			}

			#endregion

			#region IEnumerable Members

			System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
			{
				return ((IEnumerable<KeyValuePair<TKey, TItem>>)this).GetEnumerator();
			}

			#endregion
		}

		public IDictionary<TKey, TItem> GetIDictionary()
		{
			return new genericKeyedCollectionDictionary(this);
		}

		#region Lock methods
		/// <summary>
		/// Collection&lt;T&gt; routes Add, Insert, Remove, RemoveAt, Clear and the int indexer
		/// setter through these four hooks, so each check here blocks that whole family of public
		/// calls.
		/// </summary>
		protected override void ClearItems()
		{
			if (IsReadOnly) throw new InvalidOperationException("Collection is ReadOnly");
			base.ClearItems();
		}

		protected override void InsertItem(int index, TItem item)
		{
			if (IsReadOnly) throw new InvalidOperationException("Collection is ReadOnly");
			base.InsertItem(index, item);
		}

		protected override void RemoveItem(int index)
		{
			if (IsReadOnly) throw new InvalidOperationException("Collection is ReadOnly");
			base.RemoveItem(index);
		}

		protected override void SetItem(int index, TItem item)
		{
			if (IsReadOnly) throw new InvalidOperationException("Collection is ReadOnly");
			base.SetItem(index, item);
		} 
		#endregion

		/// <summary>
		/// The item list is trimmed when it is a List&lt;T&gt;. The lookup dictionary is null until
		/// the base class creates it and is trimmed only when present. Any other storage type
		/// throws NotImplementedException.
		/// </summary>
		public void TrimExcess()
		{
			if (this.Items is List<TItem> list) list.TrimExcess();
			else throw new NotImplementedException();
			if (this.Dictionary != null)
			{
				if (this.Dictionary is Dictionary<TKey, TItem> dict) dict.TrimExcess();
				else throw new NotImplementedException();
			}
		}

		/// <summary>
		/// Example: two items with keys 1 and 2 produce the line "GenericKeyedCollection Count=2",
		/// then one line per item in position order, such as "1 =&gt; " followed by the item's
		/// ToString().
		/// </summary>
		public override string ToString()
		{
			StringBuilder result = new StringBuilder();
			int count = this.Count;
			result.Append("GenericKeyedCollection Count=");
			result.Append(count);
			result.AppendLine();
			for(int i=0; i< count; i++)
			{
				result.Append( GetKeyForItem(this[i]));
				result.Append(" => ");
				result.AppendLine(this[i].ToString());
			}
			return result.ToString();
		}

		/// <summary>
		/// Unlike the public single-argument TryGetValue, this interface form reports absence
		/// through its bool result.
		/// </summary>
		bool IGenericKeyedCollection<TKey, TItem>.TryGetValue(TKey key, out TItem item) => base.TryGetValue(key, out item);

		TItem IGenericKeyedCollectionRead<TKey, TItem>.this[TKey key] => base[key];
	
		IEqualityComparer<TKey> IGenericKeyedCollectionRead<TKey, TItem>.Comparer => base.Comparer;
		bool IGenericKeyedCollectionRead<TKey, TItem>.Contains(TKey key) => base.Contains(key);

		bool IGenericKeyedCollectionWrite<TKey, TItem>.Remove(TKey key) => base.Remove(key);  
	}
}
