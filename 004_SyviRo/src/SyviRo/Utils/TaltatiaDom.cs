/*
 * Turns files, strings and delimited text into XmlDocument content, writes documents back out, and
 * wraps common DOM and XPath operations. The short XmlLoad overloads all forward to the full
 * XmlLoad, which either parses an XML file, creates an empty root element, or splits a text file
 * into numbered row elements; XmlLoadString repeats the text path for in-memory input. Both
 * loaders, and XmlSave before writing, can run an XSLT stylesheet and load its output back into
 * the caller's own document instance. Several helpers throw for a missing node, name or result,
 * while the Try helpers return an empty string or null.
 */
namespace SyviRo.Utils;

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using SyviRo.Utils;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;

public static class TaltatiaDom
{
    /// <summary>
    /// Returns a new document with no declaration and no root element; the XmlLoad overloads fill
    /// such a document in place.
    /// </summary>
    public static XmlDocument XmlInitialize()
    {
        XmlDocument doc = new XmlDocument();
        if (doc == null) throw new NullReferenceException("The new document was not created");
        return doc;
    }

    /// <summary>
    /// Creates an empty document whose root element is nodename, declared as windows-1250; with no
    /// filename and no separators the full overload takes its empty-root path.
    /// </summary>
    public static void XmlLoad(XmlDocument doc, string nodename)
    {
        XmlLoad(doc, null, null, nodename, null, null, null, null, false, false, false, null, false, "", 20);
    }

    /// <summary>
    /// Same empty-root path, but the declaration names the given encoding's HeaderName, and
    /// globalNS is written as is inside the root start tag, so it must already be valid attribute
    /// markup.
    /// </summary>
    public static void XmlLoad(XmlDocument doc, string nodename, Encoding encoding, string globalNS = "")
    {
        XmlLoad(doc, null, null, nodename, null, null, null, null, false, false, false, encoding, false, globalNS, 20);
    }

    /// <summary>
    /// Parses an XML file and, when xsltname is set, transforms it; in this path the encoding only
    /// affects how the stylesheet is re-encoded and what its xsl:output encoding is set to.
    /// </summary>
    public static void XmlLoadXmlFile(XmlDocument doc, string filename, string xsltname, Encoding encoding = null, bool useXmlReader = false)
    {
        XmlLoad(doc, filename, xsltname, null, null, null, null, null, false, false, useXmlReader, encoding, false, "", 20);
    }

    /// <summary>
    /// Same file load without an explicit encoding, so a rewritten xsl:output encoding gets the
    /// WebName of EncodingExtensions.Encoding1250.
    /// </summary>
    public static void XmlLoadXmlFile(XmlDocument doc, string filename, string xsltname, bool useXmlReader = false)
    {
        XmlLoad(doc, filename, xsltname, null, null, null, null, null, false, false, useXmlReader, null, false, "", 20);
    }

    /// <summary>
    /// Chooses one of three sources: an XML file when there is a filename and no row separator, an
    /// empty root when there is neither, and a delimited text file when rowsepar is set. The text
    /// path creates one row element per non-empty line, numbered from id 1; structrow with
    /// structrowx groups lines into a head row followed by subrows, and colsepar splits fields into
    /// numbered column elements. debugMode and the XSLT step then apply to whichever document was
    /// built.
    /// </summary>
    public static void XmlLoad(XmlDocument doc, string filename, string xsltname, string nodename, string rowsepar, string colsepar, string structrow, string structrowx, bool enableXsltScript = false, bool debugMode = false, bool useXmlReader = false, Encoding encoding = null, bool useOldAmpReplacing = false, string globalNS = "", int typZdroje = 20)
    {
        if (doc == null)
            throw new ArgumentNullException(nameof(doc));
        // Empty strings count as absent for every optional text argument, so callers may pass ""
        // and null interchangeably.
        if (filename != null && filename.Equals(""))
            filename = null;
        if (xsltname != null && xsltname.Equals(""))
            xsltname = null;
        if (nodename != null && nodename.Equals(""))
            nodename = null;
        if (rowsepar != null && rowsepar.Equals(""))
            rowsepar = null;
        if (colsepar != null && colsepar.Equals(""))
            colsepar = null;
        if (structrow != null && structrow.Equals(""))
            structrow = null;
        if (structrowx != null && structrowx.Equals(""))
            structrowx = null;
        if (rowsepar == null && filename != null)
        {
            // useXmlReader routes the file through XmlReader.Create with default XmlReaderSettings
            // instead of letting doc.Load open it by path.
            if (!useXmlReader)
            {
                doc.Load(filename);
            }
            else
            {
                XmlReader reader = XmlReader.Create(filename);
                doc.Load(reader);
            }
        }
        else if (rowsepar == null && filename == null)
        {
            // A nodename may carry attributes after a space: "data version='2'" gives the start
            // tag <data version='2'> and the end tag </data>, because only the first word closes
            // the element.
            if (nodename == null)
                nodename = "root";
            string str = "";
            string[] strArray = nodename.Split(' ');
            if (strArray.Length > 1)
                str = strArray[0];
            // Without an encoding the declaration says windows-1250; the XSLT step below may read
            // this label back when the stylesheet names no encoding itself.
            if (string.IsNullOrEmpty(globalNS))
                doc.LoadXml("<?xml version=\"1.0\" encoding=" + (encoding == null ? "\"windows-1250\"" : "\"" + encoding.HeaderName + "\"") + " standalone=\"no\"?><" + nodename + "></" + (string.IsNullOrEmpty(str) ? nodename : str) + ">");
            else
                doc.LoadXml("<?xml version=\"1.0\" encoding=" + (encoding == null ? "\"windows-1250\"" : "\"" + encoding.HeaderName + "\"") + " standalone=\"no\"?><" + nodename + " " + globalNS + "></" + (string.IsNullOrEmpty(str) ? nodename : str) + ">");
        }
        else if (rowsepar != null)
        {
            // The file is decoded with the given encoding or, without one, with whatever
            // PBBlob.GetEncodingByHeader picks for the file; the whole text is read into memory
            // before splitting.
            Encoding fileEnc = encoding ?? PBBlob.GetEncodingByHeader(filename);
            StreamReader streamReader = new StreamReader(filename, fileEnc);
            string txt = streamReader.ReadToEnd();
            streamReader.Close();
            if (nodename == null)
                nodename = "root";
            // Here the end tag repeats the full nodename, so nodename must be a plain element
            // name; it is also used below to find the root by tag name.
            if (string.IsNullOrEmpty(globalNS))
                doc.LoadXml("<?xml version=\"1.0\" encoding=" + (encoding == null ? "\"windows-1250\"" : "\"" + encoding.HeaderName + "\"") + " standalone=\"no\"?><" + nodename + "></" + nodename + ">");
            else
                doc.LoadXml("<?xml version=\"1.0\" encoding=" + (encoding == null ? "\"windows-1250\"" : "\"" + encoding.HeaderName + "\"") + " standalone=\"no\"?><" + nodename + " " + globalNS + "></" + nodename + ">");
            // Separators may be given as tokens: the list alternates a token and its character, so
            // a rowsepar written as \13\10 or a colsepar written as \59 becomes CR LF or a
            // semicolon. Only the separators are substituted, never the text.
            StringExtensions.SubstituteTreeElement tokenSubstitutionTable = StringExtensions.Substitute("\\13|\r|\\10|\n|\\9|\t|\\59|;", "|");
            rowsepar = StringExtensions.Substitute(rowsepar, tokenSubstitutionTable);
            if (colsepar != null)
                colsepar = StringExtensions.Substitute(colsepar, tokenSubstitutionTable);
            // This second table pairs &, <, >, " and ' with their entities; it is applied to field
            // and subrow text that is spliced into InnerXml, so that text stays text.
            StringExtensions.SubstituteTreeElement substituteTreeElement = StringExtensions.Substitute("&|&amp;|<|&lt;|>|&gt;|\"|&quot;|'|&apos;", "|");
            string[] strArray;
            // typZdroje 30 marks CSV input, where lines broken inside a quoted field are joined
            // back by ParseCsvLines. When the row separator contains a line feed, CRLF is first
            // turned into LF in both text and separator, so files with either line ending split
            // the same way. Any other typZdroje splits on the exact separator string with no quote
            // handling.
            if (typZdroje == 30)
            {
                if (rowsepar.Contains("\n"))
                    strArray = ParseCsvLines(txt.Replace("\r\n", "\n").Split(rowsepar.Replace("\r\n", "\n"))).ToArray();
                else
                    strArray = ParseCsvLines(txt.Split(rowsepar)).ToArray();
            }
            else
                strArray = txt.Split(rowsepar);
            // Matches C0 control characters other than tab, line feed and carriage return, most of
            // which XML 1.0 does not allow, plus DEL; NUL is outside the pattern.
            Regex regex = new Regex("[\\x01-\\x08]|\\x0B|\\x0C|[\\x0E-\\x1F]|\\x7F");
            // element keeps the last row built across iterations; it is null only until the first
            // non-empty line.
            XmlElement element = null;
            // Row and subrow ids share this counter: with one head line and two subrows the row
            // gets id 1, its subrows 2 and 3, and the next row 4.
            int nextId = 1;
            for (int index = 0; index < strArray.Length; ++index)
            {
                if (regex.IsMatch(strArray[index]))
                {
                    strArray[index] = regex.Replace(strArray[index], string.Empty);
                }
                // Empty lines, including ones that held only stripped control characters, create
                // no row and use no id.
                if (strArray[index] != "")
                {
                    element = doc.CreateElement("row");
                    XmlAddAttribute(element, "id", nextId.ToString());
                    ++nextId;
                    // The four branches pick a layout from which of colsepar, structrow and
                    // structrowx are set; any other mix, such as structrow without structrowx,
                    // leaves the row with only its id.
                    if (rowsepar != null && structrow != null && structrowx != null && colsepar == null)
                    {
                        StringBuilder stringBuilder = new StringBuilder();
                        // structrowx is a 1-based column and structrow the text expected there:
                        // with structrowx "3" and structrow "HD", the line "01HD..." loses its
                        // first 2 characters and counts as a head line. A non-head line reached
                        // here yields a row with only its id, and a line shorter than structrowx -
                        // 1 characters makes Remove throw.
                        if (strArray[index].Remove(0, int.Parse(structrowx) - 1).StartsWithOrdinal(structrow))
                        {
                            // The head line goes into InnerXml with only its ampersands escaped,
                            // so it must otherwise be well-formed XML already.
                            stringBuilder.Append("<textrow>" + strArray[index].Replace("&", "&amp;") + "</textrow>");
                            // Following lines are folded in as subrows until the next head line,
                            // an empty line or the end; the loop advances the outer index, so the
                            // for loop does not visit those lines again.
                            while (index + 1 < strArray.Length && !strArray[index + 1].Remove(0, int.Parse(structrowx) - 1).StartsWithOrdinal(structrow) && strArray[index + 1] != "")
                            {
                                ++index;
                                // Subrow text is fully entity-escaped, so any markup in it ends up
                                // as text.
                                stringBuilder.Append("<subrow id=\"" + nextId.ToString() + "\">" + StringExtensions.Substitute(strArray[index], substituteTreeElement) + "</subrow>");
                                ++nextId;
                            }
                            element.InnerXml = stringBuilder.ToString();
                        }
                    }
                    else if (rowsepar != null && structrow != null && structrowx != null && colsepar != null)
                    {
                        StringBuilder stringBuilder = new StringBuilder();
                        if (strArray[index].Remove(0, int.Parse(structrowx) - 1).StartsWithOrdinal(structrow))
                        {
                            // splitWithQuotation drops the quotes around a field whose closing
                            // quote is directly followed by the separator.
                            string[] strArray2 = splitWithQuotation(strArray[index], colsepar);
                            for (int columnIndex = 0; columnIndex < strArray2.Length; ++columnIndex)
                            {
                                // The head row's columns also have only their ampersands escaped,
                                // unlike the subrow columns below.
                                stringBuilder.Append("<column id=\"" + (columnIndex + 1).ToString() + "\">" + strArray2[columnIndex].Replace("&", "&amp;") + "</column>");
                            }
                            // Same grouping as the plain structured branch, but each subrow holds
                            // its own column elements, numbered from 1 again in every subrow.
                            while (index + 1 < strArray.Length && !strArray[index + 1].Remove(0, int.Parse(structrowx) - 1).StartsWithOrdinal(structrow) && strArray[index + 1] != "")
                            {
                                ++index;
                                stringBuilder.Append("<subrow id=\"" + nextId.ToString() + "\">");
                                string[] strArray3 = splitWithQuotation(strArray[index], colsepar);
                                for (int columnIndex = 0; columnIndex < strArray3.Length; ++columnIndex)
                                {
                                    stringBuilder.Append("<column id=\"" + (columnIndex + 1).ToString() + "\">" + StringExtensions.Substitute(strArray3[columnIndex], substituteTreeElement) + "</column>");
                                }
                                stringBuilder.Append("</subrow>");
                                ++nextId;
                            }
                            element.InnerXml = stringBuilder.ToString();
                        }
                    }
                    else if (rowsepar != null && structrow == null && structrowx == null && colsepar == null)
                    {
                        // With useOldAmpReplacing, each "&" becomes the marker "%AMP%" followed by
                        // the rest of its escaped form, "%AMP%amp;".
                        if (!useOldAmpReplacing)
                            element.InnerText = strArray[index];
                        else
                            element.InnerText = strArray[index].Replace("&", "%AMP%amp;");
                    }
                    else if (rowsepar != null && colsepar != null && structrow == null && structrowx == null)
                    {
                        // Each line becomes columns with ids from 1, and each field is escaped
                        // before it goes into InnerXml.
                        string[] strArray4 = splitWithQuotation(strArray[index], colsepar);
                        StringBuilder stringBuilder = new StringBuilder();
                        for (int columnIndex = 0; columnIndex < strArray4.Length; ++columnIndex)
                        {
                            stringBuilder.Append("<column id=\"" + (columnIndex + 1).ToString() + "\">" + StringExtensions.Substitute(strArray4[columnIndex], substituteTreeElement) + "</column>");
                        }
                        element.InnerXml = stringBuilder.ToString();
                    }
                }
                // The root is looked up on every pass. After an empty line element still holds the
                // previous row, which is appended again; AppendChild first removes a node already
                // in the tree, so that row simply stays the last child.
                XmlNodeList elementsByTagName = doc.GetElementsByTagName(nodename);
                if (elementsByTagName != null && elementsByTagName.Count > 0 && element != null)
                {
                    elementsByTagName[0].AppendChild(element);
                }
            }
        }
        // debugMode writes the built document as Xml1.xml beside the source file before any
        // transform; write errors are ignored, while a ThreadAbortException is rethrown.
        if (debugMode)
        {
            string str = Path.Combine(Path.GetDirectoryName(filename), "Xml1.xml");
            try
            {
                doc.Save(str);
            }
            catch (System.Threading.ThreadAbortException)
            {
                throw;
            }
            catch
            {
            }
        }
        // The transform runs on the built document and its output replaces the document's content.
        // useCustomEncoding records whether the caller chose an encoding before windows-1250 from
        // EncodingExtensions.Encoding1250 is filled in.
        if (xsltname != null)
        {
            bool useCustomEncoding = encoding != null;
            if (encoding == null)
                encoding = EncodingExtensions.Encoding1250;
            MemoryStream memoryStream = new MemoryStream();
            XslCompiledTransform xslCompiledTransform = new XslCompiledTransform();
            XmlDocument xmlDocument = new XmlDocument();
            // The stylesheet is first loaded as a document with whitespace kept, so it can be
            // inspected and edited before compiling without losing whitespace text nodes.
            XmlReader reader = XmlReader.Create(xsltname, new XmlReaderSettings()
            {
                IgnoreWhitespace = false
            });
            xmlDocument.PreserveWhitespace = true;
            xmlDocument.Load(reader);
            // Only an element written with the literal prefix xsl: is found; with none, the
            // XmlNodeList indexer gives null and the stylesheet is compiled straight from its
            // file.
            XmlNode node = xmlDocument.GetElementsByTagName("xsl:output")[0];
            // The stylesheet is rewritten only when xsl:output already names an encoding, the
            // caller passed one, or its method is text.
            if (node != null && (node.Attributes.GetNamedItem("encoding") != null | useCustomEncoding || node.Attributes.GetNamedItem("method")?.Value == "text"))
            {
                // encoding1 turns the edited stylesheet text back into bytes for the reader. Its
                // name comes, in order, from the stylesheet's XML declaration, the xsl:output
                // encoding attribute, the loaded document's declaration, and finally encoding; a
                // stylesheet with no declaration and output encoding="utf-8" is written back as
                // UTF-8.
                Encoding encoding1 = EncodingExtensions.GetEncoding(xmlDocument.FirstChild.NodeType != XmlNodeType.XmlDeclaration || string.IsNullOrEmpty(((XmlDeclaration)xmlDocument.FirstChild).Encoding) ? (node.Attributes.GetNamedItem("encoding") != null ? node.Attributes.GetNamedItem("encoding").Value : doc.FirstChild.NodeType != XmlNodeType.XmlDeclaration || string.IsNullOrEmpty(((XmlDeclaration)doc.FirstChild).Encoding) ? encoding.WebName : ((XmlDeclaration)doc.FirstChild).Encoding) : ((XmlDeclaration)xmlDocument.FirstChild).Encoding);
                XmlNode namedItem = node.Attributes.GetNamedItem("encoding");
                if (namedItem == null)
                    namedItem = node.Attributes.Append(xmlDocument.CreateAttribute("encoding"));
                // xsl:output is forced to the chosen encoding, adding the attribute if missing, so
                // the transform output declares and uses that encoding.
                namedItem.Value = encoding.WebName;
                // A document's InnerXml includes its XML declaration, so the bytes carry the
                // stylesheet's own declaration to the reader.
                string outerXml = xmlDocument.InnerXml;
                MemoryStream input = new MemoryStream(encoding1.GetBytes(outerXml));
                XmlTextReader reader1 = new XmlTextReader(input);
                // WhitespaceHandling.All keeps whitespace-only text nodes when the edited
                // stylesheet is compiled, matching the PreserveWhitespace load above.
                reader1.WhitespaceHandling = WhitespaceHandling.All;
                // enableXsltScript selects the Load overloads that take XsltSettings and an
                // XmlUrlResolver; the settings object is left at its defaults.
                if (enableXsltScript)
                {
                    XsltSettings settings = new XsltSettings();
                    XmlUrlResolver xmlUrlResolver = new XmlUrlResolver();
                    xslCompiledTransform.Load(reader1, settings, xmlUrlResolver);
                }
                else
                {
                    xslCompiledTransform.Load(reader1);
                }
                input.Close();
            }
            else
            {
                if (enableXsltScript)
                {
                    XsltSettings settings = new XsltSettings();
                    XmlUrlResolver xmlUrlResolver = new XmlUrlResolver();
                    xslCompiledTransform.Load(xsltname, settings, xmlUrlResolver);
                }
                else
                {
                    xslCompiledTransform.Load(xsltname);
                }
            }
            // The result is gathered in memory and read back only if it is not empty, so a
            // transform producing nothing leaves the built document unchanged.
            xslCompiledTransform.Transform(doc, null, memoryStream);
            memoryStream.Seek(0L, SeekOrigin.Begin);
            byte[] fromStream;
            fromStream = memoryStream.ToArray();
            if (fromStream.Length != 0)
            {
                try
                {
                    using (MemoryStream memoryStream1 = new MemoryStream(fromStream))
                    {
                        // Loading replaces all content of the caller's document; text output or
                        // malformed XML makes this throw.
                        doc.Load(memoryStream1);
                    }
                }
                catch (System.Threading.ThreadAbortException)
                {
                    throw;
                }
                catch
                {
                    // In debugMode the raw output is saved as Xml2.xml beside the source file,
                    // decoded with StreamReader's default detection, before the load error is
                    // rethrown.
                    if (debugMode)
                    {
                        string str = Path.Combine(Path.GetDirectoryName(filename), "Xml2.xml");
                        try
                        {
                            using (MemoryStream memoryStream1 = new MemoryStream(fromStream))
                            {
                                using (StreamReader streamReader = new StreamReader(memoryStream1))
                                {
                                    File.WriteAllText(str, streamReader.ReadToEnd());
                                }
                            }
                        }
                        catch (System.Threading.ThreadAbortException)
                        {
                            throw;
                        }
                        catch
                        {
                        }
                    }
                    throw;
                }
            }
        }
    }

    /// <summary>
    /// Builds rows from an in-memory string in the same shapes as the text path of XmlLoad, always
    /// declaring windows-1250. typZdroje 20 splits the text into lines, any other value treats the
    /// whole text as one row, and with typZdroje 30 and colsepar that row goes through
    /// splitWithQuotationCsv, where useValidCsv chooses quote handling. Without rowsepar the
    /// document is left as it is and only the transform, if any, runs.
    /// </summary>
    public static void XmlLoadString(
      XmlDocument doc,
      string textSource,
      string xsltname,
      string nodename,
      string rowsepar,
      string colsepar,
      string structrow,
      string structrowx,
      bool enableXsltScript = false,
      bool useXmlReader = false,
      int typZdroje = 20,
      bool useValidCsv = true)
    {
        if (xsltname != null && xsltname.Equals(""))
            xsltname = null;
        if (nodename != null && nodename.Equals(""))
            nodename = null;
        if (rowsepar != null && rowsepar.Equals(""))
            rowsepar = null;
        if (colsepar != null && colsepar.Equals(""))
            colsepar = null;
        if (structrow != null && structrow.Equals(""))
            structrow = null;
        if (structrowx != null && structrowx.Equals(""))
            structrowx = null;
        if (rowsepar != null)
        {
            string txt = textSource;
            if (nodename == null)
                nodename = "root";
            doc.LoadXml("<?xml version=\"1.0\" encoding=\"windows-1250\" standalone=\"no\"?><" + nodename + "></" + nodename + ">");
            StringExtensions.SubstituteTreeElement tokenSubstitutionTable = StringExtensions.Substitute("\\13|\r|\\10|\n|\\9|\t|\\59|;", "|");
            rowsepar = StringExtensions.Substitute(rowsepar, tokenSubstitutionTable);
            if (colsepar != null)
                colsepar = StringExtensions.Substitute(colsepar, tokenSubstitutionTable);
            StringExtensions.SubstituteTreeElement substituteTreeElement = StringExtensions.Substitute("&|&amp;|<|&lt;|>|&gt;|\"|&quot;|'|&apos;", "|");
            // Default is a single row holding the whole text; only typZdroje 20 splits on
            // rowsepar.
            string[] strArray = new string[1] { txt };
            if (typZdroje == 20)
                strArray = txt.Split(rowsepar);
            Regex regex = new Regex("[\\x01-\\x08]|\\x0B|\\x0C|[\\x0E-\\x1F]|\\x7F");
            XmlElement element = null;
            int nextId = 1;
            for (int index = 0; index < strArray.Length; ++index)
            {
                if (regex.IsMatch(strArray[index]))
                {
                    strArray[index] = regex.Replace(strArray[index], string.Empty);
                }
                if (strArray[index] != "")
                {
                    element = doc.CreateElement("row");
                    XmlAddAttribute(element, "id", nextId.ToString());
                    ++nextId;
                    if (rowsepar != null && structrow != null && structrowx != null && colsepar == null)
                    {
                        StringBuilder stringBuilder = new StringBuilder();
                        if (strArray[index].Remove(0, int.Parse(structrowx) - 1).StartsWithOrdinal(structrow))
                        {
                            stringBuilder.Append("<textrow>" + strArray[index].Replace("&", "&amp;") + "</textrow>");
                            while (index + 1 < strArray.Length && !strArray[index + 1].Remove(0, int.Parse(structrowx) - 1).StartsWithOrdinal(structrow) && strArray[index + 1] != "")
                            {
                                ++index;
                                stringBuilder.Append("<subrow id=\"" + nextId.ToString() + "\">" + StringExtensions.Substitute(strArray[index], substituteTreeElement) + "</subrow>");
                                ++nextId;
                            }
                            element.InnerXml = stringBuilder.ToString();
                        }
                    }
                    else if (rowsepar != null && structrow != null && structrowx != null && colsepar != null)
                    {
                        StringBuilder stringBuilder = new StringBuilder();
                        if (strArray[index].Remove(0, int.Parse(structrowx) - 1).StartsWithOrdinal(structrow))
                        {
                            string[] strArray2 = splitWithQuotation(strArray[index], colsepar);
                            for (int columnIndex = 0; columnIndex < strArray2.Length; ++columnIndex)
                            {
                                stringBuilder.Append("<column id=\"" + (columnIndex + 1).ToString() + "\">" + strArray2[columnIndex].Replace("&", "&amp;") + "</column>");
                            }
                            while (index + 1 < strArray.Length && !strArray[index + 1].Remove(0, int.Parse(structrowx) - 1).StartsWithOrdinal(structrow) && strArray[index + 1] != "")
                            {
                                ++index;
                                stringBuilder.Append("<subrow id=\"" + nextId.ToString() + "\">");
                                string[] strArray3 = splitWithQuotation(strArray[index], colsepar);
                                for (int columnIndex = 0; columnIndex < strArray3.Length; ++columnIndex)
                                {
                                    stringBuilder.Append("<column id=\"" + (columnIndex + 1).ToString() + "\">" + StringExtensions.Substitute(strArray3[columnIndex], substituteTreeElement) + "</column>");
                                }
                                stringBuilder.Append("</subrow>");
                                ++nextId;
                            }
                            element.InnerXml = stringBuilder.ToString();
                        }
                    }
                    else if (rowsepar != null && structrow == null && structrowx == null && colsepar == null)
                    {
                        // The line is set as text with no ampersand option; InnerText escapes it
                        // when the document is written.
                        element.InnerText = strArray[index];
                    }
                    else if (rowsepar != null && colsepar != null && structrow == null && structrowx == null)
                    {
                        // The CSV splitter trims every field and throws FormatException on an
                        // unclosed quote; other sources use splitWithQuotation.
                        string[] strArray4 = typZdroje == 30 ? splitWithQuotationCsv(strArray[index], colsepar, useValidCsv) : splitWithQuotation(strArray[index], colsepar);
                        StringBuilder stringBuilder = new StringBuilder();
                        for (int columnIndex = 0; columnIndex < strArray4.Length; ++columnIndex)
                        {
                            stringBuilder.Append("<column id=\"" + (columnIndex + 1).ToString() + "\">" + StringExtensions.Substitute(strArray4[columnIndex], substituteTreeElement) + "</column>");
                        }
                        element.InnerXml = stringBuilder.ToString();
                    }
                }
                // As in XmlLoad, the last row is appended again after an empty line and stays the
                // last child; the root named nodename exists because of the LoadXml call above.
                if (element != null)
                    doc.GetElementsByTagName(nodename)[0].AppendChild(element);
            }
        }
        // Here the stylesheet is compiled straight from its file with no encoding handling, and
        // its output is always loaded back, so it must be an XML document.
        if (xsltname != null)
        {
            MemoryStream memoryStream = new MemoryStream();
            XslCompiledTransform xslCompiledTransform = new XslCompiledTransform();
            if (enableXsltScript)
            {
                XsltSettings settings = new XsltSettings();
                XmlUrlResolver xmlUrlResolver = new XmlUrlResolver();
                xslCompiledTransform.Load(xsltname, settings, xmlUrlResolver);
            }
            else
            {
                xslCompiledTransform.Load(xsltname);
            }
            xslCompiledTransform.Transform(doc, null, memoryStream);
            memoryStream.Seek(0L, SeekOrigin.Begin);
            doc.Load(memoryStream);
            memoryStream.Close();
        }
    }

    /// <summary>
    /// Splits txt on separ; a field starting with a quote is quoted up to the next quote. With
    /// separ ";", the text "a;b";c gives the closing quote at index 4, so quoteEnd is 5, the
    /// separator is found at 5, the quotes are dropped and the fields are a;b and c. A field like
    /// "a"x is kept raw with its quotes because the separator does not follow the closing quote.
    /// </summary>
    public static string[] splitWithQuotation(string txt, string separ)
    {
        List<string> stringList = new List<string>();
        int fieldStart = 0;
        int textLength = txt.Length;
        int separLength = separ.Length;
        // A trailing separator adds no empty field, since the loop stops once fieldStart reaches
        // the length; a leading one gives an empty first field, and empty text gives an empty
        // array.
        while (fieldStart < textLength)
        {
            int fieldEnd = 0;
            int quoteEnd = 0;
            // Quote handling is skipped for a quote as the last character or when the separator
            // itself is a quote; a doubled quote has no special meaning, so the first following
            // quote closes the field.
            if (txt.Substring(fieldStart, 1) == "\"" && fieldStart < textLength - 1 && separ != "\"")
            {
                quoteEnd = txt.IndexOf('"', fieldStart + 1);
                if (quoteEnd > 0)
                {
                    quoteEnd++;
                    fieldEnd = quoteEnd;
                }
                else
                {
                    // Without a closing quote the separator search starts at the opening quote and
                    // the field is taken raw.
                    fieldEnd = fieldStart;
                }
            }
            else
            {
                fieldEnd = fieldStart;
                quoteEnd = -1;
            }
            fieldEnd = txt.IndexOfOrdinal(separ, fieldEnd);
            if (fieldEnd == -1)
                fieldEnd = textLength;
            // fieldEnd equals quoteEnd only when the separator, or the end of text, comes right
            // after the closing quote; then one character is cut from each side.
            if (fieldEnd == quoteEnd)
                stringList.Add(txt.Substring(fieldStart + 1, fieldEnd - fieldStart - 2));
            else
                stringList.Add(txt.Substring(fieldStart, fieldEnd - fieldStart));
            // Skipping the full separator length lets multi-character separators such as CR LF
            // work.
            fieldStart = fieldEnd + separLength;
        }
        return stringList.ToArray();
    }

    /// <summary>
    /// Writes s into a new memory stream with StreamWriter's default encoding and rewinds it so a
    /// reader starts at the first byte. The writer is flushed but not disposed, since disposing it
    /// would also close the returned stream, which the caller now owns.
    /// </summary>
    public static Stream GenerateStreamFromString(string s)
    {
        MemoryStream memoryStream = new MemoryStream();
        StreamWriter streamWriter = new StreamWriter(memoryStream);
        streamWriter.Write(s);
        streamWriter.Flush();
        memoryStream.Position = 0L;
        return memoryStream;
    }

    /// <summary>
    /// Splits one CSV record: with useValidCsv, quotes group text that may contain the separator,
    /// the quote characters are dropped, and a doubled quote inside quotes yields one quote. With
    /// separ ";", the text a; "b;c" ;"x""y" gives a, b;c and x"y. Every field is trimmed and the
    /// last field is always added, so empty text gives one empty field and a trailing separator
    /// gives an empty last field.
    /// </summary>
    public static string[] splitWithQuotationCsv(string txt, string separ, bool useValidCsv = true)
    {
        List<string> result = new List<string>();
        StringBuilder current = new StringBuilder();
        bool insideQuotes = false;
        int i = 0;

        while (i < txt.Length)
        {
            // Without useValidCsv quotes are ordinary characters and insideQuotes stays false, so
            // this becomes a plain split on separ with trimming.
            if (useValidCsv && txt[i] == '"')
            {
                if (insideQuotes && i + 1 < txt.Length && txt[i + 1] == '"')
                {
                    current.Append('"');
                    i += 2;
                    continue;
                }
                insideQuotes = !insideQuotes;
                i += 1;
                continue;
            }
            else if (!insideQuotes && txt.Substring(i).StartsWith(separ))
            {
                result.Add(current.ToString().Trim());
                current.Clear();
                i += separ.Length;
                continue;
            }

            current.Append(txt[i]);
            i += 1;
        }

        result.Add(current.ToString().Trim());

        // The check comes after the last field is built, so an unclosed quote throws instead of
        // returning any fields.
        if (insideQuotes)
            throw new FormatException("Neuzavřená uvozovka v CSV hodnotě.");

        return result.ToArray();
    }

    /// <summary>
    /// Rejoins physical lines into CSV records when a quoted field spans lines. An odd quote count
    /// on a line toggles the open state, and lines are joined with a line feed until it closes. The
    /// lines a;"x and y";b each hold one quote, so they become the single record a;"x, line feed,
    /// y";b; a doubled quote adds two and leaves the state as it was.
    /// </summary>
    private static List<string> ParseCsvLines(IEnumerable<string> lines)
    {
        var records = new List<string>();
        var buffer = new StringBuilder();
        bool bufferInQuotes = false;
        foreach (var line in lines)
        {
            // The line feed goes back only between lines of one record, so a blank line inside a
            // quoted field survives while a blank line on its own becomes an empty record.
            if (buffer.Length > 0) buffer.Append("\n");
            buffer.Append(line);
            int quoteCount = 0;
            for (int i = 0; i < line.Length; i++)
                if (line[i] == '"') quoteCount++;
            bufferInQuotes ^= (quoteCount % 2 != 0);
            if (!bufferInQuotes)
            {
                records.Add(buffer.ToString());
                buffer.Clear();
            }
        }
        // A record still open at the end, from an unmatched quote, is kept rather than dropped.
        if (buffer.Length > 0) records.Add(buffer.ToString());
        return records;
    }

    /// <summary>
    /// Parses the whole string as XML, replacing any existing content of doc.
    /// </summary>
    public static void XmlLoadString(XmlDocument doc, string xml)
    {
        doc.LoadXml(xml);
    }

    /// <summary>
    /// Writes doc to filename, overwriting the file. The declaration's encoding on the caller's
    /// document is first set to the chosen encoding, windows-1250 by default. With xsltname the
    /// document is transformed first: isXmlOut false writes the raw transform output and returns,
    /// otherwise the output replaces doc's content and is then written as XML. useEncodingFromXslt
    /// keeps a non-empty xsl:output encoding instead of forcing the chosen one.
    /// </summary>
    public static void XmlSave(XmlDocument doc, string filename, Encoding encoding = null, string xsltname = null, bool indent = false, bool isXmlOut = true, bool enableXsltScript = false, bool useEncodingFromXslt = false)
    {
        if (string.IsNullOrEmpty(filename))
            throw new ArgumentException("TaltatiaDom.XmlSave failed - filename is null or empty");
        if (xsltname != null && xsltname.Equals(""))
            xsltname = null;
        bool useCustomEncoding = encoding != null;
        if (encoding == null)
            encoding = EncodingExtensions.Encoding1250;
        // Only a document whose first node is an XML declaration gets this label changed.
        if (doc.FirstChild.NodeType == XmlNodeType.XmlDeclaration)
        {
            XmlDeclaration firstChild = (XmlDeclaration)doc.FirstChild;
            firstChild.Encoding = encoding.WebName;
        }
        // fileStream is opened in one of two places and closed in the finally block on every path,
        // including the early return.
        FileStream fileStream = null;
        try
        {
            if (xsltname != null)
            {
                MemoryStream memoryStream = new MemoryStream();
                XslCompiledTransform xslCompiledTransform = new XslCompiledTransform();
                XmlDocument xmlDocument = new XmlDocument();
                // The stylesheet is inspected as in XmlLoad, but loaded with default whitespace
                // handling, so insignificant whitespace in it is dropped before it is recompiled.
                xmlDocument.Load(xsltname);
                XmlNode node = xmlDocument.GetElementsByTagName("xsl:output")[0];
                if (node != null && (node.Attributes.GetNamedItem("encoding") != null | useCustomEncoding || node.Attributes.GetNamedItem("method")?.Value == "text"))
                {
                    Encoding encoding1 = EncodingExtensions.GetEncoding(xmlDocument.FirstChild.NodeType != XmlNodeType.XmlDeclaration || string.IsNullOrEmpty(((XmlDeclaration)xmlDocument.FirstChild).Encoding) ? (node.Attributes.GetNamedItem("encoding") != null ? node.Attributes.GetNamedItem("encoding").Value : doc.FirstChild.NodeType != XmlNodeType.XmlDeclaration || string.IsNullOrEmpty(((XmlDeclaration)doc.FirstChild).Encoding) ? encoding.WebName : ((XmlDeclaration)doc.FirstChild).Encoding) : ((XmlDeclaration)xmlDocument.FirstChild).Encoding);
                    XmlNode namedItem = node.Attributes.GetNamedItem("encoding");
                    if (namedItem == null)
                        namedItem = node.Attributes.Append(xmlDocument.CreateAttribute("encoding"));
                    // With useEncodingFromXslt the stylesheet's own non-empty output encoding
                    // wins; otherwise it is overwritten with encoding.WebName, as XmlLoad always
                    // does.
                    if (!useEncodingFromXslt || StringExtensions.IsEmpty(namedItem.Value))
                        namedItem.Value = encoding.WebName;
                    string outerXml = xmlDocument.InnerXml;
                    MemoryStream input = new MemoryStream(encoding1.GetBytes(outerXml));
                    XmlTextReader reader = new XmlTextReader(input);
                    if (enableXsltScript)
                    {
                        XsltSettings settings = new XsltSettings();
                        XmlUrlResolver xmlUrlResolver = new XmlUrlResolver();
                        xslCompiledTransform.Load(reader, settings, xmlUrlResolver);
                    }
                    else
                    {
                        xslCompiledTransform.Load(reader);
                    }
                    input.Close();
                }
                else
                {
                    if (enableXsltScript)
                    {
                        XsltSettings settings = new XsltSettings();
                        XmlUrlResolver xmlUrlResolver = new XmlUrlResolver();
                        xslCompiledTransform.Load(xsltname, settings, xmlUrlResolver);
                    }
                    else
                    {
                        xslCompiledTransform.Load(xsltname);
                    }
                }
                xslCompiledTransform.Transform(doc, null, memoryStream);
                memoryStream.Seek(0L, SeekOrigin.Begin);
                // For non-XML output, such as method text, the bytes go to the file unchanged and
                // the caller's document keeps its content apart from the relabelled declaration.
                if (!isXmlOut)
                {
                    fileStream = new FileStream(filename, FileMode.Create, FileAccess.Write, FileShare.Read);
                    memoryStream.WriteTo(fileStream);
                    memoryStream.Close();
                    return;
                }
                // XML output is parsed back into the caller's document, so after this call doc
                // holds the transformed content.
                doc.Load(memoryStream);
                memoryStream.Close();
            }
            fileStream = new FileStream(filename, FileMode.Create, FileAccess.Write, FileShare.Read);
            // The writer uses the chosen encoding, CR LF line breaks and one-space indentation
            // when indent is set, and with CheckCharacters false does not reject characters
            // outside the XML range.
            XmlWriterSettings settings1 = new XmlWriterSettings()
            {
                Encoding = encoding,
                NewLineChars = "\r\n",
                IndentChars = " ",
                Indent = indent,
                OmitXmlDeclaration = false,
                CheckCharacters = false
            };
            XmlWriter w = XmlWriter.Create(fileStream, settings1);
            doc.Save(w);
        }
        finally
        {
            if (fileStream != null)
            {
                fileStream.Close();
            }
        }
    }

    /// <summary>
    /// Throws NullReferenceException when the document has no root yet, such as one fresh from
    /// XmlInitialize.
    /// </summary>
    public static XmlNode XmlRootElement(XmlDocument doc)
    {
        XmlNode documentElement = doc.DocumentElement;
        if (documentElement == null)
            throw new NullReferenceException("The document does not contain a root element.");
        return documentElement;
    }

    /// <summary>
    /// Returns -1 for a null node so callers can tell it apart from a node with no children, which
    /// gives 0.
    /// </summary>
    public static int XmlGetNodesLength(XmlNode node)
    {
        if (node?.ChildNodes == null)
            return -1;
        int count = node.ChildNodes.Count;
        return count;
    }

    /// <summary>
    /// Returns null for a null node; otherwise indexes the direct child nodes, which do not include
    /// attributes.
    /// </summary>
    public static XmlNode XmlGetNodesItem(XmlNode node, int index)
    {
        if (node?.ChildNodes == null)
            return null;
        else
            return node.ChildNodes[index];
    }

    /// <summary>
    /// Throws for a null node instead of returning an empty name; Name is the qualified name
    /// including any prefix.
    /// </summary>
    public static string XmlGetName(XmlNode node)
    {
        if (node == null)
            throw new NullReferenceException("Node is null");
        string name = node.Name;
        if (name == null)
            throw new NullReferenceException("Node name is null");
        return name;
    }

    /// <summary>
    /// InnerText joins the text of all descendants; a null node fails on the property access with
    /// NullReferenceException.
    /// </summary>
    public static string XmlGetText(XmlNode node)
    {
        string innerText = node.InnerText;
        if (innerText == null)
            throw new NullReferenceException();
        return innerText;
    }

    /// <summary>
    /// Returns the text of the first direct child with this qualified name, or an empty string when
    /// there is none or node is null, because the NullReferenceException from XmlGetChildByName or
    /// from the null node is caught.
    /// </summary>
    public static string XmlGetTextOfChild(XmlNode node, string name)
    {
        string str;
        try
        {
            str = TaltatiaDom.XmlGetChildByName(node, name, true).InnerText;
        }
        catch (NullReferenceException)
        {
            str = "";
        }
        if (str == null)
            str = "";
        return str;
    }

    /// <summary>
    /// Searches only direct children, including non-element nodes, by exact qualified name and
    /// returns the first match. riseExc chooses between throwing NullReferenceException, which
    /// XmlGetTextOfChild relies on, and returning null.
    /// </summary>
    public static XmlNode XmlGetChildByName(XmlNode node, string name, bool riseExc = true)
    {
        XmlNodeList childNodes = node.ChildNodes;
        foreach (XmlNode xmlNode in childNodes)
        {
            if (xmlNode.Name == name)
                return xmlNode;
        }
        if (riseExc)
            throw new NullReferenceException("No element was found.");
        return null;
    }

    /// <summary>
    /// Returns the first direct child of the given node type, or null; descendants are not
    /// searched.
    /// </summary>
    public static XmlNode XmlFirstChildOfType(XmlNode node, XmlNodeType type)
    {
        XmlNodeList childNodes = node.ChildNodes;
        foreach (XmlNode xmlNode in childNodes)
        {
            if (xmlNode.NodeType == type)
                return xmlNode;
        }
        return null;
    }

    /// <summary>
    /// A missing attribute gives an empty string, so absent and empty values look the same to the
    /// caller. Attributes is null for nodes that are not elements, which makes GetNamedItem fail
    /// with NullReferenceException.
    /// </summary>
    public static string XmlTryGetAttribute(XmlNode node, string name)
    {
        XmlNode namedItem = node.Attributes.GetNamedItem(name);
        if (namedItem == null)
            return "";
        else
        {
            string obj = namedItem.Value;
            return obj;
        }
    }

    /// <summary>
    /// Expects the attribute to exist; when it does not, GetNamedItem returns null and reading
    /// Value throws NullReferenceException.
    /// </summary>
    public static string XmlGetAttribute(XmlNode node, string name)
    {
        string obj = node.Attributes.GetNamedItem(name).Value;
        if (obj == null)
            throw new NullReferenceException("Bad attribute name.");
        return obj;
    }

    /// <summary>
    /// Throws for node types whose Attributes collection is null, such as text nodes, instead of
    /// returning null.
    /// </summary>
    public static XmlAttributeCollection XmlGetAttributes(XmlNode node)
    {
        XmlAttributeCollection attributes = node.Attributes;
        if (attributes == null)
            throw new NullReferenceException("There are no attributes.");
        return attributes;
    }

    /// <summary>
    /// Creates the attribute in the node's owner document and appends it;
    /// XmlAttributeCollection.Append replaces an attribute of the same name, so calling this twice
    /// keeps only the latest value. node must be an element, since Attributes and OwnerDocument are
    /// used.
    /// </summary>
    public static void XmlAddAttribute(XmlNode node, string name, string value, string namespaceURI = null)
    {
        XmlAttribute attribute = namespaceURI != null ? node.OwnerDocument.CreateAttribute(name, namespaceURI) : node.OwnerDocument.CreateAttribute(name);
        attribute.Value = value;
        node.Attributes.Append(attribute);
    }

    /// <summary>
    /// The name may carry attributes after spaces: item id="7" kind=a creates &lt;item id="7"
    /// kind="a"&gt;. Tokens without =, or with more than one =, are ignored, and values cannot
    /// contain spaces because the name is split on every space. The element becomes the last child
    /// of node, which may be the document itself.
    /// </summary>
    public static XmlElement XmlAddElement(XmlNode node, string name, string namespaceURI = null)
    {
        // A document's OwnerDocument is null, so node is first tried as the document itself.
        XmlDocument xmlDocument = (node as XmlDocument) ?? node.OwnerDocument;
        string[] strArray = name.Split(' ');
        XmlElement element = null;
        if (strArray.Length > 1)
        {
            name = strArray[0];
            element = namespaceURI != null ? xmlDocument.CreateElement(name, namespaceURI) : xmlDocument.CreateElement(name);
            foreach (string str in strArray)
            {
                if (string.Equals(name, str) || str.IndexOf('=') == -1)
                {
                    continue;
                }
                string[] strArray2 = str.Split('=');
                if (strArray2.Length == 2)
                {
                    // An xmlns declaration is skipped when node already maps that prefix to the
                    // same URI, so a parent that binds a to u makes xmlns:a="u" on the child
                    // unnecessary and it is not repeated.
                    if (strArray2[0].StartsWithOrdinal("xmlns"))
                    {
                        int localNameIndex = strArray2[0].IndexOf(':');
                        string prefix = localNameIndex >= 0 ? strArray2[0].Substring(localNameIndex + 1) : "";
                        if (string.Equals(node.GetNamespaceOfPrefix(prefix), strArray2[1].Trim('"'), StringComparison.Ordinal))
                        {
                            continue;
                        }
                    }
                    TaltatiaDom.XmlAddAttribute(element, strArray2[0], strArray2[1].Trim('"'), null);
                }
            }
        }
        else
        {
            element = namespaceURI != null ? xmlDocument.CreateElement(name, namespaceURI) : xmlDocument.CreateElement(name);
        }
        // The element is already in the tree when it is returned.
        node.AppendChild(element);
        if (element == null)
            throw new NullReferenceException("Unable to add the new element.");
        return element;
    }

    /// <summary>
    /// Same name-with-attributes handling as the overload above, but a matching prefix is removed
    /// from the name and the element is created with a prefix through XmlCreateElement.
    /// </summary>
    public static XmlElement XmlAddElement(
      XmlNode node,
      string prefix,
      string name,
      string namespaceURI)
    {
        XmlDocument xmlDocument = (node as XmlDocument) ?? node.OwnerDocument;
        string[] strArray = name.Split(' ');
        XmlElement element = null;
        if (strArray.Length > 1)
        {
            name = strArray[0];
            name = TaltatiaDom.XmlStripElementPrefix(prefix, name);
            element = TaltatiaDom.XmlCreateElement(xmlDocument, prefix, name, namespaceURI);
            foreach (string str in strArray)
            {
                if (string.Equals(name, str) || str.IndexOf('=') == -1)
                {
                    continue;
                }
                string[] strArray2 = str.Split('=');
                if (strArray2.Length == 2)
                {
                    if (strArray2[0].StartsWithOrdinal("xmlns"))
                    {
                        int localNameIndex = strArray2[0].IndexOf(':');
                        string prefix1 = localNameIndex >= 0 ? strArray2[0].Substring(localNameIndex + 1) : "";
                        if (string.Equals(node.GetNamespaceOfPrefix(prefix1), strArray2[1].Trim('"'), StringComparison.Ordinal))
                        {
                            continue;
                        }
                    }
                    TaltatiaDom.XmlAddAttribute(element, strArray2[0], strArray2[1].Trim('"'), null);
                }
            }
        }
        else
        {
            element = TaltatiaDom.XmlCreateElement(xmlDocument, prefix, name, namespaceURI);
        }
        node.AppendChild(element);
        if (element == null)
            throw new NullReferenceException("Unable to add the new element.");
        return element;
    }

    /// <summary>
    /// Removes a name's prefix only when it equals the given prefix, ignoring trailing + on both.
    /// Prefix "ns+" and name "ns:item" give "item"; the name "x:item" is returned unchanged, as is
    /// a name without a colon.
    /// </summary>
    private static string XmlStripElementPrefix(string prefix, string name)
    {
        if (string.IsNullOrEmpty(name))
            return name;
        int colonIndex = name.IndexOf(':');
        if (colonIndex < 0)
            return name;
        string namePrefix = name.Substring(0, colonIndex).TrimEnd('+');
        string givenPrefix = string.IsNullOrEmpty(prefix) ? "" : prefix.TrimEnd('+');
        if (!string.Equals(namePrefix, givenPrefix, StringComparison.Ordinal))
            return name;
        return name.Substring(colonIndex + 1);
    }

    /// <summary>
    /// Without a namespace the name is used as given. With one, a name that keeps a different
    /// prefix is created through CreateElement(qualifiedName, uri); otherwise the element gets the
    /// given prefix with trailing + removed, or no prefix when prefix is null or empty.
    /// </summary>
    private static XmlElement XmlCreateElement(
      XmlDocument doc,
      string prefix,
      string name,
      string namespaceURI)
    {
        if (namespaceURI == null)
            return doc.CreateElement(name);
        string name1 = TaltatiaDom.XmlStripElementPrefix(prefix, name);
        if (name1.IndexOf(':') > -1)
            return doc.CreateElement(name1, namespaceURI);
        return doc.CreateElement(string.IsNullOrEmpty(prefix) ? (string)prefix : prefix.TrimEnd('+'), name1, namespaceURI);
    }

    /// <summary>
    /// Adds an element as XmlAddElement does and sets its text; InnerText replaces any children and
    /// is escaped when written, so markup in value stays text.
    /// </summary>
    public static XmlElement XmlAddTextElement(
      XmlNode node,
      string name,
      string value,
      string namespaceURI = null)
    {
        XmlElement xmlElement = TaltatiaDom.XmlAddElement(node, name, namespaceURI);
        xmlElement.InnerText = value;
        if (xmlElement == null)
            throw new NullReferenceException("Failed to add a new text element.");
        return xmlElement;
    }

    /// <summary>
    /// Prefix-aware variant built on the four-argument XmlAddElement.
    /// </summary>
    public static XmlElement XmlAddTextElement(
      XmlNode node,
      string prefix,
      string name,
      string value,
      string namespaceURI)
    {
        XmlElement xmlElement = TaltatiaDom.XmlAddElement(node, prefix, name, namespaceURI);
        xmlElement.InnerText = value;
        if (xmlElement == null)
            throw new NullReferenceException("Failed to add a new text element.");
        return xmlElement;
    }

    /// <summary>
    /// Creates a plain element in node's document and inserts it before befel; with befel null it
    /// becomes the last child. befel must be a child of node, and node must not be the document
    /// itself because OwnerDocument is used.
    /// </summary>
    public static XmlElement XmlInsertElement(XmlNode node, XmlNode befel, string name)
    {
        XmlElement newChild = node.OwnerDocument.CreateElement(name);
        node.InsertBefore(newChild, befel);
        if (newChild == null)
            throw new NullReferenceException("Unable to insert a new element.");
        return newChild;
    }

    /// <summary>
    /// Same insertion as XmlInsertElement, with the text set before the element enters the tree.
    /// </summary>
    public static XmlElement XmlInsertTextElement(
      XmlNode node,
      XmlNode befel,
      string name,
      string value)
    {
        XmlElement newChild = node.OwnerDocument.CreateElement(name);
        newChild.InnerText = value;
        node.InsertBefore(newChild, befel);
        if (newChild == null)
            throw new NullReferenceException("Unable to insert new text element.");
        return newChild;
    }

    /// <summary>
    /// Removes node from its parent; a detached node has a null ParentNode and the call throws.
    /// </summary>
    public static void XmlDeleteElement(XmlNode node)
    {
        node.ParentNode.RemoveChild(node);
    }

    public static void XmlSetText(XmlNode node, string value)
    {
        node.InnerText = value;
    }

    /// <summary>
    /// Clone copies the whole subtree with its attributes. The copy belongs to sourceNode's
    /// document, so targetNode must be in that same document; befel null appends the copy at the
    /// end.
    /// </summary>
    public static XmlNode XmlCloneElement(XmlNode sourceNode, XmlNode targetNode, XmlNode befel)
    {
        XmlNode node = sourceNode.Clone();
        targetNode.InsertBefore(node, befel);
        if (node == null)
            throw new NullReferenceException("Failed to insert a clone of the element.");
        return node;
    }

    /// <summary>
    /// Evaluates query with the XPathValue extension and turns a null result into an exception.
    /// </summary>
    public static string XmlQuery(XmlNode node, string query)
    {
        string str = node.XPathValue(query);
        if (str == null)
            throw new NullReferenceException("Failed to execute the xPath query.");
        return str;
    }

    /// <summary>
    /// Returns the node's own markup including its start and end tags.
    /// </summary>
    public static string XmlGetXml(XmlNode node)
    {
        string outerXml = node.OuterXml;
        if (outerXml == null)
            throw new ApplicationException("Failed to load the xml element.");
        return outerXml;
    }

    /// <summary>
    /// Returns the first node matching query relative to node and throws ApplicationException
    /// naming the query when none matches, so callers never see null.
    /// </summary>
    public static XmlNode XmlQueryElement(XmlNode node, string query)
    {
        if (node == null)
            throw new ArgumentNullException(nameof(node));
        XmlNode xmlNode = node.SelectSingleNode(query);
        if (xmlNode == null)
            throw new ApplicationException("Unable to find the queried node. Query: '" + query + "'.");
        return xmlNode;
    }

    /// <summary>
    /// An expression that selects nothing gives an empty list, which does not trigger the
    /// exception.
    /// </summary>
    public static XmlNodeList XmlQueryElementNodes(XmlNode node, string query)
    {
        XmlNodeList xmlNodeList = node.SelectNodes(query);
        if (xmlNodeList == null)
            throw new ApplicationException("Unable to find the queried node. Query: '" + query + "'.");
        return xmlNodeList;
    }

    /// <summary>
    /// Same as above with a namespace manager, which prefixed names in query need.
    /// </summary>
    public static XmlNodeList XmlQueryElementNodes(XmlNode node, string query, XmlNamespaceManager nsm)
    {
        XmlNodeList xmlNodeList = node.SelectNodes(query, nsm);
        if (xmlNodeList == null)
            throw new ApplicationException("Unable to find the queried node. Query: '" + query + "'.");
        return xmlNodeList;
    }

    /// <summary>
    /// Returns the result of query as a string: a number or string expression is evaluated and
    /// converted with ToString, a node-set gives the value of its first node or an empty string,
    /// and any other result type, such as a boolean, gives an empty string. The prefix rewrite
    /// below runs only when nsm holds a namespace under the prefix default.
    /// </summary>
    public static string XmlQueryElementNameByXPATH(XmlNode node, string query, XmlNamespaceManager nsm)
    {
        string empty = "";
        // Without name(), each step is qualified with the "default" prefix, so "a/b" becomes
        // "default:a/default:b". A "/" is qualified only when a name follows it, so "//x" turns
        // into "//default:x" and "a/@b" keeps its attribute step.
        if (query.IndexOfOrdinal("name(") == -1 && nsm.HasNamespace("default"))
        {
            if (query.IndexOf('/') > -1)
                query = Regex.Replace(query, @"/(?=[\p{L}_])", "/default:");
            else
                query = "default:" + query;
        }
        // Compiling with nsm binds the prefixes in query, including an inserted default:, to their
        // URIs.
        System.Xml.XPath.XPathExpression xpathExpression = System.Xml.XPath.XPathExpression.Compile(query, nsm);
        System.Xml.XPath.XPathNavigator navigator = node.CreateNavigator();
        if (xpathExpression != null && navigator != null)
        {
            switch (xpathExpression.ReturnType)
            {
                case System.Xml.XPath.XPathResultType.Number:
                case System.Xml.XPath.XPathResultType.String:
                    // Number results are formatted by double.ToString, which uses the current
                    // culture.
                    empty = navigator.Evaluate(xpathExpression).ToString();
                    break;
                case System.Xml.XPath.XPathResultType.NodeSet:
                    empty = navigator.SelectSingleNode(xpathExpression)?.Value ?? "";
                    break;
            }
        }
        return empty;
    }

    /// <summary>
    /// Returns the first match or null, the non-throwing form of XmlQueryElement.
    /// </summary>
    public static XmlNode XmlTryQueryElement(XmlNode node, string query)
    {
        XmlNode xmlNode = node.SelectSingleNode(query);
        return xmlNode;
    }

    /// <summary>
    /// Removes a default namespace from the root and returns a reparsed copy in which the affected
    /// nodes have no namespace; a document without one comes back as the same instance. The
    /// original document also loses its root xmlns attribute. Every occurrence of the exact text
    /// xmlns="uri" is removed, and when the root's namespace comes from a prefix nothing matches,
    /// so the copy is unchanged.
    /// </summary>
    public static XmlDocument StripNamespace(XmlDocument doc)
    {
        if (doc.DocumentElement.NamespaceURI.Length > 0)
        {
            // Removing xmlns alone does not change the namespace of nodes already built, so the
            // declaration is removed from the serialized text before it is reparsed.
            string ns = doc.DocumentElement.NamespaceURI;
            doc.DocumentElement.Attributes.RemoveNamedItem("xmlns");
            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.LoadXml(doc.OuterXml.Replace(" xmlns=\"" + ns + "\"", ""));
            return xmlDocument;
        }
        else
        {
            return doc;
        }
    }

    /// <summary>
    /// Declares ns as the root's default namespace and returns a reparsed copy, since setting xmlns
    /// on an existing element does not move it or its children into that namespace. The attribute
    /// is set unless the root's namespace already matches ns ignoring case, and a new instance is
    /// returned either way. A root &lt;data&gt; with ns "urn:x" comes back as &lt;data
    /// xmlns="urn:x"&gt;, with data and its unprefixed descendants in urn:x.
    /// </summary>
    public static XmlDocument AddNamespace(XmlDocument doc, string ns)
    {
        if (string.IsNullOrEmpty(doc.DocumentElement.NamespaceURI) || !string.Equals(ns, doc.DocumentElement.NamespaceURI, StringComparison.InvariantCultureIgnoreCase))
            doc.DocumentElement.SetAttribute("xmlns", ns);
        XmlDocument xmlDocument = new XmlDocument();
        xmlDocument.LoadXml(doc.OuterXml);
        return xmlDocument;
    }
}
