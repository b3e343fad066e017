/*
 * Tests the string toolkit: one-based string functions, date parsing by a named mask, directive
 * strings of the form #NAME=value;, number and date formatting, SQL and XML quoting, code-page
 * checks, spelling numbers as Czech words from tables the caller supplies, edit distance, pair
 * substitution, joining UTF-8 chunks and Czech sort keys.
 */
using SyviRo.Utils;
using Xunit;

namespace SyviRo.Utils.Tests;

public class StringToolkitTests
{
    [Fact]
    public void PbStringFunctions_AreOneBased()
    {
        Assert.Equal("Tal", "Taltatia".PBLeft(3));
        // Positions count from 1: PBMid(3, 4) takes four characters starting at the third, giving
        // "ltat".
        Assert.Equal("ltat", "Taltatia".PBMid(3, 4));
        // PBPos returns the one-based start, 4 for "tat", and 0 when the text is absent.
        Assert.Equal(4, "Taltatia".PBPos("tat"));
        Assert.Equal(0, "Taltatia".PBPos("xyz"));
        // Replaces one character at position 3, the l, with XX.
        Assert.Equal("TaXXtatia", "Taltatia".PBReplace(3, 1, "XX"));
    }

    [Fact]
    public void ToDateTime_ReadsNamedMaskIn24Hours()
    {
        // The named mask reads day, month and year, then a 24-hour time.
        Assert.True("10.03.2024 14:30:00".ToDateTime("[datetime]", out DateTime dt));
        Assert.Equal(new DateTime(2024, 3, 10, 14, 30, 0), dt);
    }

    [Fact]
    public void Directives_ReadWriteAndTest()
    {
        string dirs = "#USER=novak;#MODE=edit;#RO;";
        Assert.Equal("edit", dirs.GetDirective("MODE"));
        // A missing directive yields an empty string.
        Assert.Equal("", dirs.GetDirective("MISSING"));
        Assert.True(dirs.HasDirective("RO"));
        // Names must match whole, so MOD does not find MODE; a directive without a value, such as
        // RO, still counts.
        Assert.False(dirs.HasDirective("MOD"));
        Assert.Equal("#A=1;", "1".ToDirective("A"));
        // The final, unterminated #A=xy is replaced and gets its closing semicolon.
        Assert.Equal("#USER=novak;#A=z;", "#USER=novak;#A=xy".ReplaceDirective("A", "z", true));
    }

    [Fact]
    public void DirectiveEnumerable_VisitsNumberedDirectives()
    {
        var values = new List<string>();
        foreach (string v in "#ROW1=a;#ROW2=b;#ROW3=c;".GetDirectiveEnumerable("ROW"))
            values.Add(v);
        // The numbered directives ROW1 to ROW3 are visited in order.
        Assert.Equal(new[] { "a", "b", "c" }, values);
    }

    [Fact]
    public void PBStringFormat_WritesDayAndMonthNamesAndZero()
    {
        // dddd and mmmm write the full day and month names; d writes the day without zero padding.
        Assert.Equal("Wednesday 4. December 2024", new DateTime(2024, 12, 4).PBStringFormat("dddd d. mmmm yyyy"));
        // Zero formatted with an empty mask comes out as "0".
        Assert.Equal("0", 0.0.PBStringFormat(""));
    }

    [Fact]
    public void DateTexts_WithADayPastTheMonthAreNoDates()
    {
        // The 30th of February is refused, not rolled over into March.
        Assert.False("2023-02-30".IsDateString());
        Assert.False("2023-02-30 10:00:00".IsDateTimeString());
    }

    [Fact]
    public void TextAfterText_ReturnsRestOrDefault()
    {
        Assert.Equal("value", "key: value".TextAfterText(": ", "none", StringComparison.Ordinal));
        Assert.Equal("none", "key value".TextAfterText(": ", "none", StringComparison.Ordinal));
    }

    [Fact]
    public void Cp1250_DecidesTheUnicodePrefixOfSqlLiterals()
    {
        Assert.Equal("'Žluťoučký kůň'", "Žluťoučký kůň".ToStringSql(true));
        // Text with any character outside code page 1250 gets the N prefix; text wholly inside it
        // keeps plain quotes.
        Assert.Equal("N'Жук'", "Жук".ToStringSql(true));
        // Apostrophes inside the text are doubled.
        Assert.Equal("'it''s'", "it's".ToStringSql());
        Assert.True('ř'.IsCp1250Char());
        Assert.False('Ж'.IsCp1250Char());
        Assert.True("Жук".ContainsNone1250Character());
        Assert.False("řeka".ContainsNone1250Character());
    }

    [Fact]
    public void CisloSlovy_SpellsNumberWithTables()
    {
        var rad = new PBArray<string>(24, "", 6);
        // The tables are indexed from 1; rows 4 to 6 of the second column hold the forms of the
        // word for thousand.
        for (int g = 1; g <= 4; g++) { rad[1, g] = "1"; rad[2, g] = "1"; }
        rad[4, 2] = "tisíc"; rad[5, 2] = "tisíce"; rad[6, 2] = "tisíc";
        var jed = new PBArray<string>(20, "", 2);
        string[] units = { "nula", "jedna", "dva", "tři", "čtyři", "pět", "šest", "sedm", "osm", "devět" };
        for (int d = 0; d < 10; d++) { jed[1, d + 1] = units[d]; jed[2, d + 1] = units[d]; }
        PBArray<string> des = new[] { "deset", "jedenáct", "dvanáct", "třináct", "čtrnáct", "patnáct", "šestnáct", "sedmnáct", "osmnáct", "devatenáct" };
        PBArray<string> deset = new[] { "dvacet", "třicet", "čtyřicet", "padesát", "šedesát", "sedmdesát", "osmdesát", "devadesát" };
        PBArray<string> sto = new[] { "sto", "dvěstě", "třista", "čtyřista", "pětset", "šestset", "sedmset", "osmset", "devětset" };

        // 2123 is spelled as the thousands group 2, "dva tisíce", then 123, "sto dvacet tři";
        // every word is followed by a space.
        string words = new PBDecimal(2123m).CisloSlovy("CZ", rad, jed, des, deset, sto, " ", "#ODDEL= ;");

        Assert.Equal("dva tisíce sto dvacet tři ", words);
    }

    [Fact]
    public void Levenshtein_CountsEdits()
    {
        Assert.Equal(3, StringExtensions.DistanceLevenshtein("kitten", "sitting"));
        // The comparison option makes case differences cost nothing.
        Assert.Equal(0, StringExtensions.DistanceLevenshtein("ABC", "abc", StringComparison.OrdinalIgnoreCase));
        Assert.True("kitten".EqualsLevenshtein(3, "sitting"));
        // The limit is inclusive: three edits pass with a limit of 3 and fail with 2.
        Assert.False("kitten".EqualsLevenshtein(2, "sitting"));
    }

    [Fact]
    public void Substitute_ReplacesPairsInOnePass()
    {
        // All pairs apply in one pass, so a and b swap instead of both ending up the same.
        Assert.Equal("b a", "a b".Substitute("a|b|b|a|", "|"));
        // With the "-|" form, the pattern A matches the lowercase a.
        Assert.Equal("xY", "aY".Substitute("A|x|", "-|"));
        // With the "+|" form, the a inside quotes is left alone.
        Assert.Equal("'a' x", "'a' a".Substitute("a|x|", "+|"));
        Assert.Equal("&lt;a&gt; &amp;", "<a> &".ToStringXml());
        // Text formed by a replacement is not replaced again, so abb becomes xab.
        Assert.Equal("xab", "abb".ReplaceAll("ab", "xa", true));
    }

    [Fact]
    public void StringFromUtf8Bytes_JoinsACharacterSplitAcrossChunks()
    {
        var chunks = new List<byte[]> { new byte[] { 0x61, 0xC3 }, new byte[] { 0xA9, 0x62 } };
        // The two-byte UTF-8 sequence for é is split between the chunks and still decodes as one
        // character.
        Assert.Equal("aéb", chunks.StringFromUtf8Bytes());
    }

    [Fact]
    public void ForSort_OrdersCzechLetters()
    {
        var words = new List<string> { "čaj", "cukr", "chleba", "hora" };
        words.Sort((a, b) => string.CompareOrdinal(a.ForSort(""), b.ForSort("")));
        // č sorts after c, and ch sorts after h.
        Assert.Equal(new[] { "cukr", "čaj", "hora", "chleba" }, words);
    }
}
