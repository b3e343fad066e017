/*
 * Level for one year under the root: 12 slots of month nodes indexed by month minus one, each
 * created on first use. The year number itself is the parentIndex passed in by the root, whose
 * year dictionary is keyed by that same number.
 */
namespace SyviRo.Utils;

public class DateTimeDictionaryTreeYear<TValue> : DateTimeDictionaryTreeBase<TValue> where TValue : IDateTimeDictionaryItem
{
	public DateTimeDictionaryTreeYear(DateTimeDictionaryTree<TValue> _dict, DateTimeDictionaryTreeBase<TValue> _parent, int _parentIndex) : base(_dict, _parent, _parentIndex)
	{
	}

	protected override DateTimeDictionaryTreeBase<TValue>[] getPartsDictionary()
	{
		DateTimeDictionaryTreeBase<TValue>[] array = new DateTimeDictionaryTreeMonth<TValue>[12];
		return array;
	}

	protected override int getAktIndex(DateTime value)
	{
		return value.Month - 1;
	}

	protected override DateTimeDictionaryTreeBase<TValue> getNew(DateTimeDictionaryTreeBase<TValue> parent, int _parentIndex)
	{
		return new DateTimeDictionaryTreeMonth<TValue>(dict, this, _parentIndex);
	}

	public override string ToString()
	{
		return GetType().Name + " " + parentIndex.ToString() + " count " + count.ToString();
	}
}
