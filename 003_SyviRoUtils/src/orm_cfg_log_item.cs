/*
 * Maps one row of a per-log-key item table onto typed fields: server_id, log_key, a
 * LogMessageType, a LogMessageLevel, an author and a timestamp. Column values live in OrmDataField
 * objects that both the typed properties and the name-based GetX/SetX overrides of OrmDataRow use.
 * The two enum columns appear as enums through their properties and as raw ints through GetInt and
 * SetInt. Unlike the level, log_type is part of the row key, so rows with the same server and log
 * key are told apart by message type.
 */
using SyviRo.Utils.Logging;


namespace SyviRo.Utils
{
  public sealed class orm_cfg_log_item : OrmDataRow
  {
    private OrmDataFieldString field_server_id;
    public string server_id { get { return this.field_server_id.Data; } set { this.field_server_id.Data = value; } }
    private OrmDataFieldString field_log_key;
    public string log_key { get { return this.field_log_key.Data; } set { this.field_log_key.Data = value; } }
    /// <summary>
    /// Enum column that, unlike log_level, forms the third part of GetKey.
    /// </summary>
    private OrmDataFieldEnum field_log_type;
    public SyviRo.Utils.Logging.LogMessageType log_type
    {
      get { return this.field_log_type.GetData<SyviRo.Utils.Logging.LogMessageType>(); }
      set { this.field_log_type.SetData<SyviRo.Utils.Logging.LogMessageType>(value); }
    }
    /// <summary>
    /// Not part of the key, so a row's level can change without changing its key.
    /// </summary>
    private OrmDataFieldEnum field_log_level;
    public SyviRo.Utils.Logging.LogMessageLevel log_level
    {
      get { return this.field_log_level.GetData<SyviRo.Utils.Logging.LogMessageLevel>(); }
      set { this.field_log_level.SetData<SyviRo.Utils.Logging.LogMessageLevel>(value); }
    }
    private OrmDataFieldString field_autor;
    public string autor { get { return this.field_autor.Data; } set { this.field_autor.Data = value; } }
    private OrmDataFieldDateTime field_ts;
    public System.DateTime ts { get { return this.field_ts.Data; } set { this.field_ts.Data = value; } }

    /// <summary>
    /// Only hands the table descriptor to OrmDataRow; no field value is assigned here.
    /// </summary>
    public orm_cfg_log_item(OrmTableDescriptor table) : base(table) { }

    /// <summary>
    /// Covers all six columns of every type; an unknown name throws instead of returning false.
    /// </summary>
    public override bool GetIsNull(string fieldName)
    {
      switch (fieldName)
      {
        case "server_id": return this.field_server_id.IsNull;
        case "log_key": return this.field_log_key.IsNull;
        case "log_type": return this.field_log_type.IsNull;
        case "log_level": return this.field_log_level.IsNull;
        case "autor": return this.field_autor.IsNull;
        case "ts": return this.field_ts.IsNull;
        default: throw new System.ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' does not exist in table '{this.Table.TableName}'.");
      }
    }

    /// <summary>
    /// The row has no bool, long or decimal columns, so those getters throw for every name.
    /// </summary>
    public override bool GetBool(string fieldName)
    {
      throw new System.ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Bool does not exist in table '{this.Table.TableName}'.");
    }
    /// <summary>
    /// Returns the raw int Data of the enum fields; only the typed properties apply the
    /// LogMessageType and LogMessageLevel conversion.
    /// </summary>
    public override int GetInt(string fieldName)
    {
      switch (fieldName)
      {
        case "log_type": return this.field_log_type.Data;
        case "log_level": return this.field_log_level.Data;
        default: throw new System.ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Int does not exist in table '{this.Table.TableName}'.");
      }
    }
    public override long GetLong(string fieldName)
    {
      throw new System.ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Long does not exist in table '{this.Table.TableName}'.");
    }
    public override decimal GetDecimal(string fieldName)
    {
      throw new System.ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Decimal does not exist in table '{this.Table.TableName}'.");
    }
    public override System.DateTime GetDateTime(string fieldName)
    {
      switch (fieldName)
      {
        case "ts": return this.field_ts.Data;
        default: throw new System.ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' DateTime does not exist in table '{this.Table.TableName}'.");
      }
    }
    /// <summary>
    /// log_type and log_level cannot be read as strings by name, so asking for them here throws.
    /// </summary>
    public override string GetString(string fieldName)
    {
      switch (fieldName)
      {
        case "server_id": return this.field_server_id.Data;
        case "log_key": return this.field_log_key.Data;
        case "autor": return this.field_autor.Data;
        default: throw new System.ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' String does not exist in table '{this.Table.TableName}'.");
      }
    }

    /// <summary>
    /// There are no cases, so SetNull throws for every name, including real columns.
    /// </summary>
    public override void SetNull(string fieldName)
    {
      switch (fieldName)
      {
        default: throw new System.ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Null does not exist in table '{this.Table.TableName}'.");
      }
    }

    /// <summary>
    /// No bool columns; this setter throws for any name, as do the long and decimal setters below.
    /// </summary>
    public override void SetBool(string fieldName, bool val)
    {
      switch (fieldName)
      {
        default: throw new System.ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Bool does not exist in table '{this.Table.TableName}'.");
      }
    }
    /// <summary>
    /// Stores raw ints into the enum fields, bypassing SetData&lt;T&gt;; when read back through the
    /// properties they are converted by GetData&lt;T&gt;.
    /// </summary>
    public override void SetInt(string fieldName, int val)
    {
      switch (fieldName)
      {
        case "log_type": this.field_log_type.Data = val; break;
        case "log_level": this.field_log_level.Data = val; break;
        default: throw new System.ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Int does not exist in table '{this.Table.TableName}'.");
      }
    }
    public override void SetLong(string fieldName, long val)
    {
      switch (fieldName)
      {
        default: throw new System.ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Long does not exist in table '{this.Table.TableName}'.");
      }
    }
    public override void SetDecimal(string fieldName, decimal val)
    {
      switch (fieldName)
      {
        default: throw new System.ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Decimal does not exist in table '{this.Table.TableName}'.");
      }
    }
    public override void SetDateTime(string fieldName, System.DateTime val)
    {
      switch (fieldName)
      {
        case "ts": this.field_ts.Data = val; break;
        default: throw new System.ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' DateTime does not exist in table '{this.Table.TableName}'.");
      }
    }
    public override void SetString(string fieldName, string val)
    {
      switch (fieldName)
      {
        case "server_id": this.field_server_id.Data = val; break;
        case "log_key": this.field_log_key.Data = val; break;
        case "autor": this.field_autor.Data = val; break;
        default: throw new System.ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' String does not exist in table '{this.Table.TableName}'.");
      }
    }

    /// <summary>
    /// Joins the DataSqlString forms of server_id, log_key and log_type with '|', giving
    /// &lt;server_id&gt;|&lt;log_key&gt;|&lt;log_type&gt;. log_type appears in the form its enum
    /// field gives for SQL, and log_level, autor and ts are left out.
    /// </summary>
    public override string GetKey()
    {
      string key = this.field_server_id.DataSqlString
        + "|" + this.field_log_key.DataSqlString
        + "|" + this.field_log_type.DataSqlString
      ;
      return key;
    }
  }
}
