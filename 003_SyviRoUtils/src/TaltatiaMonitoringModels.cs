/*
 * Defines two table-row classes built on OrmDataRow: one for availability-monitor settings, one
 * for base server and database connection settings. Each class keeps one typed field object per
 * column. It exposes each column both as a named property and through string-keyed Get/Set methods
 * that switch on the column name, and it builds a row key from its key columns. The second class
 * also converts a stored password between encrypted text and a TaltatiaSecureString. It encrypts
 * with an embedded public key, decrypts with a private key fetched on each read, and passes
 * server_id as the salt both ways.
 */
using System;

namespace SyviRo.Utils;

/// <summary>
/// Row for the availability-monitor table; its key is made of server_id together with num, so one
/// server_id can own several rows that differ by num.
/// </summary>
public sealed class orm_cfg_availability_mon : OrmDataRow {
	//--------------- FIELDS ------------------
   private OrmDataFieldString field_server_id;
   private OrmDataFieldInt field_num;
   private OrmDataFieldInt field_measurement_sec;
   private OrmDataFieldInt field_ignore_minutes;
   private OrmDataFieldString field_server_host;
   private OrmDataFieldInt field_server_port;
   /// <summary>
   /// These two StringNull fields are the only columns of this class that SetNull accepts; every
   /// other column can be read as null through GetIsNull but not set to null by name.
   /// </summary>
   private OrmDataFieldStringNull field_ping_internet;
   private OrmDataFieldStringNull field_ping_ip;
   private OrmDataFieldString field_autor;
   private OrmDataFieldDateTime field_ts;
	//--------------- PROPERTIES ------------------
   public string server_id {
      get { return field_server_id.Data; }
      set { field_server_id.Data = value; }
    }
   public int num {
      get { return field_num.Data; }
      set { field_num.Data = value; }
    }
   public int measurement_sec {
      get { return field_measurement_sec.Data; }
      set { field_measurement_sec.Data = value; }
    }
   public int ignore_minutes {
      get { return field_ignore_minutes.Data; }
      set { field_ignore_minutes.Data = value; }
    }
   public string server_host {
      get { return field_server_host.Data; }
      set { field_server_host.Data = value; }
    }
   public int server_port {
      get { return field_server_port.Data; }
      set { field_server_port.Data = value; }
    }
   public string ping_internet {
      get { return field_ping_internet.Data; }
      set { field_ping_internet.Data = value; }
    }
   public string ping_ip {
      get { return field_ping_ip.Data; }
      set { field_ping_ip.Data = value; }
    }
   public string autor {
      get { return field_autor.Data; }
      set { field_autor.Data = value; }
    }
   public DateTime ts {
      get { return field_ts.Data; }
      set { field_ts.Data = value; }
    }
	//--------------- constructor ------------------
   public orm_cfg_availability_mon(OrmTableDescriptor table) : base(table) {
    }
	//--------------- READ ------------------
    public override bool GetIsNull(string fieldName) {
      // Covers all ten columns whatever their type, so it accepts every name that any typed getter
      // accepts. Names are matched exactly and case-sensitively, and any other name throws
      // ArgumentOutOfRangeException.
      return fieldName switch {
        "server_id" => field_server_id.IsNull,
        "num" => field_num.IsNull,
        "measurement_sec" => field_measurement_sec.IsNull,
        "ignore_minutes" => field_ignore_minutes.IsNull,
        "server_host" => field_server_host.IsNull,
        "server_port" => field_server_port.IsNull,
        "ping_internet" => field_ping_internet.IsNull,
        "ping_ip" => field_ping_ip.IsNull,
        "autor" => field_autor.IsNull,
        "ts" => field_ts.IsNull,
        _ => throw new ArgumentOutOfRangeException("fieldName","Field '{fieldName}' does not exist in table '{this.Table.TableName}'.")
      };
    }
    /// <summary>
    /// This table has no bool columns, so every call throws; GetLong and GetDecimal below behave
    /// the same way.
    /// </summary>
    public override bool GetBool(string fieldName) {
      return fieldName switch {
        _ => throw new ArgumentOutOfRangeException("fieldName", "Field '{fieldName}' Bool does not exist in table '{this.Table.TableName}'."),
      };
    }

    /// <summary>
    /// Only the four int columns are served here. A column of another type also throws, so
    /// GetInt("ts") fails even though ts exists.
    /// </summary>
    public override int GetInt(string fieldName) {
      return fieldName switch {
        "num" => field_num.Data,
        "measurement_sec" => field_measurement_sec.Data,
        "ignore_minutes" => field_ignore_minutes.Data,
        "server_port" => field_server_port.Data,
        _ => throw new ArgumentOutOfRangeException("fieldName", "Field '{fieldName}' Int does not exist in table '{this.Table.TableName}'."),
      };
    }
    public override long GetLong(string fieldName) {
      return fieldName switch {
        _ => throw new ArgumentOutOfRangeException("fieldName", "Field '{fieldName}' Long does not exist in table '{this.Table.TableName}'."),
      };
    }
    public override decimal GetDecimal(string fieldName) {
      return fieldName switch {
        _ => throw new ArgumentOutOfRangeException("fieldName", "Field '{fieldName}' Decimal does not exist in table '{this.Table.TableName}'."),
      };
    }
    /// <summary>
    /// ts is the only DateTime column, so any other name, including existing string or int columns,
    /// throws.
    /// </summary>
    public override DateTime GetDateTime(string fieldName) {
      return fieldName switch {
        "ts" => field_ts.Data,
        _ => throw new ArgumentOutOfRangeException("fieldName", "Field '{fieldName}' DateTime does not exist in table '{this.Table.TableName}'."),
      };
    }
    /// <summary>
    /// Returns the nullable ping_internet and ping_ip through the same path as the non-nullable
    /// strings; a caller can check GetIsNull first to tell a null column apart.
    /// </summary>
    public override string GetString(string fieldName) {
      return fieldName switch {
        "server_id" => field_server_id.Data,
        "server_host" => field_server_host.Data,
        "ping_internet" => field_ping_internet.Data,
        "ping_ip" => field_ping_ip.Data,
        "autor" => field_autor.Data,
        _ => throw new ArgumentOutOfRangeException("fieldName", "Field '{fieldName}' String does not exist in table '{this.Table.TableName}'."),
      };
    }
	//--------------- WRITE ------------------
    public override void SetNull(string fieldName) {
        // Only the two nullable columns can be cleared. SetNull("server_host") throws even though
        // GetIsNull("server_host") is a valid call.
        switch(fieldName) {
        case "ping_internet" :{field_ping_internet.SetNull();break;}
        case "ping_ip" :{field_ping_ip.SetNull();break;}
        default:{throw new ArgumentOutOfRangeException("fieldName","Field '{fieldName}' Null does not exist in table '{this.Table.TableName}'.");}
      }
    }
    public override void SetBool(string fieldName, bool val) {
        switch(fieldName) {
        default:{throw new ArgumentOutOfRangeException("fieldName", "Field '{fieldName}' Bool does not exist in table '{this.Table.TableName}'.");}
      }
    }
    /// <summary>
    /// Accepts the same four names as GetInt, so a value written here can be read back by the same
    /// name.
    /// </summary>
    public override void SetInt(string fieldName, int val) {
        switch(fieldName) {
        case "num" :{field_num.Data = val;break;}
        case "measurement_sec" :{field_measurement_sec.Data = val;break;}
        case "ignore_minutes" :{field_ignore_minutes.Data = val;break;}
        case "server_port" :{field_server_port.Data = val;break;}
        default:{throw new ArgumentOutOfRangeException("fieldName", "Field '{fieldName}' Int does not exist in table '{this.Table.TableName}'."); }
      }
    }
    public override void SetLong(string fieldName, long val) {
        switch(fieldName) {
        default:{throw new ArgumentOutOfRangeException("fieldName", "Field '{fieldName}' Long does not exist in table '{this.Table.TableName}'.");}
      }
    }
    public override void SetDecimal(string fieldName, decimal val) {
        switch(fieldName) {
        default:{throw new ArgumentOutOfRangeException("fieldName", "Field '{fieldName}' Decimal does not exist in table '{this.Table.TableName}'.");}
      }
    }
    public override void SetDateTime(string fieldName, DateTime val) {
        switch(fieldName) {
        // ts is the only writable DateTime column; the value is stored as given, with no
        // conversion of kind or time zone here.
        case "ts" :{field_ts.Data = val;break;}
        default:{throw new ArgumentOutOfRangeException("fieldName", "Field '{fieldName}' DateTime does not exist in table '{this.Table.TableName}'."); }
      }
    }
    public override void SetString(string fieldName, string val) {
        switch(fieldName) {
        // The five names mirror GetString. ping_internet and ping_ip are set through this case as
        // well as cleared through SetNull.
        case "server_id" :{field_server_id.Data = val;break;}
        case "server_host" :{field_server_host.Data = val;break;}
        case "ping_internet" :{field_ping_internet.Data = val;break;}
        case "ping_ip" :{field_ping_ip.Data = val;break;}
        case "autor" :{field_autor.Data = val;break;}
        default:{throw new ArgumentOutOfRangeException("fieldName", "Field '{fieldName}' String does not exist in table '{this.Table.TableName}'."); }
      }
    }
	//--------------- KEY ------------------
    public override string GetKey() {
        // Joins the DataSqlString forms of server_id and num with a pipe between them. Two rows
        // with the same server_id but different num therefore get different keys, and the
        // separator keeps the two parts apart in the joined text.
        return "" 
         + field_server_id.DataSqlString 
         + "|" 
         + field_num.DataSqlString ;
    }
}

/// <summary>
/// Row for the base connection-settings table, keyed by server_id alone. It adds a password that is
/// stored encrypted and read back as a TaltatiaSecureString.
/// </summary>
public sealed class orm_cfg_base : OrmDataRow {
	//--------------- FIELDS ------------------
   private OrmDataFieldString field_server_id;
   private OrmDataFieldString field_server_name;
   private OrmDataFieldInt field_server_port;
   private OrmDataFieldString field_database_name;
   private OrmDataFieldBool field_encrypt_comm;
   private OrmDataFieldBool field_trust_server_cert;
   /// <summary>
   /// connect_string and db_pwd are the nullable columns here, and they are the only names SetNull
   /// accepts in this class.
   /// </summary>
   private OrmDataFieldStringNull field_connect_string;
   private OrmDataFieldString field_db_usr;
   /// <summary>
   /// When written through db_pwdSecured this holds encrypted text. Writing through the db_pwd
   /// property or SetString("db_pwd") stores whatever text is given, without encrypting it.
   /// </summary>
   private OrmDataFieldStringNull field_db_pwd;
   private OrmDataFieldString field_status_uri;
   private OrmDataFieldString field_host_name;
   private OrmDataFieldString field_service_name;
   private OrmDataFieldString field_autor;
   private OrmDataFieldDateTime field_ts;
	//--------------- PROPERTIES ------------------
    private TaltatiaSecureString privateKey {
      // Each read calls TaltatiaData.GetString again with a fresh nestedSender and the identifier
      // "0", so nothing is cached on the row. NoInlining keeps this getter as a separate method
      // rather than letting it be merged into its callers.
      [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
      get => TaltatiaData.GetString(new nestedSender(), "0");
    }
    
    /// <summary>
    /// Fixed text used only by the db_pwdSecured setter to encrypt. It is the same for every row,
    /// unlike Salt.
    /// </summary>
    public string PublicKey => 
    "0x0602000000a40000525341310008000001000100f9769c8aeb9e3d4325805a27ae2735a0d1bd075f3cc4b15fab511f3fcedb1ea36abb93f0f379f228f8533170fce3b6d1f0ee1850245e20e82804f685aab367336dfcaf1495c760145bc4aaf9720f9c2eb42daf1e436ef902492478ca93ac17ed0b4236e77e7d15531070e334fb4f539ba493a5c2af55725b6e8c0e36802062ac4ff03d2000118a9b6e62ee21e712f9e6746a6ec0f230d2d33fe35a6fac2c6e5e1a77952f1c9314b602cc4682f646b122e9cd4b1731311a3b6c8708e83c11d71a99be660c869ab1f456973dbb129282555eb31f98c651e2f9d6294bdc0b8f597df1ae93f7bc3c478a7961b9d0591520dbd131b00c15145cecbbbb09d533dafde6";

    /// <summary>
    /// Salt is the row's server_id value, so it differs per row. Encryption and decryption are
    /// given the same salt only as long as server_id is not changed between writing and reading the
    /// password.
    /// </summary>
    public string Salt => field_server_id.Data;
    public string server_id {
      get { return field_server_id.Data; }
      set { field_server_id.Data = value; }
    }
   public string server_name {
      get { return field_server_name.Data; }
      set { field_server_name.Data = value; }
    }
   public int server_port {
      get { return field_server_port.Data; }
      set { field_server_port.Data = value; }
    }
   public string database_name {
      get { return field_database_name.Data; }
      set { field_database_name.Data = value; }
    }
   public bool encrypt_comm {
      get { return field_encrypt_comm.Data; }
      set { field_encrypt_comm.Data = value; }
    }
   public bool trust_server_cert {
      get { return field_trust_server_cert.Data; }
      set { field_trust_server_cert.Data = value; }
    }
   public string connect_string {
      get { return field_connect_string.Data; }
      set { field_connect_string.Data = value; }
    }
   public string db_usr {
      get { return field_db_usr.Data; }
      set { field_db_usr.Data = value; }
    }
   public string db_pwd {
      get { return field_db_pwd.Data; }
      set { field_db_pwd.Data = value; }
    }
    /// <summary>
    /// On each get, decrypts the stored db_pwd with the private key text, Salt and
    /// RSA2048_OAEP_SHA256, then wraps the plain result through ToTaltatiaSecure and a cast. The
    /// result is rebuilt on every read. The getter reads back what the setter wrote, so a change to
    /// the method or encoding styles in one direction needs the matching change in the other.
    /// </summary>
    public TaltatiaSecureString db_pwdSecured { 
        get { return (TaltatiaSecureString)TaltatiaSecureString.ToTaltatiaSecure( TaltatiaEncryption.DecryptAsymmetric(
            db_pwd, privateKey.FromSecure(), Salt, 
            TaltatiaEncryption.AsymmetricMethod.RSA2048_OAEP_SHA256, TaltatiaEncryption.BytesEncodingStyle.Base64, TaltatiaEncryption.BytesEncodingStyle.UTF16, TaltatiaEncryption.BytesEncodingStyle.Base64)); }
        // Takes the plain text out of the given secure string, encrypts it with PublicKey and
        // Salt, and stores the result in db_pwd. This goes through the db_pwd property, so it
        // replaces the same field that GetString("db_pwd") returns.
        set {db_pwd = TaltatiaEncryption.EncryptAsymmetric(value.FromSecure(), PublicKey, Salt, TaltatiaEncryption.AsymmetricMethod.RSA2048_OAEP_SHA256,
            TaltatiaEncryption.BytesEncodingStyle.UTF16, TaltatiaEncryption.BytesEncodingStyle.Hex, TaltatiaEncryption.BytesEncodingStyle.Base64); }
    }
   public string status_uri {
      get { return field_status_uri.Data; }
      set { field_status_uri.Data = value; }
    }
   public string host_name {
      get { return field_host_name.Data; }
      set { field_host_name.Data = value; }
    }
   public string service_name {
      get { return field_service_name.Data; }
      set { field_service_name.Data = value; }
    }
   public string autor {
      get { return field_autor.Data; }
      set { field_autor.Data = value; }
    }
   public DateTime ts {
      get { return field_ts.Data; }
      set { field_ts.Data = value; }
    }
	//--------------- constructor ------------------
   public orm_cfg_base(OrmTableDescriptor table) : base(table) {
    }
	//--------------- READ ------------------
    public override bool GetIsNull(string fieldName) {
      // Covers all fourteen columns, including the password and bool columns. An unknown or
      // differently cased name throws.
      return fieldName switch {
        "server_id" => field_server_id.IsNull,
        "server_name" => field_server_name.IsNull,
        "server_port" => field_server_port.IsNull,
        "database_name" => field_database_name.IsNull,
        "encrypt_comm" => field_encrypt_comm.IsNull,
        "trust_server_cert" => field_trust_server_cert.IsNull,
        "connect_string" => field_connect_string.IsNull,
        "db_usr" => field_db_usr.IsNull,
        "db_pwd" => field_db_pwd.IsNull,
        "status_uri" => field_status_uri.IsNull,
        "host_name" => field_host_name.IsNull,
        "service_name" => field_service_name.IsNull,
        "autor" => field_autor.IsNull,
        "ts" => field_ts.IsNull,
        _ => throw new ArgumentOutOfRangeException("fieldName","Field '{fieldName}' does not exist in table '{this.Table.TableName}'.")
      };
    }
    /// <summary>
    /// encrypt_comm and trust_server_cert are the only bool columns; any other name throws.
    /// </summary>
    public override bool GetBool(string fieldName) {
      return fieldName switch {
        "encrypt_comm" => field_encrypt_comm.Data,
        "trust_server_cert" => field_trust_server_cert.Data,
        _ => throw new ArgumentOutOfRangeException("fieldName", "Field '{fieldName}' Bool does not exist in table '{this.Table.TableName}'."),
      };
    }

    /// <summary>
    /// server_port is the only int column in this table, so every other name throws.
    /// </summary>
    public override int GetInt(string fieldName) {
      return fieldName switch {
        "server_port" => field_server_port.Data,
        _ => throw new ArgumentOutOfRangeException("fieldName", "Field '{fieldName}' Int does not exist in table '{this.Table.TableName}'."),
      };
    }
    /// <summary>
    /// No long or decimal columns exist here, so GetLong and GetDecimal throw for every name.
    /// </summary>
    public override long GetLong(string fieldName) {
      return fieldName switch {
        _ => throw new ArgumentOutOfRangeException("fieldName", "Field '{fieldName}' Long does not exist in table '{this.Table.TableName}'."),
      };
    }
    public override decimal GetDecimal(string fieldName) {
      return fieldName switch {
        _ => throw new ArgumentOutOfRangeException("fieldName", "Field '{fieldName}' Decimal does not exist in table '{this.Table.TableName}'."),
      };
    }
    public override DateTime GetDateTime(string fieldName) {
      return fieldName switch {
        "ts" => field_ts.Data,
        _ => throw new ArgumentOutOfRangeException("fieldName", "Field '{fieldName}' DateTime does not exist in table '{this.Table.TableName}'."),
      };
    }
    /// <summary>
    /// The "db_pwd" case returns the stored text exactly as held, not the decrypted password; use
    /// db_pwdSecured to get the plain value.
    /// </summary>
    public override string GetString(string fieldName) {
      return fieldName switch {
        "server_id" => field_server_id.Data,
        "server_name" => field_server_name.Data,
        "database_name" => field_database_name.Data,
        "connect_string" => field_connect_string.Data,
        "db_usr" => field_db_usr.Data,
        "db_pwd" => field_db_pwd.Data,
        "status_uri" => field_status_uri.Data,
        "host_name" => field_host_name.Data,
        "service_name" => field_service_name.Data,
        "autor" => field_autor.Data,
        _ => throw new ArgumentOutOfRangeException("fieldName", "Field '{fieldName}' String does not exist in table '{this.Table.TableName}'."),
      };
    }
	//--------------- WRITE ------------------
    public override void SetNull(string fieldName) {
        // Only the two nullable columns can be cleared, so SetNull("db_usr") throws even though it
        // is a string column.
        switch(fieldName) {
        case "connect_string" :{field_connect_string.SetNull();break;}
        case "db_pwd" :{field_db_pwd.SetNull();break;}
        default:{throw new ArgumentOutOfRangeException("fieldName","Field '{fieldName}' Null does not exist in table '{this.Table.TableName}'.");}
      }
    }
    public override void SetBool(string fieldName, bool val) {
        switch(fieldName) {
        // The two bool cases match GetBool's names, so a value written here reads back by the same
        // name.
        case "encrypt_comm" :{field_encrypt_comm.Data = val;break;}
        case "trust_server_cert" :{field_trust_server_cert.Data = val;break;}
        default:{throw new ArgumentOutOfRangeException("fieldName", "Field '{fieldName}' Bool does not exist in table '{this.Table.TableName}'.");}
      }
    }
    public override void SetInt(string fieldName, int val) {
        switch(fieldName) {
        // server_port is the only name accepted; an int sent to any other column throws.
        case "server_port" :{field_server_port.Data = val;break;}
        default:{throw new ArgumentOutOfRangeException("fieldName", "Field '{fieldName}' Int does not exist in table '{this.Table.TableName}'."); }
      }
    }
    public override void SetLong(string fieldName, long val) {
        switch(fieldName) {
        default:{throw new ArgumentOutOfRangeException("fieldName", "Field '{fieldName}' Long does not exist in table '{this.Table.TableName}'.");}
      }
    }
    public override void SetDecimal(string fieldName, decimal val) {
        switch(fieldName) {
        default:{throw new ArgumentOutOfRangeException("fieldName", "Field '{fieldName}' Decimal does not exist in table '{this.Table.TableName}'.");}
      }
    }
    public override void SetDateTime(string fieldName, DateTime val) {
        switch(fieldName) {
        // ts is the only writable DateTime column in this table.
        case "ts" :{field_ts.Data = val;break;}
        default:{throw new ArgumentOutOfRangeException("fieldName", "Field '{fieldName}' DateTime does not exist in table '{this.Table.TableName}'."); }
      }
    }
    public override void SetString(string fieldName, string val) {
        switch(fieldName) {
        case "server_id" :{field_server_id.Data = val;break;}
        case "server_name" :{field_server_name.Data = val;break;}
        case "database_name" :{field_database_name.Data = val;break;}
        case "connect_string" :{field_connect_string.Data = val;break;}
        case "db_usr" :{field_db_usr.Data = val;break;}
        // Stores val as given, with no encryption; a password meant to be decrypted later by
        // db_pwdSecured has to be written through that property instead.
        case "db_pwd" :{field_db_pwd.Data = val;break;}
        case "status_uri" :{field_status_uri.Data = val;break;}
        case "host_name" :{field_host_name.Data = val;break;}
        case "service_name" :{field_service_name.Data = val;break;}
        case "autor" :{field_autor.Data = val;break;}
        default:{throw new ArgumentOutOfRangeException("fieldName", "Field '{fieldName}' String does not exist in table '{this.Table.TableName}'."); }
      }
    }
	//--------------- KEY ------------------
    public override string GetKey() {
        // The key is server_id alone. This is the same value Salt returns, so every row's key also
        // serves as its password salt.
        return "" 
         + field_server_id.DataSqlString ;
    }
    /// <summary>
    /// An instance of this type is passed to TaltatiaData.GetString when the private key is fetched.
    /// Dummy has an empty body.
    /// </summary>
    private class nestedSender : ITaltatiaPassword {
      public void Dummy() {
      }

    }
}
