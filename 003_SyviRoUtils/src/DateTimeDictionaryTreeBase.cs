/*
 * Generic inner node shared by the year and month levels. It routes each operation to a child slot
 * chosen by getAktIndex and creates the slot array and its children through getPartsDictionary and
 * getNew, which the subclasses override. first and last track the lowest and highest non-empty
 * slots, so lookups outside that range end early. When a search runs past the edge of this node,
 * it climbs to the parent with its own slot index through GetPrev/GetNext; this is how item walks
 * cross day, month and year borders.
 */
namespace SyviRo.Utils;

public class DateTimeDictionaryTreeBase<TValue> where TValue : IDateTimeDictionaryItem
{
	public DateTimeDictionaryTreeBase(DateTimeDictionaryTree<TValue> _dict, DateTimeDictionaryTreeBase<TValue> _parent, int _parentIndex)
	{
		dict = _dict;
		parent = _parent;
		parentIndex = _parentIndex;
	}

	protected DateTimeDictionaryTree<TValue> dict;
	protected DateTimeDictionaryTreeBase<TValue> parent;
	protected int parentIndex;
	/// <summary>
	/// Allocated on the first Add. The array's element type comes from the subclass, so storing a
	/// child of another type would throw ArrayTypeMismatchException; getNew returns the matching
	/// type.
	/// </summary>
	private DateTimeDictionaryTreeBase<TValue>[] parts = null;
	/// <summary>
	/// Lowest and highest slot holding items, or -1 when the node is empty. Children emptied by
	/// Remove stay in parts with count zero, so scans check Count as well as null.
	/// </summary>
	private int first = -1;
	private int last = -1;
	protected int count = 0;

	public int Count => count;
	public DateTimeDictionaryTreeBase<TValue>[] Parts => parts;
	public DateTimeDictionaryTreeBase<TValue> Parent => parent;
	public int ParentIndex => parentIndex;

	protected virtual DateTimeDictionaryTreeBase<TValue>[] getPartsDictionary()
	{
		return null;
	}
	protected virtual DateTimeDictionaryTreeBase<TValue> getNew(DateTimeDictionaryTreeBase<TValue> parent, int _parentIndex)
	{
		return null;
	}

	protected virtual int getAktIndex(DateTime value)
	{
		return -1;
	}

	public virtual bool Add(TValue _value)
	{
		DateTime key = dict.GetKey(_value);
		int pos = getAktIndex(key);
		if (parts == null)
		{
			parts = getPartsDictionary();
		}

		DateTimeDictionaryTreeBase<TValue> tree = parts[pos];
		if (tree == null)
		{
			tree = getNew(this, pos);
			parts[pos] = tree;
		}

		// count and the bounds change only when the child really stored the item; a duplicate key
		// leaves them as they were.
		if (tree.Add(_value))
		{
			count++;
			if (first == -1 || pos < first)
			{
				first = pos;
			}
			if (last == -1 || pos > last)
			{
				last = pos;
			}
			return true;
		}
		return false;
	}

	public virtual bool Remove(TValue _value)
	{
		DateTime key = dict.GetKey(_value);
		int pos = getAktIndex(key);

		// Slots outside first..last hold no items, so the search can stop here.
		if (first == -1 || pos < first)
		{
			return false;
		}
		else if (last == -1 || pos > last)
		{
			return false;
		}
		else
		{
			DateTimeDictionaryTreeBase<TValue> tree = parts[pos];
			if (tree == null)
			{
				return false;
			}
			else if (tree.Remove(_value))
			{
				// When the emptied child sat on a bound, the bound moves to the nearest slot that
				// still has items. If both bounds were on it, the node becomes empty with both set
				// to -1.
				if (tree.count == 0)
				{
					if (first == pos && last == pos)
					{
						first = -1;
						last = -1;
					}
					else if (first == pos)
					{
						for (int i = pos + 1; i < parts.Length; i++)
						{
							if (parts[i] != null && parts[i].Count > 0)
							{
								first = i;
								break;
							}
						}
					}
					else if (last == pos)
					{
						for (int i = pos - 1; i >= 0; i--)
						{
							if (parts[i] != null && parts[i].Count > 0)
							{
								last = i;
								break;
							}
						}
					}
				}
				count--;
				return true;
			}
			else
				return false;
		}
	}

	public virtual bool ContainsKey(DateTime _value)
	{
		int pos = getAktIndex(_value);
		if (first == -1 || pos < first)
		{
			return false;
		}
		else if (last == -1 || pos > last)
		{
			return false;
		}
		else
		{
			DateTimeDictionaryTreeBase<TValue> tree = parts[pos];
			if (tree == null)
			{
				return false;
			}
			else
				return tree.ContainsKey(_value);
		}

	}

	public virtual DateTimeDictionaryTreeItem<TValue> GetItemValue(DateTime _value)
	{
		int pos = getAktIndex(_value);
		if (first == -1 || pos < first)
		{
			return null;
		}
		else if (last == -1 || pos > last)
		{
			return null;
		}
		else
		{
			DateTimeDictionaryTreeBase<TValue> tree = parts[pos];
			if (tree == null)
			{
				return null;
			}
			else
				return tree.GetItemValue(_value);
		}
	}


	public virtual DateTimeDictionaryTreeItem<TValue> GetFirst()
	{
		if (first == -1)
		{
			return null;
		}
		else
		{
			DateTimeDictionaryTreeBase<TValue> tree = parts[first];
			return tree.GetFirst();
		}
	}
	public virtual DateTimeDictionaryTreeItem<TValue> GetLast()
	{
		if (last == -1)
		{
			return null;
		}
		else
		{
			DateTimeDictionaryTreeBase<TValue> tree = parts[last];
			return tree.GetLast();
		}
	}

	public virtual DateTimeDictionaryTreeItem<TValue> GetNearestBefore(DateTime _value)
	{
		int pos = getAktIndex(_value);
		if (first == -1 || pos < first)
		{
			// The date lies before every item of this node, so the answer is the last item of the
			// parent's earlier slots.
			return parent.GetPrev(parentIndex);
		}
		else
		{
			DateTimeDictionaryTreeBase<TValue> tree = parts[pos];
			if (tree != null && tree.count > 0)
			{
				return tree.GetNearestBefore(_value);
			}
			else
			{
				// The date's slot is empty: take the last item of the nearest earlier non-empty
				// slot, or climb to the parent.
				for (int i = pos - 1; i >= first; i--)
				{
					if (parts[i] != null && parts[i].count > 0)
					{
						return parts[i].GetLast();
					}
				}
				return parent.GetPrev(parentIndex);
			}
		}
	}

	public virtual DateTimeDictionaryTreeItem<TValue> GetNearestAfter(DateTime _value)
	{
		int pos = getAktIndex(_value);
		if (last == -1 || pos > last)
		{
			return parent.GetNext(parentIndex);
		}
		else
		{
			DateTimeDictionaryTreeBase<TValue> tree = parts[pos];
			if (tree != null && tree.count > 0)
			{
				return tree.GetNearestAfter(_value);
			}
			else
			{
				for (int i = pos + 1; i <= last; i++)
				{
					if (parts[i] != null && parts[i].count > 0)
					{
						return parts[i].GetFirst();
					}
				}
				return parent.GetNext(parentIndex);
			}
		}
	}

	/// <summary>
	/// Called by the child in slot _parentIndex when it has no more items. Returns the first item
	/// of a later non-empty slot, or otherwise climbs using this node's own index.
	/// </summary>
	public virtual DateTimeDictionaryTreeItem<TValue> GetNext(int _parentIndex)
	{
		for (int i = _parentIndex + 1; i <= last; i++)
		{
			if (parts[i] != null && parts[i].Count > 0)
			{
				return parts[i].GetFirst();
			}
		}
		return parent.GetNext(parentIndex);
	}

	/// <summary>
	/// Mirror of GetNext, scanning down to first.
	/// </summary>
	public virtual DateTimeDictionaryTreeItem<TValue> GetPrev(int _parentIndex)
	{
		for (int i = _parentIndex - 1; i >= first; i--)
		{
			if (parts[i] != null && parts[i].Count > 0)
			{
				return parts[i].GetLast();
			}
		}
		return parent.GetPrev(parentIndex);
	}
}
