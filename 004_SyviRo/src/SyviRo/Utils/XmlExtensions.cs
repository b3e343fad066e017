/*
 * Extension helpers for System.Xml: they serialize an XmlDocument to text or a file with one-space
 * indentation, read values by XPath, by slash-separated child paths and by attribute lookups that
 * tolerate casing differences, and build trees from nested content arrays. Most readers return an
 * empty string, null or a caller-supplied default when the node or attribute is missing. The
 * builder methods all route through AddElementContent, which sorts content into attributes, child
 * nodes, text or nested sequences. This is why the object[]-returning NewAttribute and NewCData
 * overloads can be passed straight into NewElement. MergeStringResxXml and CloneTo build on these
 * helpers.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using System.Xml.XPath;
using System.Xml.Xsl;
using System.Text;

namespace SyviRo.Utils
{
	public static class XmlExtensions
	{
		/// <summary>
		/// Writes the whole document with no XML declaration, one-space indentation and
		/// CheckCharacters off, so characters invalid in XML are written rather than rejected.
		/// </summary>
		public static string XmlToString(this XmlDocument xml)
		{
			string XmlToString = "";

			var sw = new StringWriter();
			var xtSet = new XmlWriterSettings()
			{
				OmitXmlDeclaration = true,
				Indent = true,
				IndentChars = " ",
				CheckCharacters = false
			};

			var xt = XmlWriter.Create(sw, xtSet);
			xml.WriteTo(xt);

			// Closing the writer flushes its buffered output into the StringWriter; reading sw
			// before this could return partial text.
			xt.Close();
			XmlToString = sw.ToString();
			return XmlToString;
		}

		/// <summary>
		/// Unlike the first overload, the output passes through a MemoryStream, and the caller
		/// chooses whether the declaration is written.
		/// </summary>
		public static string XmlToString(this XmlDocument xml, bool omitXmlDeclaration, Encoding enc)
		{
			string XmlToString = "";
			using (var ms = new MemoryStream())
			{
				using (var sw = new StreamWriter(ms))
				{
					var xtSet = new XmlWriterSettings()
					{
						OmitXmlDeclaration = omitXmlDeclaration,
						Indent = true,
						IndentChars = " ",
						CheckCharacters = false,
						Encoding = enc
					};

					using (var xt = XmlWriter.Create(sw, xtSet))
					{
						xml.WriteTo(xt);
						// Flush pushes the buffered XML through the StreamWriter into ms; without
						// it, ms would still be empty or partial when rewound below.
						xt.Flush();
					}

					using (var sr = new StreamReader(ms))
					{
						// The stream is rewound after writing so ReadToEnd starts at the first
						// byte rather than at the end of the written data.
						ms.Position = 0L;
						XmlToString = sr.ReadToEnd();
					}
				}
			}

			return XmlToString;
		}

		/// <summary>
		/// Defaults to UTF-8 without a byte order mark.
		/// </summary>
		public static void WriteTo(this XmlDocument xml, string fileName)
		{
			WriteTo(xml, fileName, new UTF8Encoding(false));
		}

		public static void WriteTo(this XmlDocument xml, string fileName, Encoding enc)
		{
			// FileMode.Create truncates an existing file, and FileShare.None keeps other handles
			// out while it is written.
			using (var fs = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.None))
			{
				using (var sw = new StreamWriter(fs, enc))
				{
					// The declaration is always written here, so the file states the encoding that
					// was chosen.
					var xtSet = new XmlWriterSettings()
					{
						OmitXmlDeclaration = false,
						Indent = true,
						IndentChars = " ",
						CheckCharacters = false,
						Encoding = enc
					};

					using (var xt = XmlWriter.Create(sw, xtSet))
					{
						xml.WriteTo(xt);
						xt.Flush();
					}
				}
			}
		}

		/// <summary>
		/// 提取XML文档指定路径的值
		/// </summary>
		public static string XPathValue(this XmlNode xml, string xpath)
		{
			// Any failure other than a thread abort, such as an invalid XPath expression, is
			// reported as an empty string, the same as a missing node. Callers cannot tell the two
			// apart.
			try
			{
				var xn = xml.CreateNavigator().SelectSingleNode(xpath);
				if (xn == null)
					return "";
				// For an element, the navigator Value is its concatenated descendant text; for an
				// attribute, it is the attribute value.
				return xn.Value;
			}
			catch (ThreadAbortException ex)
			{
				throw;
			}
			catch (Exception ex)
			{
				return "";
			}
		}

		/// <summary>
		/// Same as the plain overload, but resolves prefixes in xpath through nsmgr, so prefixed
		/// paths can match namespaced nodes.
		/// </summary>
		public static string XPathValue(this XmlNode xml, string xpath, XmlNamespaceManager nsmgr)
		{
			try
			{
				var xn = xml.CreateNavigator().SelectSingleNode(xpath, nsmgr);
				if (xn == null)
					return "";
				return xn.Value;
			}
			catch (ThreadAbortException ex)
			{
				throw;
			}
			catch (Exception ex)
			{
				return "";
			}
		}

		/// <summary>
		/// Returns defaultValue both when nothing matches and when evaluation throws; a node that
		/// matches with empty text still returns "".
		/// </summary>
		public static string XPathValue(this XmlNode xml, string xpath, string defaultValue)
		{
			try
			{
				var xn = xml.CreateNavigator().SelectSingleNode(xpath);
				if (xn == null)
					return defaultValue;
				return xn.Value;
			}
			catch (ThreadAbortException exThread)
			{
				throw;
			}
			catch (Exception ex)
			{
				return defaultValue;
			}
		}

		/// <summary>
		/// Only the first CDATA child counts. Plain text children and any later CDATA sections are
		/// ignored, and null means either a null element or no CDATA at all.
		/// </summary>
		public static string CData(this XmlElement el)
		{
			if (el is null)
				return null;
			var cData = el.ChildNodes.OfType<XmlCDataSection>().FirstOrDefault();
			return cData != null ? cData.Data : null;
		}

		/// <summary>
		/// A missing child makes SubElement return null, which CData turns into null instead of
		/// throwing.
		/// </summary>
		public static string CData(this XmlElement parent, string subElementName)
		{
			return SubElement(parent, subElementName).CData();
		}

		public static string AttributeData(this XmlElement el, string attributeName)
		{
			return AttributeData(el, attributeName, null);
		}

		/// <summary>
		/// Lookup order: exact name, then all lowercase, then the name with only its first
		/// character lowered, then all uppercase. For "OrderId" it tries "OrderId", "orderid",
		/// "orderId", "ORDERID" and returns the first present attribute's value, even when that
		/// value is empty.
		/// </summary>
		public static string AttributeData(this XmlElement el, string attributeName, string defaultValue)
		{
			if (el is null)
				return defaultValue;
			if (!el.HasAttribute(attributeName))
			{
				// The variants are only built for a non-empty name, so a null or empty name falls
				// straight through to defaultValue.
				if (!string.IsNullOrEmpty(attributeName))
				{
					if (el.HasAttribute(attributeName.ToLowerInvariant()))
						return el.GetAttribute(attributeName.ToLowerInvariant());
					if (el.HasAttribute(StringExtensions.PBLeft(attributeName, 1).ToLowerInvariant() + StringExtensions.PBMid(attributeName, 2)))
						return el.GetAttribute(StringExtensions.PBLeft(attributeName, 1).ToLowerInvariant() + StringExtensions.PBMid(attributeName, 2));
					if (el.HasAttribute(attributeName.ToUpperInvariant()))
						return el.GetAttribute(attributeName.ToUpperInvariant());
				}

				return defaultValue;
			}
			else
				return el.GetAttribute(attributeName);
		}

		/// <summary>
		/// Same name fallback as AttributeData, but an attribute that is present with an empty
		/// value also yields defaultValue. Otherwise the text is converted by
		/// StringExtensions.ToDateTime.
		/// </summary>
		public static DateTime AttributeDateTimeData(this XmlElement el, string attributeName, DateTime defaultValue)
		{
			if (el is null)
				return defaultValue;
			if (!el.HasAttribute(attributeName))
			{
				if (!string.IsNullOrEmpty(attributeName))
				{
					if (el.HasAttribute(attributeName.ToLowerInvariant()))
						return string.IsNullOrEmpty(el.GetAttribute(attributeName.ToLowerInvariant())) ? defaultValue : StringExtensions.ToDateTime(el.GetAttribute(attributeName.ToLowerInvariant()));
					if (el.HasAttribute(StringExtensions.PBLeft(attributeName, 1).ToLowerInvariant() + StringExtensions.PBMid(attributeName, 2)))
						return string.IsNullOrEmpty(el.GetAttribute(StringExtensions.PBLeft(attributeName, 1).ToLowerInvariant() + StringExtensions.PBMid(attributeName, 2))) ? defaultValue : StringExtensions.ToDateTime(el.GetAttribute(StringExtensions.PBLeft(attributeName, 1).ToLowerInvariant() + StringExtensions.PBMid(attributeName, 2)));
					if (el.HasAttribute(attributeName.ToUpperInvariant()))
						return string.IsNullOrEmpty(el.GetAttribute(attributeName.ToUpperInvariant())) ? defaultValue : StringExtensions.ToDateTime(el.GetAttribute(attributeName.ToUpperInvariant()));
				}

				return defaultValue;
			}
			else
				return string.IsNullOrEmpty(el.GetAttribute(attributeName)) ? defaultValue : StringExtensions.ToDateTime(el.GetAttribute(attributeName));
		}

		/// <summary>
		/// Only a null node yields defaultValue. An existing node with no text returns "", not the
		/// default.
		/// </summary>
		public static string NodeData(this XmlNode node, string defaultValue)
		{
			if (node is null)
				return defaultValue;
			return node.InnerText;
		}

		/// <summary>
		/// A missing node or empty text gives defaultValue; other text goes to
		/// StringExtensions.PBToInt.
		/// </summary>
		public static int NodeIntData(this XmlNode node, int defaultValue)
		{
			if (node is null)
				return defaultValue;
			return string.IsNullOrEmpty(node.InnerText) ? defaultValue : StringExtensions.PBToInt(node.InnerText);
		}

		public static DateTime NodeDateTimeData(this XmlNode node, DateTime defaultValue)
		{
			if (node is null)
				return defaultValue;
			return string.IsNullOrEmpty(node.InnerText) ? defaultValue : StringExtensions.ToDateTime(node.InnerText);
		}

		/// <summary>
		/// Same four-step name fallback and empty-value rule as AttributeDateTimeData, with PBToInt
		/// doing the conversion.
		/// </summary>
		public static int AttributeIntData(this XmlElement el, string attributeName, int defaultValue)
		{
			if (el is null)
				return defaultValue;
			if (!el.HasAttribute(attributeName))
			{
				if (!string.IsNullOrEmpty(attributeName))
				{
					if (el.HasAttribute(attributeName.ToLowerInvariant()))
						return string.IsNullOrEmpty(el.GetAttribute(attributeName.ToLowerInvariant())) ? defaultValue : StringExtensions.PBToInt(el.GetAttribute(attributeName.ToLowerInvariant()));
					if (el.HasAttribute(StringExtensions.PBLeft(attributeName, 1).ToLowerInvariant() + StringExtensions.PBMid(attributeName, 2)))
						return string.IsNullOrEmpty(el.GetAttribute(StringExtensions.PBLeft(attributeName, 1).ToLowerInvariant() + StringExtensions.PBMid(attributeName, 2))) ? defaultValue : StringExtensions.PBToInt(el.GetAttribute(StringExtensions.PBLeft(attributeName, 1).ToLowerInvariant() + StringExtensions.PBMid(attributeName, 2)));
					if (el.HasAttribute(attributeName.ToUpperInvariant()))
						return string.IsNullOrEmpty(el.GetAttribute(attributeName.ToUpperInvariant())) ? defaultValue : StringExtensions.PBToInt(el.GetAttribute(attributeName.ToUpperInvariant()));
				}

				return defaultValue;
			}
			else
				return string.IsNullOrEmpty(el.GetAttribute(attributeName)) ? defaultValue : StringExtensions.PBToInt(el.GetAttribute(attributeName));
		}

		/// <summary>
		/// Long counterpart of AttributeIntData, converting through PBToLong.
		/// </summary>
		public static long AttributeLongData(this XmlElement el, string attributeName, long defaultValue)
		{
			if (el is null)
				return defaultValue;
			if (!el.HasAttribute(attributeName))
			{
				if (!string.IsNullOrEmpty(attributeName))
				{
					if (el.HasAttribute(attributeName.ToLowerInvariant()))
						return string.IsNullOrEmpty(el.GetAttribute(attributeName.ToLowerInvariant())) ? defaultValue : StringExtensions.PBToLong(el.GetAttribute(attributeName.ToLowerInvariant()));
					if (el.HasAttribute(StringExtensions.PBLeft(attributeName, 1).ToLowerInvariant() + StringExtensions.PBMid(attributeName, 2)))
						return string.IsNullOrEmpty(el.GetAttribute(StringExtensions.PBLeft(attributeName, 1).ToLowerInvariant() + StringExtensions.PBMid(attributeName, 2))) ? defaultValue : StringExtensions.PBToLong(el.GetAttribute(StringExtensions.PBLeft(attributeName, 1).ToLowerInvariant() + StringExtensions.PBMid(attributeName, 2)));
					if (el.HasAttribute(attributeName.ToUpperInvariant()))
						return string.IsNullOrEmpty(el.GetAttribute(attributeName.ToUpperInvariant())) ? defaultValue : StringExtensions.PBToLong(el.GetAttribute(attributeName.ToUpperInvariant()));
				}

				return defaultValue;
			}
			else
				return string.IsNullOrEmpty(el.GetAttribute(attributeName)) ? defaultValue : StringExtensions.PBToLong(el.GetAttribute(attributeName));
		}

		/// <summary>
		/// Returns the first direct child element whose qualified Name equals subElementName
		/// exactly. Matching is case-sensitive and includes any prefix, unlike GetChildElement,
		/// which also accepts "prefix:name".
		/// </summary>
		public static XmlElement SubElement(this XmlElement parent, string subElementName)
		{
			if (parent is null)
				return null;
			return parent.ChildNodes.OfType<XmlElement>().FirstOrDefault(child => child.Name == subElementName);
		}

		/// <summary>
		/// A document can hold only one document element, so calling this on a document that
		/// already has a root element fails in AppendChild.
		/// </summary>
		public static XmlNode AddRoot(this XmlDocument xml)
		{
			XmlNode root = xml.CreateElement("Root");
			root = xml.AppendChild(root);
			return root;
		}

		public static XmlNode AddRoot(this XmlDocument xml, string rootName, string namespaceURI = null)
		{
			// A null namespaceURI creates the element without a namespace argument; a non-null
			// one, even "", uses the namespaced overload.
			XmlNode root = namespaceURI is object ? xml.CreateElement(rootName, namespaceURI) : xml.CreateElement(rootName);
			root = xml.AppendChild(root);
			return root;
		}

		/// <summary>
		/// The element is created by xml but attached to xmlParentNode, so the parent must belong
		/// to the same document.
		/// </summary>
		public static XmlNode AddElement(this XmlDocument xml, XmlNode xmlParentNode, string elName, string namespaceURI = null)
		{
			XmlNode node = namespaceURI is object ? xml.CreateElement(elName, namespaceURI) : xml.CreateElement(elName);
			node = xmlParentNode.AppendChild(node);
			return node;
		}

		public static XmlAttribute AddAttribute(this XmlDocument xml, XmlNode xmlParentNode, string attrName, string attrValue, string namespaceURI = null)
		{
			var newAttr = namespaceURI is object ? xml.CreateAttribute(attrName, namespaceURI) : xml.CreateAttribute(attrName);
			// The attribute is appended first and its value set afterwards on the returned
			// instance. If the parent already has an attribute of that name, Append replaces it.
			newAttr = xmlParentNode.Attributes.Append(newAttr);
			newAttr.Value = attrValue;
			return newAttr;
		}

		public static void AppendToXml(this XmlElement fromXmlElement, XmlDocument toXmlDocument, XmlNode toXmlNode)
		{
			// ImportNode makes a deep copy owned by toXmlDocument; a node cannot be appended
			// directly to a different document.
			toXmlNode.AppendChild(toXmlDocument.ImportNode(fromXmlElement, true));
		}

		/// <summary>
		/// Copies the element into an empty document, then reparses its markup as an XElement. The
		/// result is a separate tree, not linked to the source.
		/// </summary>
		public static System.Xml.Linq.XElement ToXElement(this XmlElement xml)
		{
			var doc = new XmlDocument();
			AppendToXml(xml, doc, doc);
			return XElement.Parse(doc.InnerXml);
		}

		/// <summary>
		/// The returned element belongs to the new private document. To place it in another
		/// XmlDocument it must first be imported, for example through AppendToXml.
		/// </summary>
		public static XmlElement ToXmlElement(this System.Xml.Linq.XNode xml)
		{
			using (var reader = xml.CreateReader())
			{
				var doc = new XmlDocument();
				doc.Load(reader);
				return doc.DocumentElement;
			}
		}

		/// <summary>
		/// The element is created but not attached. An empty name yields null, which
		/// AddElementContent later ignores when this result is nested as content.
		/// </summary>
		public static XmlElement NewElement(this XmlDocument xml, string elementName, params object[] elementContents)
		{
			if (string.IsNullOrEmpty(elementName))
				return null;
			var el = xml.CreateElement(elementName);
			AddElementContents(el, elementContents);
			return el;
		}

		/// <summary>
		/// Builds the child and appends it to parentElement; if elementName is empty, nothing is
		/// appended and null is returned.
		/// </summary>
		public static XmlElement NewElement(this XmlElement parentElement, XmlDocument xml, string elementName, params object[] elementContents)
		{
			var el = NewElement(xml, elementName, elementContents);
			AddElementContent(parentElement, el);
			return el;
		}

		/// <summary>
		/// A null value is stored as the literal text "&lt;NULL&gt;", so the attribute is still
		/// created rather than omitted.
		/// </summary>
		public static XmlAttribute NewAttribute(this XmlDocument xml, string attributeName, object attributeData)
		{
			if (string.IsNullOrEmpty(attributeName))
				return null;
			var attr = xml.CreateAttribute(attributeName);
			if (attributeData is object)
				attr.Value = attributeData.ToString(); // NO TRANSLATE
			else
				attr.Value = "<NULL>";
			return attr;
		}

		public static XmlAttribute NewAttribute(this XmlElement parentElement, XmlDocument xml, string attributeName, object attributeData)
		{
			var attr = NewAttribute(xml, attributeName, attributeData);
			AddElementContent(parentElement, attr);
			return attr;
		}

		/// <summary>
		/// Pairs the new attribute with further content in an object[]. AddElementContent flattens
		/// enumerables recursively, so NewElement(xml, "a", xml.NewAttribute("id", 1, "text"))
		/// yields an element a with attribute id="1" and the text "text".
		/// </summary>
		public static object[] NewAttribute(this XmlDocument xml, string attributeName, object attributeData, params object[] elementContents)
		{
			return new object[] { NewAttribute(xml, attributeName, attributeData), elementContents };
		}

		/// <summary>
		/// Attaches the attribute to parentElement immediately and also returns it with the extra
		/// contents, so the array can be reused as content for another element.
		/// </summary>
		public static object[] NewAttribute(this XmlElement parentElement, XmlDocument xml, string attributeName, object attributeData, params object[] elementContents)
		{
			var attr = NewAttribute(xml, attributeName, attributeData);
			AddElementContent(parentElement, attr);
			return new object[] { attr, elementContents };
		}

		/// <summary>
		/// Null input returns null instead of an empty CDATA section, and AddElementContent then
		/// skips it.
		/// </summary>
		public static XmlCDataSection NewCData(this XmlDocument xml, object cData)
		{
			if (cData is null)
				return null;
			var cd = xml.CreateCDataSection(cData.ToString());
			return cd;
		}

		public static XmlCDataSection NewCData(this XmlElement parentElement, XmlDocument xml, object cData)
		{
			var cd = NewCData(xml, cData);
			AddElementContent(parentElement, cd);
			return cd;
		}

		/// <summary>
		/// CDATA counterpart of the array-returning NewAttribute, for nesting inside NewElement
		/// contents.
		/// </summary>
		public static object[] NewCData(this XmlDocument xml, object cData, params object[] elementContents)
		{
			return new object[] { NewCData(xml, cData), elementContents };
		}

		public static object[] NewCData(this XmlElement parentElement, XmlDocument xml, object cData, params object[] elementContents)
		{
			var cd = NewCData(xml, cData);
			AddElementContent(parentElement, cd);
			return new object[] { cd, elementContents };
		}

		public static void AddElementContents(this XmlElement element, params object[] elementContents)
		{
			AddElementContent(element, elementContents);
		}

		/// <summary>
		/// Branch order matters: XmlAttribute derives from XmlNode, so it must be tested first,
		/// otherwise attributes would be passed to AppendChild. String is tested before IEnumerable
		/// so text is not split into characters.
		/// </summary>
		public static void AddElementContent(this XmlElement element, object content)
		{
			if (content is null)
				return;
			if (content is XmlAttribute)
			{
				var attr = content as XmlAttribute;
				element.Attributes.Append(attr);
			}
			else if (content is XmlNode)
			{
				var n = content as XmlNode;
				element.AppendChild(n);
			}
			else if (content is string)
			{
				var s = content as string;
				// Setting InnerText replaces every existing child. A string placed after nodes in
				// the contents therefore discards them, and when several strings are given the
				// last one wins.
				element.InnerText = s;
			}
			else if (content is System.Collections.IEnumerable)
			{
				var e = content as System.Collections.IEnumerable;
				// Nested arrays are walked depth first in order. This is how object[] results from
				// NewAttribute and NewCData reach the element.
				foreach (var o in e)
				{
					AddElementContent(element, o);
				}
			}
			else
			{
				// Any other value, such as a number or date, becomes the element text through its
				// ToString.
				element.InnerText = content.ToString();
			}
		}

		/// <summary>
		/// Loads the source and stylesheet from files and writes the result to dstFile, which is
		/// truncated if it exists. Readers may open it while it is written.
		/// </summary>
		public static void XslTransform(string srcFile, string dstFile, string xsltFile)
		{
			var doc = new XmlDocument();
			doc.Load(srcFile);
			var xslt = new XslCompiledTransform();
			xslt.Load(xsltFile);
			using (var fs = new FileStream(dstFile, FileMode.Create, FileAccess.Write, FileShare.Read))
			{
				xslt.Transform(doc, null, fs);
				fs.Flush();
			}
		}

		/// <summary>
		/// Returns resx markup made from xml1Content plus the data entries of xml2Content whose
		/// names are not already in the first file. On a shared key, the first file's value wins.
		/// </summary>
		public static string MergeStringResxXml(string xml1Content, string xml2Content)
		{
			var doc1 = new XmlDocument();
			doc1.LoadXml(xml1Content);
			var doc2 = new XmlDocument();
			doc2.LoadXml(xml2Content);
			var dic1 = new Dictionary<string, string>();
			foreach (var e1 in doc1.SelectNodes("/root/data"))
			{
				var v1 = (e1 as XmlElement);
				var key = v1.Attributes["name"].Value;
				var value = SubElement(v1, "value").InnerText;
				// Within one file a repeated name keeps its first value; later ones are only
				// reported on the debug output.
				if (dic1.TryGetValue(key, out string t))
					Debug.WriteLine($"Duplicate key \"{key}\" - [{value}] [{t}]"); // NO TRANSLATE
				else
					dic1.Add(key, value);
			}

			var dic2 = new Dictionary<string, string>();
			foreach (var e2 in doc2.SelectNodes("/root/data"))
			{
				var v2 = (e2 as XmlElement);
				var key = v2.Attributes["name"].Value;
				var value = SubElement(v2, "value").InnerText;
				if (dic2.TryGetValue(key, out string t))
					Debug.WriteLine($"Duplicate key \"{key}\" - [{value}] [{t}]"); // NO TRANSLATE
				else
					dic2.Add(key, value);
			}

			// Only keys absent from doc1 are kept, so the merge adds entries and never overwrites
			// an existing one.
			var elementsToAppend = dic2.Where(r => !dic1.ContainsKey(r.Key)).ToArray();
			var root1 = doc1.SelectSingleNode("/root") as XmlElement;
			foreach (var kp in elementsToAppend)
			{
				// Each added entry becomes <data name="key"
				// xml:space="preserve"><value>text</value></data>: the attributes and the value
				// child all pass through AddElementContent as contents of NewElement.
				root1.AppendChild(doc1.NewElement("data", doc1.NewAttribute("name", kp.Key), doc1.NewAttribute("xml:space", "preserve"), doc1.NewElement("value", kp.Value)));
			}

			var new_xml = doc1.OuterXml;
			return new_xml;
		}

		/// <summary>
		/// Copies nodes from the reader's current position into xw until the end tag whose name
		/// matches the first start element read. That end tag stops the loop without
		/// WriteEndElement, so the outermost element is left open in xw.
		/// </summary>
		public static void CloneTo(this XmlReader xr, XmlWriter xw)
		{
			string startElementName = null;
			// read all nodes
			bool bContinue = true;
			while (bContinue)
			{
				if (!xr.Read())
					break;
				// Plain Whitespace, DocumentType, XmlDeclaration and other unlisted node types are
				// skipped. Only significant whitespace is copied.
				switch (xr.NodeType)
				{
					case XmlNodeType.Attribute:
						{
							xw.WriteAttributeString(xr.Prefix, xr.LocalName, xr.NamespaceURI, xr.Value);
							break;
						}

					case XmlNodeType.CDATA:
						{
							xw.WriteCData(xr.Value);
							break;
						}

					case XmlNodeType.Comment:
						{
							xw.WriteComment(xr.Value);
							break;
						}

					case XmlNodeType.Element:
						{
							xw.WriteStartElement(xr.Prefix, xr.LocalName, xr.NamespaceURI);
							// WriteAttributes copies the element's attributes and leaves the
							// reader on the element, so the next Read continues with its content.
							xw.WriteAttributes(xr, true);
							if (xr.IsEmptyElement)
								xw.WriteEndElement();
							// Only the first element encountered is remembered; its name is what
							// ends the copy.
							if (startElementName is null)
								startElementName = xr.Name;
							break;
						}

					case XmlNodeType.EndElement:
						{
							if (startElementName == xr.Name) // 开始节点和结束节点的NAME相同时结束
								bContinue = false;
							else
								xw.WriteEndElement();
							break;
						}

					case XmlNodeType.EntityReference:
						{
							xw.WriteEntityRef(xr.Name);
							break;
						}

					case XmlNodeType.ProcessingInstruction:
						{
							xw.WriteProcessingInstruction(xr.Name, xr.Value);
							break;
						}

					case XmlNodeType.SignificantWhitespace:
						{
							xw.WriteWhitespace(xr.Value);
							break;
						}

					case XmlNodeType.Text:
						{
							xw.WriteString(xr.Value);
							break;
						}
				}
			}
		}

		/// <summary>
		/// Opens the file for shared reading and copies from its first element through the matching
		/// end tag into xw, using the given reader settings.
		/// </summary>
		public static void CloneFrom(this XmlWriter xw, string fromFileName, XmlReaderSettings xmlReaderSettings)
		{
			using (var fs = new FileStream(fromFileName, FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				using (var xr = XmlReader.Create(fs, xmlReaderSettings))
				{
					xr.CloneTo(xw);
				}
			}
		}

		/// <summary>
		/// 将xml文档的内容以字符串的方式输出
		/// </summary>
		/// <param name="xmlDoc">xml文档</param>
		/// <param name="indentChars">缩进字符</param>
		/// <returns>返回xml字符串</returns>
		public static string DocumentToString(this XmlDocument xmlDoc, string indentChars = " ")
		{
			// Writes straight to a byte stream with UTF-8 encoding, CRLF line breaks and the
			// declaration, so the text begins with an encoding="utf-8" declaration.
			string resultString = "";
			// Xml文档实际编码
			xmlDoc.CreateXmlDeclaration("1.0", "utf-8", "yes");
			using (var ms = new MemoryStream())
			{
				// 初始化Xml输出配置
				var settings = new XmlWriterSettings()
				{
					Encoding = Encoding.UTF8,//编码以utf-8
					NewLineChars = "\r\n",//以Windows换行符为准
					IndentChars = indentChars,
					Indent = true,
					CheckCharacters = false,
					OmitXmlDeclaration = false // 保留Xml头文件
				};
				// 使用XmlWriter.Create来创建一个XmlWriter实例
				using (var xmlWriter = XmlWriter.Create(ms, settings))
				{
					// 将Xml文档所有内容输出到输出流中
					xmlDoc.WriteTo(xmlWriter);
				}
				// 更新指针到数据开始处
				ms.Position = 0;
				// StreamReader detects and drops the UTF-8 byte order mark that Encoding.UTF8
				// writes, so the returned string starts with the declaration itself.
				resultString = new StreamReader(ms).ReadToEnd();
			}
			return resultString;
		}

		/// <summary>
		/// 将xml字符串加载到XmlDocument实例中
		/// </summary>
		/// <param name="xmlDoc">xml文档实例</param>
		/// <param name="xmlString">xml字符串</param>
		/// <returns>返回xml文档实例</returns>
		public static XmlDocument LoadXmlDocumentString(this XmlDocument xmlDoc, string xmlString)
		{
			// LoadXml replaces any existing content of xmlDoc. The same instance is returned so
			// calls can be chained.
			xmlDoc.LoadXml(xmlString);
			return xmlDoc;
		}

		/// <summary>
		/// Lazily yields every child matching each path segment, compared case-insensitively by
		/// default. Unlike GetElement, it fans out: for "a/b" it yields every b under every
		/// matching a, in document order.
		/// </summary>
		public static IEnumerable<XmlNode> GetChildNodes(this XmlNode node, string path, StringComparison comparison = StringComparison.OrdinalIgnoreCase)
		{
			int pos = StringExtensions.PBPos(path, "/");
			// A slash at position 0 or none at all leaves the whole path as one name, compared
			// with each child's full Name.
			bool isPath = pos > 0;
			string name;
			if (isPath)
			{
				name = StringExtensions.PBLeft(path, pos - 1);
				path = StringExtensions.PBMid(path, pos + 1);
			}
			else
			{
				name = path;
			}

			// A null node yields an empty sequence rather than throwing, because the iterator body
			// only runs on enumeration.
			if (node?.ChildNodes != null)
			{
				foreach (XmlNode childNode in node.ChildNodes)
				{
					if (name.Equals(childNode.Name, comparison))
					{
						if (isPath)
						{
							foreach (var xnode in childNode.GetChildNodes(path, comparison))
							{
								yield return xnode;
							}
						}
						else
						{
							yield return childNode;
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns the InnerText of the first match, or "" when the path matches nothing.
		/// </summary>
		public static string GetChildValue(this XmlNode node, string path, StringComparison comparison = StringComparison.OrdinalIgnoreCase)
		{
			return node.GetChildNodes(path, comparison).FirstOrDefault()?.InnerText ?? "";
		}

		/// <summary>
		/// Follows only the first matching child at each level, so "a/b" looks for b only under the
		/// first a. A missing step, null parent or empty path gives null.
		/// </summary>
		public static XmlElement GetElement(this XmlElement parent_element, string path)
		{
			XmlElement element = null;
			if (parent_element == null || StringExtensions.IsEmpty(path))
				return element;

			int pos = StringExtensions.PBPos(path, "/");
			if (pos > 0)
			{
				element = GetElement(parent_element, StringExtensions.PBLeft(path, pos - 1));
				if (element != null)
				{
					return GetElement(element, StringExtensions.PBMid(path, pos + 1));
				}
			}
			else
			{
				element = GetChildElement(parent_element, path);
			}

			return element;
		}

		/// <summary>
		/// Intermediate segments follow the first matching element through GetElement. Only the
		/// last segment collects every direct child named path or ending in ":" + path.
		/// </summary>
		public static List<XmlElement> GetElements(this XmlElement parent_element, string path)
		{
			List<XmlElement> element_list = new List<XmlElement>();
			if (parent_element == null || StringExtensions.IsEmpty(path))
				return element_list;

			int pos = StringExtensions.PBPos(path, "/");
			if (pos > 0)
			{
				var element = GetElement(parent_element, StringExtensions.PBLeft(path, pos - 1));
				if (element != null)
				{
					return GetElements(element, StringExtensions.PBMid(path, pos + 1));
				}
			}
			else
			{
				if (parent_element.ChildNodes != null)
				{
					foreach (XmlNode node_element in parent_element.ChildNodes)
					{
						if (node_element.Name.Equals(path) || StringExtensions.EndsWithOrdinal(node_element.Name, ":" + path))
							element_list.Add((XmlElement)node_element);
					}
				}
			}

			return element_list;
		}

		/// <summary>
		/// Resolves the path like GetElement and returns the target's InnerText, or "" when any
		/// step is missing.
		/// </summary>
		public static string GetElementValue(this XmlElement parent_element, string path)
		{
			string value = "";
			if (parent_element == null || StringExtensions.IsEmpty(path))
				return value;

			int pos = StringExtensions.PBPos(path, "/");
			if (pos > 0)
			{
				var element = GetElement(parent_element, StringExtensions.PBLeft(path, pos - 1));
				if (element != null)
				{
					return GetElementValue(element, StringExtensions.PBMid(path, pos + 1));
				}
			}
			else
			{
				var element = GetChildElement(parent_element, path);
				if (element != null)
					value = element.InnerText;
			}
			return value;
		}

		/// <summary>
		/// The last path segment is an attribute name rather than an element. "a/b/id" reads id, or
		/// any prefixed "x:id", from the element reached through a and b.
		/// </summary>
		public static string GetElementAttribute(this XmlElement parent_element, string path)
		{
			string value = "";
			if (parent_element == null || StringExtensions.IsEmpty(path))
				return value;

			int pos = StringExtensions.PBPos(path, "/");
			if (pos > 0)
			{
				var element = GetElement(parent_element, StringExtensions.PBLeft(path, pos - 1));
				if (element != null)
				{
					return GetElementAttribute(element, StringExtensions.PBMid(path, pos + 1));
				}
			}
			else
			{
				if (parent_element.Attributes != null)
				{
					for (int i = 0; i < parent_element.Attributes.Count; i++)
					{
						if (parent_element.Attributes[i].Name.Equals(path) || StringExtensions.EndsWithOrdinal(parent_element.Attributes[i].Name, ":" + path))
							return parent_element.Attributes[i].Value;
					}
				}
			}

			return value;
		}

		/// <summary>
		/// Matches either the exact Name or any prefixed form, so "item" finds both &lt;item&gt;
		/// and &lt;ns:item&gt;. Comparison is case-sensitive.
		/// </summary>
		private static XmlElement GetChildElement(XmlElement parent_element, string name)
		{
			if (parent_element.ChildNodes != null && StringExtensions.IsNotEmpty(name))
			{
				foreach (XmlNode node_element in parent_element.ChildNodes)
				{
					if (node_element.Name.Equals(name) || StringExtensions.EndsWithOrdinal(node_element.Name, ":" + name))
						return (XmlElement)node_element;
				}
			}

			return null;
		}
	}
}
