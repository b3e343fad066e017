/*
 * Maps rows of four agent-module tables onto typed field objects. Each row holds one field object
 * per column, created with its column name and the table descriptor given to the constructor.
 * Typed properties read and write those fields directly. The name-based accessors inherited from
 * OrmDataRow pass a column name through a switch to the matching field, so generic code can move
 * values without knowing the concrete row class. Each typed accessor knows only the columns of its
 * own data type. Any other name, a column of another type, or null falls to the default branch and
 * throws ArgumentOutOfRangeException naming the field and Table.TableName.
 */
using SyviRo.Utils;
using System;

namespace SyviRo.Utils
{
    /// <summary>
    /// Row whose columns include a sender address and display name, a send interval and a
    /// scenario-loading flag. None of its twelve columns uses OrmDataFieldStringNull, so SetNull
    /// has no column it can clear.
    /// </summary>
    public sealed class orm_ag_module_sch_tasks : OrmDataRow
    {
        //Id агента-носителя
        private OrmDataFieldString field_agent_id;
        /// <summary>
        /// Each property reads and writes its field object's Data, so the typed and name-based
        /// paths share one store. A value set through agent_id here is what GetString("agent_id")
        /// and GetKey see afterwards.
        /// </summary>
        public string agent_id
        {
            get { return field_agent_id.Data; }
            set { field_agent_id.Data = value; }
        }
        //Id экземпляра
        private OrmDataFieldInt field_instance_id;
        public int instance_id
        {
            get { return field_instance_id.Data; }
            set { field_instance_id.Data = value; }
        }
        //Действительность
        private OrmDataFieldBool field_validity;
        public bool validity
        {
            get { return field_validity.Data; }
            set { field_validity.Data = value; }
        }
        //Индикатор импорта записи
        private OrmDataFieldBool field_imported;
        public bool imported
        {
            get { return field_imported.Data; }
            set { field_imported.Data = value; }
        }
        //Название
        private OrmDataFieldString field_name;
        public string name
        {
            get { return field_name.Data; }
            set { field_name.Data = value; }
        }
        //ДИ - строка подключения
        private OrmDataFieldString field_ds_id;
        public string ds_id
        {
            get { return field_ds_id.Data; }
            set { field_ds_id.Data = value; }
        }
        //Интервал отправки
        private OrmDataFieldInt field_send_interval;
        public int send_interval
        {
            get { return field_send_interval.Data; }
            set { field_send_interval.Data = value; }
        }
        //Адрес отправителя
        private OrmDataFieldString field_from_address;
        public string from_address
        {
            get { return field_from_address.Data; }
            set { field_from_address.Data = value; }
        }
        //Отображаемое имя отправителя
        private OrmDataFieldString field_from_display_name;
        public string from_display_name
        {
            get { return field_from_display_name.Data; }
            set { field_from_display_name.Data = value; }
        }
        //Загружать сценарии
        private OrmDataFieldBool field_load_scenarios;
        public bool load_scenarios
        {
            get { return field_load_scenarios.Data; }
            set { field_load_scenarios.Data = value; }
        }
        //Автор
        private OrmDataFieldString field_autor;
        public string autor
        {
            get { return field_autor.Data; }
            set { field_autor.Data = value; }
        }
        //Метка времени
        private OrmDataFieldDateTime field_ts;
        /// <summary>
        /// ts is the only DateTime column, so it is the only name that GetDateTime and SetDateTime
        /// accept in this row.
        /// </summary>
        public DateTime ts
        {
            get { return field_ts.Data; }
            set { field_ts.Data = value; }
        }

        /// <summary>
        /// Every field must be assigned here before any property or accessor runs, because a field
        /// left unassigned stays null and touching it would throw NullReferenceException. The
        /// column name passed to each field is the same string the switches match on. Renaming or
        /// adding a column therefore means editing the field, property, this constructor, GetIsNull
        /// and the matching typed getter and setter together.
        /// </summary>
        public orm_ag_module_sch_tasks(OrmTableDescriptor table) : base(table)
        {
            //Id агента-носителя
            field_agent_id = new OrmDataFieldString("agent_id", table);
            //Id экземпляра
            field_instance_id = new OrmDataFieldInt("instance_id", table);
            //Действительность
            field_validity = new OrmDataFieldBool("validity", table);
            //Индикатор импорта записи
            field_imported = new OrmDataFieldBool("imported", table);
            //Название
            field_name = new OrmDataFieldString("name", table);
            //ДИ - строка подключения
            field_ds_id = new OrmDataFieldString("ds_id", table);
            //Интервал отправки
            field_send_interval = new OrmDataFieldInt("send_interval", table);
            //Адрес отправителя
            field_from_address = new OrmDataFieldString("from_address", table);
            //Отображаемое имя отправителя
            field_from_display_name = new OrmDataFieldString("from_display_name", table);
            //Загружать сценарии
            field_load_scenarios = new OrmDataFieldBool("load_scenarios", table);
            //Автор
            field_autor = new OrmDataFieldString("autor", table);
            //Метка времени
            field_ts = new OrmDataFieldDateTime("ts", table);
        }

        /// <summary>
        /// Lists all twelve columns, unlike the typed getters, so it is the one accessor that
        /// accepts any column name of this table. The answer comes from each field's own IsNull. A
        /// C# string switch compares ordinally and case-sensitively, so "Name" throws where "name"
        /// succeeds.
        /// </summary>
        public override bool GetIsNull(string fieldName)
        {
            switch(fieldName)
            {
                case "agent_id": return field_agent_id.IsNull;
                case "instance_id": return field_instance_id.IsNull;
                case "validity": return field_validity.IsNull;
                case "imported": return field_imported.IsNull;
                case "name": return field_name.IsNull;
                case "ds_id": return field_ds_id.IsNull;
                case "send_interval": return field_send_interval.IsNull;
                case "from_address": return field_from_address.IsNull;
                case "from_display_name": return field_from_display_name.IsNull;
                case "load_scenarios": return field_load_scenarios.IsNull;
                case "autor": return field_autor.IsNull;
                case "ts": return field_ts.IsNull;
                // A null fieldName also ends up here, because a null string matches no case label.
                // The interpolated message then shows empty quotes where the name would be.
                default: throw new ArgumentOutOfRangeException("fieldName", $"Field '{fieldName}' does not exist in table '{this.Table.TableName}'."); ;
            }
        }

        /// <summary>
        /// Accepts only the three bool columns. An existing column of another type, such as
        /// GetBool("instance_id"), still throws, and the word Bool in the message shows which
        /// accessor refused it.
        /// </summary>
        public override bool GetBool(string fieldName)
        {
            switch(fieldName)
            {
                case "validity": return field_validity.Data;
                case "imported": return field_imported.Data;
                case "load_scenarios": return field_load_scenarios.Data;
                default: throw new ArgumentOutOfRangeException("fieldName", $"Field '{fieldName}' Bool does not exist in table '{this.Table.TableName}'."); ;
            }
        }

        /// <summary>
        /// instance_id and send_interval are the int columns. The value comes back exactly as
        /// stored; nothing here checks the interval for zero or negative values.
        /// </summary>
        public override int GetInt(string fieldName)
        {
            switch(fieldName)
            {
                case "instance_id": return field_instance_id.Data;
                case "send_interval": return field_send_interval.Data;
                default: throw new ArgumentOutOfRangeException("fieldName", $"Field '{fieldName}' Int does not exist in table '{this.Table.TableName}'."); ;
            }
        }

        /// <summary>
        /// This table has no long column, so the throw is unconditional, even for names that exist
        /// under another type.
        /// </summary>
        public override long GetLong(string fieldName)
        {
            throw new ArgumentOutOfRangeException("fieldName", $"Field '{fieldName}' Long does not exist in table '{this.Table.TableName}'."); ;
        }

        /// <summary>
        /// No decimal column exists in this row, so every call throws regardless of the name
        /// passed.
        /// </summary>
        public override decimal GetDecimal(string fieldName)
        {
            throw new ArgumentOutOfRangeException("fieldName", $"Field '{fieldName}' Decimal does not exist in table '{this.Table.TableName}'."); ;
        }

        /// <summary>
        /// Only "ts" resolves here; the DateTime is returned from the field as held, with no
        /// time-zone conversion in this class.
        /// </summary>
        public override DateTime GetDateTime(string fieldName)
        {
            switch(fieldName)
            {
                case "ts": return field_ts.Data;
                default: throw new ArgumentOutOfRangeException("fieldName", $"Field '{fieldName}' DateTime does not exist in table '{this.Table.TableName}'."); ;
            }
        }

        /// <summary>
        /// Six string columns are listed. Asking for ts or instance_id by this accessor throws,
        /// even though those columns exist, because their fields are not string-typed.
        /// </summary>
        public override string GetString(string fieldName)
        {
            switch(fieldName)
            {
                case "agent_id": return field_agent_id.Data;
                case "name": return field_name.Data;
                case "ds_id": return field_ds_id.Data;
                case "from_address": return field_from_address.Data;
                case "from_display_name": return field_from_display_name.Data;
                case "autor": return field_autor.Data;
                default: throw new ArgumentOutOfRangeException("fieldName", $"Field '{fieldName}' String does not exist in table '{this.Table.TableName}'."); ;
            }
        }

        /// <summary>
        /// No column in this row is built on a null-capable field type, so clearing any column to
        /// null by name always throws. Compare orm_ag_module_simple, where directives can be
        /// cleared.
        /// </summary>
        public override void SetNull(string fieldName)
        {
            throw new ArgumentOutOfRangeException("fieldName", $"Field '{fieldName}' Null does not exist in table '{this.Table.TableName}'."); ;
        }

        /// <summary>
        /// A failed lookup throws before any field is touched, so an unknown name leaves the row
        /// unchanged. A known name writes into the same Data the matching property uses.
        /// </summary>
        public override void SetBool(string fieldName, bool val)
        {
            switch(fieldName)
            {
                case "validity": field_validity.Data = val; break;
                case "imported": field_imported.Data = val; break;
                case "load_scenarios": field_load_scenarios.Data = val; break;
                default: throw new ArgumentOutOfRangeException("fieldName", $"Field '{fieldName}' Bool does not exist in table '{this.Table.TableName}'."); ;
            }
        }

        /// <summary>
        /// Writes either int column. send_interval takes any int, including zero or negative
        /// values, because no check is made before assignment.
        /// </summary>
        public override void SetInt(string fieldName, int val)
        {
            switch(fieldName)
            {
                case "instance_id": field_instance_id.Data = val; break;
                case "send_interval": field_send_interval.Data = val; break;
                default: throw new ArgumentOutOfRangeException("fieldName", $"Field '{fieldName}' Int does not exist in table '{this.Table.TableName}'."); ;
            }
        }

        /// <summary>
        /// Setting a long always throws here, since the row declares no long column.
        /// </summary>
        public override void SetLong(string fieldName, long val)
        {
            throw new ArgumentOutOfRangeException("fieldName", $"Field '{fieldName}' Long does not exist in table '{this.Table.TableName}'."); ;
        }

        /// <summary>
        /// Setting a decimal always throws here, since the row declares no decimal column.
        /// </summary>
        public override void SetDecimal(string fieldName, decimal val)
        {
            throw new ArgumentOutOfRangeException("fieldName", $"Field '{fieldName}' Decimal does not exist in table '{this.Table.TableName}'."); ;
        }

        /// <summary>
        /// Only the timestamp column can be set by name through this method; other names throw.
        /// </summary>
        public override void SetDateTime(string fieldName, DateTime val)
        {
            switch(fieldName)
            {
                case "ts": field_ts.Data = val; break;
                default: throw new ArgumentOutOfRangeException("fieldName", $"Field '{fieldName}' DateTime does not exist in table '{this.Table.TableName}'."); ;
            }
        }

        /// <summary>
        /// val goes to Data unchecked. What a non-nullable string field does with a null val is
        /// decided by OrmDataFieldString, not by this switch.
        /// </summary>
        public override void SetString(string fieldName, string val)
        {
            switch(fieldName)
            {
                case "agent_id": field_agent_id.Data = val; break;
                case "name": field_name.Data = val; break;
                case "ds_id": field_ds_id.Data = val; break;
                case "from_address": field_from_address.Data = val; break;
                case "from_display_name": field_from_display_name.Data = val; break;
                case "autor": field_autor.Data = val; break;
                default: throw new ArgumentOutOfRangeException("fieldName", $"Field '{fieldName}' String does not exist in table '{this.Table.TableName}'."); ;
            }
        }

        /// <summary>
        /// Builds the row identity as the SQL text of agent_id, then a pipe, then the SQL text of
        /// instance_id. All other columns are ignored, so two rows with the same agent and instance
        /// produce equal keys whatever their names or flags.
        /// </summary>
        public override string GetKey()
        {
            string key = field_agent_id.DataSqlString + "|" +
            field_instance_id.DataSqlString;
            return key;
        }
    };
    /// <summary>
    /// Row for a generic module table. module_type holds the module kind and interval_ms an int
    /// interval. directives is the one column among the four classes built on
    /// OrmDataFieldStringNull.
    /// </summary>
    public sealed class orm_ag_module_simple : OrmDataRow
    {
        //Id агента-носителя
        private OrmDataFieldString field_agent_id;
        public string agent_id
        {
            get { return field_agent_id.Data; }
            set { field_agent_id.Data = value; }
        }
        //Тип модуля
        private OrmDataFieldString field_module_type;
        /// <summary>
        /// module_type is an ordinary string column in this row only; the other three row classes
        /// have no such column, so GetString("module_type") throws on them.
        /// </summary>
        public string module_type
        {
            get { return field_module_type.Data; }
            set { field_module_type.Data = value; }
        }
        //Id экземпляра
        private OrmDataFieldInt field_instance_id;
        public int instance_id
        {
            get { return field_instance_id.Data; }
            set { field_instance_id.Data = value; }
        }
        //Действительность
        private OrmDataFieldBool field_validity;
        public bool validity
        {
            get { return field_validity.Data; }
            set { field_validity.Data = value; }
        }
        //Индикатор импорта записи
        private OrmDataFieldBool field_imported;
        public bool imported
        {
            get { return field_imported.Data; }
            set { field_imported.Data = value; }
        }
        //Название
        private OrmDataFieldString field_name;
        public string name
        {
            get { return field_name.Data; }
            set { field_name.Data = value; }
        }
        //ДИ - строка подключения
        private OrmDataFieldString field_ds_id;
        public string ds_id
        {
            get { return field_ds_id.Data; }
            set { field_ds_id.Data = value; }
        }
        //Длительность интервала, мс
        private OrmDataFieldInt field_interval_ms;
        public int interval_ms
        {
            get { return field_interval_ms.Data; }
            set { field_interval_ms.Data = value; }
        }
        //Директивы
        private OrmDataFieldStringNull field_directives;
        /// <summary>
        /// Reads and writes Data of the null-capable field. Marking the column null by name goes
        /// through SetNull("directives"), which calls the field's own SetNull.
        /// </summary>
        public string directives
        {
            get { return field_directives.Data; }
            set { field_directives.Data = value; }
        }
        //Автор
        private OrmDataFieldString field_autor;
        public string autor
        {
            get { return field_autor.Data; }
            set { field_autor.Data = value; }
        }
        //Метка времени
        private OrmDataFieldDateTime field_ts;
        public DateTime ts
        {
            get { return field_ts.Data; }
            set { field_ts.Data = value; }
        }

        /// <summary>
        /// Creates eleven fields in the same order as the property declarations. directives is the
        /// only one created as OrmDataFieldStringNull; the rest use the same non-null field types
        /// as the other rows.
        /// </summary>
        public orm_ag_module_simple(OrmTableDescriptor table) : base(table)
        {
            //Id агента-носителя
            field_agent_id = new OrmDataFieldString("agent_id", table);
            //Тип модуля
            field_module_type = new OrmDataFieldString("module_type", table);
            //Id экземпляра
            field_instance_id = new OrmDataFieldInt("instance_id", table);
            //Действительность
            field_validity = new OrmDataFieldBool("validity", table);
            //Индикатор импорта записи
            field_imported = new OrmDataFieldBool("imported", table);
            //Название
            field_name = new OrmDataFieldString("name", table);
            //ДИ - строка подключения
            field_ds_id = new OrmDataFieldString("ds_id", table);
            //Длительность интервала, мс
            field_interval_ms = new OrmDataFieldInt("interval_ms", table);
            //Директивы
            field_directives = new OrmDataFieldStringNull("directives", table);
            //Автор
            field_autor = new OrmDataFieldString("autor", table);
            //Метка времени
            field_ts = new OrmDataFieldDateTime("ts", table);
        }

        /// <summary>
        /// For directives this reports the null-capable field's state, which SetNull can change.
        /// For the other columns it reports whatever each field's IsNull holds.
        /// </summary>
        public override bool GetIsNull(string fieldName)
        {
            switch(fieldName)
            {
                case "agent_id": return field_agent_id.IsNull;
                case "module_type": return field_module_type.IsNull;
                case "instance_id": return field_instance_id.IsNull;
                case "validity": return field_validity.IsNull;
                case "imported": return field_imported.IsNull;
                case "name": return field_name.IsNull;
                case "ds_id": return field_ds_id.IsNull;
                case "interval_ms": return field_interval_ms.IsNull;
                case "directives": return field_directives.IsNull;
                case "autor": return field_autor.IsNull;
                case "ts": return field_ts.IsNull;
                default: throw new ArgumentOutOfRangeException("fieldName", $"Field '{fieldName}' does not exist in table '{this.Table.TableName}'."); ;
            }
        }

        /// <summary>
        /// This table has no load_scenarios column, so a call that works on orm_ag_module_sch_tasks
        /// throws here. Generic code cannot assume any column set beyond the columns shared by all
        /// four rows.
        /// </summary>
        public override bool GetBool(string fieldName)
        {
            switch(fieldName)
            {
                case "validity": return field_validity.Data;
                case "imported": return field_imported.Data;
                default: throw new ArgumentOutOfRangeException("fieldName", $"Field '{fieldName}' Bool does not exist in table '{this.Table.TableName}'."); ;
            }
        }

        /// <summary>
        /// The int columns are instance_id and interval_ms. interval_ms is returned as stored, with
        /// no unit conversion applied.
        /// </summary>
        public override int GetInt(string fieldName)
        {
            switch(fieldName)
            {
                case "instance_id": return field_instance_id.Data;
                case "interval_ms": return field_interval_ms.Data;
                default: throw new ArgumentOutOfRangeException("fieldName", $"Field '{fieldName}' Int does not exist in table '{this.Table.TableName}'."); ;
            }
        }

        /// <summary>
        /// There is no long column, so every name throws.
        /// </summary>
        public override long GetLong(string fieldName)
        {
            throw new ArgumentOutOfRangeException("fieldName", $"Field '{fieldName}' Long does not exist in table '{this.Table.TableName}'."); ;
        }

        /// <summary>
        /// There is no decimal column, so every name throws.
        /// </summary>
        public override decimal GetDecimal(string fieldName)
        {
            throw new ArgumentOutOfRangeException("fieldName", $"Field '{fieldName}' Decimal does not exist in table '{this.Table.TableName}'."); ;
        }

        /// <summary>
        /// ts is the only DateTime column in this row.
        /// </summary>
        public override DateTime GetDateTime(string fieldName)
        {
            switch(fieldName)
            {
                case "ts": return field_ts.Data;
                default: throw new ArgumentOutOfRangeException("fieldName", $"Field '{fieldName}' DateTime does not exist in table '{this.Table.TableName}'."); ;
            }
        }

        /// <summary>
        /// directives is returned by the same accessor as the non-nullable strings.
        /// GetIsNull("directives") is what tells a null column apart from a stored value.
        /// </summary>
        public override string GetString(string fieldName)
        {
            switch(fieldName)
            {
                case "agent_id": return field_agent_id.Data;
                case "module_type": return field_module_type.Data;
                case "name": return field_name.Data;
                case "ds_id": return field_ds_id.Data;
                case "directives": return field_directives.Data;
                case "autor": return field_autor.Data;
                default: throw new ArgumentOutOfRangeException("fieldName", $"Field '{fieldName}' String does not exist in table '{this.Table.TableName}'."); ;
            }
        }

        /// <summary>
        /// The only SetNull in these classes with a working case. directives is cleared through its
        /// field's SetNull, and every other name throws, including existing non-nullable columns
        /// such as name.
        /// </summary>
        public override void SetNull(string fieldName)
        {
            switch(fieldName)
            {
                case "directives": field_directives.SetNull(); break;
                default: throw new ArgumentOutOfRangeException("fieldName", $"Field '{fieldName}' Null does not exist in table '{this.Table.TableName}'."); ;
            }
        }

        /// <summary>
        /// Two bool columns, validity and imported; an unknown name throws before anything is
        /// written.
        /// </summary>
        public override void SetBool(string fieldName, bool val)
        {
            switch(fieldName)
            {
                case "validity": field_validity.Data = val; break;
                case "imported": field_imported.Data = val; break;
                default: throw new ArgumentOutOfRangeException("fieldName", $"Field '{fieldName}' Bool does not exist in table '{this.Table.TableName}'."); ;
            }
        }

        /// <summary>
        /// Writes instance_id or interval_ms. Changing instance_id also changes the value GetKey
        /// returns afterwards.
        /// </summary>
        public override void SetInt(string fieldName, int val)
        {
            switch(fieldName)
            {
                case "instance_id": field_instance_id.Data = val; break;
                case "interval_ms": field_interval_ms.Data = val; break;
                default: throw new ArgumentOutOfRangeException("fieldName", $"Field '{fieldName}' Int does not exist in table '{this.Table.TableName}'."); ;
            }
        }

        /// <summary>
        /// No long column exists in this row, so setting one always throws.
        /// </summary>
        public override void SetLong(string fieldName, long val)
        {
            throw new ArgumentOutOfRangeException("fieldName", $"Field '{fieldName}' Long does not exist in table '{this.Table.TableName}'."); ;
        }

        /// <summary>
        /// No decimal column exists in this row, so setting one always throws.
        /// </summary>
        public override void SetDecimal(string fieldName, decimal val)
        {
            throw new ArgumentOutOfRangeException("fieldName", $"Field '{fieldName}' Decimal does not exist in table '{this.Table.TableName}'."); ;
        }

        /// <summary>
        /// Only the timestamp column can be assigned here.
        /// </summary>
        public override void SetDateTime(string fieldName, DateTime val)
        {
            switch(fieldName)
            {
                case "ts": field_ts.Data = val; break;
                default: throw new ArgumentOutOfRangeException("fieldName", $"Field '{fieldName}' DateTime does not exist in table '{this.Table.TableName}'."); ;
            }
        }

        /// <summary>
        /// Assigning directives stores a value through Data; clearing it to a null column state
        /// goes through SetNull instead.
        /// </summary>
        public override void SetString(string fieldName, string val)
        {
            switch(fieldName)
            {
                case "agent_id": field_agent_id.Data = val; break;
                case "module_type": field_module_type.Data = val; break;
                case "name": field_name.Data = val; break;
                case "ds_id": field_ds_id.Data = val; break;
                case "directives": field_directives.Data = val; break;
                case "autor": field_autor.Data = val; break;
                default: throw new ArgumentOutOfRangeException("fieldName", $"Field '{fieldName}' String does not exist in table '{this.Table.TableName}'."); ;
            }
        }

        /// <summary>
        /// Uses the same key shape as the other rows. module_type is not part of it, so two rows
        /// with the same agent and instance but different module types give equal keys.
        /// </summary>
        public override string GetKey()
        {
            string key = field_agent_id.DataSqlString + "|" +
            field_instance_id.DataSqlString;
            return key;
        }
    };
    //Таблица модулей службы уведомлений (СМС)
    public sealed class orm_ag_module_sms : OrmDataRow
    {
        //Id агента-носителя
        private OrmDataFieldString field_agent_id;
        /// <summary>
        /// The row for this table has three int interval columns, refresh_interval, copy_interval
        /// and info_log_interval, next to the columns shared by all four rows. Every property here
        /// delegates to its field's Data.
        /// </summary>
        public string agent_id
        {
            get { return field_agent_id.Data; }
            set { field_agent_id.Data = value; }
        }
        //Id экземпляра
        private OrmDataFieldInt field_instance_id;
        public int instance_id
        {
            get { return field_instance_id.Data; }
            set { field_instance_id.Data = value; }
        }
        //Действительность
        private OrmDataFieldBool field_validity;
        public bool validity
        {
            get { return field_validity.Data; }
            set { field_validity.Data = value; }
        }
        //Индикатор импорта записи
        private OrmDataFieldBool field_imported;
        public bool imported
        {
            get { return field_imported.Data; }
            set { field_imported.Data = value; }
        }
        //Название
        private OrmDataFieldString field_name;
        public string name
        {
            get { return field_name.Data; }
            set { field_name.Data = value; }
        }
        //ДИ - строка подключения
        private OrmDataFieldString field_ds_id;
        public string ds_id
        {
            get { return field_ds_id.Data; }
            set { field_ds_id.Data = value; }
        }
        //Интервал обновления свойств
        private OrmDataFieldInt field_refresh_interval;
        /// <summary>
        /// refresh_interval and the two intervals after it are plain int columns with no bounds
        /// applied in this class.
        /// </summary>
        public int refresh_interval
        {
            get { return field_refresh_interval.Data; }
            set { field_refresh_interval.Data = value; }
        }
        //Интервал перестановки файлов
        private OrmDataFieldInt field_copy_interval;
        public int copy_interval
        {
            get { return field_copy_interval.Data; }
            set { field_copy_interval.Data = value; }
        }
        //Интервал записи информационного журнала
        private OrmDataFieldInt field_info_log_interval;
        public int info_log_interval
        {
            get { return field_info_log_interval.Data; }
            set { field_info_log_interval.Data = value; }
        }
        //Автор
        private OrmDataFieldString field_autor;
        public string autor
        {
            get { return field_autor.Data; }
            set { field_autor.Data = value; }
        }
        //Метка времени
        private OrmDataFieldDateTime field_ts;
        public DateTime ts
        {
            get { return field_ts.Data; }
            set { field_ts.Data = value; }
        }

        /// <summary>
        /// Builds eleven non-nullable fields. This is why SetNull below has no working case.
        /// </summary>
        public orm_ag_module_sms(OrmTableDescriptor table) : base(table)
        {
            //Id агента-носителя
            field_agent_id = new OrmDataFieldString("agent_id", table);
            //Id экземпляра
            field_instance_id = new OrmDataFieldInt("instance_id", table);
            //Действительность
            field_validity = new OrmDataFieldBool("validity", table);
            //Индикатор импорта записи
            field_imported = new OrmDataFieldBool("imported", table);
            //Название
            field_name = new OrmDataFieldString("name", table);
            //ДИ - строка подключения
            field_ds_id = new OrmDataFieldString("ds_id", table);
            //Интервал обновления свойств
            field_refresh_interval = new OrmDataFieldInt("refresh_interval", table);
            //Интервал перестановки файлов
            field_copy_interval = new OrmDataFieldInt("copy_interval", table);
            //Интервал записи информационного журнала
            field_info_log_interval = new OrmDataFieldInt("info_log_interval", table);
            //Автор
            field_autor = new OrmDataFieldString("autor", table);
            //Метка времени
            field_ts = new OrmDataFieldDateTime("ts", table);
        }

        /// <summary>
        /// Covers all eleven columns, so it is the safe first call when only a column name is
        /// known. Unknown names throw as in the typed accessors.
        /// </summary>
        public override bool GetIsNull(string fieldName)
        {
            switch(fieldName)
            {
                case "agent_id": return field_agent_id.IsNull;
                case "instance_id": return field_instance_id.IsNull;
                case "validity": return field_validity.IsNull;
                case "imported": return field_imported.IsNull;
                case "name": return field_name.IsNull;
                case "ds_id": return field_ds_id.IsNull;
                case "refresh_interval": return field_refresh_interval.IsNull;
                case "copy_interval": return field_copy_interval.IsNull;
                case "info_log_interval": return field_info_log_interval.IsNull;
                case "autor": return field_autor.IsNull;
                case "ts": return field_ts.IsNull;
                default: throw new ArgumentOutOfRangeException("fieldName", $"Field '{fieldName}' does not exist in table '{this.Table.TableName}'."); ;
            }
        }

        /// <summary>
        /// Only validity and imported are bool columns in this row.
        /// </summary>
        public override bool GetBool(string fieldName)
        {
            switch(fieldName)
            {
                case "validity": return field_validity.Data;
                case "imported": return field_imported.Data;
                default: throw new ArgumentOutOfRangeException("fieldName", $"Field '{fieldName}' Bool does not exist in table '{this.Table.TableName}'."); ;
            }
        }

        /// <summary>
        /// Four int columns, the most of any row here. instance_id is the one among them that also
        /// feeds GetKey.
        /// </summary>
        public override int GetInt(string fieldName)
        {
            switch(fieldName)
            {
                case "instance_id": return field_instance_id.Data;
                case "refresh_interval": return field_refresh_interval.Data;
                case "copy_interval": return field_copy_interval.Data;
                case "info_log_interval": return field_info_log_interval.Data;
                default: throw new ArgumentOutOfRangeException("fieldName", $"Field '{fieldName}' Int does not exist in table '{this.Table.TableName}'."); ;
            }
        }

        /// <summary>
        /// No long column exists, so every call throws.
        /// </summary>
        public override long GetLong(string fieldName)
        {
            throw new ArgumentOutOfRangeException("fieldName", $"Field '{fieldName}' Long does not exist in table '{this.Table.TableName}'."); ;
        }

        /// <summary>
        /// No decimal column exists, so every call throws.
        /// </summary>
        public override decimal GetDecimal(string fieldName)
        {
            throw new ArgumentOutOfRangeException("fieldName", $"Field '{fieldName}' Decimal does not exist in table '{this.Table.TableName}'."); ;
        }

        /// <summary>
        /// Only "ts" is accepted; the interval columns are ints, so GetDateTime("refresh_interval")
        /// throws.
        /// </summary>
        public override DateTime GetDateTime(string fieldName)
        {
            switch(fieldName)
            {
                case "ts": return field_ts.Data;
                default: throw new ArgumentOutOfRangeException("fieldName", $"Field '{fieldName}' DateTime does not exist in table '{this.Table.TableName}'."); ;
            }
        }

        /// <summary>
        /// Four string columns: agent_id, name, ds_id and autor.
        /// </summary>
        public override string GetString(string fieldName)
        {
            switch(fieldName)
            {
                case "agent_id": return field_agent_id.Data;
                case "name": return field_name.Data;
                case "ds_id": return field_ds_id.Data;
                case "autor": return field_autor.Data;
                default: throw new ArgumentOutOfRangeException("fieldName", $"Field '{fieldName}' String does not exist in table '{this.Table.TableName}'."); ;
            }
        }

        /// <summary>
        /// With no null-capable field, this throws for every name.
        /// </summary>
        public override void SetNull(string fieldName)
        {
            throw new ArgumentOutOfRangeException("fieldName", $"Field '{fieldName}' Null does not exist in table '{this.Table.TableName}'."); ;
        }

        /// <summary>
        /// The two bool flags are set by name here; any other name leaves the row untouched and
        /// throws.
        /// </summary>
        public override void SetBool(string fieldName, bool val)
        {
            switch(fieldName)
            {
                case "validity": field_validity.Data = val; break;
                case "imported": field_imported.Data = val; break;
                default: throw new ArgumentOutOfRangeException("fieldName", $"Field '{fieldName}' Bool does not exist in table '{this.Table.TableName}'."); ;
            }
        }

        /// <summary>
        /// Sets any of the four int columns. The switch only picks the field; the value is stored
        /// as given.
        /// </summary>
        public override void SetInt(string fieldName, int val)
        {
            switch(fieldName)
            {
                case "instance_id": field_instance_id.Data = val; break;
                case "refresh_interval": field_refresh_interval.Data = val; break;
                case "copy_interval": field_copy_interval.Data = val; break;
                case "info_log_interval": field_info_log_interval.Data = val; break;
                default: throw new ArgumentOutOfRangeException("fieldName", $"Field '{fieldName}' Int does not exist in table '{this.Table.TableName}'."); ;
            }
        }

        /// <summary>
        /// Always throws, since the row declares no long column.
        /// </summary>
        public override void SetLong(string fieldName, long val)
        {
            throw new ArgumentOutOfRangeException("fieldName", $"Field '{fieldName}' Long does not exist in table '{this.Table.TableName}'."); ;
        }

        /// <summary>
        /// Always throws, since the row declares no decimal column.
        /// </summary>
        public override void SetDecimal(string fieldName, decimal val)
        {
            throw new ArgumentOutOfRangeException("fieldName", $"Field '{fieldName}' Decimal does not exist in table '{this.Table.TableName}'."); ;
        }

        /// <summary>
        /// Assigns the timestamp; no other DateTime column exists.
        /// </summary>
        public override void SetDateTime(string fieldName, DateTime val)
        {
            switch(fieldName)
            {
                case "ts": field_ts.Data = val; break;
                default: throw new ArgumentOutOfRangeException("fieldName", $"Field '{fieldName}' DateTime does not exist in table '{this.Table.TableName}'."); ;
            }
        }

        /// <summary>
        /// val is passed to Data without checks; an unknown name throws before anything is written.
        /// </summary>
        public override void SetString(string fieldName, string val)
        {
            switch(fieldName)
            {
                case "agent_id": field_agent_id.Data = val; break;
                case "name": field_name.Data = val; break;
                case "ds_id": field_ds_id.Data = val; break;
                case "autor": field_autor.Data = val; break;
                default: throw new ArgumentOutOfRangeException("fieldName", $"Field '{fieldName}' String does not exist in table '{this.Table.TableName}'."); ;
            }
        }

        /// <summary>
        /// Key is agent_id SQL text, a pipe, then instance_id SQL text. The interval columns play
        /// no part in the key.
        /// </summary>
        public override string GetKey()
        {
            string key = field_agent_id.DataSqlString + "|" +
            field_instance_id.DataSqlString;
            return key;
        }
    };
    /// <summary>
    /// Row holding a server host and port next to the shared columns. server_host is reached by
    /// name through GetString and SetString, and server_port through GetInt and SetInt.
    /// </summary>
    public sealed class orm_ag_module_v_ter : OrmDataRow
    {
        //Id агента-носителя
        private OrmDataFieldString field_agent_id;
        public string agent_id
        {
            get { return field_agent_id.Data; }
            set { field_agent_id.Data = value; }
        }
        //Id экземпляра
        private OrmDataFieldInt field_instance_id;
        public int instance_id
        {
            get { return field_instance_id.Data; }
            set { field_instance_id.Data = value; }
        }
        //Действительность
        private OrmDataFieldBool field_validity;
        public bool validity
        {
            get { return field_validity.Data; }
            set { field_validity.Data = value; }
        }
        //Индикатор импорта записи
        private OrmDataFieldBool field_imported;
        public bool imported
        {
            get { return field_imported.Data; }
            set { field_imported.Data = value; }
        }
        //Название
        private OrmDataFieldString field_name;
        public string name
        {
            get { return field_name.Data; }
            set { field_name.Data = value; }
        }
        //ДИ - строка подключения
        private OrmDataFieldString field_ds_id;
        public string ds_id
        {
            get { return field_ds_id.Data; }
            set { field_ds_id.Data = value; }
        }
        //Сетевой хост сервера
        private OrmDataFieldString field_server_host;
        public string server_host
        {
            get { return field_server_host.Data; }
            set { field_server_host.Data = value; }
        }
        //Порт сервера
        private OrmDataFieldInt field_server_port;
        /// <summary>
        /// No range check happens here; the int goes straight to the field's Data, so values
        /// outside the usual port range are stored as given.
        /// </summary>
        public int server_port
        {
            get { return field_server_port.Data; }
            set { field_server_port.Data = value; }
        }
        //Автор
        private OrmDataFieldString field_autor;
        public string autor
        {
            get { return field_autor.Data; }
            set { field_autor.Data = value; }
        }
        //Метка времени
        private OrmDataFieldDateTime field_ts;
        public DateTime ts
        {
            get { return field_ts.Data; }
            set { field_ts.Data = value; }
        }

        /// <summary>
        /// Creates ten fields, each bound to its column name and the shared table descriptor; none
        /// is null-capable.
        /// </summary>
        public orm_ag_module_v_ter(OrmTableDescriptor table) : base(table)
        {
            //Id агента-носителя
            field_agent_id = new OrmDataFieldString("agent_id", table);
            //Id экземпляра
            field_instance_id = new OrmDataFieldInt("instance_id", table);
            //Действительность
            field_validity = new OrmDataFieldBool("validity", table);
            //Индикатор импорта записи
            field_imported = new OrmDataFieldBool("imported", table);
            //Название
            field_name = new OrmDataFieldString("name", table);
            //ДИ - строка подключения
            field_ds_id = new OrmDataFieldString("ds_id", table);
            //Сетевой хост сервера
            field_server_host = new OrmDataFieldString("server_host", table);
            //Порт сервера
            field_server_port = new OrmDataFieldInt("server_port", table);
            //Автор
            field_autor = new OrmDataFieldString("autor", table);
            //Метка времени
            field_ts = new OrmDataFieldDateTime("ts", table);
        }

        /// <summary>
        /// Lists all ten columns, including server_host and server_port.
        /// </summary>
        public override bool GetIsNull(string fieldName)
        {
            switch(fieldName)
            {
                case "agent_id": return field_agent_id.IsNull;
                case "instance_id": return field_instance_id.IsNull;
                case "validity": return field_validity.IsNull;
                case "imported": return field_imported.IsNull;
                case "name": return field_name.IsNull;
                case "ds_id": return field_ds_id.IsNull;
                case "server_host": return field_server_host.IsNull;
                case "server_port": return field_server_port.IsNull;
                case "autor": return field_autor.IsNull;
                case "ts": return field_ts.IsNull;
                default: throw new ArgumentOutOfRangeException("fieldName", $"Field '{fieldName}' does not exist in table '{this.Table.TableName}'."); ;
            }
        }

        /// <summary>
        /// Only validity and imported are bool columns here.
        /// </summary>
        public override bool GetBool(string fieldName)
        {
            switch(fieldName)
            {
                case "validity": return field_validity.Data;
                case "imported": return field_imported.Data;
                default: throw new ArgumentOutOfRangeException("fieldName", $"Field '{fieldName}' Bool does not exist in table '{this.Table.TableName}'."); ;
            }
        }

        /// <summary>
        /// The int columns are instance_id and server_port; both come back exactly as stored.
        /// </summary>
        public override int GetInt(string fieldName)
        {
            switch(fieldName)
            {
                case "instance_id": return field_instance_id.Data;
                case "server_port": return field_server_port.Data;
                default: throw new ArgumentOutOfRangeException("fieldName", $"Field '{fieldName}' Int does not exist in table '{this.Table.TableName}'."); ;
            }
        }

        /// <summary>
        /// No long column exists, so every call throws.
        /// </summary>
        public override long GetLong(string fieldName)
        {
            throw new ArgumentOutOfRangeException("fieldName", $"Field '{fieldName}' Long does not exist in table '{this.Table.TableName}'."); ;
        }

        /// <summary>
        /// No decimal column exists, so every call throws.
        /// </summary>
        public override decimal GetDecimal(string fieldName)
        {
            throw new ArgumentOutOfRangeException("fieldName", $"Field '{fieldName}' Decimal does not exist in table '{this.Table.TableName}'."); ;
        }

        /// <summary>
        /// ts is the only DateTime column in this row.
        /// </summary>
        public override DateTime GetDateTime(string fieldName)
        {
            switch(fieldName)
            {
                case "ts": return field_ts.Data;
                default: throw new ArgumentOutOfRangeException("fieldName", $"Field '{fieldName}' DateTime does not exist in table '{this.Table.TableName}'."); ;
            }
        }

        /// <summary>
        /// server_host is one of five string columns. server_port is not listed here because it is
        /// held as an int.
        /// </summary>
        public override string GetString(string fieldName)
        {
            switch(fieldName)
            {
                case "agent_id": return field_agent_id.Data;
                case "name": return field_name.Data;
                case "ds_id": return field_ds_id.Data;
                case "server_host": return field_server_host.Data;
                case "autor": return field_autor.Data;
                default: throw new ArgumentOutOfRangeException("fieldName", $"Field '{fieldName}' String does not exist in table '{this.Table.TableName}'."); ;
            }
        }

        /// <summary>
        /// No field in this row is null-capable, so this always throws.
        /// </summary>
        public override void SetNull(string fieldName)
        {
            throw new ArgumentOutOfRangeException("fieldName", $"Field '{fieldName}' Null does not exist in table '{this.Table.TableName}'."); ;
        }

        /// <summary>
        /// Sets a bool flag by name; unknown names throw before any field changes.
        /// </summary>
        public override void SetBool(string fieldName, bool val)
        {
            switch(fieldName)
            {
                case "validity": field_validity.Data = val; break;
                case "imported": field_imported.Data = val; break;
                default: throw new ArgumentOutOfRangeException("fieldName", $"Field '{fieldName}' Bool does not exist in table '{this.Table.TableName}'."); ;
            }
        }

        /// <summary>
        /// Writes instance_id or server_port. Writing instance_id changes the row's key.
        /// </summary>
        public override void SetInt(string fieldName, int val)
        {
            switch(fieldName)
            {
                case "instance_id": field_instance_id.Data = val; break;
                case "server_port": field_server_port.Data = val; break;
                default: throw new ArgumentOutOfRangeException("fieldName", $"Field '{fieldName}' Int does not exist in table '{this.Table.TableName}'."); ;
            }
        }

        /// <summary>
        /// Always throws, since the row declares no long column.
        /// </summary>
        public override void SetLong(string fieldName, long val)
        {
            throw new ArgumentOutOfRangeException("fieldName", $"Field '{fieldName}' Long does not exist in table '{this.Table.TableName}'."); ;
        }

        /// <summary>
        /// Always throws, since the row declares no decimal column.
        /// </summary>
        public override void SetDecimal(string fieldName, decimal val)
        {
            throw new ArgumentOutOfRangeException("fieldName", $"Field '{fieldName}' Decimal does not exist in table '{this.Table.TableName}'."); ;
        }

        /// <summary>
        /// Only the timestamp can be set by name through this method.
        /// </summary>
        public override void SetDateTime(string fieldName, DateTime val)
        {
            switch(fieldName)
            {
                case "ts": field_ts.Data = val; break;
                default: throw new ArgumentOutOfRangeException("fieldName", $"Field '{fieldName}' DateTime does not exist in table '{this.Table.TableName}'."); ;
            }
        }

        /// <summary>
        /// Writes one of five string columns, server_host among them, without validating the text.
        /// </summary>
        public override void SetString(string fieldName, string val)
        {
            switch(fieldName)
            {
                case "agent_id": field_agent_id.Data = val; break;
                case "name": field_name.Data = val; break;
                case "ds_id": field_ds_id.Data = val; break;
                case "server_host": field_server_host.Data = val; break;
                case "autor": field_autor.Data = val; break;
                default: throw new ArgumentOutOfRangeException("fieldName", $"Field '{fieldName}' String does not exist in table '{this.Table.TableName}'."); ;
            }
        }

        /// <summary>
        /// Same key shape as the other rows, so server_host and server_port do not distinguish rows
        /// that share agent_id and instance_id.
        /// </summary>
        public override string GetKey()
        {
            string key = field_agent_id.DataSqlString + "|" +
            field_instance_id.DataSqlString;
            return key;
        }
    };
}//namespace SyviRo.Utils
