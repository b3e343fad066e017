/*
 * Maps one row of an eleven-column table onto typed field objects and exposes each column twice:
 * as a strongly typed property and through the name-based Get/Set overrides of OrmDataRow. Both
 * routes read and write the Data of the same field object, so a value set by name is seen by the
 * property and the reverse. Name lookups are exact, case-sensitive string matches. A name that is
 * not a column of the requested type throws ArgumentOutOfRangeException, with fieldName as the
 * parameter name. GetKey joins agent_id and instance_id into the row key.
 */
using System;

namespace SyviRo.Utils;

public sealed class orm_ag_module_meltetix_mntrng : OrmDataRow
{
    /// <summary>
    /// String column that, together with the int instance_id, forms the row key built by GetKey.
    /// </summary>
    private OrmDataFieldString field_agent_id;
    private OrmDataFieldInt field_instance_id;
    /// <summary>
    /// validity and imported are the only two bool columns, so these are the only names GetBool and
    /// SetBool accept.
    /// </summary>
    private OrmDataFieldBool field_validity;
    private OrmDataFieldBool field_imported;
    private OrmDataFieldString field_name;
    private OrmDataFieldString field_ds_id;
    private OrmDataFieldString field_service_name;
    private OrmDataFieldInt field_checking_time;
    private OrmDataFieldString field_monitoring_debug;
    private OrmDataFieldString field_autor;
    /// <summary>
    /// The only DateTime column, so GetDateTime and SetDateTime accept the single name "ts".
    /// </summary>
    private OrmDataFieldDateTime field_ts;

    /// <summary>Gets or sets the 'agent_id' field.</summary>
    public string agent_id { get => field_agent_id.Data; set => field_agent_id.Data = value; }
    /// <summary>Gets or sets the 'instance_id' field.</summary>
    public int instance_id { get => field_instance_id.Data; set => field_instance_id.Data = value; }
    /// <summary>Gets or sets the 'validity' field.</summary>
    public bool validity { get => field_validity.Data; set => field_validity.Data = value; }
    /// <summary>Gets or sets the 'imported' field.</summary>
    public bool imported { get => field_imported.Data; set => field_imported.Data = value; }
    /// <summary>Gets or sets the 'name' field.</summary>
    public string name { get => field_name.Data; set => field_name.Data = value; }
    /// <summary>Gets or sets the 'ds_id' field.</summary>
    public string ds_id { get => field_ds_id.Data; set => field_ds_id.Data = value; }
    /// <summary>Gets or sets the 'service_name' field.</summary>
    public string service_name { get => field_service_name.Data; set => field_service_name.Data = value; }
    /// <summary>Gets or sets the 'checking_time' field.</summary>
    public int checking_time { get => field_checking_time.Data; set => field_checking_time.Data = value; }
    /// <summary>Gets or sets the 'monitoring_debug' field.</summary>
    public string monitoring_debug { get => field_monitoring_debug.Data; set => field_monitoring_debug.Data = value; }
    /// <summary>Gets or sets the 'autor' field.</summary>
    public string autor { get => field_autor.Data; set => field_autor.Data = value; }
    /// <summary>Gets or sets the 'ts' field.</summary>
    public DateTime ts { get => field_ts.Data; set => field_ts.Data = value; }

    /// <summary>
    /// Passes the table descriptor to the OrmDataRow base constructor and does nothing else here.
    /// </summary>
    public orm_ag_module_meltetix_mntrng(OrmTableDescriptor table) : base(table) {}

    /// <summary>
    /// Reports the null flag for any of the eleven columns, whatever its type. An unknown or
    /// differently cased name such as "Agent_Id" does not return true; it falls to the default arm
    /// and throws.
    /// </summary>
    public override bool GetIsNull(string fieldName) =>
        fieldName switch
        {
            "agent_id" => field_agent_id.IsNull,
            "instance_id" => field_instance_id.IsNull,
            "validity" => field_validity.IsNull,
            "imported" => field_imported.IsNull,
            "name" => field_name.IsNull,
            "ds_id" => field_ds_id.IsNull,
            "service_name" => field_service_name.IsNull,
            "checking_time" => field_checking_time.IsNull,
            "monitoring_debug" => field_monitoring_debug.IsNull,
            "autor" => field_autor.IsNull,
            "ts" => field_ts.IsNull,
            _ => throw new ArgumentOutOfRangeException(nameof(fieldName),
                "Field '{fieldName}' does not exist in table '{this.Table.TableName}'.")
        };

    /// <summary>
    /// Returns a bool column's Data without looking at its null flag. The type has to match:
    /// GetBool("instance_id") throws although instance_id exists, because that column is held as an
    /// int.
    /// </summary>
    public override bool GetBool(string fieldName) =>
        fieldName switch
        {
            "validity" => field_validity.Data,
            "imported" => field_imported.Data,
            _ => throw new ArgumentOutOfRangeException(nameof(fieldName),
                "Field '{fieldName}' Bool does not exist in table '{this.Table.TableName}'.")
        };

    /// <summary>
    /// Accepts instance_id and checking_time only; a bool or string column name throws just like an
    /// unknown one.
    /// </summary>
    public override int GetInt(string fieldName) =>
        fieldName switch
        {
            "instance_id" => field_instance_id.Data,
            "checking_time" => field_checking_time.Data,
            _ => throw new ArgumentOutOfRangeException(nameof(fieldName),
                "Field '{fieldName}' Int does not exist in table '{this.Table.TableName}'.")
        };

    /// <summary>
    /// No column is held as a long, so this throws for every name, and instance_id has to be read
    /// with GetInt instead.
    /// </summary>
    public override long GetLong(string fieldName) =>
        throw new ArgumentOutOfRangeException(nameof(fieldName),
            "Field '{fieldName}' Long does not exist in table '{this.Table.TableName}'.");

    public override decimal GetDecimal(string fieldName) =>
        throw new ArgumentOutOfRangeException(nameof(fieldName),
            "Field '{fieldName}' Decimal does not exist in table '{this.Table.TableName}'.");

    public override DateTime GetDateTime(string fieldName) =>
        fieldName switch
        {
            "ts" => field_ts.Data,
            _ => throw new ArgumentOutOfRangeException(nameof(fieldName),
                "Field '{fieldName}' DateTime does not exist in table '{this.Table.TableName}'.")
        };

    /// <summary>
    /// Returns one of the six string columns as stored in its field's Data, without consulting the
    /// null flag.
    /// </summary>
    public override string GetString(string fieldName) =>
        fieldName switch
        {
            "agent_id" => field_agent_id.Data,
            "name" => field_name.Data,
            "ds_id" => field_ds_id.Data,
            "service_name" => field_service_name.Data,
            "monitoring_debug" => field_monitoring_debug.Data,
            "autor" => field_autor.Data,
            _ => throw new ArgumentOutOfRangeException(nameof(fieldName),
                "Field '{fieldName}' String does not exist in table '{this.Table.TableName}'.")
        };

    /// <summary>
    /// Throws for every name, existing columns included, so no column can be marked null through
    /// this name-based call.
    /// </summary>
    public override void SetNull(string fieldName) =>
        throw new ArgumentOutOfRangeException(nameof(fieldName),
            "Field '{fieldName}' Null does not exist in table '{this.Table.TableName}'.");

    /// <summary>
    /// Writes validity or imported into the same field objects the properties use, so after
    /// SetBool("imported", true) the imported property returns true.
    /// </summary>
    public override void SetBool(string fieldName, bool val)
    {
        switch (fieldName)
        {
            case "validity": field_validity.Data = val; break;
            case "imported": field_imported.Data = val; break;
            // Unknown names and names of non-bool columns both end up here, and the throw happens
            // before any field is touched.
            default:
                throw new ArgumentOutOfRangeException(nameof(fieldName),
                    "Field '{fieldName}' Bool does not exist in table '{this.Table.TableName}'.");
        }
    }

    /// <summary>
    /// Writing instance_id changes the key. GetKey reads the field when called, so a key taken
    /// before the write no longer matches the row afterwards.
    /// </summary>
    public override void SetInt(string fieldName, int val)
    {
        switch (fieldName)
        {
            case "instance_id": field_instance_id.Data = val; break;
            case "checking_time": field_checking_time.Data = val; break;
            default:
                throw new ArgumentOutOfRangeException(nameof(fieldName),
                    "Field '{fieldName}' Int does not exist in table '{this.Table.TableName}'.");
        }
    }

    public override void SetLong(string fieldName, long val) =>
        throw new ArgumentOutOfRangeException(nameof(fieldName),
            "Field '{fieldName}' Long does not exist in table '{this.Table.TableName}'.");

    public override void SetDecimal(string fieldName, decimal val) =>
        throw new ArgumentOutOfRangeException(nameof(fieldName),
            "Field '{fieldName}' Decimal does not exist in table '{this.Table.TableName}'.");

    /// <summary>
    /// Only "ts" is accepted; any other name throws and nothing is written.
    /// </summary>
    public override void SetDateTime(string fieldName, DateTime val)
    {
        switch (fieldName)
        {
            case "ts": field_ts.Data = val; break;
            default:
                throw new ArgumentOutOfRangeException(nameof(fieldName),
                    "Field '{fieldName}' DateTime does not exist in table '{this.Table.TableName}'.");
        }
    }

    /// <summary>
    /// Writes one of the six string columns; setting agent_id changes the first part of what GetKey
    /// returns.
    /// </summary>
    public override void SetString(string fieldName, string val)
    {
        switch (fieldName)
        {
            case "agent_id": field_agent_id.Data = val; break;
            case "name": field_name.Data = val; break;
            case "ds_id": field_ds_id.Data = val; break;
            case "service_name": field_service_name.Data = val; break;
            case "monitoring_debug": field_monitoring_debug.Data = val; break;
            case "autor": field_autor.Data = val; break;
            default:
                throw new ArgumentOutOfRangeException(nameof(fieldName),
                    "Field '{fieldName}' String does not exist in table '{this.Table.TableName}'.");
        }
    }

    /// <summary>
    /// Joins the SQL text forms of agent_id and instance_id with a '|' between them, so rows with
    /// equal pairs give equal keys. The parts come from DataSqlString rather than Data, so the key
    /// reflects how each value is written as SQL. It is built fresh on every call.
    /// </summary>
    public override string GetKey() =>
        $"{field_agent_id.DataSqlString}|{field_instance_id.DataSqlString}";
}
