/*
 * Maps one row of a firm report style table onto typed fields: three key strings (server_id,
 * firm_id, name), three brush strings, an author string and a timestamp. Each column is held in a
 * private OrmDataField object. Its Data is reached both through a typed property and through the
 * name-based GetX/SetX overrides of OrmDataRow, so generic code can read and write the row by
 * column name. Name lookups are exact, case-sensitive string matches. A name that is not a column
 * of the requested type throws ArgumentOutOfRangeException. GetKey joins the three key columns
 * into one string that identifies the row.
 */
using SyviRo.Utils.Logging;


namespace SyviRo.Utils
{
  public sealed class orm_cfg_firm_rep_style : OrmDataRow
  {
    private OrmDataFieldString field_server_id;
    /// <summary>
    /// The property only passes through to the field's Data, so a write here and a write through
    /// SetString("server_id", ...) land in the same storage.
    /// </summary>
    public string server_id { get { return this.field_server_id.Data; } set { this.field_server_id.Data = value; } }
    /// <summary>
    /// Second of the three columns that GetKey joins.
    /// </summary>
    private OrmDataFieldString field_firm_id;
    public string firm_id { get { return this.field_firm_id.Data; } set { this.field_firm_id.Data = value; } }
    /// <summary>
    /// Third key column, which together with server_id and firm_id identifies the row.
    /// </summary>
    private OrmDataFieldString field_name;
    public string name { get { return this.field_name.Data; } set { this.field_name.Data = value; } }
    /// <summary>
    /// Brush values are kept as plain strings; nothing in this class parses or checks them.
    /// </summary>
    private OrmDataFieldString field_background_brush;
    public string background_brush { get { return this.field_background_brush.Data; } set { this.field_background_brush.Data = value; } }
    private OrmDataFieldString field_border_brush;
    public string border_brush { get { return this.field_border_brush.Data; } set { this.field_border_brush.Data = value; } }
    private OrmDataFieldString field_text_brush;
    public string text_brush { get { return this.field_text_brush.Data; } set { this.field_text_brush.Data = value; } }
    private OrmDataFieldString field_autor;
    public string autor { get { return this.field_autor.Data; } set { this.field_autor.Data = value; } }
    /// <summary>
    /// The only non-string column, so by name it is reachable only through GetDateTime and
    /// SetDateTime, not through GetString.
    /// </summary>
    private OrmDataFieldDateTime field_ts;
    public System.DateTime ts { get { return this.field_ts.Data; } set { this.field_ts.Data = value; } }

    /// <summary>
    /// Only hands the table descriptor to OrmDataRow; no field value is assigned here.
    /// </summary>
    public orm_cfg_firm_rep_style(OrmTableDescriptor table) : base(table) { }

    /// <summary>
    /// Covers all eight columns whatever their type, so it is the one getter that accepts every
    /// column name; an unknown name throws instead of returning false.
    /// </summary>
    public override bool GetIsNull(string fieldName)
    {
      switch (fieldName)
      {
        case "server_id": return this.field_server_id.IsNull;
        case "firm_id": return this.field_firm_id.IsNull;
        case "name": return this.field_name.IsNull;
        case "background_brush": return this.field_background_brush.IsNull;
        case "border_brush": return this.field_border_brush.IsNull;
        case "text_brush": return this.field_text_brush.IsNull;
        case "autor": return this.field_autor.IsNull;
        case "ts": return this.field_ts.IsNull;
        default: throw new System.ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' does not exist in table '{this.Table.TableName}'.");
      }
    }

    /// <summary>
    /// The row has no bool, int, long or decimal columns, so these four getters throw for every
    /// name without a switch.
    /// </summary>
    public override bool GetBool(string fieldName)
    {
      throw new System.ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Bool does not exist in table '{this.Table.TableName}'.");
    }
    public override int GetInt(string fieldName)
    {
      throw new System.ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Int does not exist in table '{this.Table.TableName}'.");
    }
    public override long GetLong(string fieldName)
    {
      throw new System.ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Long does not exist in table '{this.Table.TableName}'.");
    }
    public override decimal GetDecimal(string fieldName)
    {
      throw new System.ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Decimal does not exist in table '{this.Table.TableName}'.");
    }
    /// <summary>
    /// Only ts is a DateTime, so asking for a string column here, for example GetDateTime("name"),
    /// throws.
    /// </summary>
    public override System.DateTime GetDateTime(string fieldName)
    {
      switch (fieldName)
      {
        case "ts": return this.field_ts.Data;
        default: throw new System.ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' DateTime does not exist in table '{this.Table.TableName}'.");
      }
    }
    /// <summary>
    /// The seven string columns; ts is absent, so GetString("ts") throws instead of formatting the
    /// timestamp.
    /// </summary>
    public override string GetString(string fieldName)
    {
      switch (fieldName)
      {
        case "server_id": return this.field_server_id.Data;
        case "firm_id": return this.field_firm_id.Data;
        case "name": return this.field_name.Data;
        case "background_brush": return this.field_background_brush.Data;
        case "border_brush": return this.field_border_brush.Data;
        case "text_brush": return this.field_text_brush.Data;
        case "autor": return this.field_autor.Data;
        default: throw new System.ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' String does not exist in table '{this.Table.TableName}'.");
      }
    }

    /// <summary>
    /// There are no cases, so SetNull throws for every name, including real columns; no column can
    /// be made null by name through this row.
    /// </summary>
    public override void SetNull(string fieldName)
    {
      switch (fieldName)
      {
        default: throw new System.ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Null does not exist in table '{this.Table.TableName}'.");
      }
    }

    /// <summary>
    /// As with the getters, the bool, int, long and decimal setters have no matching columns and
    /// throw for any name.
    /// </summary>
    public override void SetBool(string fieldName, bool val)
    {
      switch (fieldName)
      {
        default: throw new System.ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Bool does not exist in table '{this.Table.TableName}'.");
      }
    }
    public override void SetInt(string fieldName, int val)
    {
      switch (fieldName)
      {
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
    /// <summary>
    /// Writes straight into the field's Data, which is the same storage the typed properties use.
    /// </summary>
    public override void SetString(string fieldName, string val)
    {
      switch (fieldName)
      {
        case "server_id": this.field_server_id.Data = val; break;
        case "firm_id": this.field_firm_id.Data = val; break;
        case "name": this.field_name.Data = val; break;
        case "background_brush": this.field_background_brush.Data = val; break;
        case "border_brush": this.field_border_brush.Data = val; break;
        case "text_brush": this.field_text_brush.Data = val; break;
        case "autor": this.field_autor.Data = val; break;
        default: throw new System.ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' String does not exist in table '{this.Table.TableName}'.");
      }
    }

    /// <summary>
    /// Joins the DataSqlString forms of server_id, firm_id and name with '|', giving
    /// &lt;server_id&gt;|&lt;firm_id&gt;|&lt;name&gt;. Brushes, autor and ts are left out, so
    /// editing them keeps the key, and two rows with the same three key values produce equal keys.
    /// </summary>
    public override string GetKey()
    {
      string key = this.field_server_id.DataSqlString
        + "|" + this.field_firm_id.DataSqlString
        + "|" + this.field_name.DataSqlString
      ;
      return key;
    }
  }
}
