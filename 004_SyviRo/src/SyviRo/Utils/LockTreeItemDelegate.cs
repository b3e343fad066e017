/*
 * Names the enter and exit steps for read, upgradeable read and write locks, which are passed to
 * LockTreeItemDelegate.
 */
namespace SyviRo.Utils;

public enum LockTreeItemActionType
{
	EnterReadLock = 0,
	EnterUpgradeableReadLock = 1,
	EnterWriteLock = 2,
	ExitReadLock = 3,
	ExitUpgradeableReadLock = 4,
	ExitWriteLock = 5
}

public delegate void LockTreeItemDelegate(LockTreeItemActionType action);
