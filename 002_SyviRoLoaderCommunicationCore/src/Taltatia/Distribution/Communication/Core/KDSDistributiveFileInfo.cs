/*
 * Holds one distribution file's location, size and timestamp, and writes them as a single
 * KDSDistributiveFileInfo XML element through WriteToXml.
 */
using System;
using System.Xml;

namespace SyviRo.Loader.CommunicationCore.Taltatia.Distribution.Communication.Core
{
    public class KDSDistributiveFileInfo
    {
        public KDS_SourceType SourceType { get; set; }

        public string Root { get; set; }

        public string Directory { get; set; }

        public string FileName { get; set; }

        public bool IsFileSelected { get; set; }

        public long FileSize { get; set; }

        public DateTime FileDateTime { get; set; }

        public void WriteToXml(XmlWriter wr)
        {
            try
            {
                wr.WriteStartElement("KDSDistributiveFileInfo");
                // SourceType is written as its numeric enum value, not its name.
                wr.WriteAttributeString("SourceType", ((int)SourceType).ToString());
                wr.WriteAttributeString("Root", Root);
                wr.WriteAttributeString("Directory", Directory);
                wr.WriteAttributeString("FileName", FileName);

                wr.WriteAttributeString("FileSize", FileSize.ToString());
                // Written with millisecond precision in a 24-hour yyyy-MM-dd HH:mm:ss.fff pattern.
                wr.WriteAttributeString("FileDateTime", FileDateTime.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            }
            catch (Exception exc)
            {
                // If writing an attribute fails, an Exception child element with the message and
                // the full exception text is written inside the still-open element.
                wr.WriteStartElement("Exception");

                try
                {
                    wr.WriteAttributeString("Message", exc.Message);
                    wr.WriteElementString("Text", exc.ToString());
                }
                finally
                {
                    wr.WriteEndElement();
                }
            }
            finally
            {
                // Closes the KDSDistributiveFileInfo element in every case, so its start and end
                // tags stay paired even after an exception.
                wr.WriteEndElement();
            }
        }
    }
}
