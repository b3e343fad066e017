namespace SyviRo.Utils
{
    /// <summary>
    /// Bool type implementing IOrmDataField for ORM framework compliance.
    /// </summary>
    public struct OrmDataFieldBool : IOrmDataField
    {
        private bool data;

        public OrmDataFieldTypeEnum FieldType => OrmDataFieldTypeEnum.Bool;

        public bool Data
        {
            get => data;
            set => data = value;
        }

        /// <summary>
        /// Never null, and a default instance holds false. DataSql and DataSqlString give the same
        /// ToStringSql text.
        /// </summary>
        public bool IsNull => false;

        public object DataObject
        {
            get => data;
            set => data = value.ConvertToBool();
        }

        public string DataSql => data.ToStringSql();

        public string DataSqlString => data.ToStringSql();

        /// <summary>
        /// A field of column columnName of table, holding the default value.
        /// </summary>
        public OrmDataFieldBool(string columnName, OrmTableDescriptor table)
        {
            data = default;
        }

        public OrmDataFieldBool(bool data)
        {
            this.data = data;
        }

        public override string ToString() => $"Bool({DataSql})";
    }
}
