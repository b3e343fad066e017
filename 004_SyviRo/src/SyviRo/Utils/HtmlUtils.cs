using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace SyviRo.Utils;

/// <summary>
/// HTML text helpers of the report functions: plain text from HTML and HTML cut down to what a
/// report text field shows.
/// </summary>
public static class HtmlUtils
{
	[TaltatiaStaticConstantOK]
	private static readonly Regex removedBlocks = new(@"<(script|style|head|title)\b[^>]*>.*?</\1\s*>|<!--.*?-->", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);

	[TaltatiaStaticConstantOK]
	private static readonly Regex lineBreakTags = new(@"<br\s*/?>|</(p|div|tr|li|h[1-6]|table|ul|ol)\s*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);

	[TaltatiaStaticConstantOK]
	private static readonly Regex tag = new(@"<(/?)([a-zA-Z][a-zA-Z0-9]*)\b([^>]*)>", RegexOptions.Compiled);

	[TaltatiaStaticConstantOK]
	private static readonly Regex spaces = new(@"[ \t\f\v\u00A0]+", RegexOptions.Compiled);

	/// <summary>
	/// Tags a report text field renders; they keep their attributes. Every other tag is dropped
	/// (its text stays), bold/italic synonyms are renamed and block ends become line breaks.
	/// </summary>
	[TaltatiaStaticConstantOK]
	private static readonly HashSet<string> reportTags = new(StringComparer.OrdinalIgnoreCase) { "b", "i", "u", "s", "br", "font", "span", "sub", "sup" };

	/// <summary>
	/// Plain text of the HTML. Only the text after the first <paramref name="after"/> and before the
	/// next <paramref name="before"/> is taken (empty: no limit), at most <paramref name="maxlines"/>
	/// lines are kept (0 or less: all), and <paramref name="subst"/> ("from|to|from|to...") is then
	/// applied to the text.
	/// </summary>
	public static string Html2Text(string html, string after, string before, int maxlines, string subst)
	{
		if (html == null) return null;

		var text = html;
		if (!string.IsNullOrEmpty(after))
		{
			var start = text.IndexOf(after, StringComparison.OrdinalIgnoreCase);
			if (start >= 0) text = text.Substring(start + after.Length);
		}
		if (!string.IsNullOrEmpty(before))
		{
			var end = text.IndexOf(before, StringComparison.OrdinalIgnoreCase);
			if (end >= 0) text = text.Substring(0, end);
		}

		text = removedBlocks.Replace(text, "");
		// Line breaks of the source are only white space in HTML.
		text = text.Replace("\r", "").Replace("\n", " ");
		text = lineBreakTags.Replace(text, "\n");
		text = text.FilterAllTags();
		text = WebUtility.HtmlDecode(text);
		text = spaces.Replace(text, " ");

		var lines = text.Split('\n').Select(l => l.Trim()).ToList();
		while (lines.Count > 0 && lines[^1].Length == 0) lines.RemoveAt(lines.Count - 1);
		while (lines.Count > 0 && lines[0].Length == 0) lines.RemoveAt(0);
		if (maxlines > 0 && lines.Count > maxlines) lines = lines.Take(maxlines).ToList();
		text = string.Join("\r\n", lines);

		if (!string.IsNullOrEmpty(subst))
			text = text.Substitute(subst, "|");
		return text;
	}

	/// <summary>
	/// HTML cut down to the tags a report text field renders: script, style and head go with their
	/// content, strong/em become b/i, block ends become &lt;br&gt;, other tags are dropped with their
	/// text kept.
	/// </summary>
	public static string HtmlToReportHtml(string s)
	{
		if (s == null) return null;

		var text = removedBlocks.Replace(s, "");
		text = text.Replace("\r", "").Replace("\n", " ");
		text = tag.Replace(text, m =>
		{
			var closing = m.Groups[1].Value;
			var name = m.Groups[2].Value.ToLowerInvariant();
			switch (name)
			{
				case "strong": name = "b"; break;
				case "em": name = "i"; break;
				case "strike": case "del": name = "s"; break;
				case "ins": name = "u"; break;
			}
			if (name == "br") return "<br>";
			if (closing.Length > 0 && (name == "p" || name == "div" || name == "tr" || name == "li" || (name.Length == 2 && name[0] == 'h' && char.IsDigit(name[1]))))
				return "<br>";
			if (!reportTags.Contains(name)) return "";
			return closing.Length > 0 ? "</" + name + ">" : "<" + name + m.Groups[3].Value.TrimEnd('/') + ">";
		});
		text = spaces.Replace(text, " ").Trim();
		// Trailing breaks left by the last block add empty lines only.
		while (text.EndsWith("<br>", StringComparison.Ordinal)) text = text.Substring(0, text.Length - 4).TrimEnd();
		return text;
	}
}
