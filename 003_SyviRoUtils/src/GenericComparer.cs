using System;
using System.Collections;
using System.Collections.Generic;

namespace SyviRo.Utils
{
    /// <summary>
    /// Defines a comparer which can be instantiated with a custom compare procedure.
    /// </summary>
    public class GenericComparer<T> : IComparer<T>
    {
        public readonly Func<T, T, int> CompareFunction;

        public GenericComparer(Func<T, T, int> compareFunction)
        {
            this.CompareFunction = compareFunction;
        }

        public int Compare(T x, T y)
        {
            return CompareFunction(x, y);
        }
    }
}
