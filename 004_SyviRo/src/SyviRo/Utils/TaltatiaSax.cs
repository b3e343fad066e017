/*
 * Thin helpers that stream an XML file through XmlTextWriter. The call order is: create the
 * writer, open the document and root element, write nested elements and text elements, then end
 * the document and close the writer. Each SaxWStartElement needs a matching SaxWEndElement,
 * although WriteEndDocument closes any elements still open. Three methods parse attributes from
 * one semicolon-separated string format.
 */
using System;
using System.Xml;
using System.Text;

using SyviRo.Utils;

namespace SyviRo.Utils
{
	public static class TaltatiaSax
	{
		public static XmlTextWriter SaxWInitialize(string filename, bool indent, Encoding encoding)
		{
			XmlTextWriter newWriter = new XmlTextWriter(filename, encoding);
			newWriter.Formatting = Formatting.Indented;

			if (newWriter == null)
				throw new ArgumentException("One of the parameters has the wrong initiation writer.");

			return newWriter;
		}

		public static void SaxWUninitialize(XmlTextWriter writer)
		{
			// close that damn thang 
			if (writer != null)
			{
				writer.Flush();
				writer.Close();
			}
		}

		public static void SaxWStartDocument(XmlTextWriter writer, string xname, string attrs)
		{
			// Simply build up a dummy document adding the user defined elements and attributes
			writer.WriteStartDocument();
			writer.WriteStartElement(xname);

			if (attrs != "" && attrs != null)
			{
				string[] tpAttrs = attrs.Split(';');
				// Each segment must end with ';' because the last split part is skipped, and each
				// needs at least two '=' signs, or indexing throws. For example, "a=id=7;" splits
				// into "a=id=7" and "", and then into "a", "id" and "7", which writes id="7".
				for (int i = 0; i < (tpAttrs.Length - 1); i++)
				{
					string attName = tpAttrs[i].Split('=')[1];
					string attValue = tpAttrs[i].Split('=')[2];
					writer.WriteAttributeString(attName, attValue);
				}
			}
		}

		public static void SaxWEndDocument(XmlTextWriter writer)
		{
			writer.WriteEndDocument();
		}

		public static void SaxWStartElement(XmlTextWriter writer, string xname, string attrs)
		{
			writer.WriteStartElement(xname);

			if (attrs != "" && attrs != null)
			{
				string[] tpAttrs = attrs.Split(';');
				// Uses the same attribute string format as SaxWStartDocument.
				for (int i = 0; i < (tpAttrs.Length - 1); i++)
				{
					string attName = tpAttrs[i].Split('=')[1];
					string attValue = tpAttrs[i].Split('=')[2];
					writer.WriteAttributeString(attName, attValue);
				}
			}
		}

		public static void SaxWEndElement(XmlTextWriter writer)
		{
			writer.WriteEndElement();
		}

		public static void SaxWTextElement(XmlTextWriter writer, string xname, string xvalue, string attrs)
		{
			writer.WriteStartElement(xname);

			if (attrs != "" && attrs != null)
			{
				string[] tpAttrs = attrs.Split(';');
				for (int i = 0; i < (tpAttrs.Length - 1); i++)
				{
					string attName = tpAttrs[i].Split('=')[1];
					string attValue = tpAttrs[i].Split('=')[2];
					writer.WriteAttributeString(attName, attValue);
				}
			}

			// WriteString escapes markup characters in the text value.
			writer.WriteString(xvalue);
			writer.WriteEndElement();
		}

	}
}
