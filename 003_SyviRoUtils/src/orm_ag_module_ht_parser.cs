/*
 * Holds one row of a thirteen-column table in typed field objects: eight strings, two ints, two
 * bools and one DateTime. The public properties read and write each field's Data directly. The
 * overridden name-based methods reach the same field objects by column-name string, so code that
 * only knows the column name can get, set and null-check values. Each typed Get or Set method
 * accepts only the columns of its type and throws ArgumentOutOfRangeException for any other name,
 * even a real column of another type. GetKey joins agent_id and instance_id into one string.
 */
namespace SyviRo.Utils
{
    /// <summary>
    /// The class is sealed, so these switches are the whole name-to-field mapping for this row. A
    /// new column needs a field, a property, a GetIsNull case, and cases in the Get and Set methods
    /// for its type; otherwise name-based access to it throws.
    /// </summary>
    public sealed class orm_ag_module_ht_parser : OrmDataRow
    {
        /// <summary>
        /// Each column sits in a typed field object whose Data holds the value and whose IsNull
        /// reports its null state. agent_id and instance_id are the two parts of the string GetKey
        /// returns.
        /// </summary>
        private OrmDataFieldString field_agent_id;
        private OrmDataFieldInt field_instance_id;
        private OrmDataFieldBool field_validity;
        private OrmDataFieldBool field_imported;
        private OrmDataFieldString field_name;
        private OrmDataFieldString field_ds_id;
        private OrmDataFieldString field_service_name;
        private OrmDataFieldString field_url_address;
        private OrmDataFieldInt field_checking_time;
        private OrmDataFieldString field_meltetix_licence;
        private OrmDataFieldString field_html_parser_debug;
        private OrmDataFieldString field_autor;
        /// <summary>
        /// ts is the only DateTime column, so GetDateTime and SetDateTime accept just the name
        /// "ts".
        /// </summary>
        private OrmDataFieldDateTime field_ts;
        #region fields IDE access

        /// <summary>
        /// Each property and the name-based methods share one field object. A value stored with
        /// SetString("agent_id", ...) is read back here, and the reverse.
        /// </summary>
        public string agent_id
        {
            get { return field_agent_id.Data; }
            set { field_agent_id.Data = value; }
        }

        public int instance_id
        {
            get { return field_instance_id.Data; }
            set { field_instance_id.Data = value; }
        }

        public bool validity
        {
            get { return field_validity.Data; }
            set { field_validity.Data = value; }
        }

        public bool imported
        {
            get { return field_imported.Data; }
            set { field_imported.Data = value; }
        }

        public string name
        {
            get { return field_name.Data; }
            set { field_name.Data = value; }
        }

        public string ds_id
        {
            get { return field_ds_id.Data; }
            set { field_ds_id.Data = value; }
        }

        public string service_name
        {
            get { return field_service_name.Data; }
            set { field_service_name.Data = value; }
        }

        public string url_address
        {
            get { return field_url_address.Data; }
            set { field_url_address.Data = value; }
        }

        public int checking_time
        {
            get { return field_checking_time.Data; }
            set { field_checking_time.Data = value; }
        }

        public string meltetix_licence
        {
            get { return field_meltetix_licence.Data; }
            set { field_meltetix_licence.Data = value; }
        }

        public string html_parser_debug
        {
            get { return field_html_parser_debug.Data; }
            set { field_html_parser_debug.Data = value; }
        }

        public string autor
        {
            get { return field_autor.Data; }
            set { field_autor.Data = value; }
        }

        public System.DateTime ts
        {
            get { return field_ts.Data; }
            set { field_ts.Data = value; }
        }

        #endregion
        #region non query methods
        /// <summary>
        /// Passes the table descriptor to the base class, which this.Table refers to in the
        /// exception messages below.
        /// </summary>
        public orm_ag_module_ht_parser (OrmTableDescriptor table) : base (table)
        {
        }

        /// <exception cref="System.ArgumentOutOfRangeException"></exception>
        public override bool GetIsNull (string fieldName)
        {
            // This switch lists all thirteen columns whatever their type, so it is the only lookup
            // here that accepts every column name. C# string switches match exactly and are
            // case-sensitive, so "Name" or "agent_id " falls through to the throw.
            switch (fieldName)
            {
            case "agent_id":
                return field_agent_id.IsNull;
            case "instance_id":
                return field_instance_id.IsNull;
            case "validity":
                return field_validity.IsNull;
            case "imported":
                return field_imported.IsNull;
            case "name":
                return field_name.IsNull;
            case "ds_id":
                return field_ds_id.IsNull;
            case "service_name":
                return field_service_name.IsNull;
            case "url_address":
                return field_url_address.IsNull;
            case "checking_time":
                return field_checking_time.IsNull;
            case "meltetix_licence":
                return field_meltetix_licence.IsNull;
            case "html_parser_debug":
                return field_html_parser_debug.IsNull;
            case "autor":
                return field_autor.IsNull;
            case "ts":
                return field_ts.IsNull;
            }

            // Reached only when fieldName matches none of the thirteen cases above.
            throw new System.ArgumentOutOfRangeException ("fieldName", "Field '{fieldName}' does not exist in table '{this.Table.TableName}'.");
        }

        /// <exception cref="System.ArgumentOutOfRangeException"></exception>
        public override bool GetBool (string fieldName)
        {
            // Only validity and imported are bool columns. A real column of another type, such as
            // "name", still throws because no conversion is attempted.
            switch (fieldName)
            {
            case "validity":
                return field_validity.Data;
            case "imported":
                return field_imported.Data;
            }

            throw new System.ArgumentOutOfRangeException ("fieldName", "Field '{fieldName}' Bool does not exist in table '{this.Table.TableName}'.");
        }

        /// <exception cref="System.ArgumentOutOfRangeException"></exception>
        public override int GetInt (string fieldName)
        {
            // The int columns are instance_id and checking_time. GetInt("ts") or
            // GetInt("agent_id") throws rather than converting.
            switch (fieldName)
            {
            case "instance_id":
                return field_instance_id.Data;
            case "checking_time":
                return field_checking_time.Data;
            }

            throw new System.ArgumentOutOfRangeException ("fieldName", "Field '{fieldName}' Int does not exist in table '{this.Table.TableName}'.");
        }

        /// <exception cref="System.ArgumentOutOfRangeException"></exception>
        public override long GetLong (string fieldName)
        {
            // No column of this row is a long, so every call throws whatever name is passed.
            throw new System.ArgumentOutOfRangeException ("fieldName", "Field '{fieldName}' Long does not exist in table '{this.Table.TableName}'.");
        }

        /// <exception cref="System.ArgumentOutOfRangeException"></exception>
        public override decimal GetDecimal (string fieldName)
        {
            // No column here is decimal, so this throws for every name, including valid ones such
            // as "checking_time".
            throw new System.ArgumentOutOfRangeException ("fieldName", "Field '{fieldName}' Decimal does not exist in table '{this.Table.TableName}'.");
        }

        /// <exception cref="System.ArgumentOutOfRangeException"></exception>
        public override System.DateTime GetDateTime (string fieldName)
        {
            switch (fieldName)
            {
            case "ts":
                return field_ts.Data;
            }

            throw new System.ArgumentOutOfRangeException ("fieldName", "Field '{fieldName}' DateTime does not exist in table '{this.Table.TableName}'.");
        }

        /// <exception cref="System.ArgumentOutOfRangeException"></exception>
        public override string GetString (string fieldName)
        {
            // Covers the eight string columns only. Int, bool and DateTime columns are not turned
            // into text, so GetString("instance_id") throws.
            switch (fieldName)
            {
            case "agent_id":
                return field_agent_id.Data;
            case "name":
                return field_name.Data;
            case "ds_id":
                return field_ds_id.Data;
            case "service_name":
                return field_service_name.Data;
            case "url_address":
                return field_url_address.Data;
            case "meltetix_licence":
                return field_meltetix_licence.Data;
            case "html_parser_debug":
                return field_html_parser_debug.Data;
            case "autor":
                return field_autor.Data;
            }

            throw new System.ArgumentOutOfRangeException ("fieldName", "Field '{fieldName}' String does not exist in table '{this.Table.TableName}'.");
        }

        /// <exception cref="System.ArgumentOutOfRangeException"></exception>
        public override void SetNull (string fieldName)
        {
            // None of this row's fields is of a nullable field type, so no column name is handled
            // and every call throws.
            throw new System.ArgumentOutOfRangeException ("fieldName", "Field '{fieldName}' Null does not exist in table '{this.Table.TableName}'.");
        }

        /// <exception cref="System.ArgumentOutOfRangeException"></exception>
        public override void SetBool (string fieldName, bool val)
        {
            // Writes straight to the field's Data, the same storage the validity and imported
            // properties use.
            switch (fieldName)
            {
            case "validity":
                field_validity.Data = val;
                return;
            case "imported":
                field_imported.Data = val;
                return;
            }

            throw new System.ArgumentOutOfRangeException ("fieldName", "Field '{fieldName}' Bool does not exist in table '{this.Table.TableName}'.");
        }

        /// <exception cref="System.ArgumentOutOfRangeException"></exception>
        public override void SetInt (string fieldName, int val)
        {
            // Assigning instance_id here changes the second half of the string GetKey builds.
            switch (fieldName)
            {
            case "instance_id":
                field_instance_id.Data = val;
                return;
            case "checking_time":
                field_checking_time.Data = val;
                return;
            }

            throw new System.ArgumentOutOfRangeException ("fieldName", "Field '{fieldName}' Int does not exist in table '{this.Table.TableName}'.");
        }

        /// <exception cref="System.ArgumentOutOfRangeException"></exception>
        public override void SetLong (string fieldName, long val)
        {
            // Always throws, because no long column exists to write to.
            throw new System.ArgumentOutOfRangeException ("fieldName", "Field '{fieldName}' Long does not exist in table '{this.Table.TableName}'.");
        }

        /// <exception cref="System.ArgumentOutOfRangeException"></exception>
        public override void SetDecimal (string fieldName, decimal val)
        {
            // Always throws, because no decimal column exists to write to.
            throw new System.ArgumentOutOfRangeException ("fieldName", "Field '{fieldName}' Decimal does not exist in table '{this.Table.TableName}'.");
        }

        /// <exception cref="System.ArgumentOutOfRangeException"></exception>
        public override void SetDateTime (string fieldName, System.DateTime val)
        {
            // Only "ts" is accepted; any other name, valid or not, reaches the throw below.
            switch (fieldName)
            {
            case "ts":
                field_ts.Data = val;
                return;
            }

            throw new System.ArgumentOutOfRangeException ("fieldName", "Field '{fieldName}' DateTime does not exist in table '{this.Table.TableName}'.");
        }

        /// <exception cref="System.ArgumentOutOfRangeException"></exception>
        public override void SetString (string fieldName, string val)
        {
            // Accepts the eight string columns. Assigning agent_id changes the first half of the
            // GetKey string.
            switch (fieldName)
            {
            case "agent_id":
                field_agent_id.Data = val;
                return;
            case "name":
                field_name.Data = val;
                return;
            case "ds_id":
                field_ds_id.Data = val;
                return;
            case "service_name":
                field_service_name.Data = val;
                return;
            case "url_address":
                field_url_address.Data = val;
                return;
            case "meltetix_licence":
                field_meltetix_licence.Data = val;
                return;
            case "html_parser_debug":
                field_html_parser_debug.Data = val;
                return;
            case "autor":
                field_autor.Data = val;
                return;
            }

            throw new System.ArgumentOutOfRangeException ("fieldName", "Field '{fieldName}' String does not exist in table '{this.Table.TableName}'.");
        }

        /// <summary>
        /// Joins the SQL text of agent_id, a bar, then the SQL text of instance_id. If those texts
        /// were X and 7, the key is "X|7". Changing either column changes the key.
        /// </summary>
        public override string GetKey ()
        {
            return field_agent_id.DataSqlString + "|" + field_instance_id.DataSqlString;
        }
        #endregion
    } // class
} // namespace
