/*
 * Holds a bool that may be database null, as a value plus a separate null flag. Every path that
 * makes the field null also resets the value to false, and every path that stores a value clears
 * the flag, so a default instance is a non-null false. The SQL properties print either the literal
 * null or the bool's SQL text.
 */
using System;

namespace SyviRo.Utils
{
    /// <summary>
    /// Null-safe nullable bool type implementing IOrmDataField for ORM framework compliance.
    /// </summary>
    public struct OrmDataFieldBoolNull : IOrmDataField
    {
        private bool data;
        private bool isNull;

        public OrmDataFieldTypeEnum FieldType => OrmDataFieldTypeEnum.BoolNull;

        public bool Data
        {
            get => data;
            // Writing false to a null field makes it a non-null false, not a null one.
            set
            {
                data = value;
                isNull = false;
            }
        }

        public bool IsNull => isNull;

        /// <summary>
        /// Nullable version of Data for backward compatibility.
        /// </summary>
        public bool? DataNull
        {
            // Reads null whenever the flag is set, even though data then holds false.
            get => isNull ? default(bool?) : data;
            set
            {
                data = value ?? false;
                isNull = !value.HasValue;
            }
        }

        public object DataObject
        {
            get => isNull ? default(object) : data;
            set
            {
                if (value == null)
                {
                    isNull = true;
                    data = false;
                }
                else
                {
                    isNull = false;
                    data = value.ConvertToBool();
                }
            }
        }

        /// <summary>
        /// DataSql and DataSqlString give the same text here.
        /// </summary>
        public string DataSql => isNull ? "null" : data.ToStringSql();

        public string DataSqlString => isNull ? "null" : data.ToStringSql();

        public OrmDataFieldBoolNull(bool data)
        {
            this.data = data;
            isNull = false;
        }

        public OrmDataFieldBoolNull(bool? data)
        {
            if (data.HasValue)
            {
                this.data = data.Value;
                isNull = false;
            }
            else
            {
                this.data = false;
                isNull = true;
            }
        }

        public void SetNull()
        {
            isNull = true;
            data = false;
        }

        public override string ToString() => $"BoolNull({DataSql})";
    }
}
