/*
 * Fits a string to an exact length, by padding on a chosen side or by cutting off the end, and
 * swaps two variables by reference.
 */
using System;
using System.Runtime;
using System.Runtime.CompilerServices;

namespace SyviRo.Utils
{
  /// <summary>
  /// Contains utility functions for all kind of enumeration types.
  /// </summary>
  public static class Utils
  {
    public static string GetFixedLengthString(string value, int length, char paddingChar, PaddingPositions paddingPosition)
    {
      // The string goes to the exception's one-string constructor, which for ArgumentNullException
      // is the parameter name.
      Guard.Against<ArgumentNullException>(value == null, "value");
      Guard.Against<ArgumentException>(length < 0, "length < 0");

      // A shorter value is padded, e.g. "ab" to length 5 with '*' on the right gives "ab***".
      // Other padding positions throw, but only when padding is needed.
      if (value != null && value.Length < length)
      {
        if (paddingPosition == PaddingPositions.Right)
        {
          return value.PadRight(length, paddingChar);
        }
        
        if (paddingPosition == PaddingPositions.Left)
        {
          return value.PadLeft(length, paddingChar);
        }
        
        throw new NotImplementedException(paddingPosition.ToString());
      }

      if (value != null && value.Length > length)
      {
        // A longer value keeps its first characters, e.g. "abcdef" at length 4 gives "abcd". A
        // value of exactly the right length is returned unchanged.
        return value.Substring(0, length);
      }

      return value;
    }
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
    public static void Swap<T>(ref T arg1, ref T arg2)
    {
      var temp = arg2;
      arg2 = arg1;
      arg1 = temp;
    }
  }
}
