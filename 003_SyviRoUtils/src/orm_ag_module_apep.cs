/*
 * Holds one row of a ten-column table, using the same pattern as the other row classes in the
 * document. Typed properties sit over field objects, and each name-based getter and setter accepts
 * only the columns of one CLR type. There are three bool columns, two int, four string and one
 * DateTime. No long or decimal column exists, so GetLong, GetDecimal, SetLong and SetDecimal
 * always throw, and SetNull throws for every name. GetKey joins agent_id and instance_id with a
 * vertical bar, so changing either column through a setter or property changes the row's key.
 */
namespace SyviRo.Utils
{
    using System;

    public sealed class orm_ag_module_apep : OrmDataRow
    {
        /// <summary>
        /// Each column is a typed field object, and its class decides which of the typed name-based
        /// methods accepts the column.
        /// </summary>
        private OrmDataFieldString field_agent_id;
        private OrmDataFieldInt field_instance_id;
        private OrmDataFieldBool field_validity;
        private OrmDataFieldBool field_imported;
        private OrmDataFieldString field_name;
        private OrmDataFieldString field_ds_id;
        private OrmDataFieldInt field_send_interval;
        /// <summary>
        /// use_test is the third bool column, so it is reached by name through GetBool and SetBool
        /// alongside validity and imported.
        /// </summary>
        private OrmDataFieldBool field_use_test;
        private OrmDataFieldString field_autor;
        private OrmDataFieldDateTime field_ts;

        /// <summary>
        /// A property and the matching name-based method use one field object, so a write through
        /// either is seen by the other.
        /// </summary>
        public string agent_id { get { return field_agent_id.Data; } set { field_agent_id.Data = value; } }
        public int instance_id { get { return field_instance_id.Data; } set { field_instance_id.Data = value; } }
        public bool validity { get { return field_validity.Data; } set { field_validity.Data = value; } }
        public bool imported { get { return field_imported.Data; } set { field_imported.Data = value; } }
        public string name { get { return field_name.Data; } set { field_name.Data = value; } }
        public string ds_id { get { return field_ds_id.Data; } set { field_ds_id.Data = value; } }
        public int send_interval { get { return field_send_interval.Data; } set { field_send_interval.Data = value; } }
        public bool use_test { get { return field_use_test.Data; } set { field_use_test.Data = value; } }
        public string autor { get { return field_autor.Data; } set { field_autor.Data = value; } }
        public System.DateTime ts { get { return field_ts.Data; } set { field_ts.Data = value; } }

        /// <summary>
        /// Only forwards the descriptor to OrmDataRow; the Table property read in the exception
        /// messages is inherited.
        /// </summary>
        public orm_ag_module_apep(OrmTableDescriptor table)
            : base(table)
        {
        }

        public override bool GetIsNull(string fieldName)
        {
            // All ten columns have a case here. Matching is exact and case-sensitive, and a null
            // name matches no case, so both an unknown and a null name end in the throw below.
            switch (fieldName)
            {
                case "agent_id": return field_agent_id.IsNull;
                case "instance_id": return field_instance_id.IsNull;
                case "validity": return field_validity.IsNull;
                case "imported": return field_imported.IsNull;
                case "name": return field_name.IsNull;
                case "ds_id": return field_ds_id.IsNull;
                case "send_interval": return field_send_interval.IsNull;
                case "use_test": return field_use_test.IsNull;
                case "autor": return field_autor.IsNull;
                case "ts": return field_ts.IsNull;
            }
            throw new System.ArgumentOutOfRangeException("fieldName", "Field '{fieldName}' does not exist in table '{this.Table.TableName}'.");
        }

        public override bool GetBool(string fieldName)
        {
            switch (fieldName)
            {
                case "validity": return field_validity.Data;
                case "imported": return field_imported.Data;
                // use_test is accepted here. An int name like "send_interval" throws rather than
                // being converted.
                case "use_test": return field_use_test.Data;
            }
            throw new System.ArgumentOutOfRangeException("fieldName", "Field '{fieldName}' Bool does not exist in table '{this.Table.TableName}'.");
        }
        public override int GetInt(string fieldName)
        {
            switch (fieldName)
            {
                case "instance_id": return field_instance_id.Data;
                // send_interval and instance_id are the only int columns, so they are the only
                // names GetInt returns a value for.
                case "send_interval": return field_send_interval.Data;
            }
            throw new System.ArgumentOutOfRangeException("fieldName", "Field '{fieldName}' Int does not exist in table '{this.Table.TableName}'.");
        }
        public override long GetLong(string fieldName)
        {
            // No long column exists, so every name throws here, the int columns included.
            throw new System.ArgumentOutOfRangeException("fieldName", "Field '{fieldName}' Long does not exist in table '{this.Table.TableName}'.");
        }
        public override decimal GetDecimal(string fieldName)
        {
            // Likewise no decimal column exists, so this always throws.
            throw new System.ArgumentOutOfRangeException("fieldName", "Field '{fieldName}' Decimal does not exist in table '{this.Table.TableName}'.");
        }
        public override System.DateTime GetDateTime(string fieldName)
        {
            switch (fieldName)
            {
                case "ts": return field_ts.Data;
            }
            throw new System.ArgumentOutOfRangeException("fieldName", "Field '{fieldName}' DateTime does not exist in table '{this.Table.TableName}'.");
        }
        public override string GetString(string fieldName)
        {
            switch (fieldName)
            {
                // There are only four string columns, and agent_id is the one that feeds GetKey.
                case "agent_id": return field_agent_id.Data;
                case "name": return field_name.Data;
                case "ds_id": return field_ds_id.Data;
                case "autor": return field_autor.Data;
            }
            throw new System.ArgumentOutOfRangeException("fieldName", "Field '{fieldName}' String does not exist in table '{this.Table.TableName}'.");
        }

        public override void SetNull(string fieldName)
        {
            // Every name throws, so no column can be nulled by name; only GetIsNull reports null
            // state.
            throw new System.ArgumentOutOfRangeException("fieldName", "Field '{fieldName}' Null does not exist in table '{this.Table.TableName}'.");
        }
        public override void SetBool(string fieldName, bool val)
        {
            switch (fieldName)
            {
                case "validity": field_validity.Data = val; break;
                case "imported": field_imported.Data = val; break;
                // A rejected name throws from the default branch before any field is written, so
                // the row is unchanged after a failed call.
                case "use_test": field_use_test.Data = val; break;
                default: throw new System.ArgumentOutOfRangeException("fieldName", "Field '{fieldName}' Bool does not exist in table '{this.Table.TableName}'.");
            }
        }
        public override void SetInt(string fieldName, int val)
        {
            switch (fieldName)
            {
                // Writing instance_id changes the second half of GetKey's result.
                case "instance_id": field_instance_id.Data = val; break;
                case "send_interval": field_send_interval.Data = val; break;
                default: throw new System.ArgumentOutOfRangeException("fieldName", "Field '{fieldName}' Int does not exist in table '{this.Table.TableName}'.");
            }
        }
        public override void SetLong(string fieldName, long val)
        {
            // Always throws; the value is never stored.
            throw new System.ArgumentOutOfRangeException("fieldName", "Field '{fieldName}' Long does not exist in table '{this.Table.TableName}'.");
        }
        public override void SetDecimal(string fieldName, decimal val)
        {
            // Always throws, as there is no decimal column.
            throw new System.ArgumentOutOfRangeException("fieldName", "Field '{fieldName}' Decimal does not exist in table '{this.Table.TableName}'.");
        }
        public override void SetDateTime(string fieldName, System.DateTime val)
        {
            switch (fieldName)
            {
                // ts is the only DateTime column writable by name.
                case "ts": field_ts.Data = val; break;
                default: throw new System.ArgumentOutOfRangeException("fieldName", "Field '{fieldName}' DateTime does not exist in table '{this.Table.TableName}'.");
            }
        }
        public override void SetString(string fieldName, string val)
        {
            switch (fieldName)
            {
                // Writing agent_id changes the first half of GetKey's result. The other three
                // string columns do not affect the key.
                case "agent_id": field_agent_id.Data = val; break;
                case "name": field_name.Data = val; break;
                case "ds_id": field_ds_id.Data = val; break;
                case "autor": field_autor.Data = val; break;
                default: throw new System.ArgumentOutOfRangeException("fieldName", "Field '{fieldName}' String does not exist in table '{this.Table.TableName}'.");
            }
        }

        public override string GetKey()
        {
            // The key is rebuilt from current values on each call. Rows with equal agent_id and
            // instance_id therefore give the same key whatever their other eight columns hold.
            string key = field_agent_id.DataSqlString + "|" + field_instance_id.DataSqlString;
            return key;
        }
    }
}
