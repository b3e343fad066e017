/*
 * Indexes date-interval items both by a single key and by every calendar day they cover, so
 * overlap queries only visit the days in range. The key is the start time for ascending order and
 * the end time for descending order. A dictionary serves direct key lookup, and a sorted map of
 * day buckets, each sorted by key, serves range scans. Items starting at the global minimum or
 * ending at the global maximum go into two single-item slots instead of buckets, and the range
 * query merges them back in key order. A version counter, bumped by every mutation, lets
 * enumerators detect changes made during iteration.
 */
using System.Collections;
using System.Collections.Generic;

namespace SyviRo.Utils;

public class DateTimeDictionaryDays<TValue> : IDateTimeDictionary<TValue> where TValue : IDateTimeDictionaryItem
{
  private readonly DateTimeDictionarySortType              sortType;
  /// <summary>
  /// Null for ascending, which makes every day bucket use the default ascending comparer; the outer
  /// day map is always ascending.
  /// </summary>
  private readonly IComparer<DateTime>?                    comparer;
  /// <summary>
  /// One entry per key, so Add rejects a second item with the same key.
  /// </summary>
  private readonly Dictionary<DateTime, TValue>            items;
  /// <summary>
  /// Maps a date at midnight to the items whose span touches that day; an item spanning several
  /// days appears in each of those buckets.
  /// </summary>
  private readonly SortedDictionary<DateTime, SortedDictionary<DateTime, TValue>> days;

  private int count     = 0;
  private int version   = 0;

  /// <summary>
  /// Slots for the open-start and open-end items; one item open at both ends fills both slots.
  /// </summary>
  private TValue? minDate = default(TValue);
  private TValue? maxDate = default(TValue);

  public int                                                    Count    => count;

  public bool                                                   Add(TValue _value)
  {
    var result = false;
    // Incremented even when nothing is added, which still invalidates running enumerators.
    version++;
    var key = GetKey(_value);
    if (!items.ContainsKey(key))
    {
      var isCached = false;
      if (_value.StartDateTime == DateTimeDictionary.minDate)
      {
        if (minDate != null)
          throw new ApplicationException("DateTimeDictionaryDays: minDate already exists");
        // Checked before minDate is assigned, so a rejected item leaves both slots unchanged.
        if (_value.EndDateTime == DateTimeDictionary.maxDate && maxDate != null)
          throw new ApplicationException("DateTimeDictionaryDays: maxDate already exists");

        minDate = _value;
        isCached = true;
      }

      // An item just placed in the min slot also reaches here if it ends at the maximum date, and
      // then fills the max slot too.
      if (_value.EndDateTime == DateTimeDictionary.maxDate)
      {
        if (maxDate != null)
          throw new ApplicationException("DateTimeDictionaryDays: maxDate already exists");
        
        maxDate = _value;
        isCached = true;
      }

      items.Add(key, _value);
      // Slot items skip the buckets, since an open span would need a bucket for every day up to
      // its end or from its start. Example: 10 Jan 08:00 to 12 Jan 10:00 goes into buckets 10, 11
      // and 12 Jan.
      if (!isCached)
      {
        var dt = _value.StartDateTime.Date;
        var dtEnd = _value.EndDateTime.Date;
        for (; dt <= dtEnd; dt = dt.AddDays(1))
        {
          if (!days.TryGetValue(dt, out var actDay))
          {
            actDay = new SortedDictionary<DateTime, TValue>(comparer);
            days.Add(dt, actDay);
          }
          actDay.Add(key, _value);
        }
      }
      count++;
      result = true;
    }
    return result;
  }

  public bool                                                   Remove(TValue _value)
  {
    var result = false;
    version++;
    var key = GetKey(_value);
    // The key comes from the passed value, and the day walk below uses that value's dates to find
    // the buckets to clean.
    if (items.Remove(key))
    {
      var isCached = false;
      if (_value.StartDateTime == DateTimeDictionary.minDate)
      {
        minDate = default(TValue);
      }
      if (_value.EndDateTime == DateTimeDictionary.maxDate)
      {
        maxDate = default(TValue);
      }
      if (!isCached)
      {
        var dt = _value.StartDateTime.Date;
        var dtEnd = _value.EndDateTime.Date;
        for (; dt <= dtEnd; dt = dt.AddDays(1))
        {
          if (days.TryGetValue(dt, out var actDay))
          {
            actDay.Remove(key);
            // Empty buckets are dropped, so the day map holds only days with items and Min and Max
            // in the range query see real extents.
            if (actDay.Count == 0)
            {
              days.Remove(dt);
            }
          }
        }
      }
      count--;
      result = true;
    }
    return result;
  }

  public bool                                                   ContainsKey(DateTime _value)
  {
    return items.ContainsKey(_value);
  }

  /// <summary>
  /// Skips the first fromIndex items in enumeration order and writes the rest starting at array
  /// index 0. Example: items a, b, c, d with fromIndex 2 write c to array[0] and d to array[1].
  /// </summary>
  public void                                                   CopyTo(TValue[] array, int fromIndex)
  {
    var i = 0;
    var indexArray = 0;
    foreach (var val in this)
    {
      if (i >= fromIndex)
        array[indexArray++] = val;
      i++;
    }
  }

  /// <summary>
  /// Returns default for a missing key, which is null for reference types.
  /// </summary>
  public TValue?                                                GetValue(DateTime _value)
  {
    if (items.TryGetValue(_value, out var val))
    {
      return val;
    }
    else
      return default(TValue);
  }

  /// <summary>
  /// Returns, as a new list in key order, the items overlapping the closed range from to to; the
  /// list is empty when the dictionary is empty.
  /// </summary>
  public List<TValue>                                           GetItemsFromTo(DateTime from, DateTime to)
  {
    var result = new List<TValue>();
    if (count > 0)
    {
      // An item spanning several scanned days is met once per day; this set keeps only its first
      // occurrence.
      var duplicities = new Dictionary<DateTime, object?>();

      // A bound equal to a sentinel, or outside the years 1902 to 9998, is treated as open, and
      // the scan then runs to the first or last day holding items.
      var useFromDate = from != DateTimeDictionary.minDate && from.Year > 1901;
      var useToDate = to != DateTimeDictionary.maxDate && to.Year < 9999;

      // Min and Max throw on an empty sequence. This happens when count is positive but every
      // record sits only in the sentinel slots, so a single day is scanned instead.
      var fromDate = useFromDate ? from.Date : (days.Count > 0 ? days.Keys.Min() : (useToDate ? to.Date : DateTime.Today));
      var toDate = useToDate ? to.Date : (days.Count > 0 ? days.Keys.Max() : fromDate);

      // The open-end item has the latest end, so it comes first; days are then walked backwards
      // from the last day.
      if (sortType == DateTimeDictionarySortType.Descending)
      {
        if (maxDate != null && maxDate.EndDateTime >= from && maxDate.StartDateTime <= to)
        {
          result.Add(maxDate);
        }
        var minAdded = false;
        // The Equals test keeps an item that fills both slots from being listed twice.
        var useMinDate = minDate != null && !minDate.Equals(maxDate) && minDate.EndDateTime >= from && minDate.StartDateTime <= to;
        var dt = toDate;
        do
        {
          var actDay = getDayItems(dt);
          if (actDay != null)
          {
            foreach (var key in actDay)
            {
              // Overlap test with inclusive bounds: an item ending exactly at from, or starting
              // exactly at to, is included.
              if (key.Value.EndDateTime >= from && key.Value.StartDateTime <= to && !duplicities.ContainsKey(key.Key))
              {
                // The open-start item goes just before the first bucket item whose end is earlier
                // than its own, keeping descending end order; if none is earlier it is appended
                // after the loop.
                if (useMinDate && !minAdded && key.Value.EndDateTime < minDate!.EndDateTime)
                {
                  result.Add(minDate);
                  minAdded = true;
                }
                result.Add(key.Value);
                duplicities.Add(key.Key, null);
              }
            }
          }
          dt = dt.AddDays(-1);
        } while (dt >= fromDate);
        if (useMinDate && !minAdded)
        {
          result.Add(minDate!);
        }
      }
      else
      {
        // Mirrors the descending case: the open-start item leads, days are walked forward, and the
        // open-end item goes before the first item starting later than it. Items reaching into
        // fromDate from earlier days sit in its bucket sorted by start, so ascending start order
        // holds.
        if (minDate != null && minDate.EndDateTime >= from && minDate.StartDateTime <= to)
        {
          result.Add(minDate);
        }
        var maxAdded = false;
        var useMaxDate = maxDate != null && !maxDate.Equals(minDate) && maxDate.EndDateTime >= from && maxDate.StartDateTime <= to;
        var dt = fromDate;
        do
        {
          var actDay = getDayItems(dt);
          if (actDay != null)
          {
            foreach (var key in actDay)
            {
              if (key.Value.EndDateTime >= from && key.Value.StartDateTime <= to && !duplicities.ContainsKey(key.Key))
              {
                if (useMaxDate && !maxAdded && key.Value.StartDateTime > maxDate!.StartDateTime)
                {
                  result.Add(maxDate);
                  maxAdded = true;
                }
                result.Add(key.Value);
                duplicities.Add(key.Key, null);
              }
            }
          }
          dt = dt.AddDays(1);
        } while (dt <= toDate);
        if (useMaxDate && !maxAdded)
        {
          result.Add(maxDate!);
        }
      }
    }
    return result;
  }

  /// <summary>
  /// The range is evaluated on the first MoveNext, not here.
  /// </summary>
  public IEnumerable<TValue>                                    GetInterval(DateTime from, DateTime to)
  {
    return new DateTimeDictionaryDaysEnumerator<TValue>(this, from, to);
  }

  public void                                                   Clear()
  {
    version++;
    items.Clear();
    days.Clear();
    minDate = default(TValue);
    maxDate = default(TValue);
    count = 0;
  }

  IEnumerator IEnumerable.                                      GetEnumerator()
  {
    return new DateTimeDictionaryDaysEnumerator<TValue>(this);
  }

  IEnumerator<TValue> IEnumerable<TValue>.                      GetEnumerator()
  {
    return new DateTimeDictionaryDaysEnumerator<TValue>(this);
  }

  public int                                                    Version => version;
  public DateTimeDictionarySortType                             SortType => sortType;
  public SortedDictionary<DateTime, SortedDictionary<DateTime, TValue>> Days   => days;

  /// <summary>
  /// Key selection must agree with the comparer chosen in the constructor, since both depend on
  /// sortType.
  /// </summary>
  public DateTime                                               GetKey(TValue value)
  {
    return sortType == DateTimeDictionarySortType.Descending ? value.EndDateTime : value.StartDateTime;
  }

  private SortedDictionary<DateTime, TValue>?                   getDayItems(DateTime date)
  {
    if (days.TryGetValue(date, out var val))
    {
      return val;
    }
    else
      return null;
  }

  public override string                                        ToString()
  {
    return GetType().Name + " count " + Count.ToString();
  }

  private class DateTimeDictionaryDaysEnumerator<TValue2> : IEnumerator<TValue2>, IEnumerable<TValue2> where TValue2 : IDateTimeDictionaryItem
  {
    private readonly DateTimeDictionaryDays<TValue2> dictionary;
    /// <summary>
    /// Captured at construction; MoveNext throws once the dictionary's version differs, so any Add,
    /// Remove or Clear after creation ends the iteration.
    /// </summary>
    private readonly int version = 0;

    private int currentIndex = -1;
    private List<TValue2>? result = null;
    private readonly DateTime from = DateTimeDictionary.minDate;
    private readonly DateTime to = DateTimeDictionary.maxDate;

    public TValue2                                              Current => result![currentIndex];

    object IEnumerator.                                         Current => Current;

    public void                                                 Dispose()
    {
    }

    public bool                                                 MoveNext()
    {
      if (version != dictionary.Version)
        throw new ApplicationException("DateTimeDictionary2 - collection was changed in foreach cyklu");

      // The first call materialises the whole range into a list; later calls only step through it.
      if (currentIndex == -1)
      {
        result = dictionary.GetItemsFromTo(from, to);
        if (result.Count == 0)
        {
          result = null;
          return false;
        }
        else
        {
          currentIndex = 0;
          return true;
        }
      }
      else if (result!.Count > (currentIndex + 1))
      {
        currentIndex++;
        return true;
      }
      else
      {
        // Resetting the index means a further MoveNext rebuilds the list and starts over.
        currentIndex = -1;
        return false;
      }
    }

    public void                                                 Reset()
    {
      result = null;
      currentIndex = -1;
    }

    /// <summary>
    /// Returns a fresh enumerator over the same range whose version is read from the dictionary at
    /// this call; a foreach over GetInterval's result goes through here.
    /// </summary>
    public IEnumerator<TValue2>                                 GetEnumerator()
    {
      return new DateTimeDictionaryDaysEnumerator<TValue2>(dictionary, from, to);
    }

    IEnumerator IEnumerable.                                    GetEnumerator()
    {
      return GetEnumerator();
    }

    public override string                                      ToString()
    {
      return GetType().Name + " count " + dictionary.Count.ToString();
    }

    public DateTimeDictionaryDaysEnumerator(DateTimeDictionaryDays<TValue2> _dictionary) :
      this(_dictionary, DateTimeDictionary.minDate, DateTimeDictionary.maxDate)
    {}

    public DateTimeDictionaryDaysEnumerator(DateTimeDictionaryDays<TValue2> _dictionary, DateTime _from, DateTime _to)
    {
      dictionary = _dictionary;
      from = _from;
      to = _to;
      version = dictionary.Version;
    }
  }

  /// <summary>
  /// Ascending leaves comparer null, so the day buckets use DateTime's default ascending order.
  /// </summary>
  public DateTimeDictionaryDays(DateTimeDictionarySortType _sortType)
  {
    sortType = _sortType;
    if (sortType == DateTimeDictionarySortType.Descending)
    {
      comparer = Comparers.DateTimeDescending;
    }
    items = new Dictionary<DateTime, TValue>();
    days = new SortedDictionary<DateTime, SortedDictionary<DateTime, TValue>>();
  }
}
