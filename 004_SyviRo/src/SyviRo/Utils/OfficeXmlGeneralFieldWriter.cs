/*
 * Writes values as String cells with the General style.
 */
using System;

namespace SyviRo.Utils
{
    internal class OfficeXmlGeneralFieldWriter : OfficeXmlFieldWriterSkeleton
    {
        public OfficeXmlGeneralFieldWriter(OfficeXmlDataFileWriter officeXmlDataFileWriter, IField field)
            : base(officeXmlDataFileWriter, field)
        {
        }

        public override string FieldType => "String";
        public override string StyleID => "General";

        public override string FormatValue(object value)
        {
            // Convert.ToString formats with the current culture and turns null and DBNull into
            // empty strings.
            return Convert.ToString(value);
        }

    }
}
