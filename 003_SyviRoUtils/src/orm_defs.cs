/*
 * Defines four row types, one per table, each holding its columns in typed OrmDataField objects
 * and deriving from OrmDataRow. Each row exposes its columns in two ways: as strongly typed
 * properties, and through name-based overrides (GetIsNull, GetX, SetX) that let generic code read
 * or write a column given only its string name. Every name-based accessor uses a switch over the
 * exact column names of its own class and type, and throws ArgumentOutOfRangeException for any
 * other name, so a caller must pick the accessor that matches the column's type. All four rows
 * build the same composite key from agent_id and instance_id in GetKey, and each takes its table
 * descriptor in the constructor and passes it to the base, which supplies the Table used in error
 * messages.
 */
using System;

using SyviRo.Utils;

namespace SyviRo.Utils {
//---------------------------------------------------------------------orm_ag_module_eetcz
public sealed class orm_ag_module_eetcz : OrmDataRow {

	/// <summary>
	/// Every column follows the same pattern: a private typed field object holds the value, and a
	/// public property forwards get and set to its Data member. Adding a column therefore means
	/// adding the field, the property, a case in GetIsNull, and a case in the typed getter and
	/// setter that match its type; missing any of these makes name-based access to it throw.
	/// </summary>
	private OrmDataFieldString field_agent_id;
	public string agent_id {
		get { return field_agent_id.Data; }
		set { field_agent_id.Data = value; }
	}

	/// <summary>
	/// instance_id is the second half of the key built in GetKey, and is also reachable by name
	/// through GetInt and SetInt.
	/// </summary>
	private OrmDataFieldInt field_instance_id;
	public int instance_id {
		get { return field_instance_id.Data; }
		set { field_instance_id.Data = value; }
	}

	private OrmDataFieldBool field_validity;
	public bool validity {
		get { return field_validity.Data; }
		set { field_validity.Data = value; }
	}

	private OrmDataFieldBool field_imported;
	public bool imported {
		get { return field_imported.Data; }
		set { field_imported.Data = value; }
	}

	private OrmDataFieldString field_name;
	public string name {
		get { return field_name.Data; }
		set { field_name.Data = value; }
	}

	private OrmDataFieldString field_ds_id;
	public string ds_id {
		get { return field_ds_id.Data; }
		set { field_ds_id.Data = value; }
	}

	/// <summary>
	/// timer is one of only two int columns here, so GetInt and SetInt accept exactly "instance_id"
	/// and "timer".
	/// </summary>
	private OrmDataFieldInt field_timer;
	public int timer {
		get { return field_timer.Data; }
		set { field_timer.Data = value; }
	}

	private OrmDataFieldString field_autor;
	public string autor {
		get { return field_autor.Data; }
		set { field_autor.Data = value; }
	}

	/// <summary>
	/// ts is the only DateTime column in this row, so GetDateTime and SetDateTime recognise "ts"
	/// and no other name.
	/// </summary>
	private OrmDataFieldDateTime field_ts;
	public DateTime ts {
		get { return field_ts.Data; }
		set { field_ts.Data = value; }
	}

	/// <summary>
	/// The descriptor is handed to the base unchanged. The row adds no setup of its own.
	/// </summary>
	public orm_ag_module_eetcz(OrmTableDescriptor table) : base(table) { }

	/// <summary>
	/// Accepts every column name of this row, whatever its type, and reports the IsNull flag of the
	/// matching field object. Matching is an exact, case-sensitive string comparison, so "Timer" or
	/// " ts" falls through to the exception.
	/// </summary>
	public override bool GetIsNull(string fieldName) {
		switch (fieldName) {
			case "agent_id":
				return field_agent_id.IsNull;
			case "instance_id":
				return field_instance_id.IsNull;
			case "validity":
				return field_validity.IsNull;
			case "imported":
				return field_imported.IsNull;
			case "name":
				return field_name.IsNull;
			case "ds_id":
				return field_ds_id.IsNull;
			case "timer":
				return field_timer.IsNull;
			case "autor":
				return field_autor.IsNull;
			case "ts":
				return field_ts.IsNull;
			// Any name not listed above, including null or an empty string, ends here; the
			// exception's parameter name is "fieldName".
			default:
				throw new ArgumentOutOfRangeException("fieldName", "Field '{fieldName}' does not exist in table '{this.Table.TableName}'.");
		}
	}

	/// <summary>
	/// Typed getters only accept columns of their own type. For example, GetBool("name") throws
	/// even though "name" is a valid column, because name is a string field.
	/// </summary>
	public override bool GetBool(string fieldName) {
		switch (fieldName) {
			case "validity":
				return field_validity.Data;
			case "imported":
				return field_imported.Data;
			default:
				throw new ArgumentOutOfRangeException(
					"fieldName", "Field '{fieldName}' Bool does not exist in table '{this.Table.TableName}'.");
		}
	}

	/// <summary>
	/// Returns the Data of the int field chosen by name; a bool or string column name, such as
	/// "validity", throws here.
	/// </summary>
	public override int GetInt(string fieldName) {
		switch (fieldName) {
			case "instance_id":
				return field_instance_id.Data;
			case "timer":
				return field_timer.Data;
			default:
				throw new ArgumentOutOfRangeException(
					"fieldName", "Field '{fieldName}' Int does not exist in table '{this.Table.TableName}'.");
		}
	}

	/// <summary>
	/// This row has no long column, so every call throws, whatever name is passed.
	/// </summary>
	public override long GetLong(string fieldName) {
		throw new ArgumentOutOfRangeException(
			"fieldName", "Field '{fieldName}' Long does not exist in table '{this.Table.TableName}'.");
	}

	/// <summary>
	/// There is no decimal column either, so this override throws for every input.
	/// </summary>
	public override decimal GetDecimal(string fieldName) {
		throw new ArgumentOutOfRangeException(
			"fieldName", "Field '{fieldName}' Decimal does not exist in table '{this.Table.TableName}'.");
	}

	/// <summary>
	/// Only "ts" is recognised; passing any other name, including an existing column of another
	/// type, throws.
	/// </summary>
	public override DateTime GetDateTime(string fieldName) {
		switch (fieldName) {
			case "ts":
				return field_ts.Data;
			default:
				throw new ArgumentOutOfRangeException(
					"fieldName", "Field '{fieldName}' DateTime does not exist in table '{this.Table.TableName}'.");
		}
	}

	/// <summary>
	/// Four of the nine columns are strings: agent_id, name, ds_id and autor. Only those names
	/// reach a field here.
	/// </summary>
	public override string GetString(string fieldName) {
		switch (fieldName) {
			case "agent_id":
				return field_agent_id.Data;
			case "name":
				return field_name.Data;
			case "ds_id":
				return field_ds_id.Data;
			case "autor":
				return field_autor.Data;
			default:
				throw new ArgumentOutOfRangeException(
					"fieldName", "Field '{fieldName}' String does not exist in table '{this.Table.TableName}'.");
		}
	}

	/// <summary>
	/// The switch has no case branches at all, so every call throws, even for a valid column name.
	/// Name-based code cannot mark a column of this row as null through this method.
	/// </summary>
	public override void SetNull(string fieldName) {
		switch (fieldName) {
			default:
				throw new ArgumentOutOfRangeException(
					"fieldName", "Field '{fieldName}' Null does not exist in table '{this.Table.TableName}'.");
		}
	}

	/// <summary>
	/// Writes val into the matching bool field's Data. An unrecognised name throws before anything
	/// is assigned, so a failed call leaves the row unchanged.
	/// </summary>
	public override void SetBool(string fieldName, bool val) {
		switch (fieldName) {
			case "validity":
				field_validity.Data = val;
				return;
			case "imported":
				field_imported.Data = val;
				return;
			default:
				throw new ArgumentOutOfRangeException(
					"fieldName", "Field '{fieldName}' Bool does not exist in table '{this.Table.TableName}'.");
		}
	}

	/// <summary>
	/// Writes one of the two int columns by name. As with the other setters, a wrong type or
	/// unknown name throws without changing any field.
	/// </summary>
	public override void SetInt(string fieldName, int val) {
		switch (fieldName) {
			case "instance_id":
				field_instance_id.Data = val;
				return;
			case "timer":
				field_timer.Data = val;
				return;
			default:
				throw new ArgumentOutOfRangeException(
					"fieldName", "Field '{fieldName}' Int does not exist in table '{this.Table.TableName}'.");
		}
	}

	/// <summary>
	/// With no long column in this row, every call throws and val is ignored.
	/// </summary>
	public override void SetLong(string fieldName, long val) {
		throw new ArgumentOutOfRangeException(
			"fieldName", "Field '{fieldName}' Long does not exist in table '{this.Table.TableName}'.");
	}

	/// <summary>
	/// Every call throws because the row holds no decimal column.
	/// </summary>
	public override void SetDecimal(string fieldName, decimal val) {
		throw new ArgumentOutOfRangeException(
			"fieldName", "Field '{fieldName}' Decimal does not exist in table '{this.Table.TableName}'.");
	}

	/// <summary>
	/// Only "ts" can be written by name; every other name throws.
	/// </summary>
	public override void SetDateTime(string fieldName, DateTime val) {
		switch (fieldName) {
			case "ts":
				field_ts.Data = val;
				return;
			default:
				throw new ArgumentOutOfRangeException(
					"fieldName", "Field '{fieldName}' DateTime does not exist in table '{this.Table.TableName}'.");
		}
	}

	/// <summary>
	/// Dispatches to one of the four string fields; the value is stored as given, with no trimming
	/// or length check in this class.
	/// </summary>
	public override void SetString(string fieldName, string val) {
		switch (fieldName) {
			case "agent_id":
				field_agent_id.Data = val;
				return;
			case "name":
				field_name.Data = val;
				return;
			case "ds_id":
				field_ds_id.Data = val;
				return;
			case "autor":
				field_autor.Data = val;
				return;
			default:
				throw new ArgumentOutOfRangeException(
					"fieldName", "Field '{fieldName}' String does not exist in table '{this.Table.TableName}'.");
		}
	}

	/// <summary>
	/// Builds the row key by joining the SQL string renderings of agent_id and instance_id with a
	/// pipe. If those renderings are P and Q, the key is P|Q. The key depends only on these two
	/// columns, so rows that share both values produce equal keys.
	/// </summary>
	public override string GetKey() { return field_agent_id.DataSqlString + "|" + field_instance_id.DataSqlString; }
}
//---------------------------------------------------------------------orm_ag_module_eventmngr
public sealed class orm_ag_module_eventmngr : OrmDataRow {

	/// <summary>
	/// Same layout as the row above, with send_interval, from_address and from_display_name in
	/// place of timer, giving eleven columns.
	/// </summary>
	private OrmDataFieldString field_agent_id;
	public string agent_id {
		get { return field_agent_id.Data; }
		set { field_agent_id.Data = value; }
	}

	private OrmDataFieldInt field_instance_id;
	public int instance_id {
		get { return field_instance_id.Data; }
		set { field_instance_id.Data = value; }
	}

	private OrmDataFieldBool field_validity;
	public bool validity {
		get { return field_validity.Data; }
		set { field_validity.Data = value; }
	}

	private OrmDataFieldBool field_imported;
	public bool imported {
		get { return field_imported.Data; }
		set { field_imported.Data = value; }
	}

	private OrmDataFieldString field_name;
	public string name {
		get { return field_name.Data; }
		set { field_name.Data = value; }
	}

	private OrmDataFieldString field_ds_id;
	public string ds_id {
		get { return field_ds_id.Data; }
		set { field_ds_id.Data = value; }
	}

	/// <summary>
	/// send_interval takes the slot timer held in the previous row, so here the int accessors
	/// recognise "instance_id" and "send_interval".
	/// </summary>
	private OrmDataFieldInt field_send_interval;
	public int send_interval {
		get { return field_send_interval.Data; }
		set { field_send_interval.Data = value; }
	}

	/// <summary>
	/// from_address and from_display_name are string columns, so they are reached by name through
	/// GetString and SetString, not through any other typed accessor.
	/// </summary>
	private OrmDataFieldString field_from_address;
	public string from_address {
		get { return field_from_address.Data; }
		set { field_from_address.Data = value; }
	}

	private OrmDataFieldString field_from_display_name;
	public string from_display_name {
		get { return field_from_display_name.Data; }
		set { field_from_display_name.Data = value; }
	}

	private OrmDataFieldString field_autor;
	public string autor {
		get { return field_autor.Data; }
		set { field_autor.Data = value; }
	}

	private OrmDataFieldDateTime field_ts;
	public DateTime ts {
		get { return field_ts.Data; }
		set { field_ts.Data = value; }
	}

	public orm_ag_module_eventmngr(OrmTableDescriptor table) : base(table) { }

	/// <summary>
	/// Lists all eleven column names. Name-based code can query nullness for any of them, while
	/// value access goes through the accessor matching each column's type.
	/// </summary>
	public override bool GetIsNull(string fieldName) {
		switch (fieldName) {
			case "agent_id":
				return field_agent_id.IsNull;
			case "instance_id":
				return field_instance_id.IsNull;
			case "validity":
				return field_validity.IsNull;
			case "imported":
				return field_imported.IsNull;
			case "name":
				return field_name.IsNull;
			case "ds_id":
				return field_ds_id.IsNull;
			case "send_interval":
				return field_send_interval.IsNull;
			case "from_address":
				return field_from_address.IsNull;
			case "from_display_name":
				return field_from_display_name.IsNull;
			case "autor":
				return field_autor.IsNull;
			case "ts":
				return field_ts.IsNull;
			default:
				throw new ArgumentOutOfRangeException("fieldName", "Field '{fieldName}' does not exist in table '{this.Table.TableName}'.");
		}
	}

	public override bool GetBool(string fieldName) {
		switch (fieldName) {
			case "validity":
				return field_validity.Data;
			case "imported":
				return field_imported.Data;
			default:
				throw new ArgumentOutOfRangeException(
					"fieldName", "Field '{fieldName}' Bool does not exist in table '{this.Table.TableName}'.");
		}
	}

	/// <summary>
	/// Returns instance_id or send_interval; a name such as "timer" from the other row throws here,
	/// because each class checks only its own columns.
	/// </summary>
	public override int GetInt(string fieldName) {
		switch (fieldName) {
			case "instance_id":
				return field_instance_id.Data;
			case "send_interval":
				return field_send_interval.Data;
			default:
				throw new ArgumentOutOfRangeException(
					"fieldName", "Field '{fieldName}' Int does not exist in table '{this.Table.TableName}'.");
		}
	}

	public override long GetLong(string fieldName) {
		throw new ArgumentOutOfRangeException(
			"fieldName", "Field '{fieldName}' Long does not exist in table '{this.Table.TableName}'.");
	}

	public override decimal GetDecimal(string fieldName) {
		throw new ArgumentOutOfRangeException(
			"fieldName", "Field '{fieldName}' Decimal does not exist in table '{this.Table.TableName}'.");
	}

	public override DateTime GetDateTime(string fieldName) {
		switch (fieldName) {
			case "ts":
				return field_ts.Data;
			default:
				throw new ArgumentOutOfRangeException(
					"fieldName", "Field '{fieldName}' DateTime does not exist in table '{this.Table.TableName}'.");
		}
	}

	/// <summary>
	/// Six string columns are recognised here: agent_id, name, ds_id, from_address,
	/// from_display_name and autor.
	/// </summary>
	public override string GetString(string fieldName) {
		switch (fieldName) {
			case "agent_id":
				return field_agent_id.Data;
			case "name":
				return field_name.Data;
			case "ds_id":
				return field_ds_id.Data;
			case "from_address":
				return field_from_address.Data;
			case "from_display_name":
				return field_from_display_name.Data;
			case "autor":
				return field_autor.Data;
			default:
				throw new ArgumentOutOfRangeException(
					"fieldName", "Field '{fieldName}' String does not exist in table '{this.Table.TableName}'.");
		}
	}

	/// <summary>
	/// As in every row here, this switch contains only the default branch, so every name throws.
	/// </summary>
	public override void SetNull(string fieldName) {
		switch (fieldName) {
			default:
				throw new ArgumentOutOfRangeException(
					"fieldName", "Field '{fieldName}' Null does not exist in table '{this.Table.TableName}'.");
		}
	}

	public override void SetBool(string fieldName, bool val) {
		switch (fieldName) {
			case "validity":
				field_validity.Data = val;
				return;
			case "imported":
				field_imported.Data = val;
				return;
			default:
				throw new ArgumentOutOfRangeException(
					"fieldName", "Field '{fieldName}' Bool does not exist in table '{this.Table.TableName}'.");
		}
	}

	/// <summary>
	/// Writes instance_id or send_interval; any other name throws before a field is touched.
	/// </summary>
	public override void SetInt(string fieldName, int val) {
		switch (fieldName) {
			case "instance_id":
				field_instance_id.Data = val;
				return;
			case "send_interval":
				field_send_interval.Data = val;
				return;
			default:
				throw new ArgumentOutOfRangeException(
					"fieldName", "Field '{fieldName}' Int does not exist in table '{this.Table.TableName}'.");
		}
	}

	public override void SetLong(string fieldName, long val) {
		throw new ArgumentOutOfRangeException(
			"fieldName", "Field '{fieldName}' Long does not exist in table '{this.Table.TableName}'.");
	}

	public override void SetDecimal(string fieldName, decimal val) {
		throw new ArgumentOutOfRangeException(
			"fieldName", "Field '{fieldName}' Decimal does not exist in table '{this.Table.TableName}'.");
	}

	public override void SetDateTime(string fieldName, DateTime val) {
		switch (fieldName) {
			case "ts":
				field_ts.Data = val;
				return;
			default:
				throw new ArgumentOutOfRangeException(
					"fieldName", "Field '{fieldName}' DateTime does not exist in table '{this.Table.TableName}'.");
		}
	}

	/// <summary>
	/// Mirrors GetString case by case. Keeping the two switches in step means any string column
	/// that can be read by name can also be written.
	/// </summary>
	public override void SetString(string fieldName, string val) {
		switch (fieldName) {
			case "agent_id":
				field_agent_id.Data = val;
				return;
			case "name":
				field_name.Data = val;
				return;
			case "ds_id":
				field_ds_id.Data = val;
				return;
			case "from_address":
				field_from_address.Data = val;
				return;
			case "from_display_name":
				field_from_display_name.Data = val;
				return;
			case "autor":
				field_autor.Data = val;
				return;
			default:
				throw new ArgumentOutOfRangeException(
					"fieldName", "Field '{fieldName}' String does not exist in table '{this.Table.TableName}'.");
		}
	}

	/// <summary>
	/// Key construction is identical to the other rows: agent_id and instance_id joined by a pipe.
	/// </summary>
	public override string GetKey() { return field_agent_id.DataSqlString + "|" + field_instance_id.DataSqlString; }
}
//---------------------------------------------------------------------orm_ag_module_ext_ds
public sealed class orm_ag_module_ext_ds : OrmDataRow {

	/// <summary>
	/// Shares the first six columns with the rows above, then adds server_host, server_port and
	/// folder before autor and ts.
	/// </summary>
	private OrmDataFieldString field_agent_id;
	public string agent_id {
		get { return field_agent_id.Data; }
		set { field_agent_id.Data = value; }
	}

	private OrmDataFieldInt field_instance_id;
	public int instance_id {
		get { return field_instance_id.Data; }
		set { field_instance_id.Data = value; }
	}

	private OrmDataFieldBool field_validity;
	public bool validity {
		get { return field_validity.Data; }
		set { field_validity.Data = value; }
	}

	private OrmDataFieldBool field_imported;
	public bool imported {
		get { return field_imported.Data; }
		set { field_imported.Data = value; }
	}

	private OrmDataFieldString field_name;
	public string name {
		get { return field_name.Data; }
		set { field_name.Data = value; }
	}

	private OrmDataFieldString field_ds_id;
	public string ds_id {
		get { return field_ds_id.Data; }
		set { field_ds_id.Data = value; }
	}

	/// <summary>
	/// server_host is a string column, handled by the string accessors.
	/// </summary>
	private OrmDataFieldString field_server_host;
	public string server_host {
		get { return field_server_host.Data; }
		set { field_server_host.Data = value; }
	}

	/// <summary>
	/// server_port is an int column, so it joins instance_id in GetInt and SetInt.
	/// </summary>
	private OrmDataFieldInt field_server_port;
	public int server_port {
		get { return field_server_port.Data; }
		set { field_server_port.Data = value; }
	}

	private OrmDataFieldString field_folder;
	public string folder {
		get { return field_folder.Data; }
		set { field_folder.Data = value; }
	}

	private OrmDataFieldString field_autor;
	public string autor {
		get { return field_autor.Data; }
		set { field_autor.Data = value; }
	}

	private OrmDataFieldDateTime field_ts;
	public DateTime ts {
		get { return field_ts.Data; }
		set { field_ts.Data = value; }
	}

	public orm_ag_module_ext_ds(OrmTableDescriptor table) : base(table) { }

	/// <summary>
	/// Covers all eleven columns of this row; any name from the other classes that is not also a
	/// column here, such as "timer", throws.
	/// </summary>
	public override bool GetIsNull(string fieldName) {
		switch (fieldName) {
			case "agent_id":
				return field_agent_id.IsNull;
			case "instance_id":
				return field_instance_id.IsNull;
			case "validity":
				return field_validity.IsNull;
			case "imported":
				return field_imported.IsNull;
			case "name":
				return field_name.IsNull;
			case "ds_id":
				return field_ds_id.IsNull;
			case "server_host":
				return field_server_host.IsNull;
			case "server_port":
				return field_server_port.IsNull;
			case "folder":
				return field_folder.IsNull;
			case "autor":
				return field_autor.IsNull;
			case "ts":
				return field_ts.IsNull;
			default:
				throw new ArgumentOutOfRangeException("fieldName", "Field '{fieldName}' does not exist in table '{this.Table.TableName}'.");
		}
	}

	public override bool GetBool(string fieldName) {
		switch (fieldName) {
			case "validity":
				return field_validity.Data;
			case "imported":
				return field_imported.Data;
			default:
				throw new ArgumentOutOfRangeException(
					"fieldName", "Field '{fieldName}' Bool does not exist in table '{this.Table.TableName}'.");
		}
	}

	/// <summary>
	/// Int columns here are instance_id and server_port; every other name throws.
	/// </summary>
	public override int GetInt(string fieldName) {
		switch (fieldName) {
			case "instance_id":
				return field_instance_id.Data;
			case "server_port":
				return field_server_port.Data;
			default:
				throw new ArgumentOutOfRangeException(
					"fieldName", "Field '{fieldName}' Int does not exist in table '{this.Table.TableName}'.");
		}
	}

	public override long GetLong(string fieldName) {
		throw new ArgumentOutOfRangeException(
			"fieldName", "Field '{fieldName}' Long does not exist in table '{this.Table.TableName}'.");
	}

	public override decimal GetDecimal(string fieldName) {
		throw new ArgumentOutOfRangeException(
			"fieldName", "Field '{fieldName}' Decimal does not exist in table '{this.Table.TableName}'.");
	}

	public override DateTime GetDateTime(string fieldName) {
		switch (fieldName) {
			case "ts":
				return field_ts.Data;
			default:
				throw new ArgumentOutOfRangeException(
					"fieldName", "Field '{fieldName}' DateTime does not exist in table '{this.Table.TableName}'.");
		}
	}

	/// <summary>
	/// Six string columns: agent_id, name, ds_id, server_host, folder and autor.
	/// </summary>
	public override string GetString(string fieldName) {
		switch (fieldName) {
			case "agent_id":
				return field_agent_id.Data;
			case "name":
				return field_name.Data;
			case "ds_id":
				return field_ds_id.Data;
			case "server_host":
				return field_server_host.Data;
			case "folder":
				return field_folder.Data;
			case "autor":
				return field_autor.Data;
			default:
				throw new ArgumentOutOfRangeException(
					"fieldName", "Field '{fieldName}' String does not exist in table '{this.Table.TableName}'.");
		}
	}

	/// <summary>
	/// Every call throws, so this row, like the others, offers no name-based way to null a column.
	/// </summary>
	public override void SetNull(string fieldName) {
		switch (fieldName) {
			default:
				throw new ArgumentOutOfRangeException(
					"fieldName", "Field '{fieldName}' Null does not exist in table '{this.Table.TableName}'.");
		}
	}

	public override void SetBool(string fieldName, bool val) {
		switch (fieldName) {
			case "validity":
				field_validity.Data = val;
				return;
			case "imported":
				field_imported.Data = val;
				return;
			default:
				throw new ArgumentOutOfRangeException(
					"fieldName", "Field '{fieldName}' Bool does not exist in table '{this.Table.TableName}'.");
		}
	}

	/// <summary>
	/// Updates one of the two int fields selected by name; any other name throws before assignment.
	/// </summary>
	public override void SetInt(string fieldName, int val) {
		switch (fieldName) {
			case "instance_id":
				field_instance_id.Data = val;
				return;
			case "server_port":
				field_server_port.Data = val;
				return;
			default:
				throw new ArgumentOutOfRangeException(
					"fieldName", "Field '{fieldName}' Int does not exist in table '{this.Table.TableName}'.");
		}
	}

	public override void SetLong(string fieldName, long val) {
		throw new ArgumentOutOfRangeException(
			"fieldName", "Field '{fieldName}' Long does not exist in table '{this.Table.TableName}'.");
	}

	public override void SetDecimal(string fieldName, decimal val) {
		throw new ArgumentOutOfRangeException(
			"fieldName", "Field '{fieldName}' Decimal does not exist in table '{this.Table.TableName}'.");
	}

	public override void SetDateTime(string fieldName, DateTime val) {
		switch (fieldName) {
			case "ts":
				field_ts.Data = val;
				return;
			default:
				throw new ArgumentOutOfRangeException(
					"fieldName", "Field '{fieldName}' DateTime does not exist in table '{this.Table.TableName}'.");
		}
	}

	/// <summary>
	/// Writes one of the six string columns. The cases match GetString, so round-tripping a value
	/// by name touches the same field.
	/// </summary>
	public override void SetString(string fieldName, string val) {
		switch (fieldName) {
			case "agent_id":
				field_agent_id.Data = val;
				return;
			case "name":
				field_name.Data = val;
				return;
			case "ds_id":
				field_ds_id.Data = val;
				return;
			case "server_host":
				field_server_host.Data = val;
				return;
			case "folder":
				field_folder.Data = val;
				return;
			case "autor":
				field_autor.Data = val;
				return;
			default:
				throw new ArgumentOutOfRangeException(
					"fieldName", "Field '{fieldName}' String does not exist in table '{this.Table.TableName}'.");
		}
	}

	/// <summary>
	/// Returns the same agent_id|instance_id key form as the other three rows.
	/// </summary>
	public override string GetKey() { return field_agent_id.DataSqlString + "|" + field_instance_id.DataSqlString; }
}
//---------------------------------------------------------------------orm_ag_module_ext_ds_ot
public sealed class orm_ag_module_ext_ds_ot : OrmDataRow {

	/// <summary>
	/// The widest row of the four, with thirteen columns: it extends the previous layout with
	/// max_size, dms_ws_address and timeout, and drops folder.
	/// </summary>
	private OrmDataFieldString field_agent_id;
	public string agent_id {
		get { return field_agent_id.Data; }
		set { field_agent_id.Data = value; }
	}

	private OrmDataFieldInt field_instance_id;
	public int instance_id {
		get { return field_instance_id.Data; }
		set { field_instance_id.Data = value; }
	}

	private OrmDataFieldBool field_validity;
	public bool validity {
		get { return field_validity.Data; }
		set { field_validity.Data = value; }
	}

	private OrmDataFieldBool field_imported;
	public bool imported {
		get { return field_imported.Data; }
		set { field_imported.Data = value; }
	}

	private OrmDataFieldString field_name;
	public string name {
		get { return field_name.Data; }
		set { field_name.Data = value; }
	}

	private OrmDataFieldString field_ds_id;
	public string ds_id {
		get { return field_ds_id.Data; }
		set { field_ds_id.Data = value; }
	}

	private OrmDataFieldString field_server_host;
	public string server_host {
		get { return field_server_host.Data; }
		set { field_server_host.Data = value; }
	}

	private OrmDataFieldInt field_server_port;
	public int server_port {
		get { return field_server_port.Data; }
		set { field_server_port.Data = value; }
	}

	/// <summary>
	/// max_size is an int column, reachable by name through GetInt and SetInt together with
	/// instance_id, server_port and timeout.
	/// </summary>
	private OrmDataFieldInt field_max_size;
	public int max_size {
		get { return field_max_size.Data; }
		set { field_max_size.Data = value; }
	}

	/// <summary>
	/// dms_ws_address is a string column handled by GetString and SetString.
	/// </summary>
	private OrmDataFieldString field_dms_ws_address;
	public string dms_ws_address {
		get { return field_dms_ws_address.Data; }
		set { field_dms_ws_address.Data = value; }
	}

	/// <summary>
	/// timeout is the fourth int column of this row.
	/// </summary>
	private OrmDataFieldInt field_timeout;
	public int timeout {
		get { return field_timeout.Data; }
		set { field_timeout.Data = value; }
	}

	private OrmDataFieldString field_autor;
	public string autor {
		get { return field_autor.Data; }
		set { field_autor.Data = value; }
	}

	private OrmDataFieldDateTime field_ts;
	public DateTime ts {
		get { return field_ts.Data; }
		set { field_ts.Data = value; }
	}

	public orm_ag_module_ext_ds_ot(OrmTableDescriptor table) : base(table) { }

	/// <summary>
	/// Recognises all thirteen column names. Nullness can be checked for each, but value access
	/// still needs the accessor of the right type.
	/// </summary>
	public override bool GetIsNull(string fieldName) {
		switch (fieldName) {
			case "agent_id":
				return field_agent_id.IsNull;
			case "instance_id":
				return field_instance_id.IsNull;
			case "validity":
				return field_validity.IsNull;
			case "imported":
				return field_imported.IsNull;
			case "name":
				return field_name.IsNull;
			case "ds_id":
				return field_ds_id.IsNull;
			case "server_host":
				return field_server_host.IsNull;
			case "server_port":
				return field_server_port.IsNull;
			case "max_size":
				return field_max_size.IsNull;
			case "dms_ws_address":
				return field_dms_ws_address.IsNull;
			case "timeout":
				return field_timeout.IsNull;
			case "autor":
				return field_autor.IsNull;
			case "ts":
				return field_ts.IsNull;
			default:
				throw new ArgumentOutOfRangeException("fieldName", "Field '{fieldName}' does not exist in table '{this.Table.TableName}'.");
		}
	}

	public override bool GetBool(string fieldName) {
		switch (fieldName) {
			case "validity":
				return field_validity.Data;
			case "imported":
				return field_imported.Data;
			default:
				throw new ArgumentOutOfRangeException(
					"fieldName", "Field '{fieldName}' Bool does not exist in table '{this.Table.TableName}'.");
		}
	}

	/// <summary>
	/// Four int columns are recognised here, more than in any other row: instance_id, server_port,
	/// max_size and timeout.
	/// </summary>
	public override int GetInt(string fieldName) {
		switch (fieldName) {
			case "instance_id":
				return field_instance_id.Data;
			case "server_port":
				return field_server_port.Data;
			case "max_size":
				return field_max_size.Data;
			case "timeout":
				return field_timeout.Data;
			default:
				throw new ArgumentOutOfRangeException(
					"fieldName", "Field '{fieldName}' Int does not exist in table '{this.Table.TableName}'.");
		}
	}

	public override long GetLong(string fieldName) {
		throw new ArgumentOutOfRangeException(
			"fieldName", "Field '{fieldName}' Long does not exist in table '{this.Table.TableName}'.");
	}

	public override decimal GetDecimal(string fieldName) {
		throw new ArgumentOutOfRangeException(
			"fieldName", "Field '{fieldName}' Decimal does not exist in table '{this.Table.TableName}'.");
	}

	public override DateTime GetDateTime(string fieldName) {
		switch (fieldName) {
			case "ts":
				return field_ts.Data;
			default:
				throw new ArgumentOutOfRangeException(
					"fieldName", "Field '{fieldName}' DateTime does not exist in table '{this.Table.TableName}'.");
		}
	}

	/// <summary>
	/// String names here are agent_id, name, ds_id, server_host, dms_ws_address and autor; "folder"
	/// is not a column of this row and throws.
	/// </summary>
	public override string GetString(string fieldName) {
		switch (fieldName) {
			case "agent_id":
				return field_agent_id.Data;
			case "name":
				return field_name.Data;
			case "ds_id":
				return field_ds_id.Data;
			case "server_host":
				return field_server_host.Data;
			case "dms_ws_address":
				return field_dms_ws_address.Data;
			case "autor":
				return field_autor.Data;
			default:
				throw new ArgumentOutOfRangeException(
					"fieldName", "Field '{fieldName}' String does not exist in table '{this.Table.TableName}'.");
		}
	}

	/// <summary>
	/// Only a default branch, so every call throws, for any name.
	/// </summary>
	public override void SetNull(string fieldName) {
		switch (fieldName) {
			default:
				throw new ArgumentOutOfRangeException(
					"fieldName", "Field '{fieldName}' Null does not exist in table '{this.Table.TableName}'.");
		}
	}

	public override void SetBool(string fieldName, bool val) {
		switch (fieldName) {
			case "validity":
				field_validity.Data = val;
				return;
			case "imported":
				field_imported.Data = val;
				return;
			default:
				throw new ArgumentOutOfRangeException(
					"fieldName", "Field '{fieldName}' Bool does not exist in table '{this.Table.TableName}'.");
		}
	}

	/// <summary>
	/// Writes one of the four int columns. For example, SetInt("timeout", 30) stores 30 in the
	/// timeout field, while SetInt("ts", 30) throws because ts is a DateTime column.
	/// </summary>
	public override void SetInt(string fieldName, int val) {
		switch (fieldName) {
			case "instance_id":
				field_instance_id.Data = val;
				return;
			case "server_port":
				field_server_port.Data = val;
				return;
			case "max_size":
				field_max_size.Data = val;
				return;
			case "timeout":
				field_timeout.Data = val;
				return;
			default:
				throw new ArgumentOutOfRangeException(
					"fieldName", "Field '{fieldName}' Int does not exist in table '{this.Table.TableName}'.");
		}
	}

	public override void SetLong(string fieldName, long val) {
		throw new ArgumentOutOfRangeException(
			"fieldName", "Field '{fieldName}' Long does not exist in table '{this.Table.TableName}'.");
	}

	public override void SetDecimal(string fieldName, decimal val) {
		throw new ArgumentOutOfRangeException(
			"fieldName", "Field '{fieldName}' Decimal does not exist in table '{this.Table.TableName}'.");
	}

	public override void SetDateTime(string fieldName, DateTime val) {
		switch (fieldName) {
			case "ts":
				field_ts.Data = val;
				return;
			default:
				throw new ArgumentOutOfRangeException(
					"fieldName", "Field '{fieldName}' DateTime does not exist in table '{this.Table.TableName}'.");
		}
	}

	/// <summary>
	/// Mirrors the six cases of GetString above; any other name throws without assignment.
	/// </summary>
	public override void SetString(string fieldName, string val) {
		switch (fieldName) {
			case "agent_id":
				field_agent_id.Data = val;
				return;
			case "name":
				field_name.Data = val;
				return;
			case "ds_id":
				field_ds_id.Data = val;
				return;
			case "server_host":
				field_server_host.Data = val;
				return;
			case "dms_ws_address":
				field_dms_ws_address.Data = val;
				return;
			case "autor":
				field_autor.Data = val;
				return;
			default:
				throw new ArgumentOutOfRangeException(
					"fieldName", "Field '{fieldName}' String does not exist in table '{this.Table.TableName}'.");
		}
	}

	/// <summary>
	/// Same composite key as the other rows, so code that groups or looks up rows by key handles
	/// all four types alike.
	/// </summary>
	public override string GetKey() { return field_agent_id.DataSqlString + "|" + field_instance_id.DataSqlString; }
}

}
