using System;

namespace SyviRo.Utils
{
    /// <summary>
    /// DateTime type implementing IOrmDataField for ORM framework compliance.
    /// </summary>
    public struct OrmDataFieldDateTime : IOrmDataField
    {
        private DateTime data;

        public OrmDataFieldTypeEnum FieldType => OrmDataFieldTypeEnum.DateTime;

        public DateTime Data
        {
            get => data;
            set => data = value;
        }

        /// <summary>
        /// Never null. DataSql uses ToStringSql and DataSqlString uses ToSqlDateTimeString, so the
        /// two can render the same date differently.
        /// </summary>
        public bool IsNull => false;

        public object DataObject
        {
            get => data;
            set => data = value.ConvertToDateTime();
        }

        public string DataSql => data.ToStringSql();

        public string DataSqlString => data.ToSqlDateTimeString();

        /// <summary>
        /// A field of column columnName of table, holding the default value.
        /// </summary>
        public OrmDataFieldDateTime(string columnName, OrmTableDescriptor table)
        {
            data = default;
        }

        public OrmDataFieldDateTime(DateTime data)
        {
            this.data = data;
        }

        public override string ToString() => $"DateTime({DataSql})";
    }
}
