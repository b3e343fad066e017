using System;

namespace SyviRo.Utils
{
    /// <summary>
    /// Enum type implementing IOrmDataField for ORM framework compliance. The value is kept as its
    /// int; GetData and SetData convert to and from the enum type of the column.
    /// </summary>
    public struct OrmDataFieldEnum : IOrmDataField
    {
        private int data;

        public OrmDataFieldTypeEnum FieldType => OrmDataFieldTypeEnum.Enum;

        public int Data
        {
            get => data;
            set => data = value;
        }

        public bool IsNull => false;

        public object DataObject
        {
            get => data;
            set => data = value is Enum e ? Convert.ToInt32(e) : value.ConvertToInt();
        }

        public string DataSql => data.ToStringSql();

        public string DataSqlString => data.ToStringSql();

        public T GetData<T>() where T : struct, Enum => (T)Enum.ToObject(typeof(T), data);

        public void SetData<T>(T value) where T : struct, Enum => data = Convert.ToInt32(value);

        public override string ToString() => $"Enum({DataSql})";
    }
}
