/*
 * Provides the built-in functions of an expression evaluator as public static methods, most of
 * which return null (or, for the barcode helpers, an empty string) when a required argument is
 * null and otherwise delegate to string, date and data extension helpers. The single instance
 * comes from Instance, whose lazy factory calls Initialize, and that hands this type to
 * SearchForMethods so the static methods become callable by name. Larger routines compute barcode
 * check digits and turn digits into font character strings, check and build IBANs, hash and
 * RSA-encrypt text, and edit images with System.Drawing. Each image function loads its input,
 * draws into a new bitmap and saves it or returns it, depending on the RETURN directive. The class
 * keeps no mutable state; String_Agg carries its progress inside the aggregate string itself,
 * marked with the two marker constants.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Dynamic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Principal;
using System.Threading;
using System.Diagnostics;
using System.Linq;
using SyviRo.Loader.CommunicationCore;
using SyviRo.Utils.Parser;
using ICSharpCode.SharpZipLib.Checksum;
using Thread = System.Threading.Thread;


namespace SyviRo.Utils
{
	/// <summary>
	/// Every evaluator function here is a public static method that keeps no state, so calls from
	/// several threads share nothing but the instance that holds the registration.
	/// </summary>
	public class TaltatiaFunctionEvaluator : FunctionEvaluator
	{
		/// <summary>
		/// Protected, so code outside the class and its subclasses gets the registered object
		/// through Instance and not through new.
		/// </summary>
		protected TaltatiaFunctionEvaluator()
		{
		}

		/// <summary>
		/// Lazy&lt;T&gt; with its default thread-safe mode runs this factory once, so Initialize
		/// has finished before any caller can read Instance, even when first access happens on
		/// several threads at once.
		/// </summary>
		[TaltatiaStaticConstantOK]
		private static readonly Lazy<TaltatiaFunctionEvaluator> instance = new Lazy<TaltatiaFunctionEvaluator>(() =>
		{
			// The object is built and initialized inside the factory, so a half-set-up evaluator
			// is never published.
			var o = new TaltatiaFunctionEvaluator();
			o.Initialize();
			return o;
		});

		public static TaltatiaFunctionEvaluator Instance
		{
			get
			{
				return instance.Value;
			}
		}

		/// <summary>
		/// Runs the base setup first and then passes this class's own type to SearchForMethods,
		/// which is how the static methods below become known to the evaluator; adding a public
		/// static method here is enough to expose it.
		/// </summary>
		protected override void Initialize()
		{
			base.Initialize();
			SearchForMethods(typeof(TaltatiaFunctionEvaluator), false);
		}
		#region Dec2
		[TaltatiaMethodCompatibilityOnly]
		public static decimal? Dec2(string s)
		{
			// A null string gives null without calling the Dec2 extension.
			return s == null ? null : s.Dec2();
		}
		#endregion
		#region ----- .NET enhancements -----
		#region Get.....
		/// <summary>
		/// Returns the current local time through ToSqlDateTime; GetDate below returns the same
		/// value, time of day included.
		/// </summary>
		public static DateTime? GetDateTime()
		{
			return System.DateTime.Now.ToSqlDateTime();
		}



		public static DateTime? GetDate()
		{
			return System.DateTime.Now.ToSqlDateTime();
		}
		#endregion
		#region Date....
		/// <summary>
		/// Any missing part gives null; parts that form no valid date, such as month 13, make the
		/// DateTime constructor throw instead of returning null.
		/// </summary>
		public static DateTime? DateFromParts(int? year, int? month, int? day)
		{
			if (year != null && month != null && day != null)
				return new DateTime(year.Value, month.Value, day.Value);
			return null;
		}

		/// <summary>
		/// Same rule as DateFromParts with a time added: all six parts are needed, and out-of-range
		/// values throw.
		/// </summary>
		public static DateTime? DateTimeFromParts(int? year, int? month, int? day, int? hour, int? minute, int? second)
		{
			if (year != null && month != null && day != null && hour != null && minute != null && second != null)
				return new DateTime(year.Value, month.Value, day.Value, hour.Value, minute.Value, second.Value);
			return null;
		}

		public static DateTime? DateTimeFromParts(int? year, int? month, int? day, int? hour, int? minute, int? second, int? milliseconds)
		{
			if (year != null && month != null && day != null && hour != null && minute != null && second != null && milliseconds != null)
				return new DateTime(year.Value, month.Value, day.Value, hour.Value, minute.Value, second.Value, milliseconds.Value);
			return null;
		}

		#endregion
		#region Time...
		/// <summary>
		/// A time alone is carried on the fixed date 1 January 1901, so callers read only the time
		/// of day from the result.
		/// </summary>
		public static DateTime? TimeFromParts(int? hour, int? minute, int? second)
		{
			if (hour != null && minute != null && second != null)
				return new DateTime(1901, 1, 1, hour.Value, minute.Value, second.Value);
			return null;
		}

		public static DateTime? TimeFromParts(int? hour, int? minute, int? second, int? milliseconds)
		{
			if (hour != null && minute != null && second != null && milliseconds != null)
				return new DateTime(1901, 1, 1, hour.Value, minute.Value, second.Value, milliseconds.Value);
			return null;
		}

		/// <summary>
		/// fractions are scaled to milliseconds by 10^(3 - precision): fractions 5 at precision 1
		/// gives 500 ms, fractions 123456 at precision 6 gives 123.456, which the int cast cuts to
		/// 123 ms.
		/// </summary>
		public static DateTime? TimeFromParts(int? hour, int? minute, int? second, int? fractions, int? precision)
		{
			// Precision outside 1 to 6 returns null, the same as a missing part.
			if (hour != null && minute != null && second != null && fractions != null && precision != null && precision > 0 && precision <= 6)
				return new DateTime(1901, 1, 1, hour.Value, minute.Value, second.Value, (int)((double)fractions.Value * Math.Pow(10, 3 - precision.Value)));
			return null;
		}
		#endregion
		#region Month/Year
		/// <summary>
		/// The time of day is dropped; 17 May 2024 14:30 gives 1 May 2024 00:00.
		/// </summary>
		public static DateTime? BOMonth(DateTime? date)
		{
			if (date != null)
				return new DateTime(date.Value.Year, date.Value.Month, 1);
			return null;
		}

		/// <summary>
		/// Gives 1 January of the date's year at midnight.
		/// </summary>
		public static DateTime? BOYear(DateTime? date)
		{
			if (date != null)
				return new DateTime(date.Value.Year, 1, 1);
			return null;
		}

		/// <summary>
		/// Goes to the first of the month, adds one month and steps back one day, so leap years
		/// need no special case: any day in February 2024 gives 29 February 2024.
		/// </summary>
		public static DateTime? EOMonth(DateTime? date)
		{
			if (date != null)
				return new DateTime(date.Value.Year, date.Value.Month, 1).AddMonths(1).AddDays(-1);
			return null;
		}

		/// <summary>
		/// monthToAdd shifts the month before the last day is taken: 15 January with monthToAdd 1
		/// goes to 1 January, then 1 March, then 28 or 29 February; a negative value counts back.
		/// </summary>
		public static DateTime? EOMonth(DateTime? date, int? monthToAdd)
		{
			if (date != null && monthToAdd != null)
				return new DateTime(date.Value.Year, date.Value.Month, 1).AddMonths(1 + monthToAdd.Value).AddDays(-1);
			return null;
		}

		/// <summary>
		/// Gives 31 December of the date's year at midnight.
		/// </summary>
		public static DateTime? EOYear(DateTime? date)
		{
			if (date != null)
				return new DateTime(date.Value.Year, 1, 1).AddYears(1).AddDays(-1);
			return null;
		}
		#endregion
		#endregion
		#region Directives
		/// <summary>
		/// Both arguments must be non-null, or null is returned and the extension is not called.
		/// </summary>
		public static String GetDirective(String s, String d)
		{
			return (s == null || d == null) ? null : s.GetDirective(d);
		}
		public static String ToDirective(String s, String d)
		{
			return (s == null || d == null) ? null : s.ToDirective(d);
		}

		/// <summary>
		/// MenuDirective and Menu_Directive both call GetMenuDirective, so either spelling gives
		/// the same result.
		/// </summary>
		public static String MenuDirective(String s, String d)
		{
			return (s == null || d == null) ? null : s.GetMenuDirective(d);
		}
		public static String Menu_Directive(String s, String d)
		{
			return (s == null || d == null) ? null : s.GetMenuDirective(d);
		}
		#endregion

		#region 	Taltatia functions
		#region	Generic functions
		/// <summary>
		/// A null condition gives null whatever the branches are; otherwise the chosen branch is
		/// returned as it is, null included.
		/// </summary>
		public static string Iif(bool? b, string t, string f)
		{
			return b == null ? null : b.Value ? t : f;
		}
		public static decimal? Iif(bool? b, decimal? t, decimal? f)
		{
			return b == null ? (decimal?)null : b.Value ? t : f;
		}
		/// <summary>
		/// The decimal branch is turned into text with ToString, so a null decimal gives an empty
		/// string, not null, and the digits follow the current culture.
		/// </summary>
		public static string Iif(bool? b, string t, decimal? f)
		{
			return b == null ? null : b.Value ? t : f.ToString();
		}
		public static string Iif(bool? b, decimal? t, string f)
		{
			return b == null ? null : b.Value ? t.ToString() : f;
		}
		/// <summary>
		/// int overload of Iif, marked NotForEvaluator; it keeps the same null rule as the others.
		/// </summary>
		[NotForEvaluator]
		public static int? Iif(bool? b, int? t, int? f)
		{
			return b == null ? (int?)null : b.Value ? t : f;
		}
		public static DateTime? Iif(bool? b, DateTime? t, DateTime? f)
		{
			return b == null ? (DateTime?)null : b.Value ? t : f;
		}
		#endregion
		#region Item & similar functions
		/// <summary>
		/// Returns null when s or i is null; the lookup itself is done by the Item extension.
		/// </summary>
		public static string Item(string s, int? i)
		{
			return (s == null || i == null) ? null : s.Item(i.Value);
		}
		/// <summary>
		/// The third argument is passed to Item with an empty string in between.
		/// </summary>
		public static string Item(string s, int? i, string e)
		{
			return (s == null || i == null) ? null : s.Item(i.Value, "", e);
		}
		/// <summary>
		/// The decimal index is cut toward zero by the int cast, so 2.9 selects item 2.
		/// </summary>
		[NotForEvaluator]
		public static string Item(string s, decimal? d)
		{
			return (s == null || d == null) ? null : s.Item((int)d.Value);
		}
		[NotForEvaluator]
		public static string Item(string s, decimal? d, string e)
		{
			return (s == null || d == null) ? null : s.Item((int)d.Value, "", e);
		}

		public static string HtmlToReportHtml(string s)
		{
			return HtmlUtils.HtmlToReportHtml(s);
		}

		/// <summary>
		/// Counts occurrences of w in s through the Occurs extension; a null argument gives null,
		/// not zero.
		/// </summary>
		public static int? Occurs(string s, String w)
		{
			return (s == null || w == null) ? null : (int?)s.Occurs(w);
		}
		/// <summary>
		/// RemoveDir and RemoveDirective are two names for the same call.
		/// </summary>
		public static string RemoveDir(string s, string d)
		{
			return (s == null || d == null) ? null : s.RemoveDirective(d);
		}
		public static string RemoveDirective(string s, string d)
		{
			return (s == null || d == null) ? null : s.RemoveDirective(d);
		}

		/// <summary>
		/// ReplaceAll and Replace both use String.Replace, which is an ordinal, case-sensitive
		/// replacement of every occurrence; ReplaceAllCns calls the ReplaceAll extension with its
		/// flag set to true.
		/// </summary>
		public static string ReplaceAll(string s, string o, string n)
		{
			return (s == null || o == null || n == null) ? null : s.Replace(o, n);
		}
		public static string Replace(string s, string o, string n)
		{
			return (s == null || o == null || n == null) ? null : s.Replace(o, n);
		}
		public static string ReplaceAllCns(string s, string o, string n)
		{
			return (s == null || o == null || n == null) ? null : s.ReplaceAll(o, n, true);
		}
		/// <summary>
		/// f and t are passed as they stand to the ReplaceAll extension; any of the five arguments
		/// being null gives null.
		/// </summary>
		public static string ReplaceAllIn(string s, string o, string n, int? f, int? t)
		{
			return (s == null || o == null || n == null || f == null || t == null) ? null : s.ReplaceAll(o, n, f.Value, t.Value);
		}
		public static string ReplaceChars(string s, string c, string w)
		{
			return (s == null || c == null || w == null) ? null : s.ReplaceChars(c, w);
		}
		/// <summary>
		/// Turns text into a regular-expression pattern in which each letter that has an accented
		/// form becomes a bracket class of its variants, so "čas" becomes "[cč][aáä][sš]"; other
		/// characters, regex metacharacters included, are copied unchanged.
		/// </summary>
		public static string ReplaceMaskaAI(string text)
		{
			// Lower-casing first means only lower-case variants need to be listed in the classes
			// below, and the pattern itself matches lower case only unless it is used
			// case-insensitively.
			text = text.ToLowerInvariant();

			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < text.Length; i++)
			{
				char ch = text[i];
				// A space stands in past the end, so a final 'c' still gets its class.
				char nextCh = i < text.Length - 1 ? text[i + 1] : ' ';

				if (ch.In('a', 'á', 'ä'))
					sb.Append("[aáä]");
				else if (ch.In('c', 'č') && nextCh != 'h')          // do not substitute c from ch
					sb.Append("[cč]");
				else if (ch.In('d', 'ď'))
					sb.Append("[dď]");
				else if (ch.In('e', 'é', 'ě', 'ë'))
					sb.Append("[eéěë]");
				else if (ch.In('i', 'í'))
					sb.Append("[ií]");
				else if (ch.In('l', 'ĺ', 'ľ'))
					sb.Append("[lĺľ]");
				else if (ch.In('n', 'ň'))
					sb.Append("[nň]");
				else if (ch.In('o', 'ó', 'ô', 'ö'))
					sb.Append("[oóôö]");
				else if (ch.In('r', 'ŕ', 'ř'))
					sb.Append("[rŕř]");
				else if (ch.In('s', 'š'))
					sb.Append("[sš]");
				else if (ch.In('t', 'ť'))
					sb.Append("[tť]");
				else if (ch.In('u', 'ú', 'ů', 'ü'))
					sb.Append("[uúůü]");
				else if (ch.In('y', 'ý'))
					sb.Append("[yý]");
				else if (ch.In('z', 'ž'))
					sb.Append("[zž]");
				else
					sb.Append(ch);
			}
			return sb.ToString();
		}


		/// <summary>
		/// Finds w from the right through PBRightPos; the three-argument form also passes e as a
		/// limit, and any null argument gives null.
		/// </summary>
		public static int? RPos(string s, string w)
		{
			return (s == null || w == null) ? null : (int?)s.PBRightPos(w);
		}
		public static int? RPos(string s, string w, int? e)
		{
			return (s == null || w == null || e == null) ? null : (int?)s.PBRightPos(w, e.Value);
		}

		/// <summary>
		/// A null decimal is passed on through the PBDecimalNull conversion rather than
		/// short-circuited here.
		/// </summary>
		public static string String2(decimal? d)
		{
			return PBDecimalNull.ToStringSqlNormalised((PBDecimalNull)d);
		}
		public static int Agent_str_check(string s)
		{
			return StringExtensions.Agent_str_check(s);
		}

		public static string DateAdd_month(string s, decimal? i)
		{
			return DateTimeExtensions.Dateadd_month(s, i);
		}
		/// <summary>
		/// Turns a number into the character string that an EAN-13 barcode font draws: Ean_X_Val
		/// first makes exactly 13 digits including the check digit, and each digit then becomes a
		/// character code shifted by an amount that depends on its position.
		/// </summary>
		public static string Ean_13(string xsource)
		{
			// The first digit selects one of these patterns; letter k of the chosen pattern
			// decides the shift for digit k + 2. With first digit 5 the lookup h[6] gives "BBAAB",
			// so digits 3 to 7 get shifts 64, 64, 48, 48 and 64.
			PBArray<string> h = new PBArray<string>(new[] { "AAAAA", "ABABB", "ABBAB", "ABBBA", "BAABB", "BBAAB", "BBBAA", "BABAB", "BABBA", "BBABA" });
			// Null gives an empty string here rather than null, as in all the barcode helpers.
			if (xsource == null) return ("");
			xsource = Ean_X_Val(xsource, 13);
			// The first digit is written as code digit + 33, and the second as code digit + 96 in
			// the next step.
			int ob = xsource.PBLeft(1).PBToInt();
			string ret = (ob + 33).PBCharStr();
			string x = h[ob + 1];
			ob = xsource.PBMid(2, 1).PBToInt();
			ret = ret + (ob + 96).PBCharStr();
			// Positions are counted from one, as the PB helpers do; x.PBMid(i - 2, 1) reads
			// pattern letters 1 to 5 for digits 3 to 7.
			for (int i = 3; i <= 7; i++)
			{
				int j;
				if (x.PBMid(i - 2, 1) == "A")
					j = 48;
				else
					j = 64;
				ob = xsource.PBMid(i, 1).PBToInt();
				ret = ret + (ob + j).PBCharStr();
			}
			// Code 124 is written between the left half (digits 1 to 7) and the right half (digits
			// 8 to 12).
			ret = ret + 124.PBChar();
			// Digits 8 to 12 all use the same shift of 80, with no pattern.
			for (int i = 8; i <= 12; i++)
			{
				ob = xsource.PBMid(i, 1).PBToInt();
				ret = ret + (ob + 80).PBCharStr();
			}
			// The check digit, position 13, is written last with a shift of 112.
			ob = xsource.PBMid(13, 1).PBToInt();
			ret = ret + (ob + 112).PBCharStr();

			return (ret);
		}
		#endregion

		#region Ean_13val
		/// <summary>
		/// Returns only the normalised 13-digit string with its check digit, without font encoding.
		/// </summary>
		public static string Ean_13val(string xsource)
		{
			return (Ean_X_Val(xsource, 13));
		}
		#endregion
		#region Ean_8
		/// <summary>
		/// EAN-8 form of the same scheme: Ean_X_Val fixes 8 digits, the first gets shift 96, digits
		/// 2 to 4 get 48, code 124 separates the halves, digits 5 to 7 get 80 and the check digit
		/// gets 112.
		/// </summary>
		public static string Ean_8(string xsource)
		{
			if (xsource == null) return ("");
			xsource = Ean_X_Val(xsource, 8);
			int ob = xsource.PBLeft(1).PBToInt();
			string ret = (ob + 96).PBCharStr();
			int j;
			for (int i = 2; i <= 4; i++)
			{
				j = 48;
				ob = xsource.PBMid(i, 1).PBToInt();
				ret = ret + (ob + j).PBCharStr();
			}
			ret = ret + 124.PBChar();
			for (int i = 5; i <= 7; i++)
			{
				j = 80;
				ob = xsource.PBMid(i, 1).PBToInt();
				ret = ret + (ob + j).PBCharStr();
			}
			ob = xsource.PBMid(8, 1).PBToInt();
			j = 112;
			ret = ret + (ob + j).PBCharStr();

			return (ret);
		}
		#endregion

		#region Ean_Code128 (Barcode EAN-Code128)
		/// <summary>
		/// Builds a Code 128 font string: it cleans the input, walks it while switching between
		/// single-character mode and a numeric mode that packs two digits into one symbol, then
		/// appends a weighted checksum and a closing code.
		/// </summary>
		public static string Ean_Code128(string xsource)
		{
			int l, chsum;
			bool[] cisla;


			// PBTrim is applied before the empty test, so input made only of blanks gives an empty
			// string.
			xsource = xsource.PBTrim();
			if (xsource == "") return ("");
			l = xsource.PBLen();
			// cisla is indexed from one, to match the positions; cisla[i] set to true means code
			// 202 must be written before the character now at position i.
			cisla = new bool[l + 1];
			for (int i = 1; i <= l; i++)
			{
				cisla[i] = false;
			}
			// Characters outside 32 to 126 become spaces, except 198, which is kept; 202 is
			// handled just below.
			for (int i = 1; i <= l; i++)
			{
				int j;
				j = xsource.PBMid(i, 1).Asc();
				if ((j < 32 || j > 126) && j != 198)
					xsource = xsource.PBReplace(i, 1, " ");
				// A 202 is taken out of the text and remembered in cisla. Decrementing i makes the
				// loop look again at the character that moved into this position, and decrementing
				// l keeps the bound equal to the new length.
				if (j == 202)
				{
					cisla[i] = true;
					xsource = xsource.PBReplace(i, 1, "");
					i = i - 1;
					l = l - 1;
				}
			}
			// startc set to true means the encoder is in single-character mode; false means it is
			// packing digit pairs.
			bool startc = true;
			string ret = "";
			int pos = 1;
			while (pos <= l)
			{
				int p = 0;
				if (startc)
				{
					// Numeric mode is entered only for a run of at least 4 digits at the start or
					// when exactly 4 characters remain, and at least 6 elsewhere; p counts down
					// from the last of those positions to pos.
					if (pos == 1 || pos + 3 == l)
						p = 4;
					else
						p = 6;
					p = p - 1;
					// If fewer characters remain than the run needs, p stays at 3 or 5 and the
					// mode does not switch.
					if (pos + p <= l)
					{
						while (p >= 0)
						{
							int j = xsource.PBMid(pos + p, 1).Asc();
							if (j < 48 || j > 57)
							{
								break;
							}

							p = p - 1;
						}
					}
					// p below zero means every character in the run was a digit. At the start the
					// string opens with code 205; later, code 199 switches into numeric mode.
					if (p < 0)
					{
						if (pos == 1)
						{
							ret = 205.PBChar().ToString();
						}
						else
						{
							ret = ret + 199.PBChar();
						}

						startc = false;
					}
					else
					{
						// With no digit run at position 1 the string opens with code 204 and the
						// characters follow one by one.
						if (pos == 1)
							ret = 204.PBCharStr();
					}
				}

				// The 202 remembered during cleaning goes before the character at pos, in
				// whichever mode is active.
				if (cisla[pos])
					ret = ret + 202.PBChar();
				// In numeric mode the next two characters must both be digits; if only one
				// character remains, p stays at 1 and the mode ends.
				if (!startc)
				{
					p = 2;
					p = p - 1;
					if (pos + p <= l)
					{
						while (p >= 0)
						{
							int j = xsource.PBMid(pos + p, 1).Asc();
							if (j < 48 || j > 57)
							{
								break;
							}

							p = p - 1;
						}
					}
					if (p < 0)
					{
						// A pair value of 00 to 94 becomes code value + 32, and 95 to 99 becomes
						// value + 100: "12" gives 44 and "34" gives 66.
						int j = xsource.PBMid(pos, 2).PBToInt();
						if (j < 95)
							j = j + 32;
						else
							j = j + 100;
						ret = ret + j.PBCharStr();
						pos = pos + 2;
					}
					else
					{
						// Code 200 switches back, and the character at pos is then written as
						// itself in the step below.
						ret = ret + 200.PBChar();
						startc = true;
					}
				}

				// In single-character mode the character's own code is written, and only pos moves
				// on.
				if (startc)
				{
					ret = ret + xsource.PBMid(pos, 1);
					pos = pos + 1;
				}

			}
			// Each output code is mapped back to a symbol value (code - 32 below 127, else code -
			// 100). The first value counts with weight 1 and value i with weight i - 1, all modulo
			// 103. For "1234" the output is 205, 44, 66: 105 mod 103 is 2, plus 1×12 makes 14,
			// plus 2×34 makes 82.
			l = ret.PBLen();
			chsum = 0;
			for (int i = 1; i <= l; i++)
			{
				int j;
				j = ret.PBMid(i, 1).Asc();
				if (j < 127)
					j = j - 32;
				else
					j = j - 100;
				if (i == 1)
					chsum = (j).PBMod(103);
				else
					chsum = (chsum + (i - 1) * j).PBMod(103);

			}
			// The checksum value is turned back into a code by the same two ranges, so 82 becomes
			// 114.
			if (chsum < 95)
				chsum = chsum + 32;
			else
				chsum = chsum + 100;
			// Code 206 closes the string; for "1234" the result is codes 205, 44, 66, 114, 206.
			return (ret + chsum.PBCharStr() + 206.PBCharStr());
		}
		#endregion
		#region Ean_I2z5 (Barcode type Interleaved 2 from 5)
		/// <summary>
		/// Interleaved 2 of 5 font string: the digits are cleaned, an odd count gets a check digit
		/// so the count becomes even, each pair becomes one character, and the whole is framed by
		/// "#" and "$".
		/// </summary>
		public static string Ean_I2z5(string xsource)
		{

			if (xsource == null) return ("");
			string ret = "#";
			xsource = xsource.PBTrim();
			int delka = xsource.PBLen();
			for (int i = 1; i <= delka; i++)
			{
				// Any character that is not 0 to 9 is replaced by "0" at the same place, so the
				// length never changes.
				if ((StringOp)xsource.PBMid(i, 1) < "0" || (StringOp)xsource.PBMid(i, 1) > "9")
					xsource = xsource.PBReplace(i, 1, "0");
			}//check for valid strings including only 0 - 9

			// Only odd lengths get a check digit. Weights 3 and 1 alternate from the rightmost
			// digit, and each product is taken modulo 10 before it is added. For "123": 3×3=9,
			// 2×1=2, 1×3=3, total 14, 14 mod 10 = 4, check 10 - 4 = 6, giving "1236".
			if ((delka).PBMod(2) == 1)
			{
				PBArray<int> nahr = new PBArray<int>(new[] { 3, 1 });
				int cheksum = 0;
				int inx = 1;
				for (int i = 1; i <= delka; i++)
				{
					int num = xsource.PBMid(delka - i + 1, 1).PBToInt();
					cheksum = cheksum + (num * nahr[inx]).PBMod(10);
					inx = inx + 1;
					if (inx == 3)
						inx = 1;
				}
				cheksum = cheksum.PBMod(10);
				// When the sum modulo 10 is 0, 10 - 0 gives "10", and PBRight(1) keeps "0".
				xsource = xsource + (10 - cheksum).ToString().PBRight(1);
				delka = delka + 1;
			}
			// Pair d1 d2 becomes code 40 + 10×d1 + d2 when d1 is below 8, otherwise 130 + 10×d1 +
			// d2; "12" gives 52 and "36" gives 76, so "123" ends as "#", codes 52 and 76, then
			// "$".
			for (int i = 1; i <= (int)(delka / 2d); i++)
			{
				if (xsource.PBMid(i * 2 - 1, 1).PBToInt() < 8)
					ret = ret + (40 + xsource.PBMid(i * 2 - 1, 1).PBToInt() * 10 + xsource.PBMid(i * 2, 1).PBToInt()).PBCharStr();
				else
					ret = ret + (130 + xsource.PBMid(i * 2 - 1, 1).PBToInt() * 10 + xsource.PBMid(i * 2, 1).PBToInt()).PBCharStr();
			}

			ret = ret + "$";
			return (ret);
		}
		#endregion
		#region Ean_I2z5e
		/// <summary>
		/// Same as Ean_I2z5 except that the check-digit weights cycle 3, 1, 7 from the right; inx
		/// wraps back to 1 after 3.
		/// </summary>
		public static string Ean_I2z5e(string xsource)
		{

			if (xsource == null) return ("");
			string ret = "#";
			xsource = xsource.PBTrim();
			int delka = xsource.PBLen();
			for (int i = 1; i <= delka; i++)
			{
				if ((StringOp)xsource.PBMid(i, 1) < "0" || (StringOp)xsource.PBMid(i, 1) > "9")
					xsource = xsource.PBReplace(i, 1, "0");
			}//check for valid strings including only 0 - 9

			if ((delka).PBMod(2) == 1)
			{
				// Three weights, so the index wraps at 4 and not at 3.
				PBArray<int> nahr = new PBArray<int>(new[] { 3, 1, 7 });
				int cheksum = 0;
				int inx = 1;
				for (int i = 1; i <= delka; i++)
				{
					int num = xsource.PBMid(delka - i + 1, 1).PBToInt();
					cheksum = cheksum + (num * nahr[inx]).PBMod(10);
					inx = inx + 1;
					if (inx == 4)
						inx = 1;
				}
				cheksum = cheksum.PBMod(10);
				xsource = xsource + (10 - cheksum).ToString().PBRight(1);
				delka = delka + 1;
			}
			for (int i = 1; i <= (int)(delka / 2d); i++)
			{
				if (xsource.PBMid(i * 2 - 1, 1).PBToInt() < 8)
					ret = ret + (40 + xsource.PBMid(i * 2 - 1, 1).PBToInt() * 10 + xsource.PBMid(i * 2, 1).PBToInt()).PBCharStr();
				else
					ret = ret + (130 + xsource.PBMid(i * 2 - 1, 1).PBToInt() * 10 + xsource.PBMid(i * 2, 1).PBToInt()).PBCharStr();
			}

			ret = ret + "$";
			return (ret);
		}
		#endregion
		#region Ean_I2z5g
		/// <summary>
		/// Same as Ean_I2z5 except that the check-digit weights alternate 4 and 9 from the right.
		/// </summary>
		public static string Ean_I2z5g(string xsource)
		{

			if (xsource == null) return ("");
			string ret = "#";
			xsource = xsource.PBTrim();
			int delka = xsource.PBLen();
			for (int i = 1; i <= delka; i++)
			{
				if ((StringOp)xsource.PBMid(i, 1) < "0" || (StringOp)xsource.PBMid(i, 1) > "9")
					xsource = xsource.PBReplace(i, 1, "0");
			}//check for valid strings including only 0 - 9

			if ((delka).PBMod(2) == 1)
			{
				PBArray<int> nahr = new PBArray<int>(new[] { 4, 9 });
				int cheksum = 0;
				int inx = 1;
				for (int i = 1; i <= delka; i++)
				{
					int num = xsource.PBMid(delka - i + 1, 1).PBToInt();
					cheksum = cheksum + (num * nahr[inx]).PBMod(10);
					inx = inx + 1;
					if (inx == 3)
						inx = 1;
				}
				cheksum = cheksum.PBMod(10);
				xsource = xsource + (10 - cheksum).ToString().PBRight(1);
				delka = delka + 1;
			}
			for (int i = 1; i <= (int)(delka / 2d); i++)
			{
				if (xsource.PBMid(i * 2 - 1, 1).PBToInt() < 8)
					ret = ret + (40 + xsource.PBMid(i * 2 - 1, 1).PBToInt() * 10 + xsource.PBMid(i * 2, 1).PBToInt()).PBCharStr();
				else
					ret = ret + (130 + xsource.PBMid(i * 2 - 1, 1).PBToInt() * 10 + xsource.PBMid(i * 2, 1).PBToInt()).PBCharStr();
			}

			ret = ret + "$";
			return (ret);
		}
		#endregion
		#region Ean_I3z9 (Barcode Code 39)
		/// <summary>
		/// Plain Code 39: the trimmed text framed by asterisks, with no check character and no
		/// cleaning of characters.
		/// </summary>
		public static string Ean_I3z9(string xsource)
		{
			if (xsource == null) return ("");
			return ("*" + xsource.PBTrim() + "*");
		}
		#endregion
		#region Ean_I3z9c (Barcode Code 39 with checksum)
		/// <summary>
		/// Code 39 with a modulo 43 check character: each character's value is its position from
		/// zero in the 43-character alphabet. "AB" gives 10 + 11 = 21, which is "L", so the result
		/// is "*ABL*".
		/// </summary>
		public static string Ean_I3z9c(string xsource)
		{
			if (xsource == null) return ("");
			// Upper-casing first lets lower-case letters count as their alphabet values.
			xsource = xsource.PBTrim().PBUpper();
			int chsum = 0;
			for (int i = 1; i <= xsource.PBLen(); i++)
			{

				int j = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ-. $/+%".PBPos(xsource.PBMid(i, 1)) - 1;
				// A character missing from the alphabet is replaced by a space, which counts with
				// the space's value.
				if (j < 0)
				{
					j = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ-. $/+%".PBPos(" ") - 1;
					xsource = xsource.PBReplace(i, 1, " ");
				}
				chsum = chsum + j;
			}

			// The sum modulo 43 selects the check character; PBMid counts from one, hence chsum +
			// 1.
			chsum = (chsum).PBMod(43);
			xsource = xsource + "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ-. $/+%".PBMid(chsum + 1, 1);

			return ("*" + xsource + "*");
		}
		#endregion
		#region Ean_X_Val
		/// <summary>
		/// Returns exactly ean_len digits. Short input is padded with zeros to ean_len - 1 digits
		/// and gets a computed check digit; input of ean_len digits or more is cut to ean_len and
		/// its last digit is kept as it is, without being checked.
		/// </summary>
		public static string Ean_X_Val(string xsource, int ean_len)
		{
			if (xsource == null) return ("");
			int sum;
			xsource = xsource.PBTrim();
			int sor = xsource.PBLen();
			// Non-digits become "0" before any padding.
			for (int i = 1; i <= sor; i++)
			{

				if ((StringOp)xsource.PBMid(i, 1) < "0" || (StringOp)xsource.PBMid(i, 1) > "9")
					xsource = xsource.PBReplace(i, 1, "0");
			}
			// "123" with ean_len 8 becomes "1230000".
			if (sor < ean_len - 1)
			{
				xsource = (xsource.PBTrim() + "000000000000").PBLeft(ean_len - 1);
				sor = ean_len - 1;
			}
			// Weights 3 and 1 alternate from the rightmost digit. For "1230000": 3×3 + 2×1 + 1×3 =
			// 14, and (10 - 14 mod 10) mod 10 = 6, giving "12300006"; the outer mod turns a
			// remainder of 0 into check digit 0, not 10.
			if (sor == ean_len - 1)
			{
				sum = 0;
				int weight = 3;
				for (int i = sor; i >= 1; i--)
				{
					sum = sum + xsource.PBMid(i, 1).PBToInt() * weight;
					weight = 4 - weight;

				}
				sum = (10 - sum.PBMod(10)).PBMod(10);
				xsource = xsource + sum.ToString().PBRight(1);
				sor = ean_len;
			}
			else
			{
				xsource = xsource.PBLeft(ean_len);
				sor = ean_len;
			}
			return (xsource);

		}
		#endregion

		#region Prepare_Ean_13
		/// <summary>
		/// Returns the digit string that Ean_13 encodes, check digit included, so both can be shown
		/// side by side.
		/// </summary>
		public static string Prepare_Ean_13(string xsource)
		{
			if (xsource == null) return ("");
			xsource = Ean_X_Val(xsource, 13);
			return (xsource);
		}
		#endregion
		#region Prepare_Ean_8
		/// <summary>
		/// Eight-digit form of Prepare_Ean_13.
		/// </summary>
		public static string Prepare_Ean_8(string xsource)
		{
			if (xsource == null) return ("");
			xsource = Ean_X_Val(xsource, 8);
			return (xsource);
		}
		#endregion

		#region Prepare_Ean_Code128
		/// <summary>
		/// Cleans the text the same way as Ean_Code128 but keeps its length: code 202 is replaced
		/// by code 207 instead of being removed.
		/// </summary>
		public static string Prepare_Ean_Code128(string xsource)
		{
			int l;
			xsource = xsource.PBTrim();
			if (xsource == "") return ("");
			l = xsource.PBLen();
			for (int i = 1; i <= l; i++)
			{
				int j;
				j = xsource.PBMid(i, 1).Asc();
				if ((j < 32 || j > 126) && j != 198)
					xsource = xsource.PBReplace(i, 1, " ");
				if (j == 202)
				{
					xsource = xsource.PBReplace(i, 1, 207.PBChar().ToString());
				}
			}
			return (xsource);
		}
		#endregion
		#region Prepare_Ean_I2z5

		/// <summary>
		/// Returns the digit string that Ean_I2z5 encodes, with the same cleaning and the same
		/// check digit for odd lengths, but without pair encoding or framing.
		/// </summary>
		public static string Prepare_Ean_I2z5(string xsource)
		{
			if (xsource == null) return ("");
			xsource = xsource.PBTrim();
			int delka = xsource.PBLen();
			for (int i = 1; i <= delka; i++)
			{
				if ((StringOp)xsource.PBMid(i, 1) < "0" || (StringOp)xsource.PBMid(i, 1) > "9")
					xsource = xsource.PBReplace(i, 1, "0");
			}//check for valid strings including only 0 - 9

			if ((delka).PBMod(2) == 1)
			{
				PBArray<int> nahr = new PBArray<int>(new[] { 3, 1 });
				int cheksum = 0;
				int inx = 1;
				for (int i = 1; i <= delka; i++)
				{
					int num = xsource.PBMid(delka - i + 1, 1).PBToInt();
					cheksum = cheksum + (num * nahr[inx]).PBMod(10);
					inx = inx + 1;
					if (inx == 3)
						inx = 1;
				}
				cheksum = cheksum.PBMod(10);
				xsource = xsource + (10 - cheksum).ToString().PBRight(1);
				delka = delka + 1;
			}
			return (xsource);
		}
		#endregion
		#region Prepare_Ean_I2z5e

		/// <summary>
		/// Digit string of Ean_I2z5e: weights cycle 3, 1, 7.
		/// </summary>
		public static string Prepare_Ean_I2z5e(string xsource)
		{
			if (xsource == null) return ("");
			xsource = xsource.PBTrim();
			int delka = xsource.PBLen();
			for (int i = 1; i <= delka; i++)
			{
				if ((StringOp)xsource.PBMid(i, 1) < "0" || (StringOp)xsource.PBMid(i, 1) > "9")
					xsource = xsource.PBReplace(i, 1, "0");
			}//check for valid strings including only 0 - 9

			if ((delka).PBMod(2) == 1)
			{
				PBArray<int> nahr = new PBArray<int>(new[] { 3, 1, 7 });
				int cheksum = 0;
				int inx = 1;
				for (int i = 1; i <= delka; i++)
				{
					int num = xsource.PBMid(delka - i + 1, 1).PBToInt();
					cheksum = cheksum + (num * nahr[inx]).PBMod(10);
					inx = inx + 1;
					if (inx == 4)
						inx = 1;
				}
				cheksum = cheksum.PBMod(10);
				xsource = xsource + (10 - cheksum).ToString().PBRight(1);
				delka = delka + 1;
			}
			return (xsource);
		}
		#endregion
		#region Prepare_Ean_I2z5g

		/// <summary>
		/// Digit string of Ean_I2z5g: weights alternate 4 and 9.
		/// </summary>
		public static string Prepare_Ean_I2z5g(string xsource)
		{
			if (xsource == null) return ("");
			xsource = xsource.PBTrim();
			int delka = xsource.PBLen();
			for (int i = 1; i <= delka; i++)
			{
				if ((StringOp)xsource.PBMid(i, 1) < "0" || (StringOp)xsource.PBMid(i, 1) > "9")
					xsource = xsource.PBReplace(i, 1, "0");
			}//check for valid strings including only 0 - 9

			if ((delka).PBMod(2) == 1)
			{
				PBArray<int> nahr = new PBArray<int>(new[] { 4, 9 });
				int cheksum = 0;
				int inx = 1;
				for (int i = 1; i <= delka; i++)
				{
					int num = xsource.PBMid(delka - i + 1, 1).PBToInt();
					cheksum = cheksum + (num * nahr[inx]).PBMod(10);
					inx = inx + 1;
					if (inx == 3)
						inx = 1;
				}
				cheksum = cheksum.PBMod(10);
				xsource = xsource + (10 - cheksum).ToString().PBRight(1);
				delka = delka + 1;
			}
			return (xsource);
		}
		#endregion
		#region Prepare_Ean_I3z9
		/// <summary>
		/// Only trims; the asterisks are left to Ean_I3z9.
		/// </summary>
		public static string Prepare_Ean_I3z9(string xsource)
		{
			if (xsource == null) return ("");
			return ((xsource.PBTrim()));
		}
		#endregion
		#region Prepare_Ean_I3z9c
		/// <summary>
		/// Text with its modulo 43 check character appended, as in Ean_I3z9c but without the
		/// asterisks; invalid characters are still replaced by spaces.
		/// </summary>
		public static string Prepare_Ean_I3z9c(string xsource)
		{
			if (xsource == null) return ("");
			string alfa = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ-. $/+%";
			xsource = xsource.PBTrim().PBUpper();
			int chsum = 0;
			for (int i = 1; i <= xsource.PBLen(); i++)
			{

				int j = alfa.PBPos(xsource.PBMid(i, 1)) - 1;
				if (j < 0)
				{
					j = alfa.PBPos(" ") - 1;
					xsource = xsource.PBReplace(i, 1, " ");
				}
				chsum = chsum + j;
			}

			chsum = (chsum).PBMod(43);
			xsource = xsource + alfa.PBMid(chsum + 1, 1);

			return (xsource);
		}
		#endregion
		#region Ean_PayBySquare

		/// <summary>
		/// Packs text into a Pay by Square payload: UTF-8 bytes, prefixed by their CRC-32,
		/// compressed with TaltatiaLzma, given a two-byte header and written as Base32.
		/// </summary>
		public static string Prepare_Ean_PayBySquare(string xsource)
		{
			if (xsource == null) return "";

			var data = Encoding.UTF8.GetBytes(xsource);

			uint crc;
			// ThreadAbortException is rethrown as it is; any other failure of the checksum becomes
			// an ApplicationException.
			try
			{
				Crc32 crc32 = new Crc32();
				crc32.Reset();
				crc32.Update(data);
				crc = (uint)crc32.Value;
			}
			catch (ThreadAbortException)
			{
				throw;
			}
			catch (Exception)
			{
				throw new ApplicationException("Nepodařilo se zjistit CRC dat Pay By Square kódu.");
			}

			// BitConverter writes the four CRC bytes in the machine's byte order, and they go
			// before the data.
			var crcBytes = BitConverter.GetBytes(crc);
			var dataWithCrc = new byte[checked(crcBytes.Length + data.Length)];
			Buffer.BlockCopy(crcBytes, 0, dataWithCrc, 0, crcBytes.Length);
			Buffer.BlockCopy(data, 0, dataWithCrc, crcBytes.Length, data.Length);

			var compressed = TaltatiaLzma.Encode(dataWithCrc, true);

			// A BitArray of sixteen false bits copied into two bytes gives a header of two zero
			// bytes.
			var prefixBools = new byte[2];
			var bits = new System.Collections.BitArray(new bool[16]);
			bits.CopyTo(prefixBools, 0);

			var result = new byte[checked(prefixBools.Length + compressed.Length)];
			Buffer.BlockCopy(prefixBools, 0, result, 0, prefixBools.Length);
			Buffer.BlockCopy(compressed, 0, result, prefixBools.Length, compressed.Length);

			return result.BytesToBase32();
		}

		/// <summary>
		/// Undoes the outer layers of Prepare_Ean_PayBySquare: Base32 to bytes, drop the two header
		/// bytes, decode the rest with TaltatiaLzma and read the result as UTF-8.
		/// </summary>
		public static string Decode_Ean_PayBySquare(string xsource)
		{
			if (xsource == null) return "";

			var all = xsource.Base32ToBytes();

			// Input that decodes to fewer than two bytes gives a negative array size, and the
			// allocation throws.
			var compressed = new byte[checked(all.Length - 2)];
			Buffer.BlockCopy(all, 2, compressed, 0, checked(all.Length - 2));

			var all2 = TaltatiaLzma.Decode(compressed, true);

			return Encoding.UTF8.GetString(all2);
		}
		#endregion
		#region Item2item
		/// <summary>
		/// Delegates to the Item2item extension; there is no null guard here, unlike Item.
		/// </summary>
		public static string Item2item(string s, string t, string r)
		{
			return (s.Item2item(t, r));
		}
		#endregion
		#region Odstran_Uvozovky
		public static string Odstran_Uvozovky(string s)
		{
			return (StringExtensions.RemoveDoubleQuotes(s));
		}
		#endregion
		#region PadC
		/// <summary>
		/// A null length gives null; s is passed on without a check.
		/// </summary>
		public static string PadC(string s, int? len)
		{
			return (len == null ? null : s.PadCenter(len.Value));
		}
		#endregion
		#region PadL
		public static string PadL(string s, int? len)
		{
			// PadL and PadR call the StringExtensions versions explicitly, so the evaluator's
			// semantics apply and not String.PadLeft or String.PadRight.
			return (len == null ? null : StringExtensions.PadLeft(s, len.Value));
		}
		#endregion
		#region PadR
		public static string PadR(string s, int? len)
		{
			return (len == null ? null : StringExtensions.PadRight(s, len.Value));
		}
		#endregion
		#region Tisk_Pad
		public static string Tisk_Pad(string s, int? len, int? direction)
		{
			// Both length and direction are required; the direction value goes to PadAny
			// unchanged.
			return (len == null || direction == null ? null : StringExtensions.PadAny(s, len.Value, direction.Value));
		}
		#endregion
		#region PbMax & PbMin
		/// <summary>
		/// A null on either side gives null, unlike Math.Max, which would need both values anyway;
		/// equal values return d2.
		/// </summary>
		public static decimal? PbMax(decimal? d1, decimal? d2)
		{
			return (d1 == null || d2 == null ? null : (d1 > d2 ? d1 : d2));
		}
		public static decimal? PbMin(decimal? d1, decimal? d2)
		{
			return (d1 == null || d2 == null ? null : (d1 < d2 ? d1 : d2));
		}

		/// <summary>
		/// The date versions follow the same rule: any null gives null.
		/// </summary>
		public static DateTime? PbMaxDate(DateTime? d1, DateTime? d2)
		{
			return (d1 == null || d2 == null ? null : (d1 > d2 ? d1 : d2));
		}
		public static DateTime? PbMinDate(DateTime? d1, DateTime? d2)
		{
			return (d1 == null || d2 == null ? null : (d1 < d2 ? d1 : d2));
		}
		#endregion
		#region Proved_Masku & Replace_Item
		public static string Proved_Masku(string s, string m)
		{
			return (StringExtensions.Proved_masku(s, m));
		}
		/// <summary>
		/// Takes a plain int index, so a null argument cannot reach this overload.
		/// </summary>
		public static string Replace_Item(string s, int i, string t)
		{
			return (StringExtensions.Replace_item(s, i, t));
		}
		#endregion
		#region Week & Week_
		/// <summary>
		/// Calls the Week extension on the string as it is; a null string is not guarded here.
		/// </summary>
		public static int Week(string d)
		{
			return (d.Week());
		}

		public static string Week_(string d, string y)
		{
			return (DateTimeExtensions.Week_(d, y));
		}
		public static int GetWeekOfYear(DateTime dt, int showWeeks)
		{
			// The int is cast straight to WeekNumberingType, so it must be one of that enum's
			// values.
			return (dt.GetWeekOfYear((WeekNumberingType)showWeeks));
		}
		#endregion
		#region Code_Page
		public static string Code_Page(int? targetCodePage, string data)
		{
			// Without a target code page the data is returned unchanged.
			return targetCodePage == null ? data : TaltatiaMisc.Set_code_page(data, targetCodePage.Value, false);
		}
		#endregion
		#region Str2hash & Hash2str
		public static string Str2Hash(string s)
		{
			return (TaltatiaData.Str2hash(s));
		}
		public static string Hash2Str(string s)
		{
			return (TaltatiaData.Hash2str(s));
		}
		#endregion
		#region Hash2fil
		public static bool Hash2Fil(string str, string fil)
		{
			return (TaltatiaData.Hash2fil(str, fil));
		}
		#endregion

		#region Mail_Format
		public static string Mail_Format(string str)
		{
			return str.MailFormat();
		}
		#endregion
		#region Formatuj_Journal & Replace_Slash
		/// <summary>
		/// Formats a journal value. With a vycet list the value is replaced by its matching label;
		/// otherwise, with a format, it is formatted by typ as a date, a character mask, an integer
		/// or a decimal. With neither, hodnota comes back as it is.
		/// </summary>
		public static string Formatuj_Journal(string hodnota, string typ, string vycet, string format)
		{
			if (hodnota == null) return null;
			if (typ == null) typ = "";
			if (vycet == null) vycet = "";
			if (format == null) format = "";

			// vycet holds label-tab-value entries separated by "/", with "//" standing for a
			// literal slash in a label. For "Yes\t1/No\t0" and hodnota "0", the second entry
			// matches and "No" is returned.
			if (vycet != "")
			{
				// The added "/" ends the last entry, so every entry is found the same way.
				vycet = vycet + "/";
				int i = 0, z = 0;
				while (true)
				{
					i = vycet.PBPos("/", i + 1);
					if (i <= 0) break;
					// A doubled slash is skipped over, so it does not end the entry.
					if (vycet.PBMid(i + 1, 1) == "/") i = i + 1;
					else
					{
						int p = vycet.PBPos("\t", z + 1);
						// An entry without a tab stops the search, and hodnota is left as it was.
						if (p <= 0) break;
						// z marks the end of the previous entry; the value is the text between the
						// tab and the slash, and it is compared exactly, with case.
						if ((vycet.PBMid(p + 1, i - p - 1)) == hodnota)
						{
							hodnota = (vycet.PBMid(z + 1, p - z - 1)).ReplaceAll("//", "/");
							break;
						}
						z = i;
					}
				}//end of while
			}

			else if (format != "")
			{
				if (typ.ContainsIgnoreCase("date"))
				{
					// Dates go through the #FORMATD(...) syntax of FormatStringDateTime.
					hodnota = StringExtensions.FormatStringDateTime("#FORMATD(" + hodnota + "," + format + ")");
				}
				else if (typ.ContainsIgnoreCase("char"))
				{
					// Each format character takes the next character of hodnota: x, a and # copy
					// it, ^ lower-cases it and ! upper-cases it. hodnota "abc123" with "!!-###"
					// gives "AB-c12"; characters left in hodnota after the mask ends are dropped.
					StringBuilder ret = new StringBuilder();
					int j = 1;
					for (int i = 1; i <= format.PBLen(); i++)
					{
						string y = format.PBMid(i, 1).PBLower();
						string z = hodnota.PBMid(j, 1);
						switch (y)
						{
							case "x":
							case "a":
							case "#":
								ret.Append(z);
								j += 1;
								break;
							case "^":
								ret.Append(z.PBLower());
								j += 1;
								break;
							case "!":
								ret.Append(z.PBUpper());
								j += 1;
								break;
							default:
								// Literal mask characters are written in lower case, because y has
								// already been lower-cased.
								ret.Append(y);
								break;
						}
					}
					hodnota = ret.ToString();
				}
				else if (typ.ContainsIgnoreCase("int") || typ.ContainsIgnoreCase("long"))
				{
					// Integer types are read with PBToInt before formatting, so any fraction is
					// not kept.
					hodnota = hodnota.PBToInt().PBStringFormat(format);
				}
				else//let's assume it's a floating point type
				{
					// Any other type is read with Dec2 and formatted as a decimal.
					hodnota = ((PBDecimal)hodnota.Dec2()).PBStringFormat(format);
				}
			}

			return (hodnota);
		}
		#endregion
		#region ReplaceRegular & RegexReplace & Co.
		/// <summary>
		/// Replaces matches of a TaltatiaRegular pattern. Each pass searches from where the last
		/// match began, replaces the groups named in cim, and stops when nothing matches or when a
		/// pass leaves the text unchanged.
		/// </summary>
		public static string ReplaceRegular(string vcem, string co, string cim)
		{
			TaltatiaRegular regular = new TaltatiaRegular();
			regular.Rozloz(co);
			string s = vcem;
			int start = 1, found;
			// The 10000-pass cap ends the loop even when every replacement keeps producing a new
			// match.
			for (int i = 1; i <= 10000; i++)
			{
				regular.Settext(vcem);
				// start is both input and output: it returns the position of the match (zero when
				// there is none), and found returns its length.
				regular.Search_1(start, out start, out found);
				if (start > 0)
				{
					string newStr = regular.Nahrad_grupy(cim);
					// The text before the match, the replacement and the text after the matched
					// span are rebuilt from one-based positions.
					vcem = vcem.PBLeft(start - 1) + newStr + vcem.PBMid(start + found);
					// An unchanged string means the replacement reproduced the match, so searching
					// again would loop for ever.
					if (s == vcem)
						break;
					s = vcem;
				}
				else
					break;
			}
			return (vcem);
		}
		public static bool RegexMatch(string vcem, string co)
		{
			return RegexMatch(vcem, co, true);
		}
		/// <summary>
		/// Multiline is always set, so ^ and $ also match at line breaks. The one-minute timeout
		/// makes a runaway pattern throw RegexMatchTimeoutException instead of hanging. The
		/// two-argument form is case-sensitive.
		/// </summary>
		public static bool RegexMatch(string vcem, string co, bool caseSensitive)
		{
			var options = caseSensitive ? RegexOptions.Multiline : RegexOptions.IgnoreCase | RegexOptions.Multiline;
			var regex = new Regex(co, options, TimeSpan.FromMinutes(1));
			var match = regex.Match(vcem);
			return match.Success;
		}
		public static string RegexMatchString(string vcem, string co)
		{
			return RegexMatchString(vcem, co, true);
		}
		public static string RegexMatchString(string vcem, string co, bool caseSensitive)
		{
			var options = caseSensitive ? RegexOptions.Multiline : RegexOptions.IgnoreCase | RegexOptions.Multiline;
			var regex = new Regex(co, options, TimeSpan.FromMinutes(1));
			var match = regex.Match(vcem);
			// No match gives an empty string, not null.
			return match.Success ? match.Value : "";
		}
		public static string RegexMatches(string vcem, string co, string separ)
		{
			return RegexMatches(vcem, co, separ, true);
		}
		/// <summary>
		/// All matches are joined with separ, which goes only between them; no match gives "".
		/// </summary>
		public static string RegexMatches(string vcem, string co, string separ, bool caseSensitive)
		{
			var options = caseSensitive ? RegexOptions.Multiline : RegexOptions.IgnoreCase | RegexOptions.Multiline;
			var regex = new Regex(co, options, TimeSpan.FromMinutes(1));
			var matches = regex.Matches(vcem);
			if (matches.Count > 0)
			{
				StringBuilder ret = new StringBuilder();
				for (int i = 0; i < matches.Count; i++)
				{
					if (i > 0) ret.Append(separ);
					ret.Append(matches[i].Value);
				}
				return ret.ToString();
			}
			else
			{
				return "";
			}
		}
		public static string RegexReplace(string vcem, string co, string cim)
		{
			return RegexReplace(vcem, co, cim, true);
		}
		/// <summary>
		/// cim uses .NET replacement syntax, so $1 or ${name} insert groups and every match is
		/// replaced.
		/// </summary>
		public static string RegexReplace(string vcem, string co, string cim, bool caseSensitive)
		{
			var options = caseSensitive ? RegexOptions.Multiline : RegexOptions.IgnoreCase | RegexOptions.Multiline;
			var regex = new Regex(co, options, TimeSpan.FromMinutes(1));
			return regex.Replace(vcem, cim);
		}
		#endregion
		#region For_Sort
		public static string For_Sort(string str, string parm)
		{
			return str.ForSort(parm);
		}
		#endregion

		#region kontrola_iban
		/// <summary>
		/// Checks an IBAN and returns "0" when it is valid, "2" when the mod-97 check fails, and
		/// "1" when it is shorter than 10 characters after cleaning or holds a character other than
		/// a digit or an upper-case letter.
		/// </summary>
		public static string kontrola_iban(string ucet)
		{
			decimal num;
			int i;
			int ch0 = 48, ch9 = 57, alp = 65, alpe = 90;
			// Slashes, dashes, dots, backslashes and then spaces are removed before the length
			// test.
			string kod = ucet.Trim().ReplaceChars("/-.\\", "");
			kod = kod.Replace(" ", "");
			if (kod.Length < 10) return "1";
			// The first four characters, country and check digits, move to the end, as the IBAN
			// check requires.
			kod = kod.PBMid(5) + kod.PBLeft(4);
			string kontrola = "";
			// Letters become two-digit numbers, code - 55, so A is 10 and Z is 35; lower-case
			// letters fail with "1".
			for (i = 1; i <= kod.Length; i++)
			{
				string sNum = kod.PBMid(i, 1);
				int chNum = sNum.Asc();
				if (chNum >= ch0 && chNum <= ch9)
					kontrola = kontrola + sNum;
				else if (chNum >= alp && chNum <= alpe)
					kontrola = kontrola + (chNum - 55).ToString();
				else return "1";
			}
			// The long number is reduced nine digits at a time, with each remainder put in front
			// of the rest: "1234567890123" gives 123456789 mod 97 = 39, then 390123 mod 97 = 86.
			for (; ; )
			{
				if (kontrola.Length > 9)
				{
					kod = kontrola.PBLeft(9);
					kontrola = kontrola.PBMid(10);
				}
				else
				{
					kod = kontrola;
					kontrola = "";
				}

				// TryParse leaves num at 0 when a chunk does not parse.
				decimal.TryParse(kod, out num);
				num = num % 97;
				if (kontrola == "")
					break;
				kontrola = num.ToString() + kontrola;
			}
			// A remainder of 1 is the only valid result.
			if (num == 1)
				return "0";
			return "2";
		}
		#endregion
		#region Prevod_na_iban
		/// <summary>
		/// Builds an IBAN from a country code, bank code and account number. Czech and Slovak
		/// accounts are first normalised to 16 digits, a six-digit prefix and a ten-digit number;
		/// the check digits are 98 minus the mod-97 remainder. An empty string is returned whenever
		/// the input cannot be used.
		/// </summary>
		public static string Prevod_na_iban(string stat, string banka, string ucet)
		{

			stat = stat.PBUpper();
			// Ordinary spaces and non-breaking spaces are removed from both the bank code and the
			// account.
			banka = StringExtensions.ReplaceAll(StringExtensions.ReplaceAll(banka, " ", ""), "\u00A0", "").PBTrim();
			ucet = StringExtensions.ReplaceAll(StringExtensions.ReplaceAll(ucet, " ", ""), "\u00A0", "").PBTrim();
			ucet = StringExtensions.ReplaceAll(StringExtensions.ReplaceAll(ucet, "–", "-"), "—", "-");    //later input sometimes:  '–' or '—'
			// The domestic form is applied only when a bank code is present and the country is CZ
			// or SK.
			if (!string.IsNullOrEmpty(banka) && stat.In("CZ", "SK"))
			{
				int k = ucet.PBPos("/");
				if (k > 0)
				{
					// A "/bank" suffix is removed only when it equals banka; any other bank code
					// gives an empty result.
					if (ucet.PBMid(k + 1) == banka)
						ucet = ucet.PBLeft(k - 1);
					else
						return "";
				}
				// A dash with exactly three characters after it is dropped and the two parts are
				// joined.
				if (ucet.PBMid(ucet.Length - 3, 1) == "-")
					ucet = ucet.PBLeft(ucet.Length - 4) + ucet.PBRight(3);
				string uctena1 = "", uctena2 = "";
				k = ucet.PBPos("-");
				if (k > 0)
				{
					uctena1 = ucet.PBLeft(k - 1);
					uctena2 = ucet.PBMid(k + 1);
				}
				else
				{
					// With no dash, up to ten digits are the number, and anything before the last
					// ten is the prefix.
					if (ucet.Length <= 10)
						uctena2 = ucet;
					else
					{
						uctena1 = ucet.PBLeft(ucet.Length - 10);
						uctena2 = ucet.PBRight(10);
					}
				}
				// Prefix and number are zero-padded to 6 and 10 digits: "19-123457" becomes
				// "000019" + "0000123457".
				ucet = ("000000" + uctena1).PBRight(6) + ("0000000000" + uctena2).PBRight(10);
			}
			// Applies to every country: an account shorter than 10 characters gives "".
			if (string.IsNullOrEmpty(ucet) || ucet.Length < 10) return "";
			var kth = banka + ucet;
			// The number to check is bank + account + country + "00", the check-digit positions
			// set to zero.
			ucet = kth + stat + "00";
			string hroz = "";
			for (int q = 1; q <= ucet.Length; q++)
			{
				// Digits are copied and letters become code - 55; any other character makes the
				// result "".
				if (char.IsDigit(ucet, q - 1))
					hroz += ucet.PBMid(q, 1);
				else
				if (char.IsLetter(ucet, q - 1))
					hroz += (char.ConvertToUtf32(ucet, q - 1) - 55).ToString();
				else
					return "";
			}
			int ky = 0;
			// Nine-digit chunks stay below int's maximum, so PBToInt can read each chunk with its
			// prefixed remainder.
			for (int i = 0; ; i++)
			{
				string prev = "";
				if (hroz.Length > 9)
				{
					prev = hroz.PBLeft(9);
					hroz = hroz.PBMid(10);
				}
				else
				{
					prev = hroz;
					hroz = "";
				}

				ky = prev.PBToInt();
				ky = ky % 97;
				if (string.IsNullOrEmpty(hroz))
					break;
				hroz = ky.ToString() + hroz;
			}
			// 98 minus the remainder gives check digits 2 to 98, padded to two digits; the result
			// is country, check digits, then bank and account, without spaces.
			ky = 98 - ky;
			hroz = ("00" + ky.ToString()).PBRight(2);
			return stat + hroz + kth;
		}
		#endregion

		#region Html2Text
		public static string Html2Text(string html, string after, string before, int maxlines, string subst)
		{
			return HtmlUtils.Html2Text(html, after, before, maxlines, subst);
		}
		#endregion

		#region Editor_font & FlowDoc
		[TaltatiaMethodCompatibilityOnly]
		public static string editor_font(string font, string directscroll)
		{
			// Always returns this fixed font description; neither argument is read.
			return ("Courier New CE^-10^400^0^0^0^0^yes^no^");
		}
		#endregion

		#region Functions used by service search
		/// <summary>
		/// The SearchMatch overloads pass their arguments on to TaltatiaSearcher.Match; each adds
		/// one more flag.
		/// </summary>
		public static bool SearchMatch(string text, string pattern)
		{
			return TaltatiaSearcher.Match(text, pattern);
		}
		public static bool SearchMatch(string text, string pattern, bool first)
		{
			return TaltatiaSearcher.Match(text, pattern, first);
		}
		public static bool SearchMatch(string text, string pattern, bool first, bool caseSensitive)
		{
			return TaltatiaSearcher.Match(text, pattern, first, caseSensitive);
		}
		public static bool SearchMatch(string text, string pattern, bool first, bool caseSensitive, bool accentSensitive)
		{
			return TaltatiaSearcher.Match(text, pattern, first, caseSensitive, accentSensitive);
		}
		#endregion

		#region Substitute & PrepareStimulsoftHtml
		public static string ReportSubstitute(string text, string pairs)
		{
			// "#" is put in front of the text before Substitute runs, so the result includes it.
			return ("#" + text).Substitute(pairs, "|");
		}
		public static string Substitute(string text, string pairs)
		{
			// pairs lists old and new values alternately, separated by "|", unless another
			// separator is given.
			return text.Substitute(pairs, "|");
		}
		public static string Substitute(string text, string pairs, string separator)
		{
			return text.Substitute(pairs, separator);
		}
		public static string PrepareStimulsoftHtml(string html)
		{
			// Maps HTML font sizes 1 to 7 onto fixed pixel sizes from 14 px to 65 px.
			return html.Substitute("<font size=\"1\">|<font style=\"font-size: 14px;\">|<font size=\"2\">|<font style=\"font-size: 18px;\">|<font size=\"3\">|<font style=\"font-size: 22px;\">|<font size=\"4\">|<font style=\"font-size: 27px;\">|<font size=\"5\">|<font style=\"font-size: 32px;\">|<font size=\"6\">|<font style=\"font-size: 43px;\">|<font size=\"7\">|<font style=\"font-size: 65px;\">", "|");
		}
		public static string PrepareStimulsoftHtml(string html, int zoomPercent)
		{
			// Pixel sizes are scaled with integer division: at zoomPercent 150, size 1 becomes
			// 14×150/100 = 21 px and size 7 becomes 97 px.
			return html.Substitute($"<font size=\"1\">|<font style=\"font-size: {14 * zoomPercent / 100}px;\">|<font size=\"2\">|<font style=\"font-size: {18 * zoomPercent / 100}px;\">|<font size=\"3\">|<font style=\"font-size: {22 * zoomPercent / 100}px;\">|<font size=\"4\">|<font style=\"font-size: {27 * zoomPercent / 100}px;\">|<font size=\"5\">|<font style=\"font-size: {32 * zoomPercent / 100}px;\">|<font size=\"6\">|<font style=\"font-size: {43 * zoomPercent / 100}px;\">|<font size=\"7\">|<font style=\"font-size: {65 * zoomPercent / 100}px;\">", "|");
		}
		#endregion

		#region (*32) memory
		/// <summary>
		/// Reads a memory figure of this process in MiB; the right shift by 20 divides bytes by
		/// 1048576 and drops the remainder. An unknown type gives -1, and an empty type means CUR.
		/// </summary>
		public static decimal GetWorkingSet(string type)
		{
			if (string.IsNullOrEmpty(type)) type = "CUR";
			decimal ret;
			switch (StringExtensions.PBUpper(type))
			{
				case "MIN": ret = System.Diagnostics.Process.GetCurrentProcess().MinWorkingSet.ToInt64() >> 20; break;
				case "MAX": ret = System.Diagnostics.Process.GetCurrentProcess().MaxWorkingSet.ToInt64() >> 20; break;
				case "PEAK": ret = System.Diagnostics.Process.GetCurrentProcess().PeakWorkingSet64 >> 20; break;
				case "PRIV": ret = System.Diagnostics.Process.GetCurrentProcess().PrivateMemorySize64 >> 20; break;
				case "NON": ret = System.Diagnostics.Process.GetCurrentProcess().NonpagedSystemMemorySize64 >> 20; break;
				case "PG": ret = System.Diagnostics.Process.GetCurrentProcess().PagedMemorySize64 >> 20; break;
				case "SPG": ret = System.Diagnostics.Process.GetCurrentProcess().PagedSystemMemorySize64 >> 20; break;
				case "PPG": ret = System.Diagnostics.Process.GetCurrentProcess().PeakPagedMemorySize64 >> 20; break;
				case "PVM": ret = System.Diagnostics.Process.GetCurrentProcess().PeakVirtualMemorySize64 >> 20; break;
				case "VM": ret = System.Diagnostics.Process.GetCurrentProcess().VirtualMemorySize64 >> 20; break;
				case "CUR": ret = System.Diagnostics.Process.GetCurrentProcess().WorkingSet64 >> 20; break;
				default: ret = -1; break;
			}
			return ret;
		}
		/// <summary>
		/// Only MIN and MAX can be set; the MiB value is shifted back to bytes. Every type,
		/// settable or not, returns the value read after the call.
		/// </summary>
		public static decimal SetWorkingSet(decimal mb, string type)
		{
			if (string.IsNullOrEmpty(type)) type = "CUR";
			switch (StringExtensions.PBUpper(type))
			{
				case "MIN": System.Diagnostics.Process.GetCurrentProcess().MinWorkingSet = new IntPtr((long)mb << 20); break;
				case "MAX": System.Diagnostics.Process.GetCurrentProcess().MaxWorkingSet = new IntPtr((long)mb << 20); break;
			}
			return GetWorkingSet(type);
		}
		/// <summary>
		/// Memory stress helper chosen by type. Most modes return "" on success and an exception's
		/// message on failure, while ThreadAbortException is always rethrown.
		/// </summary>
		public static string TestGetMemory(int block_size_mb, int block_cnt, int sleep_ms, string type, string parm)
		{
			if (string.IsNullOrEmpty(type)) type = "";
			switch (StringExtensions.PBUpper(type))
			{
				case "ALLOC":
					try
					{
						System.Collections.Generic.List<byte[]> list = new System.Collections.Generic.List<byte[]>(block_cnt);
						for (int i = 0; i < block_cnt; i++)
						{
							// ALLOC holds block_cnt arrays of block_size_mb MiB each, all kept
							// alive in the list until the loop ends.
							byte[] b = new byte[block_size_mb << 20];
							list.Add(b);
							if (sleep_ms > 0) TaltatiaThread.Sleep(sleep_ms);
						}
						list = null;
					}
					catch (ThreadAbortException)
					{
						throw;
					}
					catch (Exception ex)
					{
						return ex.Message;
					}
					return "";
				case "STR":
					try
					{
						System.Collections.Generic.List<StringBuilder> list = new System.Collections.Generic.List<StringBuilder>(block_cnt);
						for (int i = 0; i < block_cnt; i++)
						{
							// STR asks for block_size_mb << 19 characters per builder; at two
							// bytes a character this is about block_size_mb MiB.
							StringBuilder b = new StringBuilder(block_size_mb << 19);
							list.Add(b);
							if (sleep_ms > 0) TaltatiaThread.Sleep(sleep_ms);
						}
						list = null;
					}
					catch (ThreadAbortException)
					{
						throw;
					}
					catch (Exception ex)
					{
						return ex.Message;
					}
					return "";
				case "PREVENT":
					TaltatiaGC.PreventServerOOM();
					return "";
				case "GC":
					TaltatiaGC.Collect();
					return "";
				case "PRES":
					try
					{
						// PRES tells the GC about block_size_mb × block_cnt MiB of pressure and
						// takes it back at once; the multiplication is done in long, so it cannot
						// overflow int.
						long length = ((long)block_size_mb * block_cnt) << 20;
						System.GC.AddMemoryPressure(length);
						System.GC.RemoveMemoryPressure(length);
					}
					catch (ThreadAbortException)
					{
						throw;
					}
					catch (Exception ex)
					{
						return ex.Message;
					}
					return "";
				case "FP":
					try
					{
						// FP asks MemoryFailPoint whether block_size_mb × block_cnt MiB can be
						// had; if not, the constructor throws and its message is returned.
						using (new System.Runtime.MemoryFailPoint(block_size_mb * block_cnt))
						{
						}
					}
					catch (ThreadAbortException)
					{
						throw;
					}
					catch (Exception ex)
					{
						return ex.Message;
					}
					return "";
				case "RECURSION":
					if (sleep_ms > 0) TaltatiaThread.Sleep(sleep_ms);
					// RECURSION calls itself with block_cnt + 1 until block_cnt reaches
					// block_size_mb, so the depth is block_size_mb minus the starting count.
					return block_size_mb > 0 && block_cnt >= block_size_mb ? "done" : TestGetMemory(block_size_mb, block_cnt + 1, sleep_ms, type, parm);
				case "EX":
					throw new ApplicationException("Test Exception");
				default:
					return "?";
			}
		}
		#endregion

		#region bit
		public static int BinaryAnd(int a, int b)
		{
			return a & b;
		}
		public static int BinaryOr(int a, int b)
		{
			return a | b;
		}
		public static int BinaryXor(int a, int b)
		{
			return a ^ b;
		}
		public static int BinaryNot(int a)
		{
			// XOR with int.MaxValue flips the low 31 bits and keeps the sign bit, so 5 gives
			// 2147483642 and the result is not ~a.
			return a ^ int.MaxValue;
		}
		/// <summary>
		/// A plain shift: bits pushed out are lost and nothing wraps around; the count is taken
		/// modulo 32, as C# does for int shifts.
		/// </summary>
		public static int BinaryRollLeft(int a, int b)
		{
			return a << b;
		}
		public static int BinaryRollRight(int a, int b)
		{
			return a >> b;
		}
		/// <summary>
		/// Deals the low bits of a out to blue, green and red in turn, so blue gets bits 0, 3 and
		/// 6, green 1, 4 and 7, and red 2 and 5. b += b + bit doubles before adding, so after seven
		/// rounds a = 1 leaves b at 64.
		/// </summary>
		public static int BinaryRgbShuffle(int a)
		{
			int r = 0, g = 0, b = 0;
			for (int i = 0; i < 7; i++)
			{
				// Masking with 0xFE before each shift means only the low eight bits of a ever take
				// part.
				b += b + (a & 1); a = (a & 0xFE) >> 1;
				g += g + (a & 1); a = (a & 0xFE) >> 1;
				r += r + (a & 1); a = (a & 0xFE) >> 1;
			}
			// + binds tighter than ^, so the whole packed value is inverted: a = 1 gives (64 <<
			// 16) ^ 0xFFFFFF = 0xBFFFFF.
			return r + (g << 8) + (b << 16) ^ 0xFFFFFF;
		}
		#endregion
		#region Misc
		public static string RemoveWhiteSpaceByFirstNotEmptyLine(string s)
		{
			return StringExtensions.RemoveWhiteSpaceByFirstNotEmptyLine(s);
		}
		public static bool IsTextFileExtension(string filePathName)
		{
			return PBFile.IsTextFileExtension(filePathName);
		}
		#region StartsWith & EndsWith & RemoveFromBegin & RemoveFromEnd
		/// <summary>
		/// An empty or null pattern always matches, even against null text; otherwise null or empty
		/// text never matches. The comparison is ordinal.
		/// </summary>
		public static bool StartsWith(string text, string pattern)
		{
			if (string.IsNullOrEmpty(pattern)) return true;
			if (string.IsNullOrEmpty(text)) return false;
			return text.StartsWithOrdinal(pattern);
		}
		public static bool StartsWith(string text, string pattern, bool caseSensitive)
		{
			if (string.IsNullOrEmpty(pattern)) return true;
			if (string.IsNullOrEmpty(text)) return false;
			return text.StartsWith(pattern, caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);
		}
		public static bool EndsWith(string text, string pattern)
		{
			if (string.IsNullOrEmpty(pattern)) return true;
			if (string.IsNullOrEmpty(text)) return false;
			return text.EndsWithOrdinal(pattern);
		}
		public static bool EndsWith(string text, string pattern, bool caseSensitive)
		{
			if (string.IsNullOrEmpty(pattern)) return true;
			if (string.IsNullOrEmpty(text)) return false;
			return text.EndsWith(pattern, caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);
		}
		/// <summary>
		/// The RemoveFrom overloads return text unchanged when either argument is empty; the
		/// caseSensitive flag is inverted into the extension's ignore-case argument.
		/// </summary>
		public static string RemoveFromBegin(string text, string pattern)
		{
			if (string.IsNullOrEmpty(pattern)) return text;
			if (string.IsNullOrEmpty(text)) return text;
			return text.RemoveFromBegin(pattern);
		}
		public static string RemoveFromBegin(string text, string pattern, bool caseSensitive)
		{
			if (string.IsNullOrEmpty(pattern)) return text;
			if (string.IsNullOrEmpty(text)) return text;
			return text.RemoveFromBegin(pattern, !caseSensitive);
		}
		public static string RemoveFromEnd(string text, string pattern)
		{
			if (string.IsNullOrEmpty(pattern)) return text;
			if (string.IsNullOrEmpty(text)) return text;
			return text.RemoveFromEnd(pattern);
		}
		public static string RemoveFromEnd(string text, string pattern, bool caseSensitive)
		{
			if (string.IsNullOrEmpty(pattern)) return text;
			if (string.IsNullOrEmpty(text)) return text;
			return text.RemoveFromEnd(pattern, !caseSensitive);
		}
		#endregion
		#region TextBeforeText & TextAfterText
		/// <summary>
		/// With an empty pattern or an empty text, every TextBeforeText and TextAfterText overload
		/// returns string.Empty, even when a defa fallback is given.
		/// </summary>
		public static string TextBeforeText(string text, string pattern)
		{
			if (string.IsNullOrEmpty(pattern)) return string.Empty;
			if (string.IsNullOrEmpty(text)) return string.Empty;
			return text.TextBeforeText(pattern, StringComparison.Ordinal);
		}
		public static string TextBeforeText(string text, string pattern, string defa)
		{
			if (string.IsNullOrEmpty(pattern)) return string.Empty;
			if (string.IsNullOrEmpty(text)) return string.Empty;
			return text.TextBeforeText(pattern, defa, StringComparison.Ordinal);
		}
		public static string TextBeforeText(string text, string pattern, string defa, bool caseSensitive)
		{
			if (string.IsNullOrEmpty(pattern)) return string.Empty;
			if (string.IsNullOrEmpty(text)) return string.Empty;
			return text.TextBeforeText(pattern, defa, caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);
		}
		public static string TextAfterText(string text, string pattern)
		{
			if (string.IsNullOrEmpty(pattern)) return string.Empty;
			if (string.IsNullOrEmpty(text)) return string.Empty;
			return text.TextAfterText(pattern);
		}
		public static string TextAfterText(string text, int nth, string pattern)
		{
			if (string.IsNullOrEmpty(pattern)) return string.Empty;
			if (string.IsNullOrEmpty(text)) return string.Empty;
			return text.TextAfterText(nth, pattern);
		}
		public static string TextAfterText(string text, string pattern, int from)
		{
			if (string.IsNullOrEmpty(pattern)) return string.Empty;
			if (string.IsNullOrEmpty(text)) return string.Empty;
			return text.TextAfterText(pattern, from);
		}
		public static string TextAfterText(string text, int nth, string pattern, int from)
		{
			if (string.IsNullOrEmpty(pattern)) return string.Empty;
			if (string.IsNullOrEmpty(text)) return string.Empty;
			return text.TextAfterText(nth, pattern, from);
		}
		public static string TextAfterText(string text, string pattern, int from, int to)
		{
			if (string.IsNullOrEmpty(pattern)) return string.Empty;
			if (string.IsNullOrEmpty(text)) return string.Empty;
			return text.TextAfterText(pattern, from, to);
		}
		public static string TextAfterText(string text, int nth, string pattern, int from, int to)
		{
			if (string.IsNullOrEmpty(pattern)) return string.Empty;
			if (string.IsNullOrEmpty(text)) return string.Empty;
			return text.TextAfterText(nth, pattern, from, to);
		}
		public static string TextAfterText(string text, string pattern, string defa)
		{
			if (string.IsNullOrEmpty(pattern)) return string.Empty;
			if (string.IsNullOrEmpty(text)) return string.Empty;
			return text.TextAfterText(pattern, defa);
		}
		public static string TextAfterText(string text, int nth, string pattern, string defa)
		{
			if (string.IsNullOrEmpty(pattern)) return string.Empty;
			if (string.IsNullOrEmpty(text)) return string.Empty;
			return text.TextAfterText(nth, pattern, defa);
		}
		public static string TextAfterText(string text, string pattern, string defa, int from)
		{
			if (string.IsNullOrEmpty(pattern)) return string.Empty;
			if (string.IsNullOrEmpty(text)) return string.Empty;
			return text.TextAfterText(pattern, defa, from);
		}
		public static string TextAfterText(string text, int nth, string pattern, string defa, int from)
		{
			if (string.IsNullOrEmpty(pattern)) return string.Empty;
			if (string.IsNullOrEmpty(text)) return string.Empty;
			return text.TextAfterText(nth, pattern, defa, from);
		}
		public static string TextAfterText(string text, string pattern, string defa, int from, int to)
		{
			if (string.IsNullOrEmpty(pattern)) return string.Empty;
			if (string.IsNullOrEmpty(text)) return string.Empty;
			return text.TextAfterText(pattern, defa, from, to);
		}
		public static string TextAfterText(string text, int nth, string pattern, string defa, int from, int to)
		{
			if (string.IsNullOrEmpty(pattern)) return string.Empty;
			if (string.IsNullOrEmpty(text)) return string.Empty;
			return text.TextAfterText(nth, pattern, defa, from, to);
		}
		public static string TextAfterText(string text, string pattern, string defa, bool caseSensitive)
		{
			if (string.IsNullOrEmpty(pattern)) return string.Empty;
			if (string.IsNullOrEmpty(text)) return string.Empty;
			return text.TextAfterText(pattern, defa, caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);
		}
		public static string TextAfterText(string text, int nth, string pattern, string defa, bool caseSensitive)
		{
			if (string.IsNullOrEmpty(pattern)) return string.Empty;
			if (string.IsNullOrEmpty(text)) return string.Empty;
			return text.TextAfterText(nth, pattern, defa, caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);
		}
		#endregion
		#region Neg
		/// <summary>
		/// Null stays null; otherwise the value is negated.
		/// </summary>
		public static bool? Neg(bool? b)
		{
			var i = b;
			return i == null ? (bool?)null : (bool?)(!i.GetValueOrDefault());
		}
		[NotForEvaluator]
		public static int? Neg(int? i)
		{
			var j = i;
			return j == null ? (int?)null : (int?)(0 - j.GetValueOrDefault());
		}
		public static decimal? Neg(decimal? d)
		{
			var i = d;
			return i == null ? (decimal?)null : (decimal?)(-i.GetValueOrDefault());
		}
		#endregion
		#region Uri
		/// <summary>
		/// Uri.EscapeDataString percent-encodes everything outside the unreserved characters, and
		/// UriUnescape reverses it.
		/// </summary>
		public static string UriEscape(string s)
		{
			return Uri.EscapeDataString(s);
		}
		public static string UriUnescape(string s)
		{
			return Uri.UnescapeDataString(s);
		}
		#endregion
		#region IsSql
		public static bool IsSql(string sql)
		{
			return sql.IsSql();
		}
		#endregion
		#region Hash & RandomString
		/// <summary>
		/// Each character is picked from chars with RandomNumberGenerator.GetInt32, which uses a
		/// cryptographic generator and gives every index the same chance; characters listed twice
		/// are picked twice as often.
		/// </summary>
		public static string RandomString(string chars, int count)
		{
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < count; i++)
			{
				var c = chars[System.Security.Cryptography.RandomNumberGenerator.GetInt32(0, chars.Length)];
				sb.Append(c);
			}
			return sb.ToString();
		}
		/// <summary>
		/// Hashes data with salt; directives in parm choose the algorithm, Base64 or hex output, a
		/// URL-safe form and whether a "NAME:" prefix is written.
		/// </summary>
		public static string Hash(string data, string salt, string parm)
		{
			// Text that already starts with "SHA:" or "MD5:" is returned as it is, so a stored
			// hash is not hashed twice; other prefixes are not recognised here.
			if (data.StartsWithOrdinal("SHA:") || data.StartsWithOrdinal("MD5:")) return data;//already hashed

			bool base64Uri = parm.HasDirective("BASE64_URI");
			var style = (base64Uri || parm.HasDirective("BASE64")) ? TaltatiaEncryption.BytesEncodingStyle.Base64 : TaltatiaEncryption.BytesEncodingStyle.HexNoPrefix;
			bool addPrefix = !parm.HasDirective("NO_HASH_PREFIX");

			string ret;
			// The first directive that matches wins, in the order shown; "SHA" alone means SHA-512
			// with the short "SHA:" prefix, and no directive means MD5.
			if (parm.HasDirective("SHA"))
				ret = (addPrefix ? "SHA:" : "") + TaltatiaEncryption.GetHash(data, salt, TaltatiaEncryption.HashMethod.SHA512, TaltatiaEncryption.BytesEncodingStyle.UTF8, style);
			else if (parm.HasDirective("SHA1"))
				ret = (addPrefix ? "SHA1:" : "") + TaltatiaEncryption.GetHash(data, salt, TaltatiaEncryption.HashMethod.SHA1, TaltatiaEncryption.BytesEncodingStyle.UTF8, style);
			else if (parm.HasDirective("SHA256"))
				ret = (addPrefix ? "SHA256:" : "") + TaltatiaEncryption.GetHash(data, salt, TaltatiaEncryption.HashMethod.SHA256, TaltatiaEncryption.BytesEncodingStyle.UTF8, style);
			else if (parm.HasDirective("SHA384"))
				ret = (addPrefix ? "SHA384:" : "") + TaltatiaEncryption.GetHash(data, salt, TaltatiaEncryption.HashMethod.SHA384, TaltatiaEncryption.BytesEncodingStyle.UTF8, style);
			else if (parm.HasDirective("SHA512"))
				ret = (addPrefix ? "SHA512:" : "") + TaltatiaEncryption.GetHash(data, salt, TaltatiaEncryption.HashMethod.SHA512, TaltatiaEncryption.BytesEncodingStyle.UTF8, style);
			else if (parm.HasDirective("CRC32"))
				ret = (addPrefix ? "CRC32:" : "") + TaltatiaEncryption.GetHash(data, salt, TaltatiaEncryption.HashMethod.CRC32, TaltatiaEncryption.BytesEncodingStyle.UTF8, style);
			else
				ret = (addPrefix ? "MD5:" : "") + TaltatiaEncryption.GetHash(data, salt, TaltatiaEncryption.HashMethod.MD5, TaltatiaEncryption.BytesEncodingStyle.UTF8, style);

			// The URL-safe form replaces + and / with - and _ and drops the = padding; only the
			// encoded part contains these characters.
			if (base64Uri)
			{
				ret = ret.Replace('+', '-').Replace('/', '_').Replace("=", "");
			}

			return ret;
		}

		public static string CreateKeyPair(string parm)
		{
			// Asks for a 2048-bit key pair, written in Base64 or in hex.
			var style = parm.HasDirective("BASE64") ? TaltatiaEncryption.BytesEncodingStyle.Base64 : TaltatiaEncryption.BytesEncodingStyle.Hex;
			return TaltatiaEncryption.CreateKeyPair(2048, style);
		}

		public static string GetPublicKey(string keyPair, string parm)
		{
			// The encoding of the key is told by a "0x" prefix: hex if present, Base64 otherwise.
			var style = (keyPair ?? "").StartsWithOrdinalIgnoreCase("0x") ? TaltatiaEncryption.BytesEncodingStyle.Hex : TaltatiaEncryption.BytesEncodingStyle.Base64;
			return TaltatiaEncryption.GetPublicKey(keyPair, TaltatiaEncryption.BytesEncodingStyle.Default, style);
		}

		public static string Encrypt(string data, string salt, string publicKey, string parm)
		{
			// Text that already starts with "RSA:" is returned unchanged, so encrypting twice does
			// nothing.
			if (data.StartsWithOrdinal("RSA:")) return data;//it is encrypted already

			TaltatiaEncryption.BytesEncodingStyle style = parm.HasDirective("BASE64") ? TaltatiaEncryption.BytesEncodingStyle.Base64 : TaltatiaEncryption.BytesEncodingStyle.Hex;
			return "RSA:" + TaltatiaEncryption.EncryptAsymmetric(data, publicKey, salt, TaltatiaEncryption.AsymmetricMethod.RSA, TaltatiaEncryption.BytesEncodingStyle.UTF8, style, TaltatiaEncryption.BytesEncodingStyle.Default);
		}

		public static string Decrypt(string data, string salt, string keyPair, string parm)
		{
			// The "RSA:" marker is removed first; the remaining text's "0x" prefix then tells hex
			// from Base64.
			data = data.RemoveFromBegin("RSA:") ?? "";
			var style = data.StartsWithOrdinalIgnoreCase("0x") ? TaltatiaEncryption.BytesEncodingStyle.Hex : TaltatiaEncryption.BytesEncodingStyle.Base64;
			return TaltatiaEncryption.DecryptAsymmetric(data, keyPair, salt, TaltatiaEncryption.AsymmetricMethod.RSA, style, TaltatiaEncryption.BytesEncodingStyle.UTF8, TaltatiaEncryption.BytesEncodingStyle.Default);
		}
		#endregion
		#region Dictionary
		/// <summary>
		/// Looks up key in text such as "a=1;b=2" and returns its value, "" when it is not found,
		/// or null when data or a separator is empty. Positions count from one, and posFrom starts
		/// one separator before the text, as if a separator came first.
		/// </summary>
		public static string DictionaryValue(string data, string key, bool caseSensitive, string keyValSepar, string dataSepar)
		{
			if (string.IsNullOrEmpty(data)) return null;
			if (string.IsNullOrEmpty(keyValSepar)) return null;
			if (string.IsNullOrEmpty(dataSepar)) return null;

			int lenData = data.Length, lenKeyValSepar = keyValSepar.Length, lenDataSepar = dataSepar.Length;
			// When both separators are the same, posFrom moves only to posTo, one separator on, so
			// every token in turn is read as a key and the token after it as its value.
			if (StringExtensions.EqualsOrdinal(keyValSepar, dataSepar))//nejkratsi zaznam je jedna vedle druhe, napr. "aa=||bb=cc||dd="
			{
				for (int posTo, posFrom = 1 - lenDataSepar; posFrom <= lenData; posFrom = posTo)
				{
					posTo = data.PBPos(keyValSepar, posFrom + lenDataSepar);
					if (posTo <= 0) posTo = lenData + lenKeyValSepar;
					int posToNext = data.PBPos(dataSepar, posTo + lenKeyValSepar);
					if (posToNext <= 0) posToNext = lenData + lenDataSepar;
					var k = data.PBMid(posFrom + lenDataSepar, posTo - posFrom - lenDataSepar);
					var v = data.PBMid(posTo + lenKeyValSepar, posToNext - posTo - lenKeyValSepar);
					if (string.Equals(k, key, caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase))
						return v;
				}
				return "";
			}
			else
			{
				// "a=1;b=2" with key "b": the first entry runs to the ";" at 4 with "=" at 2,
				// giving "a" and "1"; the next runs to position 8, past the end, with "=" at 6,
				// giving "b" and "2", which is returned.
				for (int posToNext, posFrom = 1 - lenDataSepar; posFrom <= lenData; posFrom = posToNext)
				{
					posToNext = data.PBPos(dataSepar, posFrom + lenDataSepar);
					if (posToNext <= 0) posToNext = lenData + lenDataSepar;
					int posTo = data.PBPos(keyValSepar, posFrom + lenDataSepar, posToNext);
					// The "=" search is limited to the current entry; if it has none, posTo is set
					// just before the entry, so the value span starts at the entry.
					if (posTo <= 0) posTo = posFrom + 1 - lenKeyValSepar;
					var k = data.PBMid(posFrom + lenDataSepar, posTo - posFrom - lenDataSepar);
					var v = data.PBMid(posTo + lenKeyValSepar, posToNext - posTo - lenKeyValSepar);
					if (string.Equals(k, key, caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase))
						return v;
				}
				return "";
			}
		}
		#endregion
		#region ToBase64 & FromBase64
		// ReSharper disable once InconsistentNaming
		public static string ToBase64(string data, string parm)
		{
			// Null or empty input is returned as it is; the ENCODING directive, when present,
			// replaces UTF-8 as the text encoding.
			if (string.IsNullOrEmpty(data)) return data;

			System.Text.Encoding enc = System.Text.Encoding.UTF8;
			string startendings = parm.GetDirective("ENCODING");
			if (!string.IsNullOrEmpty(startendings))
				enc = EncodingExtensions.GetEncoding(startendings);

			var bytes = enc.GetBytes(data);
			return Convert.ToBase64String(bytes);
		}
		// ReSharper disable once InconsistentNaming
		public static string FromBase64(string data, string parm)
		{
			// Mirrors ToBase64 and must be given the same ENCODING; invalid Base64 makes
			// Convert.FromBase64String throw.
			if (string.IsNullOrEmpty(data)) return data;

			System.Text.Encoding enc = System.Text.Encoding.UTF8;
			string startendings = parm.GetDirective("ENCODING");
			if (!string.IsNullOrEmpty(startendings))
				enc = EncodingExtensions.GetEncoding(startendings);

			var bytes = Convert.FromBase64String(data);
			return enc.GetString(bytes);
		}
		#endregion
		#region ImageSize
		/// <summary>
		/// Returns "width,height" in pixels; any failure returns "ERROR: " followed by the whole
		/// exception text instead of throwing.
		/// </summary>
		public static string ImageSize(string fileName, string param)
		{
			try
			{
				var img = ImageUtils.ImageFromStringDataOrFile(fileName);
				return $"{img.Width},{img.Height}";
			}
			catch (Exception ex)
			{
				return "ERROR: " + ex;
			}
		}
		#endregion
		#region ImageResize
		/// <summary>
		/// Resizes an image to newWidth by newHeight, optionally keeping its aspect ratio, and
		/// writes the result to fileNameResult. Every failure is returned as exception text.
		/// </summary>
		public static string ImageResize(string fileName, int newWidth, int newHeight, bool preserveRatio, string fileNameResult, string param)
		{
			try
			{
				var img = ImageUtils.ImageFromStringDataOrFile(fileName);

				// Of the two sizes given, the larger one is reduced to fit. A 400×200 image asked
				// for 100×100 gets height 100×400/200... rather width 100 gives height 50, so the
				// result is 100×50.
				if (preserveRatio)
				{
					int origNewWidth = (int)Math.Round(((double)newHeight / (double)img.Height) * img.Width, 0, MidpointRounding.AwayFromZero);
					int origNewHeight = (int)Math.Round(((double)newWidth / (double)img.Width) * img.Height, 0, MidpointRounding.AwayFromZero);
					if (newWidth > origNewWidth)
					{
						newWidth = origNewWidth;
					}
					else if (newHeight > origNewHeight)
					{
						newHeight = origNewHeight;
					}
				}

				var format = img.PixelFormat;
				// Graphics.FromImage cannot draw on indexed bitmaps, so these formats, and CMYK
				// with them, are drawn as 32-bit ARGB.
				switch (format)
				{
					case PixelFormat.Format1bppIndexed:
					case PixelFormat.Format4bppIndexed:
					case PixelFormat.Format8bppIndexed:
					case (PixelFormat)PixelFormat32bppCmyk:
						format = PixelFormat.Format32bppArgb;
						break;
				}

				var destImage = new Bitmap(newWidth, newHeight, format);
				destImage.SetResolution(img.HorizontalResolution, img.VerticalResolution);

				using (var graph = Graphics.FromImage(destImage))
					graph.DrawImage(img, new Rectangle(0, 0, newWidth, newHeight));

				// With no target name, the RETURN=filename directive is added, so the value
				// returned by ImageToStringDataOrFile comes back to the caller instead of "".
				if (string.IsNullOrEmpty(fileNameResult))
				{
					param += "filename".ToDirective("RETURN");
					fileNameResult = "";
				}

				// The source's raw format is kept only when the source and target extensions
				// match; otherwise null leaves the choice of format to ImageToStringDataOrFile.
				var formatIn = System.IO.Path.GetExtension(fileName).EqualsIgnoreCase(System.IO.Path.GetExtension(fileNameResult)) ? img.RawFormat : null;
				fileNameResult = ImageUtils.ImageToStringDataOrFile(destImage, formatIn, fileNameResult);

				string ret;
				// The RETURN directive is lower-cased, so the match on "filename" ignores case, as
				// the EqualsIgnoreCase checks in the other image functions do.
				switch (param.GetDirective("RETURN").PBLower())
				{
					case "filename":
						ret = fileNameResult;
						break;
					default:
						ret = "";
						break;
				}

				return ret;
			}
			catch (Exception ex)
			{
				return ex.ToString();
			}
		}
		#endregion
		#region ImageCrop
		/// <summary>
		/// Copies the width × height area at (x, y), in pixels, into a new image of that size;
		/// parts outside the source stay empty.
		/// </summary>
		public static string ImageCrop(string fileName, int x, int y, int width, int height, string fileNameResult, string param)
		{
			try
			{
				var img = ImageUtils.ImageFromStringDataOrFile(fileName);

				var format = img.PixelFormat;
				switch (format)
				{
					case PixelFormat.Format1bppIndexed:
					case PixelFormat.Format4bppIndexed:
					case PixelFormat.Format8bppIndexed:
					case (PixelFormat)PixelFormat32bppCmyk:
						format = PixelFormat.Format32bppArgb;
						break;
				}

				var destImage = new Bitmap(width, height, format);
				destImage.SetResolution(img.HorizontalResolution, img.VerticalResolution);

				using (var graph = Graphics.FromImage(destImage))
					graph.DrawImage(img, new Rectangle(0, 0, width, height), new Rectangle(x, y, width, height), GraphicsUnit.Pixel);

				if (string.IsNullOrEmpty(fileNameResult))
				{
					param += "filename".ToDirective("RETURN");
					fileNameResult = "";
				}

				var formatIn = System.IO.Path.GetExtension(fileName).EqualsIgnoreCase(System.IO.Path.GetExtension(fileNameResult)) ? img.RawFormat : null;
				fileNameResult = ImageUtils.ImageToStringDataOrFile(destImage, formatIn, fileNameResult);
				return (StringExtensions.EqualsIgnoreCase(param.GetDirective("RETURN"), "filename")) ? fileNameResult : "";
			}
			catch (Exception ex)
			{
				return ex.ToString();
			}
		}
		#endregion
		#region ImageRotate
		/// <summary>
		/// Rotates an image by angle degrees about the centre of a width × height canvas. The
		/// source is drawn centred unscaled, so a 100×50 image on a 120×120 canvas lands at (10,
		/// 35) before the rotation, and corners outside the canvas are cut off.
		/// </summary>
		public static string ImageRotate(string fileName, int angle, int width, int height, string fileNameResult, string param)
		{
			try
			{
				var img = ImageUtils.ImageFromStringDataOrFile(fileName);

				var format = img.PixelFormat;
				switch (format)
				{
					case PixelFormat.Format1bppIndexed:
					case PixelFormat.Format4bppIndexed:
					case PixelFormat.Format8bppIndexed:
					case (PixelFormat)PixelFormat32bppCmyk:
						format = PixelFormat.Format32bppArgb;
						break;
				}

				var destImage = new Bitmap(width, height, format);
				destImage.SetResolution(img.HorizontalResolution, img.VerticalResolution);

				using (var graph = Graphics.FromImage(destImage))
				{
					// Moving the origin to the centre, rotating and moving back turns the drawing
					// about the canvas centre rather than about its top-left corner.
					graph.TranslateTransform(width / 2, height / 2);
					graph.RotateTransform(angle);
					graph.TranslateTransform(-width / 2, -height / 2);
					graph.DrawImage(img, new Rectangle((width - img.Width) / 2, (height - img.Height) / 2, img.Width, img.Height), new Rectangle(0, 0, img.Width, img.Height), GraphicsUnit.Pixel);
				}

				if (string.IsNullOrEmpty(fileNameResult))
				{
					param += "filename".ToDirective("RETURN");
					fileNameResult = "";
				}

				var formatIn = System.IO.Path.GetExtension(fileName).EqualsIgnoreCase(System.IO.Path.GetExtension(fileNameResult)) ? img.RawFormat : null;
				fileNameResult = ImageUtils.ImageToStringDataOrFile(destImage, formatIn, fileNameResult);
				return (StringExtensions.EqualsIgnoreCase(param.GetDirective("RETURN"), "filename")) ? fileNameResult : "";
			}
			catch (Exception ex)
			{
				return ex.ToString();
			}
		}
		#endregion
		#region ImageOverlay
		/// <summary>
		/// Draws one image over another at (xo, yo), with optional scaling, a transparent key
		/// colour and opacity, all set through directives in param. The output has the background's
		/// size.
		/// </summary>
		public static string ImageOverlay(string fileNameBackground, string fileNameOverlay, int xo, int yo, string fileNameResult, string param)
		{
			try
			{
				var imgBackground = ImageUtils.ImageFromStringDataOrFile(fileNameBackground);
				var imgOverlay = ImageUtils.ImageFromStringDataOrFile(fileNameOverlay);

				var format = imgBackground.PixelFormat;
				switch (format)
				{
					case PixelFormat.Format1bppIndexed:
					case PixelFormat.Format4bppIndexed:
					case PixelFormat.Format8bppIndexed:
					case (PixelFormat)PixelFormat32bppCmyk:
						format = PixelFormat.Format32bppArgb;
						break;
				}

				var destImage = new Bitmap(imgBackground.Width, imgBackground.Height, format);
				destImage.SetResolution(imgBackground.HorizontalResolution, imgBackground.VerticalResolution);

				int width = imgOverlay.Width;
				int height = imgOverlay.Height;
				// OVERLAY_PERCENT_OF_BACKGROUND fits the overlay into a box of that percentage of
				// the background while keeping its ratio, and then xo and yo are read as
				// percentages too. On a 1000×500 background at 20, a 300×300 overlay fits a
				// 200×100 box as 100×100, and xo 50 becomes 500 px.
				int zoom = StringExtensions.PBToInt(param.GetDirective("OVERLAY_PERCENT_OF_BACKGROUND"));
				if (zoom > 0)
				{
					int origWidth = imgBackground.Width * zoom / 100;
					int origHeight = imgBackground.Height * zoom / 100;
					int origNewWidth = (int)Math.Round(((double)origHeight / (double)height) * width, 0, MidpointRounding.AwayFromZero);
					int origNewHeight = (int)Math.Round(((double)origWidth / (double)width) * height, 0, MidpointRounding.AwayFromZero);
					width = origWidth;
					height = origHeight;
					if (width > origNewWidth)
					{
						width = origNewWidth;
					}
					else if (height > origNewHeight)
					{
						height = origNewHeight;
					}
					xo = imgBackground.Width * xo / 100;
					yo = imgBackground.Height * yo / 100;
				}
				else
				{
					// Without the background percentage, ZOOM_OVERLAY_PERCENT scales the overlay's
					// own size, and xo and yo stay in pixels.
					int zoomOverlay = StringExtensions.PBToInt(param.GetDirective("ZOOM_OVERLAY_PERCENT"));
					if (zoomOverlay > 0)
					{
						width = width * zoomOverlay / 100;
						height = height * zoomOverlay / 100;
					}
				}
				// A negative offset counts from the right or bottom edge: xo -10 puts the
				// overlay's right edge 10 px inside the background's right edge.
				if (xo < 0) xo += imgBackground.Width - width;
				if (yo < 0) yo += imgBackground.Height - height;

				if (imgOverlay is Bitmap)
				{
					var bitmapImage = (Bitmap)imgOverlay;
					string startendings = param.GetDirective("TRANSPARENT");
					if (!string.IsNullOrEmpty(startendings))
					{
						// TRANSPARENT is "a,r,g,b", with 255 for any missing part, in
						// Color.FromArgb order; that colour is cleared in the overlay before
						// drawing.
						int a = StringExtensions.PBToInt(startendings.Item(1, "255", ","));
						int r = StringExtensions.PBToInt(startendings.Item(2, "255", ","));
						int g = StringExtensions.PBToInt(startendings.Item(3, "255", ","));
						int b = StringExtensions.PBToInt(startendings.Item(4, "255", ","));
						bitmapImage.MakeTransparent(Color.FromArgb(a, r, g, b));
					}
				}

				using (var graph = Graphics.FromImage(destImage))
				{
					graph.DrawImage(imgBackground, new Rectangle(0, 0, imgBackground.Width, imgBackground.Height));
					using (var newImageAttributes = new ImageAttributes())
					{
						// OPACITY is a percentage; Matrix33 scales the alpha channel, so 50 draws
						// the overlay at half strength, and 0 or no value draws it without a
						// colour matrix.
						int opacity = StringExtensions.PBToInt(param.GetDirective("OPACITY"));
						if (opacity > 0)
						{
							ColorMatrix colorMatrix = new ColorMatrix();
							colorMatrix.Matrix33 = opacity / 100f;
							newImageAttributes.SetColorMatrix(colorMatrix, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);
						}
						graph.DrawImage(imgOverlay, new Rectangle(xo, yo, width, height), 0, 0, imgOverlay.Width, imgOverlay.Height, GraphicsUnit.Pixel, newImageAttributes);
					}
				}

				if (string.IsNullOrEmpty(fileNameResult))
				{
					param += "filename".ToDirective("RETURN");
					fileNameResult = "";
				}

				var formatIn = System.IO.Path.GetExtension(fileNameBackground).EqualsIgnoreCase(System.IO.Path.GetExtension(fileNameResult)) ? imgBackground.RawFormat : null;
				fileNameResult = ImageUtils.ImageToStringDataOrFile(destImage, formatIn, fileNameResult);
				return (StringExtensions.EqualsIgnoreCase(param.GetDirective("RETURN"), "filename")) ? fileNameResult : "";
			}
			catch (Exception ex)
			{
				return ex.ToString();
			}
		}
		#endregion
		#region ImageChangeBrightness & ImageChangeOpacity & ImageDraw
		/// <summary>
		/// Draws the image and then fills its whole area with the colour a, r, g, b; a
		/// semi-transparent colour tints or brightens the picture, and alpha 255 covers it
		/// completely.
		/// </summary>
		public static string ImageChangeBrightness(string fileName, int a, int r, int g, int b, string fileNameResult, string param)
		{
			try
			{
				var img = ImageUtils.ImageFromStringDataOrFile(fileName);

				var format = img.PixelFormat;
				switch (format)
				{
					case PixelFormat.Format1bppIndexed:
					case PixelFormat.Format4bppIndexed:
					case PixelFormat.Format8bppIndexed:
					case (PixelFormat)PixelFormat32bppCmyk:
						format = PixelFormat.Format32bppArgb;
						break;
				}

				var destImage = new Bitmap(img.Width, img.Height, format);
				destImage.SetResolution(img.HorizontalResolution, img.VerticalResolution);

				using (var graph = Graphics.FromImage(destImage))
				using (Brush brush = new SolidBrush(Color.FromArgb(a, r, g, b)))
				{
					graph.DrawImage(img, new Rectangle(0, 0, img.Width, img.Height));
					graph.FillRectangle(brush, new Rectangle(0, 0, img.Width, img.Height));
				}

				if (string.IsNullOrEmpty(fileNameResult))
				{
					param += "filename".ToDirective("RETURN");
					fileNameResult = "";
				}

				var formatIn = System.IO.Path.GetExtension(fileName).EqualsIgnoreCase(System.IO.Path.GetExtension(fileNameResult)) ? img.RawFormat : null;
				fileNameResult = ImageUtils.ImageToStringDataOrFile(destImage, formatIn, fileNameResult);
				return (StringExtensions.EqualsIgnoreCase(param.GetDirective("RETURN"), "filename")) ? fileNameResult : "";
			}
			catch (Exception ex)
			{
				return ex.ToString();
			}
		}

		/// <summary>
		/// Makes every pixel of the colour a, r, g, b transparent in a copy of the image; the new
		/// Bitmap uses the default 32-bit ARGB format, so transparency can be kept.
		/// </summary>
		public static string ImageChangeOpacity(string fileName, int a, int r, int g, int b, string fileNameResult, string param)
		{
			try
			{
				var img = ImageUtils.ImageFromStringDataOrFile(fileName);
				var destImage = new Bitmap(img.Width, img.Height);

				using (var graph = Graphics.FromImage(destImage))
				{
					graph.DrawImage(img, new Rectangle(0, 0, img.Width, img.Height));
					destImage.MakeTransparent(Color.FromArgb(a, r, g, b));
				}

				if (string.IsNullOrEmpty(fileNameResult))
				{
					param += "filename".ToDirective("RETURN");
					fileNameResult = "";
				}

				var formatIn = System.IO.Path.GetExtension(fileName).EqualsIgnoreCase(System.IO.Path.GetExtension(fileNameResult)) ? img.RawFormat : null;
				fileNameResult = ImageUtils.ImageToStringDataOrFile(destImage, formatIn, fileNameResult);
				return (StringExtensions.EqualsIgnoreCase(param.GetDirective("RETURN"), "filename")) ? fileNameResult : "";
			}
			catch (Exception ex)
			{
				return ex.ToString();
			}
		}

		/// <summary>
		/// Draws shapes on a new width × height bitmap. data holds commands separated by "|", each
		/// made of fields such as "line^x1^y1^x2^y2^opacity^r^g^b"; the first field names the
		/// shape, and unknown names are skipped.
		/// </summary>
		public static string ImageDraw(int width, int height, string data, string fileNameResult, string param)
		{
			try
			{
				Image img = new Bitmap(width, height);
				using (var graph = Graphics.FromImage(img))
				{
					var split = data.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
					for (int i = 0; i < split.Length; i++)
					{
						string s = split[i];
						if (!s.Contains('^')) s = s.Replace(',', '^'); //kvuli zpetne kompatibilite
						// Fields are read by position with Item, counted from one; numbers are
						// trimmed and read with PBToInt.
						switch (StringExtensions.PBLower(StringExtensions.PBTrim(s.Item(1))))
						{
							case "line":
								int x1 = StringExtensions.PBToInt(StringExtensions.PBTrim(s.Item(2)));
								int y1 = StringExtensions.PBToInt(StringExtensions.PBTrim(s.Item(3)));
								int x2 = StringExtensions.PBToInt(StringExtensions.PBTrim(s.Item(4)));
								int y2 = StringExtensions.PBToInt(StringExtensions.PBTrim(s.Item(5)));
								int opacity0 = StringExtensions.PBToInt(StringExtensions.PBTrim(s.Item(6)));
								int r0 = StringExtensions.PBToInt(StringExtensions.PBTrim(s.Item(7)));
								int g0 = StringExtensions.PBToInt(StringExtensions.PBTrim(s.Item(8)));
								int b0 = StringExtensions.PBToInt(StringExtensions.PBTrim(s.Item(9)));
								// The opacity field is inverted: alpha is 255 minus it, so 0 draws
								// opaque and 255 draws nothing.
								graph.DrawLine(new Pen(new SolidBrush(Color.FromArgb(255 - opacity0, r0, g0, b0))), x1, y1, x2, y2);
								break;
							case "rectangle":
								int x = StringExtensions.PBToInt(StringExtensions.PBTrim(s.Item(2)));
								int y = StringExtensions.PBToInt(StringExtensions.PBTrim(s.Item(3)));
								int widthRt = StringExtensions.PBToInt(StringExtensions.PBTrim(s.Item(4)));
								int heightRt = StringExtensions.PBToInt(StringExtensions.PBTrim(s.Item(5)));
								int opacityRt = StringExtensions.PBToInt(StringExtensions.PBTrim(s.Item(6)));
								int rRt = StringExtensions.PBToInt(StringExtensions.PBTrim(s.Item(7)));
								int gRt = StringExtensions.PBToInt(StringExtensions.PBTrim(s.Item(8)));
								int bRt = StringExtensions.PBToInt(StringExtensions.PBTrim(s.Item(9)));
								// Field 10 set to 1 fills the rectangle; any other value draws
								// only its outline.
								bool fill = StringExtensions.PBToInt(StringExtensions.PBTrim(s.Item(10))) == 1;
								if (fill)
								{
									graph.FillRectangle(new SolidBrush(Color.FromArgb(255 - opacityRt, rRt, gRt, bRt)), x, y, widthRt, heightRt);
								}
								else//draw only
								{
									graph.DrawRectangle(new Pen(new SolidBrush(Color.FromArgb(255 - opacityRt, rRt, gRt, bRt))), x, y, widthRt, heightRt);
								}
								break;
							case "arc":
								int x3 = StringExtensions.PBToInt(StringExtensions.PBTrim(s.Item(2)));
								int y3 = StringExtensions.PBToInt(StringExtensions.PBTrim(s.Item(3)));
								int width3 = StringExtensions.PBToInt(StringExtensions.PBTrim(s.Item(4)));
								int height3 = StringExtensions.PBToInt(StringExtensions.PBTrim(s.Item(5)));
								int startAngle3 = StringExtensions.PBToInt(StringExtensions.PBTrim(s.Item(6)));
								int sweepAngle3 = StringExtensions.PBToInt(StringExtensions.PBTrim(s.Item(7)));
								int opacity3 = StringExtensions.PBToInt(StringExtensions.PBTrim(s.Item(8)));
								int r3 = StringExtensions.PBToInt(StringExtensions.PBTrim(s.Item(9)));
								int g3 = StringExtensions.PBToInt(StringExtensions.PBTrim(s.Item(10)));
								int b3 = StringExtensions.PBToInt(StringExtensions.PBTrim(s.Item(11)));
								// Field 12 set to 1 fills the shape as a pie slice with FillPie;
								// otherwise only the arc is drawn.
								bool fill3 = StringExtensions.PBToInt(StringExtensions.PBTrim(s.Item(12))) == 1;
								if (fill3)
								{
									graph.FillPie(new SolidBrush(Color.FromArgb(255 - opacity3, r3, g3, b3)), x3, y3, width3, height3, startAngle3, sweepAngle3);
								}
								else//draw only
								{
									graph.DrawArc(new Pen(new SolidBrush(Color.FromArgb(255 - opacity3, r3, g3, b3))), x3, y3, width3, height3, startAngle3, sweepAngle3);
								}
								break;
							case "bezier":
								int x1B = StringExtensions.PBToInt(StringExtensions.PBTrim(s.Item(2)));
								int y1B = StringExtensions.PBToInt(StringExtensions.PBTrim(s.Item(3)));
								int x2B = StringExtensions.PBToInt(StringExtensions.PBTrim(s.Item(4)));
								int y2B = StringExtensions.PBToInt(StringExtensions.PBTrim(s.Item(5)));
								int x3B = StringExtensions.PBToInt(StringExtensions.PBTrim(s.Item(6)));
								int y3B = StringExtensions.PBToInt(StringExtensions.PBTrim(s.Item(7)));
								int x4B = StringExtensions.PBToInt(StringExtensions.PBTrim(s.Item(8)));
								int y4B = StringExtensions.PBToInt(StringExtensions.PBTrim(s.Item(9)));
								int opacityB = StringExtensions.PBToInt(StringExtensions.PBTrim(s.Item(10)));
								int rB = StringExtensions.PBToInt(StringExtensions.PBTrim(s.Item(11)));
								int gB = StringExtensions.PBToInt(StringExtensions.PBTrim(s.Item(12)));
								int bB = StringExtensions.PBToInt(StringExtensions.PBTrim(s.Item(13)));
								graph.DrawBezier(new Pen(new SolidBrush(Color.FromArgb(255 - opacityB, rB, gB, bB))), x1B, y1B, x2B, y2B,
									x3B, y3B, x4B, y4B);
								break;
							case "string":
								// For "string", text and font name are read untrimmed; field 4 is
								// the font size, followed by position, opacity and colour.
								string text = s.Item(2);
								string fontName = s.Item(3);
								int fontSize = StringExtensions.PBToInt(StringExtensions.PBTrim(s.Item(4)));
								int x5 = StringExtensions.PBToInt(StringExtensions.PBTrim(s.Item(5)));
								int y5 = StringExtensions.PBToInt(StringExtensions.PBTrim(s.Item(6)));
								int opacityS = StringExtensions.PBToInt(StringExtensions.PBTrim(s.Item(7)));
								int rS = StringExtensions.PBToInt(StringExtensions.PBTrim(s.Item(8)));
								int gS = StringExtensions.PBToInt(StringExtensions.PBTrim(s.Item(9)));
								int bS = StringExtensions.PBToInt(StringExtensions.PBTrim(s.Item(10)));
								graph.DrawString(
									text,
									new Font(fontName, fontSize),
									new SolidBrush(Color.FromArgb(255 - opacityS, rS, gS, bS)),
									x5,
									y5);
								break;
							case "image":
								// For "image", field 6 is loaded with ImageFromStringDataOrFile
								// and stretched into the given rectangle.
								int xImg = StringExtensions.PBToInt(StringExtensions.PBTrim(s.Item(2)));
								int yImg = StringExtensions.PBToInt(StringExtensions.PBTrim(s.Item(3)));
								int widthImg = StringExtensions.PBToInt(StringExtensions.PBTrim(s.Item(4)));
								int heightImg = StringExtensions.PBToInt(StringExtensions.PBTrim(s.Item(5)));
								string fileNameImg = s.Item(6);
								var imgImg = ImageUtils.ImageFromStringDataOrFile(fileNameImg);
								graph.DrawImage(imgImg, new Rectangle(xImg, yImg, widthImg, heightImg));
								break;
						}
					}
				}

				if (string.IsNullOrEmpty(fileNameResult))
				{
					param += "filename".ToDirective("RETURN");
				}

				fileNameResult = ImageUtils.ImageToStringDataOrFile(img, null, fileNameResult);
				return (StringExtensions.EqualsIgnoreCase(param.GetDirective("RETURN"), "filename")) ? fileNameResult : "";
			}
			catch (Exception ex)
			{
				return ex.ToString();
			}
		}
		#endregion
		#region RgbFromHex
		/// <summary>
		/// Returns -1 when the hex text cannot be read as red, green and blue; otherwise the three
		/// parts are packed by the Rgb extension.
		/// </summary>
		public static int RgbFromHex(string rgbExpresion)
		{
			int r, g, b;
			if (StringExtensions.TryParseRgbHexaExpression(rgbExpresion, out r, out g, out b))
			{
				int rgbValue = r.Rgb(g, b);
				return rgbValue;
			}
			else
			{
				return -1;
			}
		}
		#endregion
		#region ImageColorScale
		/// <summary>
		/// Fills a width × height image with a horizontal gradient between two or three packed
		/// colours, red in the lowest byte. A negative colour means not used, and with fewer than
		/// two colours the bitmap is left as created.
		/// </summary>
		public static string ImageColorScale(int width, int height, int c1, int c2, int c3, string fileNameResult, string param)
		{
			try
			{
				// Unused colours are shifted out: c1 -1, c2 red and c3 blue become c1 red, c2 blue
				// and c3 -1, a two-colour gradient.
				if (c1 < 0)
				{
					c1 = c2;
					c2 = c3;
					c3 = -1;
				}
				if (c2 < 0)
				{
					c2 = c3;
					c3 = -1;
				}

				var img = new Bitmap(width, height);
				if (c2 >= 0)
				{
					if (c3 >= 0)
					{
						// With three colours, the left half runs from c1 to c2 and the right half
						// from c2 to c3; the width is split by integer division.
						int half = width / 2;
						for (int x = 0; x < half; x++)
						{
							int color = ColorScale(x, 0, half, c1, c2);
							// Red is in the low byte, green in the next and blue in the third, the
							// same packing ColorScale returns.
							Color pixel = Color.FromArgb(255, color & 0xFF, (color & 0xFF00) >> 8, (color & 0xFF0000) >> 16);
							for (int y = 0; y < height; y++)
								img.SetPixel(x, y, pixel);
						}
						for (int x = half; x < width; x++)
						{
							int color = ColorScale(x, half, width, c2, c3);
							Color pixel = Color.FromArgb(255, color & 0xFF, (color & 0xFF00) >> 8, (color & 0xFF0000) >> 16);
							for (int y = 0; y < height; y++)
								img.SetPixel(x, y, pixel);
						}
					}
					else
					{
						for (int x = 0; x < width; x++)
						{
							int color = ColorScale(x, 0, width, c1, c2);
							Color pixel = Color.FromArgb(255, color & 0xFF, (color & 0xFF00) >> 8, (color & 0xFF0000) >> 16);
							for (int y = 0; y < height; y++)
								img.SetPixel(x, y, pixel);
						}
					}
				}

				if (string.IsNullOrEmpty(fileNameResult))
				{
					param += "filename".ToDirective("RETURN");
				}

				fileNameResult = ImageUtils.ImageToStringDataOrFile(img, null, fileNameResult);
				return (StringExtensions.EqualsIgnoreCase(param.GetDirective("RETURN"), "filename")) ? fileNameResult : "";
			}
			catch (Exception ex)
			{
				return ex.ToString();
			}
		}

		public static string EncodeUriData(string str)
		{
			return StringExtensions.EncodeURIData(str);
		}

		/// <summary>
		/// Interpolates between two packed colours, red in the lowest byte, for val within
		/// minVal..maxVal; val is clamped to that range, and equal bounds return startColor.
		/// </summary>
		public static int ColorScale(decimal val, decimal minVal, decimal maxVal, int startColor, int endColor)
		{
			if (maxVal == minVal) return startColor;
			val = (val - minVal) / (maxVal - minVal);
			if (val < 0) val = 0;
			if (val > 1) val = 1;
			int startR = startColor & 0xff, startG = (startColor >> 8) & 0xff, startB = (startColor >> 16) & 0xff;
			int endR = endColor & 0xff, endG = (endColor >> 8) & 0xff, endB = (endColor >> 16) & 0xff;

			int r = (int)((decimal)startR + val * (endR - startR));
			int g = (int)((decimal)startG + val * (endG - startG));
			int b = (int)((decimal)startB + val * (endB - startB));

			// The colour vector is rescaled so that its length follows a straight line between the
			// two end lengths, which keeps the middle from going dark. From red to green at the
			// midpoint, plain interpolation gives 127, 127, 0 with length 179, and scaling by
			// 255/179 gives 180, 180, 0.
			int startA = (int)Math.Sqrt(startR * startR + startG * startG + startB * startB);
			int endA = (int)Math.Sqrt(endR * endR + endG * endG + endB * endB);
			int a = (int)((decimal)startA + val * (endA - startA));
			int l = (int)Math.Sqrt(r * r + g * g + b * b);
			if (l > 0)
			{
				decimal al = (decimal)a / (decimal)l;
				r = (int)((decimal)r * al);
				g = (int)((decimal)g * al);
				b = (int)((decimal)b * al);
			}

			// Rescaling can push a channel past 255, so each channel is clamped before packing.
			if (r < 0) r = 0;
			if (g < 0) g = 0;
			if (b < 0) b = 0;
			if (r > 255) r = 255;
			if (g > 255) g = 255;
			if (b > 255) b = 255;

			return r + (g << 8) + (b << 16);
		}

		/// <summary>
		/// Three-point scale: at or below minVal gives startColor, above maxVal gives endColor,
		/// above midVal interpolates mid to end, and anything else interpolates start to mid.
		/// </summary>
		public static int ColorScale(decimal val, decimal minVal, decimal midVal, decimal maxVal, int startColor, int midColor, int endColor)
		{
			if (val <= minVal) return startColor;
			else if (val > maxVal) return endColor;
			else if (val > midVal) return ColorScale(val, midVal, maxVal, midColor, endColor);
			return ColorScale(val, minVal, midVal, startColor, midColor);
		}

		public static decimal Clamp(decimal val, decimal minVal, decimal maxVal)
		{
			if (val < minVal) val = minVal;
			if (val > maxVal) val = maxVal;
			return val;
		}

		/// <summary>
		/// Maps val onto 0..1 and clamps it: 15 between 10 and 20 gives 0.5; equal bounds give 0.
		/// </summary>
		public static decimal NormalizeValue(decimal val, decimal minVal, decimal maxVal)
		{
			if (maxVal == minVal) return 0;
			val = (val - minVal) / (maxVal - minVal);
			if (val < 0) val = 0;
			if (val > 1) val = 1;
			return val;
		}
		#endregion
		#region GetFileName & GetExtension & GetFileNameWithoutExtension & GetDirectoryName
		public static string GetFileName(string fileName)
		{
			// A null name gives null; a null from Path is turned into "", so callers can tell
			// missing input from an empty result.
			return (fileName == null) ? null : Path.GetFileName(fileName) ?? "";
		}
		public static string GetExtension(string fileName)
		{
			// The leading dot is removed: "a.txt" gives "txt".
			return fileName == null ? null : (Path.GetExtension(fileName) ?? "").RemoveFromBegin(".", StringComparison.Ordinal);
		}
		public static string GetFileNameWithoutExtension(string fileName)
		{
			return fileName == null ? null : Path.GetFileNameWithoutExtension(fileName) ?? "";
		}
		public static string GetDirectoryName(string fileName)
		{
			return fileName == null ? null : Path.GetDirectoryName(fileName) ?? "";
		}

		public static string CombinePath(string part1, string part2)
		{
			// Null parts are treated as empty; as Path.Combine does, a rooted later part replaces
			// what comes before it.
			return Path.Combine(part1 ?? "", part2 ?? "") ?? "";
		}
		public static string CombinePath(string part1, string part2, string part3)
		{
			return Path.Combine(part1 ?? "", part2 ?? "", part3 ?? "") ?? "";
		}
		public static string CombinePath(string part1, string part2, string part3, string part4)
		{
			return Path.Combine(part1 ?? "", part2 ?? "", part3 ?? "", part4 ?? "") ?? "";
		}
		#endregion
		#region Left_shift & Right_shift & Get_Bit & Set_Bit
		public static int? Left_Shift(int? num, int? bitOffset)
		{
			// C# uses only the low five bits of an int shift count, so an offset of 33 shifts by
			// 1.
			return num == null || bitOffset == null ? (int?)null : num.Value << bitOffset.Value;
		}
		public static int? Right_Shift(int? num, int? bitOffset)
		{
			return num == null || bitOffset == null ? (int?)null : num.Value >> bitOffset.Value;
		}
		public static bool? Get_Bit(int? num, int? bitOffset)
		{
			// Bit 0 is the lowest bit.
			return num == null || bitOffset == null ? (bool?)null : ((num.Value >> bitOffset.Value) & 1) == 1;
		}
		public static int? Set_Bit(int? num, int? bitOffset, bool? bitValue)
		{
			if (num == null || bitOffset == null || bitValue == null) return null;

			// temp is the mask for the bit, and tempInv clears it; temp is then zeroed when the
			// bit is to be cleared. 5 with offset 1 set gives 7, and 5 with offset 0 cleared gives
			// 4.
			var temp = 1 << bitOffset.Value;
			var tempInv = ~temp;
			if (!bitValue.Value) temp = 0;

			return num.Value & tempInv | temp;
		}
		#endregion
		#region Degrees & Radians
		public static decimal? Degrees(decimal? radians)
		{
			// Lifted operators pass null through; pi is used to 14 decimal places, so results are
			// approximate.
			return radians * 180 / 3.14159265358979M;
		}
		public static decimal? Radians(decimal? degrees)
		{
			return degrees * 3.14159265358979M / 180;
		}
		#endregion
		#region Choose
		public static string Choose(int? index, string val1, string val2)
		{
			// The index counts from one; null or any index outside the given values gives null.
			if (index == null) return null;
			switch (index.Value)
			{
				case 1: return val1;
				case 2: return val2;
				default: return null;
			}
		}
		public static string Choose(int? index, string val1, string val2, string val3)
		{
			if (index == null) return null;
			switch (index.Value)
			{
				case 1: return val1;
				case 2: return val2;
				case 3: return val3;
				default: return null;
			}
		}
		public static string Choose(int? index, string val1, string val2, string val3, string val4)
		{
			if (index == null) return null;
			switch (index.Value)
			{
				case 1: return val1;
				case 2: return val2;
				case 3: return val3;
				case 4: return val4;
				default: return null;
			}
		}
		public static string Choose(int? index, string val1, string val2, string val3, string val4, string val5)
		{
			if (index == null) return null;
			switch (index.Value)
			{
				case 1: return val1;
				case 2: return val2;
				case 3: return val3;
				case 4: return val4;
				case 5: return val5;
				default: return null;
			}
		}
		public static string Choose(int? index, string val1, string val2, string val3, string val4, string val5, string val6)
		{
			if (index == null) return null;
			switch (index.Value)
			{
				case 1: return val1;
				case 2: return val2;
				case 3: return val3;
				case 4: return val4;
				case 5: return val5;
				case 6: return val6;
				default: return null;
			}
		}
		public static string Choose(int? index, string val1, string val2, string val3, string val4, string val5, string val6, string val7)
		{
			if (index == null) return null;
			switch (index.Value)
			{
				case 1: return val1;
				case 2: return val2;
				case 3: return val3;
				case 4: return val4;
				case 5: return val5;
				case 6: return val6;
				case 7: return val7;
				default: return null;
			}
		}
		#endregion
		#region ConcatWithoutSpaces
		public static string Concat(string s1, string s2)
		{
			// C# concatenation treats null strings as empty, so Concat never returns null.
			return s1 + s2;
		}
		public static string Concat(string s1, string s2, string s3)
		{
			return s1 + s2 + s3;
		}
		public static string Concat(string s1, string s2, string s3, string s4)
		{
			return s1 + s2 + s3 + s4;
		}

		public static string Concat_WS(string separator, string s1, string s2)
		{
			// The separator is written between every pair, even around null or empty values:
			// Concat_WS(",", "a", null) gives "a,".
			return s1 + separator + s2;
		}
		public static string Concat_WS(string separator, string s1, string s2, string s3)
		{
			return s1 + separator + s2 + separator + s3;
		}
		public static string Concat_WS(string separator, string s1, string s2, string s3, string s4)
		{
			return s1 + separator + s2 + separator + s3 + separator + s4;
		}

		[TaltatiaMethodDescriptionAttribute("Aggregated function. Concatenates non-null string values (without a separator).", "Returns concatenated agreg + akt. If agreg is null, Sum returns akt. If akt is null, Sum returns agreg.", new string[] { "Current row value.", "Aggregated value so far.", "Not used in function.", "Not used in function." })]
		public static string Sum(string akt, string agreg, decimal? rowcount, decimal? step)
		{
			return agreg == null ? akt : akt == null ? agreg : agreg + akt;
		}
		[TaltatiaMethodDescriptionAttribute("Aggregated function. Concatenates non-null string values using a separator (like string_agg in MS SQL): string_agg(expression, separator).", "Returns concatenated values separated by the separator. Returns null when no non-null value was aggregated.", new string[] { "Current row value. Null values are skipped.", "Aggregated value so far. Carries the separator behind a work marker; the marker tail is removed at the last step.", "Total count of aggregated rows.", "One-based number of the current step. Equality with rowcount marks the last step." })]
		public static string String_Agg(string akt, string agreg, decimal? rowcount, decimal? step)
		{
			string a;
			// First call with no aggregate yet: the current value, possibly null, becomes the
			// aggregate.
			if (agreg == null)
			{
				a = akt;
			}
			else if (agreg.Length > 0 && agreg[0] == TaltatiaFunctionEvaluator.StringAggSeedMarker)
			{
				// An aggregate that starts with the seed marker holds only the separator, after
				// the marker; the first non-null value becomes value + StringAggMarker +
				// separator, so the separator travels with the aggregate.
				string separator = agreg.Substring(1);
				a = akt == null ? agreg : akt + TaltatiaFunctionEvaluator.StringAggMarker + separator;
			}
			else
			{
				// Without a marker there is no separator, and values are simply appended.
				int b = agreg.LastIndexOf(TaltatiaFunctionEvaluator.StringAggMarker);
				if (b < 0)
				{
					a = akt == null ? agreg : agreg + akt;
				}
				else
				{
					string c = agreg.Substring(0, b);
					string f = agreg.Substring(b + 1);
					a = akt == null ? agreg : c + f + akt + TaltatiaFunctionEvaluator.StringAggMarker + f;
				}
			}
			if (step != null && step == rowcount && a != null)
			{
				if (a.Length > 0 && a[0] == TaltatiaFunctionEvaluator.StringAggSeedMarker) return null;
				int b = a.LastIndexOf(TaltatiaFunctionEvaluator.StringAggMarker);
				if (b >= 0) return a.Substring(0, b);
			}
			return a;
		}
		/// <summary>
		/// Joins the trimmed values that are not null or whitespace with single spaces: " a ",
		/// null, "b" gives "a b".
		/// </summary>
		public static string ConcatSpaced(string s1, string s2)
		{
			StringBuilder stb = new StringBuilder();
			if (!string.IsNullOrWhiteSpace(s1))
				stb.Append(s1.PBTrim());
			if (!string.IsNullOrWhiteSpace(s2))
			{
				if (stb.Length > 0)
					stb.Append(' ');
				stb.Append(s2.PBTrim());
			}
			return stb.ToString();
		}
		public static string ConcatSpaced(string s1, string s2, string s3)
		{
			StringBuilder stb = new StringBuilder();
			if (!string.IsNullOrWhiteSpace(s1))
				stb.Append(s1.PBTrim());
			if (!string.IsNullOrWhiteSpace(s2))
			{
				if (stb.Length > 0)
					stb.Append(' ');
				stb.Append(s2.PBTrim());
			}
			if (!string.IsNullOrWhiteSpace(s3))
			{
				if (stb.Length > 0)
					stb.Append(' ');
				stb.Append(s3.PBTrim());
			}
			return stb.ToString();
		}
		public static string ConcatSpaced(string s1, string s2, string s3, string s4)
		{
			StringBuilder stb = new StringBuilder();
			if (!string.IsNullOrWhiteSpace(s1))
				stb.Append(s1.PBTrim());
			if (!string.IsNullOrWhiteSpace(s2))
			{
				if (stb.Length > 0)
					stb.Append(' ');
				stb.Append(s2.PBTrim());
			}
			if (!string.IsNullOrWhiteSpace(s3))
			{
				if (stb.Length > 0)
					stb.Append(' ');
				stb.Append(s3.PBTrim());
			}
			if (!string.IsNullOrWhiteSpace(s4))
			{
				if (stb.Length > 0)
					stb.Append(' ');
				stb.Append(s4.PBTrim());
			}
			return stb.ToString();
		}
		public static string ConcatSpaced(string s1, string s2, string s3, string s4, string s5)
		{
			StringBuilder stb = new StringBuilder();
			if (!string.IsNullOrWhiteSpace(s1))
				stb.Append(s1.PBTrim());
			if (!string.IsNullOrWhiteSpace(s2))
			{
				if (stb.Length > 0)
					stb.Append(' ');
				stb.Append(s2.PBTrim());
			}
			if (!string.IsNullOrWhiteSpace(s3))
			{
				if (stb.Length > 0)
					stb.Append(' ');
				stb.Append(s3.PBTrim());
			}
			if (!string.IsNullOrWhiteSpace(s4))
			{
				if (stb.Length > 0)
					stb.Append(' ');
				stb.Append(s4.PBTrim());
			}
			if (!string.IsNullOrWhiteSpace(s5))
			{
				if (stb.Length > 0)
					stb.Append(' ');
				stb.Append(s5.PBTrim());
			}
			return stb.ToString();
		}

		public static string WrapNotEmpty(string str, string leftStr, string rightStr)
		{
			// The wrappers are added only around a non-empty string; null or empty gives
			// string.Empty.
			return string.IsNullOrEmpty(str) ? string.Empty : (leftStr + str + rightStr);
		}
		#endregion
		#region ReverseHex & HexToLong & LongToHex
		// ReSharper disable once InconsistentNaming
		public static string ReverseHex(string hex)
		{
			// Reverses the order of the byte pairs in a hex string, keeping any "0x" prefix in
			// front: "0x1234" gives "0x3412", and an odd length is padded first, so "abc" becomes
			// "0abc" and then "bc0a".
			if (string.IsNullOrEmpty(hex)) return hex;
			int len = hex.Length;
			if (len % 2 == 1)
			{
				if (StringExtensions.StartsWithOrdinalIgnoreCase(hex, "0x"))
					hex = "0x0" + hex.Substring(2);
				else
					hex = "0" + hex;
				len++;
			}
			StringBuilder sb = new StringBuilder(len);
			int iMin = 0;
			// With a prefix, pair 0 is "0x" itself, so the loop stops before it and the prefix is
			// written first.
			if (StringExtensions.StartsWithOrdinalIgnoreCase(hex, "0x"))
			{
				iMin = 1;
				sb.Append("0x");
			}
			for (int i = len / 2 - 1; i >= iMin; i--)
			{
				var hi = hex[i * 2];
				var ci = hex[i * 2 + 1];
				sb.Append(hi);
				sb.Append(ci);
			}
			return sb.ToString();
		}
		// ReSharper disable once InconsistentNaming
		public static decimal HexToLong(string hex)
		{
			// Reads hex digits, with or without "0x", into a long; letters count from 10.
			long ret = 0;
			int i = 0;
			if (StringExtensions.StartsWithOrdinalIgnoreCase(hex, "0x")) i += 2;
			int l = hex.Length;
			for (; i < l; i++)
			{
				// When any of bits 59 to 62 is set, the next shift by four could reach the sign
				// bit, so reading stops there, the result stays non-negative, and the remaining
				// digits are ignored.
				if ((ret & 0x7800000000000000L) != 0) break; //overflow
				ret <<= 4;
				var c = hex[i];
				if (c >= '0' && c <= '9') ret += c - '0';
				else if (c >= 'a' && c <= 'z') ret += c - 'a' + 10;
				else if (c >= 'A' && c <= 'Z') ret += c - 'A' + 10;
			}
			return ret;
		}
		// ReSharper disable once InconsistentNaming
		public static string LongToHex(decimal num)
		{
			// Negative values and values above long.MaxValue give ""; the cast drops any fraction,
			// so 255.9 gives "FF".
			if (num < 0 || num > long.MaxValue) return string.Empty;
			return ((long)num).ToString("X");
		}
		#endregion
		#region IntToRoman & RomanToInt
		public static string IntToRoman(int? num)
		{
			try
			{
				// Only 1 to 3998 are converted; any other value, or an exception from the
				// converter, gives null.
				return (num == null || num <= 0 || num > 3998) ? (string)null : ConverterBase.Roman.ToString(num.Value);
			}
			catch
			{
				return null;
			}
		}
		public static int? RomanToInt(string str)
		{
			try
			{
				// A string the converter rejects gives null through the catch, not an exception.
				return (string.IsNullOrEmpty(str)) ? (int?)null : ConverterBase.Roman.ToInt(str);
			}
			catch
			{
				return null;
			}
		}
		#endregion
		#region IntToOctal & OctalToInt
		public static string IntToOctal(int? num)
		{
			try
			{
				// IntToOctal, IntToBinary and their reverses follow the same pattern: null or
				// empty input gives null, and a converter exception gives null.
				return (num == null) ? (string)null : ConverterBase.Octal.ToString(num.Value);
			}
			catch
			{
				return null;
			}
		}
		public static int? OctalToInt(string str)
		{
			try
			{
				return (string.IsNullOrEmpty(str)) ? (int?)null : ConverterBase.Octal.ToInt(str);
			}
			catch
			{
				return null;
			}
		}
		#endregion
		#region IntToBinary & BinaryToInt
		public static string IntToBinary(int? num)
		{
			try
			{
				return (num == null) ? (string)null : ConverterBase.Binary.ToString(num.Value);
			}
			catch
			{
				return null;
			}
		}
		public static int? BinaryToInt(string str)
		{
			try
			{
				return (string.IsNullOrEmpty(str)) ? (int?)null : ConverterBase.Binary.ToInt(str);
			}
			catch
			{
				return null;
			}
		}
		#endregion
		#region QuoteName
		public static string QuoteName(string name)
		{
			// Closing brackets are doubled, so "a]b" becomes "[a]]b]"; null gives null.
			return (name == null) ? (string)null : "[" + name.Replace("]", "]]") + "]";
		}
		#endregion
		#region Replicate
		public static string Replicate(string str, int? cnt)
		{
			// Asks PBFill for cnt times the length of str; a negative count gives null, and zero
			// asks for a zero length.
			return str == null || cnt == null || cnt < 0 ? (string)null : StringExtensions.PBFill(str, cnt.Value * str.Length);
		}
		#endregion
		#region Translate
		public static string Translate(string str, string originalChars, string translationChars)
		{
			return StringExtensions.Translate(str, originalChars, translationChars);
		}
		#endregion
		#region NewId
		public static string NewId()
		{
			// A new GUID in upper case, as text.
			return System.Guid.NewGuid().ToStringInvariant().ToUpperInvariant();
		}
		#endregion
		#region CronNext & CronValidate
		public static string CronValidate(string cronExpression)
		{
			// Returns "" when Quartz can parse the expression, its error message when it cannot,
			// and "Empty expression" for null or empty.
			if (string.IsNullOrEmpty(cronExpression)) return "Empty expression";
			try
			{
				var e = new Quartz.CronExpression(cronExpression);
				return "";
			}
			catch (Exception ex)
			{
				return ex.Message;
			}
		}

		/// <summary>
		/// Next time after the given moment matching a Quartz cron expression. The value goes to
		/// UTC for Quartz and the answer comes back as local time; a bad expression or no later
		/// time gives null.
		/// </summary>
		public static DateTime? CronNext(string cronExpression, DateTime? after)
		{
			if (string.IsNullOrEmpty(cronExpression) || after == null) return null;

			DateTime? nextTime;
			try
			{
				var q = new Quartz.CronExpression(cronExpression);
				// ToUniversalTime treats a value of unspecified kind as local time.
				nextTime = q.GetNextValidTimeAfter(after.Value.ToUniversalTime())?.UtcDateTime;
				return nextTime == null ? (DateTime?)null : nextTime.GetValueOrDefault().ToLocalTime();
			}
			catch
			{
				nextTime = null;
				return nextTime;
			}
		}
		#endregion

		#endregion
		#endregion

		#region Constants
		/// <summary>
		/// String_Agg marks the aggregate with these control characters; values that contain them
		/// would confuse the search for the marker.
		/// </summary>
		internal const char StringAggMarker = '\u0001';
		internal const char StringAggSeedMarker = '\u0002';
		// GDI+ PixelFormat32bppCMYK
		private const int PixelFormat32bppCmyk = 8207;
		#endregion
	}

}
