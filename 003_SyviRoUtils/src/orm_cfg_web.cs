/*
 * Maps one row of a web-application configuration table onto typed fields, and also exposes those
 * fields by column name for generic code. Each public property reads or writes one OrmData field
 * wrapper. The name-based Get and Set overrides route a column name through a switch to the same
 * wrappers, and they throw ArgumentOutOfRangeException for any name they do not list. The MCP API
 * key column holds ciphertext: mcp_api_keySecured encrypts with the fixed PublicKey and decrypts
 * with a key fetched from TaltatiaData, and both directions are salted with server_id. GetKey
 * joins server_id and web_id into the row key.
 */
using System;
using System.Runtime.CompilerServices;

namespace SyviRo.Utils;

/// <summary>
/// The column set is fixed by the fields declared below. A column added here needs a matching case
/// in each name-based switch that fits its type, or reading and writing it by name throws.
/// </summary>
public sealed class orm_cfg_web : OrmDataRow
{
	// frm_base_constructor_nokeys
	public orm_cfg_web(OrmTableDescriptor table) : base(table)
	{
	}

	/// <summary>
	/// Private key for mcp_api_keySecured; it is fetched from TaltatiaData on every read and never
	/// stored in a field of this row.
	/// </summary>
	private TaltatiaSecureString privateKey
	{
		// This attribute keeps the JIT from inlining the getter, so each read of privateKey stays
		// a separate call that runs TaltatiaData.GetString again.
		[MethodImpl(MethodImplOptions.NoInlining)]
		get
		{
			// The nestedSender instance is passed as the ITaltatiaPassword argument of the lookup.
			return TaltatiaData.GetString(new nestedSender(), "0");
		}
	}

	/// <summary>
	/// Exists only to be passed to TaltatiaData.GetString as an ITaltatiaPassword; it holds no state.
	/// </summary>
	private class nestedSender : ITaltatiaPassword
	{
		/// <summary>
		/// The body is empty, and nothing in this row calls it.
		/// </summary>
		public void Dummy()
		{
		}
	}

	/// <summary>
	/// Returns the same value on every call. Only the mcp_api_keySecured setter uses it, to
	/// encrypt. The getter decrypts with privateKey instead, so this value and the key fetched by
	/// privateKey must match for a written key to read back.
	/// </summary>
	public string PublicKey
	{
		get
		{
			// This literal is identical for every row. Changing it affects only values encrypted
			// afterwards, because stored ciphertexts are read with privateKey, not with this
			// string.
			return "0x0602000000a40000525341310008000001000100b5a13e7661965694a5517973792cc8001d12971793ff5db6a0ff4aaeae00ad682fe3a6444b2bb473404c57ce32cfb8693e1f833158b62eed023f09ebc73353ba159befb41b4dbf9a0e338a98c75a6ca22a94bad692d398b62d5ecf34305d9acbbf1dce96bd8e6f9fd655692a76b3e74f71b396e493ba827db16c35340b37f9d6b8bb3d256ec796ffd0d283ad16aa6a9a9ebfbdd18bc792d7484f5b8b1cf6d35dc76b9877bf6ef45a3047a275a6b0a74fc4d49a79f95779659103b1040a3a841c37c7aefa044788eb1abb5f3727dee43e9660b48225e359525d45a0f278808a244e1286a071e0a2ae519310ec09b4fdec2552f9d1cbf527c63dcd387eb61b2fdd";
		}
	}

	/// <summary>
	/// The salt has no storage of its own: it is the row's current server_id, which is also the
	/// first part of GetKey.
	/// </summary>
	public string Salt
	{
		get
		{
			// Read at call time. If server_id changes after mcp_api_keySecured was set, the getter
			// passes a different salt than the setter did. So set server_id before the secured key
			// and leave it unchanged while the key is stored.
			return field_server_id.Data;
		}
	}

#pragma warning disable IDE1006
	/// <summary>
	/// A non-null string column. It is the first key part and doubles as the salt for the MCP API
	/// key, and SetNull rejects its name.
	/// </summary>
	private OrmDataFieldString field_server_id;
#pragma warning restore IDE1006
	/// <summary>Ключ Сервис</summary>
	public string server_id { get => field_server_id.Data; set => field_server_id.Data = value; }

#pragma warning disable IDE1006
	/// <summary>
	/// The second key part. It is a non-null string column, and SetNull rejects its name.
	/// </summary>
	private OrmDataFieldString field_web_id;
#pragma warning restore IDE1006
	/// <summary>Ключ Web-приложение</summary>
	public string web_id { get => field_web_id.Data; set => field_web_id.Data = value; }

#pragma warning disable IDE1006
	/// <summary>
	/// An enum column held as an int. The web_type property converts through GetData and SetData,
	/// while GetInt and SetInt read and write the raw number.
	/// </summary>
	private OrmDataFieldEnum field_web_type;
#pragma warning restore IDE1006
	/// <summary>Перечисление «Тип web-приложения»</summary>
	public TaltatiaServerWebTypeEnum web_type { get => field_web_type.GetData<TaltatiaServerWebTypeEnum>(); set => field_web_type.SetData<TaltatiaServerWebTypeEnum>(value); }

#pragma warning disable IDE1006
	/// <summary>
	/// Same int-backed handling as field_web_type, here typed as TaltatiaServerWebAppLoginType by
	/// the property.
	/// </summary>
	private OrmDataFieldEnum field_login_type;
#pragma warning restore IDE1006
	/// <summary>Перечисление "Тип входа в web приложение как Пользователя(по карте) или можно стартовать от имени компьютера "</summary>
	public TaltatiaServerWebAppLoginType login_type { get => field_login_type.GetData<TaltatiaServerWebAppLoginType>(); set => field_login_type.SetData<TaltatiaServerWebAppLoginType>(value); }

#pragma warning disable IDE1006
	/// <summary>
	/// A non-null string column that is not part of GetKey, so changing it does not change the row
	/// key.
	/// </summary>
	private OrmDataFieldString field_firm_id;
#pragma warning restore IDE1006
	/// <summary>Заглушка для межрешёточного ключа</summary>
	public string firm_id { get => field_firm_id.Data; set => field_firm_id.Data = value; }

#pragma warning disable IDE1006
	/// <summary>
	/// A non-null string column, reached by name only through GetString and SetString.
	/// </summary>
	private OrmDataFieldString field_id_usr;
#pragma warning restore IDE1006
	/// <summary>User ID запуска для 'cfg_web_start'</summary>
	public string id_usr { get => field_id_usr.Data; set => field_id_usr.Data = value; }

#pragma warning disable IDE1006
	/// <summary>
	/// A bool column. By name it goes through GetBool and SetBool, and SetNull rejects it.
	/// </summary>
	private OrmDataFieldBool field_is_valid;
#pragma warning restore IDE1006
	/// <summary>Конфигурация валидна</summary>
	public bool is_valid { get => field_is_valid.Data; set => field_is_valid.Data = value; }

#pragma warning disable IDE1006
	/// <summary>
	/// A nullable string column, so unlike server_id, web_id, firm_id, id_usr and autor, its name
	/// is accepted by SetNull.
	/// </summary>
	private OrmDataFieldStringNull field_webdav_dir;
#pragma warning restore IDE1006
	/// <summary>Каталог для размещения WebApp, если НЕ Null, то включает WebDAV</summary>
	public string webdav_dir { get => field_webdav_dir.Data; set => field_webdav_dir.Data = value; }

#pragma warning disable IDE1006
	/// <summary>
	/// A bool flag, handled by name through the same GetBool and SetBool cases as the other flags.
	/// </summary>
	private OrmDataFieldBool field_is_test_mode;
#pragma warning restore IDE1006
	/// <summary>Включение режима тестирования (http://+:5001/ и https://+:5002/)</summary>
	public bool is_test_mode { get => field_is_test_mode.Data; set => field_is_test_mode.Data = value; }

#pragma warning disable IDE1006
	/// <summary>
	/// Read and written independently of field_debug_dir; nothing in this row ties the flag to the
	/// directory.
	/// </summary>
	private OrmDataFieldBool field_is_debug;
#pragma warning restore IDE1006
	/// <summary>Режим отладки</summary>
	public bool is_debug { get => field_is_debug.Data; set => field_is_debug.Data = value; }

#pragma warning disable IDE1006
	/// <summary>
	/// A nullable string column, so SetNull accepts its name.
	/// </summary>
	private OrmDataFieldStringNull field_debug_dir;
#pragma warning restore IDE1006
	/// <summary>Рабочий каталог для отладки</summary>
	public string debug_dir { get => field_debug_dir.Data; set => field_debug_dir.Data = value; }

#pragma warning disable IDE1006
	/// <summary>
	/// A bool flag. The row only stores it; nothing here acts on it.
	/// </summary>
	private OrmDataFieldBool field_code_editor;
#pragma warning restore IDE1006
	/// <summary>Запустить канал 'web_code_editor'</summary>
	public bool code_editor { get => field_code_editor.Data; set => field_code_editor.Data = value; }

#pragma warning disable IDE1006
	/// <summary>
	/// Kept apart from field_mcp_api_key. This row does not require a key to be present when the
	/// flag is true.
	/// </summary>
	private OrmDataFieldBool field_mcp;
#pragma warning restore IDE1006
	/// <summary>Включить MCP Сервер /mcp</summary>
	public bool mcp { get => field_mcp.Data; set => field_mcp.Data = value; }

#pragma warning disable IDE1006
	/// <summary>
	/// Holds the encrypted text written by mcp_api_keySecured. The plain mcp_api_key property and
	/// GetString/SetString read and write this stored text directly, with no encryption or
	/// decryption.
	/// </summary>
	private OrmDataFieldStringNull field_mcp_api_key;
#pragma warning restore IDE1006
	/// <summary>MCP Сервер API ключ для аутентификации</summary>
	public string mcp_api_key { get => field_mcp_api_key.Data; set => field_mcp_api_key.Data = value; }
	/// <summary>MCP Сервер API ключ для аутентификации</summary>
	public TaltatiaSecureString mcp_api_keySecured
	{
		// Decrypts the stored text with the private key from TaltatiaData and the current Salt,
		// then wraps the plain result in a TaltatiaSecureString. Each read fetches the private key
		// again, because privateKey is never cached.
		get
		{
			// privateKey is unwrapped with FromSecure before the call, because DecryptAsymmetric
			// receives it as a plain value.
			return TaltatiaSecureString.ToTaltatiaSecure(TaltatiaEncryption.DecryptAsymmetric(field_mcp_api_key.Data, TaltatiaSecureString.FromSecure(this.privateKey), this.Salt));
		}
		// Unwraps the secure value, encrypts it with PublicKey and the current Salt, and stores
		// only the ciphertext. The plain key is not kept in any field of this row.
		set
		{
			field_mcp_api_key.Data = TaltatiaEncryption.EncryptAsymmetric(TaltatiaSecureString.FromSecure(value), this.PublicKey, this.Salt);
		}
	}

#pragma warning disable IDE1006
	/// <summary>
	/// The first of the nullable HTTP header columns. Each header column through field_x_robots_tag
	/// accepts SetNull and is read by GetString and written by SetString.
	/// </summary>
	private OrmDataFieldStringNull field_x_content_type_opt;
#pragma warning restore IDE1006
	/// <summary>HTTP-заголовок X-Content-Type-Options</summary>
	public string x_content_type_opt { get => field_x_content_type_opt.Data; set => field_x_content_type_opt.Data = value; }

#pragma warning disable IDE1006
	/// <summary>
	/// The row stores the text as given; no header value is checked against the header's syntax
	/// here.
	/// </summary>
	private OrmDataFieldStringNull field_x_frame_options;
#pragma warning restore IDE1006
	/// <summary>HTTP-заголовок X-Frame-Options</summary>
	public string x_frame_options { get => field_x_frame_options.Data; set => field_x_frame_options.Data = value; }

#pragma warning disable IDE1006
	private OrmDataFieldStringNull field_x_xss_protection;
#pragma warning restore IDE1006
	/// <summary>HTTP-заголовок X-XSS-Protection</summary>
	public string x_xss_protection { get => field_x_xss_protection.Data; set => field_x_xss_protection.Data = value; }

#pragma warning disable IDE1006
	private OrmDataFieldStringNull field_x_perm_cross_dom;
#pragma warning restore IDE1006
	/// <summary>HTTP-заголовок X-Permitted-Cross-Domain-Policies</summary>
	public string x_perm_cross_dom { get => field_x_perm_cross_dom.Data; set => field_x_perm_cross_dom.Data = value; }

#pragma warning disable IDE1006
	private OrmDataFieldStringNull field_referer_policy;
#pragma warning restore IDE1006
	/// <summary>HTTP-заголовок Referrer-Policy</summary>
	public string referer_policy { get => field_referer_policy.Data; set => field_referer_policy.Data = value; }

#pragma warning disable IDE1006
	/// <summary>
	/// A nullable string like the other header columns. The value is whatever text was set, with no
	/// parsing in this row.
	/// </summary>
	private OrmDataFieldStringNull field_hsts;
#pragma warning restore IDE1006
	/// <summary>HTTP-Strict-Transport-Security</summary>
	public string hsts { get => field_hsts.Data; set => field_hsts.Data = value; }

#pragma warning disable IDE1006
	private OrmDataFieldStringNull field_x_download_opt;
#pragma warning restore IDE1006
	/// <summary>HTTP-заголовок X-Download-Options</summary>
	public string x_download_opt { get => field_x_download_opt.Data; set => field_x_download_opt.Data = value; }

#pragma warning disable IDE1006
	/// <summary>
	/// The setter stores any string; the example value in the summary is not applied here.
	/// </summary>
	private OrmDataFieldStringNull field_expect_ct;
#pragma warning restore IDE1006
	/// <summary>HTTP-заголовок Expect-CT: max-age=86400, enforce, report-uri="</summary>
	public string expect_ct { get => field_expect_ct.Data; set => field_expect_ct.Data = value; }

#pragma warning disable IDE1006
	private OrmDataFieldStringNull field_public_key_pins;
#pragma warning restore IDE1006
	/// <summary>HTTP-Public-Key-Pins</summary>
	public string public_key_pins { get => field_public_key_pins.Data; set => field_public_key_pins.Data = value; }

#pragma warning disable IDE1006
	/// <summary>
	/// Still read and written like the other headers. Its summary marking it as outdated has no
	/// effect in this row.
	/// </summary>
	private OrmDataFieldStringNull field_feature_policy;
#pragma warning restore IDE1006
	/// <summary>HTTP-Feature-Policy (устаревший)</summary>
	public string feature_policy { get => field_feature_policy.Data; set => field_feature_policy.Data = value; }

#pragma warning disable IDE1006
	private OrmDataFieldStringNull field_permissions_policy;
#pragma warning restore IDE1006
	/// <summary>HTTP-Permissions-Policy</summary>
	public string permissions_policy { get => field_permissions_policy.Data; set => field_permissions_policy.Data = value; }

#pragma warning disable IDE1006
	private OrmDataFieldStringNull field_x_robots_tag;
#pragma warning restore IDE1006
	/// <summary>HTTP-заголовок X-Robots-Tag</summary>
	public string x_robots_tag { get => field_x_robots_tag.Data; set => field_x_robots_tag.Data = value; }

#pragma warning disable IDE1006
	/// <summary>
	/// The setter accepts any string, so the fixed value described in the summary is not enforced
	/// by this row.
	/// </summary>
	private OrmDataFieldStringNull field_csp_up_insecure_req;
#pragma warning restore IDE1006
	/// <summary>CSP upgrade-insecure-requests; (Преобразовывать любые HTTP-запросы в запросы https) Если указывается, то всегда "'self'; block-all-mixed-content"</summary>
	public string csp_up_insecure_req { get => field_csp_up_insecure_req.Data; set => field_csp_up_insecure_req.Data = value; }

#pragma warning disable IDE1006
	/// <summary>
	/// The setter accepts any string; the fixed value described in the summary is not enforced
	/// here.
	/// </summary>
	private OrmDataFieldStringNull field_csp_form_action;
#pragma warning restore IDE1006
	/// <summary>CSP form-action 'self';Если не null, то всегда "'self'"</summary>
	public string csp_form_action { get => field_csp_form_action.Data; set => field_csp_form_action.Data = value; }

#pragma warning disable IDE1006
	/// <summary>
	/// The CSP columns from here through field_csp_frame_src are nullable strings, each stored as
	/// given without checking directive syntax.
	/// </summary>
	private OrmDataFieldStringNull field_csp_default_src;
#pragma warning restore IDE1006
	/// <summary>CSP default-src for manifest etc.</summary>
	public string csp_default_src { get => field_csp_default_src.Data; set => field_csp_default_src.Data = value; }

#pragma warning disable IDE1006
	private OrmDataFieldStringNull field_csp_manifest_src;
#pragma warning restore IDE1006
	/// <summary>CSP manifest-src</summary>
	public string csp_manifest_src { get => field_csp_manifest_src.Data; set => field_csp_manifest_src.Data = value; }

#pragma warning disable IDE1006
	private OrmDataFieldStringNull field_csp_script_src;
#pragma warning restore IDE1006
	/// <summary>CSP script-src</summary>
	public string csp_script_src { get => field_csp_script_src.Data; set => field_csp_script_src.Data = value; }

#pragma warning disable IDE1006
	private OrmDataFieldStringNull field_csp_style_src;
#pragma warning restore IDE1006
	/// <summary>CSP style-src</summary>
	public string csp_style_src { get => field_csp_style_src.Data; set => field_csp_style_src.Data = value; }

#pragma warning disable IDE1006
	private OrmDataFieldStringNull field_csp_connect_src;
#pragma warning restore IDE1006
	/// <summary>CSP connect-src</summary>
	public string csp_connect_src { get => field_csp_connect_src.Data; set => field_csp_connect_src.Data = value; }

#pragma warning disable IDE1006
	private OrmDataFieldStringNull field_csp_img_src;
#pragma warning restore IDE1006
	/// <summary>CSP img-src</summary>
	public string csp_img_src { get => field_csp_img_src.Data; set => field_csp_img_src.Data = value; }

#pragma warning disable IDE1006
	private OrmDataFieldStringNull field_csp_media_src;
#pragma warning restore IDE1006
	/// <summary>CSP media-src</summary>
	public string csp_media_src { get => field_csp_media_src.Data; set => field_csp_media_src.Data = value; }

#pragma warning disable IDE1006
	private OrmDataFieldStringNull field_csp_font_src;
#pragma warning restore IDE1006
	/// <summary>CSP font-src</summary>
	public string csp_font_src { get => field_csp_font_src.Data; set => field_csp_font_src.Data = value; }

#pragma warning disable IDE1006
	private OrmDataFieldStringNull field_csp_worker_src;
#pragma warning restore IDE1006
	/// <summary>CSP worker-src</summary>
	public string csp_worker_src { get => field_csp_worker_src.Data; set => field_csp_worker_src.Data = value; }

#pragma warning disable IDE1006
	private OrmDataFieldStringNull field_csp_frame_src;
#pragma warning restore IDE1006
	/// <summary>CSP frame-src</summary>
	public string csp_frame_src { get => field_csp_frame_src.Data; set => field_csp_frame_src.Data = value; }

#pragma warning disable IDE1006
	/// <summary>
	/// Stored like the other CSP columns. Setting it does not clear or override the separate csp_*
	/// columns in this row, so no precedence between them is applied here.
	/// </summary>
	private OrmDataFieldStringNull field_csp_next;
#pragma warning restore IDE1006
	/// <summary>Полный список заголовков Content-Security-Policy (если не null, то игнорировать все остальные [КРОМЕ OTHER HEADERS])</summary>
	public string csp_next { get => field_csp_next.Data; set => field_csp_next.Data = value; }

#pragma warning disable IDE1006
	/// <summary>
	/// A non-null string column; SetNull rejects its name.
	/// </summary>
	private OrmDataFieldString field_autor;
#pragma warning restore IDE1006
	/// <summary>Автор записи</summary>
	public string autor { get => field_autor.Data; set => field_autor.Data = value; }

#pragma warning disable IDE1006
	/// <summary>
	/// The only DateTime column, so GetDateTime and SetDateTime each have just this one case.
	/// </summary>
	private OrmDataFieldDateTime field_ts;
#pragma warning restore IDE1006
	/// <summary>Дата записи</summary>
	public System.DateTime ts { get => field_ts.Data; set => field_ts.Data = value; }

	/// <summary>Получить значение поля «IsNull»</summary>
	/// <param name="fieldName">Имя поля</param>
	/// <returns>Значение</returns>
	public override bool GetIsNull(string fieldName)
	{
		// Covers every column of the row, including the non-null ones, so a name can be valid here
		// even when SetNull rejects it. A null or unknown fieldName matches no constant and falls
		// to the throwing arm.
		return fieldName switch {
			"server_id" => field_server_id.IsNull,
			"web_id" => field_web_id.IsNull,
			"web_type" => field_web_type.IsNull,
			"login_type" => field_login_type.IsNull,
			"firm_id" => field_firm_id.IsNull,
			"id_usr" => field_id_usr.IsNull,
			"is_valid" => field_is_valid.IsNull,
			"webdav_dir" => field_webdav_dir.IsNull,
			"is_test_mode" => field_is_test_mode.IsNull,
			"is_debug" => field_is_debug.IsNull,
			"debug_dir" => field_debug_dir.IsNull,
			"code_editor" => field_code_editor.IsNull,
			"mcp" => field_mcp.IsNull,
			"mcp_api_key" => field_mcp_api_key.IsNull,
			"x_content_type_opt" => field_x_content_type_opt.IsNull,
			"x_frame_options" => field_x_frame_options.IsNull,
			"x_xss_protection" => field_x_xss_protection.IsNull,
			"x_perm_cross_dom" => field_x_perm_cross_dom.IsNull,
			"referer_policy" => field_referer_policy.IsNull,
			"hsts" => field_hsts.IsNull,
			"x_download_opt" => field_x_download_opt.IsNull,
			"expect_ct" => field_expect_ct.IsNull,
			"public_key_pins" => field_public_key_pins.IsNull,
			"feature_policy" => field_feature_policy.IsNull,
			"permissions_policy" => field_permissions_policy.IsNull,
			"x_robots_tag" => field_x_robots_tag.IsNull,
			"csp_up_insecure_req" => field_csp_up_insecure_req.IsNull,
			"csp_form_action" => field_csp_form_action.IsNull,
			"csp_default_src" => field_csp_default_src.IsNull,
			"csp_manifest_src" => field_csp_manifest_src.IsNull,
			"csp_script_src" => field_csp_script_src.IsNull,
			"csp_style_src" => field_csp_style_src.IsNull,
			"csp_connect_src" => field_csp_connect_src.IsNull,
			"csp_img_src" => field_csp_img_src.IsNull,
			"csp_media_src" => field_csp_media_src.IsNull,
			"csp_font_src" => field_csp_font_src.IsNull,
			"csp_worker_src" => field_csp_worker_src.IsNull,
			"csp_frame_src" => field_csp_frame_src.IsNull,
			"csp_next" => field_csp_next.IsNull,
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
		// Lists only the five bool flags. Asking for any other column, even an existing string
		// one, throws instead of converting.
		return fieldName switch {
			"is_valid" => field_is_valid.Data,
			"is_test_mode" => field_is_test_mode.Data,
			"is_debug" => field_is_debug.Data,
			"code_editor" => field_code_editor.Data,
			"mcp" => field_mcp.Data,
			_ => throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Bool does not exist in table '{this.Table.TableName}'."),
		};
	}

	/// <summary>Получить значение поля «Int»</summary>
	/// <param name="fieldName">Имя поля</param>
	/// <returns>Значение</returns>
	public override int GetInt(string fieldName)
	{
		// Returns the raw stored number for the two enum columns, without the enum conversion that
		// the web_type and login_type properties apply.
		return fieldName switch {
			"web_type" => field_web_type.Data,
			"login_type" => field_login_type.Data,
			_ => throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Int does not exist in table '{this.Table.TableName}'."),
		};
	}

	/// <summary>Получить значение поля «Long»</summary>
	/// <param name="fieldName">Имя поля</param>
	/// <returns>Значение</returns>
	public override long GetLong(string fieldName)
	{
		// The row has no long column, so every call throws, whatever name is passed.
		throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Long does not exist in table '{this.Table.TableName}'.");
	}
	/// <summary>Получить значение поля «Decimal»</summary>
	/// <param name="fieldName">Имя поля</param>
	/// <returns>Значение</returns>
	public override decimal GetDecimal(string fieldName)
	{
		// The row has no decimal column, so every call throws.
		throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Decimal does not exist in table '{this.Table.TableName}'.");
	}
	/// <summary>Получить значение поля «DateTime»</summary>
	/// <param name="fieldName">Имя поля</param>
	/// <returns>Значение</returns>
	public override System.DateTime GetDateTime(string fieldName)
	{
		// ts is the only case; any other name, including null, throws.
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
		// Lists every String and StringNull column but not the enum columns, which only GetInt
		// returns. For mcp_api_key it returns the stored ciphertext, not the decrypted key.
		return fieldName switch {
			"server_id" => field_server_id.Data,
			"web_id" => field_web_id.Data,
			"firm_id" => field_firm_id.Data,
			"id_usr" => field_id_usr.Data,
			"webdav_dir" => field_webdav_dir.Data,
			"debug_dir" => field_debug_dir.Data,
			"mcp_api_key" => field_mcp_api_key.Data,
			"x_content_type_opt" => field_x_content_type_opt.Data,
			"x_frame_options" => field_x_frame_options.Data,
			"x_xss_protection" => field_x_xss_protection.Data,
			"x_perm_cross_dom" => field_x_perm_cross_dom.Data,
			"referer_policy" => field_referer_policy.Data,
			"hsts" => field_hsts.Data,
			"x_download_opt" => field_x_download_opt.Data,
			"expect_ct" => field_expect_ct.Data,
			"public_key_pins" => field_public_key_pins.Data,
			"feature_policy" => field_feature_policy.Data,
			"permissions_policy" => field_permissions_policy.Data,
			"x_robots_tag" => field_x_robots_tag.Data,
			"csp_up_insecure_req" => field_csp_up_insecure_req.Data,
			"csp_form_action" => field_csp_form_action.Data,
			"csp_default_src" => field_csp_default_src.Data,
			"csp_manifest_src" => field_csp_manifest_src.Data,
			"csp_script_src" => field_csp_script_src.Data,
			"csp_style_src" => field_csp_style_src.Data,
			"csp_connect_src" => field_csp_connect_src.Data,
			"csp_img_src" => field_csp_img_src.Data,
			"csp_media_src" => field_csp_media_src.Data,
			"csp_font_src" => field_csp_font_src.Data,
			"csp_worker_src" => field_csp_worker_src.Data,
			"csp_frame_src" => field_csp_frame_src.Data,
			"csp_next" => field_csp_next.Data,
			"autor" => field_autor.Data,
			_ => throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' String does not exist in table '{this.Table.TableName}'."),
		};
	}

	/// <summary>Установить поле «Null»</summary>
	/// <param name="fieldName">Имя поля</param>
	public override void SetNull(string fieldName)
	{
		// Accepts exactly the nullable string columns. The key columns, firm_id, id_usr, autor,
		// the flags, the enums and ts throw, so none of them can be cleared by name.
		switch (fieldName) {
		case "webdav_dir":
			field_webdav_dir.SetNull();
			break;
		case "debug_dir":
			field_debug_dir.SetNull();
			break;
		case "mcp_api_key":
			field_mcp_api_key.SetNull();
			break;
		case "x_content_type_opt":
			field_x_content_type_opt.SetNull();
			break;
		case "x_frame_options":
			field_x_frame_options.SetNull();
			break;
		case "x_xss_protection":
			field_x_xss_protection.SetNull();
			break;
		case "x_perm_cross_dom":
			field_x_perm_cross_dom.SetNull();
			break;
		case "referer_policy":
			field_referer_policy.SetNull();
			break;
		case "hsts":
			field_hsts.SetNull();
			break;
		case "x_download_opt":
			field_x_download_opt.SetNull();
			break;
		case "expect_ct":
			field_expect_ct.SetNull();
			break;
		case "public_key_pins":
			field_public_key_pins.SetNull();
			break;
		case "feature_policy":
			field_feature_policy.SetNull();
			break;
		case "permissions_policy":
			field_permissions_policy.SetNull();
			break;
		case "x_robots_tag":
			field_x_robots_tag.SetNull();
			break;
		case "csp_up_insecure_req":
			field_csp_up_insecure_req.SetNull();
			break;
		case "csp_form_action":
			field_csp_form_action.SetNull();
			break;
		case "csp_default_src":
			field_csp_default_src.SetNull();
			break;
		case "csp_manifest_src":
			field_csp_manifest_src.SetNull();
			break;
		case "csp_script_src":
			field_csp_script_src.SetNull();
			break;
		case "csp_style_src":
			field_csp_style_src.SetNull();
			break;
		case "csp_connect_src":
			field_csp_connect_src.SetNull();
			break;
		case "csp_img_src":
			field_csp_img_src.SetNull();
			break;
		case "csp_media_src":
			field_csp_media_src.SetNull();
			break;
		case "csp_font_src":
			field_csp_font_src.SetNull();
			break;
		case "csp_worker_src":
			field_csp_worker_src.SetNull();
			break;
		case "csp_frame_src":
			field_csp_frame_src.SetNull();
			break;
		case "csp_next":
			field_csp_next.SetNull();
			break;
		default:
			throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Null does not exist in table '{this.Table.TableName}'.");
		}
	}

	/// <summary>Install field data</summary>
	/// <param name="fieldName">Field name</param>
	/// <param name="val">Value</param>
	public override void SetBool(string fieldName, bool val)
	{
		// Accepts the same five flags as GetBool, so a name valid for one method is valid for the
		// other.
		switch (fieldName) {
		case "is_valid":
			field_is_valid.Data = val;
			break;
		case "is_test_mode":
			field_is_test_mode.Data = val;
			break;
		case "is_debug":
			field_is_debug.Data = val;
			break;
		case "code_editor":
			field_code_editor.Data = val;
			break;
		case "mcp":
			field_mcp.Data = val;
			break;
		default:
			throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Bool does not exist in table '{this.Table.TableName}'.");
		}
	}

	/// <summary>Install field data</summary>
	/// <param name="fieldName">Field name</param>
	/// <param name="val">Value</param>
	public override void SetInt(string fieldName, int val)
	{
		// Any int is written as given; nothing here checks that it is a defined value of
		// TaltatiaServerWebTypeEnum or TaltatiaServerWebAppLoginType.
		switch (fieldName) {
		// web_type and login_type are the only int-backed columns, matching the names GetInt
		// reads.
		case "web_type":
			field_web_type.Data = val;
			break;
		case "login_type":
			field_login_type.Data = val;
			break;
		default:
			throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Int does not exist in table '{this.Table.TableName}'.");
		}
	}

	/// <summary>Install field data</summary>
	/// <param name="fieldName">Field name</param>
	/// <param name="val">Value</param>
	public override void SetLong(string fieldName, long val)
	{
		// The row has no long column, so val is ignored and every call throws.
		throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Long does not exist in table '{this.Table.TableName}'.");
	}

	/// <summary>Install field data</summary>
	/// <param name="fieldName">Field name</param>
	/// <param name="val">Value</param>
	public override void SetDecimal(string fieldName, decimal val)
	{
		// The row has no decimal column, so val is ignored and every call throws.
		throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Decimal does not exist in table '{this.Table.TableName}'.");
	}

	/// <summary>Install field data</summary>
	/// <param name="fieldName">Field name</param>
	/// <param name="val">Value</param>
	public override void SetDateTime(string fieldName, System.DateTime val)
	{
		// ts is the only DateTime column, so this is the only accepted name.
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
		// Accepts the same names as GetString. For mcp_api_key the text is stored without
		// encryption, so it must already be ciphertext if mcp_api_keySecured is to read it back.
		switch (fieldName) {
		case "server_id":
			field_server_id.Data = val;
			break;
		case "web_id":
			field_web_id.Data = val;
			break;
		case "firm_id":
			field_firm_id.Data = val;
			break;
		case "id_usr":
			field_id_usr.Data = val;
			break;
		case "webdav_dir":
			field_webdav_dir.Data = val;
			break;
		case "debug_dir":
			field_debug_dir.Data = val;
			break;
		case "mcp_api_key":
			field_mcp_api_key.Data = val;
			break;
		case "x_content_type_opt":
			field_x_content_type_opt.Data = val;
			break;
		case "x_frame_options":
			field_x_frame_options.Data = val;
			break;
		case "x_xss_protection":
			field_x_xss_protection.Data = val;
			break;
		case "x_perm_cross_dom":
			field_x_perm_cross_dom.Data = val;
			break;
		case "referer_policy":
			field_referer_policy.Data = val;
			break;
		case "hsts":
			field_hsts.Data = val;
			break;
		case "x_download_opt":
			field_x_download_opt.Data = val;
			break;
		case "expect_ct":
			field_expect_ct.Data = val;
			break;
		case "public_key_pins":
			field_public_key_pins.Data = val;
			break;
		case "feature_policy":
			field_feature_policy.Data = val;
			break;
		case "permissions_policy":
			field_permissions_policy.Data = val;
			break;
		case "x_robots_tag":
			field_x_robots_tag.Data = val;
			break;
		case "csp_up_insecure_req":
			field_csp_up_insecure_req.Data = val;
			break;
		case "csp_form_action":
			field_csp_form_action.Data = val;
			break;
		case "csp_default_src":
			field_csp_default_src.Data = val;
			break;
		case "csp_manifest_src":
			field_csp_manifest_src.Data = val;
			break;
		case "csp_script_src":
			field_csp_script_src.Data = val;
			break;
		case "csp_style_src":
			field_csp_style_src.Data = val;
			break;
		case "csp_connect_src":
			field_csp_connect_src.Data = val;
			break;
		case "csp_img_src":
			field_csp_img_src.Data = val;
			break;
		case "csp_media_src":
			field_csp_media_src.Data = val;
			break;
		case "csp_font_src":
			field_csp_font_src.Data = val;
			break;
		case "csp_worker_src":
			field_csp_worker_src.Data = val;
			break;
		case "csp_frame_src":
			field_csp_frame_src.Data = val;
			break;
		case "csp_next":
			field_csp_next.Data = val;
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
		// The key is the DataSqlString of server_id, a literal pipe, then the DataSqlString of
		// web_id. For example, if these give X and Y, the key is X|Y. Changing either column
		// changes the key, and changing server_id also changes Salt.
		return string.Concat(field_server_id.DataSqlString, "|", field_web_id.DataSqlString);
	}
}
