/*
 * Holds one row of a seventeen-column table in typed field objects, reachable both through
 * strongly typed properties and through the name-based Get/Set overrides of OrmDataRow. Those
 * overrides switch on the exact column name and work on the same field objects as the properties.
 * Compared with orm_ag_module_meltetix_mntrng, it keeps the same first eight columns plus autor
 * and ts, drops monitoring_debug, and adds port, openssl_path, meltetix_licence, bs_debug and
 * three more bool flags. Generic code working by name therefore finds the shared columns under
 * identical names in both. GetKey again joins agent_id and instance_id with '|'.
 */
using System;

namespace SyviRo.Utils;

public sealed class orm_ag_module_meltetix_t_bs : OrmDataRow
{
    /// <summary>
    /// Key column together with instance_id; both feed GetKey.
    /// </summary>
    private OrmDataFieldString field_agent_id;
    private OrmDataFieldInt field_instance_id;
    private OrmDataFieldBool field_validity;
    private OrmDataFieldBool field_imported;
    private OrmDataFieldString field_name;
    private OrmDataFieldString field_ds_id;
    private OrmDataFieldString field_service_name;
    private OrmDataFieldInt field_checking_time;
    /// <summary>
    /// Third int column beside instance_id and checking_time; this class applies no range check to
    /// it.
    /// </summary>
    private OrmDataFieldInt field_port;
    /// <summary>
    /// openssl_path, meltetix_licence and bs_debug are string columns added here. With the five
    /// shared ones they give the eight names that GetString and SetString accept.
    /// </summary>
    private OrmDataFieldString field_openssl_path;
    private OrmDataFieldString field_meltetix_licence;
    private OrmDataFieldString field_bs_debug;
    /// <summary>
    /// sql_log, use_function_lock and use_lock join validity and imported as the five bool columns.
    /// Each is its own field, so setting one flag never changes another.
    /// </summary>
    private OrmDataFieldBool field_sql_log;
    private OrmDataFieldBool field_use_function_lock;
    private OrmDataFieldBool field_use_lock;
    private OrmDataFieldString field_autor;
    /// <summary>
    /// ts is the only DateTime column here as well.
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
    /// <summary>Gets or sets the 'port' field.</summary>
    public int port { get => field_port.Data; set => field_port.Data = value; }
    /// <summary>Gets or sets the 'openssl_path' field.</summary>
    public string openssl_path { get => field_openssl_path.Data; set => field_openssl_path.Data = value; }
    /// <summary>Gets or sets the 'meltetix_licence' field.</summary>
    public string meltetix_licence { get => field_meltetix_licence.Data; set => field_meltetix_licence.Data = value; }
    /// <summary>Gets or sets the 'bs_debug' field.</summary>
    public string bs_debug { get => field_bs_debug.Data; set => field_bs_debug.Data = value; }
    /// <summary>Gets or sets the 'sql_log' field.</summary>
    public bool sql_log { get => field_sql_log.Data; set => field_sql_log.Data = value; }
    /// <summary>Gets or sets the 'use_function_lock' field.</summary>
    public bool use_function_lock { get => field_use_function_lock.Data; set => field_use_function_lock.Data = value; }
    /// <summary>Gets or sets the 'use_lock' field.</summary>
    public bool use_lock { get => field_use_lock.Data; set => field_use_lock.Data = value; }
    /// <summary>Gets or sets the 'autor' field.</summary>
    public string autor { get => field_autor.Data; set => field_autor.Data = value; }
    /// <summary>Gets or sets the 'ts' field.</summary>
    public DateTime ts { get => field_ts.Data; set => field_ts.Data = value; }

    /// <summary>
    /// Hands the descriptor to the OrmDataRow base and does no other work.
    /// </summary>
    public orm_ag_module_meltetix_t_bs(OrmTableDescriptor table) : base(table) {}

    /// <summary>
    /// Covers all seventeen columns, whatever their type. It is the one name-based call that
    /// accepts every column, and an unknown name throws instead of returning a null flag.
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
            "port" => field_port.IsNull,
            "openssl_path" => field_openssl_path.IsNull,
            "meltetix_licence" => field_meltetix_licence.IsNull,
            "bs_debug" => field_bs_debug.IsNull,
            "sql_log" => field_sql_log.IsNull,
            "use_function_lock" => field_use_function_lock.IsNull,
            "use_lock" => field_use_lock.IsNull,
            "autor" => field_autor.IsNull,
            "ts" => field_ts.IsNull,
            _ => throw new ArgumentOutOfRangeException(nameof(fieldName),
                "Field '{fieldName}' does not exist in table '{this.Table.TableName}'.")
        };

    /// <summary>
    /// Accepts the five bool names only. The field's Data is returned as it stands and IsNull is
    /// not checked, so a caller that cares about nulls has to ask GetIsNull separately.
    /// </summary>
    public override bool GetBool(string fieldName) =>
        fieldName switch
        {
            "validity" => field_validity.Data,
            "imported" => field_imported.Data,
            "sql_log" => field_sql_log.Data,
            "use_function_lock" => field_use_function_lock.Data,
            "use_lock" => field_use_lock.Data,
            _ => throw new ArgumentOutOfRangeException(nameof(fieldName),
                "Field '{fieldName}' Bool does not exist in table '{this.Table.TableName}'.")
        };

    /// <summary>
    /// Returns instance_id, checking_time or port. Asking for port through GetLong instead throws,
    /// because no column is held as a long.
    /// </summary>
    public override int GetInt(string fieldName) =>
        fieldName switch
        {
            "instance_id" => field_instance_id.Data,
            "checking_time" => field_checking_time.Data,
            "port" => field_port.Data,
            _ => throw new ArgumentOutOfRangeException(nameof(fieldName),
                "Field '{fieldName}' Int does not exist in table '{this.Table.TableName}'.")
        };

    /// <summary>
    /// Always throws, because the row has no long column.
    /// </summary>
    public override long GetLong(string fieldName) =>
        throw new ArgumentOutOfRangeException(nameof(fieldName),
            "Field '{fieldName}' Long does not exist in table '{this.Table.TableName}'.");

    /// <summary>
    /// Always throws: the row has no decimal column, so numeric reads by name go through GetInt.
    /// </summary>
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
    /// Returns one of the eight string columns. The licence column is matched only as
    /// "meltetix_licence"; any other spelling falls to the default arm and throws.
    /// </summary>
    public override string GetString(string fieldName) =>
        fieldName switch
        {
            "agent_id" => field_agent_id.Data,
            "name" => field_name.Data,
            "ds_id" => field_ds_id.Data,
            "service_name" => field_service_name.Data,
            "openssl_path" => field_openssl_path.Data,
            "meltetix_licence" => field_meltetix_licence.Data,
            "bs_debug" => field_bs_debug.Data,
            "autor" => field_autor.Data,
            _ => throw new ArgumentOutOfRangeException(nameof(fieldName),
                "Field '{fieldName}' String does not exist in table '{this.Table.TableName}'.")
        };

    /// <summary>
    /// Throws for every name, so no column of this row can be set to null by name.
    /// </summary>
    public override void SetNull(string fieldName) =>
        throw new ArgumentOutOfRangeException(nameof(fieldName),
            "Field '{fieldName}' Null does not exist in table '{this.Table.TableName}'.");

    /// <summary>
    /// Writes one of the five bool columns by name into the same field object the matching property
    /// uses.
    /// </summary>
    public override void SetBool(string fieldName, bool val)
    {
        switch (fieldName)
        {
            case "validity": field_validity.Data = val; break;
            case "imported": field_imported.Data = val; break;
            case "sql_log": field_sql_log.Data = val; break;
            case "use_function_lock": field_use_function_lock.Data = val; break;
            case "use_lock": field_use_lock.Data = val; break;
            // A non-bool column name such as "port" also ends up here and throws before any field
            // is written.
            default:
                throw new ArgumentOutOfRangeException(nameof(fieldName),
                    "Field '{fieldName}' Bool does not exist in table '{this.Table.TableName}'.");
        }
    }

    /// <summary>
    /// Writes instance_id, checking_time or port. A new instance_id changes the second part of the
    /// key that GetKey returns from then on.
    /// </summary>
    public override void SetInt(string fieldName, int val)
    {
        switch (fieldName)
        {
            case "instance_id": field_instance_id.Data = val; break;
            case "checking_time": field_checking_time.Data = val; break;
            case "port": field_port.Data = val; break;
            default:
                throw new ArgumentOutOfRangeException(nameof(fieldName),
                    "Field '{fieldName}' Int does not exist in table '{this.Table.TableName}'.");
        }
    }

    /// <summary>
    /// Always throws; a port value must be written with SetInt.
    /// </summary>
    public override void SetLong(string fieldName, long val) =>
        throw new ArgumentOutOfRangeException(nameof(fieldName),
            "Field '{fieldName}' Long does not exist in table '{this.Table.TableName}'.");

    public override void SetDecimal(string fieldName, decimal val) =>
        throw new ArgumentOutOfRangeException(nameof(fieldName),
            "Field '{fieldName}' Decimal does not exist in table '{this.Table.TableName}'.");

    /// <summary>
    /// Accepts only "ts"; every other name throws.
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
    /// Writes one of the eight string columns; writing agent_id changes the first part of the key.
    /// </summary>
    public override void SetString(string fieldName, string val)
    {
        switch (fieldName)
        {
            case "agent_id": field_agent_id.Data = val; break;
            case "name": field_name.Data = val; break;
            case "ds_id": field_ds_id.Data = val; break;
            case "service_name": field_service_name.Data = val; break;
            case "openssl_path": field_openssl_path.Data = val; break;
            case "meltetix_licence": field_meltetix_licence.Data = val; break;
            case "bs_debug": field_bs_debug.Data = val; break;
            case "autor": field_autor.Data = val; break;
            default:
                throw new ArgumentOutOfRangeException(nameof(fieldName),
                    "Field '{fieldName}' String does not exist in table '{this.Table.TableName}'.");
        }
    }

    /// <summary>
    /// Builds the key at call time from the SQL text of agent_id and instance_id, with '|' between
    /// them. Two rows holding the same pair produce the same key, and the key follows any later
    /// change to either field.
    /// </summary>
    public override string GetKey() =>
        $"{field_agent_id.DataSqlString}|{field_instance_id.DataSqlString}";
}
