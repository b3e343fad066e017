/*
 * Wraps a LinkedList<T> so that one Lock guards every read and write, giving a double-ended list
 * that several threads can share. Each public member enters the lock, works on the inner list and
 * releases the lock when its using scope ends. That makes each call atomic on its own, but not a
 * sequence of calls: a Count check followed by TryRemoveFirst can see a different list.
 * Enumeration goes through Snapshot, so callers iterate a copied List<T>, and later changes do not
 * reach an enumerator already handed out.
 */
using System.Collections;

namespace SyviRo.Utils;
public sealed class ConcurrentLinkedList<T> : IReadOnlyCollection<T> {

    // -------------------------------------------------------------------------
    private readonly LinkedList<T> list = new LinkedList<T>();
    /// <summary>
    /// This is the only guard for list; any new member that touches list must enter this lock too,
    /// or it can run during another thread's change.
    /// </summary>
    private readonly Lock padlock = new Lock();

    // -------------------------------------------------------------------------
    public int Count {
        get {
            using(Lock.Scope lockScope= padlock.EnterScope()) {
                return list.Count;
            }
        }
    }

    // -------------------------------------------------------------------------
    public T First {
        get {
            using(Lock.Scope lockScope= padlock.EnterScope()) {
                // On an empty list First returns default(T), so a caller cannot tell an empty list
                // from a stored default value; TryPeakFirst reports that difference through its
                // bool.
                if (list.Count == 0) return default;
                return list.First.Value;
            }
        }
    }
    
    // -------------------------------------------------------------------------
    public T Last {
        get {
            using(Lock.Scope lockScope= padlock.EnterScope()) {
                if (list.Count == 0) return default;
                return list.Last.Value;
            }
        }
    }

    // -------------------------------------------------------------------------
    public void AddFirst(T item) {
        using(Lock.Scope lockScope= padlock.EnterScope()) {
            list.AddFirst(item);
        }
    }

    // -------------------------------------------------------------------------
    public void AddLast(T item) {
        using(Lock.Scope lockScope= padlock.EnterScope()) {
            list.AddLast(item);
        }
    }

    // -------------------------------------------------------------------------
    public bool TryAddBefore(T before, T value) {
        using(Lock.Scope lockScope= padlock.EnterScope()) {
            // Find walks from the head and uses the default equality comparer, so with duplicates
            // the new value goes before the first match only; with no match the list is left
            // unchanged and false is returned.
            var node = list.Find(before);
            if (node != null) {
                list.AddBefore(node, value);
                return true;
            }
            return false;
        }
    }
    
    // -------------------------------------------------------------------------
    public bool TryAddAfter(T after, T value) {
        using(Lock.Scope lockScope= padlock.EnterScope()) {
            // As in TryAddBefore, only the first node equal to after is used.
            var node = list.Find(after);
            if (node != null) {
                list.AddAfter(node, value);
                return true;
            }
            return false;
        }
    }
    
    // -------------------------------------------------------------------------
    public bool TryRemoveFirst(out T item) {
        using(Lock.Scope lockScope= padlock.EnterScope()) {
            // The count check, the read and the removal all happen under one lock hold, so two
            // threads cannot both take the same first item.
            if (list.Count > 0) {
                item = list.First.Value;
                list.RemoveFirst();
                return true;
            }
            item = default;
            return false;
        }
    }

    // -------------------------------------------------------------------------
    public bool TryPeakFirst(out T item) {
        // This reads without removing, so the value may already be gone by the time the caller
        // acts on it.
        using(Lock.Scope lockScope= padlock.EnterScope()) {
            if (list.Count > 0) {
                item = list.First.Value;
                return true;
            }
            item = default;
            return false;
        }
    }
    
    // -------------------------------------------------------------------------
    public bool TryRemoveLast(out T item) {
        using(Lock.Scope lockScope= padlock.EnterScope()) {
            if (list.Count > 0) {
                item = list.Last.Value;
                list.RemoveLast();
                return true;
            }
            item = default;
            return false;
        }
    }

    // -------------------------------------------------------------------------
    public bool TryPeakLast(out T item) {
        using(Lock.Scope lockScope= padlock.EnterScope()) {
            if (list.Count > 0) {
                item = list.Last.Value;
                return true;
            }
            item = default;
            return false;
        }
    }

    // -------------------------------------------------------------------------
    public void TrimFromEndToMaxCount(Int32 maxCount) {
        // The argument check runs before the lock is taken, so a negative maxCount throws without
        // blocking. Example: with 5 items and maxCount 3, the loop removes the last two and keeps
        // the first three.
        if (maxCount < 0) throw new ArgumentOutOfRangeException(nameof(maxCount));
        using(Lock.Scope lockScope= padlock.EnterScope()) {
            while (list.Count > maxCount) {
                list.RemoveLast();
            }
        }
    }

    // -------------------------------------------------------------------------
    public void TrimFromStartToMaxCount(Int32 maxCount) {
        if (maxCount < 0) throw new ArgumentOutOfRangeException(nameof(maxCount));
        using(Lock.Scope lockScope= padlock.EnterScope()) {
            // This keeps the last maxCount items: with 5 items and maxCount 3, the two at the
            // front are dropped.
            while (list.Count > maxCount) {
                list.RemoveFirst();
            }
        }
    }
    
    // -------------------------------------------------------------------------
    public void TrimFromStart(Int32 count) {
        if (count < 0) throw new ArgumentOutOfRangeException(nameof(count));
        using(Lock.Scope lockScope= padlock.EnterScope()) {
            // The loop stops early once the list is empty, so a count larger than Count just
            // clears the list: count 10 on 4 items removes 4 and does not throw.
            for(Int32 i= 0; i < count && list.Count > 0; i++) {
                list.RemoveFirst();
            }
        }
    }

    // -------------------------------------------------------------------------
    public void TrimFromEnd(Int32 count) {
        if (count < 0) throw new ArgumentOutOfRangeException(nameof(count));
        using(Lock.Scope lockScope= padlock.EnterScope()) {
            for(Int32 i= 0; i < count && list.Count > 0; i++) {
                list.RemoveLast();
            }
        }
    }

    // -------------------------------------------------------------------------
    public Boolean Contains(T item) {
        using(Lock.Scope lockScope= padlock.EnterScope()) {
            // Contains and Remove use the default equality comparer of T; Remove deletes only the
            // first matching node and returns false when none matches.
            return list.Contains(item);
        }
    }
    
    // -------------------------------------------------------------------------
    public Boolean Remove(T item) {
        using(Lock.Scope lockScope= padlock.EnterScope()) {
            return list.Remove(item);
        }
    }

    // -------------------------------------------------------------------------
    public void Clear() {
        using(Lock.Scope lockScope= padlock.EnterScope()) {
            list.Clear();
        }
    }

    // -------------------------------------------------------------------------
    public List<T> Snapshot() {
        using(Lock.Scope lockScope= padlock.EnterScope()) {
            // ToList copies the values while the lock is held, so the returned list does not
            // change with later adds and removes.
            return list.ToList();
        }
    }
    
    // -------------------------------------------------------------------------
    public IEnumerator<T> GetEnumerator() {
        using(Lock.Scope lockScope= padlock.EnterScope()) {
            // The lock is taken here and again inside Snapshot; System.Threading.Lock lets the
            // same thread enter again, so the two entries nest instead of blocking. The enumerator
            // then runs over the copy after the lock is released.
            return Snapshot().GetEnumerator();
        }
    }

    // -------------------------------------------------------------------------
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    
    // -------------------------------------------------------------------------
}
