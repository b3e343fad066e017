/*
 * Writes values as String cells styled Text, with the same value formatting as the General writer.
 */
using System;

namespace SyviRo.Utils
{
    internal class OfficeXmlTextFieldWriter : OfficeXmlFieldWriterSkeleton
    {
        public OfficeXmlTextFieldWriter(OfficeXmlDataFileWriter officeXmlDataFileWriter, IField field)
            : base(officeXmlDataFileWriter, field)
        {
        }

        public override string FieldType => "String";
        public override string StyleID => "Text";

        public override string FormatValue(object value)
        {
            // Convert.ToString uses the current culture here, and null or DBNull becomes an empty
            // string.
            return Convert.ToString(value);
        }

    }
}
