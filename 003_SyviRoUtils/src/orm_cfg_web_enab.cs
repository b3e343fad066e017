using System;

namespace SyviRo.Utils;

/// <summary>
/// Row of the allowed-address table for a web application: one row per server_id, web_id and
/// address. Every column here is required and non-nullable.
/// </summary>
public sealed class orm_cfg_web_enab : OrmDataRow
{
	// frm_base_constructor_nokeys
	public orm_cfg_web_enab(OrmTableDescriptor table) : base(table)
	{
	}

#pragma warning disable IDE1006
	private OrmDataFieldString field_server_id;
#pragma warning restore IDE1006
	/// <summary>Ключ Сервис</summary>
	public string server_id { get => field_server_id.Data; set => field_server_id.Data = value; }

#pragma warning disable IDE1006
	private OrmDataFieldString field_web_id;
#pragma warning restore IDE1006
	/// <summary>Ключ Web-приложение</summary>
	public string web_id { get => field_web_id.Data; set => field_web_id.Data = value; }

#pragma warning disable IDE1006
	private OrmDataFieldString field_address;
#pragma warning restore IDE1006
	/// <summary>Ключ Адрес сервисов WEB-приложения</summary>
	public string address { get => field_address.Data; set => field_address.Data = value; }

#pragma warning disable IDE1006
	private OrmDataFieldString field_autor;
#pragma warning restore IDE1006
	/// <summary>Автор записи</summary>
	public string autor { get => field_autor.Data; set => field_autor.Data = value; }

#pragma warning disable IDE1006
	private OrmDataFieldDateTime field_ts;
#pragma warning restore IDE1006
	/// <summary>Дата записи</summary>
	public System.DateTime ts { get => field_ts.Data; set => field_ts.Data = value; }

	/// <summary>Получить значение поля «IsNull»</summary>
	/// <param name="fieldName">Имя поля</param>
	/// <returns>Значение</returns>
	public override bool GetIsNull(string fieldName)
	{
		// All five columns are known here, so only unknown names throw.
		return fieldName switch {
			"server_id" => field_server_id.IsNull,
			"web_id" => field_web_id.IsNull,
			"address" => field_address.IsNull,
			"autor" => field_autor.IsNull,
			"ts" => field_ts.IsNull,
			_ => throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' does not exist in table '{this.Table.TableName}'."),
		};
	}
	/// <summary>Получить значение поля «Bool»</summary>
	/// <param name="fieldName">Имя поля</param>
	/// <returns>Значение</returns>
	public override bool GetBool(string fieldName)
	{
		// This table has no bool column, so every name throws.
		throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Bool does not exist in table '{this.Table.TableName}'.");
	}
	/// <summary>Получить значение поля «Int»</summary>
	/// <param name="fieldName">Имя поля</param>
	/// <returns>Значение</returns>
	public override int GetInt(string fieldName)
	{
		// This table has no int column, so every name throws.
		throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Int does not exist in table '{this.Table.TableName}'.");
	}
	/// <summary>Получить значение поля «Long»</summary>
	/// <param name="fieldName">Имя поля</param>
	/// <returns>Значение</returns>
	public override long GetLong(string fieldName)
	{
		// No long column exists.
		throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Long does not exist in table '{this.Table.TableName}'.");
	}
	/// <summary>Получить значение поля «Decimal»</summary>
	/// <param name="fieldName">Имя поля</param>
	/// <returns>Значение</returns>
	public override decimal GetDecimal(string fieldName)
	{
		// No decimal column exists.
		throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Decimal does not exist in table '{this.Table.TableName}'.");
	}
	/// <summary>Получить значение поля «DateTime»</summary>
	/// <param name="fieldName">Имя поля</param>
	/// <returns>Значение</returns>
	public override System.DateTime GetDateTime(string fieldName)
	{
		// ts is the only DateTime column.
		return fieldName switch {
			"ts" => field_ts.Data,
			_ => throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' DateTime does not exist in table '{this.Table.TableName}'."),
		};
	}

	/// <summary>Получить значение поля «String»</summary>
	/// <param name="fieldName">Имя поля</param>
	/// <returns>Значение</returns>
	public override string GetString(string fieldName)
	{
		return fieldName switch {
			"server_id" => field_server_id.Data,
			"web_id" => field_web_id.Data,
			"address" => field_address.Data,
			"autor" => field_autor.Data,
			_ => throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' String does not exist in table '{this.Table.TableName}'."),
		};
	}

	/// <summary>Установить поле «Null»</summary>
	/// <param name="fieldName">Имя поля</param>
	public override void SetNull(string fieldName)
	{
		// No column of this table is nullable, so every name throws, including the key columns.
		throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Null does not exist in table '{this.Table.TableName}'.");
	}

	/// <summary>Install field data</summary>
	/// <param name="fieldName">Field name</param>
	/// <param name="val">Value</param>
	public override void SetBool(string fieldName, bool val)
	{
		// No bool column exists; every call throws.
		throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Bool does not exist in table '{this.Table.TableName}'.");
	}

	/// <summary>Install field data</summary>
	/// <param name="fieldName">Field name</param>
	/// <param name="val">Value</param>
	public override void SetInt(string fieldName, int val)
	{
		// No int column exists; every call throws.
		throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Int does not exist in table '{this.Table.TableName}'.");
	}

	/// <summary>Install field data</summary>
	/// <param name="fieldName">Field name</param>
	/// <param name="val">Value</param>
	public override void SetLong(string fieldName, long val)
	{
		throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Long does not exist in table '{this.Table.TableName}'.");
	}

	/// <summary>Install field data</summary>
	/// <param name="fieldName">Field name</param>
	/// <param name="val">Value</param>
	public override void SetDecimal(string fieldName, decimal val)
	{
		throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Decimal does not exist in table '{this.Table.TableName}'.");
	}

	/// <summary>Install field data</summary>
	/// <param name="fieldName">Field name</param>
	/// <param name="val">Value</param>
	public override void SetDateTime(string fieldName, System.DateTime val)
	{
		// ts is the only DateTime column that can be set by name.
		switch (fieldName) {
		case "ts":
			field_ts.Data = val;
			break;
		default:
			throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' DateTime does not exist in table '{this.Table.TableName}'.");
		}
	}

	/// <summary>Установить поле</summary>
	/// <param name="fieldName">Имя поля</param>
	/// <param name="val">Значение</param>
	public override void SetString(string fieldName, string val)
	{
		// Changing server_id, web_id or address here changes the row's key from GetKey.
		switch (fieldName) {
		case "server_id":
			field_server_id.Data = val;
			break;
		case "web_id":
			field_web_id.Data = val;
			break;
		case "address":
			field_address.Data = val;
			break;
		case "autor":
			field_autor.Data = val;
			break;
		default:
			throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' String does not exist in table '{this.Table.TableName}'.");
		}
	}

	/// <summary>Получить ключ в SQL формате</summary>
	/// <returns>Готовое значение для вставки в SQL запрос</returns>
	public override string GetKey()
	{
		// Three-part key of server_id, web_id and address, joined by "|" in that order. The first
		// two parts match the key of the related orm_cfg_web row, so one application can have many
		// address rows.
		return string.Concat(field_server_id.DataSqlString, "|", field_web_id.DataSqlString, "|", field_address.DataSqlString);
	}
}
