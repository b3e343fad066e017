/*
 * Exercises the library's collection types through their public calls: a date-keyed dictionary
 * under each of its four backing types, a delegate-keyed collection, a two-part-key dictionary and
 * set, a concurrent linked list, an object pool and a simple rate limiter. Each test builds its
 * own instances, so no state is shared between tests. Within a test, each assertion depends on the
 * changes made above it, so the order of calls matters.
 */
using SyviRo.Utils;
using Xunit;

namespace SyviRo.Utils.Tests;

public class CollectionTests
{
    /// <summary>
    /// Minimal item for the date dictionary, which keys and orders items by StartDateTime, as the
    /// ContainsKey and GetValue calls with a.StartDateTime show.
    /// </summary>
    private sealed class Slot(DateTime start, DateTime end) : IDateTimeDictionaryItem
    {
        public DateTime StartDateTime => start;
        public DateTime EndDateTime => end;
    }

    [Theory]
    [InlineData(DateTimeDictionaryType.DateTimeDictionaryDays)]
    [InlineData(DateTimeDictionaryType.DateTimeDictionaryTree)]
    [InlineData(DateTimeDictionaryType.DateTimeDictionarySorted)]
    [InlineData(DateTimeDictionaryType.DateTimeDictionaryDict)]
    public void DateTimeDictionary_OrdersFindsAndRemoves(DateTimeDictionaryType type)
    {
        // Items go in out of order: b at d, a two days later and c five days later, so ascending
        // order must give b, a, c whatever the backing type.
        var dict = DateTimeDictionary.GetDictionary<Slot>(type, DateTimeDictionarySortType.Ascending);
        var d = new DateTime(2024, 3, 10, 8, 0, 0);
        var a = new Slot(d.AddDays(2), d.AddDays(2).AddHours(1));
        var b = new Slot(d, d.AddHours(2));
        var c = new Slot(d.AddDays(5), d.AddDays(5).AddHours(1));
        // Add reports true for a start time that was not yet present.
        Assert.True(dict.Add(a));
        dict.Add(b);
        dict.Add(c);

        Assert.Equal(3, dict.Count);
        Assert.Equal(new[] { b, a, c }, dict.ToArray());
        Assert.True(dict.ContainsKey(a.StartDateTime));
        Assert.Same(a, dict.GetValue(a.StartDateTime));
        // The interval from one hour before d to three days after d covers b and a, but ends
        // before c at five days.
        Assert.Equal(new[] { b, a }, dict.GetInterval(d.AddHours(-1), d.AddDays(3)).ToArray());
        // EmptyDate as the lower bound gives the same two items, and the result gives them again
        // when it is enumerated a second time.
        var interval = dict.GetInterval(DateTimeExtensions.EmptyDate, d.AddDays(3));
        Assert.True(interval.Any());
        Assert.Equal(new[] { b, a }, interval.ToArray());
        Assert.True(dict.Remove(a));
        Assert.False(dict.ContainsKey(a.StartDateTime));
        Assert.Equal(new[] { b, c }, dict.ToArray());

        var desc = DateTimeDictionary.GetDictionary<Slot>(type, DateTimeDictionarySortType.Descending);
        var early = new Slot(d, d.AddHours(1));
        var late = new Slot(d.AddHours(1.5), d.AddHours(2));
        desc.Add(early);
        desc.Add(late);
        // Intervals select by overlap, not by start: early starts at d, before the 30 minute lower
        // bound, but runs to d+1h, so it is still returned, after late because the order is
        // descending.
        Assert.Equal(new[] { late, early }, desc.GetInterval(d.AddMinutes(30), d.AddHours(2.5)).ToArray());
        // From d+1.25h only late remains, since early ended at d+1h; the upper bound is the last
        // second of year 9999.
        Assert.Equal(new[] { late }, desc.GetInterval(d.AddHours(1.25), new DateTime(9999, 12, 31, 23, 59, 59)).ToArray());
    }

    [Fact]
    public void GenericKeyedCollection_KeysByDelegateAndLocks()
    {
        // Keys come from each tuple's Code through the delegate and compare case-insensitively, so
        // "b" finds "B" and adding "a" collides with "A".
        var col = new GenericKeyedCollection<string, (string Code, int Qty)>(x => x.Code, StringComparer.OrdinalIgnoreCase);
        col.AddRange(new[] { ("A", 1), ("B", 2) });
        Assert.Equal(2, col.GetValueByKey("b").Qty);
        // A missing key yields the default tuple instead of throwing.
        Assert.Equal(default, col.TryGetValue("C"));
        Assert.Throws<ArgumentException>(() => col.Add(("a", 3)));
        // Once IsReadOnly is set, Add throws InvalidOperationException instead of adding.
        col.IsReadOnly = true;
        Assert.Throws<InvalidOperationException>(() => col.Add(("C", 3)));
        // ToDictionary keeps the keys in insertion order and in their original case.
        Assert.Equal(new[] { "A", "B" }, col.ToDictionary().Keys);
    }

    [Fact]
    public void MultiKeyDictionaryAndHashSet()
    {
        // Entries are addressed by a pair of keys; two values share the first key "x" and are
        // removed independently.
        var dict = new SyviRo.Utils.Dictionary<string, int, string>();
        dict.Add("x", 1, "x1");
        dict.Add("x", 2, "x2");
        Assert.True(dict.TryGetValue("x", 2, out var v));
        Assert.Equal("x2", v);
        Assert.True(dict.Remove("x", 1));
        Assert.False(dict.ContainsKey("x", 1));
        Assert.True(dict.ContainsKey("x", 2));

        var set = new SyviRo.Utils.HashSet<string, int>();
        set.Add("a", 1);
        Assert.True(set.Contains("a", 1));
        Assert.False(set.Contains("a", 2));
        Assert.True(set.Remove("a", 1));
        Assert.False(set.Contains("a", 1));
    }

    [Fact]
    public void ConcurrentLinkedList_AddsTrimsAndRemoves()
    {
        var list = new ConcurrentLinkedList<int>();
        list.AddLast(2);
        list.AddFirst(1);
        list.AddLast(4);
        // TryAddAfter finds the node that holds the value 2 and links 3 after it, so 1, 2, 4
        // becomes 1, 2, 3, 4.
        Assert.True(list.TryAddAfter(2, 3));
        Assert.Equal(new[] { 1, 2, 3, 4 }, list.Snapshot());
        // Trimming to a maximum of three drops items from the front, so 1 goes.
        list.TrimFromStartToMaxCount(3);
        Assert.Equal(new[] { 2, 3, 4 }, list.Snapshot());
        Assert.True(list.TryRemoveLast(out int last));
        Assert.Equal(4, last);
        // Fails because no node holds 9, and nothing is inserted.
        Assert.False(list.TryAddBefore(9, 0));
        Assert.True(list.Remove(2));
        Assert.Equal(new[] { 3 }, list.ToArray());
    }

    [Fact]
    public void ObjectPool_ReusesReturnedObjectsUpToMax()
    {
        int created = 0;
        // The second argument caps how many items the pool keeps; the factory runs when Get finds
        // the pool empty.
        var pool = new TaltatiaObjectPool<object>(0, 2, false, () => { created++; return new object(); });
        var o1 = pool.Get();
        pool.Put(o1);
        // A returned object is handed out again by the next Get.
        Assert.Same(o1, pool.Get());
        pool.Put(new object());
        pool.Put(new object());
        pool.Put(new object());
        // Three puts into a pool capped at two leave two items; the third object is not kept.
        Assert.Equal(2, pool.Count);
        // A first argument larger than the cap of two is refused.
        Assert.Throws<ArgumentOutOfRangeException>(() => new TaltatiaObjectPool<object>(3, 2, false, () => new object()));
    }

    [Fact]
    public void RateLimiter_RefusesWithinInterval()
    {
        // The first action also waits a full interval.
        var limiter = new TaltatiaSimpleRateLimiter(TimeSpan.FromMilliseconds(200));
        // Fails at once, because even the first use must wait out the interval.
        Assert.False(limiter.TryWait());
        var sw = System.Diagnostics.Stopwatch.StartNew();
        limiter.Wait();
        // Wait blocks until it may proceed; the check uses a bound looser than the 200 ms
        // interval.
        Assert.True(sw.ElapsedMilliseconds >= 100);
        // Wait records its use, so an immediate TryWait is refused again; MarkUsedNow restarts the
        // interval in the same way.
        Assert.False(limiter.TryWait());
        limiter.MarkUsedNow();
        Assert.False(limiter.TryWait());
    }
}
