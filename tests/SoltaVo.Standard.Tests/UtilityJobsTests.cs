/*
 * xUnit tests of the MyUtility, MyUtilitySpecial, XmlStringReader and ExcelTransformation helpers,
 * each fed literal input and checked against exact output. They cover XML and JSON conversion and
 * pretty printing, and XmlStringReader's element positions and cursor state. They also cover hex,
 * Base64, date and number parsing, zip archives, CSV and Excel conversion, and a compress and
 * decompress round trip. Tests that need files write them to a temp subfolder and delete it in
 * finally.
 */
using System.Data;
using System.Text;
using System.Xml;
using ClosedXML.Excel;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SoltaVo.Standard.Tests;

public class UtilityJobsTests
{
    /// <summary>
    /// Runs once before the class's first test. It makes the code-page encodings available, which
    /// .NET does not provide by default.
    /// </summary>
    static UtilityJobsTests() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    [Fact]
    public void XmlJsonConversionsAndPrettyPrint()
    {
        // The root element is dropped, so id sits at the top level, and the repeated item elements
        // become one JSON array.
        string json = MyUtility.XmlToJson("<order><id>5</id><item>a</item><item>b</item></order>", false, true, "");
        var parsed = JObject.Parse(json);
        Assert.Equal("5", (string)parsed["id"]);
        Assert.Equal(new[] { "a", "b" }, parsed["item"].Values<string>());

        var xml = new XmlDocument();
        // The single property "order" becomes the root element, so the path order/name reaches
        // "x".
        xml.LoadXml(MyUtility.JsonToXml("{\"order\":{\"id\":5,\"name\":\"x\"}}"));
        Assert.Equal("x", MyUtility.GetStringXmlValue(xml, "order/name"));
        // a top-level array is wrapped under root/row
        xml.LoadXml(MyUtility.JsonToXml("[{\"a\":1},{\"a\":2}]"));
        Assert.Equal(2, xml.SelectNodes("root/row").Count);

        string prettyXml = MyUtility.GetPrettyXml("<a><b>1</b></a>");
        Assert.Contains(Environment.NewLine, prettyXml.Trim());
        Assert.Contains("<b>1</b>", prettyXml);
        // Input that is not well-formed XML comes back unchanged.
        Assert.Equal("<a/>junk", MyUtility.GetPrettyXml("<a/>junk"));
        // Two-space indent; line endings are normalized first, so the check holds on every OS.
        Assert.Equal("{\n  \"a\": 1\n}", MyUtility.GetPrettyJson("{\"a\":1}").Replace("\r\n", "\n"));

        // $in{...} takes the value of the named element, whatever the case of its name.
        xml.LoadXml("<Order><OrderId>7</OrderId></Order>");
        // Run as a task with a 5-second wait, so a hang fails the test instead of blocking it.
        // "orders/$in{OrderId}" becomes "orders/7".
        var evaluated = Task.Run(() => MyUtility.EvalXml(xml, "orders/$in{OrderId}"));
        Assert.True(evaluated.Wait(5000), "EvalXml did not end");
        Assert.Equal("orders/7", evaluated.Result);

        // Element positions are the source's, whatever its line breaks, so SetPosition finds the attribute.
        using var reader = new XmlStringReader("<a>\n  <b x=\"1\">t</b>\r\n</a>");
        // End tags count as elements. Traced: <a> at 0, "\n  " moves <b to 6, </b> is at 16, and
        // "\r\n" counts as two characters, putting </a> at 22.
        Assert.Equal(new[] { 0, 6, 16, 22 }, reader.Elements.Select(e => e.StartPositon));
        // Position 10 is the '=' after x, inside the attribute.
        reader.SetPosition(10);
        Assert.Equal("x", reader.ActualPositionAttributeName);
        // Each later call keeps nothing of the one before; an end tag name gives its own path.
        reader.SetPosition(15);
        Assert.True(reader.InsideDataArea);
        Assert.Equal("", reader.ActualPositionAttributeName);
        // Position 1 is the tag name a, outside any data.
        reader.SetPosition(1);
        Assert.False(reader.InsideDataArea);
        // Position 18 is the b of "</b>".
        reader.SetPosition(18);
        Assert.Equal("a/b", reader.XPathToPosition);
        // Text without a tag has no elements; a tag still being typed at the end is kept unended.
        Assert.Empty(new XmlStringReader("plain text").Elements);
        // "<b x=" has no '>' yet but is still listed after a.
        Assert.Equal(new[] { "a", "b" }, new XmlStringReader("<a>\n<b x=").Elements.Select(e => e.Name));
        // A '<' just typed at the end, alone or with one letter after it.
        Assert.Equal(new[] { "a" }, new XmlStringReader("<a>x<").Elements.Select(e => e.Name));
        Assert.Equal(new[] { "a", "b" }, new XmlStringReader("<a>x<b").Elements.Select(e => e.Name));
    }

    [Fact]
    public void HexBase64DatesAndNumbers()
    {
        // Two uppercase hex digits per character or byte, zero-padded, as "00" for 0.
        Assert.Equal("414243", MyUtility.StringToHex("ABC"));
        Assert.Equal("ABC", MyUtility.HexToString("414243"));
        Assert.Equal("00FF10", MyUtility.ByteToHex(new byte[] { 0, 255, 16 }));
        Assert.Equal(new byte[] { 0, 255, 16 }, MyUtility.HexToByteArray("00FF10"));
        Assert.Equal("žluťoučký", MyUtility.Base64ToStringUTF8(Convert.ToBase64String(Encoding.UTF8.GetBytes("žluťoučký"))));
        Assert.Equal("0A0B", MyUtility.Base64ToHex(Convert.ToBase64String(new byte[] { 10, 11 })));

        // Three accepted forms: dd.MM.yyyy, yyyy-MM-dd HH:mm and yyyyMMddHHmmss.
        Assert.Equal(new DateTime(2024, 3, 5), MyUtility.StringToDateTime("05.03.2024"));
        Assert.Equal(new DateTime(2024, 3, 5, 14, 30, 0), MyUtility.StringToDateTime("2024-03-05 14:30"));
        Assert.Equal(new DateTime(2024, 3, 5, 14, 30, 15), MyUtility.StringToDateTime("20240305143015"));
        // Unparsable text gives 1900-01-01, not an exception.
        Assert.Equal(new DateTime(1900, 1, 1), MyUtility.StringToDateTime("not a date"));

        // Non-breaking spaces as thousands separators with a decimal comma.
        Assert.Equal(1234.5m, MyUtility.StringToNumeric("1 234,5".Replace(" ", "\u00A0")));
        Assert.Equal(1234.5m, MyUtility.StringToNumeric("1,234.5"));
        // Either order of dot and comma works; the last one is taken as the decimal separator.
        Assert.Equal(1234.5m, MyUtility.StringToNumeric("1.234,5"));
        // A trailing ",-" marks a whole amount, so "1.500,-" is 1500.
        Assert.Equal(1500m, MyUtility.StringToNumeric("1.500,-"));
        Assert.Equal(0m, MyUtility.StringToNumeric("abc"));
        // Truncated, not rounded: 12,9 gives 12.
        Assert.Equal(12, MyUtility.StringToInt("12,9"));
    }

    [Fact]
    public void ZipArchiveIsCreatedAndUnzipped()
    {
        string dir = Directory.CreateTempSubdirectory("svtest").FullName;
        try
        {
            string a = Path.Combine(dir, "a.src"), b = Path.Combine(dir, "b.src");
            File.WriteAllText(a, "first file");
            // 5000 bytes cycling 0 to 6, so the binary entry compresses well.
            byte[] binary = Enumerable.Range(0, 5000).Select(i => (byte)(i % 7)).ToArray();
            File.WriteAllBytes(b, binary);
            string zip = Path.Combine(dir, "out.zip");

            // Each pair is a source path and its entry name in the archive.
            MyUtility.CreateZipArchive(zip, null, new List<string[]> { new[] { a, "a.txt" }, new[] { b, "b.bin" } });

            byte[] zipped = File.ReadAllBytes(zip);
            // The "*.txt" filter leaves just a.txt.
            var files = MyUtility.UnzipFile(zipped, "*.txt");
            Assert.Equal("first file", Encoding.UTF8.GetString(Assert.Single(files).Value));
            var all = MyUtility.UnZipFileToFiles(zipped);
            Assert.Equal(binary, all["b.bin"]);
            // The out value holds the bytes of b.bin, the last entry added.
            MyUtility.UnzipBlob(zipped, out byte[] last);
            Assert.Equal(binary, last);
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void CsvAndExcelConversions()
    {
        // Semicolon-separated with a header row, so columns are named name and qty and row[2] is
        // Pear.
        var csvXml = MyUtility.CsvToXml("name;qty\nApple;3\nPear;5", "items", true);
        Assert.Equal("5", csvXml.SelectSingleNode("items/row[2]/qty").InnerText);

        var table = new DataTable();
        table.Columns.Add("name");
        table.Columns.Add("qty");
        table.Rows.Add("Apple", "3");
        // Header names are unquoted, every value is quoted, and lines join with
        // Environment.NewLine.
        Assert.Equal("name;qty" + Environment.NewLine + "\"Apple\";\"3\"", MyUtility.CreateCsvStringFromDataTable(table));

        string dir = Directory.CreateTempSubdirectory("svtest").FullName;
        try
        {
            string xlsx = Path.Combine(dir, "book.xlsx");
            using (var book = new XLWorkbook())
            {
                var sheet = book.AddWorksheet("Data");
                sheet.Cell(1, 1).Value = "Name";
                sheet.Cell(1, 2).Value = "Qty";
                sheet.Cell(2, 1).Value = "Apple";
                sheet.Cell(2, 2).Value = 3;
                sheet.Cell(3, 1).Value = "Pear";
                sheet.Cell(3, 2).Value = 5;
                // Sheet indexes used below: 0 is Data, 1 is One and 2 is Numbered; index 3 does
                // not exist.
                book.AddWorksheet("One").Cell(1, 1).Value = "Solo";
                var numbered = book.AddWorksheet("Numbered");
                numbered.Cell(1, 1).Value = "#";
                numbered.Cell(2, 1).Value = 1;
                book.SaveAs(xlsx);
            }

            // With quotation off, the values come out bare.
            var transformation = new ExcelTransformation(xlsx, 0, true) { CsvStringQuotation = false };
            Assert.Equal("Name;Qty" + Environment.NewLine + "Apple;3" + Environment.NewLine + "Pear;5", transformation.ConvertToCsv());
            var xml = new ExcelTransformation(xlsx, 0, false).ConvertToXml();
            // Without a header, the header line is a row too: three rows whose ids start at 0, so
            // id 2 is Pear.
            Assert.Equal(3, xml.SelectNodes("root/row").Count);
            Assert.Equal("Pear", xml.SelectSingleNode("root/row[@id='2']/*[1]").InnerText);
            // With a header every data row comes out; without one a one-row sheet keeps its row.
            var headed = new ExcelTransformation(xlsx, 0, true).ConvertToXml();
            // Element names come from the header in lower case: "Name" gives name.
            Assert.Equal(new[] { "Apple", "Pear" }, headed.SelectNodes("root/row/name").Cast<XmlNode>().Select(n => n.InnerText));
            Assert.Equal("Solo", new ExcelTransformation(xlsx, 1, false).ConvertToXml().SelectSingleNode("root/row/*").InnerText);
            // A header of signs alone, such as "#", takes the incremental element name.
            Assert.Equal("1", new ExcelTransformation(xlsx, 2, true).ConvertToXml().SelectSingleNode("root/row/column_1").InnerText);

            var items = System.Xml.Linq.XDocument.Parse(MyUtility.ExcelToXml(xlsx));
            // ExcelToXml keeps the header's case ("Qty") and writes each row as an item element.
            Assert.Equal("5", items.Root.Elements("item").Last().Element("Qty").Value);

            var missingSheet = new ExcelTransformation(xlsx, 3, true);
            // Index 3 names no sheet, so loading reports false and the CSV is empty.
            Assert.False(missingSheet.ConvertToDataTable());
            Assert.Equal(string.Empty, missingSheet.ConvertToCsv());
            // A sheet that can't be loaded writes no file and reports failure.
            Assert.False(missingSheet.WriteCsv(Path.Combine(dir, "missing.csv")));
            Assert.False(missingSheet.WriteXml(Path.Combine(dir, "missing.xml")));
            Assert.False(File.Exists(Path.Combine(dir, "missing.csv")));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void SpecialCompressDecompressRoundTrip()
    {
        // The sentence repeated 40 times gives the compressor repetition to exploit, so the packed
        // text is shorter.
        string text = string.Concat(Enumerable.Repeat("Příliš žluťoučký kůň úpěl ďábelské ódy. ", 40));
        string packedUtf = MyUtilitySpecial.CompressUTF(text);
        Assert.StartsWith("SIZE:", packedUtf);
        Assert.True(packedUtf.Length < text.Length);
        Assert.Equal(text, MyUtilitySpecial.DeCompressUTF(packedUtf, true));
        Assert.Equal(text, MyUtilitySpecial.DeCompress(MyUtilitySpecial.Compress(text), true));
        // Text without the SIZE: prefix comes back unchanged.
        Assert.Equal("plain", MyUtilitySpecial.DeCompressUTF("plain"));
    }
}
