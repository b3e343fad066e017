namespace SyviRo.Utils;

using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data;
using System.Threading;
using System.Text.RegularExpressions;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Text;
using System.Linq;
using System.Globalization;

public static partial class StringExtensions {
	[MethodImpl(MethodImplOptions.AggressiveInlining), TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
	public static string PBLower(this string str) {
		if (str is null) return null;
		var res = str.ToLowerInvariant();
		if (res.Length < 100) {
			if (EqualsOrdinal(res, str)) res = str;
			string sinterned = string.IsInterned(res);
			if (!(sinterned is null)) return sinterned;
		}
		return res;
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining), TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
	public static string PBUpper(this string str) {
		if (str is null) return null;
		var res = str.ToUpperInvariant();
		if (res.Length < 100) {
			if (EqualsOrdinal(res, str)) res = str;
			string sinterned = string.IsInterned(res);
			if (!(sinterned is null)) return sinterned;
		}
		return res;
	}

	/// <summary>
	/// Positions are 1-based, as in the reporting language. A null str or repl gives "" and an
	/// empty str gives repl. A start below 1 is treated as 1 and a negative n as 0. Example:
	/// "abcdef", start 3, n 2, repl "X" gives "ab" + "X" + "ef" = "abXef".
	/// </summary>
	public static string PBReplace(this string str, int start, int n, string repl) {
		if (str is null || repl is null) return "";
		if (string.IsNullOrEmpty(str)) return repl;
		if (start < 1) start = 1;
		if (n < 0) n = 0;
		// A start past the end appends repl rather than failing.
		if (start > str.Length) return str + repl;
		var left = str.Substring(0, start - 1);
		if (start + n <= str.Length) {
			var right = str.Substring(start + n - 1);
			return left + repl + right;
		} else return left + repl;
	}

	/// <summary>
	/// Same 1-based replace as above, but with isDirective it may also wrap an open "#NAME="
	/// directive that repl lands inside with dirBegin and NAME + "_END". In that case start is
	/// moved so the caller keeps pointing at the same place.
	/// </summary>
	public static string PBReplace(this string str, ref int start, int n, string repl, bool isDirective) {
		if (str is null || repl is null) return "";
		if (string.IsNullOrEmpty(str)) return repl;
		if (start < 1) start = 1;
		if (n < 0) n = 0;
		string left;
		// With start past the end, left keeps the whole string and right becomes "", so repl is
		// appended.
		if (start > str.Length) left = str; else left = str.Substring(0, start - 1);
		String right;
		if (start + n <= str.Length) right = str.Substring(start + n - 1); else right = "";
		// Otezzde, ako repl sadrzi {(I|#)ID..=} poraka, zagragja ja so BEGIN;(I|#)ID...=....; END
		if (isDirective && repl.Contains(';')) {
			// Najprvin provera dali repl sodrzi direktiva
			var dirLen = repl.Length;
			// dirpos holds the index of the last '#' while the chars after it are still a name
			// (A-Z, 0-9, '_'), and -1 otherwise.
			var dirp = 0;
			var dirpos = -1;
			while (dirp < dirLen) {
				var dirc = repl[dirp];
				if (dirc == ';') {
					if (dirpos >= 0) {
						// "#NAME;" inside repl means repl carries a directive of its own, so the
						// wrapping below is skipped. dirp = -1 is the "skip" flag.
						dirp = -1;
						break;
					}
				} else if (dirpos >= 0 && dirc == '=') {
					var dirn = repl.Substring(dirpos, dirp - dirpos);
					// "#COL..=" and "#VAL..=" markers are allowed inside repl. Any other "#NAME="
					// cancels the wrapping.
					if (dirn.StartsWithOrdinal("#COL") || dirn.StartsWithOrdinal("#VAL")) {
						dirpos = -1; dirp += 1;
						continue;
					}
					dirp = -1;
					break;
				} else if (dirc == '#') {
					dirpos = dirp;
				} else if (dirpos >= 0 && (dirc >= 'A' && dirc <= 'Z' || dirc >= '0' && dirc <= '9' || dirc == '_')) {
					dirp += 1;
					continue;
				} else dirpos = -1;
				dirp += 1;
			}
			// Wrapping continues only when repl held no directive except #COL/#VAL ones.
			if (dirp >= 0) {
				// Sega proverka da nema direktiva od desnata strana
				dirLen = right.Length;
				dirp = 0;
				dirpos = -1;
				while (dirp < dirLen) {
					var dirc = right[dirp];
					if (dirc == ';') {
						// The scan of right stops at its first ';'. If that ';' closes a "#NAME",
						// dirp is set to dirLen, meaning "do not wrap".
						if (dirpos >= 0) dirp = dirLen;
						break;
					} else if (dirpos >= 0 && dirc == '=') {
						var dirn = right.Substring(dirpos, dirp - dirpos);
						if (dirn.StartsWithOrdinal("#COL") || dirn.StartsWithOrdinal("#VAL")) {
							dirpos = -1; dirp += 1;
							continue;
						}
						// A non-#COL/#VAL directive opening in right before any ';' also cancels
						// the wrapping.
						dirp = dirLen;
						break;
					} else if (dirc == '#') {
						dirpos = dirp;
					} else if (dirpos >= 0 && (dirc >= 'A' && dirc <= 'Z' || dirc >= '0' && dirc <= '9' || dirc == '_')) {
						dirp += 1;
						continue;
					} else dirpos = -1;
					dirp += 1;
				}
				// dirp < dirLen means right reaches a plain ';' with no directive before it, so
				// the replaced text sits inside a directive body that ends at that ';'.
				if (dirp < dirLen) {
					// 0-based index of the ';' in right. The "_END" marker is inserted just before
					// it.
					var rightstrpos = dirp;

					var leftLen = left.Length;
					var leftpos = leftLen - 1;
					var leftndpos = -1;
					// Walks left backwards to the nearest '#' whose name is followed by '='. A ';'
					// met first means the directive is already closed and nothing is wrapped.
					while (leftpos >= 0) {
						var leftc = left[leftpos];
						if (leftc == ';') { leftpos = -1; break; }
						if (leftc == '#') {
							dirp = leftpos + 1;
							while (dirp < leftLen) {
								var dirc = left[dirp];
								if (dirc == ';') {
									dirp = -1; break;
								} else if (dirc == '=') {
									var dirn = left.Substring(leftpos, dirp - leftpos);
									if (dirn.StartsWithOrdinal("#COL") || dirn.StartsWithOrdinal("#VAL")) {
										// #COL/#VAL directives are skipped, and the backward
										// search goes on to an earlier '#'.
										dirp = leftLen;
									}
									break;
								} else if ((dirc >= 'A' && dirc <= 'Z' || dirc >= '0' && dirc <= '9' || dirc == '_')) {
									dirp += 1;
								} else { dirp = leftLen; break; }
							}
							if (dirp < 0) { leftpos = -1; break; }
							// leftndpos is the 0-based index of the '=' that ends the directive
							// name.
							if (dirp < leftLen) { leftndpos = dirp; break; }
						}
						leftpos -= 1;
					}
					if (leftpos >= 0 && leftndpos >= 0) {
						String dirName = left.Substring(leftpos, leftndpos - leftpos);
						// The '=' after the name becomes dirBegin, and the name plus "_END" goes
						// before the closing ';' in right. Example: left "#ABC=x", right "y;"
						// gives left "#ABC" + dirBegin + "x" and right "y#ABC_END;".
						left = left.PBReplace(leftndpos + 1, 1, dirBegin);
						right = right.PBReplace(rightstrpos + 1, 0, dirName + "_END");
						// Keeps the caller's 1-based start in step with the text inserted into
						// left.
						start += 6;
					}
				}
			}
		}
		return left + repl + right;
	}

	/// <summary>
	/// An invalid pattern or any other failure gives false, not an exception. ThreadAbortException
	/// is rethrown so thread aborts are not swallowed.
	/// </summary>
	public static bool PBMatch(this string text, string patern, bool ignoreCase = false) {
		try {
			Regex rx = new Regex(patern, ignoreCase ? RegexOptions.IgnoreCase : RegexOptions.None);
			Match match = rx.Match(text);
			return match.Success;
		} catch (ThreadAbortException) {
			throw;
		} catch { return false; }
	}

	public static MatchCollection PBFindRegular(this string text, string patern, bool ignoreCase, bool multiLine) {
		// The cache key joins the pattern with one flag letter per option. Example: "a+" with
		// ignoreCase and no multiLine gives "a+TF". The same pattern with other options therefore
		// gets its own compiled Regex.
		var regexKey = patern + (ignoreCase ? "T" : "F") + (multiLine ? "T" : "F");

		var isContained = pbFindRegularRegex.TryGetValue(regexKey, out Regex rx);
		if (!isContained) {
			// Built outside any try block, so an invalid pattern throws here. Nothing is added to
			// the cache in that case.
			rx = new Regex(patern, (ignoreCase ? RegexOptions.IgnoreCase : RegexOptions.None) |
					(multiLine ? RegexOptions.Multiline : RegexOptions.None) |
					RegexOptions.Compiled);
			pbFindRegularRegex[regexKey] = rx;
		}

		return rx.Matches(text);
	}

	/// <summary>
	/// 1-based search from position from. Returns the 1-based index of the match, or 0 when there
	/// is none.
	/// </summary>
	public static int PBFindRegular(this string text, string patern, int from, bool ignoreCase) {
		return PBFindRegular(text, patern, from, ignoreCase, out _);
	}

	public static int PBFindRegular(this string text, string patern, int from, bool ignoreCase, out string value) {
		value = null;
		int res = 0;
		// A from past the end returns 0 before any regex is built.
		if (from > text.Length) {
			return res;
		}
		// The key always ends in "F" (no multiline), so this shares cache entries with the
		// four-argument overload called with multiLine false.
		var regexKey = patern + (ignoreCase ? "T" : "F") + "F";

		var isContained = pbFindRegularRegex.TryGetValue(regexKey, out Regex rx);
		if (!isContained) {
			rx = new Regex(patern, (ignoreCase ? RegexOptions.IgnoreCase : RegexOptions.None) |
					RegexOptions.Compiled);
			pbFindRegularRegex[regexKey] = rx;
		}

		try {
			// Matches vraka poceten so 0, a PB poceten so 1
			Match m = rx.Match(text, from - 1);
			// value is set even on failure, where a failed Match has an empty Value.
			value = m.Value;
			if (m.Success) {
				res = m.Index + 1;
			} else {
				res = 0;
			}
		} catch (ThreadAbortException) {
			throw;
		} catch {
			res = 0;
		}

		return res;
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining), TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
	public static PBDecimal Dec(this string val) {
		return (PBDecimal)val.Dec2();
	}

		// Invariant Decimal conversion
	[MethodImpl(MethodImplOptions.AggressiveInlining), TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
	public static decimal Dec2(this string val) {
		// The result is ignored, so text that does not parse gives 0.
		val.TryParseDecimal(out decimal res);
		return res;
	}

			// Invariant Decimal conversion
	[MethodImpl(MethodImplOptions.AggressiveInlining), TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
	public static decimal ParseDecimal(this string val) {
		// Unlike Dec2, a value that does not parse throws. The message includes the raw value.
		if (!val.TryParseDecimal(out decimal res)) throw new FormatException("ParseDecimal: value [" + val + "] is not a valid decimal");
		return res;
	}

	/// <summary>
	/// Premini string vo decimalen broj, oblik 123[.|,]456[.|,]789 [Dec]
	/// </summary>
	/// <param name="val"></param>
	/// <returns>Konverziona vrednost, default 0</returns>
	public static decimal TryParseDecimal(this string val, decimal defa = default) {
		// Returns defa for null or text that does not parse.
		if (!val.TryParseDecimal(out var res)) return defa;
		return res;
	}

	/// <summary>
	/// Premini string vo decimalen broj, poslednata decimalna oznaka go deli celiot od delniot del [Dec]
	/// </summary>
	/// <param name="val">string za konverzija</param>
	/// <param name="dec">decimal vo koj konvertirame</param>
	/// <returns>true dokolku konverzijata e uspesna, false ako ne</returns>
	public static bool TryParseDecimal(this string val, out decimal dec) {
		if (val is null) {
			dec = default;
			return false;
		}
		// The last char from DecimalSeparators is taken as the decimal point. All other '.', ',',
		// spaces, tabs and non-breaking spaces are treated as grouping and removed. Example:
		// "1.234,56" gives "1234" + "." + "56" = 1234.56. Note that "1,234" gives 1.234.
		var pos = val.LastIndexOfAny(TaltatiaConstants.DecimalSeparators);
		if (pos >= 0) {
			var front = val.Substring(0, pos).ReplaceChars(false, "., \t\u00A0", "");
			var frac = val.Substring(pos + 1).ReplaceChars(false, "., \t\u00A0", "");
			val = front + CultureInfo.InvariantCulture.NumberFormat.NumberDecimalSeparator + frac;
		} else
			val = val.ReplaceChars(false, "., \t\u00A0", "");

		// NumberStyles.Any also accepts signs, currency symbols and exponents, so the parse is
		// looser than a plain number.
		return decimal.TryParse(val, NumberStyles.Any, CultureInfo.InvariantCulture, out dec);
	}

	/// <summary>
	/// Sigurna konverzija ili prosto pretvoranje vo string
	/// </summary>
	public static string ToStringInvariant(this IConvertible convertible) {
		if (convertible is null) return null;
		// DateTime goes through the SQL date formatter instead of the invariant ToString, so it
		// keeps the form SQL text expects.
		if (convertible is DateTime dt) return DateTimeExtensions.ToSqlDateTimeString(dt);
		return convertible.ToString(CultureInfo.InvariantCulture);
	}

	/// <summary>
	/// Removes at most one occurrence of directive dir and reports through pos where it was,
	/// 1-based, or -1 when nothing was removed. Every "#dir;" marker is removed first.
	/// </summary>
	public static string RemoveDirective(this string str, string dir, out int pos) {
		pos = -1;
		if (str is null) return null;
		if (dir is null) return str;
		int dirLen = dir.Length;
		if (dirLen == 0) return str;
		int beg;
		int end;
		string part;
		string separator;
		string lastSeparator;
		if (str.HasDirective(dir)) {
			separator = "#" + dir + ";";
			// pos records the first "#dir;" marker before all of them are removed. A later "#dir="
			// or block match overwrites it.
			pos = str.PBPos(separator);
			str = str.ReplaceAll(separator, ""); // brisi gi i direktivite za generalno prisesvane
		}
		separator = "#" + dir + "=";
		// This loop body runs at most once. It removes the first "#dir=...;" including its ';' and
		// returns. With no ';' it removes to the end. Example: "#A=1;x" gives beg 1, end 5,
		// removes 5 chars and leaves "x".
		while (true) {
			beg = str.PBPos(separator);
			if (beg <= 0) break;
			end = str.PBPos(";", beg);
			if (end <= 0) end = str.Length;
			str = str.PBReplace(beg, end - beg + 1, "");
			pos = beg;
			return str;
		}
		separator = "#" + dir + dirBegin;
		lastSeparator = "#" + dir + dirEnd;
		while (true) {
			beg = str.PBPos(separator);
			if (beg <= 0) break;
			end = str.PBPos(lastSeparator, beg);
			if (end <= 0) { // nema _END
				// treba da brisi samo od pocetok do end na _BEGIN, odnosno to so dirLen+8 (#COL;, _BEGIN;)
				str = str.PBReplace(beg, dirLen + 8, "");
				pos = beg;
				return str;
			}
			// Removes from the start of the begin marker to the end of the end marker. end - beg
			// covers everything before "#dir", and dirLen + 6 covers "#dir" plus the rest of the
			// end marker.
			str = str.PBReplace(beg, end - beg + dirLen + 6, "");
			pos = beg;
			return str;
		}
		return str;
	}

	/// <summary>
	/// Removes every occurrence of dir: all "#dir;" markers, all "#dir=...;" forms, then all
	/// begin/end blocks. Each loop runs until PBPos finds nothing.
	/// </summary>
	public static string RemoveDirective(this string str, string dir) {
		if (str is null) return null;
		if (dir is null) return str;
		int dirLen = dir.Length;
		if (dirLen == 0) return str;
		if (str.HasDirective(dir)) str = str.ReplaceAll("#" + dir + ";", ""); // brisi gi i direktivite za generalno prisesvane
		int beg;
		int end;
		var separator = "#" + dir + "=";
		while (true) {
			beg = str.PBPos(separator);
			if (beg <= 0) break;
			end = str.PBPos(";", beg);
			if (end <= 0) end = str.Length;
			str = str.PBReplace(beg, end - beg + 1, "");
		}
		var begin = "#" + dir + dirBegin;
		var last = "#" + dir + dirEnd;
		while (true) {
			beg = str.PBPos(begin);
			if (beg <= 0) break;
			end = str.PBPos(last, beg);
			if (end <= 0) { // nema _END
				// treba da brisi samo od pocetok do end na _BEGIN, odnosno to so dirLen+8 (#COL;, _BEGIN;)
				str = str.PBReplace(beg, dirLen + 8, "");
			} else str = str.PBReplace(beg, end - beg + dirLen + 6, ""); // brise od pocetok na _BEGIN do kraj na _END;
		}
		return str;
	}

	/// <summary>
	/// Replaces only the first "#dir=" form or, failing that, the first begin/end block. With
	/// bodyOnly, replace is first wrapped by ToDirective. If dir is absent, str is returned
	/// unchanged.
	/// </summary>
	public static string ReplaceDirective(this string str, string dir, string replace, bool bodyOnly) {
		if (str is null) return null;
		if (dir is null) return str;
		int dirLen = dir.Length;
		if (dirLen == 0) return str;
		if (bodyOnly) replace = replace.ToDirective(dir);
		var separator = "#" + dir + "=";
		var beg = str.PBPos(separator);
		if (beg > 0) {
			var end = str.PBPos(";", beg);
			if (end <= 0) end = str.Length + 1;
			else end += 1;
			str = str.PBReplace(beg, end - beg, replace);
			return str;
		}
		var begin = "#" + dir + dirBegin;
		var last = "#" + dir + dirEnd;
		beg = str.PBPos(begin);
		if (beg > 0) {
			var end = str.PBPos(last, beg);
			if (end <= 0) end = str.Length + 1;
			else end += last.Length;
			str = str.PBReplace(beg, end - beg, replace);
			return str;
		}
		return str;
	}

	/// <summary>
	/// Unlike the bodyOnly overload, replace is always wrapped, and it is appended when dir does
	/// not occur in str.
	/// </summary>
	public static string ReplaceDirective(this string str, string dir, string replace) {
		if (str is null) return null;
		if (dir is null) return str;
		int dirLen = dir.Length;
		if (dirLen == 0) return str;
		replace = replace.ToDirective(dir);
		var separator = "#" + dir + "=";
		var beg = str.PBPos(separator);
		if (beg > 0) {
			var end = str.PBPos(";", beg);
			if (end <= 0) end = str.Length;
			str = str.PBReplace(beg, end - beg + 1, replace);
			return str;
		}
		var begin = "#" + dir + dirBegin;
		var last = "#" + dir + dirEnd;
		beg = str.PBPos(begin);
		if (beg > 0) {
			var end = str.PBPos(last, beg);
			// Same span arithmetic as RemoveDirective: dirLen + 8 without an end marker, otherwise
			// through the end marker.
			if (end <= 0) str = str.PBReplace(beg, dirLen + 8, replace); else str = str.PBReplace(beg, end - beg + dirLen + 6, replace);
			return str;
		}
		return str + replace;
	}

	/// <summary>Pribrzana verzija za soodvetniot Visual Basic string.Replace
	/// Ako str e prazen ili oldValue e null ili "" se vrakja str</summary>
	/// <param name="str"> string vo koj oldValue se zamenuva so newValue </param>
	/// <param name="oldValue"> string koj se zamenuva vo str </param>
	/// <param name="newValue"> string so koj se zamenuva oldValue vo str </param>
	/// <returns>  </returns>
	[MethodImpl(MethodImplOptions.AggressiveInlining), TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
	public static string ReplaceAll(this string str, string oldValue, string newValue) {
		// Uses string.Replace. A null newValue therefore removes the occurrences instead of
		// returning null as the longer overloads do.
		if (string.IsNullOrEmpty(str) || string.IsNullOrEmpty(oldValue)) return str;
		return str.Replace(oldValue, newValue);
	}

	/// <summary>Pribrzana verzija za soodvetniot Visual Basic string.Replace
	/// Ako oldValue e null ili "" se vrakja str, ako newValue e null se vrakja null</summary>
	/// <param name="str">string vo koj oldValue se zamenuva so newValue </param>
	/// <param name="oldValue">string koj se zamenuva vo str </param>
	/// <param name="newValue">string so koj se zamenuva oldValue vo str </param>
	/// <param name="fromPos">Startna pozicija od koja se vrsi zamenata
	/// So 1 e indeksirana prvata pozicija</param>
	/// <param name="toPos">Poslednata pozicija do koja se vrsi zamenata</param>
	/// <returns>  </returns>
	[MethodImpl(MethodImplOptions.AggressiveInlining), TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
	public static string ReplaceAll(this string str, string oldValue, string newValue, int fromPos, int toPos) {
		return str.ReplaceAll(oldValue, newValue, fromPos, toPos, StringComparison.Ordinal);
	}

	/// <summary>Pribrzana verzija za soodvetniot Visual Basic string.Replace
	/// Ciklicno ja povikuva PBPos metodot
	/// Ako oldValue e null ili "" se vrakja str, ako newValue e null se vrakja null</summary>
	/// <param name="str"> string vo koj oldValue se zamenuva so newValue </param>
	/// <param name="oldValue">string koj se zamenuva vo str </param>
	/// <param name="newValue">string so koj se zamenuva oldValue vo str </param>
	/// <param name="ignoreCase">false - case sensitive</param>
	/// <returns>  </returns>
	[MethodImpl(MethodImplOptions.AggressiveInlining), TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
	public static string ReplaceAll(this string str, string oldValue, string newValue, bool ignoreCase) {
		return str.ReplaceAll(oldValue, newValue, 1, int.MaxValue, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
	}

	public static string ReplaceAllCaseInsensitive(this string str, string oldValue, string newValue) {
		// An empty oldValue is not a no-op here. newValue is then used as substitution pairs with
		// "-|" as the separator.
		if (string.IsNullOrEmpty(oldValue)) return str.Substitute(newValue, "-|");
		return str.ReplaceAll(oldValue, newValue, 1, int.MaxValue, StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>Pribrzana verzija za soodvetniot Visual Basic string.Replace
	/// Ciklicno ja povikuva PBPos metodot
	/// Ako oldValue e null ili "" se vrakja str, ako newValue e null se vrakja null</summary>
	/// <param name="str"> string vo koj oldValue se zamenuva so newValue </param>
	/// <param name="oldValue">string koj se zamenuva vo str </param>
	/// <param name="newValue">string so koj se zamenuva oldValue vo str </param>
	/// <param name="fromPos">Startna pozicija od koja se vrsi zamenata
	/// So 1 e indeksirana prvata pozicija</param>
	/// <param name="toPos">Poslednata pozicija do koja se vrsi zamenata</param>
	/// <param name="ignoreCase">false - case sensitive</param>
	/// <returns>  </returns>
	[MethodImpl(MethodImplOptions.AggressiveInlining), TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
	public static string ReplaceAll(this string str, string oldValue, string newValue, int fromPos, int toPos, bool ignoreCase) {
		return str.ReplaceAll(oldValue, newValue, fromPos, toPos, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
	}

	/// <summary>Pribrzana verzija za soodvetniot Visual Basic string.Replace
	/// Ciklicno ja povikuva PBPos metodot
	/// Ako oldValue e null ili "" se vrakja str, ako newValue e null se vrakja null</summary>
	/// <param name="str"> string vo koj oldValue se zamenuva so newValue </param>
	/// <param name="oldValue">string koj se zamenuva vo str </param>
	/// <param name="newValue">string so koj se zamenuva oldValue vo str </param>
	/// <param name="fromPos">Startna pozicija od koja se vrsi zamenata
	/// So 1 e indeksirana prvata pozicija</param>
	/// <param name="toPos">Poslednata pozicija do koja se vrsi zamenata</param>
	/// <param name="comparisonType">Tip na komparacijata</param>
	/// <returns>  </returns>
	public static string ReplaceAll(this string str, string oldValue, string newValue, int fromPos, int toPos, StringComparison comparisonType) {
		// Note the order of checks: a null str gives null and an empty oldValue gives str, both
		// before a null newValue can return null.
		if (str is null) return null;
		if (string.IsNullOrEmpty(oldValue)) return str;
		if (newValue is null) return null;
		int oldLen = oldValue.Length;
		int newLen = newValue.Length;
		// PBPos pozicioniranje 0 - ne postoi, >= 1 - postoi
		int pom;
		while (true) {
			// Each search resumes after the text just inserted, so matches inside newValue are
			// never replaced again. Example: "ab" to "xa" in "abb" matches at 1, resumes at 1 + 2 =
			// 3, gives "xab" and stops.
			pom = str.PBPos(oldValue, fromPos, toPos, comparisonType);
			if (pom <= 0) break;
			str = str.PBReplace(pom, oldLen, newValue);
			// od posledno smeneta plus sledno = pom + newLen;
			fromPos = pom + newLen;
			// so novata duzina poslednata pozicija se pomestila za razlikata vo duzinite
			if (toPos != int.MaxValue) toPos += newLen - oldLen;
		}
		return str;
	}

	/// <summary>Ja zamenuva prvata pojava na oldValue vo str
	/// Ako str e prazen ili oldValue e "" se vrakja str, ako newValue e null se vrakja null</summary>
	/// <param name="str"> string vo koj oldValue se zamenuva so newValue </param>
	/// <param name="oldValue">string koj se zamenuva vo str </param>
	/// <param name="newValue">string so koj se zamenuva oldValue vo str </param>
	/// <returns> </returns>
	public static string ReplaceFirst(this string str, string oldValue, string newValue, StringComparison comparisonType = StringComparison.Ordinal) {
		return str.ReplaceFirst(oldValue, newValue, 0, comparisonType);
	}

	/// <summary>Ja zamenuva prvata pojava na oldValue vo str od startIndex(0 based)
	/// Ako str e prazen ili oldValue e "" se vrakja str, ako newValue e null se vrakja null</summary>
	/// <param name="str"> string vo koj oldValue se zamenuva so newValue </param>
	/// <param name="oldValue">string koj se zamenuva vo str </param>
	/// <param name="newValue">string so koj se zamenuva oldValue vo str </param>
	/// <returns> </returns>
	public static string ReplaceFirst(this string str, string oldValue, string newValue, int startIndex, StringComparison comparisonType = StringComparison.Ordinal) {
		// startIndex is 0-based, and the + 1 below turns the hit into PBReplace's 1-based
		// position. A null oldValue throws, since its Length is read.
		if (string.IsNullOrEmpty(str)) return str;
		int oldLen = oldValue.Length;
		if (oldLen <= 0) return str;
		if (newValue is null) return null;
		int index = str.IndexOf(oldValue, startIndex, comparisonType) + 1;
		if (index > 0) str = str.PBReplace(index, oldLen, newValue);
		return str;
	}

	/// <summary>Ja zamenuva prvata pojava na oldChar vo str
	/// Ako oldChar ne postoi, str ostanuva ist
	/// </summary>
	/// <param name="str"> string vo koj oldChar se zamenuva so newValue </param>
	/// <param name="oldChar">char koj se zamenuva vo str </param>
	/// <param name="newValue">string so koj se zamenuva oldChar vo str </param>
	/// <returns> </returns>
	public static string ReplaceFirst(this string str, char oldChar, string newValue) {
		return str.ReplaceFirst(oldChar, newValue, 0);
	}

	/// <summary>Ja zamenuva prvata pojava na oldChar vo str od startIndex(0 based)
	/// Ako oldChar ne postoi, str ostanuva ist
	/// </summary>
	/// <param name="str"> string vo koj oldChar se zamenuva so newValue </param>
	/// <param name="oldChar">char koj se zamenuva vo str </param>
	/// <param name="newValue">string so koj se zamenuva oldChar vo str </param>
	/// <returns> </returns>
	public static string ReplaceFirst(this string str, char oldChar, string newValue, int startIndex) {
		if (string.IsNullOrEmpty(str)) return str;
		if (newValue is null) return null;
		int index = str.IndexOf(oldChar, startIndex) + 1;
		if (index > 0) str = str.PBReplace(index, 1, newValue);
		return str;
	}

	/// <summary>
	/// Ja zamenuva poslednata pojava na oldValue vo str (LastIndexOf(oldValue))
	/// Ako str e prazen ili oldValue e "" se vrakja str, ako newValue e null se vrakja null
	/// </summary>
	/// <param name="str"> string vo koj oldValue se zamenuva so newValue</param>
	/// <param name="oldValue">string koj se zamenuva vo str </param>
	/// <param name="newValue">string so koj se zamenuva oldValue vo str </param>
	/// <returns> </returns>
	public static string ReplaceLast(this string str, string oldValue, string newValue, StringComparison comparisonType = StringComparison.Ordinal) {
		if (string.IsNullOrEmpty(str)) return str;
		int oldLen = oldValue.Length;
		if (oldLen <= 0) return str;
		if (newValue is null) return null;
		int index = str.LastIndexOf(oldValue, comparisonType) + 1;
		if (index > 0) str = str.PBReplace(index, oldLen, newValue);
		return str;
	}

	/// <summary>
	/// Go zamenuva oldValue samo ako str zavrsuva so nego
	/// Ako str e prazen ili oldValue e "" se vrakja str, ako newValue e null se vrakja null
	/// </summary>
	/// <param name="str"> string vo koj oldValue se zamenuva so newValue</param>
	/// <param name="oldValue">string koj se zamenuva na krajot od str </param>
	/// <param name="newValue">string so koj se zamenuva oldValue </param>
	/// <returns> </returns>
	public static string ReplaceOnEnd(this string str, string oldValue, string newValue, StringComparison comparisonType = StringComparison.Ordinal) {
		if (string.IsNullOrEmpty(str)) return str;
		int oldLen = oldValue.Length;
		if (oldLen <= 0) return str;
		if (newValue is null) return null;
		// The case check is done here. ReplaceLast then finds the same trailing occurrence,
		// because nothing can start later than a suffix of the same length.
		if (str.EndsWith(oldValue, comparisonType)) {
			str = str.ReplaceLast(oldValue, newValue, comparisonType);
		}
		return str;
	}

	/// <summary>
	/// Ja zamenuva poslednata pojava na oldChar vo str (LastIndexOf(char))
	/// Ako oldChar ne postoi, str ostanuva ist
	/// </summary>
	/// <param name="str"> string vo koj oldChar se zamenuva so newValue </param>
	/// <param name="oldChar">char koj se zamenuva vo str </param>
	/// <param name="newValue">string so koj se zamenuva oldChar vo str </param>
	/// <returns> </returns>
	public static string ReplaceLast(this string str, char oldChar, string newValue) {
		if (string.IsNullOrEmpty(str)) return str;
		if (newValue is null) return null;
		int index = str.LastIndexOf(oldChar) + 1;
		if (index > 0) str = str.PBReplace(index, 1, newValue);
		return str;
	}

	/// <summary>
	/// Sekoj oldWord kako cel zbor se zamenuva so newWord
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining), TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
	public static string ReplaceWholeWords(this string str, string oldWord, string newWord) {
		return str.ReplaceWholeWords(oldWord, newWord, true, true);
	}

	/// <summary>
	/// Sekoj oldValue kako cel zbor se zamenuva so newWord
	/// validBeforeWord i validAfterWord baraat granica na zbor pred i po oldValue
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining), TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
	public static string ReplaceWholeWords(this string str, string oldValue, string newWord, bool validBeforeWord, bool validAfterWord) {
		return str.ReplaceWholeWords(oldValue, newWord, validBeforeWord, validAfterWord, StringComparison.Ordinal);
	}


	/// <summary>
	/// Sekoj oldWord kako cel zbor se zamenuva so newWord
	/// </summary>
	/// <param name="str"></param>
	/// <param name="oldWord"></param>
	/// <param name="newWord"></param>
	/// <param name="ignoreCase"></param>
	/// <returns></returns>
	[MethodImpl(MethodImplOptions.AggressiveInlining), TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
	public static string ReplaceWholeWords(this string str, string oldWord, string newWord, bool ignoreCase) {
		return str.ReplaceWholeWords(oldWord, newWord, true, true, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
	}

	/// <summary>
	/// Sekoj oldWord kako cel zbor se zamenuva so newWord
	/// validBeforeWord i validAfterWord baraat granica na zbor pred i po oldWord
	/// </summary>
	/// <param name="str"></param>
	/// <param name="oldWord"></param>
	/// <param name="newWord"></param>
	/// <param name="validBeforeWord"></param>
	/// <param name="validAfterWord"></param>
	/// <param name="ignoreCase"></param>
	/// <returns></returns>
	[MethodImpl(MethodImplOptions.AggressiveInlining), TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
	public static string ReplaceWholeWords(this string str, string oldWord, string newWord, bool validBeforeWord, bool validAfterWord, bool ignoreCase) {
		return str.ReplaceWholeWords(oldWord, newWord, validBeforeWord, validAfterWord, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
	}

	/// <summary>
	/// Sekoj oldWord kako cel zbor se zamenuva so newWord
	/// validBeforeWord i validAfterWord baraat granica na zbor pred i po oldWord
	/// </summary>
	public static string ReplaceWholeWords(this string str, string oldWord, string newWord, bool validBeforeWord, bool validAfterWord, StringComparison comparisonType) {
		// beg and end are 1-based search bounds passed to PBPos. end stays int.MaxValue, meaning
		// "to the end".
		int beg = 1;
		int end = int.MaxValue;
		if (str is null) return null;
		if (string.IsNullOrEmpty(oldWord)) return str;
		if (newWord is null) return null;
		int valLen = oldWord.Length;
		int newLen = newWord.Length;
		while (true) {
			// PBPos pozicioniranje 0 - ne postoi, >= 1 - postoi
			int pom = str.PBPos(oldWord, beg, end, comparisonType);

			if (pom <= 0) break;

			// str[pom - 2] is the char just before the 1-based match, and PBMid(str, pom - 1, 1)
			// is that same char. A letter, digit or '_' there means the match is part of a longer
			// word, so it is skipped.
			if (validBeforeWord && pom > 1 && (char.IsLetterOrDigit(str, pom - 2) || PBMid(str, pom - 1, 1) == "_"))
				// pred pronajdeniot substring ima del od zbor
				beg = pom + valLen; // premini ja komparacijata
			else if (validAfterWord && pom + valLen <= str.Length && (char.IsLetterOrDigit(str, pom + valLen - 1) || PBMid(str, pom + valLen, 1) == "_"))
				// po pronajdeniot substring ima del od zbor
				beg = pom + valLen; // premini ja komparacijata
			else {
				str = str.PBReplace(pom, valLen, newWord);
				// od posledno smeneta plus sledno = pom + newLen - valLen + 1;
				beg = pom + newLen - valLen + 1;
				// so novata duzina poslednata pozicija se pomestila za razlikata vo duzinite
				if (end != int.MaxValue) end += newLen - valLen;
			}
		}
		return str;
	}

	/// <summary>
	/// Gi zamenuva site znaci od charMask so withChar
	/// </summary>
	/// <param name="str"> Base string</param>
	/// <param name="charMask">Mask definition of single chars or ranges in format [charFrom-charTo], prefix "not " inverts the mask</param>
	/// <param name="withChar">what will be replaced instead</param>
	/// <returns></returns>
	public static string ReplaceChars(this string str, string charMask, string withChar) {
		// Any null argument gives null.
		if (str is null) return null;
		if (charMask is null) return null;
		if (withChar is null) return null;
		// A leading "not " (any case) inverts the mask. The remaining text is expanded into a flat
		// char list. Example: "[0-9]_" gives "0123456789_".
		bool isNotChar = StartsWithOrdinalIgnoreCase(charMask, "not ");
		if (isNotChar) charMask = charMask.PBMid(5);
		int len = charMask.Length;
		var sb = new StringBuilder(len);
		for (int i = 0; i < len; i++) {
			var c1 = charMask[i];
			if (c1 == '[') {
				c1 = charMask[i = i + 1];
				// A '[' not followed by "x-y]" makes the whole call return str unchanged.
				if (!(charMask[i = i + 1] == '-')) return str;
				var c2 = charMask[i = i + 1];
				if (!(charMask[i = i + 1] == ']')) return str;
				for (var c = c1; c <= c2; c++) {
					sb.Append(c);
				}
			} else {
				sb.Append(c1);
			}
		}
		charMask = sb.ToString();
		return str.ReplaceChars(isNotChar, charMask, withChar);
	}

	/// <summary>
	/// Gi zamenuva site znaci od charMask so withChar (ili site drugi ako isNot)
	/// </summary>
	/// <param name="str"> Base string</param>
	/// <param name="isNot">replace the chars that are not in charMask</param>
	/// <param name="charMask">List of single chars</param>
	/// <param name="withChar">what will be replaced instead</param>
	/// <returns></returns>
	public static string ReplaceChars(this string str, bool isNot, string charMask, string withChar) {
		int len = str.Length;
		var sb = new StringBuilder(len);
		for (int i = 0; i < len; i++) {
			var c = str[i];
			// With isNot false, chars found in charMask are replaced. With isNot true, chars not
			// found are replaced. withChar may be "" to delete them.
			if (charMask.Contains(c) == isNot)
				sb.Append(c);
			else sb.Append(withChar);
		}
		return sb.ToString();
	}

	/// <summary>
	/// Funkcija koja gi vrakja levite whitespace znaci na string-ot
	/// </summary>
	public static string GetLeftWhitespaces(this string str) {
		var sb = new StringBuilder();
		int len = str.Length;
		for (int i = 0; i < len; i++) {
			var c = str[i];
			if (char.IsWhiteSpace(c)) {
				sb.Append(c);
			} else {
				break;
			}
		}
		return sb.ToString();
	}

	/// <summary>
	/// Funkcija koja gi vrakja desnite whitespace znaci na string-ot
	/// </summary>
	public static string GetRightWhitespaces(this string str) {
		var sb = new StringBuilder();
		int len = str.Length;
		// Whitespace is collected from the end backwards and reversed at the end to restore its
		// original order.
		for (int i = len - 1; i >= 0; i--) {
			var c = str[i];
			if (char.IsWhiteSpace(c)) {
				sb.Append(c);
			} else {
				break;
			}
		}
		return sb.ToString().PBReverse();
	}

	/// <summary>
	/// HexEncodeUniChars - if the string holds non ASCII characters, replaces every character
	/// outside the printable ASCII range with its hexadecimal code in the form 0xXXXX.
	/// </summary>
	/// <param name="str"></param>
	/// <returns></returns>
	public static string HexEncodeUniChars(string str) {
		if (string.IsNullOrEmpty(str)) return str;

		// A round trip through ASCII changes every non-ASCII char, so an unequal result means str
		// holds non-ASCII text.
		var asciiBytes = Encoding.ASCII.GetBytes(str);
		var asciiStr = Encoding.ASCII.GetString(asciiBytes);
		// Only then are chars below 0x20 or above 0x7E encoded. A pure-ASCII string with control
		// chars is returned unchanged.
		if (!str.EqualsOrdinal(asciiStr)) {
			int len = str.Length;
			var sb = new StringBuilder(len + (len >> 2));
			for (int i = 0; i < len; i++) {
				var c = str[i];
				var ic = (int)c;
				if (ic < 0x20 || ic > 0x7E)
					// need to make hex equiv.
					sb.AppendFormat("0x{0:X4}", (int)c);
				else
					sb.Append(c);
			}
			return sb.ToString();
		}
		return str;
	}

	/// <summary>
	/// Ekstenzija na ekvivalentniot metod od SubstituteTree klasata
	/// Premenuvanje teksti spored zadadeni kriteriumi
	/// </summary>
	/// <param name="text">Text that will be translated</param>
	/// <param name="pairs">Pairs for substitution are records separated  with crlf</param>
	/// <param name="separator">Separator for substitution pairs</param>
	/// <returns>The text of the substituted text</returns>
	[MethodImpl(MethodImplOptions.AggressiveInlining), TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
	public static string Substitute(this string text, string pairs, string separator) {
		SubstituteTreeElement osbt = pairs.Substitute(separator);
		return text.Substitute(osbt);
	}

	/// <summary>
	/// Ekstenzija na ekvivalentniot metod od SubstituteTree klasata
	/// Od parovite se pravi SubstituteTree koe se koristi vo slednite cekori
	/// </summary>
	/// <param name="pairs">Pairs for substitution are records separated  with crlf</param>
	/// <param name="separator">Separator for substitution pairs</param>
	/// <returns>The substitution tree</returns>
	[MethodImpl(MethodImplOptions.AggressiveInlining), TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
	public static SubstituteTreeElement Substitute(this string pairs, string separator) {
		return SubstituteTree.Substitute<SubstituteTreeElement>(pairs, separator);
	}

	/// <summary>
	/// Uses SubstituteTree.SubstituteValues method
	/// </summary>
	/// <param name="vcem"></param>
	/// <param name="cim"></param>
	/// <returns>tree after substitution</returns>
	[MethodImpl(MethodImplOptions.AggressiveInlining), TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
	public static SubstituteTreeElement SubstituteValues(this SubstituteTreeElement vcem, SubstituteTreeElement cim) {
		return (SubstituteTreeElement)SubstituteTree.SubstituteValues(vcem, cim);
	}

	/// <summary>
	/// Uses SubstituteTree.Substitute method
	/// </summary>
	/// <param name="text"></param>
	/// <param name="tree"></param>
	/// <returns></returns>
	[MethodImpl(MethodImplOptions.AggressiveInlining), TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
	public static string Substitute(this string text, SubstituteTreeElement tree) {
		return SubstituteTree.Substitute(text, tree);
	}

	/// <summary>
	/// Gi zamenuva site balansirani pojavi na searchString vo SQL tekstot so newString
	/// </summary>
	/// <param name="text"></param>
	/// <param name="searchString"></param>
	/// <param name="newString"></param>
	/// <param name="findSaldo"></param>
	/// <param name="startPosition"></param>
	/// <param name="endPosition"></param>
	/// <param name="isTextUpper"></param>
	/// <param name="isSearchStringUpper"></param>
	/// <param name="leftChars"></param>
	/// <param name="rightChars"></param>
	/// <param name="commentStart"></param>
	/// <param name="commentEnd"></param>
	/// <returns></returns>
	public static string ReplaceSqlBalance(this string text, string searchString, string newString, bool findSaldo = false, int startPosition = 1, int endPosition = -1,
		bool isTextUpper = false, bool isSearchStringUpper = true, string[] leftChars = null, string[] rightChars = null,
		string[] commentStart = null, string[] commentEnd = null) {
		int startPos = startPosition;
		var searchLen = searchString.Length;
		var newLen = newString.Length;
		while (true) {
			startPos = text.SearchSqlBalance(searchString, findSaldo, startPos, endPosition,
				isTextUpper, isSearchStringUpper, leftChars, rightChars, commentStart, commentEnd);
			if (startPos <= 0) break;
			text = text.PBReplace(startPos, searchLen, newString);
			// Resumes after newString so the inserted text is not searched again.
			startPos += newLen;
		}
		return text;
	}


	/// <summary>
	/// 
	/// </summary>
	/// <param name="source"></param>
	/// <param name="replaceToUndercore"></param>
	/// <returns></returns>
	[MethodImpl(MethodImplOptions.AggressiveInlining), TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
	public static string RemoveAmpersands(this string source, bool replaceToUndercore = false) {
		// A null source gives null.
		return source?.Replace("&", replaceToUndercore ? "_" : "");
	}

	/// <summary>
	/// Function that finds if there is a mnemonic key in string and return it to upper - for KARATUI controls Accespt keys
	/// </summary>
	/// <param name="source"></param>
	/// <returns></returns>
	public static string GetAccessKey(this string source) {
		if (source is not null) {
			// Only the first '_' counts. A '_' at the very end gives null, since there is no char
			// after it.
			var next = source.IndexOf('_');
			if (next > -1 && next < (source.Length - 1)) {
				var next2 = source[next + 1];
				var return_value = next2.ToString().ToUpperInvariant();
				return return_value;
			}
		}
		return null;
	}

	#region Sql balancing
	/// <summary>
	/// Pribrzana verzija za PB FindBalance interna rutina
	/// </summary>
	/// <param name="text"></param>
	/// <param name="searchString"></param>
	/// <param name="findSaldo">Special{findSaldo=true)  BALANCE</param>
	/// <param name="startPosition"></param>
	/// <param name="endPosition"></param>
	/// <param name="isTextUpper"></param>
	/// <param name="isSearchStringUpper"></param>
	/// <param name="leftChars"></param>
	/// <param name="rightChars"></param>
	/// <param name="commentStart"></param>
	/// <param name="commentEnd"></param>
	/// <returns>First occurrence pof searchString in text</returns>
	public static int SearchSqlBalance(this string text, string searchString, bool findSaldo = false, int startPosition = 1, int endPosition = -1,
		bool isTextUpper = false, bool isSearchStringUpper = true, string[] leftChars = null, string[] rightChars = null,
		string[] commentStart = null, string[] commentEnd = null) {
		// Wraps the single search string in an array and passes the arguments on in the order the
		// full overload expects.
		return text.SearchSqlBalance(out _, startPosition, endPosition, isTextUpper, isSearchStringUpper, new[] { searchString }, leftChars, rightChars, commentStart, commentEnd, findSaldo);
	}

	/// <summary>
	/// 
	/// </summary>
	/// <param name="text"></param>
	/// <param name="searchStringArray"></param>
	/// <param name="findSaldo"></param>
	/// <param name="startPosition"></param>
	/// <param name="endPosition"></param>
	/// <param name="isTextUpper"></param>
	/// <param name="isSearchStringUpper"></param>
	/// <param name="leftChars"></param>
	/// <param name="rightChars"></param>
	/// <param name="commentStart"></param>
	/// <param name="commentEnd"></param>
	/// <returns></returns>
	[MethodImpl(MethodImplOptions.AggressiveInlining), TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
	public static int SearchSqlBalance(this string text, string[] searchStringArray, bool findSaldo = false, int startPosition = 1, int endPosition = -1,
		bool isTextUpper = false, bool isSearchStringUpper = true, string[] leftChars = null, string[] rightChars = null,
		string[] commentStart = null, string[] commentEnd = null) {
		return text.SearchSqlBalance(out _, startPosition, endPosition, isTextUpper, isSearchStringUpper, searchStringArray, leftChars, rightChars, commentStart, commentEnd, findSaldo);
	}

	/// <summary>
	/// SearchSqlBalance finds the first occurrence of searchString in text on PB Style
	/// </summary>
	/// <param name="text"> String in which serch is done </param>
	/// <param name="startPosition"> Start possition </param>
	/// <param name="endPosition"> End position</param>
	/// <param name="isTextUpper"> text is upper</param>
	/// <param name="isSearchStringUpper"> search strings are upper</param>
	/// <param name="searchString"> Array of strings that are searched for</param>
	/// <param name="leftChars"> Array of chars that must be before searchString</param>
	/// <param name="rightChars"> Array of chars that must be after searchString</param>
	/// <param name="commentStart"> Section for open comment string</param>
	/// <param name="commentEnd"> Section for end comment string</param>
	/// <param name="findSaldo"> balance search mode</param>
	/// <returns> First occurrence position of searchString in text  1 based, 0 hasn't found </returns>
	[MethodImpl(MethodImplOptions.AggressiveInlining), TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
	public static int SearchSqlBalance(this string text, int startPosition, int endPosition, bool isTextUpper, bool isSearchStringUpper, string[] searchString, string[] leftChars = null, string[] rightChars = null,
		string[] commentStart = null, string[] commentEnd = null, bool findSaldo = false) {
		return text.SearchSqlBalance(out _, startPosition, endPosition, isTextUpper, isSearchStringUpper, searchString, leftChars, rightChars, commentStart, commentEnd, findSaldo);
	}
	#endregion
}
