using System;

namespace SyviRo.Utils
{
    /// <summary>
    /// Not-null string type implementing IOrmDataField for ORM framework compliance. A default
    /// instance reads as an empty string; assigning null throws.
    /// </summary>
    public struct OrmDataFieldString : IOrmDataField
    {
        private string data;

        public OrmDataFieldTypeEnum FieldType => OrmDataFieldTypeEnum.String;

        public string Data
        {
            get => data ?? string.Empty;
            set => data = value ?? throw new ArgumentNullException("val");
        }

        public bool IsNull => false;

        public object DataObject
        {
            get => Data;
            set => Data = value?.ToString();
        }

        public string DataSql => Data.ToStringSql();

        public string DataSqlString => Data.ToStringSql(true);

        /// <summary>
        /// A field of column columnName of table, holding the default value.
        /// </summary>
        public OrmDataFieldString(string columnName, OrmTableDescriptor table)
        {
            data = string.Empty;
        }

        public override string ToString() => $"String({DataSql})";
    }
}
