/*
 * Maps one row of the cfg_firm table, keyed by server_id plus firm_id, onto 30 typed OrmDataField
 * holders. Typed properties and OrmDataRow's by-name Get and Set overrides both read and write
 * those same holders, so a value set one way is seen by the other. Six columns are enum-typed:
 * their properties convert to Taltatia enum types, while GetInt and SetInt move the stored int.
 * Each by-name method accepts only the columns of its value kind and throws
 * ArgumentOutOfRangeException, naming the table, for anything else. GetKey renders the two key
 * columns into one string.
 */
using System.Runtime.CompilerServices;

namespace SyviRo.Utils;



public sealed partial class orm_cfg_firm : OrmDataRow
{
    #region private OrmData fields

    /// <summary>
    /// Thirty holders, one per column. The seven StringNull holders are exactly the names SetNull
    /// accepts.
    /// </summary>
    private OrmDataFieldString field_server_id;
    /// <summary>
    /// A plain int column that is not part of the key GetKey builds.
    /// </summary>
    private OrmDataFieldInt field_num;
    private OrmDataFieldString field_firm_id;
    /// <summary>
    /// Nullable, like connect_string, logo, company, for_licence, config_firm and pool_app_name
    /// below.
    /// </summary>
    private OrmDataFieldStringNull field_pattern;
    private OrmDataFieldBool field_app;
    private OrmDataFieldBool field_lic;
    private OrmDataFieldBool field_ver;
    private OrmDataFieldString field_server_name;
    private OrmDataFieldInt field_server_port;
    private OrmDataFieldString field_database_name;
    private OrmDataFieldBool field_encrypt_comm;
    private OrmDataFieldBool field_trust_server_cert;
    private OrmDataFieldStringNull field_connect_string;
    /// <summary>
    /// Enum columns are stored as ints; the properties convert them to the Taltatia enum types and the
    /// by-name methods use the raw int.
    /// </summary>
    private OrmDataFieldEnum field_login_mode;
    private OrmDataFieldBool field_use_db_roles;
    private OrmDataFieldInt field_min_pool;
    private OrmDataFieldInt field_max_pool;
    /// <summary>
    /// These five enum holders store ints in the same way as field_login_mode. Each one's property
    /// converts to its own Taltatia enum type.
    /// </summary>
    private OrmDataFieldEnum field_use_varchar_max_txt;
    private OrmDataFieldEnum field_use_logical_bit;
    private OrmDataFieldEnum field_use_char_to_varchar;
    private OrmDataFieldEnum field_use_dec_to_int;
    private OrmDataFieldEnum field_use_datetime2;
    /// <summary>
    /// A plain int, reached by name through GetInt and SetInt alongside the enum columns.
    /// </summary>
    private OrmDataFieldInt field_color;
    private OrmDataFieldStringNull field_logo;
    private OrmDataFieldStringNull field_company;
    private OrmDataFieldStringNull field_for_licence;
    private OrmDataFieldStringNull field_config_firm;
    private OrmDataFieldStringNull field_pool_app_name;
    private OrmDataFieldString field_autor;
    private OrmDataFieldDateTime field_ts;

    #endregion
    
    #region properties

		/// <summary>
    /// Data for database field server_id ( 'server_id' ).
    /// Primary key cfg_firm.
    /// </summary>
    public string server_id
    {
      // First part of the key. Changing it changes the string GetKey returns.
      get => field_server_id.Data;
      set =>field_server_id.Data = value;
    }

		/// <summary>
    /// Data for database field num ( 'num' ).
    /// </summary>
    public int num
    {
      get => field_num.Data;
      set =>field_num.Data = value;
    }

		/// <summary>
    /// Data for database field firm_id ( 'firm_id' ).
    /// Primary key cfg_firm.
    /// </summary>
    public string firm_id
    {
      // Second part of the key, after server_id in GetKey's string.
      get => field_firm_id.Data;
      set =>field_firm_id.Data = value;
    }

		/// <summary>
    /// Data for database field pattern ( 'pattern' ).
    /// </summary>
    public string pattern
    {
      // Nullable column: SetNull("pattern") clears it and GetIsNull("pattern") reports it.
      get => field_pattern.Data;
      set =>field_pattern.Data = value;
    }

		/// <summary>
    /// Data for database field app ( 'app' ).
    /// </summary>
    public bool app
    {
      get => field_app.Data;
      set =>field_app.Data = value;
    }

		/// <summary>
    /// Data for database field lic ( 'lic' ).
    /// </summary>
    public bool lic
    {
      get => field_lic.Data;
      set =>field_lic.Data = value;
    }

		/// <summary>
    /// Data for database field ver ( 'ver' ).
    /// </summary>
    public bool ver
    {
      get => field_ver.Data;
      set =>field_ver.Data = value;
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
      get => field_connect_string.Data;
      set =>field_connect_string.Data = value;
    }

		/// <summary>
    /// Data for database field login_mode ( 'login_mode' ).
    /// </summary>
    public TaltatiaLoginMode login_mode
    {
      // GetData converts the stored int to TaltatiaLoginMode; SetInt("login_mode") can store a number
      // that has no named member.
      get => field_login_mode.GetData<TaltatiaLoginMode>();
      set =>field_login_mode.SetData<TaltatiaLoginMode>(value);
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
    /// Data for database field use_varchar_max_txt ( 'use_varchar_max_txt' ).
    /// </summary>
    public TaltatiaServerDbVarcharMaxType use_varchar_max_txt
    {
      // Converts the holder's int through TaltatiaServerDbVarcharMaxType.
      // GetInt("use_varchar_max_txt") on the same row returns the int behind that value.
      get => field_use_varchar_max_txt.GetData<TaltatiaServerDbVarcharMaxType>();
      set =>field_use_varchar_max_txt.SetData<TaltatiaServerDbVarcharMaxType>(value);
    }

		/// <summary>
    /// Data for database field use_logical_bit ( 'use_logical_bit' ).
    /// </summary>
    public TaltatiaServerDbLogicalBitType use_logical_bit
    {
      // Same holder route as the property above, with TaltatiaServerDbLogicalBitType.
      get => field_use_logical_bit.GetData<TaltatiaServerDbLogicalBitType>();
      set =>field_use_logical_bit.SetData<TaltatiaServerDbLogicalBitType>(value);
    }

		/// <summary>
    /// Data for database field use_char_to_varchar ( 'use_char_to_varchar' ).
    /// </summary>
    public TaltatiaServerDbCharToVarcharType use_char_to_varchar
    {
      // Converts through TaltatiaServerDbCharToVarcharType. SetInt("use_char_to_varchar", n)
      // writes the holder this reads.
      get => field_use_char_to_varchar.GetData<TaltatiaServerDbCharToVarcharType>();
      set =>field_use_char_to_varchar.SetData<TaltatiaServerDbCharToVarcharType>(value);
    }

		/// <summary>
    /// Data for database field use_dec_to_int ( 'use_dec_to_int' ).
    /// </summary>
    public TaltatiaServerDbDecToIntType use_dec_to_int
    {
      // Converts through TaltatiaServerDbDecToIntType. By name the column is an int, not a
      // decimal, so GetDecimal throws for it.
      get => field_use_dec_to_int.GetData<TaltatiaServerDbDecToIntType>();
      set =>field_use_dec_to_int.SetData<TaltatiaServerDbDecToIntType>(value);
    }

		/// <summary>
    /// Data for database field use_datetime2 ( 'use_datetime2' ).
    /// </summary>
    public TaltatiaServerDbDateTime2Type use_datetime2
    {
      // Converts through TaltatiaServerDbDateTime2Type. By name it is an int column, so
      // GetDateTime("use_datetime2") throws.
      get => field_use_datetime2.GetData<TaltatiaServerDbDateTime2Type>();
      set =>field_use_datetime2.SetData<TaltatiaServerDbDateTime2Type>(value);
    }

		/// <summary>
    /// Data for database field color ( 'color' ).
    /// </summary>
    public int color
    {
      get => field_color.Data;
      set =>field_color.Data = value;
    }

		/// <summary>
    /// Data for database field logo ( 'logo' ).
    /// </summary>
    public string logo
    {
      // Nullable string; the by-name way to clear it is SetNull("logo").
      get => field_logo.Data;
      set =>field_logo.Data = value;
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
    /// Data for database field config_firm ( 'config_firm' ).
    /// </summary>
    public string config_firm
    {
      get => field_config_firm.Data;
      set =>field_config_firm.Data = value;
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
      // The only DateTime column, reached by name only as "ts".
      get => field_ts.Data;
      set =>field_ts.Data = value;
    }

    #endregion
    
    
    #region constructor

    /// <summary>
    /// Passes the descriptor to OrmDataRow. Its TableName is quoted in each
    /// ArgumentOutOfRangeException the by-name methods throw.
    /// </summary>
    public orm_cfg_firm(OrmTableDescriptor table)
			: base(table)
		{
		}

    #endregion


    #region Base OrmDataRow implement
    
    /// <summary>
    /// Accepts all thirty column names of every type, including never-nullable ones such as num.
    /// Any other name, a null fieldName included, reaches the discard arm and throws.
    /// </summary>
    public override bool GetIsNull(string fieldName)
		{
			return fieldName switch {
        
				"server_id" => field_server_id.IsNull,
				"num" => field_num.IsNull,
				"firm_id" => field_firm_id.IsNull,
				"pattern" => field_pattern.IsNull,
				"app" => field_app.IsNull,
				"lic" => field_lic.IsNull,
				"ver" => field_ver.IsNull,
				"server_name" => field_server_name.IsNull,
				"server_port" => field_server_port.IsNull,
				"database_name" => field_database_name.IsNull,
				"encrypt_comm" => field_encrypt_comm.IsNull,
				"trust_server_cert" => field_trust_server_cert.IsNull,
				"connect_string" => field_connect_string.IsNull,
				"login_mode" => field_login_mode.IsNull,
				"use_db_roles" => field_use_db_roles.IsNull,
				"min_pool" => field_min_pool.IsNull,
				"max_pool" => field_max_pool.IsNull,
				"use_varchar_max_txt" => field_use_varchar_max_txt.IsNull,
				"use_logical_bit" => field_use_logical_bit.IsNull,
				"use_char_to_varchar" => field_use_char_to_varchar.IsNull,
				"use_dec_to_int" => field_use_dec_to_int.IsNull,
				"use_datetime2" => field_use_datetime2.IsNull,
				"color" => field_color.IsNull,
				"logo" => field_logo.IsNull,
				"company" => field_company.IsNull,
				"for_licence" => field_for_licence.IsNull,
				"config_firm" => field_config_firm.IsNull,
				"pool_app_name" => field_pool_app_name.IsNull,
				"autor" => field_autor.IsNull,
				"ts" => field_ts.IsNull,
				_ => throw new ArgumentOutOfRangeException("fieldName", $"Field '{fieldName}' does not exist in table '{Table.TableName}'.")
			};
		}

		/// <summary>
		/// Six bool columns: app, lic, ver, encrypt_comm, trust_server_cert and use_db_roles. Any
		/// other name throws.
		/// </summary>
		public override bool GetBool(string fieldName)
		{
			return fieldName switch {
				
        "app" => field_app.Data,
				"lic" => field_lic.Data,
				"ver" => field_ver.Data,
				"encrypt_comm" => field_encrypt_comm.Data,
				"trust_server_cert" => field_trust_server_cert.Data,
				"use_db_roles" => field_use_db_roles.Data,
				_ => throw new ArgumentOutOfRangeException("fieldName", $"Field '{fieldName}' Bool does not exist in table '{Table.TableName}'.")
				};
		}

		/// <summary>
		/// Eleven names: five plain ints (num, server_port, min_pool, max_pool, color) and the six
		/// enum columns, whose stored int is returned without conversion to the Taltatia types.
		/// </summary>
		public override int GetInt(string fieldName)
		{
			return fieldName switch {
				
        "num" => field_num.Data,
				"server_port" => field_server_port.Data,
				"login_mode" => field_login_mode.Data,
				"min_pool" => field_min_pool.Data,
				"max_pool" => field_max_pool.Data,
				"use_varchar_max_txt" => field_use_varchar_max_txt.Data,
				"use_logical_bit" => field_use_logical_bit.Data,
				"use_char_to_varchar" => field_use_char_to_varchar.Data,
				"use_dec_to_int" => field_use_dec_to_int.Data,
				"use_datetime2" => field_use_datetime2.Data,
				"color" => field_color.Data,
				_ => throw new ArgumentOutOfRangeException("fieldName", $"Field '{fieldName}' Int does not exist in table '{Table.TableName}'.")
				};
		}

		/// <summary>
		/// No long column exists, so the only arm throws.
		/// </summary>
		public override long GetLong(string fieldName)
		{
			return fieldName switch {
				
				_ => throw new ArgumentOutOfRangeException("fieldName", $"Field '{fieldName}' Long does not exist in table '{Table.TableName}'.")
			};
		}

		/// <summary>
		/// No decimal column exists, so every call throws.
		/// </summary>
		public override decimal GetDecimal(string fieldName)
		{
			return fieldName switch {
				
				_ => throw new ArgumentOutOfRangeException("fieldName", $"Field '{fieldName}' Decimal does not exist in table '{Table.TableName}'.")
	};
		}

		/// <summary>
		/// Only "ts" matches.
		/// </summary>
		public override DateTime GetDateTime(string fieldName)
		{
			return fieldName switch {
				
        "ts" => field_ts.Data,
				_ => throw new ArgumentOutOfRangeException("fieldName", $"Field '{fieldName}' DateTime does not exist in table '{Table.TableName}'.")
				};
		}

		/// <summary>
		/// Twelve string columns, seven of them nullable. num is an int, so GetString("num") throws
		/// rather than formatting it.
		/// </summary>
		public override string GetString(string fieldName)
		{
			return fieldName switch {
				
        "server_id" => field_server_id.Data,
				"firm_id" => field_firm_id.Data,
				"pattern" => field_pattern.Data,
				"server_name" => field_server_name.Data,
				"database_name" => field_database_name.Data,
				"connect_string" => field_connect_string.Data,
				"logo" => field_logo.Data,
				"company" => field_company.Data,
				"for_licence" => field_for_licence.Data,
				"config_firm" => field_config_firm.Data,
				"pool_app_name" => field_pool_app_name.Data,
				"autor" => field_autor.Data,
				_ => throw new ArgumentOutOfRangeException("fieldName", $"Field '{fieldName}' String does not exist in table '{Table.TableName}'.")
			};
		}

		/// <summary>
		/// Only the seven nullable string columns. server_id, firm_id, server_name, database_name
		/// and autor throw here, as does every non-string column.
		/// </summary>
		public override void SetNull(string fieldName)
		{
			switch (fieldName) {
        
				case "pattern" : field_pattern.SetNull(); break;
				case "connect_string" : field_connect_string.SetNull(); break;
				case "logo" : field_logo.SetNull(); break;
				case "company" : field_company.SetNull(); break;
				case "for_licence" : field_for_licence.SetNull(); break;
				case "config_firm" : field_config_firm.SetNull(); break;
				case "pool_app_name" : field_pool_app_name.SetNull(); break;
				default: throw new ArgumentOutOfRangeException("fieldName", $"Field '{fieldName}' Null does not exist in table '{Table.TableName}'.");
			}
		}

		/// <summary>
		/// The same six names as GetBool; any other throws.
		/// </summary>
		public override void SetBool(string fieldName, bool val)
		{
			switch (fieldName) {
        
				case "app" : field_app.Data = val; break;
				case "lic" : field_lic.Data = val; break;
				case "ver" : field_ver.Data = val; break;
				case "encrypt_comm" : field_encrypt_comm.Data = val; break;
				case "trust_server_cert" : field_trust_server_cert.Data = val; break;
				case "use_db_roles" : field_use_db_roles.Data = val; break;
				default: throw new ArgumentOutOfRangeException("fieldName", $"Field '{fieldName}' Bool does not exist in table '{Table.TableName}'.");
			}
		}

		/// <summary>
		/// Routes the int by name to one of eleven holders. For the six enum columns the number is
		/// stored as given, so the enum-typed property later converts whatever was written here.
		/// </summary>
		public override void SetInt(string fieldName, int val)
		{
			switch (fieldName) {
        
				case "num" : field_num.Data = val; break;
				case "server_port" : field_server_port.Data = val; break;
				case "login_mode" : field_login_mode.Data = val; break;
				case "min_pool" : field_min_pool.Data = val; break;
				case "max_pool" : field_max_pool.Data = val; break;
				case "use_varchar_max_txt" : field_use_varchar_max_txt.Data = val; break;
				case "use_logical_bit" : field_use_logical_bit.Data = val; break;
				case "use_char_to_varchar" : field_use_char_to_varchar.Data = val; break;
				case "use_dec_to_int" : field_use_dec_to_int.Data = val; break;
				case "use_datetime2" : field_use_datetime2.Data = val; break;
				case "color" : field_color.Data = val; break;
				default: throw new ArgumentOutOfRangeException("fieldName", $"Field '{fieldName}' Int does not exist in table '{Table.TableName}'.");
			}
		}

		/// <summary>
		/// No long column, so every call throws and val is discarded.
		/// </summary>
		public override void SetLong(string fieldName, long val)
		{
			switch (fieldName)
			{
        
				default: throw new ArgumentOutOfRangeException("fieldName", $"Field '{fieldName}' Long does not exist in table '{Table.TableName}'.");
			}
		}

		/// <summary>
		/// No decimal column, so every call throws.
		/// </summary>
		public override void SetDecimal(string fieldName, decimal val)
		{
			switch (fieldName) { 
        
				default: throw new ArgumentOutOfRangeException("fieldName", $"Field '{fieldName}' Decimal does not exist in table '{Table.TableName}'.");
			}
		}

		/// <summary>
		/// Writes only ts; other names throw.
		/// </summary>
		public override void SetDateTime(string fieldName, DateTime val)
		{
			switch (fieldName) {
        
				case "ts" : field_ts.Data = val; break;
				default: throw new ArgumentOutOfRangeException("fieldName", $"Field '{fieldName}' DateTime does not exist in table '{Table.TableName}'.");
			}
		}

		/// <summary>
		/// Accepts the same twelve names as GetString. A nullable column is cleared through
		/// SetNull, not through this method.
		/// </summary>
		public override void SetString(string fieldName, string val)
		{
			switch (fieldName) {
        
				case "server_id" : field_server_id.Data = val; break;
				case "firm_id" : field_firm_id.Data = val; break;
				case "pattern" : field_pattern.Data = val; break;
				case "server_name" : field_server_name.Data = val; break;
				case "database_name" : field_database_name.Data = val; break;
				case "connect_string" : field_connect_string.Data = val; break;
				case "logo" : field_logo.Data = val; break;
				case "company" : field_company.Data = val; break;
				case "for_licence" : field_for_licence.Data = val; break;
				case "config_firm" : field_config_firm.Data = val; break;
				case "pool_app_name" : field_pool_app_name.Data = val; break;
				case "autor" : field_autor.Data = val; break;
				default: throw new ArgumentOutOfRangeException("fieldName", $"Field '{fieldName}' String does not exist in table '{Table.TableName}'.");
			}
		}

		/// <summary>
		/// Keys the row by server_id then firm_id, each rendered through DataSqlString and joined
		/// with '|'. With renderings S and F the result is "S|F". num and every other column leave
		/// the key unchanged.
		/// </summary>
		public override string GetKey()
    {
      var txt = field_server_id.DataSqlString + "|" + 
                field_firm_id.DataSqlString;
      return txt;
    }

    #endregion
};
