/*
 * Writes date and time values as SpreadsheetML DateTime cells with the Date style, using the cell
 * writing that OfficeXmlFieldWriterSkeleton shares with the other field writers.
 */
using System;

namespace SyviRo.Utils
{
    internal class OfficeXmlDateTimeFieldWriter : OfficeXmlFieldWriterSkeleton
    {
        public OfficeXmlDateTimeFieldWriter(OfficeXmlDataFileWriter officeXmlDataFileWriter, IField field)
            : base(officeXmlDataFileWriter, field)
        {
        }

        public override string FieldType => "DateTime";
        public override string StyleID => "Date";

        public override string FormatValue(object value)
        {
            if (value == DBNull.Value)
            {
                return "";
            }

            // DBNull gives an empty cell value. Any other value is converted and written as
            // ISO-like text; for example, a time of 09:05:03.2 ends in T09:05:03.200. The
            // backslashes make the separators literal.
            return Convert.ToDateTime(value).ToString("yyyy\\-MM\\-dd\\THH\\:mm\\:ss\\.fff");
        }

    }
}
