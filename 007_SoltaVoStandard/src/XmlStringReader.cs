using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml;
using SyviRo.Utils;

namespace SoltaVo.Standard
{
    /// <summary>
    /// Gets string of xml and generates the elements with relative positions
    /// </summary>
    public class XmlStringReader : IDisposable
    {
        private int _inc;

        /// <summary>
        /// Gets or sets the xml source string
        /// </summary>
        public string XmlSource { get; set; }
        /// <summary>
        /// Gets or sets generated elements with relative positions
        /// </summary>
        public ObservableCollection<XmlStringReaderElement> Elements { get; set; }
        /// <summary>
        /// Gets or sets the beginning position of the first element
        /// </summary>
        public int? FirstElementStartPosition;
        /// <summary>
        /// Gets or sets the end position of the last element
        /// </summary>
        public int? LastElementEndPosition;

        /// <summary>
        /// Gets or sets the parent element of actual position
        /// </summary>
        public XmlStringReaderElement ParentElement;
        /// <summary>
        /// Gets or sets the actual element of actual position
        /// </summary>
        public XmlStringReaderElement ActualPositionElement;
        /// <summary>
        /// Gets or sets the name of the actual element of actual position
        /// </summary>
        public string ActualPositionElementName=string.Empty;
        /// <summary>
        /// Gets or sets the parameter "ActualPositionCanBeElement" if the cursor is an element
        /// </summary>
        public bool ActualPositionCanBeElement;
        /// <summary>
        /// Gets or sets the parameter "ActualPositionCanBeAttribute" if the cursor is an attribute
        /// </summary>
        public bool ActualPositionCanBeAttribute;
        /// <summary>
        /// Gets or sets the name of actual attribute
        /// </summary>
        public string ActualPositionAttributeName = string.Empty;
        /// <summary>
        /// Gets or sets the parameter "ActualPositionCanBeAttributeValue" if the cursor is an attribute value
        /// </summary>
        public bool ActualPositionCanBeAttributeValue;
        /// <summary>
        /// Gets or sets the value of the actual attribute
        /// </summary>
        public string ActualPositionAttributeValue = string.Empty;
        /// <summary>
        /// Gets or sets the actual position inside the xml string
        /// </summary>
        public int ActualPosition;
        /// <summary>
        /// Gets or sets the xpath string to the element at actual position
        /// </summary>
        public string XPathToPosition = string.Empty;

        /// <summary>
        /// Parameter "InsideDataArea" if the cursor is inside data area
        /// </summary>
        public bool InsideDataArea;

        /// <summary>
        /// Construct a new string xml reader
        /// </summary>
        public XmlStringReader()
        {
        }

        /// <summary>
        /// Construct a new string xml reader
        /// </summary>
        /// <param name="_XmlSource"></param>
        public XmlStringReader(string _XmlSource)
        {
            XmlSource = _XmlSource;
            ReadElements();
        }

        /// <summary>
        /// Deletes all data inside the xml reader
        /// </summary>
        public void Dispose()
        {
            Elements?.Clear();
            XmlSource = string.Empty;
        }

        /// <summary>
        /// Generates elements for xml reader
        /// </summary>
        public void ReadElements()
        {
            Elements = new ObservableCollection<XmlStringReaderElement>();

            if (!string.IsNullOrEmpty(XmlSource))
            {
                int level = 0;

                string element;
                // Each line-break character becomes one space, so the length and offsets stay
                // equal to XmlSource whatever newline it uses.
                string read = XmlSource.Replace('\r', ' ').Replace('\n', ' ');

                //Workaround für Commtents im Xml
                read = read.ClearCdataFromXml().ClearCommentsFromXml();
                // Replacing "<!", "-->" and "]]>" with underscore runs of the same length keeps
                // every index in read aligned with XmlSource, so positions stored on elements can
                // be used against the unmodified source text.
                read = read.Replace("<!", "__").Replace("-->", "___").Replace("]]>", "___");

                // start holds the index of the first '<', or -1 when there is none (then, as after
                // an unended last tag, the loop does not search on); inside the loop it is always
                // moved one past the '<' so it points at the tag name.
                int start = read.IndexOf("<");
                int end = start;

                while (start >= 0 && start <= read.Length)
                {
                    element = "";      //Element Name

                    string content = "";

                    start = read.IndexOf("<",start);
                    // IndexOf returns -1 when no further '<' exists, so after the increment start
                    // becomes 0, which the check below treats as the end of the scan; so does a '<'
                    // that is the last character, which leaves start at the length.
                    start++;

                    if (start <= 0 || start >= read.Length)
                    {
                        break;
                    }

                    if (StringExtensions.SubStringFromTo(read, start, start + 2) == "<!")
                    {
                        start++;
                        continue;
                    }


                    // The text from the tag name to the next '<' is taken; if it holds no '>', the
                    // tag was never closed (typical while the user is still typing), e.g. "<item
                    // a=" followed by "<next>".
                    content = StringExtensions.SubStringFromTo(read, start, read.IndexOf("<", start + 1));
                    if (!string.IsNullOrEmpty(content) && !content.Contains(">"))
                    {
                        element = content;
                        if (element.Contains(" "))
                        {
                            element = StringExtensions.SubStringFromTo(element, 0, element.IndexOf(" "));
                        }


                        level++;

                        // An unclosed tag is recorded one level deeper than its surroundings but
                        // does not change the running level, so following tags keep their nesting.
                        // Its end is the start of the next '<'.
                        Insert(element.Trim(), ElementType.UnendedStart, level, string.Empty, start - 1, start + element.Trim().Length, 0, start + content.Length);

                        level--;

                        // This skips straight to the next '<'; the loop head then searches again
                        // from there, so start must not be advanced past it.
                        start = read.IndexOf("<",start+1);
                        continue;
                    }

                    end = read.IndexOf(">",start+1);
                    // A missing '>' after the tag name ends the scan; no further elements are
                    // recorded.
                    if(end <= start || end < 0)
                    {
                        break;
                    }

                    content = StringExtensions.SubStringFromTo(read, start, end).Trim();
                    element = content;
                    if (element.Contains(" "))
                    {
                        // The element name is cut at the first space, so "item a=\"1\"" yields
                        // "item". Tabs or other whitespace are not treated as separators.
                        element=element.Substring(0, element.IndexOf(" "));
                    }

                    // Only start tags pass IsLegalElementName; end tags begin with '/' and fall to
                    // the else branch. Processing instructions and other text that fail the check
                    // are silently skipped.
                    if (StringExtensions.IsLegalElementName(element))
                    {
                        if (content.EndsWith("/"))
                        {
                            // Start - End Element
                            level++;
                            // A self-closing tag like "<x/>" is both start and end, so it is
                            // inserted one level deeper without leaving the level raised.
                            Insert(element, ElementType.Both, level, string.Empty,start - 1, start + element.Length, 0, end + 1);
                            level--;
                        }
                        else
                        {
                            // Start Element
                            level++;
                            Insert(element, ElementType.Start, level, string.Empty, start - 1, start + element.Length, 0, end + 1);
                        }
                    }
                    else
                    {
                        if (element.StartsWith("/"))
                        {
                            // End Element

                            element = element.Substring(1);

                            XmlStringReaderElement last;

                            try
                            {
                                // The matching start is the most recent element with the same name
                                // at the current level. First throws when nothing matches, which
                                // the catch turns into null, marking the end tag as unmatched.
                                last = Elements?.Where(x => x?.Name == element && x?.Level == level)?.OrderByDescending(x => x?.ID)?.First();
                            }
                            catch
                            {
                                last = null;
                            }

                            if (last != null)
                            {
                                Insert(element, ElementType.End, level, string.Empty,start-1, start + element.Length+1, last.ID, end+1);

                                // After Insert, _inc is the ID just given to the end element, so
                                // the start element is linked to its end here.
                                // StartPositonEndElement marks the '<' of "</name>", and the data
                                // area lies before it.
                                last.EndID = _inc;
                                last.StartPositonEndElement = start-1;

                                level--;
                            }
                            else
                            {
                                // No Start Element for the End Element
                                    Insert(element, ElementType.Error, level, string.Empty, start - 1, end + 1, 0, end + 1);

                                // The level drops even for an unmatched end tag, so a stray end
                                // tag can shift the levels of all following elements.
                                level--;
                            }
                        }
                    }

                    start=end+1;
                }

                // The first and last scanned entries bound the range that SetPosition accepts.
                // Both stay null when no tag was found, and SetPosition then throws.
                FirstElementStartPosition = Elements?.FirstOrDefault()?.StartPositon;
                LastElementEndPosition = Elements?.LastOrDefault()?.EndPosition;

            }
        }

        /// <summary>
        /// IDs rise by one per inserted entry, starting at 1 for each reader instance. Since _inc
        /// is never reset, a second ReadElements call continues numbering after the previous run.
        /// Error and unended entries have StartID and EndID 0. End and Both entries point StartID
        /// at their start element and EndID at themselves.
        /// </summary>
        private void Insert(string name, ElementType type, int level, string content, int start, int end, int startID, int endOfElement)
        {
            _inc++;

            int _startid = _inc;
            int _endid = 0;
            int _startpositonendelement = 0;

            if (type == ElementType.Error || type == ElementType.UnendedStart)
            {
                _startid=_endid=0;
                _startpositonendelement = end;
            }

            if(type == ElementType.End || type == ElementType.Both)
            {
                _startid = startID;
                _endid = _inc;
                _startpositonendelement = end;
                
            }

            Elements.Add(new XmlStringReaderElement()
            {
                ID = _inc,
                Level = level,
                Type = type,
                Content = content,
                StartPositon = start,
                EndPositionName = end,
                Name = name,
                StartID = _startid,
                EndID = _endid,
                EndPosition = endOfElement,
                StartPositonEndElement = _startpositonendelement,
            });
        }

        /// <summary>
        /// Sets the cursor position in xml string
        /// </summary>
        /// <param name="position">Must be a zero relative position</param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public bool SetPosition(int position)
        {
            if (FirstElementStartPosition == null || LastElementEndPosition == null)
            {
                throw new Exception("XmlStringReader doesn't contain content!");
            }

            ActualPosition = position;

            // Positions outside the scanned tags return false before any element lookup. The
            // element fields keep their values from the previous call.
            if (ActualPosition < FirstElementStartPosition || ActualPosition > LastElementEndPosition)
            {
                return false;
            }

            // Inside the range, the name, path and flags start empty, so nothing found by the
            // previous call is kept.
            ActualPositionElementName = ActualPositionAttributeName = ActualPositionAttributeValue = XPathToPosition = string.Empty;
            ActualPositionCanBeElement = ActualPositionCanBeAttribute = ActualPositionCanBeAttributeValue = InsideDataArea = false;
            ParentElement = null;

            try
            {
                // The checks run from the narrowest match to the widest. First the cursor is
                // tested against an end tag name, then a start tag name, then a start tag's
                // attribute area, and finally the data between start and end tags. Each later test
                // runs only when the earlier ones found nothing.
                ActualPositionElement = Elements.Where(x => ActualPosition > x.StartPositon && ActualPosition < x.EndPositionName && x.Type==ElementType.End).First();
                // An end tag name names its element as well.
                ActualPositionElementName = ActualPositionElement.Name;
            }
            catch
            {
                ActualPositionElement = null;
            }

            if(ActualPositionElement == null)
            {
                try
                {
                    // The <= allows the cursor just after the last letter of the name, the usual
                    // spot while typing it.
                    ActualPositionElement = (from x in Elements where ActualPosition > x.StartPositon && ActualPosition <= x.EndPositionName && (x.Type == ElementType.Start || x.Type == ElementType.Both || x.Type==ElementType.UnendedStart) select x).First();
                }
                catch
                {
                    ActualPositionElement = null;
                }


                if (ActualPositionElement != null)
                {
                    ActualPositionCanBeElement = true;
                    ActualPositionElementName = ActualPositionElement.Name;
                }
                else
                {
                    try
                    {
                        // Between the end of the name and the closing '>' is the attribute area of
                        // the tag.
                        ActualPositionElement = (from x in Elements where ActualPosition > x.EndPositionName && ActualPosition < x.EndPosition && (x.Type == ElementType.Start || x.Type == ElementType.Both || x.Type == ElementType.UnendedStart) select x).First();
                    }
                    catch
                    {
                        ActualPositionElement = null;
                    }

                    if (ActualPositionElement != null)
                    {
                        // Actual Position ist in den Attributen von ActualPositionElement

                        try
                        {
                            ActualPositionCanBeAttribute = true;
                            ActualPositionElementName = ActualPositionElement.Name;
                            // attr1 is the text before the cursor and attr2 the text after it, up
                            // to the closing '>' of the tag. For `<a x="1">` with the cursor after
                            // `x`, attr1 is " x" and attr2 is "=\"1\"".
                            string attr1 = StringExtensions.SubStringFromTo(XmlSource, ActualPositionElement.EndPositionName, ActualPosition);
                            string attr2 = StringExtensions.SubStringFromTo(XmlSource, ActualPosition, ActualPositionElement.EndPosition - 1);

                            if (attr1 != " " && attr1.Contains(" "))
                            {
                                string attrstr = attr1.Substring(attr1.LastIndexOf(" ") + 1);
                                // lenstring1 is how far the cursor sits inside the joined
                                // attribute text. If it reaches valuestart, the cursor is inside
                                // the quoted value rather than the name.
                                int lenstring1 = attrstr.Length;

                                if (attr2.Contains(" "))
                                {
                                    attrstr += attr2.Substring(0, attr2.IndexOf(" "));
                                }
                                else
                                {
                                    attrstr += attr2;
                                }


                                if (attr2.Contains("\"") && (attr1 + attr2).Contains("=\""))
                                {
                                    // The cursor is directly between '=' and the opening quote.
                                    // Only the name is taken, dropping the trailing '=', so
                                    // neither the name nor the value flag is set.
                                    if (XmlSource.Substring(ActualPosition - 1, 1) == "=" && XmlSource.Substring(ActualPosition, 1) == "\"")
                                    {
                                        ActualPositionAttributeName = attr1.Substring(attr1.LastIndexOf(" ") + 1);
                                        ActualPositionAttributeName = ActualPositionAttributeName.Substring(0, ActualPositionAttributeName.Length - 1);
                                        ActualPositionCanBeAttribute = false;
                                    }
                                    else
                                    {
                                        int attrstart = attrstr.LastIndexOf(" ") + 1;
                                        int equal = attrstr.LastIndexOf("=\"");
                                        int valuestart = equal + 2;
                                        int valueend = attrstr.IndexOf("\"",valuestart);


                                        if (attrstart >= 0)
                                        {
                                            ActualPositionCanBeAttribute = true;
                                            if (equal >= attrstart)
                                            {
                                                ActualPositionAttributeName = StringExtensions.SubStringFromTo(attrstr, attrstart, equal);
                                            }
                                            else
                                            {
                                                ActualPositionAttributeName = attrstr.Substring(attrstart);
                                            }

                                            if (valuestart > equal)
                                            {
                                                if (valueend >= valuestart)
                                                {
                                                    ActualPositionAttributeValue = StringExtensions.SubStringFromTo(attrstr, valuestart, valueend);
                                                }
                                                else
                                                {
                                                    ActualPositionAttributeValue = attrstr.Substring(valuestart);
                                                }

                                                if (lenstring1 >= valuestart)
                                                {
                                                    ActualPositionCanBeAttribute = false;
                                                    ActualPositionCanBeAttributeValue = true;
                                                }
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    if (attr2.Contains("="))
                                    {
                                        attr2=attr2.Substring(0, attr2.IndexOf("="));
                                    }
                                    else if (attr2.Contains(" "))
                                    {
                                        attr2=attr2.Substring(0, attr2.IndexOf(" "));
                                    }
                                    ActualPositionAttributeName = (attr1.Substring(attr1.LastIndexOf(" ") + 1) + attr2).Trim();
                                    ActualPositionCanBeAttribute = true;
                                    ActualPositionCanBeAttributeValue = false;

                                    if (ActualPositionAttributeName.EndsWith("/"))
                                    {
                                        ActualPositionAttributeName = ActualPositionAttributeName.Substring(0, ActualPositionAttributeName.Length - 1);
                                    }

                                    // Text holding '=' or a quote is a value fragment rather than
                                    // a name, so no attribute is reported.
                                    if(ActualPositionAttributeName.Contains("=") || ActualPositionAttributeName.Contains("\""))
                                    {
                                        ActualPositionAttributeName = string.Empty;
                                        ActualPositionCanBeAttribute = false;
                                    }
                                }

                            }
                        }
                        catch
                        {
                            ActualPositionCanBeAttribute = false;
                            ActualPositionCanBeAttributeValue = false;
                        }
                    }
                    else
                    {
                        // ActualPosition ist in keinem Element
                        // Es könnte aber Data Part sein
                        try
                        {
                            // For data between tags, the deepest enclosing start tag wins. Because
                            // OrderByDescending is stable, ties at the same level keep document
                            // order.
                            ActualPositionElement = Elements?.Where(x => ActualPosition >= x.EndPosition && ActualPosition <= x.StartPositonEndElement && (x.Type == ElementType.Start || x.Type == ElementType.Both))?.OrderByDescending(x=>x.Level)?.First();
                        }
                        catch
                        {
                            ActualPositionElement = null;
                        }

                        if (ActualPositionElement != null)
                        {
                            ActualPositionCanBeElement = true;   // Eigentlich ist es nur der Datenbereich
                            InsideDataArea = true;
                            ActualPositionElementName = ActualPositionElement.Name;
                        }
                    }
                }
            }


                if (ActualPositionElement != null)
                {

                    try
                    {
                        // The parent is the nearest earlier start or self-closing tag with a
                        // smaller level. It is not checked to have closed after the current
                        // element.
                        ParentElement = (from x in Elements where x.ID < ActualPositionElement.ID && x.Level < ActualPositionElement.Level && (x.Type == ElementType.Start || x.Type == ElementType.Both) orderby x.ID descending select x).First();
                    }
                    catch
                    {
                        ParentElement = null;
                    }

                    XPathToPosition = string.Empty;

                    
                    try
                    {

                        // The path keeps only ancestors whose end tag comes after the current
                        // element. Unclosed ancestors have EndID 0 and are left out of the path.
                        foreach(XmlStringReaderElement element in from x in Elements where x.ID < ActualPositionElement.ID && x.Level < ActualPositionElement.Level && x.Type==ElementType.Start && x.EndID>ActualPositionElement.ID orderby x.ID select x)
                        {
                            if (element?.Name != null)
                            {
                                XPathToPosition = XPathToPosition + element.Name + "/";
                            }
                        }

                        // The path has no leading '/' and ends with the element name, e.g.
                        // "root/list/item".
                        XPathToPosition = XPathToPosition + ActualPositionElementName;
                    }
                    catch
                    {

                    }

                }

            return true;
        }

        /// <summary>
        /// Returns if the parent element contains a child element
        /// </summary>
        /// <param name="element">Name of searched child element</param>
        /// <returns></returns>
        public bool ParentElementContains(string element)
        {
            if (ParentElement != null)
            {
                try
                {
                    // A direct child sits exactly one level deeper and starts before the parent's
                    // end tag. For a parent with no end tag, StartPositonEndElement is 0, so this
                    // never matches.
                    if ((from x in Elements where x.ID > ParentElement.ID && x.Name == element && x.Level == ParentElement.Level + 1 && x.StartPositon > ParentElement.StartPositon && x.StartPositon < ParentElement.StartPositonEndElement orderby x.ID select x).First() != null)
                    {
                        return true;
                    }
                }
                catch
                {
                }
            }

            return false;
        }

        /// <summary>
        /// Returns if the actual position element contains a child element
        /// </summary>
        /// <param name="element">Name of searched child element</param>
        /// <returns></returns>
        public bool ActualPositionElementContains(string element)
        {
            if (ActualPositionElement != null)
            {
                try
                {
                    if ((from x in Elements where x.ID > ActualPositionElement.ID && x.Name == element && x.Level == ActualPositionElement.Level + 1 && x.StartPositon > ActualPositionElement.StartPositon && x.StartPositon < ActualPositionElement.StartPositonEndElement orderby x.ID select x).First() != null)
                    {
                        return true;
                    }
                }
                catch
                {
                }
            }

            return false;
        }


    }


    /// <summary>
    /// Represents a generated xml element of an xml string
    /// </summary>
    public class XmlStringReaderElement
    {
        int _StartID=0;
        int _EndID = 0;

        /// <summary>
        /// Gets or sets the unique element inc number
        /// </summary>
        public int ID { get; set; }
        /// <summary>
        /// Gets or ses the element name
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Gets or sets the element type
        /// </summary>
        public ElementType Type { get; set; }
        /// <summary>
        /// Gets or sets the element level
        /// </summary>
        public int Level { get; set; }
        /// <summary>
        /// Gets or sets the content of the element
        /// </summary>
        public string Content { get; set; }
        /// <summary>
        /// Gets or sets the starting position of the element name
        /// </summary>
        public int StartPositon { get; set; }
        /// <summary>
        /// Gets or sets the end position of the element name
        /// </summary>
        public int EndPositionName { get; set; }
        /// <summary>
        /// Gets or sets the end position of the element
        /// </summary>
        public int EndPosition { get; set; }
        /// <summary>
        /// Gets or sets the end position of the element before start of the end element
        /// </summary>
        public int StartPositonEndElement { get; set; }
        /// <summary>
        /// Gets or sets the elements ID of the starting element
        /// </summary>
        public int StartID { get { return _StartID; } set { _StartID = value; } }
        /// <summary>
        /// Gets or sets the elements ID of the ending element
        /// </summary>
        public int EndID { get { return _EndID; } set { _EndID = value; } }
    }



}
