/*
 * Each column can be reached either through its property or through the name-based Get/Set
 * overrides, and both routes read and write the same field's Data. The name-based methods match
 * names exactly and case-sensitively. They throw ArgumentOutOfRangeException when the name is
 * unknown or the column has a different type. GetKey builds a text key from agent_id and
 * instance_id.
 */
using System;

namespace SyviRo.Utils;

/// <summary>
/// Typed row for the ag_module_agent_meltetix table, with one strongly typed field per column.
/// </summary>
public sealed class orm_ag_module_agent_meltetix : OrmDataRow
{
	// Column fields
	private OrmDataFieldString field_agent_id;
	/// <summary>
	/// The field type decides which typed accessor a column answers to: instance_id only through
	/// GetInt/SetInt, ts only through GetDateTime/SetDateTime, and the two bools only through
	/// GetBool/SetBool.
	/// </summary>
	private OrmDataFieldInt field_instance_id;
	private OrmDataFieldBool field_validity;
	private OrmDataFieldBool field_imported;
	private OrmDataFieldString field_name;
	private OrmDataFieldString field_ds_id;
	private OrmDataFieldString field_setting_order;
	/// <summary>
	/// description is the only nullable-typed field, and SetNull accepts only this column.
	/// </summary>
	private OrmDataFieldStringNull field_description;
	private OrmDataFieldString field_autor;
	private OrmDataFieldDateTime field_ts;
	
	// Public properties
	public string agent_id
	{
		// Properties forward straight to the field's Data and add no checks of their own.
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
	
	public string setting_order
	{
		get => field_setting_order.Data;
		set => field_setting_order.Data = value;
	}
	
	public string description
	{
		get => field_description.Data;
		set => field_description.Data = value;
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
	public orm_ag_module_agent_meltetix(OrmTableDescriptor table) : base(table) { }
	
	// Type-specific overrides
	public override bool GetIsNull(string fieldName)
	{
		// Covers all ten columns. The match is case-sensitive, so "Name" throws here even though
		// the descriptor's ColumnByName would find it.
		return fieldName switch
		{
			"agent_id" => field_agent_id.IsNull,
			"instance_id" => field_instance_id.IsNull,
			"validity" => field_validity.IsNull,
			"imported" => field_imported.IsNull,
			"name" => field_name.IsNull,
			"ds_id" => field_ds_id.IsNull,
			"setting_order" => field_setting_order.IsNull,
			"description" => field_description.IsNull,
			"autor" => field_autor.IsNull,
			"ts" => field_ts.IsNull,
			_ => throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' does not exist in table '{this.Table.TableName}'.")
		};
	}
	
	public override bool GetBool(string fieldName)
	{
		// Only validity and imported are bool; asking for instance_id here throws instead of
		// converting the value.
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
			_ => throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Int does not exist in table '{this.Table.TableName}'.")
		};
	}
	
	/// <summary>
	/// No long column exists, so every call throws; the same holds for GetDecimal, SetLong and
	/// SetDecimal.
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
			"setting_order" => field_setting_order.Data,
			"description" => field_description.Data,
			"autor" => field_autor.Data,
			_ => throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' String does not exist in table '{this.Table.TableName}'.")
		};
	}
	
	/// <summary>
	/// Clearing any other column, such as name, reaches the default branch and throws instead of
	/// storing a null, even though the column exists.
	/// </summary>
	public override void SetNull(string fieldName)
	{
		switch (fieldName)
		{
			case "description": field_description.SetNull(); break;
			default: throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Null does not exist in table '{this.Table.TableName}'.");
		}
	}
	
	/// <summary>
	/// The setters mirror the getters name for name, so a value written with SetString("name", ...)
	/// is read back by GetString("name") or by the name property.
	/// </summary>
	public override void SetBool(string fieldName, bool val)
	{
		switch (fieldName)
		{
			case "validity": field_validity.Data = val; break;
			case "imported": field_imported.Data = val; break;
			default: throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Bool does not exist in table '{this.Table.TableName}'.");
		}
	}
	
	public override void SetInt(string fieldName, int val)
	{
		switch (fieldName)
		{
			// The int is stored as given; no range check happens here.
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
	
	public override void SetString(string fieldName, string val)
	{
		switch (fieldName)
		{
			case "agent_id": field_agent_id.Data = val; break;
			case "name": field_name.Data = val; break;
			case "ds_id": field_ds_id.Data = val; break;
			case "setting_order": field_setting_order.Data = val; break;
			// description can be set as text here or cleared through SetNull, while the other five
			// string columns can only take text.
			case "description": field_description.Data = val; break;
			case "autor": field_autor.Data = val; break;
			default: throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' String does not exist in table '{this.Table.TableName}'.");
		}
	}
	
	/// <summary>
	/// Joins the SQL-string forms of agent_id and instance_id with a pipe, giving the agent_id
	/// text, then '|', then the instance_id text. Rows with equal pairs give equal keys whatever
	/// their other columns hold.
	/// </summary>
	public override string GetKey()
	{
		var result = $"{field_agent_id.DataSqlString}|{field_instance_id.DataSqlString}";
		return result;
	}
}
