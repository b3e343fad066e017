/*
 * Stores date-ranged items in a hash dictionary keyed by one DateTime per item, and on each query
 * returns the items whose range overlaps a time window, sorted at that moment. Add, Remove and
 * Clear each raise a version number. The nested enumerator records that number when it is
 * constructed, takes a sorted snapshot through GetItemsFromTo on its first MoveNext, and throws if
 * the number has changed since. foreach and CopyTo both go through that enumerator over the full
 * minDate to maxDate window.
 */
using System.Collections;

namespace SyviRo.Utils;

public sealed class DateTimeDictionaryDict<TValue> : IDateTimeDictionary<TValue> where TValue : IDateTimeDictionaryItem
{
	private class DateTimeDictionaryDictEnumerator<TValue2> : IEnumerator<TValue2>, IEnumerator, IDisposable, IEnumerable<TValue2>, IEnumerable where TValue2 : IDateTimeDictionaryItem
	{
		private readonly DateTimeDictionaryDict<TValue2> dictionary;

		/// <summary>
		/// Captured in the constructor, not in GetEnumerator, so an instance returned by
		/// GetInterval already throws if the collection changes before the loop starts.
		/// </summary>
		private readonly int version;

		private List<TValue2> result;

		private int currentIndex = -1;

		private readonly DateTime from = DateTimeDictionary.minDate;

		private readonly DateTime to = DateTimeDictionary.maxDate;

		public TValue2 Current => result[currentIndex];

		object IEnumerator.Current => Current;

		public void Dispose()
		{
		}

		public bool MoveNext()
		{
			if (version != dictionary.Version)
			{
				throw new ApplicationException("DateTimeDictionary2 - collection was changed in foreach cyklu");
			}
			// Index -1 means no pass is running, which is the case after construction, Reset or a
			// finished pass, so the snapshot is taken here; on an empty result the index stays -1.
			if (currentIndex == -1)
			{
				result = dictionary.GetItemsFromTo(from, to);
				if (result.Count == 0)
				{
					result = null;
					return false;
				}
				currentIndex = 0;
				return true;
			}
			if (result.Count > currentIndex + 1)
			{
				currentIndex++;
				return true;
			}
			// Going back to -1 makes a later MoveNext on the same instance query again and start a
			// new pass instead of reading past the end.
			currentIndex = -1;
			return false;
		}

		public void Reset()
		{
			result = null;
			currentIndex = -1;
		}

		public IEnumerator<TValue2> GetEnumerator()
		{
			Reset();
			return this;
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			Reset();
			return this;
		}

		public override string ToString() => GetType().Name + " count " + dictionary.Count;

		public DateTimeDictionaryDictEnumerator(DateTimeDictionaryDict<TValue2> _dictionary)
			: this(_dictionary, DateTimeDictionary.minDate, DateTimeDictionary.maxDate)
		{
		}

		public DateTimeDictionaryDictEnumerator(DateTimeDictionaryDict<TValue2> _dictionary, DateTime _from, DateTime _to)
		{
			dictionary = _dictionary;
			from = _from;
			to = _to;
			version = dictionary.Version;
		}
	}

	private int version;

	private readonly DateTimeDictionarySortType sortType;

	private readonly Dictionary<DateTime, TValue> items;

	private int count;

	public int Count => count;

	public bool Add(TValue _value)
	{
		bool result = false;
		// Raised before the duplicate check, so even a rejected Add invalidates open enumerators;
		// a second item with the same key returns false and is not stored.
		version++;
		DateTime key = GetKey(_value);
		if (!items.ContainsKey(key))
		{
			items.Add(key, _value);
			count++;
			result = true;
		}
		return result;
	}

	public bool Remove(TValue _value)
	{
		bool result = false;
		version++;
		DateTime key = GetKey(_value);
		if (items.Remove(key))
		{
			count--;
			result = true;
		}
		return result;
	}

	public bool ContainsKey(DateTime _value) => items.ContainsKey(_value);

	public void CopyTo(TValue[] array, int fromIndex)
	{
		// num counts items in enumeration order and num2 is the write slot, so fromIndex skips
		// source items and the array is always filled from index 0: with 5 items and fromIndex 2,
		// items 3 to 5 land in array[0..2].
		int num = 0;
		int num2 = 0;
		foreach (TValue item in this)
		{
			if (num >= fromIndex)
			{
				array[num2++] = item;
			}
			num++;
		}
	}

	public TValue GetValue(DateTime _value)
	{
		if (items.TryGetValue(_value, out var value))
		{
			return value;
		}
		return default(TValue);
	}

	public List<TValue> GetItemsFromTo(DateTime from, DateTime to)
	{
		List<TValue> result = new List<TValue>();
		foreach (TValue value in items.Values)
		{
			// An item is kept when its range overlaps the window, with touching ends counting as
			// overlap: an item from 10:00 to 11:00 matches a window from 11:00 to 12:00.
			if (value.EndDateTime >= from && value.StartDateTime <= to)
			{
				result.Add(value);
			}
		}
		// Ascending sorts by StartDateTime ascending; every other sort type sorts by EndDateTime
		// descending.
		List<TValue> list = ((sortType != DateTimeDictionarySortType.Ascending) ? result.OrderByDescending((TValue x) => x.EndDateTime).ToList() : result.OrderBy((TValue x) => x.StartDateTime).ToList());
		return list;
	}

	public IEnumerable<TValue> GetInterval(DateTime from, DateTime to)
	{
		return new DateTimeDictionaryDictEnumerator<TValue>(this, from, to);
	}

	public void Clear()
	{
		version++;
		items.Clear();
		count = 0;
	}

	public int Version => version;

	public DateTimeDictionarySortType SortType => sortType;

	public DateTimeDictionaryDict(DateTimeDictionarySortType _sortType)
	{
		sortType = _sortType;
		items = new Dictionary<DateTime, TValue>();
	}

	IEnumerator IEnumerable.GetEnumerator()
	{
		return new DateTimeDictionaryDictEnumerator<TValue>(this);
	}

	IEnumerator<TValue> IEnumerable<TValue>.GetEnumerator()
	{
		return new DateTimeDictionaryDictEnumerator<TValue>(this);
	}

	public DateTime GetKey(TValue value)
	{
		// Two items that share this key cannot both be stored, even if their other ends differ.
		return (sortType != DateTimeDictionarySortType.Descending) ? value.StartDateTime : value.EndDateTime;
	}

	public override string ToString() => GetType().Name + " count " + Count;
}
