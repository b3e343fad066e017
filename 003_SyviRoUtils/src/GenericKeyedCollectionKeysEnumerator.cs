/*
 * Walks a GenericKeyedCollectionKeys view by position and reads each key from the live view on
 * every Current access, without taking a snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SyviRo.Utils
{
	public sealed class GenericKeyedCollectionKeysEnumerator<TKey, TItem> : IEnumerator<TKey>
	{
		public GenericKeyedCollectionKeys<TKey, TItem> Parent = null;

		private int currentIndex = -1;

		GenericKeyedCollectionKeysEnumerator()
		{ }
		public GenericKeyedCollectionKeysEnumerator(GenericKeyedCollectionKeys<TKey, TItem> parent)
		{
			Parent = parent;
		}

		#region IEnumerator<TKey> Members

		public TKey Current
		{
			get
			{
				return Parent[currentIndex];
			}
		}

		/// <summary>
		/// Clearing Parent makes any later Current or MoveNext call fail with a null reference.
		/// </summary>
		public void Dispose()
		{
			Parent = null;			
		}

		#endregion
		#region IEnumerator Members

		object System.Collections.IEnumerator.Current
		{
			get { return Parent[currentIndex]; }
		}

		/// <summary>
		/// The first check stops the index at Count. With Count 2 the index goes 0, 1, 2 and the
		/// calls return true, true, false; later calls return false without moving further.
		/// </summary>
		public bool MoveNext()
		{
			if (currentIndex >= Parent.Count) return false;
			currentIndex++;
			if (currentIndex == Parent.Count) return false;
			return true;
		}

		public void Reset()
		{
			currentIndex = -1;
		}

		#endregion
	}
}
