namespace SyviRo.Utils
{
    /// <summary>
    /// Int type implementing IOrmDataField for ORM framework compliance.
    /// </summary>
    public struct OrmDataFieldInt : IOrmDataField
    {
        private int data;

        public OrmDataFieldTypeEnum FieldType => OrmDataFieldTypeEnum.Int;

        public int Data
        {
            get => data;
            set => data = value;
        }

        public bool IsNull => false;

        public object DataObject
        {
            get => data;
            set => data = value.ConvertToInt();
        }

        public string DataSql => data.ToStringSql();

        public string DataSqlString => data.ToStringSql();

        /// <summary>
        /// A field of column columnName of table, holding the default value.
        /// </summary>
        public OrmDataFieldInt(string columnName, OrmTableDescriptor table)
        {
            data = default;
        }

        public override string ToString() => $"Int({DataSql})";
    }
}
