/*
 * Tree node reached through GetFirstChildTreeItem and GetNextTreeItem; it supplies text, a picture
 * index, an enabled flag, a bound object and a number, and locking goes through the LockTreeItem
 * delegate.
 */
namespace SyviRo.Utils;

public interface ITaltatiaTreeItem
{
	LockTreeItemDelegate LockTreeItem { get; set; }
	bool                 ExpandedTreeItem { get; set; }
	void                 RefreshTreeChildrens();

	ITaltatiaTreeItem GetFirstChildTreeItem();
	ITaltatiaTreeItem GetNextTreeItem();

	string GetTreeItemText();
	int    GetTreeItemPicture();
	bool   GetTreeItemEnable();
	object GetTreeItemObject();
	long   GetTreeItemObjectNumber();
}
