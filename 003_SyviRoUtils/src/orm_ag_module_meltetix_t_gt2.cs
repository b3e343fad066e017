/*
 * Stores one row of a twenty-five-column table in typed field objects. Each column is offered both
 * as a typed property and through the name-based Get/Set overrides of OrmDataRow, which dispatch
 * on the exact column name to the same field objects. Most columns are ints: fourteen settings
 * such as reaction_time, delay_time, four len/freq pairs, brightness and contrast, all served by
 * GetInt and SetInt. The string, bool and DateTime groups each have their own matching pair of
 * methods. Long and decimal access and SetNull throw for every name, and GetKey joins agent_id and
 * instance_id with '|'.
 */
using System;

namespace SyviRo.Utils;

public sealed class orm_ag_module_meltetix_t_gt2 : OrmDataRow
{
    /// <summary>
    /// String half of the row key; instance_id supplies the other half in GetKey.
    /// </summary>
    private OrmDataFieldString field_agent_id;
    private OrmDataFieldInt field_instance_id;
    /// <summary>
    /// validity, imported and invers_display are the three bool columns that GetBool and SetBool
    /// accept.
    /// </summary>
    private OrmDataFieldBool field_validity;
    private OrmDataFieldBool field_imported;
    private OrmDataFieldString field_name;
    private OrmDataFieldString field_ds_id;
    private OrmDataFieldString field_service_name;
    /// <summary>
    /// meltetix_licence_name is a string column. In orm_ag_module_meltetix_t_bs the column is named
    /// meltetix_licence, so the two names are not interchangeable in name-based calls.
    /// </summary>
    private OrmDataFieldString field_meltetix_licence_name;
    /// <summary>
    /// reaction_time, checking_time and delay_time are plain int columns. This class attaches no
    /// unit or range to them, so whatever int is set is what the field receives.
    /// </summary>
    private OrmDataFieldInt field_reaction_time;
    private OrmDataFieldInt field_checking_time;
    private OrmDataFieldInt field_delay_time;
    /// <summary>
    /// Held as a bool, so it is read with GetBool; GetInt("invers_display") throws.
    /// </summary>
    private OrmDataFieldBool field_invers_display;
    /// <summary>
    /// The beep settings form four len/freq pairs (init, wait, conf, err). Each half is a separate
    /// int column with its own field, null flag and switch arm, so setting init_beep_len leaves
    /// init_beep_freq as it was.
    /// </summary>
    private OrmDataFieldInt field_init_beep_len;
    private OrmDataFieldInt field_init_beep_freq;
    private OrmDataFieldInt field_wait_beep_len;
    private OrmDataFieldInt field_wait_beep_freq;
    private OrmDataFieldInt field_conf_beep_len;
    private OrmDataFieldInt field_conf_beep_freq;
    private OrmDataFieldInt field_err_beep_len;
    private OrmDataFieldInt field_err_beep_freq;
    /// <summary>
    /// brightness and contrast complete the fourteen int columns; no bounds are applied to them in
    /// this class.
    /// </summary>
    private OrmDataFieldInt field_brightness;
    private OrmDataFieldInt field_contrast;
    /// <summary>
    /// term_debug is one of the seven string columns, beside agent_id, name, ds_id, service_name,
    /// meltetix_licence_name and autor.
    /// </summary>
    private OrmDataFieldString field_term_debug;
    private OrmDataFieldString field_autor;
    /// <summary>
    /// The only DateTime column, reached by name through GetDateTime and SetDateTime.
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
    /// <summary>Gets or sets the 'meltetix_licence_name' field.</summary>
    public string meltetix_licence_name { get => field_meltetix_licence_name.Data; set => field_meltetix_licence_name.Data = value; }
    /// <summary>Gets or sets the 'reaction_time' field.</summary>
    public int reaction_time { get => field_reaction_time.Data; set => field_reaction_time.Data = value; }
    /// <summary>Gets or sets the 'checking_time' field.</summary>
    public int checking_time { get => field_checking_time.Data; set => field_checking_time.Data = value; }
    /// <summary>Gets or sets the 'delay_time' field.</summary>
    public int delay_time { get => field_delay_time.Data; set => field_delay_time.Data = value; }
    /// <summary>Gets or sets the 'invers_display' field.</summary>
    public bool invers_display { get => field_invers_display.Data; set => field_invers_display.Data = value; }
    /// <summary>Gets or sets the 'init_beep_len' field.</summary>
    public int init_beep_len { get => field_init_beep_len.Data; set => field_init_beep_len.Data = value; }
    /// <summary>Gets or sets the 'init_beep_freq' field.</summary>
    public int init_beep_freq { get => field_init_beep_freq.Data; set => field_init_beep_freq.Data = value; }
    /// <summary>Gets or sets the 'wait_beep_len' field.</summary>
    public int wait_beep_len { get => field_wait_beep_len.Data; set => field_wait_beep_len.Data = value; }
    /// <summary>Gets or sets the 'wait_beep_freq' field.</summary>
    public int wait_beep_freq { get => field_wait_beep_freq.Data; set => field_wait_beep_freq.Data = value; }
    /// <summary>Gets or sets the 'conf_beep_len' field.</summary>
    public int conf_beep_len { get => field_conf_beep_len.Data; set => field_conf_beep_len.Data = value; }
    /// <summary>Gets or sets the 'conf_beep_freq' field.</summary>
    public int conf_beep_freq { get => field_conf_beep_freq.Data; set => field_conf_beep_freq.Data = value; }
    /// <summary>Gets or sets the 'err_beep_len' field.</summary>
    public int err_beep_len { get => field_err_beep_len.Data; set => field_err_beep_len.Data = value; }
    /// <summary>Gets or sets the 'err_beep_freq' field.</summary>
    public int err_beep_freq { get => field_err_beep_freq.Data; set => field_err_beep_freq.Data = value; }
    /// <summary>Gets or sets the 'brightness' field.</summary>
    public int brightness { get => field_brightness.Data; set => field_brightness.Data = value; }
    /// <summary>Gets or sets the 'contrast' field.</summary>
    public int contrast { get => field_contrast.Data; set => field_contrast.Data = value; }
    /// <summary>Gets or sets the 'term_debug' field.</summary>
    public string term_debug { get => field_term_debug.Data; set => field_term_debug.Data = value; }
    /// <summary>Gets or sets the 'autor' field.</summary>
    public string autor { get => field_autor.Data; set => field_autor.Data = value; }
    /// <summary>Gets or sets the 'ts' field.</summary>
    public DateTime ts { get => field_ts.Data; set => field_ts.Data = value; }

    /// <summary>
    /// Passes the table descriptor to the OrmDataRow base and does nothing more.
    /// </summary>
    public orm_ag_module_meltetix_t_gt2(OrmTableDescriptor table) : base(table) {}

    /// <summary>
    /// Reports the null flag for any of the twenty-five columns regardless of type. A name that
    /// matches none of them throws rather than returning true or false.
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
            "meltetix_licence_name" => field_meltetix_licence_name.IsNull,
            "reaction_time" => field_reaction_time.IsNull,
            "checking_time" => field_checking_time.IsNull,
            "delay_time" => field_delay_time.IsNull,
            "invers_display" => field_invers_display.IsNull,
            "init_beep_len" => field_init_beep_len.IsNull,
            "init_beep_freq" => field_init_beep_freq.IsNull,
            "wait_beep_len" => field_wait_beep_len.IsNull,
            "wait_beep_freq" => field_wait_beep_freq.IsNull,
            "conf_beep_len" => field_conf_beep_len.IsNull,
            "conf_beep_freq" => field_conf_beep_freq.IsNull,
            "err_beep_len" => field_err_beep_len.IsNull,
            "err_beep_freq" => field_err_beep_freq.IsNull,
            "brightness" => field_brightness.IsNull,
            "contrast" => field_contrast.IsNull,
            "term_debug" => field_term_debug.IsNull,
            "autor" => field_autor.IsNull,
            "ts" => field_ts.IsNull,
            _ => throw new ArgumentOutOfRangeException(nameof(fieldName),
                "Field '{fieldName}' does not exist in table '{this.Table.TableName}'.")
        };

    /// <summary>
    /// Returns the Data of validity, imported or invers_display. IsNull is not consulted, so null
    /// checks need a separate GetIsNull call.
    /// </summary>
    public override bool GetBool(string fieldName) =>
        fieldName switch
        {
            "validity" => field_validity.Data,
            "imported" => field_imported.Data,
            "invers_display" => field_invers_display.Data,
            _ => throw new ArgumentOutOfRangeException(nameof(fieldName),
                "Field '{fieldName}' Bool does not exist in table '{this.Table.TableName}'.")
        };

    /// <summary>
    /// Serves all fourteen int columns, the key column instance_id included. Every beep length and
    /// frequency is requested by its own name, so GetInt("err_beep_freq") reads only that one
    /// field.
    /// </summary>
    public override int GetInt(string fieldName) =>
        fieldName switch
        {
            "instance_id" => field_instance_id.Data,
            "reaction_time" => field_reaction_time.Data,
            "checking_time" => field_checking_time.Data,
            "delay_time" => field_delay_time.Data,
            "init_beep_len" => field_init_beep_len.Data,
            "init_beep_freq" => field_init_beep_freq.Data,
            "wait_beep_len" => field_wait_beep_len.Data,
            "wait_beep_freq" => field_wait_beep_freq.Data,
            "conf_beep_len" => field_conf_beep_len.Data,
            "conf_beep_freq" => field_conf_beep_freq.Data,
            "err_beep_len" => field_err_beep_len.Data,
            "err_beep_freq" => field_err_beep_freq.Data,
            "brightness" => field_brightness.Data,
            "contrast" => field_contrast.Data,
            _ => throw new ArgumentOutOfRangeException(nameof(fieldName),
                "Field '{fieldName}' Int does not exist in table '{this.Table.TableName}'.")
        };

    /// <summary>
    /// No column is stored as a long, so every call throws, including for int columns such as
    /// brightness.
    /// </summary>
    public override long GetLong(string fieldName) =>
        throw new ArgumentOutOfRangeException(nameof(fieldName),
            "Field '{fieldName}' Long does not exist in table '{this.Table.TableName}'.");

    /// <summary>
    /// No decimal column exists, so every call throws.
    /// </summary>
    public override decimal GetDecimal(string fieldName) =>
        throw new ArgumentOutOfRangeException(nameof(fieldName),
            "Field '{fieldName}' Decimal does not exist in table '{this.Table.TableName}'.");

    /// <summary>
    /// Accepts only "ts"; any other name, including the string and int columns, throws.
    /// </summary>
    public override DateTime GetDateTime(string fieldName) =>
        fieldName switch
        {
            "ts" => field_ts.Data,
            _ => throw new ArgumentOutOfRangeException(nameof(fieldName),
                "Field '{fieldName}' DateTime does not exist in table '{this.Table.TableName}'.")
        };

    /// <summary>
    /// Returns one of the seven string columns as held in its field's Data, without checking
    /// IsNull.
    /// </summary>
    public override string GetString(string fieldName) =>
        fieldName switch
        {
            "agent_id" => field_agent_id.Data,
            "name" => field_name.Data,
            "ds_id" => field_ds_id.Data,
            "service_name" => field_service_name.Data,
            "meltetix_licence_name" => field_meltetix_licence_name.Data,
            "term_debug" => field_term_debug.Data,
            "autor" => field_autor.Data,
            _ => throw new ArgumentOutOfRangeException(nameof(fieldName),
                "Field '{fieldName}' String does not exist in table '{this.Table.TableName}'.")
        };

    /// <summary>
    /// Throws for every name, so none of the twenty-five columns can be nulled by name here.
    /// </summary>
    public override void SetNull(string fieldName) =>
        throw new ArgumentOutOfRangeException(nameof(fieldName),
            "Field '{fieldName}' Null does not exist in table '{this.Table.TableName}'.");

    /// <summary>
    /// Writes validity, imported or invers_display by name into the field object that the matching
    /// property also reads.
    /// </summary>
    public override void SetBool(string fieldName, bool val)
    {
        switch (fieldName)
        {
            case "validity": field_validity.Data = val; break;
            case "imported": field_imported.Data = val; break;
            case "invers_display": field_invers_display.Data = val; break;
            // An int column name such as brightness also ends up here, and the throw happens
            // before any field is written.
            default:
                throw new ArgumentOutOfRangeException(nameof(fieldName),
                    "Field '{fieldName}' Bool does not exist in table '{this.Table.TableName}'.");
        }
    }

    /// <summary>
    /// Writes one of the fourteen int columns by name. The match is on the whole string, so
    /// "contrast" and "contrast " differ and the second throws.
    /// </summary>
    public override void SetInt(string fieldName, int val)
    {
        switch (fieldName)
        {
            // Changing instance_id here alters the key that GetKey returns on its next call.
            case "instance_id": field_instance_id.Data = val; break;
            case "reaction_time": field_reaction_time.Data = val; break;
            case "checking_time": field_checking_time.Data = val; break;
            case "delay_time": field_delay_time.Data = val; break;
            case "init_beep_len": field_init_beep_len.Data = val; break;
            case "init_beep_freq": field_init_beep_freq.Data = val; break;
            case "wait_beep_len": field_wait_beep_len.Data = val; break;
            case "wait_beep_freq": field_wait_beep_freq.Data = val; break;
            case "conf_beep_len": field_conf_beep_len.Data = val; break;
            case "conf_beep_freq": field_conf_beep_freq.Data = val; break;
            case "err_beep_len": field_err_beep_len.Data = val; break;
            case "err_beep_freq": field_err_beep_freq.Data = val; break;
            case "brightness": field_brightness.Data = val; break;
            case "contrast": field_contrast.Data = val; break;
            // Names of bool, string or DateTime columns fall through to this throw along with
            // unknown ones, and no field is changed.
            default:
                throw new ArgumentOutOfRangeException(nameof(fieldName),
                    "Field '{fieldName}' Int does not exist in table '{this.Table.TableName}'.");
        }
    }

    /// <summary>
    /// Always throws; ints have to be written with SetInt.
    /// </summary>
    public override void SetLong(string fieldName, long val) =>
        throw new ArgumentOutOfRangeException(nameof(fieldName),
            "Field '{fieldName}' Long does not exist in table '{this.Table.TableName}'.");

    /// <summary>
    /// Always throws, since the row holds no decimal column.
    /// </summary>
    public override void SetDecimal(string fieldName, decimal val) =>
        throw new ArgumentOutOfRangeException(nameof(fieldName),
            "Field '{fieldName}' Decimal does not exist in table '{this.Table.TableName}'.");

    /// <summary>
    /// Only "ts" is writable as a DateTime; every other name throws.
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
    /// Writes one of the seven string columns; setting agent_id changes the first part of the key.
    /// </summary>
    public override void SetString(string fieldName, string val)
    {
        switch (fieldName)
        {
            case "agent_id": field_agent_id.Data = val; break;
            case "name": field_name.Data = val; break;
            case "ds_id": field_ds_id.Data = val; break;
            case "service_name": field_service_name.Data = val; break;
            case "meltetix_licence_name": field_meltetix_licence_name.Data = val; break;
            case "term_debug": field_term_debug.Data = val; break;
            case "autor": field_autor.Data = val; break;
            default:
                throw new ArgumentOutOfRangeException(nameof(fieldName),
                    "Field '{fieldName}' String does not exist in table '{this.Table.TableName}'.");
        }
    }

    /// <summary>
    /// Joins the DataSqlString forms of agent_id and instance_id with '|', the same key shape as
    /// the other two row classes, so rows with the same pair give equal keys. Because it reads the
    /// fields on each call, the key follows later writes to either column.
    /// </summary>
    public override string GetKey() =>
        $"{field_agent_id.DataSqlString}|{field_instance_id.DataSqlString}";
}
