/*
 * Maps one row of a configuration table with eight columns onto typed field objects, and exposes
 * the columns both as named properties and through the by-name accessors of OrmDataRow. Each GetX
 * and SetX switches on the column name and answers only for columns whose field type matches X.
 * Any other name, or a real column asked for with the wrong type, throws
 * ArgumentOutOfRangeException. Seven columns are strings and ts is a DateTime, so the Bool, Int,
 * Long and Decimal accessors always throw. GetKey builds the row key from three of the string
 * columns.
 */
namespace SyviRo.Utils;

// -----------------------------------------------------------------------------
public sealed class orm_cfg_web_uri : OrmDataRow {
    /// <summary>
    /// Each column has a private field object that holds its value and null state; the public
    /// properties below read and write its Data directly.
    /// </summary>
    private OrmDataFieldString field_server_id;
    private OrmDataFieldString field_web_id;
    private OrmDataFieldString field_uri_prefix;
    private OrmDataFieldString field_server_thumbprint;
    private OrmDataFieldString field_web_client_name;
    /// <summary>
    /// only_firms is the one column held in a nullable field type, which is why SetNull accepts
    /// this name and no other.
    /// </summary>
    private OrmDataFieldStringNull field_only_firms;
    private OrmDataFieldString field_autor;
    private OrmDataFieldDateTime field_ts;

    public string server_id {
        get => field_server_id.Data;
        set => field_server_id.Data= value;
    }
    public string web_id {
        get => field_web_id.Data;
        set => field_web_id.Data= value;
    }
    public string uri_prefix {
        get => field_uri_prefix.Data;
        set => field_uri_prefix.Data= value;
    }
    public string server_thumbprint {
        get => field_server_thumbprint.Data;
        set => field_server_thumbprint.Data= value;
    }
    public string web_client_name {
        get => field_web_client_name.Data;
        set => field_web_client_name.Data= value;
    }
    public string only_firms {
        get => field_only_firms.Data;
        set => field_only_firms.Data= value;
    }
    public string autor {
        get => field_autor.Data;
        set => field_autor.Data= value;
    }
    public DateTime ts {
        get => field_ts.Data;
        set => field_ts.Data= value;
    }
    // -------------------------------------------------------------------------
    public orm_cfg_web_uri(OrmTableDescriptor table) : base(table) {
        
    }
    // -----------------------------------------------------------------------------
    public override bool GetIsNull(string fieldName) {
        // Matching is exact and case-sensitive, so "Server_id" falls through to the throwing arm
        // rather than matching server_id.
        return fieldName switch {
            "server_id" => field_server_id.IsNull,
            "web_id" => field_web_id.IsNull,
            "uri_prefix" => field_uri_prefix.IsNull,
            "server_thumbprint" => field_server_thumbprint.IsNull,
            "web_client_name" => field_web_client_name.IsNull,
            "only_firms" => field_only_firms.IsNull,
            "autor" => field_autor.IsNull,
            "ts" => field_ts.IsNull,
            _ => throw new ArgumentOutOfRangeException("fieldName", "Field '{fieldName}' does not exist in table '{this.Table.TableName}'."),
        };
    }
    public override bool GetBool(string fieldName) {
        // No column of this row is bool, so the switch has only the throwing arm; the same holds
        // for GetInt, GetLong and GetDecimal below.
        return fieldName switch {
            _ => throw new ArgumentOutOfRangeException("fieldName", "Field '{fieldName}' Bool does not exist in table '{this.Table.TableName}'."),
        };
    }
    public override int GetInt(string fieldName) {
        return fieldName switch {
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
	public override DateTime GetDateTime(string fieldName) {
        // ts is the only DateTime column, so it is the only name accepted here; asking for a
        // string column such as web_id also throws.
        return fieldName switch {
            "ts" => field_ts.Data,
            _ => throw new ArgumentOutOfRangeException("fieldName", "Field '{fieldName}' DateTime does not exist in table '{this.Table.TableName}'."),
        };
	}
    public override string GetString(string fieldName) {
        // ts is absent here, so GetString("ts") throws even though the column exists; callers must
        // use the getter that matches the column type.
        return fieldName switch {
            "server_id" => field_server_id.Data,
            "web_id" => field_web_id.Data,
            "uri_prefix" => field_uri_prefix.Data,
            "server_thumbprint" => field_server_thumbprint.Data,
            "web_client_name" => field_web_client_name.Data,
            "only_firms" => field_only_firms.Data,
            "autor" => field_autor.Data,
            _ => throw new ArgumentOutOfRangeException("fieldName", "Field '{fieldName}' String does not exist in table '{this.Table.TableName}'."),
        };
    }
    public override void SetNull(string fieldName) {
		// Only only_firms can be set to null; a non-nullable column name such as autor throws
		// here, just as an unknown name does.
		switch(fieldName) {
            case "only_firms": field_only_firms.SetNull(); return;
			default: throw new ArgumentOutOfRangeException("fieldName", "Field '{fieldName}' Null does not exist in table '{this.Table.TableName}'.");
		}
	}
	public override void SetBool(string fieldName, bool val) {
		// The setters mirror the getters: each one accepts only the columns of its own type.
		switch(fieldName) {
			default: throw new ArgumentOutOfRangeException("fieldName", "Field '{fieldName}' Bool does not exist in table '{this.Table.TableName}'.");
		}
	}
	public override void SetInt(string fieldName, int val) {
		switch(fieldName) {
			default: throw new ArgumentOutOfRangeException("fieldName", "Field '{fieldName}' Int does not exist in table '{this.Table.TableName}'.");
		}
	}
	public override void SetLong(string fieldName, long val) {
		switch(fieldName) {
			default: throw new ArgumentOutOfRangeException("fieldName", "Field '{fieldName}' Long does not exist in table '{this.Table.TableName}'.");
		}
	}
	public override void SetDecimal(string fieldName, decimal val) {
		switch(fieldName) {
			default: throw new ArgumentOutOfRangeException("fieldName", "Field '{fieldName}' Decimal does not exist in table '{this.Table.TableName}'.");
		}
	}
	public override void SetDateTime(string fieldName, DateTime val) {
		switch(fieldName) {
		    // The write goes straight into the field object, the same storage the ts property
		    // uses, so a value set here is seen through both.
		    case "ts": field_ts.Data = val; return;
			default: throw new ArgumentOutOfRangeException("fieldName", "Field '{fieldName}' DateTime does not exist in table '{this.Table.TableName}'.");
		}
	}
    public override void SetString(string fieldName, string val) {
        switch(fieldName) {
            case "server_id": field_server_id.Data = val; return;
            case "web_id": field_web_id.Data = val; return;
            case "uri_prefix": field_uri_prefix.Data = val; return;
            case "server_thumbprint": field_server_thumbprint.Data = val; return;
            case "web_client_name": field_web_client_name.Data = val; return;
            case "only_firms": field_only_firms.Data = val; return;
            case "autor": field_autor.Data = val; return;
            default: throw new ArgumentOutOfRangeException("fieldName", "Field '{fieldName}' String does not exist in table '{this.Table.TableName}'.");
        }
    }
    public override string GetKey() {
		// The key joins the SQL string forms of server_id, web_id and uri_prefix with '|', giving
		// three parts separated by two pipes; rows that agree on those three columns produce the
		// same key whatever their other columns hold.
		return field_server_id.DataSqlString + "|" + field_web_id.DataSqlString + "|" + field_uri_prefix.DataSqlString;
    }
}
