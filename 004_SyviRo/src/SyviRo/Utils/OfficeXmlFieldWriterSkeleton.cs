/*
 * Writes one field's cells into a SpreadsheetML (Office 2003 XML) worksheet. Subclasses supply
 * only the Data type, the style id and the conversion of a value to text. This base class writes
 * the Cell and Data elements through the XmlTextWriter held by the OfficeXmlDataFileWriter it was
 * given. Headers and values go to that writer's current position, so the data file writer decides
 * which row they land in and in what order.
 */
using System.Text;
using System.Xml;

namespace SyviRo.Utils
{
    internal abstract class OfficeXmlFieldWriterSkeleton : IFieldWriter
    {
        public abstract string FieldType { get; }
        public abstract string StyleID { get; }

        public abstract string FormatValue(object value);

        public IField Field { get; private set; }

        public OfficeXmlDataFileWriter OfficeXmlDataFileWriter { get; private set; }

        protected OfficeXmlFieldWriterSkeleton(OfficeXmlDataFileWriter officeXmlDataFileWriter, IField field)
        {
            OfficeXmlDataFileWriter = officeXmlDataFileWriter;
            Field = field;
        }

        public void WriteValue(object value, DataFileExport dataFileExport)
        {
            WriteValue(value, dataFileExport, Encoding.ASCII);
        }


        /// <summary>
        /// Emits a Cell carrying the subclass's StyleID, then a Data element with its FieldType and
        /// the FormatValue text. The two WriteEndElement calls close Data before Cell, so they must
        /// stay in this order.
        /// </summary>
        public void WriteValue(object value, DataFileExport dataFileExport, Encoding encoding)
        {
            XmlTextWriter xmlWriter = OfficeXmlDataFileWriter.XmlTextWriter;
            xmlWriter.WriteStartElement("Cell", "urn:schemas-microsoft-com:office:spreadsheet");
            xmlWriter.WriteAttributeString("StyleID", "urn:schemas-microsoft-com:office:spreadsheet", StyleID);
            xmlWriter.WriteStartElement("Data", "urn:schemas-microsoft-com:office:spreadsheet");
            xmlWriter.WriteAttributeString("Type", "urn:schemas-microsoft-com:office:spreadsheet", FieldType);
            xmlWriter.WriteValue(FormatValue(value));
            xmlWriter.WriteEndElement();
            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Header cells are always typed String, hold the field's name and carry no StyleID,
        /// whichever subclass is in use.
        /// </summary>
        public void WriteHeader(int offsetInRecord, DataFileExport dataFileExport)
        {
            XmlTextWriter xmlWriter = OfficeXmlDataFileWriter.XmlTextWriter;
            xmlWriter.WriteStartElement("Cell", "urn:schemas-microsoft-com:office:spreadsheet");
            xmlWriter.WriteStartElement("Data", "urn:schemas-microsoft-com:office:spreadsheet");
            xmlWriter.WriteAttributeString("Type", "urn:schemas-microsoft-com:office:spreadsheet", "String");
            xmlWriter.WriteValue(Field.Name);
            xmlWriter.WriteEndElement();
            xmlWriter.WriteEndElement();
        }

    }
}
