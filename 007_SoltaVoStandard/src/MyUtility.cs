/*
 * Static helpers for a data-exchange layer that moves values between XML, JSON, CSV, Excel, hex,
 * base64 and zip forms, reads typed values out of XML, and expands text templates. Two shared
 * parsers sit underneath most of it. StringToNumeric handles either decimal separator, and
 * StringToDateTime returns a year-1900 date as its "no date" value; the XML getters, CSV export
 * and template expansion all call them. XmlToJson reads marker suffixes in element names to steer
 * Json.NET, then strips them from the output. EvalXmlPercentOff fills %in:/%out: placeholders from
 * input and output elements, runs EvaluateExpr on the result, and only then restores raw SQL
 * fragments. The only shared state is the read-only hex lookup table built when the type
 * initializes.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

using ClosedXML.Excel;

using ExcelDataReader;

using HtmlAgilityPack;

using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using SyviRo.Utils;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SoltaVo.Standard
{


  /// <summary>
  /// Static-only helper class. Every method works on its arguments alone, except that the hex
  /// conversion also reads the _lookup32 table.
  /// </summary>
  public class MyUtility
  {

    //************************************
    public static string GetPrettyXml(string xml)
    {
      // Any parse failure is swallowed and the input is returned unchanged, so non-XML text passed
      // here comes back as it was.
      try
      {
        XmlDocument xd = new XmlDocument();
        xd.LoadXml(xml);
        return GetPrettyXml(xd);

      }
      catch { }
      return xml;
    }

    //************************************
    public static string GetPrettyXml(XmlDocument document)
    {

      // Starts from the compact OuterXml, so that if the indented write fails with an XmlException
      // the unformatted text is still returned.
      string xmlString = document.OuterXml;

      MemoryStream ms = new MemoryStream();
      XmlTextWriter xmlWriter = new XmlTextWriter(ms, System.Text.Encoding.Unicode);

      try
      {

        xmlWriter.Formatting = System.Xml.Formatting.Indented;
        // WriteContentTo writes all of the document's child nodes, including a declaration node if
        // present, and the writer applies the indentation.
        document.WriteContentTo(xmlWriter);
        xmlWriter.Flush();
        ms.Flush();

        // Rewind the memory stream and return string value.
        ms.Position = 0;
        xmlString = new StreamReader(ms).ReadToEnd();

      }
      catch (XmlException)
      {
      }

      ms.Close();
      xmlWriter.Close();
      return xmlString;

    }

    //************************************
    public static string GetPrettyXml(string xml, bool withoutFirtsLine)
    {

      // With the flag set, formatting goes through XDocument, whose ToString leaves out the
      // declaration. Otherwise XmlDocument formatting keeps it.
      if (withoutFirtsLine)
      {
        return GetPrettyXmlWithoutDeclaration(xml);
      }

      return GetPrettyXml(xml);

    }

    //************************************
    public static string GetPrettyXmlWithoutDeclaration(string xml)
    {
      try
      {
        // XDocument.ToString indents the content and omits the XML declaration. Any parse error
        // returns the original text.
        return XDocument.Parse(xml).ToString();
      }
      catch (Exception)
      {
        return xml;
      }
    }

    //************************************
    public static string GetRawXml(string doc, bool withoutFirtsLine)
    {

      // Null or empty input returns an empty string before parsing. Any other invalid XML makes
      // LoadXml throw to the caller.
      if (string.IsNullOrEmpty(doc))
      {
        return string.Empty;
      }

      var xmlDoc = new XmlDocument();
      xmlDoc.LoadXml(doc);

      // An XmlDocument loaded without PreserveWhitespace drops insignificant whitespace, so
      // OuterXml is the compact single-line form.
      var xml = xmlDoc.OuterXml;

      // Stripping cuts everything up to and including the first '?>'. For example, '<?xml
      // version="1.0"?><a/>' becomes '<a/>'.
      if (withoutFirtsLine && xml.StartsWith("<?xml"))
      {
        xml = xml.Substring(xml.IndexOf("?>") + 2);
      }
      else if (!xml.StartsWith("<?xml"))
      {
        try
        {
          // When OuterXml has no declaration, any declaration XDocument finds in the source is put
          // in front. If none is found, the null-conditional adds an empty string and xml stays as
          // it is.
          xml = XDocument.Parse(doc).Declaration?.ToString() + xml;
        }
        catch { }
      }

      return xml;

    }

    //************************************
    public static string GetRawJson(string json)
    {

      // Minifies by a round trip through XML. JsonToXml wraps arrays and retries with a root, then
      // XmlToJson serializes without indentation, so the naming rules of that conversion shape the
      // result.
      var xml = JsonToXml(json);

      return XmlToJson(xml, string.Empty);

    }

    //************************************
    public static string MinifyJsonNewtonsoft(string json)
    {

      // Parses any JSON token (object, array or single value) and prints it again with no
      // whitespace. Invalid JSON throws.
      var jObject = JToken.Parse(json);

      return jObject.ToString(Newtonsoft.Json.Formatting.None);

    }

    //************************************
    public static string GetPrettyJson(string json, string indent = "  ")
    {
      // Deserializes into a Json.NET token and serializes it again with Json.NET's indented
      // formatting. Invalid JSON throws.
      return JsonConvert.SerializeObject(JsonConvert.DeserializeObject(json), Newtonsoft.Json.Formatting.Indented);
    }

    //************************************
    public static string ExcelToXml(string excelPath)
    {
      try
      {

        // Only the first worksheet is read, and RowsUsed skips rows that have no content.
        using var Workbook = new XLWorkbook(excelPath);

        var Rows = Workbook.Worksheets.First().RowsUsed();
        // The first used row supplies the element names, so each header must be a valid XML name.
        // If one is not, XElement throws and the exception message is returned in place of XML.
        var Headers = Rows.ToList().First().Cells().Select(c => c.GetString()).ToList();

        XElement Result = new XElement("items");

        foreach (IXLRow Row in Rows.Skip(1))
        {

          XElement Item = new XElement("item");
          List<IXLCell> Cells = Row.Cells().ToList();

          // Cells are matched to headers by position: the third header names the element for the
          // third cell of each row.
          for (var x = 0; x < Headers.Count; x++)
          {
            Item.Add(new XElement(Headers[x], Cells[x].GetString()));
          }

          Result.Add(Item);
        }

        return new XDocument(Result).ToString();

      }
      catch (Exception ex)
      {
        // Errors come back as the exception message in the result string, not as an exception.
        return ex.Message;
      }
    }

    //************************************
    public static string JsonToXml(string json)
    {
      // A top-level array has no single root, so it is wrapped as {"root":{"row":[...]}} and each
      // array item becomes a <row> under <root>.
      if (json.StartsWith("["))
      {
        json = "{\"root\": { \"row\" : " + json + "}}";
      }

      // Text that StringExtensions.IsJson rejects yields an empty string.
      if (StringExtensions.IsJson(json))
      {
        try
        {
          // The first attempt uses the JSON's single top-level property as the root element. An
          // object with several top-level properties fails here, and the retry wraps it:
          // {"a":1,"b":2} becomes <root><a>1</a><b>2</b></root>.
          return JsonConvert.DeserializeXmlNode(json).OuterXml;
        }
        catch
        {
          try
          {
            return JsonConvert.DeserializeXmlNode("{ \"root\" : " + json + "}").OuterXml;
          }
          catch
          {
            return string.Empty;
          }
        }
      }
      else
      {
        return string.Empty;
      }
    }

    //************************************
    public static string XmlToJson(string xml, string param)
    {
      // Defaults: not indented, root property kept.
      return XmlToJson(xml, false, param);
    }

    //************************************
    public static string XmlToJson(string xml, bool formated, string param)
    {
      return XmlToJson(xml, formated, false, param);
    }

    //************************************
    public static string XmlToJson(string xml, bool formated, bool WithoutRoot, string param)
    {
      // Text that StringExtensions.IsXml rejects gives an empty string rather than an exception.
      if (StringExtensions.IsXml(xml))
      {
        XmlDocument Xd = new XmlDocument();
        Xd.LoadXml(xml);

        return XmlToJson(Xd, formated, WithoutRoot, param);

      }

      return string.Empty;

    }

    //************************************
    public static string XmlToJson(XmlDocument doc, bool formated, bool WithoutRoot, string param)
    {

      // This marker in param hands the whole conversion to SyviRo.Utils.XmlToJsonUtils, with empty
      // elements written as empty strings. None of the marker handling below applies on that path.
      if (param.Contains("#TALTATIA_XML_TO_JSON;"))
      {
        return SyviRo.Utils.XmlToJsonUtils.Xml2Json(doc.OuterXml, new SyviRo.Utils.JsonOutputSettings() { EmptyElementsAsEmptyString = true, Pretty = formated, WithoutRoot = WithoutRoot });
      }

      string result = string.Empty;
      bool rootIsArray = false;

      // A document whose root element is named json_always_array is wrapped in [ ] after
      // conversion, and indenting waits until that wrap is done.
      if (doc.DocumentElement.Name == "json_always_array")
      {
        rootIsArray = true;
      }

      // Element names ending in _json_always_array or _json_inside_always_array are rewritten, by
      // text replacement, into a json:Array='true' attribute. That attribute tells Json.NET to
      // emit the element as an array even when it occurs only once.
      if (doc.OuterXml.Contains("_json_always_array") || doc.OuterXml.Contains("_json_inside_always_array"))
      {
        try
        {
          // Self-closing forms go first, with or without a space before '/>'. For example,
          // <item_json_always_array/> becomes <item json:Array='true' />.
          string StrXML = doc.OuterXml.Replace("_json_always_array/>", " json:Array='true' />");

          StrXML = StrXML.Replace("_json_always_array />", " json:Array='true' />");
          // Opening and closing tags both end in '_json_always_array>', so this form goes through
          // ReplaceAllOddEven. One set of occurrences gets the attribute and the other gets a bare
          // '>', which turns the closing tag back into </item>.
          StrXML = StringExtensions.ReplaceAllOddEven(StrXML, "_json_always_array>", " json:Array='true'>", ">");
          StrXML = StrXML.Replace("_json_inside_always_array/>", " json:Array='true' />");
          StrXML = StrXML.Replace("_json_inside_always_array />", " json:Array='true' />");
          StrXML = StringExtensions.ReplaceAllOddEven(StrXML, "_json_inside_always_array>", " json:Array='true'>", ">");

          // Json.NET only recognizes the json prefix when it is bound to its namespace URI. The
          // declaration is inserted after every '<' followed by the root element's name.
          if (!StrXML.Contains("xmlns:json="))
          {
            StrXML = StrXML.Replace("<" + doc.DocumentElement.Name, "<" + doc.DocumentElement.Name + " xmlns:json='http://james.newtonking.com/projects/json'");
          }

          // If the rewritten text no longer parses, the exception is swallowed and the original
          // document is converted without array hints.
          XmlDocument XmlDoc = new XmlDocument();
          XmlDoc.LoadXml(StrXML);
          doc = XmlDoc;

        }
        catch (Exception)
        {
        }
      }

      // Type markers need values converted on the JSON tree, so documents carrying them take the
      // GetJsonFromXml_and_ParseDataTypes path instead of direct serialization.
      if (doc.OuterXml.Contains("_json_always_integer") || doc.OuterXml.Contains("_json_always_decimal") || doc.OuterXml.Contains("_json_always_bool") || doc.OuterXml.Contains("_json_null"))
      {
        result = GetJsonFromXml_and_ParseDataTypes(doc, formated, WithoutRoot);
      }
      else
      {
        // With omitRootObject set to WithoutRoot, SerializeXmlNode drops the outer property named
        // after the root element.
        result = JsonConvert.SerializeXmlNode(doc.DocumentElement, Newtonsoft.Json.Formatting.None, WithoutRoot);

        // An array holding one empty object is written as an empty array: "a":[{}] becomes "a":[].
        if (result.Contains("[{}]"))
        {
          result = result.Replace("[{}]", "[]");
        }

        // For a json_always_array root, indenting is done once, after the [ ] wrap below.
        if (formated && !rootIsArray)
        {
          result = GetPrettyJson(result);
        }
      }

      // Marker suffixes are removed from the whole JSON text, property names and values alike. For
      // example, "price_json_always_decimal": becomes "price":.
      result = result.Replace("_json_always_integer", "").Replace("_json_always_decimal", "").Replace("_json_always_bool", "").Replace("_json_always_array", "").Replace("_json_inside_always_array", "").Replace("_json_null", "");
      // Also removes the integer marker where it has no leading underscore, for example an element
      // named just json_always_integer.
      result = result.Replace("json_always_integer", "");

      if (rootIsArray)
      {
        // The wrap turns the converted object into a one-element JSON array, which is then
        // indented regardless of the formated flag.
        result = "[" + result + "]";
        result = GetPrettyJson(result);
      }

      // If the output carries a json_content_for_result property, only that property's value is
      // returned. SelectToken with a bare name looks only at the outer object's own properties.
      // JObject.Parse fails on array results, and the catch then keeps the full text.
      if (result.Contains("\"json_content_for_result\":"))
      {
        try
        {
          var jObject = JObject.Parse(result);   // parse as object  

          if (jObject?.SelectToken("json_content_for_result") != null)
          {
            result = (jObject.SelectToken("json_content_for_result"))?.ToString();
          }
        }
        catch { }
      }

      return result;

    }

    //************************************
    public static string GetStringXmlAttributeValue(XmlNode xmlNodeValue, string Attribute)
    {
      // A null node or a missing attribute yields an empty string.
      if (xmlNodeValue != null && xmlNodeValue.Attributes[Attribute] != null)
      {
        return xmlNodeValue.Attributes[Attribute].Value;
      }
      return string.Empty;
    }

    //************************************
    public static decimal GetNumericXmlAttributeValue(XmlNode xmlNodeValue, string Attribute)
    {

      if (xmlNodeValue != null && xmlNodeValue.Attributes[Attribute] != null)
      {
        // Parsed through StringToNumeric, so '1.234,50' and '1,234.50' both become 1234.50, and
        // text that cannot be parsed becomes 0.
        return StringToNumeric(xmlNodeValue.Attributes[Attribute].Value);
      }

      return 0;
    }

    //************************************
    public static string GetStringXmlValue(XmlNode xmlNodeValue)
    {
      if (xmlNodeValue != null)
      {
        return xmlNodeValue.InnerText;
      }

      return string.Empty; ;

    }

    //************************************
    public static string GetStringXmlValue(XmlNode xmlNode, string sElement)
    {

      try
      {
        if (xmlNode != null && !string.IsNullOrEmpty(sElement))
        {
          try
          {
            // An 'ns' prefix is bound to the root element's namespace, so paths such as 'ns:item'
            // work against XML with a default namespace. Unprefixed paths select the same nodes as
            // they would without the manager.
            XmlNamespaceManager manager = new XmlNamespaceManager(xmlNode.OwnerDocument.NameTable);
            manager.AddNamespace("ns", xmlNode.OwnerDocument.DocumentElement.NamespaceURI);
            if (xmlNode.SelectSingleNode(sElement, manager) != null)
            {
              return xmlNode.SelectSingleNode(sElement, manager).InnerText;

            }
          }
          catch
          {
            // Retried without the namespace manager when building the manager or evaluating the
            // path with it throws. If this attempt throws too, the outer catch returns an empty
            // string.
            if (xmlNode.SelectSingleNode(sElement) != null)
            {
              return xmlNode.SelectSingleNode(sElement).InnerText;
            }
          }

        }
      }
      catch
      {

      }

      return string.Empty; ;

    }

    //************************************
    public static string GetStringXmlValue(XmlDocument xmlDoc, string sElement)
    {

      try
      {

        if (xmlDoc != null && !string.IsNullOrEmpty(sElement))
        {

          try
          {
            // Same prefix binding as the XmlNode overload, using the document's own name table.
            XmlNamespaceManager manager = new XmlNamespaceManager(xmlDoc.NameTable);
            manager.AddNamespace("ns", xmlDoc.DocumentElement.NamespaceURI);
            if (xmlDoc.SelectSingleNode(sElement, manager) != null)
            {
              return xmlDoc.SelectSingleNode(sElement, manager).InnerText;
            }
            else if (xmlDoc.DocumentElement != null && xmlDoc.DocumentElement.SelectSingleNode(sElement, manager) != null)
            {
              // The second attempt evaluates the path relative to the root element, so both
              // '/root/item' and 'item' resolve.
              return xmlDoc.DocumentElement.SelectSingleNode(sElement, manager).InnerText;
            }
          }
          catch
          {

            if (xmlDoc.SelectSingleNode(sElement) != null)
            {
              return xmlDoc.SelectSingleNode(sElement).InnerText;
            }
            else if (xmlDoc.DocumentElement != null && xmlDoc.DocumentElement.SelectSingleNode(sElement) != null)
            {
              return xmlDoc.DocumentElement.SelectSingleNode(sElement).InnerText;
            }

          }

        }
      }
      catch (Exception)
      { }

      return string.Empty; ;

    }

    //************************************
    public static string GetStringXmlValueXml(XmlNode xmlNode, string sElement)
    {
      try
      {
        if (xmlNode != null && !string.IsNullOrEmpty(sElement))
        {
          if (xmlNode.SelectSingleNode(sElement) != null)
          {
            // Returns InnerXml, so child markup is kept, unlike GetStringXmlValue which returns
            // InnerText.
            return xmlNode.SelectSingleNode(sElement).InnerXml;
          }
        }
      }
      catch
      {
      }
      return string.Empty; ;
    }

    //************************************
    public static string GetStringXmlValueXml(string xml, string sElement)
    {
      try
      {
        XmlDocument xmlDoc = new XmlDocument();
        xmlDoc.LoadXml(xml);

        if (xmlDoc != null && !string.IsNullOrEmpty(sElement))
        {
          if (xmlDoc.SelectSingleNode(sElement) != null)
          {
            // This string overload returns the InnerText of the match, while the XmlNode overload
            // returns InnerXml. Parse errors give an empty string.
            return xmlDoc.SelectSingleNode(sElement).InnerText;
          }
        }
      }
      catch { }
      return string.Empty;
    }

    //************************************
    public static DateTime GetDateTimeXmlValue(XmlDocument xmlDoc, string sElement)
    {

      if (xmlDoc != null && xmlDoc.DocumentElement != null)
      {
        return GetDateTimeXmlValue(xmlDoc.DocumentElement, sElement);
      }

      // The year-1900 date serves as the "no date" value throughout this class, and it matches
      // StringToDateTime's lower bound.
      return new DateTime(1900, 1, 1);

    }

    //************************************
    public static DateTime GetDateTimeXmlValue(XmlNode xmlNode, string sElement)
    {
      if (xmlNode != null && !string.IsNullOrEmpty(sElement) && xmlNode.SelectSingleNode(sElement) != null)
      {
        DateTime dt;
        // TryParse uses the current culture. If it fails, dt is left as DateTime.MinValue, which
        // differs from the year-1900 value returned when the node is missing.
        DateTime.TryParse(xmlNode.SelectSingleNode(sElement).InnerText, out dt);
        return dt;
      }
      return new DateTime(1900, 1, 1);
    }

    //************************************
    public static bool GetBoolXmlValue(XmlNode xmlNode, string sElement)
    {
      if (xmlNode != null && !string.IsNullOrEmpty(sElement) && xmlNode.SelectSingleNode(sElement) != null)
      {
        // Only '1', or 'true' in any letter case, counts as true. 'yes', padded text or a missing
        // node all give false.
        if (xmlNode.SelectSingleNode(sElement).InnerText == "1" || xmlNode.SelectSingleNode(sElement).InnerText.ToLower() == "true")
        {
          return true;
        }
      }

      return false;

    }

    //************************************
    public static int GetIntXmlValue(XmlNode xmlNode, string sElement)
    {
      if (xmlNode != null && xmlNode.SelectSingleNode(sElement) != null)
      {
        int result = 0;

        // Commas become dots, and parsing uses en-US with NumberStyles.Any. So '12,00' parses to
        // 12, while '1,5' becomes '1.5', which has a nonzero fraction, fails as an int and yields
        // 0.
        if (int.TryParse(xmlNode.SelectSingleNode(sElement).InnerText.Replace(",", "."), System.Globalization.NumberStyles.Any, new System.Globalization.CultureInfo("en-US"), out result))
        {
          return result;
        }
      }

      return 0;
    }

    //************************************
    public static int GetIntXmlValue(XmlDocument doc, string sElement)
    {

      if (doc != null && doc.DocumentElement != null)
      {
        return GetIntXmlValue(doc.DocumentElement, sElement);
      }

      return 0;

    }

    //************************************
    public static decimal GetDecimalXmlValue(XmlNode xmlNode, string sElement)
    {
      if (xmlNode != null && xmlNode.SelectSingleNode(sElement) != null)
      {

        // Goes through StringToNumeric, which accepts either decimal separator and never throws.
        return StringToNumeric(xmlNode.SelectSingleNode(sElement).InnerText);

      }

      return 0;

    }

    //************************************
    public static decimal GetDecimalXmlValue(XmlDocument doc, string sElement)
    {

      if (doc != null && doc.DocumentElement != null)
      {
        return GetDecimalXmlValue(doc.DocumentElement, sElement);
      }

      return 0;

    }

    //************************************
    public static string GetStringXmlAttributeById(XmlDocument xmlDocument, string xPath, string IdAttribute, string IdValue, string Attribute)
    {
      // Any empty argument returns an empty string without searching.
      if (xmlDocument != null && !string.IsNullOrEmpty(xPath) && !string.IsNullOrEmpty(IdAttribute) && !string.IsNullOrEmpty(Attribute) && !string.IsNullOrEmpty(IdValue))
      {
        // Scans the nodes matched by xPath, relative to the root, in document order. The first
        // node whose IdAttribute exactly equals IdValue (case-sensitive) and that also has
        // Attribute wins.
        foreach (XmlNode xmlNode in xmlDocument.DocumentElement.SelectNodes(xPath))
        {
          if (xmlNode.Attributes[IdAttribute] != null && xmlNode.Attributes[Attribute] != null && xmlNode.Attributes[IdAttribute].Value == IdValue)
          {
            return xmlNode.Attributes[Attribute].Value;
          }

        }
      }
      return string.Empty;
    }

    //************************************
    public static string NumericToHhMM(string num)
    {
      // The text goes through StringToNumeric first, so '1,5' and '1.5' are both one and a half
      // hours.
      return NumericToHhMM(MyUtility.StringToNumeric(num));
    }

    //************************************
    public static string NumericToHhMM(decimal num)
    {

      bool isNegative = false;

      // The sign is taken off here and later written as a '- ' prefix in front of the formatted
      // time.
      if (num < 0)
      {
        isNegative = true;
        num = num * -1;
      }

      // Decimal hours become a TimeSpan through double; for example, 1.75 gives 1 h 45 min.
      TimeSpan remainder = TimeSpan.FromHours((double)num);

      // Whole hours come from TotalHours, so values over 24 keep counting hours instead of rolling
      // into days. The fractional part becomes a new span whose minutes are formatted, so 27.5
      // gives '27:30'.
      double hh = Math.Floor(remainder.TotalHours);
      remainder = TimeSpan.FromHours(remainder.TotalHours - Math.Floor(remainder.TotalHours));

      // Hours under 10 are padded to two digits: 7.25 gives '07:15', and -0.5 gives '- 00:30'.
      if (hh < 10)
      {
        return (isNegative ? "- " : "") + StringExtensions.Right("00" + hh.ToString(), 2) + ":" + remainder.ToString("mm");
      }
      else
      {
        return (isNegative ? "- " : "") + hh.ToString() + ":" + remainder.ToString("mm");
      }

    }

    //************************************
    public static int GetMinutesFromDateTime(string sDt, bool End)
    {

      // Minutes since midnight of the parsed time. An unparsable string becomes the year-1900 date
      // at 00:00, which gives 0.
      DateTime dt = MyUtility.StringToDateTime(sDt);

      int iMinutes = dt.Hour * 60 + dt.Minute;

      // With End set, a time of 00:00 counts as the end of the day, 1440 minutes, so a range
      // ending at midnight covers the whole day.
      if (End && iMinutes == 0)
      {
        return 24 * 60;
      }

      return iMinutes;

    }

    //************************************
    public static string NumericToDdHhMM(string num)
    {
      return NumericToDdHhMM(MyUtility.StringToNumeric(num));
    }

    //************************************
    public static string NumericToDdHhMM(decimal num)
    {

      bool isNegative = false;

      if (num < 0)
      {
        isNegative = true;
        num = num * -1;
      }

      // Formats days:hours:minutes, with days padded to at least two digits: 27.5 gives
      // '01:03:30'.
      TimeSpan remainder = TimeSpan.FromHours((double)num);
      return (isNegative ? "- " : "") + remainder.ToString("dd\\:hh\\:mm");

    }

    //************************************
    public static decimal StringToNumeric(object Source)
    {
      // The object's ToString feeds the string parser. A null object throws here, before any
      // parsing.
      return StringToNumeric(Source.ToString());
    }

    //************************************
    public static decimal StringToNumeric(string sSource)
    {
      // Null, empty or rejected text all give 0, and the try/catch means this method never throws.
      if (string.IsNullOrEmpty(sSource))
      {
        return 0;
      }
      try
      {

        sSource = sSource.Trim();
        // Non-breaking spaces used as thousands separators are dropped. Ordinary spaces inside the
        // number remain, and the final parse rejects them.
        sSource = sSource.Replace("\u00A0", "");//non-breaking space

        // The suffixes ',-' and ',=' mark a whole amount, so every separator is dropped: '1.250,-'
        // becomes '1250'.
        if (sSource.Contains(",-") || sSource.Contains(",="))
        {
          sSource = sSource.Replace(",-", "").Replace(",=", "").Replace(".", "").Replace(",", "");
        }

        // When both separators appear, the one that occurs last is the decimal point and the other
        // is removed: '1.234,5' becomes '1234,5', and '1,234.5' becomes '1234.5'.
        if (sSource.Contains(",") && sSource.Contains("."))
        {
          sSource = sSource.LastIndexOf(",") > sSource.LastIndexOf(".") ? sSource.Replace(".", "") : sSource.Replace(",", "");
        }

        // A lone comma is read as the decimal point, so '12,5' gives 12.5 and '1,234' gives 1.234.
        sSource = sSource.Replace(",", ".");

        decimal resUsd;
        // Invariant culture with NumberStyles.Any also accepts a sign, parentheses, an exponent
        // and leading or trailing whitespace.
        if (decimal.TryParse(sSource, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out resUsd))
        {
          return resUsd;
        }

        return 0;

      }
      catch
      {
        return 0;
      }
    }

    //************************************
    public static string StringToNumericToString(string sSource)
    {
      // Normalizes to dot-decimal text without spaces. decimal.ToString uses the current culture,
      // so a comma it produces is turned back into a dot, e.g. 12.5.
      return StringToNumeric(sSource).ToString().Replace(",", ".").Replace(" ", "");
    }

    public static string StringToNumericToString(decimal source)
    {
      return StringToNumeric(source.ToString()).ToString().Replace(",", ".").Replace(" ", "");
    }

    //************************************
    public static int StringToInt(string sSource)
    {
      if (string.IsNullOrEmpty(sSource))
      {
        return 0;
      }

      // The cast truncates toward zero: '7,9' gives 7 and '-7,9' gives -7. A value outside the int
      // range throws OverflowException.
      return (int)MyUtility.StringToNumeric(sSource);

    }

    //************************************
    public static DateTime StringToDateTime(string sSource)
    {

      if (sSource != null && !string.IsNullOrEmpty(sSource))
      {
        // Every failing path ends at the year-1900 value, which means "no date". Parsed results
        // earlier than that are rejected the same way.
        DateTime dt = new DateTime(1900, 1, 1);

        string[] sFormatsCZ = new string[] { "dd.MM.yyyy",
                                             "dd.MM.yyyy HH:mm",
                                             "dd.MM.yyyy HH:mm:ss",
                                             "dd.MM.yyyy HH:mm:ss.fff",
                                             "d.M.yyyy",
                                             "d.M.yyyy HH:mm",
                                             "d.M.yyyy HH:mm:ss",
                                             "d.M.yyyy HH:mm:ss.fff"
                                           };

        string[] sFormatsEN = new string[] { "yyyy-MM-dd",
                                             "yyyy-MM-dd HH:mm",
                                             "yyyy-MM-dd HH:mm:ss",
                                             "yyyy-MM-dd HH:mm:ss.fff",
                                             "yyyy-M-d",
                                             "yyyy-M-d HH:mm",
                                             "yyyy-M-d HH:mm:ss",
                                             "yyyy-M-d HH:mm:ss.fff"
                                           };

        string[] sFormatsShortEN = new string[] { "yyyyMMddHHmm",
                                                  "yyyyMMddHHmmss",
                                                  "yyyyMMddHHmmssfff"
                                                };

        // The format list is chosen by the input's shape. Any '-' selects the year-first patterns.
        // No '.', '-' or space selects the compact digit patterns. Anything else uses the
        // day-first dotted patterns.
        string[] sFormats = sFormatsCZ;

        if (sSource.IndexOf("-") >= 0)
        {
          sFormats = sFormatsEN;
        }
        else if (sSource.IndexOf(".") < 0 && sSource.IndexOf("-") < 0 && sSource.IndexOf(" ") < 0)
        {
          sFormats = sFormatsShortEN;
        }

        // If TryParseExact fails, dt is left as DateTime.MinValue, which fails the year-1900 check
        // below.
        DateTime.TryParseExact(sSource,
                                 sFormats,
                                 System.Globalization.CultureInfo.InvariantCulture,
                                 System.Globalization.DateTimeStyles.None, out dt);

        if (dt >= new DateTime(1900, 1, 1))
        {
          return dt;
        }

        // Culture-dependent fallback for shapes not in the lists, such as other separators or
        // month names.
        DateTime.TryParse(sSource, out dt);

        if (dt >= new DateTime(1900, 1, 1))
        {
          return dt;
        }

        // Eight characters read by position as yyyyMMdd. It is needed because the compact list
        // starts at yyyyMMddHHmm, so a date-only compact value is not matched above.
        if (!string.IsNullOrEmpty(sSource) && sSource.Length == 8)
        {
          try
          {
            int ii = StringToInt(sSource.Substring(0, 4));
            int mm = StringToInt(sSource.Substring(4, 2));
            int dd = StringToInt(sSource.Substring(6, 2));

            DateTime result = new DateTime(ii, mm, dd);
            if (result >= new DateTime(1900, 1, 1))
            {
              return result;
            }
          }
          catch
          {
            // An invalid month or day makes the DateTime constructor throw, and that maps to the
            // default.
            return new DateTime(1900, 1, 1);
          }
        }
        else if (!string.IsNullOrEmpty(sSource) && sSource.Length == 10 && sSource.Contains("."))
        {
          try
          {
            // Ten characters containing dots are read by position as dd.MM.yyyy.
            int ii = StringToInt(sSource.Substring(6, 4));
            int mm = StringToInt(sSource.Substring(3, 2));
            int dd = StringToInt(sSource.Substring(0, 2));

            DateTime result = new DateTime(ii, mm, dd);
            if (result >= new DateTime(1900, 1, 1))
            {
              return result;
            }
          }
          catch
          {
            return new DateTime(1900, 1, 1);
          }
        }

      }

      return new DateTime(1900, 1, 1);

    }

    //************************************
    public static string GetItem(string sSource, int iItem)
    {
      // The default separator is '|'.
      return GetItem(sSource, iItem, "|");
    }

    //************************************
    public static string GetItem(string sSource, int iItem, string sSeparator)
    {

      if (!string.IsNullOrEmpty(sSource))
      {

        // Without the separator, the whole string is returned whatever the index.
        if (!sSource.Contains(sSeparator))
        {
          return sSource;
        }

        string[] items = sSource.Split(new string[] { sSeparator }, StringSplitOptions.None);

        // The index is 1-based: GetItem("a|b|c", 2) gives "b". An index past the last item gives
        // an empty string.
        if (items.Length > iItem - 1)
        {
          return items[iItem - 1];
        }
      }

      return string.Empty;
    }

    //************************************
    public static string GenPassword(int iPassLength)
    {
      // The alphabet leaves out lowercase 'l' and uppercase 'I' and includes '!' and '*'.
      string allowedChars = "abcdefghijkmnopqrstuvwxyzABCDEFGHJKLMNOPQRSTUVWXYZ0123456789!*";

      return GenRandCode(iPassLength, allowedChars);

    }

    //************************************
    public static string GenRandomChars(int len)
    {
      return GenRandCode(len, "abcdefghijkmnopqrstuvwxyz");
    }

    //************************************
    public static string GenRandCode(int iCodeLength, string _allowedChars)
    {
      char[] chars = new char[iCodeLength];

      for (int i = 0; i < iCodeLength; ++i)
      {
        // RandomNumberGenerator.GetInt32 draws uniformly, so each allowed character is equally
        // likely at each position.
        chars[i] = _allowedChars[RandomNumberGenerator.GetInt32(_allowedChars.Length)];
      }

      return new string(chars);
    }

    //************************************
    public static string GenRandomDigits(int length)
    {
      string result = string.Empty;

      for (int i = 0; i < length; i++)
      {
        // Each position is an independent digit from 0 to 9, so leading zeros can occur. The
        // result is text, not a number.
        result += RandomNumberGenerator.GetInt32(10).ToString();
      }

      return result;
    }

    //************************************
    public static string RelativeDate(DateTime theDate)
    {

      // Thresholds are in seconds. The loop takes the first one above the elapsed time, so keys
      // are added in ascending order, and a Dictionary with no removals enumerates them in that
      // order.
      Dictionary<long, string> thresholds = new Dictionary<long, string>();
      int minute = 60;
      int hour = 60 * minute;
      int day = 24 * hour;
      thresholds.Add(60, "{0} sec ago");
      thresholds.Add(minute * 2, "a min ago");
      thresholds.Add(45 * minute, "{0} min ago");
      thresholds.Add(120 * minute, "an hour ago");
      thresholds.Add(day, "{0} hours ago");
      thresholds.Add(day * 2, "yesterday");
      thresholds.Add(day * 30, "{0} days ago");
      thresholds.Add(day * 365, "{0} months ago");
      thresholds.Add(long.MaxValue, "{0} years ago");
      // A tick is 100 ns, so dividing by 10,000,000 gives whole seconds elapsed. A future date
      // gives a negative count and falls into the first bucket.
      long since = (DateTime.Now.Ticks - theDate.Ticks) / 10000000;
      foreach (long threshold in thresholds.Keys)
      {
        if (since < threshold)
        {
          TimeSpan t = new TimeSpan(DateTime.Now.Ticks - theDate.Ticks);
          string timeAgo = thresholds[threshold];

          // The number shown comes from the TimeSpan's own components, not from the bucket. 90
          // minutes gives 'an hour ago', 5 hours gives '5 hours ago', 40 days gives '1 months ago'
          // and 400 days gives '1 years ago'.
          int iCount = t.Days >= 365 ? t.Days / 365 :
              t.Days >= 30 ? t.Days / 30 :
              t.Days > 0 ? t.Days :
              t.Hours > 0 ? t.Hours :
              t.Minutes > 0 ? t.Minutes :
              t.Seconds > 0 ? t.Seconds :
              0;
          return string.Format(timeAgo, iCount.ToString());
        }
      }
      return "";
    }

    //************************************
    public static string RemoveDiacritics(string sSource)
    {

      // FormD splits accented letters into a base letter plus combining marks, and the marks are
      // skipped below, so 'č' becomes 'c'.
      sSource = sSource.Normalize(NormalizationForm.FormD);
      StringBuilder sb = new StringBuilder();

      for (int ich = 0; ich < sSource.Length; ich++)
      {
        if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(sSource[ich]) != System.Globalization.UnicodeCategory.NonSpacingMark)
        {
          sb.Append(sSource[ich]);
        }
      }

      return sb.ToString();

    }

    //************************************
    public static string GetHttpStatusCodeDescription(string s)
    {

      // Keeps only the text before the first line break.
      if (s.Contains(Environment.NewLine))
      {
        s = s.Substring(0, s.IndexOf(Environment.NewLine));
      }

      s = RemoveDiacritics(s);
      // The UTF-8 round trip turns unpaired surrogate characters into U+FFFD. All other text comes
      // back unchanged.
      s = Encoding.UTF8.GetString(Encoding.UTF8.GetBytes(s));

      return s;

    }

    //************************************
    public static XmlDocument RemoveAllNamespaces(string xml)
    {
      var xmlDocument = new XmlDocument();
      xmlDocument.LoadXml(xml);

      return RemoveAllNamespaces(xmlDocument);
    }

    //************************************
    public static XmlDocument RemoveAllNamespaces(XmlDocument xmlDocument)
    {

      XmlDocument result = new XmlDocument();

      try
      {
        // Works on an XDocument copy. Namespace declaration attributes are removed and every
        // element is renamed to its local name, so <p:a xmlns:p='u'> becomes <a>.
        XDocument xDoc = XDocument.Parse(xmlDocument.OuterXml);

        xDoc.Descendants().Attributes().Where(a => a.IsNamespaceDeclaration).Remove();
        foreach (var el in xDoc.Descendants())
        {
          el.Name = el.Name.LocalName;
        }

        result.LoadXml(xDoc.ToString());
        xDoc = null;

        return result;

      }
      catch
      { }

      // On any failure an empty XmlDocument with no root element is returned, so DocumentElement
      // can be null for callers.
      return result;

    }

    //************************************
    public static XDocument ConvertXmlDocumentToXDocument(XmlDocument xmlDoc)
    {
      using (XmlNodeReader nodeReader = new XmlNodeReader(xmlDoc))
      {
        // Positions the reader on the root element before loading the XDocument from it.
        nodeReader.MoveToContent();
        return XDocument.Load(nodeReader);
      }
    }

    //************************************
    public static string GetJsonFromXml_and_ParseDataTypes(XmlDocument doc, bool formated, bool WithoutRoot)
    {

      // Serializes the whole document with the root, then retypes string values according to
      // marker text in each value's JSON path. For example, "5" under qty_json_always_integer
      // becomes the number 5.
      JObject result = JObject.Parse(JsonConvert.SerializeXmlNode(doc, Newtonsoft.Json.Formatting.None));
      // Only string values are visited. A marker on an element name appears in the path of every
      // value beneath it, so one marked element affects all its descendant strings.
      foreach (JValue jvalue in result.Descendants().OfType<JValue>().Where(v => v.Type == JTokenType.String))
      {
        long valueLong;
        // Integer markers parse as long. Text that fails stays a string.
        if (jvalue.Path.Contains("_json_always_integer") && long.TryParse((string)jvalue, out valueLong))
        {
          jvalue.Value = valueLong;
        }
        else if (jvalue.Path.Contains("_json_always_bool"))
        {
          // Becomes true when StringExtensions.ContainsAny finds '1', 'true', 'yes' or 'ano' in
          // the lowercased text, otherwise false. The value always ends up a boolean.
          bool valueBoolean = StringExtensions.ContainsAny(((string)jvalue).ToString().ToLower(), new string[] { "1", "true", "yes", "ano" });
          jvalue.Value = valueBoolean;
        }
        else if (jvalue.Path.Contains("_json_always_decimal") && double.TryParse((string)jvalue, out var valueDouble))
        {
          // Decimal markers try double first, using the current culture, and reach the decimal
          // branch below only when that parse fails.
          jvalue.Value = valueDouble;
        }
        else if (jvalue.Path.Contains("_json_always_decimal") && decimal.TryParse((string)jvalue, out var valueDecimal))
        {
          jvalue.Value = valueDecimal;
        }
        else if (jvalue.Path.Contains("_json_null") && (jvalue.Value.ToString() == "null" || (jvalue) == null || string.IsNullOrEmpty(jvalue.Value.ToString())))
        {
          // Null markers turn an empty value or the literal text 'null' into JSON null.
          jvalue.Value = null;
        }
      }

      // A serialized declaration shows up as a leading ?xml property, so Last still picks the root
      // element's property. WithoutRoot takes that property's value; otherwise the property itself
      // is written out.
      string jsonString = WithoutRoot ? result?.Last?.FirstOrDefault()?.ToString(Newtonsoft.Json.Formatting.None) : result?.Last?.ToString(Newtonsoft.Json.Formatting.None);

      // Same empty-object rule as XmlToJson: "[{}]" becomes "[]".
      if (jsonString.Contains("[{}]"))
      {
        jsonString = jsonString.Replace("[{}]", "[]");
      }

      if (formated)
      {
        jsonString = GetPrettyJson(jsonString);
      }

      return jsonString;

    }

    //************************************
    public static System.Xml.XmlNode MakeXPath(System.Xml.XmlDocument doc,
                                             string xpath,
                                            string Extension)
    {

      // Starts the walk with the document node itself as parent.
      return MakeXPath(doc, doc, xpath, Extension);

    }

    //************************************
    public static System.Xml.XmlNode MakeXPath(System.Xml.XmlDocument doc,
                                              System.Xml.XmlNode parent,
                                              string xpath,
                                              string Extension)
    {

      // The path is split on '/' after trimming slashes at either end. Each call handles the first
      // segment and recurses on the rest, and the recursion ends when the remaining path is empty.
      string[] elementNames = xpath.Trim('/').Split('/');
      string currentElementName = elementNames.First();

      if (string.IsNullOrEmpty(currentElementName))
      {
        return parent;
      }

      string currentElementNameUpper = currentElementName.ToUpper();

      string sExtension = Extension;

      // With #SUB_SEL; in Extension, per-element directives are looked up under SUB_SEL_ plus the
      // upper-cased element name.
      if (sExtension.Contains("#SUB_SEL;"))
      {
        currentElementNameUpper = "SUB_SEL_" + currentElementNameUpper;
      }

      // If Extension holds a directive block for this element, in the form #NAME=...; or
      // #NAME_BEGIN;...#NAME_END;, only that block's content is used for the NS and PREFIX lookups
      // below.
      if (sExtension.Contains("#" + currentElementNameUpper + "=") || sExtension.Contains("#" + currentElementNameUpper + "_BEGIN;"))
      {
        sExtension = MyStringExtensions.GetDirective(sExtension, currentElementNameUpper);
      }

      var pNS = parent.NamespaceURI;
      // These are plain substring tests for 'NS', 'ATTRIBUTE' and 'PREFIX' made before
      // GetDirective is asked for the value.
      var pathNS = sExtension.Contains("NS") ? MyStringExtensions.GetDirective(sExtension, "NS") : string.Empty;
      var pathNSATTRIBUTE = sExtension.Contains("ATTRIBUTE") ? MyStringExtensions.GetDirective(sExtension, "ATTRIBUTE") : string.Empty;

      // Namespace choice: #NO_NS forces no namespace, an NS directive sets one, and otherwise the
      // parent's namespace is inherited, so new children stay in the document's default namespace.
      if (sExtension.Contains("#NO_NS"))
      {
        pNS = string.Empty;
      }
      else if (!string.IsNullOrEmpty(pathNS))
      {
        pNS = pathNS;
      }

      var elementPrefix = sExtension.Contains("PREFIX") ? MyStringExtensions.GetDirective(sExtension, "PREFIX") : string.Empty;
      // A child selected by the segment as an XPath step is reused, otherwise a new element is
      // appended. The step has no namespace manager, so it only matches children in no namespace.
      XmlNode currentNode = parent.SelectSingleNode(currentElementName);

      if (currentNode == null)
      {
        currentNode = parent.AppendChild(doc.CreateElement(elementPrefix, currentElementName, pNS));
      }

      // The remaining segments are joined again and handed to the recursive call, which receives
      // the original Extension rather than the narrowed sExtension.
      string nextNode = string.Join("/", elementNames.Skip(1).ToArray());
      return MakeXPath(doc, currentNode, nextNode, Extension);

    }

    //************************************
    public static bool FileNameIsLikeMask(string FileName, string FileMask)
    {
      // Converts the wildcard mask to a regex: '.' is literal, '*' is any run and '?' is one
      // character. The regex is unanchored and case-sensitive, so '*.txt' also matches
      // 'a.txt.bak'.
      Regex regex = new Regex(FileMask.Replace(".", "[.]").Replace("*", ".*").Replace("?", "."));
      return regex.IsMatch(FileName);
    }

    //************************************
    public static byte[] StreamToByte(Stream sourceStream)
    {
      using (MemoryStream ms = new MemoryStream())
      {
        // Copies from the stream's current position to its end.
        sourceStream.CopyTo(ms);
        return ms.ToArray();
      }

    }

    //************************************
    public static void GetFileNameAndDataFromXml(XmlDocument resXml, ref string fileName, ref string fileData)
    {
      string Content = string.Empty;
      // Computes the content type through the full overload and discards it.
      GetFileNameAndDataFromXml(resXml, ref fileName, ref fileData, ref Content);

    }

    //************************************
    public static void GetFileNameAndDataFromXml(XmlDocument resXml, ref string fileName, ref string fileData, ref string Content)
    {

      // Several element names under the root are tried in turn, and the first non-empty value
      // wins. The file name, the data and the content type each have their own list.
      fileName = GetStringXmlValue(resXml.DocumentElement, "n_filename");
      if (string.IsNullOrEmpty(fileName))
      {
        fileName = GetStringXmlValue(resXml.DocumentElement, "o_filename");
      }

      if (string.IsNullOrEmpty(fileName))
      {
        fileName = GetStringXmlValue(resXml.DocumentElement, "filename");
      }

      if (string.IsNullOrEmpty(fileName))
      {
        fileName = GetStringXmlValue(resXml.DocumentElement, "file_name");
      }

      //data in hex
      fileData = GetStringXmlValue(resXml.DocumentElement, "report_data");

      if (string.IsNullOrEmpty(fileData))
      {
        fileData = GetStringXmlValue(resXml.DocumentElement, "data");
      }
      if (string.IsNullOrEmpty(fileData))
      {
        fileData = GetStringXmlValue(resXml.DocumentElement, "hexa");
      }
      if (string.IsNullOrEmpty(fileData))
      {
        fileData = GetStringXmlValue(resXml.DocumentElement, "file_data");
      }
      if (string.IsNullOrEmpty(fileData))
      {
        fileData = GetStringXmlValue(resXml.DocumentElement, "hexa_data");
      }
      if (string.IsNullOrEmpty(fileData))
      {
        fileData = GetStringXmlValue(resXml.DocumentElement, "h_file");
      }
      if (string.IsNullOrEmpty(fileData))
      {
        fileData = GetStringXmlValue(resXml.DocumentElement, "pdf_merged_data");
      }

      //data in base64
      if (string.IsNullOrEmpty(fileData))
      {
        // Found only when no hex element was present. The base64 value is converted to uppercase
        // hex, so fileData is always hex text. An empty value gives empty hex and the next name is
        // tried. Malformed base64 throws FormatException to the caller.
        fileData = GetStringXmlValue(resXml.DocumentElement, "base64_data");
        fileData = ByteToHex(Convert.FromBase64String(fileData));
      }

      if (string.IsNullOrEmpty(fileData))
      {
        fileData = GetStringXmlValue(resXml.DocumentElement, "base64");
        fileData = ByteToHex(Convert.FromBase64String(fileData));
      }


      //content type
      Content = GetStringXmlValue(resXml.DocumentElement, "content");

      if (string.IsNullOrEmpty(Content))
      {
        Content = GetStringXmlValue(resXml.DocumentElement, "content_type");
      }


      // The MIME type is derived from the file name only when no content element supplied one.
      if (string.IsNullOrEmpty(Content) && !string.IsNullOrEmpty(fileName))
      {
        Content = SimpleMappingHelper.GetMimeMapping(fileName);
      }

    }

    //************************************
    public static bool FilesAreEqual_OneByte(Stream fiFirst, Stream fiSecond)
    {

      // Compares from each stream's current position, checking lengths first. Both streams are
      // left advanced past what was read.
      if (fiFirst.Length != fiSecond.Length)
      {
        return false;
      }

      for (long i = 0; i < fiFirst.Length; i++)
      {

        // ReadByte returns -1 at the end of a stream, so a short read also counts as a mismatch.
        if (fiFirst.ReadByte() != fiSecond.ReadByte())
        {
          return false;
        }

      }

      return true;

    }
    //************************************
    public static bool FilesAreEqual_OneByte(string first, string second)
    {

      // If either file is missing the result is false, not an exception.
      if (System.IO.File.Exists(first) && File.Exists(second))
      {
        FileInfo fi1 = new FileInfo(first);
        FileInfo fi2 = new FileInfo(second);

        return fi1 != null && fi2 != null && FilesAreEqual_OneByte(fi1, fi2);

      }

      return false;

    }


    //************************************
    public static bool FilesAreEqual_OneByte(FileInfo fiFirst, FileInfo fiSecond)
    {

      if (fiFirst.Length != fiSecond.Length)
      {
        return false;
      }

      using (var fs1 = fiFirst.OpenRead())
        using (var fs2 = fiSecond.OpenRead())
        {
          // Reads one byte at a time through each FileStream's internal buffer and stops at the
          // first difference.
          for (var i = 0; i < fiFirst.Length; i++)
          {
            if (fs1.ReadByte() != fs2.ReadByte())
            {
              return false;
            }
          }
        }

      return true;

    }

    //************************************
    public static string ByteToHex(byte[] bHex)
    {
      return ByteArrayToHexViaLookup32(bHex);
    }

    //************************************
    public static string ByteToBase64(byte[] b)
    {
      return Convert.ToBase64String(b);
    }

    //************************************
    private static readonly uint[] _lookup32 = CreateLookup32();

    //************************************
    private static uint[] CreateLookup32()
    {
      // Each entry packs the two uppercase hex digits of its index, the first character in the low
      // 16 bits and the second in the high 16 bits. For example, index 171 (0xAB) holds 'A' | 'B'
      // << 16.
      var result = new uint[256];

      for (int i = 0; i < 256; i++)
      {
        string s = i.ToString("X2");
        result[i] = ((uint)s[0]) + ((uint)s[1] << 16);
      }

      return result;
    }

    //************************************
    public static string ByteArrayToHexViaLookup32(byte[] bytes)
    {

      var lookup32 = _lookup32;
      // Two characters per byte, unpacked from the table without per-byte formatting. The output
      // is uppercase, so {0x0F, 0xA0} gives "0FA0".
      var result = new char[bytes.Length * 2];
      for (var i = 0; i < bytes.Length; i++)
      {
        var val = lookup32[bytes[i]];
        result[2 * i] = (char)val;
        result[2 * i + 1] = (char)(val >> 16);
      }

      return new string(result);
    }

    //************************************
    public static string CreateSEOFriendlyName(string str)
    {

      int kk;
      char[] chars = str.ToCharArray();

      for (int zw = 0; zw < chars.Length; zw++)
      {
        kk = Convert.ToInt32(chars[zw]);

        // Keeps ASCII digits, uppercase and lowercase ASCII letters, and code points above 10240
        // and below 55204. Every other character, spaces and punctuation included, becomes '-', so
        // "a b!" gives "a-b-".
        if ((kk > 47 && kk < 58) || (kk > 64 && kk < 91) || (kk > 96 && kk < 123) || (kk > 10240 && kk < 55204))
        {
        }
        else
        {
          chars[zw] = '-';
        }

      }

      return new String(chars);
    }

    //************************************
    public static byte[] GetBytes(string hexString)
    {

      // Empty input returns null, not an empty array.
      if (string.IsNullOrEmpty(hexString))
      {
        return null;
      }

      // Builds Length/2 bytes from consecutive character pairs, so an odd trailing character is
      // ignored: "ABC" gives {0xAB}.
      byte[] _Result = new byte[hexString.Length / 2];
      string _Temp;
      int x = 0;

      for (int i = 0; i < _Result.Length; i++)
      {
        _Temp = hexString[x] + "" + hexString[x + 1];
        _Result[i] = HexToByte(_Temp);
        x = x + 2;
      }

      return _Result;

    }

    //************************************
    public static Byte HexToByte(string hex)
    {

      if (hex.Length > 2 || hex.Length <= 0)
      {
        throw new ArgumentException("hex must be 1 or 2 characters in length");
      }

      // Non-hex characters make byte.Parse throw FormatException.
      return byte.Parse(hex, System.Globalization.NumberStyles.HexNumber);

    }

    //************************************
    public static byte[] HexToByteArray(string hex)
    {
      // Blank or odd-length input returns an empty array rather than throwing. Invalid hex digits
      // still make Convert.ToByte throw FormatException.
      if (string.IsNullOrWhiteSpace(hex))
      {
        return Array.Empty<byte>();
      }
      if (hex.Length % 2 != 0)
      {
        return Array.Empty<byte>();
      }
      var numberChars = hex.Length / 2;
      var bytes = new byte[numberChars];

      for (int i = 0; i < numberChars; i++)
      {
        bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
      }
      return bytes;
    }

    //************************************
    public static string StringToHex(string Data)
    {
      if (string.IsNullOrEmpty(Data))
      {
        return string.Empty;
      }

      // Encoding.Default is UTF-8 on .NET Core and later, and the system ANSI code page on .NET
      // Framework, so the hex depends on the runtime. HexToString uses the same encoding to
      // reverse it.
      byte[] ba = System.Text.Encoding.Default.GetBytes(Data);
      var hexString = new StringBuilder(ba.Length * 2);
      foreach (byte b in ba)
      {
        hexString.AppendFormat("{0:X2}", b);
      }

      return hexString.ToString();
    }

    //************************************
    public static string HexToString(string Data)
    {
      try
      {
        // An odd length makes the last Substring throw. That error, like any other, yields an
        // empty string.
        int NumberChars = Data.Length;
        byte[] bytes = new byte[NumberChars / 2];
        for (int i = 0; i < NumberChars; i += 2)
          bytes[i / 2] = Convert.ToByte(Data.Substring(i, 2), 16);
        return Encoding.Default.GetString(bytes);
      }
      catch (Exception e)
      {
      }

      return string.Empty;
    }

    //************************************
    public static string HexToStringByByte(string Data)
    {
      try
      {
        byte[] bytes = HexToByteArray(Data);
        // ASCII decoding turns every byte above 0x7F into '?'.
        return Encoding.ASCII.GetString(bytes);

      }
      catch (Exception e)
      {

      }

      return string.Empty;
    }

    //************************************
    public static string HexToStringUTF8(string Data)
    {
      try
      {
        int NumberChars = Data.Length;
        byte[] bytes = new byte[NumberChars / 2];
        for (int i = 0; i < NumberChars; i += 2)
          bytes[i / 2] = Convert.ToByte(Data.Substring(i, 2), 16);
        return Encoding.UTF8.GetString(bytes);
      }
      catch (Exception e)
      {
      }

      return string.Empty;
    }

    //************************************
    public static string Base64ToStringUTF8(string base64)
    {
      try
      {

        // Decodes through hex and back to UTF-8 text. Malformed base64 returns null, while the hex
        // helpers return an empty string on failure.
        return HexToStringUTF8(MyUtility.ByteToHex(Convert.FromBase64String(base64)));

      }
      catch
      {
        return null;
      }
    }

    //************************************
    public static string Base64ToHex(string fileData)
    {
      // BitConverter writes "AB-CD"; removing the dashes gives the same uppercase hex as
      // ByteToHex.
      return BitConverter.ToString(Convert.FromBase64String(fileData)).Replace("-", string.Empty);
    }

    //************************************
    public static byte[] GetBytesFromBase64(string base64)
    {
      try
      {
        return Convert.FromBase64String(base64);
      }
      catch
      {

        try
        {
          // The retry HTML-decodes the text first, so a value carrying entities such as '&#43;'
          // for '+' decodes. If both attempts fail the result is null.
          base64 = WebUtility.HtmlDecode(base64);
          return Convert.FromBase64String(base64);
        }
        catch
        {
          return null;
        }
      }
    }

    //************************************
    public static IDictionary<string, byte[]> UnZipFileToFiles(byte[] zippedBuffer)
    {

      // Keys are entry names without their folder paths, so two entries with the same file name in
      // different folders make Add throw ArgumentException.
      IDictionary<string, byte[]> output = new ConcurrentDictionary<string, byte[]>();

      using (var zippedStream = new MemoryStream(zippedBuffer))
      {
        using (var archive = new System.IO.Compression.ZipArchive(zippedStream))
        {
          foreach (var entry in archive.Entries)
          {
            if (entry == null)
            {
              continue;
            }
            // Gets the stream of the archived file
            using (var unzippedEntryStream = entry.Open())
            {
              using (var ms = new MemoryStream())
              {
                // Copy the unzipped stream to memory stream
                unzippedEntryStream.CopyTo(ms);
                byte[] unzippedArray = ms.ToArray();
                // Each entry is fully decompressed into memory, so the output holds the whole
                // archive's content at once.
                output.Add(entry.Name, unzippedArray);
              }
            }
          }

          return output;
        }
      }

    }

    //************************************
    public static string GetUserFriendlyMessageFromISK(string ErrorMessage)
    {

      string UserFriendlyError = string.Empty;

      // Marker formats are tried in order and only the first that matches is used. A failure
      // inside a branch is swallowed, and if the result is still empty the full message is
      // returned at the end.
      if (ErrorMessage.Contains("#WEB_MESSAGE_BEGIN;") && ErrorMessage.Contains("#WEB_MESSAGE_END;"))
      {
        try
        {
          // Takes the content of a #WEB_MESSAGE_BEGIN;…#WEB_MESSAGE_END; block through
          // GetDirective.
          UserFriendlyError = MyStringExtensions.GetDirective(ErrorMessage, "WEB_MESSAGE");
        }
        catch
        { }
      }
      else if (ErrorMessage.Contains("#ERR_BEGIN;") && ErrorMessage.Contains("#ERR_END;"))
      {
        try
        {
          UserFriendlyError = MyStringExtensions.GetDirective(ErrorMessage, "ERR");
        }
        catch
        { }

      }
      else if (ErrorMessage.Contains("sqlLastErrorText="))
      {
        // 17 is the length of 'sqlLastErrorText='. The text runs until the detail marker or,
        // failing that, the first CRLF.
        UserFriendlyError = ErrorMessage.Substring(ErrorMessage.IndexOf("sqlLastErrorText=") + 17);

        if (UserFriendlyError.IndexOf("\r\nsqlLastErrorDetail=") >= 1)
        {
          UserFriendlyError = UserFriendlyError.Substring(0, UserFriendlyError.IndexOf("\r\nsqlLastErrorDetail="));
        }
        else if (UserFriendlyError.Contains("\r\n"))
        {
          UserFriendlyError = UserFriendlyError.Substring(0, UserFriendlyError.IndexOf("\r\n"));
        }

      }
      else if (ErrorMessage.Contains(Environment.NewLine + "Info:" + Environment.NewLine))
      {
        try
        {
          // Keeps the text before the Info header, then only what follows the last '---' in it.
          UserFriendlyError = ErrorMessage.Substring(0, ErrorMessage.IndexOf(Environment.NewLine + "Info:" + Environment.NewLine));
          UserFriendlyError = UserFriendlyError.Substring(UserFriendlyError.LastIndexOf("---") + 3);
        }
        catch
        { }

      }
      else if (ErrorMessage.Contains(Environment.NewLine + "Informace pro DBA:" + Environment.NewLine))
      {
        try
        {
          UserFriendlyError = ErrorMessage.Substring(0, ErrorMessage.IndexOf(Environment.NewLine + "Informace pro DBA:" + Environment.NewLine));
        }
        catch
        { }

      }
      else if (ErrorMessage.Contains(Environment.NewLine + "Informace pro vývojáře:" + Environment.NewLine))
      {
        try
        {
          UserFriendlyError = ErrorMessage.Substring(0, ErrorMessage.IndexOf(Environment.NewLine + "Informace pro vývojáře:" + Environment.NewLine));
        }
        catch
        { }

      }
      else if (ErrorMessage.Contains("[SQL 50000]"))
      {

        try
        {
          // 12 is the length of '[SQL 50000] ', including the trailing space.
          UserFriendlyError = ErrorMessage.Substring(ErrorMessage.IndexOf("[SQL 50000] ") + 12);

          if (UserFriendlyError.Contains("#END_MESSAGE;"))
          {
            UserFriendlyError = UserFriendlyError.Substring(0, UserFriendlyError.IndexOf("#END_MESSAGE;"));
          }

          if (UserFriendlyError.Contains("MsSqlServerAdoNet."))
          {
            // Cuts at the driver marker, or otherwise at the first line break. If neither exists,
            // Substring throws, the catch swallows it, and the text after the SQL marker is kept.
            UserFriendlyError = UserFriendlyError.Substring(0, UserFriendlyError.IndexOf("MsSqlServerAdoNet."));
          }
          else
          {
            UserFriendlyError = UserFriendlyError.Substring(0, UserFriendlyError.IndexOf(Environment.NewLine));
          }

        }
        catch
        { }

      }
      else if (ErrorMessage.Contains("Vrácené XML obsahuje chybovou zprávu") && !ErrorMessage.Contains("Taltatia.Db.SqlException") && !ErrorMessage.Contains("System.Data.SqlClient.SqlException"))
      {

        if (ErrorMessage.Contains("MsSqlServerAdoNet"))
        {
          // The extra -2 also drops the two characters just before the driver marker.
          UserFriendlyError = ErrorMessage.Substring(0, ErrorMessage.IndexOf("MsSqlServerAdoNet") - 2);
        }
        else
        {
          UserFriendlyError = ErrorMessage;
        }

      }
      else if (ErrorMessage.Contains("Taltatia.Db.SqlException:"))
      {

        try
        {
          UserFriendlyError = ErrorMessage.Substring(ErrorMessage.IndexOf("Taltatia.Db.SqlException:") + 23);
          UserFriendlyError = UserFriendlyError.Substring(0, UserFriendlyError.IndexOf("System.Data.SqlClient.SqlException"));
        }
        catch
        { }

      }
      else if (ErrorMessage.Contains("DataSetQuery: Message(sql):"))
      {

        try
        {
          // 27 is the length of 'DataSetQuery: Message(sql):'. The text runs until the SqlClient
          // exception marker.
          UserFriendlyError = ErrorMessage.Substring(ErrorMessage.IndexOf("DataSetQuery: Message(sql):") + 27);
          UserFriendlyError = UserFriendlyError.Substring(0, UserFriendlyError.IndexOf("System.Data.SqlClient.SqlException"));
        }
        catch
        { }

      }
      else if (ErrorMessage.Contains("DataSetQuery:"))
      {

        try
        {
          // 13 is the length of 'DataSetQuery:'.
          UserFriendlyError = ErrorMessage.Substring(ErrorMessage.IndexOf("DataSetQuery:") + 13);
          UserFriendlyError = UserFriendlyError.Substring(0, UserFriendlyError.IndexOf("System.Data.SqlClient.SqlException"));
        }
        catch
        { }

      }
      else if (ErrorMessage.Contains("Taltatia.Db.SqlException:") && ErrorMessage.Contains("System.Data.SqlClient.SqlException"))
      {
        try
        {
          UserFriendlyError = ErrorMessage.Substring(ErrorMessage.IndexOf("Taltatia.Db.SqlException:") + 23);
          UserFriendlyError = UserFriendlyError.Substring(0, UserFriendlyError.IndexOf("System.Data.SqlClient.SqlException"));
        }
        catch
        { }

      }

      // An inline #ERR=…; form is unwrapped by removing the marker and every ';' in the text.
      if (UserFriendlyError.Contains("#ERR=") && UserFriendlyError.Contains(";"))
      {
        try
        {
          UserFriendlyError = UserFriendlyError.Replace("#ERR=", "").Replace(";", "");
        }
        catch
        { }
      }

      if (UserFriendlyError.StartsWith("Vrácené XML obsahuje chybovou zprávu:"))
      {
        try
        {
          // Skips the 37-character prefix checked above plus the character after it.
          UserFriendlyError = UserFriendlyError.Substring(38);
        }
        catch
        { }
      }

      if (string.IsNullOrEmpty(UserFriendlyError))
      {
        UserFriendlyError = ErrorMessage;
      }

      return UserFriendlyError;

    }

    //************************************
    public static string[] GetAllowedCulturesByLang()
    {
      // A fixed list of 25 culture names.
      return new string[] { "cs-CZ", "sk-SK", "en-US", "de-DE", "pl-PL", "hu-HU", "sl-SI", "fr-FR", "ro-RO", "es-ES", "ko-KR",
            "zh-CN", "ru-RU", "ja-JP", "it-IT", "hr-HR", "fi-FI", "ar-EG", "pt-PT", "tr-TR", "vi-VN", "fa-IR", "sv-SE", "nb-NO", "th-TH" };
    }

    //************************************
    public static void SaveFileStream(string path, string fileName, Stream stream)
    {

      try
      {
        // Creates the folder if needed, replaces any existing file and copies from the stream's
        // current position. All errors are swallowed, so a failed save gives no signal.
        if (!System.IO.Directory.Exists(path))
        {
          System.IO.Directory.CreateDirectory(path);
        }

        var filePath = Path.Combine(path, fileName);

        if (File.Exists(filePath))
        {
          File.Delete(filePath);
        }

        FileStream fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write);

        stream.CopyTo(fileStream);

        fileStream.Dispose();
      }
      catch { }
    }

    //************************************
    public static string GetMacAddresses()
    {
      string macAddresses = "";

      try
      {
        IPGlobalProperties adapterProperties = IPGlobalProperties.GetIPGlobalProperties();
        NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();

        if (nics != null & nics.Length > 0)
        {
          foreach (NetworkInterface adapter in nics)
          {

            IPInterfaceProperties iPInterfaceProperties = adapter.GetIPProperties();
            byte[] bMACAddress = adapter.GetPhysicalAddress().GetAddressBytes();
            // Each adapter adds a <mac_address> fragment of dash-separated uppercase hex bytes.
            // Fragments are joined with no enclosing root element, and an adapter with no physical
            // address gives an empty element.
            macAddresses += "<mac_address>";

            for (int k = 0; k < bMACAddress.Length; k++)
            {
              macAddresses += bMACAddress[k].ToString("X2");//Convert The Binary Address To Hex.
              if (k != bMACAddress.Length - 1)
              {
                macAddresses += "-";
              }
            }
            macAddresses += "</mac_address>";
          }
        }
      }
      catch { }

      return macAddresses;
    }

    //************************************
    public static string PrepareForSql(string sValue, bool bCData, bool isClear, bool IsForXml)
    {

      // Null or empty returns an empty string whatever the flags.
      if (string.IsNullOrEmpty(sValue))
      {
        return string.Empty;
      }

      if (!isClear)
      {
        // Doubles single quotes for use inside a SQL string literal, so it's becomes it''s.
        // isClear skips this.
        sValue = sValue.Replace("'", "''");

      }

      // CDATA wrapping and entity escaping exclude each other: with bCData the text is not
      // entity-escaped.
      if (bCData)
      {
        sValue = "<![CDATA[" + sValue + "]]>";
      }
      else if (IsForXml)
      {
        // '&' is replaced first so the entities added on the next lines are not escaped a second
        // time.
        sValue = sValue.Replace("&", "&amp;");
        sValue = sValue.Replace("<", "&lt;");
        sValue = sValue.Replace(">", "&gt;");
      }

      return sValue;

    }

    //************************************
    public static string PrepareForSql(string sValue, bool bCData, bool isClear)
    {
      // Defaults IsForXml to true, so markup characters are escaped unless bCData is set.
      return PrepareForSql(sValue, bCData, isClear, true);
    }

    //************************************
    public static string PrepareForSql(string sValue, bool bCData)
    {
      return PrepareForSql(sValue, bCData, false, true);
    }

    //************************************
    public static string PrepareForSql(string sValue)
    {
      // The one-argument form only doubles quotes, with no XML escaping.
      return PrepareForSql(sValue, false, false, false);
    }


    //************************************
    public static string Coallesce(string s1, string s2)
    {
      // An empty string counts as missing, just like null.
      if (string.IsNullOrEmpty(s1))
      {
        return s2;
      }
      return s1;
    }

    //************************************
    public static string GetConfigValueFromFile(string sConfig, string sAtribut, string sFileName)
    {
      if (System.IO.File.Exists(sFileName))
      {
        XmlDocument xmlDoc = new XmlDocument();
        xmlDoc.Load(sFileName);

        // sConfig is an XPath relative to the root. With an attribute name the attribute's text is
        // returned, or empty if it is absent; without one, the element's text. A missing file
        // gives an empty string, and malformed XML throws.
        if (xmlDoc.DocumentElement.SelectSingleNode(sConfig) != null)
        {
          if (!string.IsNullOrEmpty(sAtribut))
          {
            if (xmlDoc.DocumentElement.SelectSingleNode(sConfig).Attributes[sAtribut] != null)
            {
              return xmlDoc.DocumentElement.SelectSingleNode(sConfig).Attributes[sAtribut].InnerText;
            }
          }
          else
          {
            return xmlDoc.DocumentElement.SelectSingleNode(sConfig).InnerText;
          }
        }
      }

      return string.Empty;
    }

    //************************************
    public static bool IsValueInConfigFromFile(string sSection, string sElement, string sAtribute, string sValue, string sFileName)
    {
      if (System.IO.File.Exists(sFileName))
      {

        try
        {

          XmlDocument xmlDoc = new XmlDocument();
          xmlDoc.Load(sFileName);

          if (xmlDoc.DocumentElement.SelectSingleNode(sSection) != null)
          {
            // Only the section's direct children are checked. A match needs the element name, the
            // attribute, and an exactly equal attribute value.
            foreach (XmlNode xmlNode in xmlDoc.DocumentElement.SelectSingleNode(sSection))
            {
              if ((xmlNode.Name == sElement) && (xmlNode.Attributes[sAtribute] != null) && (xmlNode.Attributes[sAtribute].Value == sValue))
              {
                return true;
              }

            }

          }

        }
        catch
        { }

      }

      return false;

    }


    //************************************
    public static void AddNode(ref XmlDocument XmlSource, string IntoNode, XmlNode node)
    {

      if (XmlSource == null || node == null)
      {
        return;
      }

      if (!string.IsNullOrEmpty(IntoNode))
      {
        // Appends the node's children, not the node itself, by concatenating InnerXml text, which
        // is then re-parsed in the target's context.
        if (XmlSource.DocumentElement.SelectSingleNode(IntoNode) != null)
        {
          XmlSource.DocumentElement.SelectSingleNode(IntoNode).InnerXml += node.InnerXml;
        }
        else
        {
          // AddElement lower-cases the new element's name by default, so the select that follows
          // finds it only when IntoNode is lower case.
          AddElement(ref XmlSource, IntoNode, string.Empty, false);
          XmlSource.DocumentElement.SelectSingleNode(IntoNode).InnerXml += node.InnerXml;
        }
      }
      else
      {
        XmlSource.DocumentElement.InnerXml += node.InnerXml;
      }

    }

    //************************************
    public static void AddElement(ref XmlDocument xmlSource, string Name, string Value, bool cdata)
    {
      AddElement(ref xmlSource, Name, Value, string.Empty, cdata);
    }

    //************************************
    public static void AddElement(ref XmlDocument xmlSource, string Name, string Value, string Comment, bool cdata, bool ElementNameToLower)
    {
      AddElement(ref xmlSource, Name, Value, string.Empty, string.Empty, Comment, cdata, ElementNameToLower);
    }

    //************************************
    public static void AddElement(ref XmlDocument xmlSource, string Name, string Value, string Comment, bool cdata)
    {
      AddElement(ref xmlSource, Name, Value, string.Empty, string.Empty, Comment, cdata);
    }

    //************************************
    public static void AddElement(ref XmlDocument xmlSource, string Name, string Value, string AttributName, string AttributValue, string Comment, bool cdata)
    {
      // Element names are lower-cased unless an overload passes ElementNameToLower as false.
      AddElement(ref xmlSource, Name, Value, AttributName, AttributValue, Comment, cdata, true);//True default
    }

    //************************************
    public static void AddElement(ref XmlDocument xmlSource, string Name, string Value, string AttributName, string AttributValue, string Comment, bool cdata, bool ElementNameToLower)
    {

      // Does nothing for a null document, an empty name or a document with no root element.
      if (xmlSource != null && Name != string.Empty && xmlSource.DocumentElement != null)
      {
        var xmlRoot = xmlSource.DocumentElement;

        // A '_cdata' suffix on the name forces CDATA and is removed, so 'Note_cdata' gives
        // <note><![CDATA[...]]></note>.
        if (Name.EndsWith("_cdata"))
        {
          cdata = true;
          Name = Name.Replace("_cdata", "");
        }

        // Created with an empty namespace URI, so under a root with a default namespace it
        // serializes with xmlns="".
        XmlNode xmlNode = xmlSource.CreateNode("element", ElementNameToLower ? Name.ToLowerInvariant() : Name, "");

        if (cdata)
        {
          XmlNode cDataNode = xmlSource.CreateCDataSection(Value);
          xmlNode.AppendChild(cDataNode);
        }
        else
        {
          xmlNode.InnerText = Value;
        }

        if (!string.IsNullOrEmpty(AttributName))
        {
          XmlAttribute xmlAtr = xmlSource.CreateAttribute(AttributName);
          xmlAtr.Value = AttributValue;
          xmlNode.Attributes.Append(xmlAtr);
        }

        xmlRoot.AppendChild(xmlNode);

        if (!string.IsNullOrEmpty(Comment))
        {
          XmlComment xmlComment = xmlSource.CreateComment(Comment);
          // The comment goes directly after the new element, as its following sibling under the
          // root.
          xmlRoot.InsertAfter(xmlComment, xmlNode);
        }

      }

    }

    //************************************
    public static void AddElement(ref XmlNode SourceNod, XmlDocument SourceXml, string Name, string Value, bool cdata)
    {
      // Same as the document overload, but appends to the given node and lower-cases the name by
      // default.
      AddElement(ref SourceNod, SourceXml, Name, Value, cdata, true);//True default
    }

    //************************************
    public static void AddElement(ref XmlNode SourceNod, XmlDocument SourceXml, string Name, string Value, bool cdata, bool ElementNameToLower)
    {

      if (SourceNod != null && Name != string.Empty && SourceXml != null)
      {

        if (Name.EndsWith("_cdata"))
        {
          cdata = true;
          Name = Name.Replace("_cdata", "");
        }

        XmlNode xmlNode = SourceXml.CreateNode(XmlNodeType.Element, ElementNameToLower ? Name.ToLowerInvariant() : Name, string.Empty);

        if (cdata)
        {
          XmlNode cDataNode = SourceXml.CreateCDataSection(Value);
          xmlNode.AppendChild(cDataNode);
        }
        else
        {
          xmlNode.InnerText = Value;
        }

        SourceNod.AppendChild(xmlNode);
      }

    }

    //************************************
    public static string getEncoding(XmlDocument xml)
    {
      // Returns the declaration's encoding attribute, or empty when there is no declaration or it
      // names no encoding.
      if (xml.FirstChild.NodeType == XmlNodeType.XmlDeclaration)
      {
        return (((XmlDeclaration)xml.FirstChild).Encoding);
      }
      return string.Empty;
    }

    //************************************
    public static void RemoveElement(ref XmlDocument xmlSource, string xPath, string ElementName)
    {
      XmlNodeList xmlNodeList;

      if (string.IsNullOrEmpty(xPath))
      {
        // With no xPath, the root's direct children are scanned.
        xmlNodeList = xmlSource.DocumentElement.ChildNodes;
      }
      else
      {
        xmlNodeList = xmlSource.DocumentElement.SelectNodes(xPath);
      }

      // Copies the nodes into a list first, because removing nodes while enumerating a live
      // XmlNodeList would skip items.
      foreach (XmlNode xmlNodePom in xmlNodeList.Cast<XmlNode>().ToList())
      {

        // A scanned node named ElementName is removed itself; otherwise only its first matching
        // child is removed.
        if (xmlNodePom.Name == ElementName)
        {
          xmlNodePom.ParentNode.RemoveChild(xmlNodePom);
        }
        else if (xmlNodePom.SelectSingleNode(ElementName) != null)
        {
          xmlNodePom.RemoveChild(xmlNodePom.SelectSingleNode(ElementName));
        }

      }

    }

    //************************************
    public static void ReplaceElementFromElement(ref XmlDocument xmlSource, string xPath, string ElementNameCo, string ElementNameCim)
    {
      XmlNodeList xmlNodeList;

      if (string.IsNullOrEmpty(xPath))
      {
        xmlNodeList = xmlSource.DocumentElement.ChildNodes;
      }
      else
      {
        xmlNodeList = xmlSource.DocumentElement.SelectNodes(xPath);
      }

      foreach (XmlNode xmlNodePom in xmlNodeList)
      {
        // In each scanned node, the first ElementNameCo child gets the text of the first
        // ElementNameCim child. Nodes missing either are left alone.
        if (xmlNodePom.SelectSingleNode(ElementNameCo) != null && xmlNodePom.SelectSingleNode(ElementNameCim) != null)
        {
          string sValue = xmlNodePom.SelectSingleNode(ElementNameCim).InnerText;
          xmlNodePom.SelectSingleNode(ElementNameCo).InnerText = sValue;
        }
      }

    }

    //************************************
    public static string MyUrlEncode(string sSource, bool IsForSEO)
    {

      // Steps in order: strip accents, optionally replace non-alphanumerics with '-', drop '.',
      // '&', '?' and '/', collapse and trim dashes, URL-encode, lower-case. With IsForSEO, "Čaj a
      // káva" gives "caj-a-kava"; without it, "caj%20a%20kava".
      sSource = RemoveDiacritics(sSource);

      if (IsForSEO)
      {
        sSource = CreateSEOFriendlyName(sSource);
      }

      // Spaces become '%20' before UrlEncode. UrlEncode then escapes that '%' to '%25', and the
      // Replace after it turns '%2520' back into '%20'.
      sSource = sSource.Replace(" ", "%20");
      sSource = sSource.Replace(".", "");
      sSource = sSource.Replace("&", "");
      sSource = sSource.Replace("?", "");
      sSource = sSource.Replace("/", "");

      while (sSource.Contains("--"))
      {
        sSource = sSource.Replace("--", "-");
      }
      while (sSource.EndsWith("-"))
      {
        sSource = sSource.Substring(0, sSource.Length - 1);
      }
      while (sSource.StartsWith("-"))
      {
        sSource = sSource.Substring(1);
      }

      sSource = System.Web.HttpUtility.UrlEncode(sSource).Replace("%2520", "%20").ToLower();

      // Input that reduces to nothing gives "-" so the result is never empty.
      if (string.IsNullOrEmpty(sSource))
      {
        sSource = "-";
      }

      return sSource;

    }

    //************************************
    public static string MyUrlEncode(string sSource)
    {
      return MyUrlEncode(sSource, false);
    }

    //************************************
    public static void UnzipBlob(byte[] blobSource, out byte[] blobTarget)
    {

      blobTarget = null;

      MemoryStream ms = new MemoryStream(blobSource);

      var zipInputStream = new ICSharpCode.SharpZipLib.Zip.ZipInputStream(ms);
      ZipEntry zipEntry = null;
      while ((zipEntry = zipInputStream.GetNextEntry()) != null)
      {

        // Every entry except file_id.diz is read. If several remain, the last one read wins.
        if (zipEntry.Name != "file_id.diz")
        {

          // The buffer is sized to the current entry's uncompressed length and filled by one Read
          // call.
          byte[] result = new byte[zipInputStream.Length];
          zipInputStream.Read(result, 0, result.Length);

          blobTarget = result;
        }

      }

      zipInputStream.Close();
      ms.Close();

      zipInputStream.Dispose();
      ms.Dispose();

    }
    //************************************
    public static Dictionary<string, byte[]> UnzipFile(byte[] source, string mask)
    {

      Dictionary<string, byte[]> Result = new Dictionary<string, byte[]>();

      using (MemoryStream ms = new MemoryStream(source))
      using (var inStream = new ZipInputStream(ms))
      {
        ZipEntry entry = null;
        while ((entry = inStream.GetNextEntry()) != null)
        {

          // An empty mask takes every entry; otherwise the unanchored FileNameIsLikeMask filters
          // on the full entry name. Duplicate entry names make Add throw.
          if (string.IsNullOrEmpty(mask) || FileNameIsLikeMask(entry.Name, mask))
          {
            byte[] result = new byte[inStream.Length];
            inStream.Read(result, 0, result.Length);
            Result.Add(entry.Name, result);
          }

        }
      }

      return Result;

    }

    //************************************
    public static bool WriteFileFromBlob(string sPath, string sFileName, string sHex, ref string ErrorMessage)
    {

      try
      {
        // Converts the hex text to bytes. Empty hex gives null, the Length check then throws, and
        // the failure is reported through ErrorMessage.
        byte[] data = GetBytes(sHex);

        // The 11-byte text #SYVIROZIP; at the end of the data marks a zipped payload. It is
        // compared byte by byte against the tail.
        string sStringSigned = "#SYVIROZIP;";

        bool bEnd = true;

        // Data under 12 bytes cannot hold the marker plus any content, so it is written as it is.
        if (data.Length < 12)
        {
          bEnd = false;
        }
        else
        {
          for (int i = 0; i < sStringSigned.Length; i++)
          {
            if (data[data.Length - sStringSigned.Length + i] != (byte)sStringSigned[i])
            {
              bEnd = false;
              break;
            }
          }
        }

        if (bEnd)
        {
          byte[] dataIn = new byte[data.Length - sStringSigned.Length];
          byte[] resData;

          for (int i = 0; i < dataIn.Length; i++)
          {
            dataIn[i] = data[i];
          }

          // With the marker bytes removed, the rest is unzipped, and the written file holds the
          // last entry other than file_id.diz.
          UnzipBlob(dataIn, out resData);
          data = resData;
        }

        if (!Directory.Exists(sPath))
        {
          Directory.CreateDirectory(sPath);
        }

        // Path and name are joined by plain concatenation, so sPath must end with a directory
        // separator.
        File.WriteAllBytes(string.Format("{0}{1}", sPath, sFileName), data);
        return true;
      }
      catch (Exception E)
      {
        ErrorMessage = "WriteFileFromBlob: " + E.Message;
      }

      return false;

    }

    //************************************
    public static byte[] GetFileFromBlob(string sHex)
    {

      try
      {
        // Same marker detection and unzip as WriteFileFromBlob, but the bytes are returned. Any
        // error gives null.
        byte[] data = GetBytes(sHex);

        string sStringSigned = "#SYVIROZIP;";

        bool bEnd = true;

        if (data.Length < 12)
        {
          bEnd = false;
        }
        else
        {
          for (int i = 0; i < sStringSigned.Length; i++)
          {
            if (data[data.Length - sStringSigned.Length + i] != (byte)sStringSigned[i])
            {
              bEnd = false;
              break;
            }
          }
        }

        if (bEnd)
        {
          byte[] dataIn = new byte[data.Length - sStringSigned.Length];
          byte[] resData;

          for (int i = 0; i < dataIn.Length; i++)
          {
            dataIn[i] = data[i];
          }

          UnzipBlob(dataIn, out resData);
          data = resData;
        }

        return data;

      }
      catch (Exception E)
      {
      }

      return null;

    }

    //************************************
    public static string MyHtmlEncode(string sSource, string sIgnoreTag)
    {
      if (!string.IsNullOrEmpty(sIgnoreTag))
      {
        // The ignored tag is swapped for a placeholder, the rest of the text has '<' and '>'
        // escaped, and then the tag is restored, so one literal tag string such as '<br>' passes
        // through. '&' and quotes are not escaped.
        sSource = sSource.Replace(sIgnoreTag, "##$$%%&&XX##$$%%&&");
      }
      sSource = sSource.Replace("<", "&lt;").Replace(">", "&gt;");
      if (!string.IsNullOrEmpty(sIgnoreTag))
      {
        sSource = sSource.Replace("##$$%%&&XX##$$%%&&", sIgnoreTag);
      }

      return sSource;
    }

    //************************************
    public static string MyHtmlEncode(string sSource)
    {
      return MyHtmlEncode(sSource, string.Empty);
    }

    //************************************
    public static string MyHtmlDecode(string sSource)
    {
      // Reverses only the two entities MyHtmlEncode produces.
      return sSource.Replace("&lt;", "<").Replace("&gt;", ">");
    }

    //************************************
    public static string SklonujSlovo(int iCislo, string sSlovo1, string sSlovo2, string sSlovo3, string sSlovo4)
    {

      // Picks a word form by count: 0 gives the first, 1 the second, 2 to 4 the third, and any
      // other value, negatives included, the fourth.
      switch (iCislo)
      {
        case 0:
          return sSlovo1;

        case 1:
          return sSlovo2;

        case 2:
          return sSlovo3;

        case 3:
          return sSlovo3;

        case 4:
          return sSlovo3;

        default:
          return sSlovo4;
      }
    }

    //************************************
    public static string MyHashGet(string sStr)
    {

      // Fixed strings go before and after the input before hashing, so the result differs from a
      // plain MD5 of the input.
      string InSb = "780612";
      string InCe = "4722";

      System.Security.Cryptography.MD5CryptoServiceProvider x = new System.Security.Cryptography.MD5CryptoServiceProvider();
      var tohash = InSb + sStr + InCe;

      byte[] data = System.Text.Encoding.UTF8.GetBytes(tohash);
      data = x.ComputeHash(data);
      var sb = new StringBuilder();
      foreach (var b in data)
      {
        // Written as uppercase hex: 32 characters for the 16-byte digest.
        sb.Append(b.ToString("x2").ToUpper());
      }

      sStr = sb.ToString();
      return sStr;
    }

    //************************************
    public static bool MyHashVerify(string input, string hash)
    {
      string hashOfInput = MyHashGet(input);
      // Case-insensitive comparison, so upper- and lowercase hex digests both verify.
      var comparer = StringComparer.OrdinalIgnoreCase;

      if (0 == comparer.Compare(hashOfInput, hash))
      {
        return true;
      }
      else
      {
        return false;
      }

    }

    //************************************
    public static string Md5GetHash(string input)
    {

      // Uses Encoding.Default, while MyHashGet uses UTF-8, so non-ASCII input can hash differently
      // between the two. Output here is lowercase hex.
      byte[] data = System.Security.Cryptography.MD5.Create().ComputeHash(System.Text.Encoding.Default.GetBytes(input));

      var sBuilder = new StringBuilder();

      for (int i = 0; i < data.Length; i++)
      {
        sBuilder.Append(data[i].ToString("x2"));
      }

      return sBuilder.ToString();

    }

    //************************************
    public static bool Md5VerifyHash(string input, string hash)
    {

      string hashOfInput = Md5GetHash(input);

      var comparer = StringComparer.OrdinalIgnoreCase;

      if (0 == comparer.Compare(hashOfInput, hash))
      {
        return true;
      }
      else
      {
        return false;
      }
    }

    //************************************
    public static string GetFileInfo(string FileName)
    {

      string jpg = "JPG,JPEG,JPE,JFIF,BMP,PNG,GIF,TIF,TIFF";
      string doc = "DOC,DOCX,DOCM,DOTX,DOTM,DOT,MHT,MHTML,HTM,HTML,RTF,ODT";
      doc += ",ODC,ODF,ODP";
      string xls = ",XLSX,XLSM,XLSB,XLS,CSV,PRN,DIF,SLK,XLA,XLAM,ODS";
      xls += ",SDC,SDS";
      string txt = "TXT";
      string pdf = "PDF,XPS";
      string zip = "ZIP,RAR,ARJ,GZ";

      // Each list becomes comma-delimited with leading dots and sentinel commas, so 'PDF,XPS'
      // becomes ',.PDF,.XPS,'. The extension is tested as ',.EXT,' so a partial extension cannot
      // match a longer one.
      jpg = jpg.Replace(",", ",.");
      jpg = string.Format(",.{0},", jpg);

      doc = doc.Replace(",", ",.");
      doc = string.Format(",.{0},", doc);

      xls = xls.Replace(",", ",.");
      xls = string.Format(",.{0},", xls);

      txt = txt.Replace(",", ",.");
      txt = string.Format(",.{0},", txt);

      pdf = pdf.Replace(",", ",.");
      pdf = string.Format(",.{0},", pdf);

      zip = zip.Replace(",", ",.");
      zip = string.Format(",.{0},", zip);

      System.IO.FileInfo fi = new System.IO.FileInfo(FileName);
      // FileInfo.Extension includes the dot, and upper-casing makes matching case-insensitive. No
      // extension gives ',,', which matches no list. Groups are checked in the order below.
      string ext = string.Format(",{0},", fi.Extension.ToUpper());

      if (jpg.Contains(ext))
      {
        return "JPG";
      }
      else if (doc.Contains(ext))
      {
        return "DOC";
      }
      else if (xls.Contains(ext))
      {
        return "XLS";
      }
      else if (txt.Contains(ext))
      {
        return "TXT";
      }
      else if (pdf.Contains(ext))
      {
        return "PDF";
      }
      else if (zip.Contains(ext))
      {
        return "ZIP";
      }

      return string.Empty;

    }

    //************************************
    public static void CreateCsvFromDataTable(string FileName, DataTable dt)
    {
      // Defaults: header row, ';' separator, quoted strings, all columns.
      CreateCsvFromDataTable(FileName, dt, true, ";", true, string.Empty, string.Empty);
    }

    //************************************
    public static void CreateCsvFromDataTable(string FileName, DataTable dt, bool WithHeader, string SpecifiedColumns, string SpecifiedColumnsHeaders, string SpecifiedDecimalColumns)
    {
      CreateCsvFromDataTable(FileName, dt, WithHeader, ";", true, SpecifiedColumns, SpecifiedColumnsHeaders, SpecifiedDecimalColumns);
    }

    //************************************
    public static void CreateCsvFromDataTable(string FileName, DataTable dt, bool WithHeader, string Separator, bool StringQuotation, string SpecifiedColumns, string SpecifiedColumnsHeaders)
    {
      CreateCsvFromDataTable(FileName, dt, WithHeader, Separator, StringQuotation, SpecifiedColumns, SpecifiedColumnsHeaders, string.Empty);
    }

    //************************************
    public static void CreateCsvFromDataTable(string FileName, DataTable dt, bool WithHeader, string Separator, bool StringQuotation, string SpecifiedColumns, string SpecifiedColumnsHeaders, string SpecifiedDecimalColumns)
    {

      if (!string.IsNullOrEmpty(FileName))
      {

        // File.WriteAllText with Encoding.UTF8 writes a byte-order mark before the text. An empty
        // FileName writes nothing.
        File.WriteAllText(FileName, CreateCsvStringFromDataTable(dt, WithHeader, Separator, StringQuotation, SpecifiedColumns, SpecifiedColumnsHeaders, SpecifiedDecimalColumns), Encoding.UTF8);
      }

    }

    //************************************
    public static string CreateCsvStringFromDataTable(DataTable dt)
    {
      return CreateCsvStringFromDataTable(dt, true, ";", true, string.Empty, string.Empty, string.Empty);
    }

    //************************************
    public static string CreateCsvStringFromDataTable(DataTable dt, bool WithHeader, string Separator, bool StringQuotation, string SpecifiedColumns, string SpecifiedColumnsHeaders, string SpecifiedDecimalColumns)
    {

      if (dt != null)
      {

        if (!string.IsNullOrEmpty(SpecifiedColumns))
        {

          // Column names not in the table are removed from the comma list by text replacement. The
          // list's remaining order sets the output column order.
          string[] arr = SpecifiedColumns.Split(",".ToCharArray());

          foreach (string col in arr)
          {
            if (!dt.Columns.Contains(col))
            {
              SpecifiedColumns = SpecifiedColumns.Replace("," + col, "").Replace(col + ",", "").Replace(col, "");
            }
          }

          arr = SpecifiedColumns.Split(",".ToCharArray());

          // ToTable(false, arr) projects the listed columns in list order. CopyToDataTable throws
          // on a table with no rows.
          dt = dt.Select().CopyToDataTable().DefaultView.ToTable(false, arr);

        }

        if (!string.IsNullOrEmpty(SpecifiedDecimalColumns))
        {

          try
          {

            string[] arr = SpecifiedDecimalColumns.Split(",".ToCharArray());

            foreach (string col in arr)
            {
              if (!dt.Columns.Contains(col))
              {
                SpecifiedDecimalColumns = SpecifiedDecimalColumns.Replace("," + col, "").Replace(col + ",", "").Replace(col, "");
              }
            }

            arr = SpecifiedDecimalColumns.Split(",".ToCharArray());

            // For each decimal column, the table is cloned with that column typed decimal, values
            // are normalized by StringToNumeric, and rows are imported. An error stops the loop,
            // leaving the table as it was at that point.
            foreach (string col in arr)
            {
              var dtNew = dt.Clone();
              if (dtNew.Columns[col] != null)
              {
                dtNew.Columns[col].DataType = typeof(decimal);
              }
              foreach (DataRow dr in dt.Rows)
              {
                // The value is overwritten in the source row before ImportRow copies the row into
                // the decimal-typed clone.
                dr[col] = MyUtility.StringToNumeric(dr[col]);
                dtNew.ImportRow(dr);
              }

              dt = dtNew;
            }


          }
          catch (Exception ex)
          {
          }

        }

        List<string> lines = new List<string>();

        if (WithHeader)
        {

          // SpecifiedColumnsHeaders is written as the header line exactly as given, without regard
          // to Separator.
          if (!string.IsNullOrEmpty(SpecifiedColumnsHeaders))
          {
            lines.Add(SpecifiedColumnsHeaders);
          }
          else
          {
            string[] columnNames = dt.Columns.Cast<DataColumn>().Select(column => column.ColumnName).ToArray();
            string headerString = string.Join(Separator, columnNames);
            lines.Add(headerString);
          }

        }

        // Each row's values are joined with Separator. Separators or quotes inside values are
        // written as they are.
        var valueLines = dt.AsEnumerable().Select(row => string.Join(Separator, GetItemArrayWithQuotation(row.ItemArray, StringQuotation)));
        lines.AddRange(valueLines);

        return string.Join(Environment.NewLine, lines);

      }

      return string.Empty;

    }

    //************************************
    public static object[] GetItemArrayWithQuotation(object[] items, bool StringQuotation)
    {

      if (!StringQuotation)
      {
        return items;
      }

      int ii = 0;
      foreach (object o in items)
      {

        // Only string values are wrapped in double quotes, while numbers, dates and DBNull use
        // their ToString. DataRow.ItemArray returns a copy, so the table's rows are not changed.
        if (o.GetType() == string.Empty.GetType())
        {
          items[ii] = string.Format("\"{0}\"", o);
        }

        ii++;
      }

      return items;

    }

    //************************************
    //without schema at the end
    public static string DataTableToXml(DataTable dt)
    {
      StringWriter w = new StringWriter();
      // writeHierarchy set to true also writes the rows of related child tables.
      dt.WriteXml(w, XmlWriteMode.IgnoreSchema, true);
      return w.ToString();
    }

    //************************************
    //without schema at the end
    public static string DataSetToXml(DataSet ds)
    {
      StringWriter w = new StringWriter();
      ds.WriteXml(w, XmlWriteMode.IgnoreSchema);
      return w.ToString();
    }

    //************************************
    public static string ReplaceStringFromXml(XmlNode xmlSource, string sSource)
    {

      int ii = 0;
      // First pass: resolves #ELEM=path; and #ELEM_BEGIN;path#ELEM_END; by XPath on xmlSource. A
      // missing node gives empty text, and the loop stops after 1000 rounds.
      while (sSource.Contains("#ELEM=") || sSource.Contains("#ELEM_BEGIN;"))
      {
        ii++;
        string direct = MyStringExtensions.GetDirective(sSource, "ELEM");
        string value = string.Empty;

        if (xmlSource.SelectSingleNode(direct) != null && xmlSource.SelectSingleNode(direct).InnerText != null)
        {
          value = xmlSource.SelectSingleNode(direct).InnerText;
        }

        sSource = sSource.Replace(string.Format("#ELEM_BEGIN;{0}#ELEM_END;", direct), value);
        sSource = sSource.Replace(string.Format("#ELEM={0};", direct), value);

        if (ii >= 1000)
        {
          break;
        }

      }

      // Second pass: each direct child's name forms a token #NAME#, in upper or lower case only,
      // which is replaced by the child's text.
      foreach (XmlNode xmlNode in xmlSource)
      {
        string sReplaceValue = string.Empty;
        // Tabs become four &nbsp; entities, but only in the _WITH_ENTER forms below.
        sReplaceValue = xmlNode.InnerText.Replace("\t", "&nbsp;&nbsp;&nbsp;&nbsp;");
        if (sSource.ToUpper().Contains(string.Format("#{0}_WITH_ENTER", xmlNode.Name.ToUpper())))
        {

          // #NAME_WITH_ENTER# wraps the text in one paragraph per line: "a\nb" gives
          // "<p>a&nbsp;</p><p>b&nbsp;</p>".
          if (sSource.ToUpper().Contains(string.Format("#{0}_WITH_ENTER#", xmlNode.Name.ToUpper())))
          {
            sReplaceValue = xmlNode.InnerText.Replace("\t", "&nbsp;&nbsp;&nbsp;&nbsp;");
            sReplaceValue = string.Format("<p>{0}&nbsp;</p>", sReplaceValue);
            sReplaceValue = sReplaceValue.Replace(Environment.NewLine, "&nbsp;</p><p>");
            sReplaceValue = sReplaceValue.Replace("\n\r", "&nbsp;</p><p>");
            sReplaceValue = sReplaceValue.Replace("\n", "&nbsp;</p><p>");
            sSource = sSource.Replace(string.Format("#{0}_WITH_ENTER#", xmlNode.Name.ToUpper()), sReplaceValue);
            sSource = sSource.Replace(string.Format("#{0}_WITH_ENTER#", xmlNode.Name.ToLower()), sReplaceValue);
          }

          if (sSource.ToUpper().Contains(string.Format("#{0}_WITH_ENTER_", xmlNode.Name.ToUpper())))
          {
            // Two-digit sizes 00 to 99 are tried. #NAME_WITH_ENTER_12# starts each paragraph with
            // #FONT=12;, and the ..._12WL# form also adds #LINE_HEIGHT=14;, the size plus 2.
            for (int kk = 0; kk < 100; kk++)
            {

              string skk = "00" + kk.ToString();
              skk = skk.Substring(skk.Length - 2, 2);

              if (sSource.ToUpper().Contains(string.Format("#{0}_WITH_ENTER_{1}WL#", xmlNode.Name.ToUpper(), skk)))
              {

                sReplaceValue = xmlNode.InnerText.Replace("\t", "&nbsp;&nbsp;&nbsp;&nbsp;");
                sReplaceValue = string.Format("<p>#FONT={0};#LINE_HEIGHT={1};{2}&nbsp;</p>", kk, kk + 2, sReplaceValue);
                sReplaceValue = sReplaceValue.Replace(Environment.NewLine, string.Format("&nbsp;</p><p>#FONT={0};#LINE_HEIGHT={1};", kk, kk + 2));
                sReplaceValue = sReplaceValue.Replace("\n\r", string.Format("&nbsp;</p><p>#FONT={0};#LINE_HEIGHT={1};", kk, kk + 2));
                sReplaceValue = sReplaceValue.Replace("\n", string.Format("&nbsp;</p><p>#FONT={0};#LINE_HEIGHT={1};", kk, kk + 2));
                sSource = sSource.Replace(string.Format("#{0}_WITH_ENTER_{1}WL#", xmlNode.Name.ToUpper(), skk), sReplaceValue);
                sSource = sSource.Replace(string.Format("#{0}_WITH_ENTER_{1}WL#", xmlNode.Name.ToLower(), skk), sReplaceValue);
              }

              if (sSource.ToUpper().Contains(string.Format("#{0}_WITH_ENTER_{1}#", xmlNode.Name.ToUpper(), skk)))
              {

                sReplaceValue = xmlNode.InnerText.Replace("\t", "&nbsp;&nbsp;&nbsp;&nbsp;");
                sReplaceValue = string.Format("<p>#FONT={0};{1}&nbsp;</p>", kk, sReplaceValue);
                sReplaceValue = sReplaceValue.Replace(Environment.NewLine, string.Format("&nbsp;</p><p>#FONT={0};", kk));
                sReplaceValue = sReplaceValue.Replace("\n\r", string.Format("&nbsp;</p><p>#FONT={0};", kk));
                sReplaceValue = sReplaceValue.Replace("\n", string.Format("&nbsp;</p><p>#FONT={0};", kk));
                sSource = sSource.Replace(string.Format("#{0}_WITH_ENTER_{1}#", xmlNode.Name.ToUpper(), skk), sReplaceValue);
                sSource = sSource.Replace(string.Format("#{0}_WITH_ENTER_{1}#", xmlNode.Name.ToLower(), skk), sReplaceValue);
              }

            }

          }


        }
        else
        {
          // Plain token replacement without paragraph or tab handling.
          sSource = sSource.Replace(string.Format("#{0}#", xmlNode.Name.ToUpper()), xmlNode.InnerText);
          sSource = sSource.Replace(string.Format("#{0}#", xmlNode.Name.ToLower()), xmlNode.InnerText);
        }

      }

      return sSource;

    }

    //************************************
    //#TABLE_BEGIN; blocks for reports
    public static string ReplaceTableFromXml(XmlNode xmlSource, string sSource)
    {

      // Numbered blocks #TABLE1_BEGIN;…#TABLE1_END;, #TABLE2_… are processed in order. The loop
      // stops at the first missing number, so numbering must be continuous.
      for (int i = 1; sSource.Contains(string.Format("#TABLE{0}_BEGIN;", i)); i++)
      {
        string TableImportOutput = MyStringExtensions.GetDirective(sSource, string.Format("TABLE{0}", i));
        string NewTable = TableImportOutput;
        // Inside a block, SOURCE gives the XPath for rows and TABLE_ITEMS the row template. The
        // template is filled once per selected node by ReplaceStringFromXml and the results are
        // concatenated.
        if (NewTable.Contains("#SOURCE="))
        {

          string Table_SOURCE = MyStringExtensions.GetDirective(NewTable, "SOURCE");
          // The SOURCE directive is removed from the output in either of its two forms.
          NewTable = NewTable.Replace(string.Format("#SOURCE_BEGIN;{0}#SOURCE_END;", Table_SOURCE), string.Empty).Replace(string.Format("#SOURCE={0};", Table_SOURCE), string.Empty);
          string Table_TABLE_ITEMS = MyStringExtensions.GetDirective(NewTable, "TABLE_ITEMS");


          string strTNew = string.Empty;
          if (xmlSource != null)
          {
            foreach (XmlNode xmlN in xmlSource.SelectNodes(Table_SOURCE))
            {
              strTNew += ReplaceStringFromXml(xmlN, Table_TABLE_ITEMS);
            }
          }

          NewTable = NewTable.Replace(string.Format("#TABLE_ITEMS_BEGIN;{0}#TABLE_ITEMS_END;", Table_TABLE_ITEMS), strTNew);

        }

        // The whole block, markers included, is replaced by its processed content. A block without
        // SOURCE keeps its content with only the markers removed.
        sSource = sSource.Replace(string.Format("#TABLE{0}_BEGIN;{1}#TABLE{0}_END;", i, TableImportOutput), NewTable);

      }

      return sSource;
    }

    //************************************
    public static string GetCultureFromLanguage(string Language)
    {
      // 'SA' returns sa-SA directly and 'CZ' maps to 'cs'. Other names go to
      // CreateSpecificCulture, so 'de' gives de-DE, and unknown names throw
      // CultureNotFoundException.
      if (!string.IsNullOrEmpty(Language) && Language.ToUpper() == "SA")
      {
        return "sa-SA";
      }
      else
      {
        string Culture = string.Empty;

        if (!string.IsNullOrEmpty(Language))
        {
          if (Language.ToUpper() == "CZ")
          {
            Language = "cs";
          }

          Culture = System.Globalization.CultureInfo.CreateSpecificCulture(Language).Name;
        }
        return Culture;
      }

    }

    //************************************
    public static string EvalXml(XmlDocument XmlVstup, string Str)
    {
      string ErrorMessage = string.Empty;
      return EvalXml(XmlVstup, Str, ref ErrorMessage);

    }

    //************************************
    public static string EvalXml(XmlDocument XmlVstup, string Str, ref string ErrorMessage)
    {

      if (string.IsNullOrEmpty(Str))
      {
        return Str;
      }

      // Text with no $in{, $IN{ or ${ marker is returned untouched.
      if (!Str.Contains("$in{") && !Str.Contains("$IN{") && !Str.Contains("${"))
      {
        return Str;
      }

      string sValue = "";
      string sVar = "";
      while (true)
      {

        // GetXmlDirective finds the next $in{...} name in the lowercased text. The loop ends only
        // when none are left, so each round must remove the placeholder it found.
        sVar = MyStringExtensions.GetXmlDirective(Str.ToLower(), "$in");

        if (string.IsNullOrEmpty(sVar))
        {
          break;
        }

        // The name is read again from the original text at the found position to restore its case,
        // because XPath is case-sensitive.
        int iVarPos = Str.ToLower().IndexOf("$in{" + sVar + "}");
        if (iVarPos >= 0 && iVarPos + 4 + sVar.Length <= Str.Length)
        {
          sVar = Str.Substring(iVarPos + 4, sVar.Length);
        }

        // Lookup goes by XPath on the document first, then relative to the root element. A miss
        // removes the placeholder.
        if (XmlVstup != null && XmlVstup.SelectSingleNode(sVar) != null)
        {

          sValue = XmlVstup.SelectSingleNode(sVar).InnerText;

          //unquoted value must be a number
          if (Str.Trim().Contains("$in{" + sVar + "}") && !Str.Trim().Contains("'$in{" + sVar + "}'") && !StringExtensions.IsNumeric(sValue))
          {
            // A non-numeric value used unquoted is replaced by empty text and reported through
            // ErrorMessage. Only the last such message is kept.
            ErrorMessage = "MyUtility.EvalXml(1): výraz=$in{" + sVar + "}, hodnota=" + sValue + " - musí být číslo a není. Bude použita prázdná hodnota.";

            sValue = "";
          }

          Str = Str.Replace("$in{" + sVar + "}", sValue);
          Str = Str.Replace("$IN{" + sVar + "}", sValue);

        }
        else if (XmlVstup != null && XmlVstup.DocumentElement.SelectSingleNode(sVar) != null)
        {

          sValue = XmlVstup.DocumentElement.SelectSingleNode(sVar).InnerText;

          //unquoted value must be a number
          if (Str.Trim().Contains("$in{" + sVar + "}") && !Str.Trim().Contains("'$in{" + sVar + "}'") && !StringExtensions.IsNumeric(sValue))
          {
            ErrorMessage = "MyUtility.EvalXml(1): výraz=$in{" + sVar + "}, hodnota=" + sValue + " - musí být číslo a není. Bude použita prázdná hodnota.";

            sValue = "";
          }

          Str = Str.Replace("$in{" + sVar + "}", sValue);
          Str = Str.Replace("$IN{" + sVar + "}", sValue);

        }
        else
        {
          Str = Str.Replace("$in{" + sVar + "}", "");
          Str = Str.Replace("$IN{" + sVar + "}", "");
        }

      }

      return Str;
    }

    //************************
    public static void CreateZipArchive(string zipFile, string Password, List<string[]> Files)
    {
      // Each Files entry is {source path, name in archive}. Sources are moved into a new temp
      // folder under their archive names, zipped, then deleted, so the original files no longer
      // exist afterwards.
      ZipOutputStream OutputStream = new ZipOutputStream(File.Create(zipFile));

      OutputStream.SetLevel(4); // 0 - store only to 9 - means best compression
      // The password is applied to entries written after this point.
      OutputStream.Password = Password;
      string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetRandomFileName());

      if (Directory.Exists(path))
      {
        Directory.Delete(path, true);
      }

      Directory.CreateDirectory(path);

      foreach (string[] file in Files)
      {
        File.Move(file[0], System.IO.Path.Combine(path, file[1]));
        string filename = System.IO.Path.Combine(path, file[1]);

        FileInfo fi = new FileInfo(filename);

        ZipEntry entry = new ZipEntry(ZipEntry.CleanName(System.IO.Path.GetFileName(filename)));
        entry.DateTime = fi.LastWriteTime;
        // Zip64 is off, so each entry must fit the size limits of the classic zip format.
        OutputStream.UseZip64 = UseZip64.Off;

        // Crc and size are handled by the library for seakable streams
        entry.Size = fi.Length;
        OutputStream.PutNextEntry(entry);

        byte[] buffer = new byte[4096];
        using (FileStream stream = File.OpenRead(filename))
        {
          StreamUtils.Copy(stream, OutputStream, buffer);
        }
        OutputStream.CloseEntry();
        File.Delete(filename);
      }

      OutputStream.IsStreamOwner = true; // Makes the Close also Close the underlying stream
      OutputStream.Close();
    }

    //************************
    public static string RemoveInvalidXmlChars(string text)
    {
      // Drops characters XmlConvert.IsXmlChar rejects, such as most control characters. Surrogates
      // are checked one char at a time, so characters outside the Basic Multilingual Plane are
      // dropped too.
      return new string(text.Where(ch => XmlConvert.IsXmlChar(ch)).ToArray());
    }

    //************************
    public static void ParseMenuXmlByPageActionAndId(ref System.Xml.XmlNode node, string PageAction, string PageId, ref bool Founded)
    {

      foreach (XmlNode xmlNode in node.SelectNodes("skupiny_items/skupiny_item"))//only one level
      {

        // Founded is shared across the recursion, so once the target is found every item visited
        // later, at any depth, is removed.
        if (Founded)
        {
          xmlNode.ParentNode.RemoveChild(xmlNode);
        }
        else if (MyUtility.GetStringXmlValue(xmlNode, "url_prefix") == PageAction && MyUtility.GetStringXmlValue(xmlNode, "int_id") == PageId)
        {
          // A match requires both the url_prefix and int_id children to equal the given values
          // exactly.
          Founded = true;
        }
        else
        {

          // Descends into sub-items through the ref variable, which refers to the same node.
          if (xmlNode.SelectNodes("skupiny_items/skupiny_item").Count > 0)
          {
            XmlNode n = xmlNode;
            MyUtility.ParseMenuXmlByPageActionAndId(ref n, PageAction, PageId, ref Founded);
            xmlNode.InnerXml = n.InnerXml;
          }

          // Before the match, items that carry both values are removed, while group items lacking
          // either value are kept as containers.
          if (!Founded && !string.IsNullOrEmpty(MyUtility.GetStringXmlValue(xmlNode, "url_prefix")) && !string.IsNullOrEmpty(MyUtility.GetStringXmlValue(xmlNode, "int_id")))
          {
            xmlNode.ParentNode.RemoveChild(xmlNode);
          }

        }

      }
    }

    //************************
    //html to text
    public static string RemoveAllHtmlElements(string inputString)
    {
      return StringExtensions.RemoveAllHtmlElements(inputString);
    }

    //************************
    //read file with auto detected encoding
    public static Encoding DetectEncoding(string fileName, out string contents)
    {
      // StreamReader detects UTF-8, UTF-16 or UTF-32 from a byte-order mark during the first read,
      // so CurrentEncoding is read only after ReadToEnd. Without a mark it reports UTF-8.
      using (StreamReader reader = new StreamReader(fileName, true))
      {
        contents = reader.ReadToEnd();
        return reader.CurrentEncoding;
      }
    }

    //************************
    public static string CreateClearXmlElementName(string ElementName, string prefix)
    {

      if (string.IsNullOrEmpty(ElementName))
      {
        return string.Empty;
      }

      //basic safety
      ElementName = RemoveDiacritics(ElementName);
      // Spaces and angle brackets become '_', then everything outside A–Z, a–z, 0–9, space, '_',
      // '.' and '-' is dropped.
      ElementName = ElementName.Replace(" ", "_").Replace("<", "_").Replace(">", "_");
      ElementName = Regex.Replace(ElementName, "[^A-Za-z0-9 _.-]", "");

      //names cannot start with a number
      if (!string.IsNullOrEmpty(ElementName) && StringExtensions.IsNumeric(ElementName.Substring(0, 1)))
      {
        // For example, '1. Quarter' becomes '1._Quarter', and with prefix '_' it becomes
        // '_1._Quarter'.
        ElementName = prefix + ElementName;

      }

      return ElementName;

    }

    //************************
    public static string CreateClearXmlAtributName(string ElementName, string prefix)
    {

      //basic safety
      ElementName = RemoveDiacritics(ElementName);
      ElementName = ElementName.Replace(" ", "_").Replace("<", "_").Replace(">", "_");
      ElementName = Regex.Replace(ElementName, "[^A-Za-z0-9 _.-]", "");

      //names cannot start with a number
      if (!string.IsNullOrEmpty(ElementName) && StringExtensions.IsNumeric(ElementName.Substring(0, 1)))
      {
        ElementName = prefix + ElementName;

      }

      return ElementName;

    }

    //************************
    public static string CreateClearXmlAttributeValue(string data)
    {

      // escape all entities in a string for use in an xml attribute         
      if (data == null)
      {
        return string.Empty;
      }

      var buffer = new StringBuilder(data.Length);
      string a = data;
      string dataStr = a;

      for (int i = 0; i < dataStr.Length; i++)
      {
        char custom_entity = dataStr[i];
        int a_ascii = custom_entity;

        // Control characters other than tab, LF and CR are dropped, as are U+FFFE and U+FFFF. '&',
        // '<', '"' and ''' become entities, and '>' is kept as it is.
        if (a_ascii < 0x20
                && a_ascii != 0x09  // tab
                && a_ascii != 0x0A  // newline
                && a_ascii != 0x0D)  // cr
        {
          continue;
        }

        else if (a_ascii == 0xFFFE || a_ascii == 0xFFFF)
        {
          continue;
        }

        else if (a_ascii == '&')
        {
          buffer.Append("&amp;");
        }

        else if (a_ascii == '<')
        {
          buffer.Append("&lt;");
        }

        else if (a_ascii == '"')
        {
          buffer.Append("&quot;");
        }

        else if (a_ascii == '\'')
        {
          buffer.Append("&apos;");
        }

        else
        {
          buffer.Append(custom_entity);
        }

      }

      return buffer.ToString();
    }

    //************************
    public static System.Xml.XmlDocument JsonToXml(string json, string root)
    {

      System.Xml.XmlDocument result = null;

      try
      {

        // With a root name, Json.NET wraps the JSON in that element, so objects with several
        // top-level properties convert. Without one, the object must have exactly one top-level
        // property.
        if (!string.IsNullOrEmpty(root))
        {
          result = JsonConvert.DeserializeXmlNode(json, root);
        }
        else
        {
          result = JsonConvert.DeserializeXmlNode(json);
        }
      }
      catch (Exception ex)
      {
        // Errors are thrown again as a plain Exception whose message carries the full original
        // exception text.
        throw new Exception("JsonToXml:error=" + ex.ToString());
      }

      return result;
    }

    //************************
    //CSV to XML conversion
    public static System.Xml.XmlDocument CsvToXml(string csv, string root, bool HasHeader)
    {

      return CsvToXml(csv, string.Empty, string.Empty, root, HasHeader);

    }

    public static System.Xml.XmlDocument CsvToXml(string csv, string rowSepar, string colSepar, string root, bool HasHeader)
    {

      XmlDocument result = null;

      if (string.IsNullOrEmpty(csv))
      {
        return result;
      }

      if (string.IsNullOrEmpty(colSepar))
      {
        colSepar = ";";
      }

      if (string.IsNullOrEmpty(root))
      {
        root = "root";
      }

      try
      {

        string[] rows = StringExtensions.MySplit(csv, rowSepar);

        // An empty row separator means lines are split on CRLF or LF, and that replaces the
        // MySplit result.
        if (string.IsNullOrEmpty(rowSepar))
        {
          rows = csv.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.None);
        }

        // Headers come from the first row with surrounding double quotes trimmed. Data cells keep
        // their quotes.
        string[] headers = StringExtensions.MySplit(rows[0], colSepar).Select(x => x.Trim('"')).ToArray();

        int rowCntr = 0;

        // Without a header, the first row is data too, and columns are named column_1, column_2
        // and so on, as many as the first row has cells.
        if (!HasHeader)
        {
          rowCntr = -1;
          for (var j = 0; j < headers.Length; j++)
          {
            headers[j] = "column_" + (j + 1).ToString();
          }
        }

        // rowCntr is the last index skipped: 0 skips the header row and -1 skips none. Each cell's
        // element name is the cleaned header at its position, so a row with more cells than
        // headers throws, and that is reported as a CsvToXml error.
        var xml = new XElement(root,
            from line in rows.Where((row, index) => index > rowCntr)
            select new XElement("row",
            StringExtensions.MySplit(line, colSepar).Select((column, index) => new XElement(CreateClearXmlElementName(headers[index], "_"), column))
            )
            );

        result = new XmlDocument();

        // Built as an XElement, then parsed again into the XmlDocument that callers receive.
        result.LoadXml(xml.ToString());

      }
      catch (Exception ex)
      {
        throw new Exception("CsvToXml:error=" + ex.ToString());
      }

      return result;

    }

    //************************
    public static void CopyDirectory(string sourceDirectory, string targetDirectory)
    {
      var diSource = new DirectoryInfo(sourceDirectory);
      var diTarget = new DirectoryInfo(targetDirectory);

      CopyAll(diSource, diTarget);
    }

    private static void CopyAll(DirectoryInfo source, DirectoryInfo target)
    {
      // Creates the target, copies files with overwrite, then recurses into each subdirectory, so
      // the whole tree is copied.
      Directory.CreateDirectory(target.FullName);

      // Copy each file into the new directory.
      foreach (FileInfo fi in source.GetFiles())
      {
        fi.CopyTo(Path.Combine(target.FullName, fi.Name), true);
      }

      // Copy each subdirectory using recursion.
      foreach (DirectoryInfo diSourceSubDir in source.GetDirectories())
      {
        DirectoryInfo nextTargetSubDir =
            target.CreateSubdirectory(diSourceSubDir.Name);
        CopyAll(diSourceSubDir, nextTargetSubDir);
      }
    }

    //************************
    public static void CleanDirectory(string sourceDirectory)
    {
      CleanAll(new DirectoryInfo(sourceDirectory));
    }
    private static void CleanAll(DirectoryInfo source)
    {
      // Removes empty subdirectories bottom-up. Children are cleaned first, so a folder holding
      // only empty folders is removed as well. The starting folder and all files are kept.
      if (Directory.Exists(source.FullName))
      {
        foreach (DirectoryInfo directory in source.GetDirectories())
        {
          CleanAll(directory);
          if (directory.GetFiles().Length == 0 && directory.GetDirectories().Length == 0)
          {
            directory.Delete(true);
          }
        }
      }
    }

    //************************
    public static bool CheckFileAccordingMagicNumber(string file, string[] allowedExtension)
    {

      // A new FilesMagicNumberCollection is created for each call and CheckFile decides the
      // result.
      FilesMagicNumberCollection filesMagicNumberCollection = new FilesMagicNumberCollection();
      return filesMagicNumberCollection.CheckFile(file, allowedExtension);

    }

    //************************
    public static bool CheckFileAccordingMagicNumber(byte[] file, string[] allowedExtension)
    {

      FilesMagicNumberCollection filesMagicNumberCollection = new FilesMagicNumberCollection();
      return filesMagicNumberCollection.CheckFile(file, allowedExtension);

    }

    //************************
    /// <summary>
    /// remove " and ' from filename token
    /// </summary>
    /// <param name="fileName">filename</param>
    /// <returns>filename without quotes</returns>
    public static string GetFileNameWithoutWrongChars(string fileName)
    {
      // Also trims the byte-order-mark character U+FEFF at either end, then removes every control
      // character anywhere in the name.
      fileName = fileName.Trim().Trim(new char[] { '\'', '"', '\xFEFF' });
      fileName = new string(fileName.Where(c => !char.IsControl(c)).ToArray());
      return fileName;
    }

    //************************
    public static string TextCutterByLength(string str, int len, bool dots)
    {

      // Cuts to len characters and, with dots, appends ' ...', so the result can be up to len + 4
      // characters long.
      if (str.Length > len)
      {
        str = str.Substring(0, len) + (dots ? " ..." : string.Empty);
      }
      return str;

    }

    //************************
    public static string GetMimeMapping(string FileName)
    {

      string strContentType = string.Empty;

      if (!string.IsNullOrEmpty(FileName))
      {

        System.IO.FileInfo fi = new System.IO.FileInfo(FileName);

        // .ini and .log files are given text/plain; all others come from SimpleMappingHelper.
        if (StringExtensions.ContainsAny(fi.Extension, new[] { ".ini", ".log" }, StringComparison.OrdinalIgnoreCase))
        {
          return "text/plain";
        }

        return SimpleMappingHelper.GetMimeMapping(FileName);

      }

      return strContentType; ;

    }

    //************************
    public static string EditUrl(string Url, string param, string value)
    {

      // No query yet: appends ?param=value, or returns Url unchanged when value is empty.
      if (!Url.Contains("&") && !Url.Contains("?"))
      {
        if (!string.IsNullOrEmpty(value))
        {
          return string.Format("{0}?{1}={2}", Url, param, value);
        }
        else
        {
          return string.Format("{0}", Url);
        }

      }

      // Param not found after '&' or '?': appended with '&', or Url is returned unchanged for an
      // empty value.
      if (!Url.Contains(string.Format("&{0}", param)) && !Url.Contains(string.Format("?{0}", param)))
      {
        if (!string.IsNullOrEmpty(value))
        {
          return string.Format("{0}&{1}={2}", Url, param, value);
        }
        else
        {
          return string.Format("{0}", Url);
        }
      }

      // Otherwise the query is split and rebuilt: param's pair gets the new value, or is dropped
      // when value is empty, and the other pairs are copied. EditUrl("p?a=1&b=2", "a", "") gives
      // "p?b=2".
      string[] sUrl = Url.Split(new string[] { "?" }, StringSplitOptions.None);
      string[] sParams = sUrl[1].Split(new string[] { "&" }, StringSplitOptions.None);

      StringBuilder stringBuilder = new StringBuilder();
      stringBuilder.Append(sUrl[0]);

      for (int i = 0; i < sParams.Length; i++)//replace/edit/delete
      {

        if (sParams[i].StartsWith(param + "="))
        {
          if (i == 0)
          {
            if (!string.IsNullOrEmpty(value))
            {
              stringBuilder.AppendFormat("?{0}={1}", param, value);
            }
          }
          else
          {
            if (!string.IsNullOrEmpty(value))
            {
              stringBuilder.AppendFormat("&{0}={1}", param, value);
            }
          }
        }
        else
        {
          if (i == 0)
          {
            stringBuilder.AppendFormat("?{0}", sParams[i]);
          }
          else
          {
            // If nothing has been appended after the base yet, because the first pair was dropped,
            // this pair takes the '?'.
            stringBuilder.AppendFormat(stringBuilder.Length == sUrl[0].Length ? "?{0}" : "&{0}", sParams[i]);
          }
        }
      }

      string result = stringBuilder.ToString();
      // Trims a dangling separator left when pairs were dropped.
      if (result.EndsWith("&"))
      {
        result = result.Substring(0, result.Length - 1);
      }
      if (result.EndsWith("?"))
      {
        result = result.Substring(0, result.Length - 1);
      }

      return result;

    }

    //************************
    public static string EditUrl(string Url, string param, string value, bool WithRemapUrl, bool AddOrEdit, bool Delete)
    {

      // Classic query strings, or calls without remap, go to the three-argument form. Remapped
      // URLs carry parameters as '/&name=value' segments.
      if (!WithRemapUrl || Url.Contains("?"))
      {
        return EditUrl(Url, param, value);
      }

      // No parameter part yet: appended as '/&param=value'.
      if (!Url.Contains("/&") && !Url.Contains("/?"))
      {
        if (!string.IsNullOrEmpty(value))
        {
          return string.Format("{0}/&{1}={2}", Url, param, value);
        }
        else
        {
          return string.Format("{0}", Url);
        }

      }

      if (!Url.Contains(string.Format("&{0}", param)))
      {
        if (!string.IsNullOrEmpty(value))
        {
          return string.Format("{0}&{1}={2}", Url, param, value);
        }
        else
        {
          return string.Format("{0}", Url);
        }
      }

      // Splitting on '&' gives the base path first and the pairs after it.
      string[] sParams = Url.Split(new string[] { "&" }, StringSplitOptions.None);
      StringBuilder stringBuilder = new StringBuilder();
      stringBuilder.Append(sParams[0]);//add basic link without parameters

      for (int i = 1; i < sParams.Length; i++)//replace/edit/delete
      {

        if (sParams[i].StartsWith(param + "="))
        {
          // An empty value drops the parameter entirely.
          if (!string.IsNullOrEmpty(value))
          {

            // AddOrEdit treats the value as a comma list: a missing item is appended, and an
            // existing one is removed only with Delete. 'f=1,2' with 3 gives 'f=1,2,3'; with 2 and
            // Delete it gives 'f=1'.
            if (AddOrEdit)
            {
              string[] sValues = StringExtensions.MySplit(sParams[i], "=");

              if (sValues.Length == 2)
              {
                if ((("," + sValues[1] + ",").Contains("," + value + ",")))
                {
                  if (Delete)
                  {
                    sValues[1] = ("," + sValues[1] + ",").Replace("," + value + ",", ",");
                  }
                }
                else
                {
                  sValues[1] += "," + value;
                }
              }

              if (sValues[1].StartsWith(","))
              {
                sValues[1] = sValues[1].Substring(1);
              }
              if (sValues[1].EndsWith(","))
              {
                sValues[1] = sValues[1].Substring(0, sValues[1].Length - 1);
              }

              // A list left empty drops the pair.
              if (!string.IsNullOrEmpty(sValues[1]))
              {
                stringBuilder.AppendFormat("&{0}={1}", sValues[0], sValues[1]);
              }

            }
            else
            {
              stringBuilder.AppendFormat("&{0}={1}", param, value);
            }

          }
        }
        else
        {
          stringBuilder.AppendFormat("&{0}", sParams[i]);
        }
      }

      string result = stringBuilder.ToString();
      // Removes a trailing '/' left on the rebuilt URL.
      if (result.EndsWith("/"))
      {
        result = result.Substring(0, result.Length - 1);
      }

      return result;

    }

    //************************
    public static string GetUrlParam(string Url, string param)
    {

      if (!Url.Contains(string.Format("&", param)) && !Url.Contains(string.Format("&{0}", param)))
      {
        return string.Empty;
      }

      // Splits on '&' and returns the value of the first non-empty 'param=' piece, cut at any '?':
      // '/x/&id=5?y' gives '5'.
      string[] sParams = Url.Split(new string[] { "&" }, StringSplitOptions.None);

      for (int i = 0; i < sParams.Length; i++)
      {
        if (sParams[i].StartsWith(param + "=") && sParams[i].Length > param.Length + 1)
        {

          string result = sParams[i].Substring(param.Length + 1);

          if (result.Contains("?"))
          {
            result = result.Substring(0, result.IndexOf("?"));
          }

          return result;

        }

      }

      return string.Empty;

    }

    //************************
    public static ArrayList GetUrlParamsLikeArray(string Url, bool AlwaysRemapUrl)
    {

      ArrayList pList = new ArrayList();

      if (Url == null)
      {
        Url = string.Empty;
      }

      // Remap turns every form of query start ('?&', '?/&', '/?&' or a bare '?') into '/&', so
      // classic query strings parse the same way.
      if (AlwaysRemapUrl)
      {
        if (Url.Contains("?&"))
        {
          Url = Url.Replace("?&", "/&");
        }
        if (Url.Contains("?/&"))
        {
          Url = Url.Replace("?/&", "/&");
        }

        if (Url.Contains("/?&"))
        {
          Url = Url.Replace("/?&", "/&");
        }

        if (Url.Contains("?"))
        {
          Url = Url.Replace("?", "/&");
        }

      }

      // An unremapped URL that still has '?' gives an empty list.
      if (Url.Contains("?"))
      {
        return pList;
      }

      string[] sParams = Url.Split(new string[] { "&" }, StringSplitOptions.None);

      for (int i = 0; i < sParams.Length; i++)
      {
        // Each piece containing '=' and longer than two characters is added as the string array
        // from MySplit on '='. The base path piece counts too if it contains '='.
        if (sParams[i].Contains("=") && sParams[i].Length > 2)
        {
          pList.Add(StringExtensions.MySplit(sParams[i], "="));
        }

      }

      return pList;

    }

    //************************
    public static string RemoveParamFormUrl(string Url)
    {
      // Cuts at the first '/&', dropping every remapped parameter.
      if (!Url.Contains("/&"))
      {
        return Url;
      }

      Url = Url.Substring(0, Url.IndexOf("/&"));

      return Url;

    }

    //************************
    public static string[] AlignSingleColumn(string[] lines)
    {
      if (lines == null || lines.Length == 0) return lines;

      // Width is the longest trimmed line. Numeric lines are right-aligned and others
      // left-aligned, so ["12","abc","5"] gives [" 12","abc","  5"].
      int maxLen = lines.Max(l => (l?.Trim()?.Length ?? 0));

      return lines.Select(l =>
      {
        string trimmed = l?.Trim() ?? "";
        return StringExtensions.IsNumeric(trimmed) ? trimmed.PadLeft(maxLen) : trimmed.PadRight(maxLen);
      }).ToArray();
    }

    //************************
    public static string[] NormalizeExcelClipboard(string text, string lineBreakReplacement = "↵↵↵", string tabReplacement = "→→→")
    {

      var rows = new List<string>();
      var currentRow = new List<string>();
      var cell = new StringBuilder();

      // Single-pass parser for tab-separated clipboard text. Quoted cells can hold tabs and line
      // breaks, which become the replacement strings, so each output row is one tab-joined line:
      // 'a\t"x\ny"\r\nb' gives ["a\tx↵↵↵y", "b"].
      bool inQuotes = false;

      for (int i = 0; i < text.Length; i++)
      {
        char c = text[i];
        char? next = (i + 1 < text.Length) ? text[i + 1] : (char?)null;

        // Handle quotes (escaped double-quotes - "")
        if (c == '"')
        {
          if (inQuotes && next == '"')
          {
            cell.Append('"');
            i++; // skip the next quote
          }
          else
          {
            // Quote characters are never copied, and a quote toggles quoted mode even in the
            // middle of a cell.
            inQuotes = !inQuotes;
          }
          continue;
        }

        // Outside quotes → handle tab or line break
        if (!inQuotes && c == '\t')
        {
          currentRow.Add(cell.ToString());
          cell.Clear();
          continue;
        }

        // CR, LF or CRLF ends the row outside quotes.
        if (!inQuotes && (c == '\r' || c == '\n'))
        {
          if (c == '\r' && next == '\n')
            i++; // skip LF in CRLF

          currentRow.Add(cell.ToString());
          cell.Clear();

          rows.Add(string.Join("\t", currentRow));
          currentRow.Clear();
          continue;
        }

        // Inside quotes → handle line break or tab
        if (inQuotes)
        {
          if (c == '\r' || c == '\n')
          {
            if (c == '\r' && next == '\n')
              i++; // skip LF in CRLF

            // Inside quotes, CRLF becomes one replacement, not two.
            cell.Append(lineBreakReplacement);
            continue;
          }

          if (c == '\t')
          {
            cell.Append(tabReplacement);
            continue;
          }
        }

        // Normal character
        cell.Append(c);
      }

      // Final cell and row
      if (cell.Length > 0 || currentRow.Count > 0)
      {
        // Text ending in a line break adds no empty final row, because both the cell and the row
        // are empty at that point.
        currentRow.Add(cell.ToString());
        rows.Add(string.Join("\t", currentRow));
      }

      return rows.ToArray();
    }

    //************************
    public static string RemoveInvisibleCharacters(string input)
    {
      if (string.IsNullOrEmpty(input))
        return input;

      // Keeps CR, LF and tab among control characters and drops the listed bidirectional marks.
      // Other format characters, such as a zero-width space, remain.
      return new string(input
          .Where(c =>
              (!char.IsControl(c) || c == '\r' || c == '\n' || c == '\t') // keep CR, LF, TAB
              && !(c == '\u200E' || c == '\u200F' || c == '\u202A' || c == '\u202B' ||
                   c == '\u202C' || c == '\u202D' || c == '\u202E')       // drop direction marks
          )
          .ToArray());
    }

    //************************
    public static string EvaluateExpr(string expr)
    {
      string ErrorMessage = string.Empty;
      return EvaluateExpr(expr, out ErrorMessage);
    }

    public static string EvaluateExpr(string expr, out string ErrorMessage)
    {

      ErrorMessage = string.Empty;

      try
      {

        if (string.IsNullOrEmpty(expr) || !expr.Contains("#KAZAS_EVAL"))
        {
          return expr;
        }

        // At most 500 rounds, each handling the first directive that GetDirective returns.
        int iLimit = 500;
        while (expr.Contains("#KAZAS_EVAL") && iLimit > 0)
        {

          iLimit--;
          string kazasEval = MyStringExtensions.GetDirective(expr, "KAZAS_EVAL");
          string evalResult = kazasEval;

          try
          {
            // MyEvaluator's boolean becomes "1" or "0". On error the directive's own text is kept
            // and ErrorMessage records the most recent failure.
            evalResult = MyEvaluator.Evaluate(evalResult, false) ? "1" : "0";
          }
          catch (Exception e)
          {
            ErrorMessage = string.Format("EvaluateExpr:Eval:Error:{0}", e.ToString());
          }

          expr = expr.Replace("/*#KAZAS_EVAL_BEGIN;" + kazasEval + "#KAZAS_EVAL_END;*/", "/*#.KAZAS_EVAL_BEGIN;" + evalResult + "#.KAZAS_EVAL_END;*/");
          expr = expr.Replace("#KAZAS_EVAL_BEGIN;" + kazasEval + "#KAZAS_EVAL_END;", "/*#.KAZAS_EVAL_BEGIN;" + evalResult + "#.KAZAS_EVAL_END;*/");

          expr = expr.Replace("/*#KAZAS_EVAL=" + kazasEval + ";*/", "/*#.KAZAS_EVAL_BEGIN;" + evalResult + "#.KAZAS_EVAL_END;*/");
          expr = expr.Replace("#KAZAS_EVAL=" + kazasEval + ";", "/*#.KAZAS_EVAL_BEGIN;" + evalResult + "#.KAZAS_EVAL_END;*/");

        }

      }
      catch (Exception e)
      {
        ErrorMessage = string.Format("EvaluateExpr:Error:{0}", e.ToString());
      }

      return expr;

    }

    public static string EvalXmlPercentOff(XmlDocument XmlVstup, XmlDocument XmlVystup, string Str, XmlElement elementVstup, XmlElement elementVystup)
    {

      // The log is created here and then discarded.
      ConcurrentQueue<LogItem> Log = new ConcurrentQueue<LogItem>();
      return EvalXmlPercentOff(XmlVstup, XmlVystup, Str, elementVstup, elementVystup, out Log);

    }

    public static string EvalXmlPercentOff(XmlDocument XmlVstup, XmlDocument XmlVystup, string Str, XmlElement elementVstup, XmlElement elementVystup, out ConcurrentQueue<LogItem> Log)
    {

      // d maps generated keys to raw :SQL values. They are put back only after EvaluateExpr, so
      // raw SQL text is never scanned by the substitution loop or the evaluator.
      Dictionary<string, string> d = new Dictionary<string, string>();
      int iLoopCounter = 0;//protection
      int iLoopCounterMax = 500;
      string sSepar = string.Empty;
      string ErrorMessage = string.Empty;
      Log = new ConcurrentQueue<LogItem>();

      // #OUTER_XML# takes the output document and #INNER_XML# the input document, both as
      // OuterXml.
      if (Str.Contains("#OUTER_XML#"))
      {
        Str = Str.Replace("#OUTER_XML#", XmlVystup != null ? XmlVystup.OuterXml : "");
      }

      if (Str.Contains("#INNER_XML#"))
      {
        Str = Str.Replace("#INNER_XML#", XmlVstup != null ? XmlVstup.OuterXml : "");
      }

      try
      {
        // Each round resolves one placeholder, replacing all its identical occurrences. The
        // 500-round cap stops loops where substituted values bring placeholders back in.
        while ((Str.Contains("%in:") || Str.Contains("%out:")) && !string.IsNullOrEmpty(Str))
        {

          //protection
          iLoopCounter++;
          if (iLoopCounter > iLoopCounterMax)
          {
            try
            {
              LogItem.LogStep(LogItem.LogType.DBG, $"EvalXmlPercentOff_Trace(2) (počet zanoření > {iLoopCounterMax})", ref Log);
              break;
            }
            catch
            {
              break;
            }

          }

          bool bsql = false;
          bool bToUnicode = false;
          bool bSelectSingleNodeExistsVyraz = false;

          bool bIsInput = true;
          bool bAddQuotes = true;

          bool bNum = false;
          bool bNA = false;

          bool bToLower = false;
          bool bToUpper = false;
          bool bToTrim = false;

          bool bDt = false;
          bool bDtMax = false;
          bool bDtActDo = false;
          bool bDtActDt = false;

          bool bInnerXml = false;
          bool bOuterXml = false;

          string vysledek = string.Empty;
          string sVar = string.Empty;
          string varInfo = string.Empty;

          // %in: is handled before %out: whenever both remain.
          if (Str.Contains("%in:") && Str.Contains("%"))
          {

            // varInfo is the text between '%in:' and the next '%', so '%in:order/id:NUM%' gives
            // 'order/id:NUM'.
            varInfo = Str.Substring(Str.IndexOf("%in:") + "%in:".Length, Str.IndexOf("%", Str.IndexOf("%in:") + "%in:".Length) - Str.IndexOf("%in:") - "%in:".Length);
            sVar = string.Format("%in:" + StringExtensions.SafeFormat(varInfo) + "%");

          }
          else if (Str.Contains("%out:") && Str.Contains("%"))
          {

            varInfo = Str.Substring(Str.IndexOf("%out:") + "%out:".Length, Str.IndexOf("%", Str.IndexOf("%out:") + "%out:".Length) - Str.IndexOf("%out:") - "%out:".Length);
            sVar = string.Format("%out:" + StringExtensions.SafeFormat(varInfo) + "%");

            bIsInput = false;

          }

          try
          {
            LogItem.LogStep(LogItem.LogType.DBG, string.Format("EvalXmlPercentOff_Trace(10):percentOffContent:{0}", varInfo.Contains("{") ? varInfo.Replace("{", "{{").Replace("}", "}}") : varInfo), ref Log);
          }
          catch
          { }

          try
          {
            LogItem.LogStep(LogItem.LogType.TRC, string.Format("EvalXmlPercentOff_Trace(10):percentOffContent:{0}, elementVstup={1}, elementVstup={2}", varInfo.Contains("{") ? varInfo.Replace("{", "{{").Replace("}", "}}") : varInfo, StringExtensions.Left(GetRawXml(elementVstup.OuterXml, false), 200), StringExtensions.Left(GetRawXml(elementVystup.OuterXml, false), 200)), ref Log);
          }
          catch
          { }

          if (!string.IsNullOrEmpty(varInfo))
          {

            // Modifier suffixes are removed from the end of varInfo repeatedly, up to 50 rounds,
            // so they can be stacked in any order: 'x:NUM:TRIM' sets both bNum and bToTrim.
            string[] arrSepar = new string[] {
              ":",
              ":NA",

              ":SQL",
              ":AA",
              ":EXISTS",

              ":UNICODE",

              ":LOWER",
              ":UPPER",
              ":TRIM",

              ":DT",
              ":DTMAX",
              ":DTACTDO",
              ":DTACTDT",

              ":NUM",
              ":INNER_XML", ":OUTER_XML"
            };

            int iVarCount = 0;
            while (StringExtensions.ContainsAny(varInfo, arrSepar) && iVarCount < 50)
            {

              iVarCount++;//protection

              sSepar = ":SQL";
              if (varInfo.EndsWith(sSepar))
              {
                bsql = true;
                varInfo = varInfo.Substring(0, varInfo.Length - sSepar.Length);
              }

              sSepar = ":NA";
              if (varInfo.EndsWith(sSepar))
              {
                // :NA turns quoting off.
                bAddQuotes = false;
                varInfo = varInfo.Substring(0, varInfo.Length - sSepar.Length);
              }

              sSepar = ":AA";
              if (varInfo.EndsWith(sSepar))
              {
                // :AA forces quoting back on and marks the value for quoting even when a later
                // flag cleared bAddQuotes.
                bAddQuotes = true;
                bNA = true;
                varInfo = varInfo.Substring(0, varInfo.Length - sSepar.Length);
              }

              sSepar = ":EXISTS";
              if (varInfo.EndsWith(sSepar))
              {
                bSelectSingleNodeExistsVyraz = true;
                varInfo = varInfo.Substring(0, varInfo.Length - sSepar.Length);
              }

              sSepar = ":UNICODE";
              if (varInfo.EndsWith(sSepar))
              {
                bToUnicode = true;
                varInfo = varInfo.Substring(0, varInfo.Length - sSepar.Length);
              }

              sSepar = ":LOWER";
              if (varInfo.EndsWith(sSepar))
              {
                bToLower = true;
                varInfo = varInfo.Substring(0, varInfo.Length - sSepar.Length);
              }

              sSepar = ":UPPER";
              if (varInfo.EndsWith(sSepar))
              {
                bToUpper = true;
                varInfo = varInfo.Substring(0, varInfo.Length - sSepar.Length);
              }

              sSepar = ":TRIM";
              if (varInfo.EndsWith(sSepar))
              {
                bToTrim = true;
                varInfo = varInfo.Substring(0, varInfo.Length - sSepar.Length);
              }

              sSepar = ":DT";
              if (varInfo.EndsWith(sSepar))
              {
                bDt = true;
                varInfo = varInfo.Substring(0, varInfo.Length - sSepar.Length);
              }

              sSepar = ":DTMAX";
              if (varInfo.EndsWith(sSepar))
              {
                bDt = true;
                bDtMax = true;
                varInfo = varInfo.Substring(0, varInfo.Length - sSepar.Length);
              }

              sSepar = ":DTACTDO";
              if (varInfo.EndsWith(sSepar))
              {
                bDt = true;
                bDtActDo = true;
                varInfo = varInfo.Substring(0, varInfo.Length - sSepar.Length);
              }

              sSepar = ":DTACTDT";
              if (varInfo.EndsWith(sSepar))
              {
                bDt = true;
                bDtActDt = true;
                varInfo = varInfo.Substring(0, varInfo.Length - sSepar.Length);
              }

              // :NUM normalizes number text and disables quoting.
              sSepar = ":NUM";
              if (varInfo.EndsWith(sSepar))
              {
                bNum = true;
                bAddQuotes = false;
                varInfo = varInfo.Substring(0, varInfo.Length - sSepar.Length);
              }

              sSepar = ":INNER_XML";
              if (varInfo.EndsWith(sSepar))
              {
                bInnerXml = true;
                varInfo = varInfo.Substring(0, varInfo.Length - sSepar.Length);
              }

              sSepar = ":OUTER_XML";
              if (varInfo.EndsWith(sSepar))
              {
                bOuterXml = true;
                varInfo = varInfo.Substring(0, varInfo.Length - sSepar.Length);
              }

              sSepar = ":";
              if (varInfo.EndsWith(sSepar))
              {
                varInfo = varInfo.Substring(0, varInfo.Length - sSepar.Length);
              }

            }

            if (!string.IsNullOrEmpty(varInfo))
            {
              XmlNamespaceManager manager = null;
              try
              {

                // %out: reads from elementVystup and %in: from elementVstup. Each gets an 'ns'
                // prefix bound to its document root's namespace.
                if (!bIsInput)
                {
                  try
                  {
                    if (elementVystup != null && elementVystup.OwnerDocument != null && elementVystup.OwnerDocument.NameTable != null)
                    {
                      manager = new XmlNamespaceManager(elementVystup.OwnerDocument.NameTable);
                      manager.AddNamespace("ns", elementVystup.OwnerDocument.DocumentElement?.NamespaceURI);
                    }
                    else if (XmlVystup != null && XmlVystup.NameTable != null)
                    {
                      manager = new XmlNamespaceManager(XmlVystup.NameTable);
                      manager.AddNamespace("ns", XmlVystup.DocumentElement?.NamespaceURI);
                    }

                  }
                  catch (Exception ex)
                  {
                    try
                    {
                      LogItem.LogStep(LogItem.LogType.ERR, string.Format("EvalXmlPercentOff:In:SelectSingleNode:Namespaces:Error:{0}", ex.ToString()), ref Log);
                    }
                    catch
                    { }
                  }

                  // :EXISTS yields "1" or "0" depending on whether the node exists.
                  if (bSelectSingleNodeExistsVyraz)
                  {
                    vysledek = "0";//false

                    if (elementVystup?.SelectSingleNode(varInfo, manager) != null)
                    {
                      vysledek = "1";//true
                    }
                  }
                  else if (bInnerXml)
                  {
                    // :INNER_XML and :OUTER_XML return markup, and the default is InnerText. A
                    // missing node gives null.
                    vysledek = elementVystup?.SelectSingleNode(varInfo, manager)?.InnerXml;
                  }
                  else if (bOuterXml)
                  {
                    vysledek = elementVystup?.SelectSingleNode(varInfo, manager)?.OuterXml;
                  }
                  else
                  {
                    vysledek = elementVystup?.SelectSingleNode(varInfo, manager)?.InnerText;
                  }

                }
                else
                {
                  try
                  {
                    if (elementVstup != null && elementVstup.OwnerDocument != null && elementVstup.OwnerDocument.NameTable != null)
                    {
                      manager = new XmlNamespaceManager(elementVstup.OwnerDocument.NameTable);
                      manager.AddNamespace("ns", elementVstup.OwnerDocument.DocumentElement.NamespaceURI);
                    }
                  }
                  catch (Exception ex)
                  {
                    try
                    {
                      LogItem.LogStep(LogItem.LogType.ERR, string.Format("EvalXmlPercentOff:Out:SelectSingleNode:Namespaces:Error:{0}", ex.ToString()), ref Log);
                    }
                    catch
                    { }
                  }

                  if (bSelectSingleNodeExistsVyraz)
                  {
                    vysledek = "0";//false
                    if (elementVstup?.SelectSingleNode(varInfo, manager) != null)
                    {
                      vysledek = "1";//true
                    }

                  }
                  else if (bInnerXml)
                  {
                    vysledek = elementVstup?.SelectSingleNode(varInfo, manager)?.InnerXml;
                  }
                  else if (bOuterXml)
                  {
                    vysledek = elementVstup?.SelectSingleNode(varInfo, manager)?.OuterXml;
                  }
                  else
                  {
                    vysledek = elementVstup?.SelectSingleNode(varInfo, manager)?.InnerText;
                  }

                }

              }
              catch (Exception ex)
              {
                try
                {
                  LogItem.LogStep(LogItem.LogType.ERR, string.Format("EvalXmlPercentOff:SelectSingleNode:Error:{0}", ex.ToString()), ref Log);
                }
                catch
                { }
              }

              try
              {
                LogItem.LogStep(LogItem.LogType.DBG, string.Format("EvalXmlPercentOff_Trace(20):percentOffContent:{0},result:{1}", varInfo.Contains("{") ? varInfo.Replace("{", "{{").Replace("}", "}}") : varInfo, vysledek.Contains("{") ? vysledek.Replace("{", "{{").Replace("}", "}}") : vysledek), ref Log);
              }
              catch
              { }

              // :SQL puts a unique key in the text now and the raw value in at the very end, with
              // no quoting or escaping.
              if (bsql)
              {
                string d1 = "MELTETIX_RAW_SQL_" + System.Guid.NewGuid().ToString("N");
                d.Add(d1, vysledek ?? string.Empty);
                vysledek = d1;
              }
              else
              {
                // Quote doubling applies to every plain value, and to XML results when any quote
                // flag is set. bAddQuotes starts true, so XML results are escaped unless :NA was
                // given.
                if ((!bInnerXml && !bOuterXml) || bToUnicode || bNA || bAddQuotes)
                {
                  vysledek = PrepareForSql(vysledek, false, false, false);
                }

                if (bToLower)
                { vysledek = vysledek.ToLower(); }
                else if (bToUpper)
                { vysledek = vysledek.ToUpper(); }

                if (bToTrim)
                { vysledek = vysledek.Trim(); }

                // :UNICODE wraps the value as N'...' and skips date, number and plain quoting.
                if (bToUnicode)
                {
                  vysledek = "N'" + vysledek + "'";
                }
                else
                {

                  // :DT parses the value. Anything not after the 1901 cutoff, empty included,
                  // becomes a year-9999 date with :DTMAX, today with :DTACTDO, or now with
                  // :DTACTDT, and otherwise stays as parsed. Output uses 'yyyy-MM-dd
                  // HH:mm:ss:fff', with a colon before the milliseconds.
                  if (bDt)
                  {
                    DateTime dtDATE = StringToDateTime(vysledek);
                    if (dtDATE <= StringToDateTime("1901-01-01"))
                    {
                      if (bDtMax)
                      {
                        dtDATE = StringToDateTime("9999-01-01");
                      }
                      else if (bDtActDo)
                      {
                        dtDATE = StringToDateTime(DateTime.Now.ToString("yyyy-MM-dd"));
                      }
                      else if (bDtActDt)
                      {
                        dtDATE = DateTime.Now;
                      }
                    }
                    vysledek = dtDATE.ToString("yyyy-MM-dd HH:mm:ss:fff");

                  }

                  if (bNum)
                  {
                    vysledek = StringToNumericToString(vysledek);
                  }

                  // Quoting is applied last, so the plain text it's becomes 'it''s', and '1.250,5'
                  // with :NUM becomes 1250.5 without quotes.
                  if (bNA | bAddQuotes)
                  {
                    vysledek = "'" + vysledek + "'";
                  }
                }

              }

            }

          }

          Str = Str.Replace(sVar, vysledek);

          try
          {
            LogItem.LogStep(LogItem.LogType.DBG, string.Format("EvalXmlPercentOff_Trace(10):percentOffContent:End:{0}", varInfo.Contains("{") ? varInfo.Replace("{", "{{").Replace("}", "}}") : varInfo), ref Log);
          }
          catch
          { }

        }
      }
      catch (Exception ex)
      {
        try
        {
          LogItem.LogStep(LogItem.LogType.ERR, string.Format("EvalXmlPercentOff_Error:{0}", ex.ToString()), ref Log);
        }
        catch { }
      }

      ErrorMessage = string.Empty;
      // KAZAS_EVAL directives run after substitution, so they can test substituted values.
      Str = EvaluateExpr(Str, out ErrorMessage);
      if (!string.IsNullOrEmpty(ErrorMessage))
      {
        try
        {
          LogItem.LogStep(LogItem.LogType.ERR, ErrorMessage, ref Log);
        }
        catch
        { }
      }

      try
      {
        LogItem.LogStep(LogItem.LogType.TRC, "EvalXmlPercentOff_Trace:END", ref Log);
      }
      catch
      { }

      // Raw :SQL values replace their keys last.
      foreach (KeyValuePair<string, string> pair in d)
      {
        Str = Str.Replace(pair.Key, pair.Value);
      }

      return Str;

    }


  }

}
