/*
 * Holds one row of a twelve-column table in typed field objects, reachable through typed
 * properties or by column name through the OrmDataRow overrides. Each name-based getter and setter
 * accepts only the columns of its own CLR type: five strings, four ints, two bools and one
 * DateTime. A name outside that set, a null name, or any call to GetLong, GetDecimal, SetLong,
 * SetDecimal or SetNull ends in ArgumentOutOfRangeException. GetKey identifies the row by agent_id
 * and instance_id joined with a vertical bar.
 */
namespace SyviRo.Utils
{
    using System;

    public sealed class orm_ag_module_av_meter : OrmDataRow
    {
        /// <summary>
        /// The field's class decides which typed method accepts the column. So appserver_host is
        /// reached through GetString and appserver_port through GetInt, though their names are
        /// alike.
        /// </summary>
        private OrmDataFieldString field_agent_id;
        private OrmDataFieldInt field_instance_id;
        private OrmDataFieldBool field_validity;
        private OrmDataFieldBool field_imported;
        private OrmDataFieldString field_name;
        private OrmDataFieldString field_ds_id;
        private OrmDataFieldInt field_measurement_period;
        private OrmDataFieldInt field_ignore_interval;
        private OrmDataFieldString field_appserver_host;
        private OrmDataFieldInt field_appserver_port;
        private OrmDataFieldString field_autor;
        private OrmDataFieldDateTime field_ts;

        /// <summary>
        /// Properties and name-based methods share the same field objects, so a write through
        /// either path is seen by the other.
        /// </summary>
        public string agent_id { get { return field_agent_id.Data; } set { field_agent_id.Data = value; } }
        public int instance_id { get { return field_instance_id.Data; } set { field_instance_id.Data = value; } }
        public bool validity { get { return field_validity.Data; } set { field_validity.Data = value; } }
        public bool imported { get { return field_imported.Data; } set { field_imported.Data = value; } }
        public string name { get { return field_name.Data; } set { field_name.Data = value; } }
        public string ds_id { get { return field_ds_id.Data; } set { field_ds_id.Data = value; } }
        public int measurement_period { get { return field_measurement_period.Data; } set { field_measurement_period.Data = value; } }
        public int ignore_interval { get { return field_ignore_interval.Data; } set { field_ignore_interval.Data = value; } }
        public string appserver_host { get { return field_appserver_host.Data; } set { field_appserver_host.Data = value; } }
        public int appserver_port { get { return field_appserver_port.Data; } set { field_appserver_port.Data = value; } }
        public string autor { get { return field_autor.Data; } set { field_autor.Data = value; } }
        public System.DateTime ts { get { return field_ts.Data; } set { field_ts.Data = value; } }

        /// <summary>
        /// Only forwards the descriptor to OrmDataRow, which supplies the Table property read in
        /// the exception messages.
        /// </summary>
        public orm_ag_module_av_meter(OrmTableDescriptor table)
            : base(table)
        {
        }

        public override bool GetIsNull(string fieldName)
        {
            // This is the only method that lists all twelve columns; names must match exactly,
            // case included.
            switch (fieldName)
            {
                case "agent_id": return field_agent_id.IsNull;
                case "instance_id": return field_instance_id.IsNull;
                case "validity": return field_validity.IsNull;
                case "imported": return field_imported.IsNull;
                case "name": return field_name.IsNull;
                case "ds_id": return field_ds_id.IsNull;
                case "measurement_period": return field_measurement_period.IsNull;
                case "ignore_interval": return field_ignore_interval.IsNull;
                case "appserver_host": return field_appserver_host.IsNull;
                case "appserver_port": return field_appserver_port.IsNull;
                case "autor": return field_autor.IsNull;
                case "ts": return field_ts.IsNull;
            }
            // A null fieldName matches no case in a C# string switch, so it reaches this throw
            // like an unknown name.
            throw new System.ArgumentOutOfRangeException("fieldName", "Field '{fieldName}' does not exist in table '{this.Table.TableName}'.");
        }

        public override bool GetBool(string fieldName)
        {
            switch (fieldName)
            {
                // Only the two bool columns are accepted. An int column such as "appserver_port"
                // throws instead of being converted.
                case "validity": return field_validity.Data;
                case "imported": return field_imported.Data;
            }
            throw new System.ArgumentOutOfRangeException("fieldName", "Field '{fieldName}' Bool does not exist in table '{this.Table.TableName}'.");
        }
        public override int GetInt(string fieldName)
        {
            switch (fieldName)
            {
                // Four int columns are accepted, and instance_id is the one that is part of
                // GetKey's result.
                case "instance_id": return field_instance_id.Data;
                case "measurement_period": return field_measurement_period.Data;
                case "ignore_interval": return field_ignore_interval.Data;
                case "appserver_port": return field_appserver_port.Data;
            }
            throw new System.ArgumentOutOfRangeException("fieldName", "Field '{fieldName}' Int does not exist in table '{this.Table.TableName}'.");
        }
        public override long GetLong(string fieldName)
        {
            // No long column exists, so every name throws, including the four int columns.
            throw new System.ArgumentOutOfRangeException("fieldName", "Field '{fieldName}' Long does not exist in table '{this.Table.TableName}'.");
        }
        public override decimal GetDecimal(string fieldName)
        {
            // No decimal column exists, so this always throws.
            throw new System.ArgumentOutOfRangeException("fieldName", "Field '{fieldName}' Decimal does not exist in table '{this.Table.TableName}'.");
        }
        public override System.DateTime GetDateTime(string fieldName)
        {
            switch (fieldName)
            {
                // ts is the only DateTime column.
                case "ts": return field_ts.Data;
            }
            throw new System.ArgumentOutOfRangeException("fieldName", "Field '{fieldName}' DateTime does not exist in table '{this.Table.TableName}'.");
        }
        public override string GetString(string fieldName)
        {
            switch (fieldName)
            {
                // There are five string columns, and agent_id alone contributes to the key.
                case "agent_id": return field_agent_id.Data;
                case "name": return field_name.Data;
                case "ds_id": return field_ds_id.Data;
                case "appserver_host": return field_appserver_host.Data;
                case "autor": return field_autor.Data;
            }
            // Int, bool and DateTime names land here too, appserver_port among them.
            throw new System.ArgumentOutOfRangeException("fieldName", "Field '{fieldName}' String does not exist in table '{this.Table.TableName}'.");
        }

        public override void SetNull(string fieldName)
        {
            // Every name throws, so no column can be set to null by name; null state can only be
            // read through GetIsNull.
            throw new System.ArgumentOutOfRangeException("fieldName", "Field '{fieldName}' Null does not exist in table '{this.Table.TableName}'.");
        }
        public override void SetBool(string fieldName, bool val)
        {
            switch (fieldName)
            {
                // An unknown name throws from the default branch before any assignment, leaving
                // the row unchanged.
                case "validity": field_validity.Data = val; break;
                case "imported": field_imported.Data = val; break;
                default: throw new System.ArgumentOutOfRangeException("fieldName", "Field '{fieldName}' Bool does not exist in table '{this.Table.TableName}'.");
            }
        }
        public override void SetInt(string fieldName, int val)
        {
            switch (fieldName)
            {
                // Writing instance_id changes the second half of GetKey's result. The other three
                // int columns do not touch the key.
                case "instance_id": field_instance_id.Data = val; break;
                case "measurement_period": field_measurement_period.Data = val; break;
                case "ignore_interval": field_ignore_interval.Data = val; break;
                case "appserver_port": field_appserver_port.Data = val; break;
                default: throw new System.ArgumentOutOfRangeException("fieldName", "Field '{fieldName}' Int does not exist in table '{this.Table.TableName}'.");
            }
        }
        public override void SetLong(string fieldName, long val)
        {
            // Always throws, and the value is never stored, so int columns cannot be written
            // through a long.
            throw new System.ArgumentOutOfRangeException("fieldName", "Field '{fieldName}' Long does not exist in table '{this.Table.TableName}'.");
        }
        public override void SetDecimal(string fieldName, decimal val)
        {
            // Always throws; there is no decimal column to write.
            throw new System.ArgumentOutOfRangeException("fieldName", "Field '{fieldName}' Decimal does not exist in table '{this.Table.TableName}'.");
        }
        public override void SetDateTime(string fieldName, System.DateTime val)
        {
            switch (fieldName)
            {
                // Only ts is writable here.
                case "ts": field_ts.Data = val; break;
                default: throw new System.ArgumentOutOfRangeException("fieldName", "Field '{fieldName}' DateTime does not exist in table '{this.Table.TableName}'.");
            }
        }
        public override void SetString(string fieldName, string val)
        {
            switch (fieldName)
            {
                // Writing agent_id changes the first half of GetKey's result.
                case "agent_id": field_agent_id.Data = val; break;
                case "name": field_name.Data = val; break;
                case "ds_id": field_ds_id.Data = val; break;
                // Nothing here checks or trims val before it is handed to the field.
                case "appserver_host": field_appserver_host.Data = val; break;
                case "autor": field_autor.Data = val; break;
                default: throw new System.ArgumentOutOfRangeException("fieldName", "Field '{fieldName}' String does not exist in table '{this.Table.TableName}'.");
            }
        }

        public override string GetKey()
        {
            // The key is rebuilt from the current values on each call with no caching. Two rows
            // equal in agent_id and instance_id therefore produce the same key regardless of their
            // other ten columns.
            string key = field_agent_id.DataSqlString + "|" + field_instance_id.DataSqlString;
            return key;
        }
    }
}
