/*
 * Maps one row of the cfg_data_sources table, whose primary key is server_id plus name, onto typed
 * OrmDataField holders, one holder per column. Two access paths share those holders. The typed
 * properties serve code that knows the row's shape. The by-name Get and Set overrides of
 * OrmDataRow serve code that has only a column name and a value kind. Enum columns keep an int in
 * their holder: properties convert it to an enum type, while GetInt and SetInt pass the int
 * through. GetKey joins the two key values into one string, and a name that matches no column of
 * the requested kind throws ArgumentOutOfRangeException.
 */
using System.Runtime.CompilerServices;

namespace SyviRo.Utils;



public sealed partial class orm_cfg_data_sources : OrmDataRow
{
    #region private OrmData fields

    /// <summary>
    /// One holder per column, 23 in all. The holder's class says the kind of value and whether the
    /// column may be null, and only the five StringNull holders can be cleared through SetNull.
    /// </summary>
    private OrmDataFieldString field_server_id;
    private OrmDataFieldString field_name;
    private OrmDataFieldBool field_validity;
    /// <summary>
    /// Enum holders keep the raw int. GetInt returns their Data as int, while the conn_type and
    /// server_type properties go through GetData and SetData with the enum type.
    /// </summary>
    private OrmDataFieldEnum field_conn_type;
    private OrmDataFieldString field_firm_id;
    private OrmDataFieldString field_server_name;
    private OrmDataFieldInt field_server_port;
    private OrmDataFieldString field_database_name;
    private OrmDataFieldBool field_encrypt_comm;
    private OrmDataFieldBool field_trust_server_cert;
    /// <summary>
    /// A nullable string column, so SetNull("connect_string") is allowed here, unlike for the
    /// non-null string columns above.
    /// </summary>
    private OrmDataFieldStringNull field_connect_string;
    private OrmDataFieldInt field_min_pool;
    private OrmDataFieldInt field_max_pool;
    private OrmDataFieldStringNull field_driver;
    private OrmDataFieldString field_usr_id;
    private OrmDataFieldBool field_use_db_roles;
    private OrmDataFieldEnum field_lic_type;
    private OrmDataFieldStringNull field_company;
    private OrmDataFieldStringNull field_for_licence;
    private OrmDataFieldStringNull field_pool_app_name;
    private OrmDataFieldEnum field_server_type;
    private OrmDataFieldString field_autor;
    private OrmDataFieldDateTime field_ts;

    #endregion
    
    #region properties

		/// <summary>
    /// Data for database field server_id ( 'server_id' ).
    /// Primary key cfg_data_sources.
    /// </summary>
    public string server_id
    {
      // First of the two key columns. Changing it changes the string GetKey returns for this row.
      get => field_server_id.Data;
      set =>field_server_id.Data = value;
    }

		/// <summary>
    /// Data for database field name ( 'name' ).
    /// Primary key cfg_data_sources.
    /// </summary>
    public string name
    {
      // Second key column, placed after server_id in GetKey's string.
      get => field_name.Data;
      set =>field_name.Data = value;
    }

		/// <summary>
    /// Data for database field validity ( 'validity' ).
    /// </summary>
    public bool validity
    {
      get => field_validity.Data;
      set =>field_validity.Data = value;
    }

		/// <summary>
    /// Data for database field conn_type ( 'conn_type' ).
    /// </summary>
    public TaltatiaServerDbConnTypeEnum conn_type
    {
      // Reads the same holder that SetInt("conn_type", n) writes, so after that call this getter
      // converts whatever n was stored.
      get => field_conn_type.GetData<TaltatiaServerDbConnTypeEnum>();
      set =>field_conn_type.SetData<TaltatiaServerDbConnTypeEnum>(value);
    }

		/// <summary>
    /// Data for database field firm_id ( 'firm_id' ).
    /// </summary>
    public string firm_id
    {
      get => field_firm_id.Data;
      set =>field_firm_id.Data = value;
    }

		/// <summary>
    /// Data for database field server_name ( 'server_name' ).
    /// </summary>
    public string server_name
    {
      get => field_server_name.Data;
      set =>field_server_name.Data = value;
    }

		/// <summary>
    /// Data for database field server_port ( 'server_port' ).
    /// </summary>
    public int server_port
    {
      get => field_server_port.Data;
      set =>field_server_port.Data = value;
    }

		/// <summary>
    /// Data for database field database_name ( 'database_name' ).
    /// </summary>
    public string database_name
    {
      get => field_database_name.Data;
      set =>field_database_name.Data = value;
    }

		/// <summary>
    /// Data for database field encrypt_comm ( 'encrypt_comm' ).
    /// </summary>
    public bool encrypt_comm
    {
      get => field_encrypt_comm.Data;
      set =>field_encrypt_comm.Data = value;
    }

		/// <summary>
    /// Data for database field trust_server_cert ( 'trust_server_cert' ).
    /// </summary>
    public bool trust_server_cert
    {
      get => field_trust_server_cert.Data;
      set =>field_trust_server_cert.Data = value;
    }

		/// <summary>
    /// Data for database field connect_string ( 'connect_string' ).
    /// </summary>
    public string connect_string
    {
      // GetIsNull("connect_string") is the way to learn whether this column holds a null.
      get => field_connect_string.Data;
      set =>field_connect_string.Data = value;
    }

		/// <summary>
    /// Data for database field min_pool ( 'min_pool' ).
    /// </summary>
    public int min_pool
    {
      get => field_min_pool.Data;
      set =>field_min_pool.Data = value;
    }

		/// <summary>
    /// Data for database field max_pool ( 'max_pool' ).
    /// </summary>
    public int max_pool
    {
      get => field_max_pool.Data;
      set =>field_max_pool.Data = value;
    }

		/// <summary>
    /// Data for database field driver ( 'driver' ).
    /// </summary>
    public string driver
    {
      get => field_driver.Data;
      set =>field_driver.Data = value;
    }

		/// <summary>
    /// Data for database field usr_id ( 'usr_id' ).
    /// </summary>
    public string usr_id
    {
      get => field_usr_id.Data;
      set =>field_usr_id.Data = value;
    }

		/// <summary>
    /// Data for database field use_db_roles ( 'use_db_roles' ).
    /// </summary>
    public bool use_db_roles
    {
      get => field_use_db_roles.Data;
      set =>field_use_db_roles.Data = value;
    }

		/// <summary>
    /// Data for database field lic_type ( 'lic_type' ).
    /// </summary>
    public lic_type_enum lic_type
    {
      // lic_type_enum has members only at 10, 20, 30, 40 and 90. A number such as 50 can still be
      // stored through SetInt("lic_type", 50), and this getter then converts that number.
      get => field_lic_type.GetData<lic_type_enum>();
      set =>field_lic_type.SetData<lic_type_enum>(value);
    }

		/// <summary>
    /// Data for database field company ( 'company' ).
    /// </summary>
    public string company
    {
      get => field_company.Data;
      set =>field_company.Data = value;
    }

		/// <summary>
    /// Data for database field for_licence ( 'for_licence' ).
    /// </summary>
    public string for_licence
    {
      get => field_for_licence.Data;
      set =>field_for_licence.Data = value;
    }

		/// <summary>
    /// Data for database field pool_app_name ( 'pool_app_name' ).
    /// </summary>
    public string pool_app_name
    {
      get => field_pool_app_name.Data;
      set =>field_pool_app_name.Data = value;
    }

		/// <summary>
    /// Data for database field server_type ( 'server_type' ).
    /// </summary>
    public TaltatiaServerDbConnTypeEnum server_type
    {
      // server_type and conn_type are both typed as TaltatiaServerDbConnTypeEnum, but they are
      // separate columns and are read and written on their own.
      get => field_server_type.GetData<TaltatiaServerDbConnTypeEnum>();
      set =>field_server_type.SetData<TaltatiaServerDbConnTypeEnum>(value);
    }

		/// <summary>
    /// Data for database field autor ( 'autor' ).
    /// </summary>
    public string autor
    {
      get => field_autor.Data;
      set =>field_autor.Data = value;
    }

		/// <summary>
    /// Data for database field ts ( 'ts' ).
    /// </summary>
    public DateTime ts
    {
      // The only DateTime column, reached by name through GetDateTime and SetDateTime.
      get => field_ts.Data;
      set =>field_ts.Data = value;
    }

    #endregion
    
    
    #region constructor

    /// <summary>
    /// Hands the descriptor to OrmDataRow. The Table.TableName quoted in every
    /// ArgumentOutOfRangeException below comes from it.
    /// </summary>
    public orm_cfg_data_sources(OrmTableDescriptor table)
			: base(table)
		{
		}

    #endregion


    #region Base OrmDataRow implement
    
    /// <summary>
    /// Covers all 23 columns whatever their type, so it is the one by-name method that accepts
    /// every column name. Matching is case-sensitive ordinal, so "Server_Id" throws, and a null
    /// fieldName also reaches the discard arm and throws.
    /// </summary>
    public override bool GetIsNull(string fieldName)
		{
			return fieldName switch {
        
				"server_id" => field_server_id.IsNull,
				"name" => field_name.IsNull,
				"validity" => field_validity.IsNull,
				"conn_type" => field_conn_type.IsNull,
				"firm_id" => field_firm_id.IsNull,
				"server_name" => field_server_name.IsNull,
				"server_port" => field_server_port.IsNull,
				"database_name" => field_database_name.IsNull,
				"encrypt_comm" => field_encrypt_comm.IsNull,
				"trust_server_cert" => field_trust_server_cert.IsNull,
				"connect_string" => field_connect_string.IsNull,
				"min_pool" => field_min_pool.IsNull,
				"max_pool" => field_max_pool.IsNull,
				"driver" => field_driver.IsNull,
				"usr_id" => field_usr_id.IsNull,
				"use_db_roles" => field_use_db_roles.IsNull,
				"lic_type" => field_lic_type.IsNull,
				"company" => field_company.IsNull,
				"for_licence" => field_for_licence.IsNull,
				"pool_app_name" => field_pool_app_name.IsNull,
				"server_type" => field_server_type.IsNull,
				"autor" => field_autor.IsNull,
				"ts" => field_ts.IsNull,
				_ => throw new ArgumentOutOfRangeException("fieldName", $"Field '{fieldName}' does not exist in table '{Table.TableName}'.")
			};
		}

		/// <summary>
		/// Answers only the four bool columns. Asking for an int column such as server_port throws
		/// rather than converting.
		/// </summary>
		public override bool GetBool(string fieldName)
		{
			return fieldName switch {
				
        "validity" => field_validity.Data,
				"encrypt_comm" => field_encrypt_comm.Data,
				"trust_server_cert" => field_trust_server_cert.Data,
				"use_db_roles" => field_use_db_roles.Data,
				_ => throw new ArgumentOutOfRangeException("fieldName", $"Field '{fieldName}' Bool does not exist in table '{Table.TableName}'.")
				};
		}

		/// <summary>
		/// Six names: the three int columns and the three enum columns, whose stored int comes back
		/// without conversion. After lic_type = lic_type_enum.test, for example, this is expected
		/// to give 20.
		/// </summary>
		public override int GetInt(string fieldName)
		{
			return fieldName switch {
				
        "conn_type" => field_conn_type.Data,
				"server_port" => field_server_port.Data,
				"min_pool" => field_min_pool.Data,
				"max_pool" => field_max_pool.Data,
				"lic_type" => field_lic_type.Data,
				"server_type" => field_server_type.Data,
				_ => throw new ArgumentOutOfRangeException("fieldName", $"Field '{fieldName}' Int does not exist in table '{Table.TableName}'.")
				};
		}

		/// <summary>
		/// The table has no long column, so the switch holds only the throwing arm and every call
		/// throws.
		/// </summary>
		public override long GetLong(string fieldName)
		{
			return fieldName switch {
				
				_ => throw new ArgumentOutOfRangeException("fieldName", $"Field '{fieldName}' Long does not exist in table '{Table.TableName}'.")
			};
		}

		/// <summary>
		/// No decimal column exists, so every name throws.
		/// </summary>
		public override decimal GetDecimal(string fieldName)
		{
			return fieldName switch {
				
				_ => throw new ArgumentOutOfRangeException("fieldName", $"Field '{fieldName}' Decimal does not exist in table '{Table.TableName}'.")
	};
		}

		/// <summary>
		/// Only "ts" matches; any other name, including string or int columns, throws.
		/// </summary>
		public override DateTime GetDateTime(string fieldName)
		{
			return fieldName switch {
				
        "ts" => field_ts.Data,
				_ => throw new ArgumentOutOfRangeException("fieldName", $"Field '{fieldName}' DateTime does not exist in table '{Table.TableName}'.")
				};
		}

		/// <summary>
		/// Serves the twelve string columns, nullable ones included. GetIsNull is the separate call
		/// for their null state.
		/// </summary>
		public override string GetString(string fieldName)
		{
			return fieldName switch {
				
        "server_id" => field_server_id.Data,
				"name" => field_name.Data,
				"firm_id" => field_firm_id.Data,
				"server_name" => field_server_name.Data,
				"database_name" => field_database_name.Data,
				"connect_string" => field_connect_string.Data,
				"driver" => field_driver.Data,
				"usr_id" => field_usr_id.Data,
				"company" => field_company.Data,
				"for_licence" => field_for_licence.Data,
				"pool_app_name" => field_pool_app_name.Data,
				"autor" => field_autor.Data,
				_ => throw new ArgumentOutOfRangeException("fieldName", $"Field '{fieldName}' String does not exist in table '{Table.TableName}'.")
			};
		}

		/// <summary>
		/// Only the five nullable string columns can be cleared. Asking this for server_id,
		/// validity or any other column throws instead of writing a null.
		/// </summary>
		public override void SetNull(string fieldName)
		{
			switch (fieldName) {
        
				case "connect_string" : field_connect_string.SetNull(); break;
				case "driver" : field_driver.SetNull(); break;
				case "company" : field_company.SetNull(); break;
				case "for_licence" : field_for_licence.SetNull(); break;
				case "pool_app_name" : field_pool_app_name.SetNull(); break;
				default: throw new ArgumentOutOfRangeException("fieldName", $"Field '{fieldName}' Null does not exist in table '{Table.TableName}'.");
			}
		}

		/// <summary>
		/// The same four names GetBool accepts. A bool sent for any other column throws, with no
		/// conversion to int or string.
		/// </summary>
		public override void SetBool(string fieldName, bool val)
		{
			switch (fieldName) {
        
				case "validity" : field_validity.Data = val; break;
				case "encrypt_comm" : field_encrypt_comm.Data = val; break;
				case "trust_server_cert" : field_trust_server_cert.Data = val; break;
				case "use_db_roles" : field_use_db_roles.Data = val; break;
				default: throw new ArgumentOutOfRangeException("fieldName", $"Field '{fieldName}' Bool does not exist in table '{Table.TableName}'.");
			}
		}

		/// <summary>
		/// Routes the int by name to one of six holders. For conn_type, lic_type and server_type
		/// the number goes into the holder as is, so the enum-typed property later converts
		/// whatever was written here.
		/// </summary>
		public override void SetInt(string fieldName, int val)
		{
			switch (fieldName) {
        
				case "conn_type" : field_conn_type.Data = val; break;
				case "server_port" : field_server_port.Data = val; break;
				case "min_pool" : field_min_pool.Data = val; break;
				case "max_pool" : field_max_pool.Data = val; break;
				case "lic_type" : field_lic_type.Data = val; break;
				case "server_type" : field_server_type.Data = val; break;
				default: throw new ArgumentOutOfRangeException("fieldName", $"Field '{fieldName}' Int does not exist in table '{Table.TableName}'.");
			}
		}

		/// <summary>
		/// No long column exists, so this always throws and val is never stored.
		/// </summary>
		public override void SetLong(string fieldName, long val)
		{
			switch (fieldName)
			{
        
				default: throw new ArgumentOutOfRangeException("fieldName", $"Field '{fieldName}' Long does not exist in table '{Table.TableName}'.");
			}
		}

		/// <summary>
		/// No decimal column exists, so every call throws.
		/// </summary>
		public override void SetDecimal(string fieldName, decimal val)
		{
			switch (fieldName) { 
        
				default: throw new ArgumentOutOfRangeException("fieldName", $"Field '{fieldName}' Decimal does not exist in table '{Table.TableName}'.");
			}
		}

		/// <summary>
		/// Writes only ts; any other name throws.
		/// </summary>
		public override void SetDateTime(string fieldName, DateTime val)
		{
			switch (fieldName) {
        
				case "ts" : field_ts.Data = val; break;
				default: throw new ArgumentOutOfRangeException("fieldName", $"Field '{fieldName}' DateTime does not exist in table '{Table.TableName}'.");
			}
		}

		/// <summary>
		/// Accepts the same twelve names as GetString. For the nullable ones, SetNull remains the
		/// separate way to set a null state.
		/// </summary>
		public override void SetString(string fieldName, string val)
		{
			switch (fieldName) {
        
				case "server_id" : field_server_id.Data = val; break;
				case "name" : field_name.Data = val; break;
				case "firm_id" : field_firm_id.Data = val; break;
				case "server_name" : field_server_name.Data = val; break;
				case "database_name" : field_database_name.Data = val; break;
				case "connect_string" : field_connect_string.Data = val; break;
				case "driver" : field_driver.Data = val; break;
				case "usr_id" : field_usr_id.Data = val; break;
				case "company" : field_company.Data = val; break;
				case "for_licence" : field_for_licence.Data = val; break;
				case "pool_app_name" : field_pool_app_name.Data = val; break;
				case "autor" : field_autor.Data = val; break;
				default: throw new ArgumentOutOfRangeException("fieldName", $"Field '{fieldName}' String does not exist in table '{Table.TableName}'.");
			}
		}

		/// <summary>
		/// Builds the row key from the primary key columns in the order server_id then name. Each
		/// is rendered through its holder's DataSqlString and joined by a single '|'. If those
		/// renderings are S and N, the result is "S|N". No other column affects it.
		/// </summary>
		public override string GetKey()
    {
      var txt = field_server_id.DataSqlString + "|" + 
                field_name.DataSqlString;
      return txt;
    }

    #endregion
};
