/*
 * Walks the numbered directives of one directive name inside a string and yields each directive's
 * content in turn. MoveNext raises counter, builds a name from dir (the number is put into "{0}"
 * or appended), looks it up with GetDirective, and records the match span in fromPos and toPos.
 * When a number is missing, it tries dir2, may jump to the next DirectiveNumbers threshold, or
 * ends. The per-item helpers reuse the current number to reach related directives, and Replace and
 * ReplaceDirective edit str in place and shift the span so that enumeration can go on. Counter -1
 * means the enumeration has not started and int.MaxValue means it has ended; most members throw in
 * those two states.
 */
using System.Collections;

namespace SyviRo.Utils;

public sealed class TaltatiaDirectiveEnumerator : IEnumerator<string>
  {
    #region variables
    /// <summary>
    /// Fallback name tried by MoveNext when dir yields no content. If it starts with '#', MoveNext
    /// only checks that its text followed by ';' occurs, and current keeps the empty result from
    /// dir.
    /// </summary>
    private string? dir2 = null;
    public string? Dir2 { get => dir2; set => dir2 = value; }

    
    /// <summary>
    /// Substitution tree applied to the number text by CurrentNumberString. The number is wrapped
    /// in brackets before substitution, and the brackets are stripped afterwards.
    /// </summary>
    private StringExtensions.SubstituteTreeElement? numSub = null;
    public StringExtensions.SubstituteTreeElement? NumSub { get => numSub; set => numSub = value; }
    
    private string str;
    private readonly string dir;
    /// <summary>
    /// Jump thresholds used when numbers is true. After a missing number, counter is set to the
    /// next threshold minus one, so the loop's increment tries that threshold. Example: number 7 is
    /// missing, counter becomes 99, and the next try is 100. Past 9000 no threshold remains, so
    /// enumeration ends. The first entry is never used as a target because the search starts at
    /// index 1.
    /// </summary>
    [TaltatiaStaticConstantOK] public static readonly IReadOnlyList<int> DirectiveNumbers = new[] { 1, 100, 500, 1000, 1500, 2000, 2500, 3000, 3500, 4000, 4500, 5000, 5500, 9000 };
    /// <summary>
    /// The same thresholds followed by int.MaxValue, which is the value counter holds once
    /// enumeration has ended.
    /// </summary>
    [TaltatiaStaticConstantOK] public static readonly IReadOnlyList<int> DirectiveNumbersWithMax = new[] { 1, 100, 500, 1000, 1500, 2000, 2500, 3000, 3500, 4000, 4500, 5000, 5500, 9000, int.MaxValue };
    private readonly TaltatiaDirectiveFirstNumber first0;
    /// <summary>
    /// The effective mode. For OneAndPosition it follows faze, which starts as One and switches to
    /// EmptyOnlyPosition when the numbered pass finds nothing more.
    /// </summary>
    private TaltatiaDirectiveFirstNumber first => first0 == TaltatiaDirectiveFirstNumber.OneAndPosition ? faze : first0;
    private TaltatiaDirectiveFirstNumber faze;
    private readonly bool numbers;
    /// <summary>
    /// -1 before the first MoveNext and int.MaxValue after the end. In EmptyOnlyPosition mode it
    /// holds the start position of the current match instead of a number.
    /// </summary>
    private int counter = -1;
    /// <summary>
    /// Set when EmptyOrOne mode found the unnumbered directive at 0. Counter is then raised to 1 so
    /// that the next step tries 2, and every member treats the pair counter 1 with this flag as
    /// number 0, which means unnumbered.
    /// </summary>
    private bool counterEmpty = false;
    /// <summary>
    /// Span of the current directive in str, as reported by GetDirective. The edit helpers act on
    /// it only when fromPos is positive.
    /// </summary>
    private int fromPos;
    private int toPos;
    private string? current = null;
    #endregion
    #region properties
    /// <summary>
    /// True for One mode. For Empty and EmptyAndOne it is true except at counter 0. For EmptyOrOne
    /// it is true unless the unnumbered form was taken at counter 1.
    /// </summary>
    public bool IsNumbered => first is TaltatiaDirectiveFirstNumber.One || (first == TaltatiaDirectiveFirstNumber.Empty && counter != 0) || (first == TaltatiaDirectiveFirstNumber.EmptyAndOne && counter != 0) || (first == TaltatiaDirectiveFirstNumber.EmptyOrOne && (counter != 1 || !counterEmpty));
    public int CurrentNumber => counter;
    public string CurrentNumberString
    {
      get
      {
        // The unnumbered case maps to 0 and so yields empty text; the two boundary states yield
        // marker words instead of numbers.
        switch (counter == 1 && counterEmpty ? 0 : counter)
        {
          case -1: return "START";
          case int.MaxValue: return "END";
        }

        string res = string.Empty;
        if (counter > 0)
          res = counter.ToString();
        // Example: counter 3 substitutes "[3]" and then trims the brackets. For an unnumbered item
        // "[]" is substituted, so the tree can supply text for the empty number.
        if (numSub != null)
          res = ("[" + res + "]").Substitute(numSub).RemoveFromBegin("[").RemoveFromEnd("]");
        return res;
      }
    }
    public string CurrentString => current!;
    public int CurrentFromPos => fromPos;
    public int CurrentToPos => toPos;
    #endregion
    #region Constructor
    public TaltatiaDirectiveEnumerator(string str, string dir, TaltatiaDirectiveFirstNumber first, bool numbers)
    {
      this.str = str;
      this.dir = dir;
      first0 = first;
      if (first == TaltatiaDirectiveFirstNumber.OneAndPosition)
        faze = TaltatiaDirectiveFirstNumber.One;
      // In position mode counter holds text positions, not numbers, so threshold jumps are
      // switched off.
      if (first == TaltatiaDirectiveFirstNumber.EmptyOnlyPosition)
        numbers = false;
      this.numbers = numbers;
    }
    #endregion
    #region Goto
    /// <summary>
    /// Stores newCounter - 1 so that the increment in the next MoveNext lands on newCounter, and
    /// refuses to move backwards. Example: at counter 5, DoGoto(10) sets counter to 9 and returns
    /// true, so MoveNext tries 10. DoGoto(5) gives 4, which is less than 5, so it returns false.
    /// </summary>
    public bool DoGoto(int newCounter)
    {
      newCounter--;
      if (newCounter < counter)
        return false;
      counter = newCounter;
      return true;
    }
    #endregion
    #region GetDirective
    public string GetDirective(string dir)
    {
      // Name building shared by the helpers below. Number 0 uses dir with "{0}" replaced by empty
      // text. Any other number is formatted into "{0}" or appended, so dir "ITEM" with counter 3
      // gives "ITEM3" and "A{0}B" gives "A3B". Position mode uses dir unchanged.
      switch (counter == 1 && counterEmpty ? 0 : counter)
      {
        case 0:
          if (first == TaltatiaDirectiveFirstNumber.EmptyOnlyPosition)
            return str.GetDirective(dir);
          return dir.Contains("{0}") ? str.GetDirective(string.Format(dir, "")) : str.GetDirective(dir);
        case -1:
        case int.MaxValue:
          throw new InvalidOperationException();
      }
      if (first == TaltatiaDirectiveFirstNumber.EmptyOnlyPosition)
        return str.GetDirective(dir);
      return dir.Contains("{0}") ? str.GetDirective(string.Format(dir, counter)) : str.GetDirective(dir + counter);
    }
    #endregion
    #region GetDirectiveWithAdditions
    /// <summary>
    /// The first parameter is the mode for the string-level lookup and shadows the field, hence
    /// this.first. Position mode has no number to build a name from, so it throws.
    /// </summary>
    public PBArray<string> GetDirectiveWithAdditions(string dir, TaltatiaDirectiveFirstNumber first = TaltatiaDirectiveFirstNumber.One)
    {
      switch (counter == 1 && counterEmpty ? 0 : counter)
      {
        case 0:
          if (this.first == TaltatiaDirectiveFirstNumber.EmptyOnlyPosition)
            throw new InvalidOperationException();
          return dir.Contains("{0}") ? str.GetDirectiveWithAdditions(string.Format(dir, ""), first) : str.GetDirectiveWithAdditions(dir, first);
        case -1:
        case int.MaxValue:
          throw new InvalidOperationException();
      }
      if (this.first == TaltatiaDirectiveFirstNumber.EmptyOnlyPosition)
        throw new InvalidOperationException();
      return dir.Contains("{0}") ? str.GetDirectiveWithAdditions(string.Format(dir, counter), first) : str.GetDirectiveWithAdditions(dir + counter, first);
    }
    /// <summary>
    /// Same naming as the overload above, but it passes composingFunc and ordinal comparison to the
    /// string-level call.
    /// </summary>
    public string GetDirectiveWithAdditions(string dir, Func< string, IEnumerable<string>, string> composingFunc, TaltatiaDirectiveFirstNumber first = TaltatiaDirectiveFirstNumber.One)
    {
      switch (counter == 1 && counterEmpty ? 0 : counter)
      {
        case 0:
          if (this.first == TaltatiaDirectiveFirstNumber.EmptyOnlyPosition)
            throw new InvalidOperationException();
          return dir.Contains("{0}") ? str.GetDirectiveWithAdditions(string.Format(dir, ""), composingFunc, first, StringComparison.Ordinal) : str.GetDirectiveWithAdditions(dir, composingFunc, first, StringComparison.Ordinal);
        case -1:
        case int.MaxValue:
          throw new InvalidOperationException();
      }
      if (this.first == TaltatiaDirectiveFirstNumber.EmptyOnlyPosition)
        throw new InvalidOperationException();
      return dir.Contains("{0}") ? str.GetDirectiveWithAdditions(string.Format(dir, counter), composingFunc, first, StringComparison.Ordinal) : str.GetDirectiveWithAdditions(dir + counter, composingFunc, first, StringComparison.Ordinal);
    }
    #endregion
    #region TryGetDirective
    /// <summary>
    /// In the unnumbered and position cases the lookup is made on dir with "{0}" emptied or
    /// unchanged; the result and value come straight from the string-level TryGetDirective.
    /// </summary>
    public bool TryGetDirective(string dir, out string? value)
    {
      switch (counter == 1 && counterEmpty ? 0 : counter)
      {
        case 0:
          if (first == TaltatiaDirectiveFirstNumber.EmptyOnlyPosition)
            return str.TryGetDirective(dir, out value);
          return dir.Contains("{0}") ? str.TryGetDirective(string.Format(dir, ""), out value) : str.TryGetDirective(dir, out value);
        case -1:
        case int.MaxValue:
          throw new InvalidOperationException();
      }
      if (first == TaltatiaDirectiveFirstNumber.EmptyOnlyPosition)
        return str.TryGetDirective(dir, out value);
      return dir.Contains("{0}") ? str.TryGetDirective(string.Format(dir, counter), out value) : str.TryGetDirective(dir + counter, out value);
    }
    #endregion
    #region GetDirectiveEnumerable
    /// <summary>
    /// Returns a new enumerable over the directive named for the current item, with its own first
    /// and numbers settings that are independent of this enumerator's.
    /// </summary>
    public TaltatiaDirectiveEnumerable GetDirectiveEnumerable(string dir, TaltatiaDirectiveFirstNumber first = TaltatiaDirectiveFirstNumber.One, bool numbers = true)
    {
      switch (counter == 1 && counterEmpty ? 0 : counter)
      {
        case 0:
          if (this.first == TaltatiaDirectiveFirstNumber.EmptyOnlyPosition)
            throw new InvalidOperationException();
          return dir.Contains("{0}") ? str.GetDirectiveEnumerable(string.Format(dir, ""), first, numbers) : str.GetDirectiveEnumerable(dir, first, numbers);
        case -1:
        case int.MaxValue:
          throw new InvalidOperationException();
      }
      if (this.first == TaltatiaDirectiveFirstNumber.EmptyOnlyPosition)
        throw new InvalidOperationException();
      return dir.Contains("{0}") ? str.GetDirectiveEnumerable(string.Format(dir, counter), first, numbers) : str.GetDirectiveEnumerable(dir + counter, first, numbers);
    }
    #endregion
    #region HasDirective
    /// <summary>
    /// In position mode the search starts at counter + 1, one past the start of the current match.
    /// </summary>
    public bool HasDirective(string dir)
    {
      switch (counter == 1 && counterEmpty ? 0 : counter)
      {
        case 0:
          if (first == TaltatiaDirectiveFirstNumber.EmptyOnlyPosition)
            return str.HasDirective(dir, StringComparison.Ordinal, counter + 1, out _);
          return dir.Contains("{0}") ? str.HasDirective(string.Format(dir, "")) : str.HasDirective(dir);
        case -1:
        case int.MaxValue:
          throw new InvalidOperationException();
      }
      if (first == TaltatiaDirectiveFirstNumber.EmptyOnlyPosition)
        return str.HasDirective(dir, StringComparison.Ordinal, counter + 1, out _);
      return dir.Contains("{0}") ? str.HasDirective(string.Format(dir, counter)) : str.HasDirective(dir + counter);
    }
    #endregion
    #region ToDirective
    /// <summary>
    /// Operates on the str parameter, which shadows the field, so it wraps the given text rather
    /// than the enumerated string.
    /// </summary>
    public string ToDirective(string str, string dir)
    {
      switch (counter == 1 && counterEmpty ? 0 : counter)
      {
        case 0:
          if (first == TaltatiaDirectiveFirstNumber.EmptyOnlyPosition)
            return str.ToDirective(dir);
          return dir.Contains("{0}") ? str.ToDirective(string.Format(dir, "")) : str.ToDirective(dir);
        case -1:
        case int.MaxValue:
          throw new InvalidOperationException();
      }
      if (first == TaltatiaDirectiveFirstNumber.EmptyOnlyPosition)
        return str.ToDirective(dir);
      return dir.Contains("{0}") ? str.ToDirective(string.Format(dir, counter)) : str.ToDirective(dir + counter);
    }
    #endregion
    #region CopyDirective
    /// <summary>
    /// Copies the directive named for the current item out of str using ordinal comparison.
    /// </summary>
    public string CopyDirective(string dir)
    {
      switch (counter == 1 && counterEmpty ? 0 : counter)
      {
        case 0:
          if (first == TaltatiaDirectiveFirstNumber.EmptyOnlyPosition)
            return str.CopyDirective(dir, StringComparison.Ordinal);
          return dir.Contains("{0}") ? str.CopyDirective(string.Format(dir, ""), StringComparison.Ordinal) : str.CopyDirective(dir, StringComparison.Ordinal);
        case -1:
        case int.MaxValue:
          throw new InvalidOperationException();
      }
      if (first == TaltatiaDirectiveFirstNumber.EmptyOnlyPosition)
        return str.CopyDirective(dir, StringComparison.Ordinal);
      return dir.Contains("{0}") ? str.CopyDirective(string.Format(dir, counter), StringComparison.Ordinal) : str.CopyDirective(dir + counter, StringComparison.Ordinal);
    }
    #endregion
    #region GetSubstitute
    /// <summary>
    /// Example: prefix "X_", counter 4 and suffix "_" give "X_4_"; an unnumbered item or position
    /// mode gives "X__".
    /// </summary>
    public string GetSubstitute(string prefix, string suffix = "")
    {
      switch (counter == 1 && counterEmpty ? 0 : counter)
      {
        case 0:
          return prefix + suffix;
        case -1:
        case int.MaxValue:
          throw new InvalidOperationException();
      }
      return first == TaltatiaDirectiveFirstNumber.EmptyOnlyPosition ? prefix + suffix : prefix + counter + suffix;
    }
    #endregion
    #region Format
    /// <summary>
    /// The current number fills "{0}", or empty text does when the item is unnumbered or in
    /// position mode.
    /// </summary>
    public string Format(string format, params object[] args)
    {
      switch (counter == 1 && counterEmpty ? 0 : counter)
      {
        case 0:
          return string.Format(format, string.Empty, args);
        case -1:
        case int.MaxValue:
          throw new InvalidOperationException();
      }
      return first == TaltatiaDirectiveFirstNumber.EmptyOnlyPosition ? string.Format(format, string.Empty, args) : string.Format(format, counter, args);
    }
    #endregion
    #region ReplaceDirective
    /// <summary>
    /// Replaces the current span. With bodyOnly, a span that starts with "#NAME=" keeps that prefix
    /// and the trailing ';', and a "#NAME_BEGIN;" span keeps both markers, so only the content
    /// changes. Example: for "#A3=old;", launchPos moves 4 characters and len drops from 8 to 3,
    /// which covers "old".
    /// </summary>
    public string ReplaceDirective(string newValue, bool bodyOnly = true)
    {
      switch (counter == 1 && counterEmpty ? 0 : counter)
      {
        case -1:
        case int.MaxValue:
          throw new InvalidOperationException();
      }
      if (fromPos > 0 && toPos > fromPos)
      {
        int launchPos = fromPos;
        int len = toPos - fromPos;
        if (bodyOnly)
        {
          // Unnumbered items and position mode use dir itself as the name; otherwise the
          // substituted number text is used.
          string currentStr = first == TaltatiaDirectiveFirstNumber.EmptyOnlyPosition || (counter == 1 && counterEmpty) ? string.Empty : CurrentNumberString;
          string name = string.IsNullOrEmpty(currentStr) ? dir : dir.Contains("{0}") ? string.Format(dir, currentStr) : dir + currentStr;
          if (str.PBPos("#" + name + "=", fromPos) == fromPos)
          {
            launchPos += ("#" + name + "=").Length;
            len -= ("#" + name + "=;").Length;
          }
          else if (str.PBPos("#" + name + "_BEGIN;", fromPos) == fromPos)
          {
            launchPos += $"#{name}_BEGIN;".Length;
            len -= $"#{name}_BEGIN;#{name}_END;".Length;
          }
        }
        str = str.PBReplace(launchPos, len, newValue);
        // Moves the span end by the change in length so that a later ReplaceDirective or Replace
        // still sees the whole directive.
        toPos += newValue.Length - len;
      }
      return str;
    }
    #endregion
    #region ReplaceAll
    public string ReplaceAll(string oldValue, string newValue)
    {
      int pos = str.PBPos(oldValue);
      // Each pass searches from just after the inserted newValue, so inserted text is not searched
      // again.
      while (pos > 0)
      {
        // Replace keeps the current span in step with the edit. An occurrence that partly overlaps
        // the span makes it throw.
        Replace(pos, oldValue.Length, newValue);
        pos = str.PBPos(oldValue, pos + newValue.Length);
      }
      return str;
    }
    #endregion
    #region Replace
    /// <summary>
    /// An edit wholly before the span shifts both ends, and also counter in position mode because
    /// counter equals fromPos there. An edit inside the span shifts only toPos, and a partial
    /// overlap throws. Example: with span 10..20, replacing 2 characters at 3 with 5 characters
    /// moves the span to 13..23.
    /// </summary>
    public string Replace(int from, int len, string newValue)
    {
      switch (counter == 1 && counterEmpty ? 0 : counter)
      {
        case -1:
        case int.MaxValue:
          throw new InvalidOperationException();
      }
      if (from > 0 && len > 0)
      {
        if (from + len <= fromPos)
        {
          if (first == TaltatiaDirectiveFirstNumber.EmptyOnlyPosition)
          {
            counter += newValue.Length - len;
          }
          fromPos += newValue.Length - len;
          toPos   += newValue.Length - len;
        }
        else if (from >= fromPos && from + len <= toPos)
        {
          toPos += newValue.Length - len;
        }
        else if (from < toPos)
          throw new InvalidOperationException();
          
        str = str.PBReplace(from, len, newValue);
      }
      return str;
    }
    #endregion
    #region IDisposable, IEnumerator
    public string Current
    {
      get
      {
        switch (counter == 1 && counterEmpty ? 0 : counter)
        {
          case -1:
          case int.MaxValue:
            throw new InvalidOperationException();
        }
        return current!;
      }
    }
 
    public void Dispose()
    {
      // Only counter and current are cleared; faze is left as it is, so a later MoveNext continues
      // in the current phase.
      counter = -1;
      current = null;
    }

    object IEnumerator.Current
    {
      get
      {
        switch (counter == 1 && counterEmpty ? 0 : counter)
        {
          case -1:
          case int.MaxValue:
            throw new InvalidOperationException();
        }
        return current!;
      }
    }

    /// <summary>
    /// The loop repeats through continue on a threshold jump, on a retry after a missing unnumbered
    /// form, or on a switch to position scanning.
    /// </summary>
    public bool MoveNext()
    {
      while (true)
      {
        switch (counter == 1 && counterEmpty ? 0 : counter)
        {
          // Only the end state throws; -1 is the normal start state.
          case int.MaxValue:
            throw new InvalidOperationException();
        }
        string newCurrent, currentStr;
        bool moveResult;

        if (first == TaltatiaDirectiveFirstNumber.EmptyOnlyPosition)
        {
          // Each call searches from one past the previous match start, starting at 1. Counter then
          // takes the found start position.
          if (counter < 0)
            counter = 0;
          string newCurrentEmptyOnlyPosition = str.GetDirective(dir, StringComparison.Ordinal, counter + 1, out fromPos, out toPos);
          if (fromPos <= 0)
          {
            counter = int.MaxValue;
            current = null;
            return false;
          }
          counter = fromPos;
          current = newCurrentEmptyOnlyPosition;
          return true;
        }

        counter++;
        // When counter first reaches 0, enumeration ends at once if str is empty or contains no
        // '#' followed by the part of dir before "{0}", unless dir2 may still match.
        if (counter == 0 && (string.IsNullOrEmpty(str) || str.IndexOfOrdinal("#" + dir.TextBeforeText("{0}", dir, StringComparison.Ordinal)) == -1) && dir2 == null)
        {
          counter = int.MaxValue;
          return false;
        }

        switch (first)
        {
          // One skips 0 and starts at 1; Empty skips 1 after the unnumbered 0, so it tries 2 next.
          case TaltatiaDirectiveFirstNumber.One: if (counter == 0 ) counter = 1; break;
          case TaltatiaDirectiveFirstNumber.Empty: if (counter == 1) counter = 2; break;
        }
        currentStr = CurrentNumberString;
        // Empty number text, from counter 0 or from a substitution that yields nothing, looks up
        // the bare dir.
        if (string.IsNullOrEmpty(currentStr))
          newCurrent = str.GetDirective(dir, StringComparison.Ordinal, 1, out fromPos, out toPos);
        else if (dir.Contains("{0}"))
          newCurrent = str.GetDirective(string.Format(dir, currentStr), StringComparison.Ordinal, 1, out fromPos, out toPos);
        else
          newCurrent = str.GetDirective(dir + currentStr, StringComparison.Ordinal, 1, out fromPos, out toPos);

        moveResult = !string.IsNullOrEmpty(newCurrent);
        if (!moveResult && dir2 != null)
        {
          if (dir2.StartsWithOrdinal('#'))
          {
            if (string.IsNullOrEmpty(currentStr))
              moveResult = str.PBPos(dir2 + ";") > 0;
            else if (dir2.Contains("{0}"))
              moveResult = str.PBPos(string.Format(dir2, currentStr) + ";") > 0;
            else
              moveResult = str.PBPos(dir2 + currentStr + ";") > 0;
          }
          else
          {
            string? newCurrent2;
            if (string.IsNullOrEmpty(currentStr))
              newCurrent2 = str.GetDirective(dir2, StringComparison.Ordinal, 1, out fromPos, out toPos);
            else if (dir2.Contains("{0}"))
              newCurrent2 = str.GetDirective(string.Format(dir2, currentStr), StringComparison.Ordinal, 1, out fromPos, out toPos);
            else
              newCurrent2 = str.GetDirective(dir2 + currentStr, StringComparison.Ordinal, 1, out fromPos, out toPos);
            moveResult = !string.IsNullOrEmpty(newCurrent2);
            if (moveResult)
              newCurrent = newCurrent2!;
          }
        }
        if (!moveResult)
        {
          // A missing unnumbered form does not end EmptyOrOne or EmptyAndOne; the loop goes on to
          // number 1.
          if ((first == TaltatiaDirectiveFirstNumber.EmptyOrOne || first == TaltatiaDirectiveFirstNumber.EmptyAndOne) && counter == 0)
          {
            // Radi rane pretpostavke, ovako se obično ne definiše, ali može...
            // onda će for moveNext ovde da prođe i tačno partici će za counter == 0 da uzme bez broja
            // jer je to i pretpostavio pri svom projektovanju
            continue;
          }
          if (numbers)
          {
            bool wasInNumbers = false;
            for (int i = 1; i < DirectiveNumbers.Count; i++)
            {
              if (counter >= DirectiveNumbers[i])
                continue;
              counter = DirectiveNumbers[i] - 1;
              wasInNumbers = true;
              break;
            }
            if (wasInNumbers)
            {
              continue;
            }
          }
          // No threshold is left or jumps are off, so the enumerator enters the end state.
          counter = int.MaxValue;
          current = null;
        }
        else
        {
          // The unnumbered form was found, so it is recorded as counter 1 with the flag set, and
          // the next step tries 2.
          if (first == TaltatiaDirectiveFirstNumber.EmptyOrOne && counter == 0)
          {
            counter = 1;
            counterEmpty = true;
          }
          current = newCurrent;
        }

        // Used in first == TaltatiaDirectiveFirstNumber.OneAndPosition
        if (!moveResult && first0 == TaltatiaDirectiveFirstNumber.OneAndPosition && faze == TaltatiaDirectiveFirstNumber.One)
        {
          // The numbered pass is over, so the enumerator switches to position scanning and
          // restarts counter at -1 within the same call.
          faze = TaltatiaDirectiveFirstNumber.EmptyOnlyPosition;
          counter = -1;
          current = null;
          continue;
        }

        return moveResult;
      }
    }

    public void Reset()
    {
      // Restores the first phase for OneAndPosition before clearing the position.
      if (first0 == TaltatiaDirectiveFirstNumber.OneAndPosition)
        faze = TaltatiaDirectiveFirstNumber.One;
      counter = -1;
      current = null;
    }

    #endregion
  }
