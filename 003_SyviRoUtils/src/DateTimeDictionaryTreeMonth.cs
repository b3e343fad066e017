/*
 * Middle level for one month, with 31 slots of day nodes indexed by day of month minus one, so
 * days 1 to 31 map to slots 0 to 30. Routing and navigation all come from the base node.
 */
namespace SyviRo.Utils;

public class DateTimeDictionaryTreeMonth<TValue> : DateTimeDictionaryTreeBase<TValue> where TValue : IDateTimeDictionaryItem
{

	public DateTimeDictionaryTreeMonth(DateTimeDictionaryTree<TValue> _dict, DateTimeDictionaryTreeBase<TValue> _parent, int _parentIndex) : base(_dict, _parent, _parentIndex)
	{
	}

	protected override DateTimeDictionaryTreeBase<TValue>[] getPartsDictionary()
	{
		DateTimeDictionaryTreeBase<TValue>[] array = new DateTimeDictionaryTreeDay<TValue>[31];
		return array;
	}

	protected override int getAktIndex(DateTime value)
	{
		return value.Day - 1;
	}

	protected override DateTimeDictionaryTreeBase<TValue> getNew(DateTimeDictionaryTreeBase<TValue> parent, int _parentIndex)
	{
		return new DateTimeDictionaryTreeDay<TValue>(dict, this, _parentIndex);
	}

	public override string ToString()
	{
		// Shows the year number taken from the parent year node, a dot, and the month number from
		// 1 to 12.
		return GetType().Name + " " + parent.ParentIndex.ToString() + "." + (parentIndex + 1).ToString() + " count " + count.ToString();
	}
}
