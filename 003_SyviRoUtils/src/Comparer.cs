/*
 * Adapts a Comparison<T1, T2> delegate to IComparer<T1, T2> so that values of two different types
 * can be compared. Because the constructor is protected, instances come from Create, and Compare
 * passes each call to the stored delegate.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime;
using System.Runtime.CompilerServices;

namespace SyviRo.Utils
{
  public class Comparer<T1, T2> : IComparer<T1, T2>
  {
    private Comparison<T1, T2> comparison;
    protected Comparer()
    {
    }

    public static Comparer<T1, T2> Create(Comparison<T1, T2> comparison) => new Comparer<T1, T2>() { comparison = comparison };

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public int Compare(T1 x, T2 y) => comparison(x, y);
  }
}
