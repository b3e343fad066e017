/*
 * Wraps a non-nullable decimal as an ORM field: IsNull is always false, DataObject converts
 * incoming objects with ConvertToDecimal, and both SQL properties yield data.ToStringSql().
 */
using System;

namespace SyviRo.Utils
{
    /// <summary>
    /// Decimal type implementing IOrmDataField for ORM framework compliance.
    /// </summary>
    public struct OrmDataFieldDecimal : IOrmDataField
    {
        private decimal data;

        public OrmDataFieldTypeEnum FieldType => OrmDataFieldTypeEnum.Decimal;

        public decimal Data
        {
            get => data;
            set => data = value;
        }

        public bool IsNull => false;

        public object DataObject
        {
            get => data;
            // A null object is handed to ConvertToDecimal rather than mapped to a null field.
            set => data = value.ConvertToDecimal();
        }

        public string DataSql => data.ToStringSql();

        public string DataSqlString => data.ToStringSql();

        public OrmDataFieldDecimal(decimal data)
        {
            this.data = data;
        }

        public override string ToString() => $"Decimal({DataSql})";
    }
}
