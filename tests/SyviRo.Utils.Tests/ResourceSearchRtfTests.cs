/*
 * Tests resource lookup with a primary set that overrides a secondary one, word-start search that
 * ignores case and accents, and merging of RTF groups that carry the same formatting.
 */
using System.Text;
using SyviRo.Utils;
using Xunit;

namespace SyviRo.Utils.Tests;

public class ResourceSearchRtfTests
{
    /// <summary>
    /// Builds a minimal resx-like document; values are inserted without XML escaping.
    /// </summary>
    private static byte[] resx(params (string name, string value)[] data) => Encoding.UTF8.GetBytes(
        "<root>" + string.Concat(data.Select(d => $"<data name=\"{d.name}\"><value>{d.value}</value></data>")) + "</root>");

    [Fact]
    public void ResourceSet_PrimaryOverridesSecondary()
    {
        var set = new TaltatiaResourceSet(resx(("Save", "Uložit"), ("Label", "Jméno: ")), resx(("Save", "Save"), ("Close", "Close")));
        Assert.Equal("Uložit", set.GetString("Save"));
        Assert.Equal("Close", set.GetString("Close"));
        Assert.Equal("", set.GetString("Missing"));
        // The second argument is cut off the end together with trailing space, so "Jméno: "
        // becomes "Jméno".
        Assert.Equal("Jméno", set.GetString("Label", ":"));
    }

    [Theory]
    [InlineData("Žlutá ponorka", "zlu pon", true)]
    [InlineData("Žlutá ponorka", "pon zlu", true)]
    [InlineData("Žlutá ponorka", "modra", false)]
    [InlineData(null, "x", false)]
    public void Searcher_MatchesWordStartsIgnoringCaseAndAccents(string text, string pattern, bool expected)
    {
        // Each pattern word must start a word in the text, in any order; null text never matches.
        Assert.Equal(expected, TaltatiaSearcher.Match(text, pattern));
    }

    [Fact]
    public void RtfCompacter_MergesBlocksWithSameFormatting()
    {
        string rtf = @"{\rtf1\ansi{\fonttbl{\f0\fswiss Arial;}}\paperw11906{\f0\fs20 Hello }{\f0\fs20 world}}";
        var compacter = new RtfCompacter(rtf);
        Assert.True(compacter.BuildRtf(out string compact));
        // Two adjacent groups with the same control words become one group that holds both texts.
        Assert.Contains(@"{\f0\fs20 Hello world}", compact);
        Assert.DoesNotContain("Hello }", compact);
        // Returns false when nothing could be merged, and hands back the input unchanged.
        Assert.False(new RtfCompacter(@"{\rtf1 plain}").BuildRtf(out string same));
        Assert.Equal(@"{\rtf1 plain}", same);
    }
}
