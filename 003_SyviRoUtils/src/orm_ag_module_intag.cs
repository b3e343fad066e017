/*
 * Holds one row of a twenty-two-column table in typed field objects. Ten are plain strings, seven
 * are nullable strings, and the rest are two ints, two bools and one DateTime. The public
 * properties read and write each field's Data. The overridden name-based methods dispatch a
 * column-name string to the same field objects, so both paths share one set of values. Each typed
 * method accepts only the columns of its type, and SetNull accepts only the seven nullable string
 * columns; any other name throws ArgumentOutOfRangeException. GetKey joins agent_id and
 * instance_id into one string.
 */
namespace SyviRo.Utils
{
    /// <summary>
    /// The class is sealed, so these switches are the full column mapping. A new column needs a
    /// field, a property, a GetIsNull case and cases in its typed methods. If it is a nullable
    /// string, it also needs a SetNull case, or clearing it by name throws.
    /// </summary>
    public sealed class orm_ag_module_intag : OrmDataRow
    {
        /// <summary>
        /// Each column is a typed field object. OrmDataFieldStringNull marks the seven columns
        /// SetNull can clear. The plain OrmDataFieldString columns have no SetNull case and throw
        /// if cleared by name.
        /// </summary>
        private OrmDataFieldString field_agent_id;
        private OrmDataFieldInt field_instance_id;
        private OrmDataFieldBool field_validity;
        private OrmDataFieldBool field_imported;
        private OrmDataFieldString field_name;
        private OrmDataFieldString field_ds_id;
        private OrmDataFieldString field_service_name;
        private OrmDataFieldString field_meltetix_licence;
        private OrmDataFieldString field_exchange_address;
        private OrmDataFieldInt field_checking_time;
        private OrmDataFieldString field_auth_type;
        /// <summary>
        /// usr_name and password are nullable, so both can be left null through SetNull.
        /// </summary>
        private OrmDataFieldStringNull field_usr_name;
        private OrmDataFieldStringNull field_password;
        private OrmDataFieldString field_domain_name;
        /// <summary>
        /// app_id, client_secret, tenant_id and scope_name are nullable strings as well, unlike
        /// domain_name above them.
        /// </summary>
        private OrmDataFieldStringNull field_app_id;
        private OrmDataFieldStringNull field_client_secret;
        private OrmDataFieldStringNull field_tenant_id;
        private OrmDataFieldStringNull field_scope_name;
        private OrmDataFieldStringNull field_exchange_version;
        private OrmDataFieldString field_intag_debug;
        private OrmDataFieldString field_autor;
        /// <summary>
        /// ts is the only DateTime column, so GetDateTime and SetDateTime accept only "ts".
        /// </summary>
        private OrmDataFieldDateTime field_ts;
        #region fields IDE access

        /// <summary>
        /// Each property and the name-based methods share one field object, so a write through
        /// either path is visible through the other.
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

        public string meltetix_licence
        {
            get { return field_meltetix_licence.Data; }
            set { field_meltetix_licence.Data = value; }
        }

        public string exchange_address
        {
            get { return field_exchange_address.Data; }
            set { field_exchange_address.Data = value; }
        }

        public int checking_time
        {
            get { return field_checking_time.Data; }
            set { field_checking_time.Data = value; }
        }

        public string auth_type
        {
            get { return field_auth_type.Data; }
            set { field_auth_type.Data = value; }
        }

        /// <summary>
        /// NULL
        /// </summary>
        public string? usr_name
        {
            get { return field_usr_name.Data; }
            set { field_usr_name.Data = value; }
        }

        /// <summary>
        /// NULL
        /// </summary>
        public string? password
        {
            get { return field_password.Data; }
            set { field_password.Data = value; }
        }

        /// <summary>
        /// domain_name uses a plain string field, so unlike the nullable columns around it, SetNull
        /// rejects it.
        /// </summary>
        public string domain_name
        {
            get { return field_domain_name.Data; }
            set { field_domain_name.Data = value; }
        }

        /// <summary>
        /// NULL
        /// </summary>
        public string? app_id
        {
            get { return field_app_id.Data; }
            set { field_app_id.Data = value; }
        }

        /// <summary>
        /// NULL
        /// </summary>
        public string? client_secret
        {
            get { return field_client_secret.Data; }
            set { field_client_secret.Data = value; }
        }

        /// <summary>
        /// NULL
        /// </summary>
        public string? tenant_id
        {
            get { return field_tenant_id.Data; }
            set { field_tenant_id.Data = value; }
        }

        /// <summary>
        /// NULL
        /// </summary>
        public string? scope_name
        {
            get { return field_scope_name.Data; }
            set { field_scope_name.Data = value; }
        }

        /// <summary>
        /// NULL
        /// </summary>
        public string? exchange_version
        {
            get { return field_exchange_version.Data; }
            set { field_exchange_version.Data = value; }
        }

        public string intag_debug
        {
            get { return field_intag_debug.Data; }
            set { field_intag_debug.Data = value; }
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
        public orm_ag_module_intag (OrmTableDescriptor table) : base (table)
        {
        }

        /// <exception cref="System.ArgumentOutOfRangeException"></exception>
        public override bool GetIsNull (string fieldName)
        {
            // This switch lists all twenty-two columns, nullable or not, so every valid name gets
            // an answer. Matching is exact and case-sensitive, so "Password" falls through to the
            // throw.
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
            case "meltetix_licence":
                return field_meltetix_licence.IsNull;
            case "exchange_address":
                return field_exchange_address.IsNull;
            case "checking_time":
                return field_checking_time.IsNull;
            case "auth_type":
                return field_auth_type.IsNull;
            case "usr_name":
                return field_usr_name.IsNull;
            case "password":
                return field_password.IsNull;
            case "domain_name":
                return field_domain_name.IsNull;
            case "app_id":
                return field_app_id.IsNull;
            case "client_secret":
                return field_client_secret.IsNull;
            case "tenant_id":
                return field_tenant_id.IsNull;
            case "scope_name":
                return field_scope_name.IsNull;
            case "exchange_version":
                return field_exchange_version.IsNull;
            case "intag_debug":
                return field_intag_debug.IsNull;
            case "autor":
                return field_autor.IsNull;
            case "ts":
                return field_ts.IsNull;
            }

            // Reached only when fieldName matches none of the twenty-two cases.
            throw new System.ArgumentOutOfRangeException ("fieldName", "Field '{fieldName}' does not exist in table '{this.Table.TableName}'.");
        }

        /// <exception cref="System.ArgumentOutOfRangeException"></exception>
        public override bool GetBool (string fieldName)
        {
            // Only validity and imported are bools. Any other existing column still throws, since
            // no conversion is done.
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
            // The int columns are instance_id and checking_time. Other names, including string
            // columns holding digits, throw.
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
            // No column of this row is a long, so every call throws.
            throw new System.ArgumentOutOfRangeException ("fieldName", "Field '{fieldName}' Long does not exist in table '{this.Table.TableName}'.");
        }

        /// <exception cref="System.ArgumentOutOfRangeException"></exception>
        public override decimal GetDecimal (string fieldName)
        {
            // No column here is decimal, so every call throws whatever name is passed.
            throw new System.ArgumentOutOfRangeException ("fieldName", "Field '{fieldName}' Decimal does not exist in table '{this.Table.TableName}'.");
        }

        /// <exception cref="System.ArgumentOutOfRangeException"></exception>
        public override System.DateTime GetDateTime (string fieldName)
        {
            // Only "ts" is handled. Requesting any other column as a DateTime throws.
            switch (fieldName)
            {
            case "ts":
                return field_ts.Data;
            }

            throw new System.ArgumentOutOfRangeException ("fieldName", "Field '{fieldName}' DateTime does not exist in table '{this.Table.TableName}'.");
        }

        /// <exception cref="System.ArgumentOutOfRangeException"></exception>
        public override string? GetString (string fieldName)
        {
            // The return type is string? because seven of these seventeen string columns are
            // nullable fields. A caller of GetString("app_id") must expect null.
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
            case "meltetix_licence":
                return field_meltetix_licence.Data;
            case "exchange_address":
                return field_exchange_address.Data;
            case "auth_type":
                return field_auth_type.Data;
            case "usr_name":
                return field_usr_name.Data;
            case "password":
                return field_password.Data;
            case "domain_name":
                return field_domain_name.Data;
            case "app_id":
                return field_app_id.Data;
            case "client_secret":
                return field_client_secret.Data;
            case "tenant_id":
                return field_tenant_id.Data;
            case "scope_name":
                return field_scope_name.Data;
            case "exchange_version":
                return field_exchange_version.Data;
            case "intag_debug":
                return field_intag_debug.Data;
            case "autor":
                return field_autor.Data;
            }

            throw new System.ArgumentOutOfRangeException ("fieldName", "Field '{fieldName}' String does not exist in table '{this.Table.TableName}'.");
        }

        /// <exception cref="System.ArgumentOutOfRangeException"></exception>
        public override void SetNull (string fieldName)
        {
            // Handles exactly the seven OrmDataFieldStringNull columns by calling the field's own
            // SetNull. Plain string columns such as "domain_name" or "agent_id", and every
            // non-string column, throw instead.
            switch (fieldName)
            {
            case "usr_name":
                field_usr_name.SetNull ();
                return;
            case "password":
                field_password.SetNull ();
                return;
            case "app_id":
                field_app_id.SetNull ();
                return;
            case "client_secret":
                field_client_secret.SetNull ();
                return;
            case "tenant_id":
                field_tenant_id.SetNull ();
                return;
            case "scope_name":
                field_scope_name.SetNull ();
                return;
            case "exchange_version":
                field_exchange_version.SetNull ();
                return;
            }

            // Reached for every non-nullable column and for unknown names alike.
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
            // Assigning instance_id here changes the second half of the string GetKey returns.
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
            // Always throws, because no long column exists.
            throw new System.ArgumentOutOfRangeException ("fieldName", "Field '{fieldName}' Long does not exist in table '{this.Table.TableName}'.");
        }

        /// <exception cref="System.ArgumentOutOfRangeException"></exception>
        public override void SetDecimal (string fieldName, decimal val)
        {
            // Always throws, because no decimal column exists.
            throw new System.ArgumentOutOfRangeException ("fieldName", "Field '{fieldName}' Decimal does not exist in table '{this.Table.TableName}'.");
        }

        /// <exception cref="System.ArgumentOutOfRangeException"></exception>
        public override void SetDateTime (string fieldName, System.DateTime val)
        {
            // Any name other than "ts" reaches the throw below.
            switch (fieldName)
            {
            case "ts":
                field_ts.Data = val;
                return;
            }

            throw new System.ArgumentOutOfRangeException ("fieldName", "Field '{fieldName}' DateTime does not exist in table '{this.Table.TableName}'.");
        }

        /// <exception cref="System.ArgumentOutOfRangeException"></exception>
        public override void SetString (string fieldName, string? val)
        {
            // Accepts all seventeen string columns, nullable or not, and passes val on to the
            // field's Data as given. Clearing by name is also possible for the seven nullable ones
            // through SetNull.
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
            case "meltetix_licence":
                field_meltetix_licence.Data = val;
                return;
            case "exchange_address":
                field_exchange_address.Data = val;
                return;
            case "auth_type":
                field_auth_type.Data = val;
                return;
            case "usr_name":
                field_usr_name.Data = val;
                return;
            case "password":
                field_password.Data = val;
                return;
            case "domain_name":
                field_domain_name.Data = val;
                return;
            case "app_id":
                field_app_id.Data = val;
                return;
            case "client_secret":
                field_client_secret.Data = val;
                return;
            case "tenant_id":
                field_tenant_id.Data = val;
                return;
            case "scope_name":
                field_scope_name.Data = val;
                return;
            case "exchange_version":
                field_exchange_version.Data = val;
                return;
            case "intag_debug":
                field_intag_debug.Data = val;
                return;
            case "autor":
                field_autor.Data = val;
                return;
            }

            // Reached for int, bool and DateTime columns as well as unknown names, since only
            // string columns are listed.
            throw new System.ArgumentOutOfRangeException ("fieldName", "Field '{fieldName}' String does not exist in table '{this.Table.TableName}'.");
        }

        /// <summary>
        /// Joins the SQL text of agent_id, a bar, then the SQL text of instance_id, the same layout
        /// the other row class uses. If those texts were X and 7, the key is "X|7".
        /// </summary>
        public override string GetKey ()
        {
            return field_agent_id.DataSqlString + "|" + field_instance_id.DataSqlString;
        }
        #endregion
    } // class
} // namespace
