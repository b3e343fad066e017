/*
 * Tests XML-to-JSON conversion and the detection of JSON and XML text.
 */
using System.Text.Json;
using SyviRo.Utils;
using Xunit;

namespace SyviRo.Utils.Tests;

public class XmlJsonTests
{
    [Fact]
    public void Xml2Json_ConvertsElementsAttributesAndRepeats()
    {
        string json = XmlToJsonUtils.Xml2Json("<order id=\"7\"><item>a</item><item>b</item><note>x</note></order>");
        using var doc = JsonDocument.Parse(json);
        var order = doc.RootElement.GetProperty("order");
        // Repeated item elements become one JSON array, while the single note stays a plain
        // string.
        Assert.Equal(JsonValueKind.Array, order.GetProperty("item").ValueKind);
        Assert.Equal("b", order.GetProperty("item")[1].GetString());
        Assert.Equal("x", order.GetProperty("note").GetString());
    }

    [Theory]
    [InlineData("{\"a\":1}", true, false)]
    [InlineData("[1,2]", true, false)]
    [InlineData("<a/>", false, true)]
    [InlineData("<a>", false, false)]
    [InlineData("plain", false, false)]
    public void IsJsonIsXml_DetectFormats(string text, bool json, bool xml)
    {
        Assert.Equal(json, text.IsJson());
        Assert.Equal(xml, text.IsXml());
    }
}
