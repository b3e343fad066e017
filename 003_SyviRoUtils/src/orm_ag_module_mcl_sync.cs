/*
 * Holds one row of a 9-column table as typed field objects and exposes each column both as a
 * property and by name through the OrmDataRow overrides. Each name-based accessor switches on the
 * exact column name and serves only columns of its own type. Every other name throws
 * ArgumentOutOfRangeException. GetKey identifies the row by agent_id and instance_id.
 */
using System;

namespace SyviRo.Utils
{
  #region Orm_Agents

	public sealed class orm_ag_module_mcl_sync: OrmDataRow
	{
		/// <summary>
		/// The properties and the name-based methods share these field objects, so both paths see
		/// the same values.
		/// </summary>
		private OrmDataFieldString field_agent_id;
		private OrmDataFieldInt field_instance_id;
		private OrmDataFieldBool field_validity;
		private OrmDataFieldBool field_imported;
		private OrmDataFieldString field_name;
		private OrmDataFieldString field_ds_id;
		private OrmDataFieldInt field_send_interval;
		private OrmDataFieldString field_autor;
		private OrmDataFieldDateTime field_ts;
		

		/// <summary>
		/// Plain pass-throughs to each field's Data; null state is reported only through GetIsNull.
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
		public int send_interval 
		{
			get { return field_send_interval.Data; }
			set { field_send_interval.Data=value; }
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
		

	
		public orm_ag_module_mcl_sync(OrmTableDescriptor table) : base(table)
		{
		}

		/// <summary>
		/// Covers all nine columns of any type. An unknown, differently cased or null name throws.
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
                "send_interval" => field_send_interval.IsNull,
                "autor" => field_autor.IsNull,
                "ts" => field_ts.IsNull,
				_ => throw new ArgumentOutOfRangeException (nameof (fieldName),"Field '{fieldName}' does not exist in table '{this.Table.TableName}'."),
			};
		}
		/// <summary>
		/// Only validity and imported resolve. For example, GetBool("send_interval") throws even
		/// though that column exists, because it is an int.
		/// </summary>
		public override bool GetBool(string fieldName)
		{
			return fieldName switch
			{
                "validity" => field_validity.Data,
                "imported" => field_imported.Data,
				_ => throw new ArgumentOutOfRangeException (nameof (fieldName),"Field '{fieldName}' Bool does not exist in table '{this.Table.TableName}'."),
			};
		}
        /// <summary>
        /// instance_id and send_interval are the two int columns.
        /// </summary>
        public override int GetInt(string fieldName)
        {
			return fieldName switch
			{
                "instance_id" => field_instance_id.Data,
                "send_interval" => field_send_interval.Data,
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
        /// The table has no decimal column, so this always throws.
        /// </summary>
        public override decimal GetDecimal(string fieldName)
        {
            throw new ArgumentOutOfRangeException (nameof (fieldName),"Field '{fieldName}' Decimal does not exist in table '{this.Table.TableName}'.");
        }
        /// <summary>
        /// ts is the only DateTime column.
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
        /// The four string columns resolve, and each value is returned exactly as the field holds
        /// it.
        /// </summary>
        public override string GetString(string fieldName)
        {
			return fieldName switch
			{
                "agent_id" => field_agent_id.Data,
                "name" => field_name.Data,
                "ds_id" => field_ds_id.Data,
                "autor" => field_autor.Data,
				_ => throw new ArgumentOutOfRangeException (nameof (fieldName),"Field '{fieldName}' String does not exist in table '{this.Table.TableName}'."),
			};
        }
		//set
		public override void SetNull(string fieldName)
		{
			// The switch has only a default arm, so every call throws, even for an existing
			// column.
			switch (fieldName) {
				default: throw new ArgumentOutOfRangeException (nameof (fieldName),"Field '{fieldName}' Null does not exist in table '{this.Table.TableName}'.");
			}
		}
		/// <summary>
		/// Accepts the same two names as GetBool and writes the same fields as the matching
		/// properties.
		/// </summary>
		public override void SetBool(string fieldName, bool val)
		{
			switch (fieldName) {
				case "validity": field_validity.Data=val; break;
				case "imported": field_imported.Data=val; break;
				default: throw new ArgumentOutOfRangeException (nameof (fieldName),"Field '{fieldName}' Bool does not exist in table '{this.Table.TableName}'.");
			}
		}
        /// <summary>
        /// Accepts the same two names as GetInt. No range check is done here.
        /// </summary>
        public override void SetInt(string fieldName, int val)
        {
			switch (fieldName) {
				case "instance_id": field_instance_id.Data=val; break;
				case "send_interval": field_send_interval.Data=val; break;
				default: throw new ArgumentOutOfRangeException (nameof (fieldName),"Field '{fieldName}' Int does not exist in table '{this.Table.TableName}'.");
			}
        }
        /// <summary>
        /// There is no long column, so every name throws.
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
			// Accepts the same four names as GetString, with no check on the string in this
			// method.
			switch (fieldName) {
				case "agent_id": field_agent_id.Data=val; break;
				case "name": field_name.Data=val; break;
				case "ds_id": field_ds_id.Data=val; break;
				case "autor": field_autor.Data=val; break;
				default: throw new ArgumentOutOfRangeException (nameof (fieldName),"Field '{fieldName}' String does not exist in table '{this.Table.TableName}'.");
			}
        }
        
		/// <summary>
		/// Joins the SQL renderings of agent_id and instance_id with a pipe. Rows that agree on
		/// those two columns get equal keys, even when their other seven columns differ.
		/// </summary>
		public override string GetKey()
		{
			var key = field_agent_id.DataSqlString+"|";
			key += field_instance_id.DataSqlString;
			return key;
		}
	}
	#endregion
}
