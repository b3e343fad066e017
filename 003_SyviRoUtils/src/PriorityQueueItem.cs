/*
 * Read-only pairing of a value with its priority; the constructor that sets both fields is
 * internal to the assembly.
 */
using System.Runtime.CompilerServices;

namespace SyviRo.Utils
{
  public struct PriorityQueueItem<TValue, TPriority>
  {
    readonly TValue _value;
    readonly TPriority _priority;

    public TValue Value => _value;
    public TPriority Priority => _priority;

    internal PriorityQueueItem(TValue val, TPriority pri)
    {
      _value = val;
      _priority = pri;
    }
  }
}
