using System;

#nullable enable

namespace SyviRo.Utils;

public sealed class orm_ag_module_meltetix_wpatch : OrmDataRow
{
    private OrmDataFieldString field_agent_id;
    private OrmDataFieldInt field_instance_id;
    private OrmDataFieldBool field_validity;
    private OrmDataFieldBool field_imported;
    private OrmDataFieldString field_name;
    private OrmDataFieldString field_ds_id;
    private OrmDataFieldString field_service_name;
    private OrmDataFieldInt field_checking_time;
    private OrmDataFieldString field_webpatcher_debug;
    private OrmDataFieldString field_autor;
    private OrmDataFieldDateTime field_ts;

    public string agent_id
    {
        get => field_agent_id.Data;
        set => field_agent_id.Data = value;
    }

    public int instance_id
    {
        get => field_instance_id.Data;
        set => field_instance_id.Data = value;
    }

    public bool validity
    {
        get => field_validity.Data;
        set => field_validity.Data = value;
    }

    public bool imported
    {
        get => field_imported.Data;
        set => field_imported.Data = value;
    }

    public string name
    {
        get => field_name.Data;
        set => field_name.Data = value;
    }

    public string ds_id
    {
        get => field_ds_id.Data;
        set => field_ds_id.Data = value;
    }

    public string service_name
    {
        get => field_service_name.Data;
        set => field_service_name.Data = value;
    }

    public int checking_time
    {
        get => field_checking_time.Data;
        set => field_checking_time.Data = value;
    }

    public string webpatcher_debug
    {
        get => field_webpatcher_debug.Data;
        set => field_webpatcher_debug.Data = value;
    }

    public string autor
    {
        get => field_autor.Data;
        set => field_autor.Data = value;
    }

    public DateTime ts
    {
        get => field_ts.Data;
        set => field_ts.Data = value;
    }

    public orm_ag_module_meltetix_wpatch(OrmTableDescriptor table) : base(table)
    {
    }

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
            "service_name" => field_service_name.IsNull,
            "checking_time" => field_checking_time.IsNull,
            "webpatcher_debug" => field_webpatcher_debug.IsNull,
            "autor" => field_autor.IsNull,
            "ts" => field_ts.IsNull,
            _ => throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' does not exist in table '{this.Table.TableName}'.")
        };
    }

    public override bool GetBool(string fieldName)
    {
        return fieldName switch
        {
            "validity" => field_validity.Data,
            "imported" => field_imported.Data,
            _ => throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Bool does not exist in table '{this.Table.TableName}'.")
        };
    }

    public override int GetInt(string fieldName)
    {
        return fieldName switch
        {
            "instance_id" => field_instance_id.Data,
            "checking_time" => field_checking_time.Data,
            _ => throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Int does not exist in table '{this.Table.TableName}'.")
        };
    }

    public override long GetLong(string fieldName)
    {
        throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Long does not exist in table '{this.Table.TableName}'.");
    }

    public override decimal GetDecimal(string fieldName)
    {
        throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Decimal does not exist in table '{this.Table.TableName}'.");
    }

    public override DateTime GetDateTime(string fieldName)
    {
        return fieldName switch
        {
            "ts" => field_ts.Data,
            _ => throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' DateTime does not exist in table '{this.Table.TableName}'.")
        };
    }

    public override string GetString(string fieldName)
    {
        return fieldName switch
        {
            "agent_id" => field_agent_id.Data,
            "name" => field_name.Data,
            "ds_id" => field_ds_id.Data,
            "service_name" => field_service_name.Data,
            "webpatcher_debug" => field_webpatcher_debug.Data,
            "autor" => field_autor.Data,
            _ => throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' String does not exist in table '{this.Table.TableName}'.")
        };
    }

    public override void SetNull(string fieldName)
    {
        throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Null does not exist in table '{this.Table.TableName}'.");
    }

    public override void SetBool(string fieldName, bool val)
    {
        switch (fieldName)
        {
            case "validity":
                field_validity.Data = val;
                break;
            case "imported":
                field_imported.Data = val;
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Bool does not exist in table '{this.Table.TableName}'.");
        }
    }

    public override void SetInt(string fieldName, int val)
    {
        switch (fieldName)
        {
            case "instance_id":
                field_instance_id.Data = val;
                break;
            case "checking_time":
                field_checking_time.Data = val;
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Int does not exist in table '{this.Table.TableName}'.");
        }
    }

    public override void SetLong(string fieldName, long val)
    {
        throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Long does not exist in table '{this.Table.TableName}'.");
    }

    public override void SetDecimal(string fieldName, decimal val)
    {
        throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Decimal does not exist in table '{this.Table.TableName}'.");
    }

    public override void SetDateTime(string fieldName, DateTime val)
    {
        switch (fieldName)
        {
            case "ts":
                field_ts.Data = val;
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' DateTime does not exist in table '{this.Table.TableName}'.");
        }
    }

    public override void SetString(string fieldName, string val)
    {
        switch (fieldName)
        {
            case "agent_id":
                field_agent_id.Data = val;
                break;
            case "name":
                field_name.Data = val;
                break;
            case "ds_id":
                field_ds_id.Data = val;
                break;
            case "service_name":
                field_service_name.Data = val;
                break;
            case "webpatcher_debug":
                field_webpatcher_debug.Data = val;
                break;
            case "autor":
                field_autor.Data = val;
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' String does not exist in table '{this.Table.TableName}'.");
        }
    }

    public override string GetKey()
    {
        var result = field_agent_id.DataSqlString + "|" +
                    field_instance_id.DataSqlString;

        return result;
    }
}
