/*
 * Stores items that each carry a start and an end time in a tree of years, months and days, with a
 * sorted linked list of items in each day. Items are ordered by start time, or by end time when
 * the sort type is Descending. The tree can list all items in key order or only those that overlap
 * a time range. The root keeps a SortedDictionary of year nodes, and each lower node descends by
 * one date part. Item walks cross day, month and year borders by climbing through parent
 * GetNext/GetPrev calls. Every Add, Remove and Clear bumps a version counter that the nested
 * enumerator checks. The item starting at DateTimeDictionary.minDate and the item ending at
 * DateTimeDictionary.maxDate are held apart in minDate/maxDate and left out of MaxMinutes, so
 * range enumeration inserts them itself.
 */
using System.Collections;
using System.Text;

namespace SyviRo.Utils;

/// <summary>
/// The root node gets no owner, no parent and index -1 from its base constructor. It overrides
/// every lookup and navigation method, so the base parts array is never used here.
/// </summary>
public class DateTimeDictionaryTree<TValue> : DateTimeDictionaryTreeBase<TValue>, IDateTimeDictionary<TValue>, IEnumerable<TValue>
	where TValue : IDateTimeDictionaryItem
{
	public DateTimeDictionaryTree(
		DateTimeDictionarySortType _sortType) : base(null, null, -1)
	{
		sortType = _sortType;
	}

	private readonly DateTimeDictionarySortType sortType;
	private readonly SortedDictionary<int, DateTimeDictionaryTreeYear<TValue>> years = new();
	private int version = 0;
	/// <summary>
	/// Longest duration, in whole truncated minutes, among items that are not min/max sentinels. It
	/// only grows until the tree is empty again, so it is an upper bound that widens range seeks.
	/// </summary>
	private int maxMinutes = 0;
	private readonly bool doCheck = false;
	/// <summary>
	/// Node of the one item whose start equals DateTimeDictionary.minDate and node of the one item
	/// whose end equals DateTimeDictionary.maxDate; a single item can be both.
	/// </summary>
	private DateTimeDictionaryTreeItem<TValue> minDate = null;
	private DateTimeDictionaryTreeItem<TValue> maxDate = null;

	public override bool Add(TValue _value)
	{
		version++;

		DateTime key = GetKey(_value);
		bool ok = false;

		// Only the year is chosen here. The year, month and day nodes below descend by the same
		// key, so the key that GetKey picks for the sort type decides where the item lands.
		if (!years.TryGetValue(key.Year, out DateTimeDictionaryTreeYear<TValue>? year))
		{
			year = new DateTimeDictionaryTreeYear<TValue>(this, this, key.Year);
			years.Add(key.Year, year);
		}

		// year.Add returns false when the day list already holds an item with the same key. Then
		// only the version changes.
		if (year.Add(_value))
		{
			bool minMax = false;
			// A second item that starts at the minimum sentinel or ends at the maximum sentinel
			// raises an exception. One item with both sentinel ends fills both references. The
			// check on this line stops such an item when a maxDate item is already stored.
			if (_value.StartDateTime == DateTimeDictionary.minDate)
			{
				if (minDate != null) throw new ApplicationException("DateTimeDictionaryTree: minDate already exists");
				if (_value.EndDateTime == DateTimeDictionary.maxDate && maxDate != null) throw new ApplicationException("DateTimeDictionaryTree: maxDate already exists");
				minDate = GetItemValue(key);
				minMax = true;
			}

			if (_value.EndDateTime == DateTimeDictionary.maxDate)
			{
				if (maxDate != null) throw new ApplicationException("DateTimeDictionaryTree: maxDate already exists");
				maxDate = GetItemValue(key);
				minMax = true;
			}

			// Sentinel items stay out of maxMinutes; the enumerator reaches them through
			// minDate/maxDate instead of through the widened seek.
			if (!minMax)
			{
				setMaxMinutes(_value);
			}
			count++;
			ok = true;
		}

		check();
		return ok;
	}

	public override bool Remove(TValue _value)
	{
		version++;

		DateTime key = GetKey(_value);
		int yearKey = key.Year;

		bool ok = false;
		// Day lists compare keys only, so any value with the same key as a stored item removes
		// that stored item.
		if (years.TryGetValue(yearKey, out DateTimeDictionaryTreeYear<TValue> year))
		{
			if (year.Remove(_value))
			{
				// Empty years are dropped, so GetFirst, GetLast and the year scans never land on a
				// year without items. Emptied months and days stay allocated with count zero.
				if (year.Count == 0)
				{
					years.Remove(yearKey);
				}

				if (_value.StartDateTime == DateTimeDictionary.minDate)
				{
					minDate = null;
				}
				if (_value.EndDateTime == DateTimeDictionary.maxDate)
				{
					maxDate = null;
				}

				count--;

				// maxMinutes is reset only when the tree becomes empty; otherwise it keeps the
				// largest span added since then.
				if (count == 0)
				{
					maxMinutes = 0;
				}

				ok = true;
			}
		}

		check();
		return ok;
	}

	public override bool ContainsKey(DateTime _value)
	{
		DateTimeDictionaryTreeItem<TValue> founded = GetItemValue(_value);
		return founded != null;
	}

	/// <summary>
	/// _value is matched against each item's key: its end time under Descending sort, its start
	/// time otherwise. Returns default(TValue) when there is no match.
	/// </summary>
	public TValue GetValue(DateTime _value)
	{
		DateTimeDictionaryTreeItem<TValue> founded = GetItemValue(_value);

		return founded == null ? default(TValue) : founded.Value;
	}

	/// <summary>
	/// fromIndex counts items in enumeration order to skip; it is not a position in array. The
	/// remaining items are written from array[0], so the array needs room for Count minus fromIndex
	/// items or the write throws IndexOutOfRangeException.
	/// </summary>
	public void CopyTo(TValue[] array, int fromIndex)
	{
		int index = 0;
		int outPos = 0;

		foreach (TValue item in this)
		{
			if (index >= fromIndex)
			{
				array[outPos++] = item;
			}
			index++;
		}
	}

	/// <summary>
	/// Runs the range enumeration to the end at once. Later changes to the tree do not affect the
	/// returned list.
	/// </summary>
	public List<TValue> GetItemsFromTo(DateTime from, DateTime to)
	{
		List<TValue> ret = new();

		foreach (TValue found in GetInterval(from, to))
		{
			ret.Add(found);
		}

		return ret;
	}

	/// <summary>
	/// Returns a lazy sequence of items overlapping [from, to], both ends inclusive. Each
	/// enumeration takes its own version snapshot and throws if the tree changes during it.
	/// </summary>
	public IEnumerable<TValue> GetInterval(DateTime from, DateTime to)
	{
		return new DateTimeDictionaryTreeEnumerator<TValue>(this, from, to);
	}

	public void Clear()
	{
		version++;

		years.Clear();
		count = 0;
		maxMinutes = 0;
		minDate = null;
		maxDate = null;

		check();
	}

	public int Version { get => version; }
	public int MaxMinutes { get => maxMinutes; }
	public DateTimeDictionarySortType SortType { get => sortType; }
	public bool DoCheck { get => doCheck; }

	/// <summary>
	/// Example: with Descending sort, an item from 10:00 to 11:30 is keyed and found at 11:30; with
	/// any other sort type it is keyed at 10:00.
	/// </summary>
	public DateTime GetKey(TValue value)
	{
		return sortType == DateTimeDictionarySortType.Descending ? value.EndDateTime : value.StartDateTime;
	}

	private void setMaxMinutes(TValue _value)
	{
		// TotalMinutes is truncated, so 89.9 minutes counts as 89. The enumerator adds one minute
		// to its seek margin to cover this.
		int minutes = (int)(_value.EndDateTime - _value.StartDateTime).TotalMinutes;
		maxMinutes = Math.Max(maxMinutes, minutes);
	}

	public override DateTimeDictionaryTreeItem<TValue> GetItemValue(DateTime _value)
	{
		int yearKey = _value.Year;

		if (years.TryGetValue(yearKey, out DateTimeDictionaryTreeYear<TValue> year))
		{
			return year.GetItemValue(_value);
		}

		return null;
	}

	public override DateTimeDictionaryTreeItem<TValue> GetFirst()
	{
		if (count == 0)
		{
			return null;
		}
		else
		{
			// count > 0 means at least one year exists, because Remove drops empty years.
			int minKey = years.Keys.Min();
			DateTimeDictionaryTreeYear<TValue> year = years[minKey];
			return year.GetFirst();
		}
	}

	public override DateTimeDictionaryTreeItem<TValue> GetLast()
	{
		if (count == 0)
		{
			return null;
		}
		else
		{
			// Despite its name, minKey holds the latest year here.
			int minKey = years.Keys.Max();
			DateTimeDictionaryTreeYear<TValue> year = years[minKey];
			return year.GetLast();
		}
	}

	/// <summary>
	/// Finds the item with the greatest key at or before _value. Inside the date's own year the
	/// search descends, and it climbs back through GetPrev when that year has nothing earlier.
	/// Otherwise the last item of the nearest earlier year is taken.
	/// </summary>
	public override DateTimeDictionaryTreeItem<TValue> GetNearestBefore(DateTime _value)
	{
		int yearKey = _value.Year;

		if (years.TryGetValue(yearKey, out DateTimeDictionaryTreeYear<TValue> year))
		{
			return year.GetNearestBefore(_value);
		}
		else
		{
			// years.Reverse() walks from the latest year down, so the first year below yearKey is
			// the nearest one.
			foreach (var pair in years.Reverse())
			{
				if (pair.Key < yearKey)
				{
					return pair.Value.GetLast();
				}
			}
			return null;
		}
	}

	public override DateTimeDictionaryTreeItem<TValue> GetNearestAfter(DateTime _value)
	{
		int yearKey = _value.Year;

		if (years.TryGetValue(yearKey, out DateTimeDictionaryTreeYear<TValue> year))
		{
			return year.GetNearestAfter(_value);
		}
		else
		{
			foreach (var pair in years)
			{
				if (pair.Key > yearKey)
				{
					return pair.Value.GetFirst();
				}
			}
			return null;
		}
	}

	/// <summary>
	/// Called by a year that has no later items, with its year number. Returns the first item of
	/// the next later year, or null at the end of the tree.
	/// </summary>
	public override DateTimeDictionaryTreeItem<TValue> GetNext(int _parentIndex)
	{
		foreach (var pair in years)
		{
			if (pair.Key > _parentIndex)
			{
				return pair.Value.GetFirst();
			}
		}
		return null;
	}

	/// <summary>
	/// Mirror of GetNext: returns the last item of the nearest earlier year, or null before the
	/// first item.
	/// </summary>
	public override DateTimeDictionaryTreeItem<TValue> GetPrev(int _parentIndex)
	{
		foreach (var pair in years.Reverse())
		{
			if (pair.Key < _parentIndex)
			{
				return pair.Value.GetLast();
			}
		}
		return null;
	}

	public override string ToString()
	{
		return GetType().Name + " count " + this.Count.ToString();
	}

	public string ToStringItems()
	{
		StringBuilder sb = new StringBuilder();

		// Uses the full-range enumerator, so the version check also applies here.
		var ie = new DateTimeDictionaryTreeEnumerator<TValue>(this);
		using (ie)
		{
			while (ie.MoveNext())
			{
				TValue item = ie.Current;
				sb.AppendLine(item.ToString());
			}
		}

		return sb.ToString();
	}

	/// <summary>
	/// When doCheck is set, walks the whole tree and throws if start times are not strictly
	/// increasing from the minDate sentinel, or if the number of items walked differs from count.
	/// </summary>
	public void check()
	{
		if (!doCheck) return;

		DateTime prevDT = DateTimeDictionary.minDate;

		int longCount = 0;
		foreach (TValue item in this)
		{
			longCount++;
			if (item.StartDateTime <= prevDT)
			{
				throw new ApplicationException("DateTimeDictionary.check - item " + item.StartDateTime.ToString("HH:mm:ss") + " is not sorted");
			}
			prevDT = item.StartDateTime;
		}

		if (longCount != count)
		{
			throw new ApplicationException("DateTimeDictionary.check - count " + longCount.ToString() + " <> " + count.ToString());
		}
	}

	IEnumerator IEnumerable.GetEnumerator()
	{
		return new DateTimeDictionaryTreeEnumerator<TValue>(this);
	}

	IEnumerator<TValue> IEnumerable<TValue>.GetEnumerator()
	{
		return new DateTimeDictionaryTreeEnumerator<TValue>(this);
	}

	/// <summary>
	/// Acts both as the enumerator and as a sequence that can be enumerated again, since
	/// GetEnumerator hands out a fresh enumerator with the same range. currentItem is the node last
	/// returned. nextItem holds a node put on hold while a sentinel item is emitted before it.
	/// </summary>
	public class DateTimeDictionaryTreeEnumerator<TValue2> : IEnumerator<TValue2>, IEnumerable<TValue2> where TValue2 : IDateTimeDictionaryItem
	{
		private readonly DateTimeDictionaryTree<TValue2> dictionary;
		/// <summary>
		/// Version of the tree when this enumerator was created; MoveNext compares against it.
		/// </summary>
		private readonly int version;
		private DateTimeDictionaryTreeItem<TValue2> currentItem = null;
		private DateTimeDictionaryTreeItem<TValue2> nextItem = null;
		private readonly DateTime from = DateTimeDictionary.minDate;
		private readonly DateTime to = DateTimeDictionary.maxDate;
		/// <summary>
		/// lastWasMin/lastWasMax mean the previous step emitted a sentinel reached by a jump, so
		/// the next step jumps to the range seek point instead of stepping from the sentinel node.
		/// wasMin/wasMax keep a sentinel from being emitted twice. hasToBeMin/hasToBeMax mean the
		/// sentinel overlaps the range and must appear.
		/// </summary>
		private bool lastWasMin = false;
		private bool lastWasMax = false;
		private bool wasMin = false;
		private bool wasMax = false;
		private bool hasToBeMin = false;
		private bool hasToBeMax = false;

		public TValue2 Current => currentItem.Value;

		object IEnumerator.Current => Current;

		public DateTimeDictionaryTreeEnumerator(DateTimeDictionaryTree<TValue2> _dictionary) : this(_dictionary, DateTimeDictionary.minDate, DateTimeDictionary.maxDate) { }
		public DateTimeDictionaryTreeEnumerator(DateTimeDictionaryTree<TValue2> _dictionary, DateTime _from, DateTime _to)
		{
			dictionary = _dictionary;
			from = _from;
			to = _to;
			version = dictionary.Version;
		}

		public void Dispose()
		{
		}

		public bool MoveNext()
		{
			if (version != dictionary.Version)
			{
				throw new ApplicationException("DateTimeDictionary - collection was changed in foreach cyklu");
			}

			// fromIsMin is true when a real lower bound was given, and toIsMax when a real upper
			// bound was given. With neither, no filtering runs and every item is returned.
			bool fromIsMin = from != DateTimeDictionary.minDate;
			bool toIsMax = to != DateTimeDictionary.maxDate;

			// Computed on the first step of a bounded walk. A node that is both sentinels counts
			// only as min.
			if (currentItem == null && (fromIsMin || toIsMax))
			{
				hasToBeMin = dictionary.minDate != null && itemIsOk(dictionary.minDate.Value.StartDateTime, dictionary.minDate.Value.EndDateTime);
				hasToBeMax = dictionary.maxDate != null && dictionary.maxDate != dictionary.minDate && itemIsOk(dictionary.maxDate.Value.StartDateTime, dictionary.maxDate.Value.EndDateTime);
			}

			// Descending: keys are end times, and the walk runs from the greatest key to the
			// smallest.
			if (dictionary.SortType == DateTimeDictionarySortType.Descending)
			{
				if (currentItem == null)
				{
					if (toIsMax && dictionary.MaxMinutes != -1)
					{
						// The max sentinel has the greatest end key and lies outside the seek
						// window, so it is emitted first.
						if (hasToBeMax)
						{
							currentItem = dictionary.maxDate;
							lastWasMax = true;
							wasMax = true;
						}
						else
						{
							// An overlapping item starts at or before to and lasts less than
							// MaxMinutes + 1 minutes, so its end key is at most to + MaxMinutes +
							// 1. With to 12:00 and MaxMinutes 90, the walk starts at the greatest
							// end at or before 13:31 and passes over nothing that could overlap.
							currentItem = dictionary.GetNearestBefore(to.AddMinutes(dictionary.MaxMinutes + 1));
						}
					}
					else
					{
						currentItem = dictionary.GetLast();
					}
				}
				else
				{
					if (lastWasMax)
					{
						// After the max sentinel, the walk jumps to the seek point rather than
						// stepping on from the sentinel's place in the list.
						currentItem = dictionary.GetNearestBefore(to.AddMinutes(dictionary.MaxMinutes + 1));
						lastWasMax = false;
					}
					else if (nextItem != null)
					{
						currentItem = nextItem;
						nextItem = null;
					}
					else
					{
						currentItem = currentItem.GetPrev();
					}
				}

				// Step back until an item overlaps. Once an item ends before from, every later
				// item in this order ends earlier still, so the walk ends.
				while ((fromIsMin || toIsMax) && currentItem != null)
				{
					DateTime itemStart = currentItem.Value.StartDateTime;
					DateTime itemEnd = currentItem.Value.EndDateTime;
					if (itemIsOk(itemStart, itemEnd))
					{
						break;
					}
					else if (itemIsOutInverse(itemStart, itemEnd))
					{
						currentItem = null;
						break;
					}
					currentItem = currentItem.GetPrev();
				}

				// The min sentinel's end is not covered by MaxMinutes and can lie above the seek
				// start, so the walk may never reach it. If the walk does reach it, it is only
				// marked. If the current item ends earlier than the sentinel, the sentinel goes
				// first and the current item waits in nextItem. If the walk ran out, the sentinel
				// comes last.
				if (hasToBeMin && !wasMin && currentItem != null && currentItem == dictionary.minDate)
				{
					// one of this items
					wasMin = true;
				}
				else if (hasToBeMin && !wasMin && currentItem != null && dictionary.minDate != null && currentItem.Value.EndDateTime < dictionary.minDate.Value.EndDateTime)
				{
					// other has to be min
					nextItem = currentItem;
					currentItem = dictionary.minDate;
					wasMin = true;
				}
				else if (hasToBeMin && !wasMin && currentItem == null)
				{
					nextItem = null;
					currentItem = dictionary.minDate;
					lastWasMin = true;
					wasMin = true;
				}
			}
			else
			{
				// Ascending: keys are start times. An overlapping item ends at or after from and
				// lasts less than MaxMinutes + 1 minutes, so it starts after from minus that span.
				// With from 10:00 and MaxMinutes 30, the walk begins at the first start at or
				// after 09:29.
				if (currentItem == null)
				{
					if (fromIsMin && dictionary.MaxMinutes != -1)
					{
						if (dictionary.minDate != null && itemIsOk(dictionary.minDate.Value.StartDateTime, dictionary.minDate.Value.EndDateTime))
						{
							// The min sentinel's start is the smallest key and lies before the
							// seek point, so it is emitted first when it overlaps.
							currentItem = dictionary.minDate;
							lastWasMin = true;
							wasMin = true;
						}
						else
						{
							currentItem = dictionary.GetNearestAfter(from.AddMinutes((dictionary.MaxMinutes + 1) * -1));
						}
					}
					else
					{
						currentItem = dictionary.GetFirst();
					}
				}
				else
				{
					if (lastWasMin)
					{
						// After the min sentinel, the walk jumps to the seek point.
						currentItem = dictionary.GetNearestAfter(from.AddMinutes((dictionary.MaxMinutes + 1) * -1));
						lastWasMin = false;
					}
					else if (nextItem != null)
					{
						currentItem = nextItem;
						nextItem = null;
					}
					else
					{
						currentItem = currentItem.GetNext();
					}
				}

				// Step forward until an item overlaps. Once an item starts after to, every later
				// item does too, so the walk ends.
				while ((fromIsMin || toIsMax) && currentItem != null)
				{
					DateTime itemStart = currentItem.Value.StartDateTime;
					DateTime itemEnd = currentItem.Value.EndDateTime;
					if (itemIsOk(itemStart, itemEnd))
					{
						break;
					}
					else if (itemIsOut(itemStart, itemEnd))
					{
						currentItem = null;
						break;
					}
					currentItem = currentItem.GetNext();
				}

				// The max sentinel's span is not in MaxMinutes, so it can start before the seek
				// point and be skipped. It is placed in start order the same way the min sentinel
				// is placed in the descending branch.
				if (!wasMax && currentItem != null && dictionary.maxDate != null && currentItem == dictionary.maxDate)
				{
					// one of this items
					wasMax = true;
				}
				else if (hasToBeMax && !wasMax && currentItem != null && dictionary.maxDate != null && currentItem.Value.StartDateTime > dictionary.maxDate.Value.StartDateTime)
				{
					// other has to be max
					nextItem = currentItem;
					currentItem = dictionary.maxDate;
					wasMax = true;
				}
				else if (hasToBeMax && !wasMax && currentItem == null)
				{
					nextItem = null;
					currentItem = dictionary.maxDate;
					lastWasMax = true;
					wasMax = true;
				}
			}

			return currentItem != null;
		}

		public void Reset()
		{
			// Clearing currentItem makes the next MoveNext take the first-step path again.
			currentItem = null;
		}

		public IEnumerator<TValue2> GetEnumerator()
		{
			return new DateTimeDictionaryTreeEnumerator<TValue2>(dictionary, from, to);
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		public override string ToString()
		{
			return GetType().Name + " count " + dictionary.Count.ToString();
		}

		private bool itemIsOk(DateTime itemStartInterval, DateTime itemEndInterval)
		{
			// Inclusive overlap test. With the range 10:00 to 12:00, an item from 09:30 to 10:00
			// overlaps, and an item from 12:01 to 13:00 does not.
			return itemEndInterval >= from && itemStartInterval <= to;
		}

		private bool itemIsOut(DateTime itemStartInterval, DateTime itemEndInterval)
		{
			return itemStartInterval > to;
		}

		private bool itemIsOutInverse(DateTime itemStartInterval, DateTime itemEndInterval)
		{
			return itemEndInterval < from;
		}
	}
}
