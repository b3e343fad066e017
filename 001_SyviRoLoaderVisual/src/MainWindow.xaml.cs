/*
 * Declares a delegate that takes a pointer-sized lParam and returns a bool.
 */
using System;

namespace SyviRo.Loader.Visual
{
    public delegate bool TaltatiaWindowControlSizeInfoDelegate(IntPtr lParam);
}
