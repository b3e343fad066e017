/*
 * Node of a day's sorted linked list. It holds one value, its previous and next neighbours within
 * that day, and the day that owns it. GetNext and GetPrev step within the day; at the day's ends
 * they ask the day to continue in neighbouring non-empty days. They return null past the first or
 * last item of the tree.
 */
namespace SyviRo.Utils;

public class DateTimeDictionaryTreeItem<TValue> where TValue : IDateTimeDictionaryItem
{
	public DateTimeDictionaryTreeItem(DateTimeDictionaryTree<TValue> _dict,
		DateTimeDictionaryTreeDay<TValue> _hour, TValue _value,
		DateTimeDictionaryTreeItem<TValue> _next,
		DateTimeDictionaryTreeItem<TValue> _prev)
	{
		day = _hour;
		value = _value;
		next = _next;
		prev = _prev;
	}
	private readonly TValue value;
	private DateTimeDictionaryTreeItem<TValue> next;
	private DateTimeDictionaryTreeItem<TValue> prev;
	private readonly DateTimeDictionaryTreeDay<TValue> day;

	public TValue Value { get => value; }
	public DateTimeDictionaryTreeItem<TValue> Next { get => next; }
	public DateTimeDictionaryTreeItem<TValue> Prev { get => prev; }

	public void SetNext(DateTimeDictionaryTreeItem<TValue> _next)
	{
		next = _next;
	}

	public void SetPrev(DateTimeDictionaryTreeItem<TValue> _prev)
	{
		prev = _prev;
	}

	/// <summary>
	/// The -1 is ignored by the day, which climbs using its own index in the month.
	/// </summary>
	public DateTimeDictionaryTreeItem<TValue> GetNext()
	{
		if (next != null)
		{
			return next;
		}
		else
			return day.GetNext(-1);
	}

	public DateTimeDictionaryTreeItem<TValue> GetPrev()
	{
		if (prev != null)
		{
			return prev;
		}
		else
			return day.GetPrev(-1);
	}

	public override string ToString()
	{
		TValue _value = this.value;
		return _value.ToString();
	}
}
