/*
 * Holds date-ranged items in a SortedDictionary whose key order is itself the output order, so
 * overlap queries need no extra sorting. The key is the start time, or the end time with a
 * reversed comparer when the sort type is Descending. Changes raise a version number, which the
 * nested enumerator checks on every MoveNext against the value it recorded when built. The
 * enumerator takes its snapshot from GetItemsFromTo, and CopyTo reads through that enumerator.
 */
using System.Collections;

namespace SyviRo.Utils;

public class DateTimeDictionarySorted<TValue> : IDateTimeDictionary<TValue> where TValue : IDateTimeDictionaryItem
{
	private class DateTimeComparerInv : IComparer<DateTime>
	{
		/// <summary>
		/// The arguments are swapped so that later dates sort first.
		/// </summary>
		public int Compare(DateTime x, DateTime y) => DateTime.Compare(y, x);
	}

	/// <summary>
	/// Acts as both enumerable and enumerator and returns itself, reset, so each foreach starts
	/// over but two nested loops over one instance share the same position.
	/// </summary>
	private class DateTimeDictionarySortedEnumerator<TValue2> : IEnumerator<TValue2>, IEnumerator, IDisposable, IEnumerable<TValue2>, IEnumerable where TValue2 : IDateTimeDictionaryItem
	{
		private readonly DateTimeDictionarySorted<TValue2> dictionary;

		private readonly int version;

		private List<TValue2> result;

		/// <summary>
		/// Index -1 means no pass is running; the next MoveNext then takes a new snapshot.
		/// </summary>
		private int currentIndex = -1;

		private readonly DateTime from = DateTimeDictionary.minDate;

		private readonly DateTime to = DateTimeDictionary.maxDate;

		public TValue2 Current => result[currentIndex];

		object IEnumerator.Current => Current;

		public void Dispose()
		{
		}

		/// <summary>
		/// Throws on any Add, Remove or Clear made after construction, including a rejected Add. At
		/// the end of the list the index returns to -1 so a later call starts over.
		/// </summary>
		public bool MoveNext()
		{
			if (version != dictionary.Version)
			{
				throw new ApplicationException("DateTimeDictionary2 - collection was changed in foreach cyklu");
			}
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

		public DateTimeDictionarySortedEnumerator(DateTimeDictionarySorted<TValue2> _dictionary)
			: this(_dictionary, DateTimeDictionary.minDate, DateTimeDictionary.maxDate)
		{
		}

		public DateTimeDictionarySortedEnumerator(DateTimeDictionarySorted<TValue2> _dictionary, DateTime _from, DateTime _to)
		{
			dictionary = _dictionary;
			from = _from;
			to = _to;
			version = dictionary.Version;
		}
	}

	private int version;

	private readonly DateTimeDictionarySortType sortType;

	/// <summary>
	/// Left null unless the sort type is Descending; SortedDictionary then uses the default
	/// DateTime order.
	/// </summary>
	private readonly DateTimeComparerInv comparer;

	private readonly SortedDictionary<DateTime, TValue> items;

	private int count;

	public int Count => count;

	public bool Add(TValue _value)
	{
		bool result = false;
		// Raised even when the key already exists and nothing is stored.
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
		int num = 0;
		int num2 = 0;
		// Items come in key order; the first fromIndex of them are skipped and the rest are
		// written from array index 0.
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
		// A missing key gives default(TValue), which is null for reference types.
		return default(TValue);
	}

	public List<TValue> GetItemsFromTo(DateTime from, DateTime to)
	{
		List<TValue> result = new List<TValue>();
		// Values come in key order, so the result is already sorted: ascending by start, or
		// descending by end when the sort type is Descending. The filter keeps items whose range
		// touches or overlaps the window.
		foreach (TValue value in items.Values)
		{
			if (value.EndDateTime >= from && value.StartDateTime <= to)
			{
				result.Add(value);
			}
		}
		return result;
	}

	public IEnumerable<TValue> GetInterval(DateTime from, DateTime to)
	{
		return new DateTimeDictionarySortedEnumerator<TValue>(this, from, to);
	}

	public void Clear()
	{
		version++;
		items.Clear();
		count = 0;
	}

	public int Version => version;

	public DateTimeDictionarySortType SortType => sortType;

	public DateTimeDictionarySorted(DateTimeDictionarySortType _sortType)
	{
		sortType = _sortType;
		if (sortType == DateTimeDictionarySortType.Descending)
		{
			comparer = new DateTimeComparerInv();
		}
		// A null comparer is passed for non-Descending types.
		items = new SortedDictionary<DateTime, TValue>(comparer);
	}

	IEnumerator IEnumerable.GetEnumerator()
	{
		return new DateTimeDictionarySortedEnumerator<TValue>(this);
	}

	IEnumerator<TValue> IEnumerable<TValue>.GetEnumerator()
	{
		return new DateTimeDictionarySortedEnumerator<TValue>(this);
	}

	public DateTime GetKey(TValue value)
	{
		// Must match the comparer chosen in the constructor, so that the keys are sorted by the
		// same end that GetItemsFromTo relies on for its order.
		return (sortType != DateTimeDictionarySortType.Descending) ? value.StartDateTime : value.EndDateTime;
	}

	public override string ToString() => GetType().Name + " count " + Count;
}
