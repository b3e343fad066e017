/*
 * Holds a DateTime that may be database null, with no separate flag: the sentinel
 * DateTimeExtensions.NullDate stored in the value itself means null. Each null-aware member
 * compares against that sentinel, and each way of storing null writes it. For non-null values,
 * DataSql uses ToStringSql and DataSqlString uses ToSqlDateTimeString.
 */
using System;

namespace SyviRo.Utils
{
    /// <summary>
    /// Null-safe nullable DateTime type implementing IOrmDataField for ORM framework compliance.
    /// </summary>
    public struct OrmDataFieldDateTimeNull : IOrmDataField
    {
        private DateTime data;

        public OrmDataFieldTypeEnum FieldType => OrmDataFieldTypeEnum.DateTimeNull;

        public DateTime Data
        {
            get => data;
            // There is no check here, so assigning NullDate through Data makes the field null, and
            // reading Data on a null field returns NullDate.
            set => data = value;
        }

        public bool IsNull => data == DateTimeExtensions.NullDate;

        /// <summary>
        /// Nullable version of Data for backward compatibility.
        /// </summary>
        public DateTime? DataNull
        {
            get => data == DateTimeExtensions.NullDate ? default(DateTime?) : data;
            set => data = value.HasValue ? value.Value : DateTimeExtensions.NullDate;
        }

        public object DataObject
        {
            get => data == DateTimeExtensions.NullDate ? default(object) : data;
            set => data = value == null ? DateTimeExtensions.NullDate : value.ConvertToDateTime();
        }

        public string DataSql => data == DateTimeExtensions.NullDate ? "null" : data.ToStringSql();

        public string DataSqlString => data == DateTimeExtensions.NullDate ? "null" : data.ToSqlDateTimeString();

        public OrmDataFieldDateTimeNull(DateTime data)
        {
            this.data = data;
        }

        public OrmDataFieldDateTimeNull(DateTime? data)
        {
            this.data = data ?? DateTimeExtensions.NullDate;
        }

        public void SetNull()
        {
            data = DateTimeExtensions.NullDate;
        }

        public override string ToString() => $"DateTimeNull({DataSql})";
    }
}
