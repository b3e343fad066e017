/*
 * Builds date-interval dictionaries through a factory and holds the two sentinel dates that mark
 * an item as open at its start or at its end. A console self-check fills each implementation with
 * the same generated items, removes a fixed slice, probes one key repeatedly, queries a day range
 * and enumerates what remains, timing each phase with a stopwatch. The ordered outputs of the tree
 * and day-bucket variants are then compared against the sorted variant, separately for ascending
 * and descending order. Any difference in count or start time throws.
 */
using System.Diagnostics;

namespace SyviRo.Utils;

public static class DateTimeDictionary
{
	/// <summary>
	/// Maps the enum to a new instance with the requested order; an enum value outside the four
	/// listed cases yields null despite the non-nullable return type.
	/// </summary>
	public static IDateTimeDictionary<TValue>                     GetDictionary<TValue>(DateTimeDictionaryType type, DateTimeDictionarySortType sortType) where TValue : IDateTimeDictionaryItem
	{
		var result = type switch
		{
			DateTimeDictionaryType.DateTimeDictionaryDays => (IDateTimeDictionary<TValue>)new DateTimeDictionaryDays<TValue>(sortType),
			DateTimeDictionaryType.DateTimeDictionaryTree => new DateTimeDictionaryTree<TValue>(sortType),
			DateTimeDictionaryType.DateTimeDictionarySorted => new DateTimeDictionarySorted<TValue>(sortType),
			DateTimeDictionaryType.DateTimeDictionaryDict => new DateTimeDictionaryDict<TValue>(sortType),
			_ => null
		};
		return result!;
  }

  /// <summary>
  /// Items starting exactly at this value count as open at the start; DateTimeDictionaryDays keeps
  /// such an item in a single slot instead of in day buckets.
  /// </summary>
  [TaltatiaStaticConstantOK]
  internal static readonly DateTime minDate = DateTimeExtensions.EmptyDate;
  /// <summary>
  /// Items ending exactly at this value count as open at the end; with no fractional seconds, only
  /// an end set to this exact value matches.
  /// </summary>
  [TaltatiaStaticConstantOK]
  internal static readonly DateTime maxDate = new DateTime(9999, 12, 31, 23, 59, 59);

  /// <summary>
  /// Minimal item for the self-check; its fields are public so the checks can read start and end
  /// directly.
  /// </summary>
  private class TestItem(DateTime _startTime, DateTime _endTime) : IDateTimeDictionaryItem
  {
    public DateTime startTime = _startTime;
    public DateTime endTime = _endTime;
    
    public override string                                        ToString()
    {
      return startTime.ToString() + " - " + endTime.ToString();
    }

    public DateTime                                               StartDateTime => startTime;

    public DateTime                                               EndDateTime   => endTime;
  }

  public static void                                            CheckConsole()
  {
    // 3000 items in all; index 500 is the lookup probe and indexes 600 to 649 are removed, 50
    // items.
    var SIZE = 3000;
    var items = new List<TestItem>(SIZE);
    var addIndex = 500;
    var delIndexStart = 600;
    var delIndexEnd = 650;

    // The fixed seed gives the same day, minute and millisecond offsets on each run, but they are
    // added to the current time, so absolute dates differ between runs.
    var random = new Random(1000);
    TestItem? addItem = null;

    var from = maxDate;
    var to = minDate;

    for (var i = 0; i < SIZE; i++)
    {
      var start = DateTime.Now;
      start = start.AddDays(random.Next(0, 200));
      start = start.AddMinutes(random.Next(0, 1000));
      start = start.AddMilliseconds(random.Next(0, 1000000));
      // Each item lasts at least two days, so in the day-bucket variant it lands in at least three
      // buckets.
      var end = start.AddDays(2);
      end = end.AddMinutes(random.Next(0, 1000));
      // The first item becomes the open-start item and the last the open-end item, exercising the
      // special slots.
      if (i == 0)
        start = minDate;
      if (i == (SIZE - 1))
        end = maxDate;

      var actItem = new TestItem(start, end);
      items.Add(actItem);
      if (i == addIndex)
        addItem = actItem;
      
      // Skipping item 0 keeps the sentinel start out, so from ends up as the earliest real start.
      if (start < from && i > 0)
        from = start;
      if (start > to)
        to = start;
    }

    // The query range begins 30 days after the earliest start; toCheck is the same day or the
    // next. Example: earliest start 3 Mar 22:30 gives fromCheck 2 Apr and toCheck 3 Apr, because
    // the three extra hours cross midnight.
    var fromCheck = from.AddDays(30).Date;
    var toCheck = from.AddDays(30).AddHours(3).Date;
    checkDict(items, new DateTimeDictionarySorted<TestItem>(DateTimeDictionarySortType.Ascending), addItem, fromCheck, toCheck, "DateTimeDictionarySorted asc", delIndexStart, delIndexEnd, false, out var res1, out var find1);
    checkDict(items, new DateTimeDictionaryTree<TestItem>(DateTimeDictionarySortType.Ascending), addItem, fromCheck, toCheck, "DateTimeDictionaryTree asc", delIndexStart, delIndexEnd, false, out var res2, out var find2);
    checkDict(items, new DateTimeDictionaryDays<TestItem>(DateTimeDictionarySortType.Ascending), addItem, fromCheck, toCheck, "DateTimeDictionaryDays asc", delIndexStart, delIndexEnd, false, out var res3, out var find3);
    // Descending instances key items by end time, so inverse tells checkDict to probe by end.
    checkDict(items, new DateTimeDictionarySorted<TestItem>(DateTimeDictionarySortType.Descending), addItem, fromCheck, toCheck, "DateTimeDictionarySorted desc", delIndexStart, delIndexEnd, true, out var res4, out var find4);
    checkDict(items, new DateTimeDictionaryTree<TestItem>(DateTimeDictionarySortType.Descending), addItem, fromCheck, toCheck, "DateTimeDictionaryTree desc", delIndexStart, delIndexEnd, true, out var res5, out var find5);
    checkDict(items, new DateTimeDictionaryDays<TestItem>(DateTimeDictionarySortType.Descending), addItem, fromCheck, toCheck, "DateTimeDictionaryDays desc", delIndexStart, delIndexEnd, true, out var res6, out var find6);

    // Tree and day variants must match the sorted variant on both the full enumeration and the
    // first interval query.
    checkList(res1, res2);
    checkList(res1, res3);
    checkList(find1, find2);
    checkList(find1, find3);

    checkList(res4, res5);
    checkList(res4, res6);
    checkList(find4, find5);
    checkList(find4, find6);
  }

  /// <summary>
  /// Runs one instance through adding, removing the index range, 100000 key probes, 1000 interval
  /// queries and a full enumeration; only the first query pass is kept in foundResult, and
  /// fullResult holds what remains after removal.
  /// </summary>
  private static void                                           checkDict(List<TestItem> list, IDateTimeDictionary<TestItem> dict, TestItem? toFind, DateTime findFrom, DateTime findTo, 
    string info, int delIndexStart, int delIndexEnd, bool inverse, out List<TestItem> fullResult, out List<TestItem> foundResult)
  {
    var stopWatches = new Stopwatch();

    stopWatches.Restart();
    foreach (var item in list)
    {
      dict.Add(item);
    }
    stopWatches.Stop();

    stopWatches.Restart();

    for (var i = delIndexStart; i < delIndexEnd; i++)
    {
      var remov = list[i];
      // Removal passes the same item objects that were added, so each implementation derives the
      // same key from them.
      dict.Remove(remov);
    }

    stopWatches.Stop();
    if (toFind != null)
    {
      var cycles = 100000;
      stopWatches.Restart();
      for (var i = 0; i < cycles; i++)
      {
        // A missing key throws at once, stopping the whole check.
        if (!dict.ContainsKey(inverse ? toFind.endTime : toFind.startTime))
          throw new ApplicationException("not found");
      }

      stopWatches.Stop();
    }

    foundResult = new List<TestItem>();
    var count = 1000;
    stopWatches.Restart();
    for (var k = 0; k < count; k++)
    {
      var cnt = 0;
      foreach (var item in dict.GetInterval(findFrom, findTo))
      {
        cnt++;
        if (k == 0)
          foundResult.Add(item);
      }
    }

    stopWatches.Stop();

    fullResult = new List<TestItem>();
    foreach (var item in dict)
    {
      fullResult.Add(item);
    }
  }

  /// <summary>
  /// Items are compared by position on start time only, so two lists with equal starts in the same
  /// order pass.
  /// </summary>
  private static void                                           checkList(List<TestItem> list1, List<TestItem> list2)
  {
    if (list1.Count != list2.Count)
      throw new ApplicationException("Kontrola count");

    for (var i = 0; i < list1.Count; i++)
    {
      if (list1[i].startTime != list2[i].startTime)
        throw new ApplicationException("Kontrola value");
    }
  }
}
