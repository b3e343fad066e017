/*
 * Leaf level that holds one calendar day's items as a doubly linked list sorted by the tree's key,
 * with firstItem and lastItem as its ends. Add, Remove and lookups walk the list in a straight
 * line. Searches that run past either end continue in neighbouring days through the parent month.
 */
namespace SyviRo.Utils;

public class DateTimeDictionaryTreeDay<TValue> : DateTimeDictionaryTreeBase<TValue> where TValue : IDateTimeDictionaryItem
{
	public DateTimeDictionaryTreeDay(DateTimeDictionaryTree<TValue> _dict, DateTimeDictionaryTreeBase<TValue> _parent, int _parentIndex) : base(_dict, _parent, _parentIndex)
	{
	}

	private DateTimeDictionaryTreeItem<TValue> firstItem = null;
	private DateTimeDictionaryTreeItem<TValue> lastItem = null;

	public DateTimeDictionaryTreeItem<TValue> First => firstItem;
	public DateTimeDictionaryTreeItem<TValue> Last => lastItem;

	public override bool Add(TValue _value)
	{
		DateTimeDictionaryTreeItem<TValue> founded = null;
		DateTimeDictionaryTreeItem<TValue> item = firstItem;
		DateTime key = dict.GetKey(_value);

		// Walk from the head to the first item with a greater key and link the new node in front
		// of it. An equal key rejects the value, so keys are unique within the whole tree.
		while (item != null)
		{
			DateTime iKey = dict.GetKey(item.Value);

			if (key == iKey)
			{
				return false;
			}
			else if (key < iKey)
			{
				founded = new DateTimeDictionaryTreeItem<TValue>(dict, this, _value, item, item.Prev);
				if (item.Prev != null)
				{
					item.Prev.SetNext(founded);
				}
				else
				{
					firstItem = founded;
				}
				item.SetPrev(founded);
				break;
			}
			item = item.Next;
		}

		// No greater key was found, so the node is appended at the tail. count is zero only when
		// the list is empty, and then the new node is also the head.
		if (founded == null)
		{
			founded = new DateTimeDictionaryTreeItem<TValue>(dict, this, _value, null, lastItem);
			lastItem?.SetNext(founded);
			lastItem = founded;

			if (count == 0)
			{
				firstItem = founded;
			}
		}
		count++;
		return true;
	}

	public override bool Remove(TValue _value)
	{
		DateTime key = dict.GetKey(_value);
		DateTimeDictionaryTreeItem<TValue> item = firstItem;
		while (item != null)
		{
			DateTime iKey = dict.GetKey(item.Value);

			if (key == iKey)
			{
				// Relink both neighbours, then move the head or tail if the node was at an end;
				// removing the only item leaves both null.
				item.Prev?.SetNext(item.Next);
				item.Next?.SetPrev(item.Prev);

				if (item == firstItem)
				{
					firstItem = item.Next;
				}
				if (item == lastItem)
				{
					lastItem = item.Prev;
				}

				count--;

				return true;
			}
			else if (key < iKey)
			{
				return false;
			}

			item = item.Next;
		}
		return false;
	}

	public override bool ContainsKey(DateTime _value)
	{
		return GetItemValue(_value) != null;
	}

	public override DateTimeDictionaryTreeItem<TValue> GetItemValue(DateTime _value)
	{
		DateTimeDictionaryTreeItem<TValue> item = firstItem;
		while (item != null)
		{
			// Scans the whole list for an exact key match.
			if (_value == dict.GetKey(item.Value))
			{
				return item;
			}
			item = item.Next;
		}
		return null;
	}

	public override DateTimeDictionaryTreeItem<TValue> GetFirst()
	{
		return firstItem;
	}

	public override DateTimeDictionaryTreeItem<TValue> GetLast()
	{
		return lastItem;
	}

	public override DateTimeDictionaryTreeItem<TValue> GetNearestBefore(DateTime _value)
	{
		DateTimeDictionaryTreeItem<TValue> item = lastItem;
		while (item != null)
		{
			DateTime iKey = dict.GetKey(item.Value);

			// Returns the last item whose key is at or before _value, scanning backward from the
			// tail.
			if (iKey <= _value)
			{
				return item;
			}

			item = item.Prev;
		}
		// Nothing in this day qualifies, so the search continues with the previous non-empty day's
		// last item via the month.
		return parent.GetPrev(parentIndex);
	}

	public override DateTimeDictionaryTreeItem<TValue> GetNearestAfter(DateTime _value)
	{
		DateTimeDictionaryTreeItem<TValue> item = firstItem;
		while (item != null)
		{
			DateTime iKey = dict.GetKey(item.Value);

			if (iKey >= _value)
			{
				return item;
			}

			item = item.Next;
		}
		// Nothing in this day is at or after _value, so the search takes the next non-empty day's
		// first item via the month.
		return parent.GetNext(parentIndex);
	}

	/// <summary>
	/// A day has no child slots, so the argument is ignored and the month continues the walk with
	/// this day's own index.
	/// </summary>
	public override DateTimeDictionaryTreeItem<TValue> GetNext(int _parentIndex)
	{
		return parent.GetNext(parentIndex);
	}

	public override DateTimeDictionaryTreeItem<TValue> GetPrev(int _parentIndex)
	{
		return parent.GetPrev(parentIndex);
	}

	public override string ToString()
	{
		return GetType().Name + " " + parent.Parent.Parent.ParentIndex.ToString() + "." + (parent.Parent.ParentIndex + 1).ToString() + "." + (parent.ParentIndex + 1).ToString() + ":" + parentIndex.ToString() + " count " + count.ToString();
	}
}
