using System;

#nullable enable

namespace SyviRo.Utils;

public sealed class orm_ag_module_meltetix_t_http : OrmDataRow
{
    private OrmDataFieldString field_agent_id;
    private OrmDataFieldInt field_instance_id;
    private OrmDataFieldBool field_validity;
    private OrmDataFieldBool field_imported;
    private OrmDataFieldString field_name;
    private OrmDataFieldString field_ds_id;
    private OrmDataFieldString field_service_name;
    private OrmDataFieldInt field_server_port;
    private OrmDataFieldBool field_use_https;
    private OrmDataFieldString field_meltetix_licence;
    private OrmDataFieldString field_log_type;
    private OrmDataFieldBool field_create_sql_log;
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

    public int server_port
    {
        get => field_server_port.Data;
        set => field_server_port.Data = value;
    }

    public bool use_https
    {
        get => field_use_https.Data;
        set => field_use_https.Data = value;
    }

    public string meltetix_licence
    {
        get => field_meltetix_licence.Data;
        set => field_meltetix_licence.Data = value;
    }

    public string log_type
    {
        get => field_log_type.Data;
        set => field_log_type.Data = value;
    }

    public bool create_sql_log
    {
        get => field_create_sql_log.Data;
        set => field_create_sql_log.Data = value;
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

    public orm_ag_module_meltetix_t_http(OrmTableDescriptor table) : base(table)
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
            "server_port" => field_server_port.IsNull,
            "use_https" => field_use_https.IsNull,
            "meltetix_licence" => field_meltetix_licence.IsNull,
            "log_type" => field_log_type.IsNull,
            "create_sql_log" => field_create_sql_log.IsNull,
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
            "use_https" => field_use_https.Data,
            "create_sql_log" => field_create_sql_log.Data,
            _ => throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Bool does not exist in table '{this.Table.TableName}'.")
        };
    }

    public override int GetInt(string fieldName)
    {
        return fieldName switch
        {
            "instance_id" => field_instance_id.Data,
            "server_port" => field_server_port.Data,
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
            "meltetix_licence" => field_meltetix_licence.Data,
            "log_type" => field_log_type.Data,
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
            case "use_https":
                field_use_https.Data = val;
                break;
            case "create_sql_log":
                field_create_sql_log.Data = val;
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
            case "server_port":
                field_server_port.Data = val;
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
            case "meltetix_licence":
                field_meltetix_licence.Data = val;
                break;
            case "log_type":
                field_log_type.Data = val;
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
