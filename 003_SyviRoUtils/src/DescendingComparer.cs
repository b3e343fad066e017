/*
 * Reverses any ascending comparer by calling it with its arguments swapped. Unlike negating the
 * result, swapping stays correct when the inner comparer returns int.MinValue.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime;
using System.Runtime.CompilerServices;

namespace SyviRo.Utils
{
  [Serializable]
  public class DescendingComparer<T> : IComparer<T>
  {
    private readonly IComparer<T> ascendingComparer;

    public DescendingComparer(IComparer<T> ascendingComparer)
    {
      this.ascendingComparer = ascendingComparer;
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public int Compare(T x, T y) => ascendingComparer.Compare(y, x);
  }
}
