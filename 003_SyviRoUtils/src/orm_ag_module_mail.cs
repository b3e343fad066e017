/*
 * Holds one row of a 21-column table as typed field objects and exposes each column two ways: as a
 * typed property, and by column name through the OrmDataRow overrides. Each name-based getter or
 * setter switches on the column name and accepts only the columns of its own type. Any other name,
 * including an existing column of a different type, throws ArgumentOutOfRangeException. GetIsNull
 * accepts every column whatever its type. GetKey builds the row identity from agent_id and
 * instance_id alone.
 */
using System;

namespace SyviRo.Utils
{
  #region Orm_Agents

	public sealed class orm_ag_module_mail: OrmDataRow
	{
		/// <summary>
		/// One field object per column. The properties and the name-based Get/Set methods read and
		/// write these same objects, so a value written through one path is seen through the other.
		/// </summary>
		private OrmDataFieldString field_agent_id;
		private OrmDataFieldInt field_instance_id;
		private OrmDataFieldBool field_validity;
		private OrmDataFieldBool field_imported;
		private OrmDataFieldString field_name;
		private OrmDataFieldString field_ds_id;
		private OrmDataFieldString field_smtp_user_name;
		private OrmDataFieldString field_smtp_user_domain;
		private OrmDataFieldString field_smtp_host;
		private OrmDataFieldInt field_smtp_port;
		private OrmDataFieldBool field_smtp_ssl_enabled;
		private OrmDataFieldString field_bcc;
		private OrmDataFieldString field_error_mail;
		private OrmDataFieldBool field_err_return_to_sender;
		private OrmDataFieldInt field_send_interval;
		private OrmDataFieldInt field_send_limit;
		private OrmDataFieldBool field_smtp_oauth_enabled;
		private OrmDataFieldString field_smtp_auth_api;
		private OrmDataFieldString field_smtp_auth_user;
		private OrmDataFieldString field_autor;
		private OrmDataFieldDateTime field_ts;
		

		/// <summary>
		/// Each property passes straight through to its field's Data with no check or conversion.
		/// Null state is reported only by GetIsNull, not by these getters.
		/// </summary>
		public string agent_id 
		{
			get { return field_agent_id.Data; }
			set { field_agent_id.Data=value; }
		}
		public int instance_id 
		{
			get { return field_instance_id.Data; }
			set { field_instance_id.Data=value; }
		}
		public bool validity 
		{
			get { return field_validity.Data; }
			set { field_validity.Data=value; }
		}
		public bool imported 
		{
			get { return field_imported.Data; }
			set { field_imported.Data=value; }
		}
		public string name 
		{
			get { return field_name.Data; }
			set { field_name.Data=value; }
		}
		public string ds_id 
		{
			get { return field_ds_id.Data; }
			set { field_ds_id.Data=value; }
		}
		public string smtp_user_name 
		{
			get { return field_smtp_user_name.Data; }
			set { field_smtp_user_name.Data=value; }
		}
		public string smtp_user_domain 
		{
			get { return field_smtp_user_domain.Data; }
			set { field_smtp_user_domain.Data=value; }
		}
		public string smtp_host 
		{
			get { return field_smtp_host.Data; }
			set { field_smtp_host.Data=value; }
		}
		public int smtp_port 
		{
			get { return field_smtp_port.Data; }
			set { field_smtp_port.Data=value; }
		}
		public bool smtp_ssl_enabled 
		{
			get { return field_smtp_ssl_enabled.Data; }
			set { field_smtp_ssl_enabled.Data=value; }
		}
		public string bcc 
		{
			get { return field_bcc.Data; }
			set { field_bcc.Data=value; }
		}
		public string error_mail 
		{
			get { return field_error_mail.Data; }
			set { field_error_mail.Data=value; }
		}
		public bool err_return_to_sender 
		{
			get { return field_err_return_to_sender.Data; }
			set { field_err_return_to_sender.Data=value; }
		}
		public int send_interval 
		{
			get { return field_send_interval.Data; }
			set { field_send_interval.Data=value; }
		}
		public int send_limit 
		{
			get { return field_send_limit.Data; }
			set { field_send_limit.Data=value; }
		}
		public bool smtp_oauth_enabled 
		{
			get { return field_smtp_oauth_enabled.Data; }
			set { field_smtp_oauth_enabled.Data=value; }
		}
		public string smtp_auth_api 
		{
			get { return field_smtp_auth_api.Data; }
			set { field_smtp_auth_api.Data=value; }
		}
		public string smtp_auth_user 
		{
			get { return field_smtp_auth_user.Data; }
			set { field_smtp_auth_user.Data=value; }
		}
		public string autor 
		{
			get { return field_autor.Data; }
			set { field_autor.Data=value; }
		}
		public DateTime ts 
		{
			get { return field_ts.Data; }
			set { field_ts.Data=value; }
		}
		

	
		/// <summary>
		/// Hands the table descriptor to OrmDataRow; the body adds nothing further.
		/// </summary>
		public orm_ag_module_mail(OrmTableDescriptor table) : base(table)
		{
		}

		/// <summary>
		/// Answers for all 21 columns regardless of type. The match is an exact string comparison,
		/// so a differently cased name or a null name falls to the discard arm and throws.
		/// </summary>
		public override bool GetIsNull(string fieldName)
		{
			return fieldName switch
			{
                "agent_id" => field_agent_id.IsNull,
                "instance_id" => field_instance_id.IsNull,
                "validity" => field_validity.IsNull,
                "imported" => field_imported.IsNull,
                "name" => field_name.IsNull,
                "ds_id" => field_ds_id.IsNull,
                "smtp_user_name" => field_smtp_user_name.IsNull,
                "smtp_user_domain" => field_smtp_user_domain.IsNull,
                "smtp_host" => field_smtp_host.IsNull,
                "smtp_port" => field_smtp_port.IsNull,
                "smtp_ssl_enabled" => field_smtp_ssl_enabled.IsNull,
                "bcc" => field_bcc.IsNull,
                "error_mail" => field_error_mail.IsNull,
                "err_return_to_sender" => field_err_return_to_sender.IsNull,
                "send_interval" => field_send_interval.IsNull,
                "send_limit" => field_send_limit.IsNull,
                "smtp_oauth_enabled" => field_smtp_oauth_enabled.IsNull,
                "smtp_auth_api" => field_smtp_auth_api.IsNull,
                "smtp_auth_user" => field_smtp_auth_user.IsNull,
                "autor" => field_autor.IsNull,
                "ts" => field_ts.IsNull,
				_ => throw new ArgumentOutOfRangeException (nameof (fieldName),"Field '{fieldName}' does not exist in table '{this.Table.TableName}'."),
			};
		}
		/// <summary>
		/// Only the five bool columns resolve here. Asking for an existing column of another type,
		/// such as GetBool("smtp_port"), throws just as an unknown name does.
		/// </summary>
		public override bool GetBool(string fieldName)
		{
			return fieldName switch
			{
                "validity" => field_validity.Data,
                "imported" => field_imported.Data,
                "smtp_ssl_enabled" => field_smtp_ssl_enabled.Data,
                "err_return_to_sender" => field_err_return_to_sender.Data,
                "smtp_oauth_enabled" => field_smtp_oauth_enabled.Data,
				_ => throw new ArgumentOutOfRangeException (nameof (fieldName),"Field '{fieldName}' Bool does not exist in table '{this.Table.TableName}'."),
			};
		}
        /// <summary>
        /// Four int columns resolve. For example, GetInt("send_limit") returns
        /// field_send_limit.Data, while GetInt("ts") throws because ts is a DateTime column.
        /// </summary>
        public override int GetInt(string fieldName)
        {
			return fieldName switch
			{
                "instance_id" => field_instance_id.Data,
                "smtp_port" => field_smtp_port.Data,
                "send_interval" => field_send_interval.Data,
                "send_limit" => field_send_limit.Data,
				_ => throw new ArgumentOutOfRangeException (nameof (fieldName),"Field '{fieldName}' Int does not exist in table '{this.Table.TableName}'."),
			};
        }
        /// <summary>
        /// The table has no long column, so this throws for every name.
        /// </summary>
        public override long GetLong(string fieldName)
        {
            throw new ArgumentOutOfRangeException (nameof (fieldName),"Field '{fieldName}' Long does not exist in table '{this.Table.TableName}'.");
        }
        /// <summary>
        /// The table has no decimal column, so every call throws, whatever name is passed.
        /// </summary>
        public override decimal GetDecimal(string fieldName)
        {
            throw new ArgumentOutOfRangeException (nameof (fieldName),"Field '{fieldName}' Decimal does not exist in table '{this.Table.TableName}'.");
        }
        /// <summary>
        /// ts is the only DateTime column; any other name throws.
        /// </summary>
        public override DateTime GetDateTime(string fieldName)
        {
			return fieldName switch
			{
                "ts" => field_ts.Data,
				_ => throw new ArgumentOutOfRangeException (nameof (fieldName),"Field '{fieldName}' DateTime does not exist in table '{this.Table.TableName}'."),
			};
        }
        /// <summary>
        /// Eleven string columns resolve, and the field's Data is returned as held, with no
        /// trimming or substitution here.
        /// </summary>
        public override string GetString(string fieldName)
        {
			return fieldName switch
			{
                "agent_id" => field_agent_id.Data,
                "name" => field_name.Data,
                "ds_id" => field_ds_id.Data,
                "smtp_user_name" => field_smtp_user_name.Data,
                "smtp_user_domain" => field_smtp_user_domain.Data,
                "smtp_host" => field_smtp_host.Data,
                "bcc" => field_bcc.Data,
                "error_mail" => field_error_mail.Data,
                "smtp_auth_api" => field_smtp_auth_api.Data,
                "smtp_auth_user" => field_smtp_auth_user.Data,
                "autor" => field_autor.Data,
				_ => throw new ArgumentOutOfRangeException (nameof (fieldName),"Field '{fieldName}' String does not exist in table '{this.Table.TableName}'."),
			};
        }
		//set
		public override void SetNull(string fieldName)
		{
			// No case is listed, so every call throws, even for an existing column. No column of
			// this row can be cleared through this method.
			switch (fieldName) {
				default: throw new ArgumentOutOfRangeException (nameof (fieldName),"Field '{fieldName}' Null does not exist in table '{this.Table.TableName}'.");
			}
		}
		public override void SetBool(string fieldName, bool val)
		{
			// Accepts the same five names as GetBool, and each case writes the field that the
			// matching property also writes.
			switch (fieldName) {
				case "validity": field_validity.Data=val; break;
				case "imported": field_imported.Data=val; break;
				case "smtp_ssl_enabled": field_smtp_ssl_enabled.Data=val; break;
				case "err_return_to_sender": field_err_return_to_sender.Data=val; break;
				case "smtp_oauth_enabled": field_smtp_oauth_enabled.Data=val; break;
				default: throw new ArgumentOutOfRangeException (nameof (fieldName),"Field '{fieldName}' Bool does not exist in table '{this.Table.TableName}'.");
			}
		}
        public override void SetInt(string fieldName, int val)
        {
			// Accepts the same four names as GetInt. No range check happens here, so the value
			// goes to the field exactly as passed.
			switch (fieldName) {
				case "instance_id": field_instance_id.Data=val; break;
				case "smtp_port": field_smtp_port.Data=val; break;
				case "send_interval": field_send_interval.Data=val; break;
				case "send_limit": field_send_limit.Data=val; break;
				default: throw new ArgumentOutOfRangeException (nameof (fieldName),"Field '{fieldName}' Int does not exist in table '{this.Table.TableName}'.");
			}
        }
        /// <summary>
        /// There is no long column, so every name throws, whatever value is passed.
        /// </summary>
        public override void SetLong(string fieldName, long val)
        {
            throw new ArgumentOutOfRangeException (nameof (fieldName),"Field '{fieldName}' Long does not exist in table '{this.Table.TableName}'.");
        }
        /// <summary>
        /// There is no decimal column, so every name throws.
        /// </summary>
        public override void SetDecimal(string fieldName, decimal val)
        {
            throw new ArgumentOutOfRangeException (nameof (fieldName),"Field '{fieldName}' Decimal does not exist in table '{this.Table.TableName}'.");
        }
        public override void SetDateTime(string fieldName, DateTime val)
        {
			// Only ts accepts a DateTime.
			switch (fieldName) {
				case "ts": field_ts.Data=val; break;
				default: throw new ArgumentOutOfRangeException (nameof (fieldName),"Field '{fieldName}' DateTime does not exist in table '{this.Table.TableName}'.");
			}
        }
        public override void SetString(string fieldName, string val)
        {
			// Accepts the same eleven names as GetString. The string is handed to the field as
			// given, with no length or content check in this method.
			switch (fieldName) {
				case "agent_id": field_agent_id.Data=val; break;
				case "name": field_name.Data=val; break;
				case "ds_id": field_ds_id.Data=val; break;
				case "smtp_user_name": field_smtp_user_name.Data=val; break;
				case "smtp_user_domain": field_smtp_user_domain.Data=val; break;
				case "smtp_host": field_smtp_host.Data=val; break;
				case "bcc": field_bcc.Data=val; break;
				case "error_mail": field_error_mail.Data=val; break;
				case "smtp_auth_api": field_smtp_auth_api.Data=val; break;
				case "smtp_auth_user": field_smtp_auth_user.Data=val; break;
				case "autor": field_autor.Data=val; break;
				default: throw new ArgumentOutOfRangeException (nameof (fieldName),"Field '{fieldName}' String does not exist in table '{this.Table.TableName}'.");
			}
        }
        
		/// <summary>
		/// The key is the SQL rendering of agent_id, then a pipe, then the SQL rendering of
		/// instance_id. Two rows with equal values in both columns produce the same key, whatever
		/// their other 19 columns hold.
		/// </summary>
		public override string GetKey()
		{
			var key = field_agent_id.DataSqlString+"|";
			// The order is fixed: the text before the pipe always comes from agent_id, and the
			// text after it from instance_id.
			key += field_instance_id.DataSqlString;
			return key;
		}
	}
	#endregion
}
