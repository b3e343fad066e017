using System;
using System.Globalization;

namespace SyviRo.Utils
{
    internal class OfficeXmlNumberFieldWriter : OfficeXmlFieldWriterSkeleton
    {
        public OfficeXmlNumberFieldWriter(OfficeXmlDataFileWriter officeXmlDataFileWriter, IField field)
            : base(officeXmlDataFileWriter, field)
        {
        }

        public override string FieldType => "Number";
        public override string StyleID => "Number";

        /// <summary>
        /// Convert.ToString uses the invariant culture, so the decimal separator does not follow the
        /// thread culture.
        /// </summary>
        public override string FormatValue(object value)
        {
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
