namespace SyviRo.Utils
{
    /// <summary>
    /// Nullable string type implementing IOrmDataField for ORM framework compliance. Null data
    /// means null; a default instance is null.
    /// </summary>
    public struct OrmDataFieldStringNull : IOrmDataField
    {
        private string data;

        public OrmDataFieldTypeEnum FieldType => OrmDataFieldTypeEnum.StringNull;

        public string Data
        {
            get => data;
            set => data = value;
        }

        public bool IsNull => data == null;

        public object DataObject
        {
            get => data;
            set => data = value?.ToString();
        }

        public string DataSql => data == null ? "null" : data.ToStringSql();

        public string DataSqlString => data == null ? "null" : data.ToStringSql(true);

        /// <summary>
        /// A field of column columnName of table, holding the default value.
        /// </summary>
        public OrmDataFieldStringNull(string columnName, OrmTableDescriptor table)
        {
            data = default;
        }

        public void SetNull()
        {
            data = null;
        }

        public override string ToString() => $"StringNull({DataSql})";
    }
}
