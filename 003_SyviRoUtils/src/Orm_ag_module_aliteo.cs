/*
 * Typed row for the ag_module_aliteo table. Each column has a field object, a property over that
 * field's Data, and entries in the name-based Get/Set overrides, which dispatch on exact,
 * case-sensitive column names. A name that is unknown, or that belongs to a column of another
 * type, raises ArgumentOutOfRangeException. Unlike the agent_meltetix row it has no nullable
 * column, so SetNull always throws. GetKey combines agent_id and instance_id into a text key.
 */
using System;

namespace SyviRo.Utils;

/// <summary>
/// OrmFactoryAgentModules builds this row under the key ag_module_aliteo and passes in the table
/// descriptor.
/// </summary>
public sealed class orm_ag_module_aliteo : OrmDataRow
{
	// Column fields
	private OrmDataFieldString field_agent_id;
	/// <summary>
	/// Types decide dispatch: the three bools go through GetBool/SetBool, instance_id through the
	/// int pair, ts through the DateTime pair and the six strings through GetString/SetString.
	/// </summary>
	private OrmDataFieldInt field_instance_id;
	private OrmDataFieldBool field_validity;
	private OrmDataFieldBool field_imported;
	private OrmDataFieldString field_name;
	private OrmDataFieldString field_ds_id;
	private OrmDataFieldString field_instance_name;
	private OrmDataFieldString field_error_email;
	/// <summary>
	/// detailed_log is a third bool, so GetBool and SetBool each have three cases here.
	/// </summary>
	private OrmDataFieldBool field_detailed_log;
	private OrmDataFieldString field_autor;
	private OrmDataFieldDateTime field_ts;
	
	// Public properties
	public string agent_id
	{
		// Each property reads and writes the same field the name-based methods use, so a value set
		// on error_email here is visible to GetString("error_email").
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
	
	public string instance_name
	{
		get => field_instance_name.Data;
		set => field_instance_name.Data = value;
	}
	
	public string error_email
	{
		get => field_error_email.Data;
		set => field_error_email.Data = value;
	}
	
	public bool detailed_log
	{
		get => field_detailed_log.Data;
		set => field_detailed_log.Data = value;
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
	
	// Constructor
	public orm_ag_module_aliteo(OrmTableDescriptor table) : base(table) { }
	
	// Type-specific overrides
	public override bool GetIsNull(string fieldName)
	{
		// Lists all eleven columns. A differently cased name such as "Autor" throws, because a
		// string switch matches ordinally.
		return fieldName switch
		{
			"agent_id" => field_agent_id.IsNull,
			"instance_id" => field_instance_id.IsNull,
			"validity" => field_validity.IsNull,
			"imported" => field_imported.IsNull,
			"name" => field_name.IsNull,
			"ds_id" => field_ds_id.IsNull,
			"instance_name" => field_instance_name.IsNull,
			"error_email" => field_error_email.IsNull,
			"detailed_log" => field_detailed_log.IsNull,
			"autor" => field_autor.IsNull,
			"ts" => field_ts.IsNull,
			_ => throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' does not exist in table '{this.Table.TableName}'.")
		};
	}
	
	/// <summary>
	/// Reading instance_id here throws; no conversion from int to bool is attempted.
	/// </summary>
	public override bool GetBool(string fieldName)
	{
		return fieldName switch
		{
			"validity" => field_validity.Data,
			"imported" => field_imported.Data,
			"detailed_log" => field_detailed_log.Data,
			_ => throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Bool does not exist in table '{this.Table.TableName}'.")
		};
	}
	
	public override int GetInt(string fieldName)
	{
		return fieldName switch
		{
			"instance_id" => field_instance_id.Data,
			_ => throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Int does not exist in table '{this.Table.TableName}'.")
		};
	}
	
	/// <summary>
	/// With no long or decimal columns, these four overrides throw for any name.
	/// </summary>
	public override long GetLong(string fieldName)
	{
		return fieldName switch
		{
			_ => throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Long does not exist in table '{this.Table.TableName}'.")
		};
	}
	
	public override decimal GetDecimal(string fieldName)
	{
		return fieldName switch
		{
			_ => throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Decimal does not exist in table '{this.Table.TableName}'.")
		};
	}
	
	/// <summary>
	/// ts is the only DateTime column; reading it through GetString throws.
	/// </summary>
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
			"instance_name" => field_instance_name.Data,
			"error_email" => field_error_email.Data,
			"autor" => field_autor.Data,
			_ => throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' String does not exist in table '{this.Table.TableName}'.")
		};
	}
	
	/// <summary>
	/// No column takes null by name: every call, even for an existing column, ends in the default
	/// branch and throws.
	/// </summary>
	public override void SetNull(string fieldName)
	{
		switch (fieldName)
		{
			default: throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Null does not exist in table '{this.Table.TableName}'.");
		}
	}
	
	public override void SetBool(string fieldName, bool val)
	{
		switch (fieldName)
		{
			case "validity": field_validity.Data = val; break;
			case "imported": field_imported.Data = val; break;
			case "detailed_log": field_detailed_log.Data = val; break;
			default: throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Bool does not exist in table '{this.Table.TableName}'.");
		}
	}
	
	public override void SetInt(string fieldName, int val)
	{
		switch (fieldName)
		{
			// instance_id accepts any int, and the value goes to the field unchanged.
			case "instance_id": field_instance_id.Data = (val); break;
			default: throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Int does not exist in table '{this.Table.TableName}'.");
		}
	}
	
	public override void SetLong(string fieldName, long val)
	{
		switch (fieldName)
		{
			default: throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Long does not exist in table '{this.Table.TableName}'.");
		}
	}
	
	public override void SetDecimal(string fieldName, decimal val)
	{
		switch (fieldName)
		{
			default: throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Decimal does not exist in table '{this.Table.TableName}'.");
		}
	}
	
	public override void SetDateTime(string fieldName, DateTime val)
	{
		switch (fieldName)
		{
			case "ts": field_ts.Data = val; break;
			default: throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' DateTime does not exist in table '{this.Table.TableName}'.");
		}
	}
	
	/// <summary>
	/// Only the six string columns are accepted; passing "validity" with a text value throws
	/// instead of parsing it.
	/// </summary>
	public override void SetString(string fieldName, string val)
	{
		switch (fieldName)
		{
			case "agent_id": field_agent_id.Data = val; break;
			case "name": field_name.Data = val; break;
			case "ds_id": field_ds_id.Data = val; break;
			case "instance_name": field_instance_name.Data = val; break;
			case "error_email": field_error_email.Data = val; break;
			case "autor": field_autor.Data = val; break;
			default: throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' String does not exist in table '{this.Table.TableName}'.");
		}
	}
	
	/// <summary>
	/// Follows the same shape as the agent_meltetix key: the DataSqlString of agent_id, a pipe,
	/// then the DataSqlString of instance_id. Two rows that differ only in name or ds_id produce
	/// the same key.
	/// </summary>
	public override string GetKey()
	{
		var result = $"{field_agent_id.DataSqlString}|{field_instance_id.DataSqlString}";
		return result;
	}
}
