/*
 * Presents the keys of a GenericKeyedCollection as a read-only IList view. It keeps only a
 * reference to the parent and derives each key on demand by passing the item at a position through
 * the parent's key delegate. Writes throw NotImplementedException. Enumeration goes through
 * GenericKeyedCollectionKeysEnumerator, which reads this view by index.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SyviRo.Utils
{
	public class GenericKeyedCollectionKeys<TKey, TItem> : IList<TKey>
	{
		/// <summary>
		/// Copies the current keys into a new list on every read.
		/// </summary>
		public List<TKey> ItemList => this.ToList();
		public GenericKeyedCollection<TKey, TItem> ParentCollection = null;

		GenericKeyedCollectionKeys()
		{
		}
		
		public GenericKeyedCollectionKeys(GenericKeyedCollection<TKey, TItem> parentCollection)
		{
			ParentCollection = parentCollection;
		}

		#region IList<TKey> Members

		/// <summary>
		/// Resolves the key to its stored item, then searches the parent linearly for that item's
		/// position.
		/// </summary>
		public int IndexOf(TKey item)
		{
			
			if(ParentCollection.TryGetValue(item, out TItem val))
				return ParentCollection.IndexOf(val);
			else
			{
				return -1;
			}
		}

		public void Insert(int index, TKey item)
		{
			throw new NotImplementedException();
		}

		public void RemoveAt(int index)
		{
			throw new NotImplementedException();
		}

		public TKey this[int index]
		{
			get
			{
				return ParentCollection.GetKey(ParentCollection[index]);
			}
			set
			{
				throw new NotImplementedException();
			}
		}

		#endregion


		#region ICollection<TKey> Members

		public void Add(TKey item)
		{
			throw new NotImplementedException();
		}

		public void Clear()
		{
			throw new NotImplementedException();
		}

		public bool Contains(TKey item)
		{
			return ParentCollection.ContainsKey(item);
		}

		/// <summary>
		/// Writes keys in parent order starting at arrayIndex, each derived through the indexer
		/// above.
		/// </summary>
		public void CopyTo(TKey[] array, int arrayIndex)
		{
			int cCount = ParentCollection.Count;
			for (int i = 0; i < cCount; i++)
			{
				array[i + arrayIndex] = this[i];
			}
		}

		public int Count => ParentCollection.Count;

		public bool IsReadOnly => true;

		public bool Remove(TKey item)
		{
			throw new NotImplementedException();
		}

		#endregion

		#region IEnumerable<TKey> Members

		public IEnumerator<TKey> GetEnumerator()
		{
			return new GenericKeyedCollectionKeysEnumerator<TKey, TItem>(this);
		}

		#endregion

		#region IEnumerable Members

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return new GenericKeyedCollectionKeysEnumerator<TKey, TItem>(this);
		}

		#endregion
	}
}
