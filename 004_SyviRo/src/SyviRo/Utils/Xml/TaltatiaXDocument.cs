/*
 * Wraps an XDocument to edit configuration XML: the document is loaded from a file or string,
 * elements and attributes are found or created, and the result is saved back. Element paths are
 * arrays of element names starting at the root; matches on an attribute value ignore case. Save
 * writes to the path given to Load, so it needs Load to have been called first.
 */
#pragma warning disable 618 // TaltatiaXDocument is itself [Obsolete], but internal use is fine
using SyviRo.Utils;
using System;
using System.Linq;
using System.Xml.Linq;

namespace SyviRo.Utils.Xml
{
    [Obsolete]
    public class TaltatiaXDocument
    {
        public void Load(string path)
        {
            doc = XDocument.Load(path);
            docPath = path;
        }
        public TaltatiaXDocument()
        {
        }

        public TaltatiaXDocument(XDocument document)
        {
            doc = document;
        }

        public void Parse(string content)
        {
            doc = XDocument.Parse(content);
        }

        /// <summary>
        /// Searches every element the path reaches for an elName child whose attribute matches.
        /// When none matches, the new element is added under the path's single match, and Single()
        /// throws if the path reaches zero or several elements.
        /// </summary>
        public XElement GetOrCreateElementByAttributeValue(string[] xPath, string elName, string attrName, string attrValue)
        {
            var p = doc.Elements(xPath[0]);
            for (int i = 1; i < xPath.Length; i++)
            {
                p = p.Elements(xPath[i]);
            }
            var xEls = p.ToArray();
            var r = xEls.Elements(elName).FirstOrDefault(el => el.Attribute(attrName) != null && el.Attribute(attrName).Value.EqualsIgnoreCase(attrValue));
            if (r == null)
            {
                r = new XElement(elName);
                r.Add(new XAttribute(attrName, attrValue));
                xEls.Single().Add(r);
            }
            return r;
        }

        public void WriteXmlappSettings(XElement element, string key, string value)
        {
            // The child "add" elements of the given element are checked; when one has a matching
            // "key", its "value" is written instead of a new child "add" being appended.
            var x = element.Elements("add").FirstOrDefault(el => el.Attribute("key") != null && el.Attribute("key").Value.EqualsIgnoreCase(key));
            if (x != null)
            {
                SetXDocAttributeValue(x, "value", value);
            }
            else
            {
                var xAddElement = new XElement("add");
                xAddElement.Add(new XAttribute("key", key));
                xAddElement.Add(new XAttribute("value", value));
                element.Add(xAddElement);
            }
        }

        public void WriteXmlappSettings(string[] xPath, string key, string value)
        {
            // Looks up or creates the add element with a matching key, then sets its value.
            var element = GetOrCreateElementByAttributeValue(xPath, "add", "key", key);
            if (element == null)
                element = CreateNewXElement(xPath, "add");
            SetXDocAttributeValue(element, "value", value);
        }

        public void SetXDocAttributeValue(XElement xElement, string attrName, string attrValue)
        {
            var a = xElement.Attribute(attrName);
            if (a != null)
            {
                // The value is rewritten only if it differs ignoring case, so a change of letter
                // case alone is not saved.
                if (!xElement.Attribute(attrName).Value.EqualsIgnoreCase(attrValue))
                    xElement.Attribute(attrName).Value = attrValue;
            }
            else
            {
                xElement.Add(new XAttribute(attrName, attrValue));
            }
        }

        public void DeleteElementsByAttributeValue(string[] xPath, string elName, string attrName, string attrValue)
        {
            // The query is re-run from the root after each removal, one match per pass, so no
            // enumeration runs over a tree that has changed. The loop ends when nothing matches.
            while (true)
            {

                var p = doc.Elements(xPath[0]);
                for (int i = 1; i < xPath.Length; i++)
                {
                    p = p.Elements(xPath[i]);
                }
                var t = p.Elements(elName).FirstOrDefault(el => el.Attribute(attrName) != null && el.Attribute(attrName).Value.EqualsIgnoreCase(attrValue));
                if (t != null)
                {
                    t.Remove();
                }
                else
                {
                    break;
                }
            }
        }

        public XElement CreateNewXElement(string[] xPath, string elName)
        {
            var p = doc.Elements(xPath[0]);
            for (int i = 1; i < xPath.Length; i++)
            {
                p = p.Elements(xPath[i]);
            }
            var r1 = new XElement(elName);
            // The path must reach exactly one element, otherwise Single() throws.
            p.Single().Add(r1);
            return r1;
        }

        public void WriteXmlModule(string xmod)
        {
            // SingleOrDefault throws if more than one Module has this type. When there is none, a
            // Modules element is created if missing and a Module with the type is added, and
            // "configuration" must then occur exactly once.
            var xEl = doc
                .Elements("configuration")
                .Elements("Modules")
                .Elements("Module")
                .SingleOrDefault(atr => atr.Attribute("type") != null && atr.Attribute("type").Value.EqualsIgnoreCase(xmod));
            if (xEl == null)
            {
                if (!doc.Elements("configuration").Elements("Modules").Any())
                    xEl = CreateNewXElement(new[] { "configuration" }, "Modules");
                xEl = CreateNewXElement(new[] { "configuration", "Modules" }, "Module");
                SetXDocAttributeValue(xEl, "type", xmod);
            }
        }

        public void Save()
        {
            doc.Save(docPath);
        }

        public XDocument GetDocument()
        {
            return doc;
        }

        private XDocument doc;
        private string docPath;
    }
}
#pragma warning restore 618
