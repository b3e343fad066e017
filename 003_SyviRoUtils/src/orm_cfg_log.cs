/*
 * Maps one row of a logging configuration table onto typed fields. The row is keyed by server_id
 * and log_key and also holds two log levels, a queue flag, two int settings, an author and a
 * timestamp. Each column lives in an OrmDataField object, and both the typed properties and the
 * name-based GetX/SetX overrides of OrmDataRow read and write its Data. The two level columns are
 * OrmDataFieldEnum. Their properties convert to and from LogMessageLevel, while GetInt and SetInt
 * expose the same stored value as a raw int. A name that does not match a column of the requested
 * type throws ArgumentOutOfRangeException.
 */
using SyviRo.Utils.Logging;


namespace SyviRo.Utils
{
  public sealed class orm_cfg_log : OrmDataRow
  {
    private OrmDataFieldString field_server_id;
    public string server_id { get { return this.field_server_id.Data; } set { this.field_server_id.Data = value; } }
    private OrmDataFieldString field_log_key;
    public string log_key { get { return this.field_log_key.Data; } set { this.field_log_key.Data = value; } }
    /// <summary>
    /// Enum-backed column: the property converts through GetData/SetData&lt;LogMessageLevel&gt;,
    /// but name-based access treats it as an int, so this property and GetInt("write_level") read
    /// the same stored value.
    /// </summary>
    private OrmDataFieldEnum field_write_level;
    public SyviRo.Utils.Logging.LogMessageLevel write_level
    {
      get { return this.field_write_level.GetData<SyviRo.Utils.Logging.LogMessageLevel>(); }
      set { this.field_write_level.SetData<SyviRo.Utils.Logging.LogMessageLevel>(value); }
    }
    /// <summary>
    /// Same dual enum and int access as write_level, on its own field.
    /// </summary>
    private OrmDataFieldEnum field_write_server_level;
    public SyviRo.Utils.Logging.LogMessageLevel write_server_level
    {
      get { return this.field_write_server_level.GetData<SyviRo.Utils.Logging.LogMessageLevel>(); }
      set { this.field_write_server_level.SetData<SyviRo.Utils.Logging.LogMessageLevel>(value); }
    }
    /// <summary>
    /// The only bool column, and so the only case in GetBool and SetBool.
    /// </summary>
    private OrmDataFieldBool field_log_use_queue;
    public bool log_use_queue { get { return this.field_log_use_queue.Data; } set { this.field_log_use_queue.Data = value; } }
    /// <summary>
    /// Plain int column; it shares GetInt and SetInt with the two enum columns.
    /// </summary>
    private OrmDataFieldInt field_upgrade_before_error;
    public int upgrade_before_error { get { return this.field_upgrade_before_error.Data; } set { this.field_upgrade_before_error.Data = value; } }
    private OrmDataFieldInt field_upgrade_after_error;
    public int upgrade_after_error { get { return this.field_upgrade_after_error.Data; } set { this.field_upgrade_after_error.Data = value; } }
    private OrmDataFieldString field_autor;
    public string autor { get { return this.field_autor.Data; } set { this.field_autor.Data = value; } }
    private OrmDataFieldDateTime field_ts;
    public System.DateTime ts { get { return this.field_ts.Data; } set { this.field_ts.Data = value; } }

    /// <summary>
    /// Only hands the table descriptor to OrmDataRow; no field value is assigned here.
    /// </summary>
    public orm_cfg_log(OrmTableDescriptor table) : base(table) { }

    /// <summary>
    /// Covers all nine columns of every type; an unknown name throws instead of returning false.
    /// </summary>
    public override bool GetIsNull(string fieldName)
    {
      switch (fieldName)
      {
        case "server_id": return this.field_server_id.IsNull;
        case "log_key": return this.field_log_key.IsNull;
        case "write_level": return this.field_write_level.IsNull;
        case "write_server_level": return this.field_write_server_level.IsNull;
        case "log_use_queue": return this.field_log_use_queue.IsNull;
        case "upgrade_before_error": return this.field_upgrade_before_error.IsNull;
        case "upgrade_after_error": return this.field_upgrade_after_error.IsNull;
        case "autor": return this.field_autor.IsNull;
        case "ts": return this.field_ts.IsNull;
        default: throw new System.ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' does not exist in table '{this.Table.TableName}'.");
      }
    }

    /// <summary>
    /// Only log_use_queue answers here, so GetBool on any other column, even an int one, throws.
    /// </summary>
    public override bool GetBool(string fieldName)
    {
      switch (fieldName)
      {
        case "log_use_queue": return this.field_log_use_queue.Data;
        default: throw new System.ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Bool does not exist in table '{this.Table.TableName}'.");
      }
    }
    /// <summary>
    /// The enum columns come back as their raw int Data, not converted to LogMessageLevel; the two
    /// plain int columns come back unchanged.
    /// </summary>
    public override int GetInt(string fieldName)
    {
      switch (fieldName)
      {
        case "write_level": return this.field_write_level.Data;
        case "write_server_level": return this.field_write_server_level.Data;
        case "upgrade_before_error": return this.field_upgrade_before_error.Data;
        case "upgrade_after_error": return this.field_upgrade_after_error.Data;
        default: throw new System.ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Int does not exist in table '{this.Table.TableName}'.");
      }
    }
    /// <summary>
    /// The row has no long or decimal columns, so both getters throw for every name.
    /// </summary>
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
    /// Only the three string columns answer here; level columns are not rendered as text, so
    /// GetString("write_level") throws.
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
    /// log_use_queue is the only column that SetBool accepts.
    /// </summary>
    public override void SetBool(string fieldName, bool val)
    {
      switch (fieldName)
      {
        case "log_use_queue": this.field_log_use_queue.Data = val; break;
        default: throw new System.ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Bool does not exist in table '{this.Table.TableName}'.");
      }
    }
    /// <summary>
    /// Stores the raw int into the enum fields without going through
    /// SetData&lt;LogMessageLevel&gt;; the property getter later converts whatever int was stored.
    /// </summary>
    public override void SetInt(string fieldName, int val)
    {
      switch (fieldName)
      {
        case "write_level": this.field_write_level.Data = val; break;
        case "write_server_level": this.field_write_server_level.Data = val; break;
        case "upgrade_before_error": this.field_upgrade_before_error.Data = val; break;
        case "upgrade_after_error": this.field_upgrade_after_error.Data = val; break;
        default: throw new System.ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Int does not exist in table '{this.Table.TableName}'.");
      }
    }
    /// <summary>
    /// The long and decimal setters have no matching columns and throw for any name.
    /// </summary>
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
    /// Joins the DataSqlString forms of server_id and log_key with '|', giving
    /// &lt;server_id&gt;|&lt;log_key&gt;. Levels, the queue flag, the int settings, autor and ts
    /// are not part of the key, so changing a setting leaves the row's key the same.
    /// </summary>
    public override string GetKey()
    {
      string key = this.field_server_id.DataSqlString
        + "|" + this.field_log_key.DataSqlString
      ;
      return key;
    }
  }
}
