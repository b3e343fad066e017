using System;

#nullable enable

namespace SyviRo.Utils;

public sealed class orm_cfg_agent_modules : OrmDataRow
{
    private OrmDataFieldString field_server_id;
    private OrmDataFieldString field_module_name;
    private OrmDataFieldString field_module_guid;
    private OrmDataFieldString field_autor;
    private OrmDataFieldDateTime field_ts;

    public string server_id
    {
        get => field_server_id.Data;
        set => field_server_id.Data = value;
    }

    public string module_name
    {
        get => field_module_name.Data;
        set => field_module_name.Data = value;
    }

    public string module_guid
    {
        get => field_module_guid.Data;
        set => field_module_guid.Data = value;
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

    public orm_cfg_agent_modules(OrmTableDescriptor table) : base(table)
    {
    }

    public override bool GetIsNull(string fieldName)
    {
        return fieldName switch
        {
            "server_id" => field_server_id.IsNull,
            "module_name" => field_module_name.IsNull,
            "module_guid" => field_module_guid.IsNull,
            "autor" => field_autor.IsNull,
            "ts" => field_ts.IsNull,
            _ => throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' does not exist in table '{this.Table.TableName}'.")
        };
    }

    public override bool GetBool(string fieldName)
    {
        throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Bool does not exist in table '{this.Table.TableName}'.");
    }

    public override int GetInt(string fieldName)
    {
        throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Int does not exist in table '{this.Table.TableName}'.");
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
            "server_id" => field_server_id.Data,
            "module_name" => field_module_name.Data,
            "module_guid" => field_module_guid.Data,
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
        throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Bool does not exist in table '{this.Table.TableName}'.");
    }

    public override void SetInt(string fieldName, int val)
    {
        throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Int does not exist in table '{this.Table.TableName}'.");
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
            case "server_id":
                field_server_id.Data = val;
                break;
            case "module_name":
                field_module_name.Data = val;
                break;
            case "module_guid":
                field_module_guid.Data = val;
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
        var result = field_server_id.DataSqlString + "|" +
                    field_module_name.DataSqlString;

        return result;
    }
}
