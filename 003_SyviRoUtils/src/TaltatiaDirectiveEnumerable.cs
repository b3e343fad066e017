using System.Collections;
using System.Collections.Generic;

namespace SyviRo.Utils;

/// <summary>
/// The numbered variants of directive dir in str as a foreach source; Format uses the number of
/// the enumerator last handed out, so it is called inside the loop.
/// </summary>
public sealed class TaltatiaDirectiveEnumerable : IEnumerable<string>
{
  private readonly string str;
  private readonly string dir;
  private readonly TaltatiaDirectiveFirstNumber first;
  private readonly bool numbers;
  private TaltatiaDirectiveEnumerator current;

  public TaltatiaDirectiveEnumerable(string str, string dir, TaltatiaDirectiveFirstNumber first, bool numbers)
  {
    this.str = str;
    this.dir = dir;
    this.first = first;
    this.numbers = numbers;
  }

  public TaltatiaDirectiveEnumerator GetEnumerator() => current = new TaltatiaDirectiveEnumerator(str, dir, first, numbers);

  IEnumerator<string> IEnumerable<string>.GetEnumerator() => GetEnumerator();

  IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

  public string Format(string format, params object[] args) => (current ?? throw new System.InvalidOperationException()).Format(format, args);
}
