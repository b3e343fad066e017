/*
 * Keeps one table row in typed field objects and offers each column two ways: a typed property,
 * and by column name through the OrmDataRow overrides. Each name-based method is one switch over
 * the columns of a single CLR type, while GetIsNull covers them all. A name that fits no case,
 * null included, falls through to an ArgumentOutOfRangeException whose parameter name is
 * "fieldName". The table has no long or decimal column, so those getters and setters throw for
 * every name. GetKey builds the row's identity from the two key columns each time it is called.
 */
namespace SyviRo.Utils
{
    using System;

    /// <summary>
    /// Row type for the attachment processor module table. It has fifteen columns, and the key is
    /// agent_id and instance_id. The six taltatia columns are all strings, so they are handled only by
    /// GetString and SetString among the typed methods. A new column needs entries in the field
    /// list, the properties, GetIsNull and its type's getter and setter.
    /// </summary>
    public sealed class orm_ag_module_a_prs : OrmDataRow
    {
        /// <summary>
        /// Each column lives in a field object whose Data holds the value and whose IsNull reports
        /// the null state. The field's class fixes which typed getter and setter will accept the
        /// column's name.
        /// </summary>
        private OrmDataFieldString field_agent_id;
        private OrmDataFieldInt field_instance_id;
        private OrmDataFieldBool field_validity;
        private OrmDataFieldBool field_imported;
        private OrmDataFieldString field_name;
        private OrmDataFieldString field_ds_id;
        private OrmDataFieldInt field_run_interval;
        private OrmDataFieldString field_taltatia_sql_tag;
        private OrmDataFieldString field_taltatia_att_tag;
        private OrmDataFieldString field_taltatia_att_pk;
        private OrmDataFieldString field_taltatia_att_fn;
        private OrmDataFieldString field_taltatia_att_coding;
        private OrmDataFieldString field_taltatia_att_table;
        private OrmDataFieldString field_autor;
        private OrmDataFieldDateTime field_ts;

        /// <summary>
        /// Properties and the name-based methods go through the same field objects, so a write by
        /// either path is seen by the other. agent_id and instance_id also feed GetKey, so writing
        /// them changes the key.
        /// </summary>
        public string agent_id { get { return field_agent_id.Data; } set { field_agent_id.Data = value; } }
        public int instance_id { get { return field_instance_id.Data; } set { field_instance_id.Data = value; } }
        public bool validity { get { return field_validity.Data; } set { field_validity.Data = value; } }
        public bool imported { get { return field_imported.Data; } set { field_imported.Data = value; } }
        public string name { get { return field_name.Data; } set { field_name.Data = value; } }
        public string ds_id { get { return field_ds_id.Data; } set { field_ds_id.Data = value; } }
        public int run_interval { get { return field_run_interval.Data; } set { field_run_interval.Data = value; } }
        public string taltatia_sql_tag { get { return field_taltatia_sql_tag.Data; } set { field_taltatia_sql_tag.Data = value; } }
        public string taltatia_att_tag { get { return field_taltatia_att_tag.Data; } set { field_taltatia_att_tag.Data = value; } }
        public string taltatia_att_pk { get { return field_taltatia_att_pk.Data; } set { field_taltatia_att_pk.Data = value; } }
        public string taltatia_att_fn { get { return field_taltatia_att_fn.Data; } set { field_taltatia_att_fn.Data = value; } }
        public string taltatia_att_coding { get { return field_taltatia_att_coding.Data; } set { field_taltatia_att_coding.Data = value; } }
        public string taltatia_att_table { get { return field_taltatia_att_table.Data; } set { field_taltatia_att_table.Data = value; } }
        public string autor { get { return field_autor.Data; } set { field_autor.Data = value; } }
        /// <summary>
        /// ts is the only DateTime column, reached by name only through GetDateTime and
        /// SetDateTime.
        /// </summary>
        public System.DateTime ts { get { return field_ts.Data; } set { field_ts.Data = value; } }

        /// <summary>
        /// Adds no work beyond passing the descriptor to OrmDataRow. The Table property that the
        /// exception messages read is inherited from there, not declared in this class.
        /// </summary>
        public orm_ag_module_a_prs(OrmTableDescriptor table)
            : base(table)
        {
        }

        public override bool GetIsNull(string fieldName)
        {
            // Names are matched exactly and case-sensitively, so "Agent_ID" or a name with spaces
            // finds no case. This is the only method with a case for all fifteen columns, so it
            // can test any column name whatever its type.
            switch (fieldName)
            {
                case "agent_id": return field_agent_id.IsNull;
                case "instance_id": return field_instance_id.IsNull;
                case "validity": return field_validity.IsNull;
                case "imported": return field_imported.IsNull;
                case "name": return field_name.IsNull;
                case "ds_id": return field_ds_id.IsNull;
                case "run_interval": return field_run_interval.IsNull;
                case "taltatia_sql_tag": return field_taltatia_sql_tag.IsNull;
                case "taltatia_att_tag": return field_taltatia_att_tag.IsNull;
                case "taltatia_att_pk": return field_taltatia_att_pk.IsNull;
                case "taltatia_att_fn": return field_taltatia_att_fn.IsNull;
                case "taltatia_att_coding": return field_taltatia_att_coding.IsNull;
                case "taltatia_att_table": return field_taltatia_att_table.IsNull;
                case "autor": return field_autor.IsNull;
                case "ts": return field_ts.IsNull;
            }
            // In C# a switch on a null string matches no case label, so a null fieldName arrives
            // here just like an unknown one.
            throw new System.ArgumentOutOfRangeException("fieldName", "Field '{fieldName}' does not exist in table '{this.Table.TableName}'.");
        }

        public override bool GetBool(string fieldName)
        {
            // Only validity and imported are bool. Asking for an int column such as "instance_id"
            // throws instead of returning a converted value.
            switch (fieldName)
            {
                case "validity": return field_validity.Data;
                case "imported": return field_imported.Data;
            }
            throw new System.ArgumentOutOfRangeException("fieldName", "Field '{fieldName}' Bool does not exist in table '{this.Table.TableName}'.");
        }
        public override int GetInt(string fieldName)
        {
            switch (fieldName)
            {
                // instance_id is readable here as well as through the property, and it is the
                // second part of GetKey's result.
                case "instance_id": return field_instance_id.Data;
                case "run_interval": return field_run_interval.Data;
            }
            throw new System.ArgumentOutOfRangeException("fieldName", "Field '{fieldName}' Int does not exist in table '{this.Table.TableName}'.");
        }
        public override long GetLong(string fieldName)
        {
            // With no long column in the table, every name throws, including the int columns
            // instance_id and run_interval, which are read through GetInt instead.
            throw new System.ArgumentOutOfRangeException("fieldName", "Field '{fieldName}' Long does not exist in table '{this.Table.TableName}'.");
        }
        public override decimal GetDecimal(string fieldName)
        {
            // No decimal column exists either, so every call ends in this throw whatever name is
            // passed.
            throw new System.ArgumentOutOfRangeException("fieldName", "Field '{fieldName}' Decimal does not exist in table '{this.Table.TableName}'.");
        }
        public override System.DateTime GetDateTime(string fieldName)
        {
            switch (fieldName)
            {
                // ts is the single DateTime column, so any other name, valid or not, drops to the
                // throw below.
                case "ts": return field_ts.Data;
            }
            throw new System.ArgumentOutOfRangeException("fieldName", "Field '{fieldName}' DateTime does not exist in table '{this.Table.TableName}'.");
        }
        /// <summary>
        /// Ten string columns are accepted, the six taltatia columns among them. A name from another
        /// type's set throws rather than being converted.
        /// </summary>
        public override string GetString(string fieldName)
        {
            switch (fieldName)
            {
                // agent_id is the only string column that is part of the key; the other nine do
                // not affect it.
                case "agent_id": return field_agent_id.Data;
                case "name": return field_name.Data;
                case "ds_id": return field_ds_id.Data;
                case "taltatia_sql_tag": return field_taltatia_sql_tag.Data;
                case "taltatia_att_tag": return field_taltatia_att_tag.Data;
                case "taltatia_att_pk": return field_taltatia_att_pk.Data;
                case "taltatia_att_fn": return field_taltatia_att_fn.Data;
                case "taltatia_att_coding": return field_taltatia_att_coding.Data;
                case "taltatia_att_table": return field_taltatia_att_table.Data;
                case "autor": return field_autor.Data;
            }
            // Names of bool, int and DateTime columns end here too, as does null.
            throw new System.ArgumentOutOfRangeException("fieldName", "Field '{fieldName}' String does not exist in table '{this.Table.TableName}'.");
        }

        /// <summary>
        /// SetNull throws for every name, so no column here can be nulled by name, including the
        /// six taltatia string columns. Null state can only be read, through GetIsNull.
        /// </summary>
        public override void SetNull(string fieldName)
        {
            throw new System.ArgumentOutOfRangeException("fieldName", "Field '{fieldName}' Null does not exist in table '{this.Table.TableName}'.");
        }
        public override void SetBool(string fieldName, bool val)
        {
            // Setters throw from a default branch instead of after the switch. The accepted names
            // match GetBool's, and a rejected name throws before any field is written, so a failed
            // call leaves the row as it was.
            switch (fieldName)
            {
                case "validity": field_validity.Data = val; break;
                case "imported": field_imported.Data = val; break;
                default: throw new System.ArgumentOutOfRangeException("fieldName", "Field '{fieldName}' Bool does not exist in table '{this.Table.TableName}'.");
            }
        }
        public override void SetInt(string fieldName, int val)
        {
            switch (fieldName)
            {
                // Writing instance_id changes the second part of GetKey's result; run_interval has
                // no such effect.
                case "instance_id": field_instance_id.Data = val; break;
                case "run_interval": field_run_interval.Data = val; break;
                default: throw new System.ArgumentOutOfRangeException("fieldName", "Field '{fieldName}' Int does not exist in table '{this.Table.TableName}'.");
            }
        }
        public override void SetLong(string fieldName, long val)
        {
            // The value is never stored. With no long column every call throws, so an int column
            // cannot be written through a long.
            throw new System.ArgumentOutOfRangeException("fieldName", "Field '{fieldName}' Long does not exist in table '{this.Table.TableName}'.");
        }
        public override void SetDecimal(string fieldName, decimal val)
        {
            // Like SetLong, this throws for every name, since no column holds a decimal.
            throw new System.ArgumentOutOfRangeException("fieldName", "Field '{fieldName}' Decimal does not exist in table '{this.Table.TableName}'.");
        }
        public override void SetDateTime(string fieldName, System.DateTime val)
        {
            switch (fieldName)
            {
                // Only ts can be written here. As with the other setters, an unknown name leaves
                // the row untouched.
                case "ts": field_ts.Data = val; break;
                default: throw new System.ArgumentOutOfRangeException("fieldName", "Field '{fieldName}' DateTime does not exist in table '{this.Table.TableName}'.");
            }
        }
        /// <summary>
        /// Writing agent_id changes the key. None of the taltatia columns take part in the key, so
        /// changing them leaves GetKey's result the same.
        /// </summary>
        public override void SetString(string fieldName, string val)
        {
            switch (fieldName)
            {
                // Nothing here trims or checks val before it is handed to the field, so an empty
                // string is written like any other.
                case "agent_id": field_agent_id.Data = val; break;
                case "name": field_name.Data = val; break;
                case "ds_id": field_ds_id.Data = val; break;
                case "taltatia_sql_tag": field_taltatia_sql_tag.Data = val; break;
                case "taltatia_att_tag": field_taltatia_att_tag.Data = val; break;
                case "taltatia_att_pk": field_taltatia_att_pk.Data = val; break;
                case "taltatia_att_fn": field_taltatia_att_fn.Data = val; break;
                case "taltatia_att_coding": field_taltatia_att_coding.Data = val; break;
                case "taltatia_att_table": field_taltatia_att_table.Data = val; break;
                case "autor": field_autor.Data = val; break;
                // As in SetBool, the default branch throws before any assignment, so no column
                // changes when the name is wrong or null.
                default: throw new System.ArgumentOutOfRangeException("fieldName", "Field '{fieldName}' String does not exist in table '{this.Table.TableName}'.");
            }
        }

        /// <summary>
        /// The key is the SQL text of agent_id, a vertical bar, then the SQL text of instance_id.
        /// None of the taltatia columns take part in it, so two rows that differ only in those columns
        /// produce the same key.
        /// </summary>
        public override string GetKey()
        {
            // The key is rebuilt from the current field values on every call and nothing is
            // cached, so it reflects any write made since the last call through a property or
            // setter.
            string key = field_agent_id.DataSqlString + "|" + field_instance_id.DataSqlString;
            return key;
        }
    }
}
