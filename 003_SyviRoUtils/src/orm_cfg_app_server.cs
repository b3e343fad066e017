/*
 * Holds one row of cfg_app_server as 48 typed column wrappers, each reachable through a typed
 * property and through OrmDataRow overrides that switch on the column name and read or write the
 * wrapper of matching type, with enum columns exposed as raw ints there. GetIsNull covers every
 * column, SetNull only the five nullable text columns, and GetKey builds the row key from
 * server_id alone. The cloudflare_api_key column can also pass through asymmetric encryption,
 * using a fixed public key to write, a key fetched at read time to decrypt, and server_id as salt,
 * so server_id must be set first and kept unchanged.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace SyviRo.Utils
{
    /// <summary>
    ///This class is auto generated and maps to database table cfg_app_server
    /// </summary>
    public sealed class orm_cfg_app_server : OrmDataRow
    {
        /// <summary>
        /// Each column lives in its own wrapper, and its typed property, the name-based Get/Set
        /// method for its type and GetIsNull all read and write that same wrapper, so a value set
        /// one way is seen by the others. The wrapper type decides which name-based method accepts
        /// the column: OrmDataFieldEnum and OrmDataFieldInt go through GetInt/SetInt,
        /// OrmDataFieldBool through GetBool/SetBool, OrmDataFieldDateTime through
        /// GetDateTime/SetDateTime, and both string wrappers through GetString/SetString.
        /// </summary>
        private OrmDataFieldString field_server_id;
        private OrmDataFieldString field_name;
        private OrmDataFieldEnum field_service_purpose;
        private OrmDataFieldBool field_app_listener;
        private OrmDataFieldBool field_web_listener;
        private OrmDataFieldBool field_web_app_listener;
        private OrmDataFieldBool field_web_dav_listener;
        private OrmDataFieldBool field_agent;
        private OrmDataFieldString field_loader_guid;
        private OrmDataFieldString field_app_guid;
        /// <summary>
        /// OrmDataFieldStringNull marks a column that SetNull accepts; cloudflare_api_key,
        /// incr_avail_uri, lic_data and ver_data have the same type, and no other column does. A
        /// new nullable column needs its own case in SetNull as well.
        /// </summary>
        private OrmDataFieldStringNull field_stop_warning;
        private OrmDataFieldBool field_wait_for_init;
        private OrmDataFieldEnum field_distr_channel;
        private OrmDataFieldString field_except_mail_sndr;
        private OrmDataFieldString field_except_mail_rec;
        private OrmDataFieldEnum field_log_login;
        private OrmDataFieldEnum field_check_pwned;
        private OrmDataFieldInt field_failed_login_attempt;
        private OrmDataFieldInt field_failed_login_mins;
        private OrmDataFieldEnum field_login_on_behalf;
        private OrmDataFieldBool field_login_with_rights;
        private OrmDataFieldEnum field_developer_mode;
        private OrmDataFieldEnum field_ift_enabled;
        private OrmDataFieldBool field_service_port;
        private OrmDataFieldString field_ka_mail;
        private OrmDataFieldString field_ca_name;
        private OrmDataFieldBool field_ca_app_server;
        private OrmDataFieldString field_ca_wpf;
        /// <summary>
        /// Holds whatever text was last assigned: ciphertext when written through
        /// cloudflare_api_keySecured, plain text when written through cloudflare_api_key or
        /// SetString. Only the secured property encrypts or decrypts.
        /// </summary>
        private OrmDataFieldStringNull field_cloudflare_api_key;
        private OrmDataFieldEnum field_serial_comm;
        private OrmDataFieldEnum field_serial_cache;
        private OrmDataFieldBool field_pres_cache;
        private OrmDataFieldBool field_sql_cache;
        private OrmDataFieldString field_defa_skin;
        private OrmDataFieldString field_defa_color_scheme;
        private OrmDataFieldString field_defa_login_params;
        private OrmDataFieldString field_primary_server_id;
        private OrmDataFieldBool field_prim_svr_is_active;
        private OrmDataFieldString field_incr_avail_host;
        private OrmDataFieldInt field_incr_avail_port;
        private OrmDataFieldString field_incr_avail_name;
        private OrmDataFieldStringNull field_incr_avail_uri;
        private OrmDataFieldStringNull field_lic_data;
        private OrmDataFieldDateTime field_lic_data_ts;
        private OrmDataFieldStringNull field_ver_data;
        private OrmDataFieldDateTime field_ver_data_ts;
        private OrmDataFieldString field_autor;
        private OrmDataFieldDateTime field_ts;

        ///<summary>
        ///Gets privateKey. This key is used to decipher cloudflare_api_keySecured.
        ///</summary>
        private TaltatiaSecureString privateKey
        {
            // NoInlining stops the JIT from folding this getter into its callers, so it always
            // runs as its own method.
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                // The key is fetched under the name "0" through a fresh nestedSender instance,
                // which serves as the ITaltatiaPassword the call needs. A new sender is made on every
                // read.
                return TaltatiaData.GetString(new nestedSender(), "0");
            }
        }





        /// <summary>
        ///This property returns public key.
        /// </summary>
        public string PublicKey
        {
            get
            {
                // Fixed key text handed to EncryptAsymmetric by the cloudflare_api_keySecured
                // setter. It must stay paired with the key that privateKey returns, because the
                // getter decrypts with that key; replacing only one of the two leaves values
                // written under the other unreadable.
                return "0x0602000000a4000052534131000800000100010071114bd33495cf1d96373a48fde324b325f00d17704b729054e1a1990b9519d4a8e87d557a567926eb18e1dc96b65affa68817ccb4bf009aa3a63757ee0e76cd0a1b79cc4dd57b91866a005ebe22d5fdc5e0ea0aec2cd1aea03ca343195f2f0fb74326ce46f18bd78443ddc17e955617b38063da34339d31d40fefacefecc6a3a5f8c6b46a0ec8226cae7ad0e289d6553fa3647d92b117c11b0102e6da2831f608ce3035e93796a6bcbba4ec21d894192d65ee7c94dd53cd8c6419cc13336854352d870c3f106cc451e7ac56efefabf7e5b424d304be1c6dfa3779a7fe786462966ce6e0fbd18f55f39cf533efd184722f03908db58817bb92c44f4a3cdabfb1";
            }
        }




        /// <summary>
        ///This property returns salt, but the same value as primary key. 
        /// </summary>
        public string Salt
        {
            get
            {
                // Returns the current server_id, so the salt is not stored on its own and changes
                // whenever server_id does. The encrypt and decrypt calls in
                // cloudflare_api_keySecured each read it when they run: a value written while
                // server_id is "A" is decrypted with salt "A" only if server_id is still "A" at
                // read time.
                return this.field_server_id.Data;
            }
        }









        /// <summary>
        /// Gets or sets server_id.
        /// </summary>
        public string server_id
        {
            // Besides the column value, server_id feeds Salt and GetKey, so assigning it also
            // changes the row key and the salt used for cloudflare_api_keySecured.
            get { return this.field_server_id.Data; }
            set { this.field_server_id.Data = value; }
        }




        /// <summary>
        /// Gets or sets name.
        /// </summary>
        public string name
        {
            get { return this.field_name.Data; }
            set { this.field_name.Data = value; }
        }



        /// <summary>
        /// Gets or sets service_purpose.
        /// </summary>
        public SyviRo.Utils.TaltatiaServerPurposeOrmEnum service_purpose
        {
            // Enum columns are typed here through GetData<T>/SetData<T>, while GetInt and SetInt
            // read and write the same wrapper's Data as an int. Both views share one stored value:
            // after service_purpose is set, GetInt("service_purpose") returns that member's int
            // value, and SetInt with an int changes what this property returns.
            get { return this.field_service_purpose.GetData<TaltatiaServerPurposeOrmEnum>(); }
            set { this.field_service_purpose.SetData<TaltatiaServerPurposeOrmEnum>(value); }
        }



        /// <summary>
        /// Gets or sets app_listener.
        /// </summary>
        public bool app_listener
        {
            // Bool columns map straight to the wrapper's Data; GetBool and SetBool reach the same
            // wrapper by name.
            get { return this.field_app_listener.Data; }
            set { this.field_app_listener.Data = value; }
        }




        /// <summary>
        /// Gets or sets web_listener.
        /// </summary>
        public bool web_listener
        {
            get { return this.field_web_listener.Data; }
            set { this.field_web_listener.Data = value; }
        }




        /// <summary>
        /// Gets or sets web_app_listener.
        /// </summary>
        public bool web_app_listener
        {
            get { return this.field_web_app_listener.Data; }
            set { this.field_web_app_listener.Data = value; }
        }




        /// <summary>
        /// Gets or sets web_dav_listener.
        /// </summary>
        public bool web_dav_listener
        {
            get { return this.field_web_dav_listener.Data; }
            set { this.field_web_dav_listener.Data = value; }
        }




        /// <summary>
        /// Gets or sets agent.
        /// </summary>
        public bool agent
        {
            get { return this.field_agent.Data; }
            set { this.field_agent.Data = value; }
        }





        /// <summary>
        /// Gets or sets loader_guid.
        /// </summary>
        public string loader_guid
        {
            get { return this.field_loader_guid.Data; }
            set { this.field_loader_guid.Data = value; }
        }




        /// <summary>
        /// Gets or sets app_guid.
        /// </summary>
        public string app_guid
        {
            get { return this.field_app_guid.Data; }
            set { this.field_app_guid.Data = value; }
        }




        /// <summary>
        /// Gets or sets stop_warning.
        /// </summary>
        public string stop_warning
        {
            // stop_warning is one of the nullable text columns; GetIsNull reports its null state,
            // and SetNull("stop_warning") is accepted.
            get { return this.field_stop_warning.Data; }
            set { this.field_stop_warning.Data = value; }
        }




        /// <summary>
        /// Gets or sets wait_for_init.
        /// </summary>
        public bool wait_for_init
        {
            get { return this.field_wait_for_init.Data; }
            set { this.field_wait_for_init.Data = value; }
        }



        /// <summary>
        /// Gets or sets distr_channel.
        /// </summary>
        public SyviRo.Utils.TaltatiaServerDistributionChannelEnum distr_channel
        {
            get { return this.field_distr_channel.GetData<TaltatiaServerDistributionChannelEnum>(); }
            set { this.field_distr_channel.SetData<TaltatiaServerDistributionChannelEnum>(value); }
        }





        /// <summary>
        /// Gets or sets except_mail_sndr.
        /// </summary>
        public string except_mail_sndr
        {
            get { return this.field_except_mail_sndr.Data; }
            set { this.field_except_mail_sndr.Data = value; }
        }




        /// <summary>
        /// Gets or sets except_mail_rec.
        /// </summary>
        public string except_mail_rec
        {
            get { return this.field_except_mail_rec.Data; }
            set { this.field_except_mail_rec.Data = value; }
        }



        /// <summary>
        /// Gets or sets log_login.
        /// </summary>
        public SyviRo.Utils.TaltatiaLogLoginsOrmEnum log_login
        {
            get { return this.field_log_login.GetData<TaltatiaLogLoginsOrmEnum>(); }
            set { this.field_log_login.SetData<TaltatiaLogLoginsOrmEnum>(value); }
        }



        /// <summary>
        /// Gets or sets check_pwned.
        /// </summary>
        public SyviRo.Utils.TaltatiaCheckPwnedOrmEnum check_pwned
        {
            get { return this.field_check_pwned.GetData<TaltatiaCheckPwnedOrmEnum>(); }
            set { this.field_check_pwned.SetData<TaltatiaCheckPwnedOrmEnum>(value); }
        }




        /// <summary>
        /// Gets or sets failed_login_attempt.
        /// </summary>
        public int failed_login_attempt
        {
            // Plain int columns share GetInt/SetInt with the enum columns; failed_login_attempt,
            // failed_login_mins and incr_avail_port are the only non-enum names there.
            get { return this.field_failed_login_attempt.Data; }
            set { this.field_failed_login_attempt.Data = value; }
        }




        /// <summary>
        /// Gets or sets failed_login_mins.
        /// </summary>
        public int failed_login_mins
        {
            get { return this.field_failed_login_mins.Data; }
            set { this.field_failed_login_mins.Data = value; }
        }



        /// <summary>
        /// Gets or sets login_on_behalf.
        /// </summary>
        public SyviRo.Utils.TaltatiaLoginOnBehalfOrmEnum login_on_behalf
        {
            get { return this.field_login_on_behalf.GetData<TaltatiaLoginOnBehalfOrmEnum>(); }
            set { this.field_login_on_behalf.SetData<TaltatiaLoginOnBehalfOrmEnum>(value); }
        }




        /// <summary>
        /// Gets or sets login_with_rights.
        /// </summary>
        public bool login_with_rights
        {
            get { return this.field_login_with_rights.Data; }
            set { this.field_login_with_rights.Data = value; }
        }



        /// <summary>
        /// Gets or sets developer_mode.
        /// </summary>
        public SyviRo.Utils.DeveloperModeEnum developer_mode
        {
            get { return this.field_developer_mode.GetData<DeveloperModeEnum>(); }
            set { this.field_developer_mode.SetData<DeveloperModeEnum>(value); }
        }



        /// <summary>
        /// Gets or sets ift_enabled.
        /// </summary>
        public SyviRo.Utils.TaltatiaIftEnabledOrmEnum ift_enabled
        {
            get { return this.field_ift_enabled.GetData<TaltatiaIftEnabledOrmEnum>(); }
            set { this.field_ift_enabled.SetData<TaltatiaIftEnabledOrmEnum>(value); }
        }




        /// <summary>
        /// Gets or sets service_port.
        /// </summary>
        public bool service_port
        {
            get { return this.field_service_port.Data; }
            set { this.field_service_port.Data = value; }
        }





        /// <summary>
        /// Gets or sets ka_mail.
        /// </summary>
        public string ka_mail
        {
            get { return this.field_ka_mail.Data; }
            set { this.field_ka_mail.Data = value; }
        }




        /// <summary>
        /// Gets or sets ca_name.
        /// </summary>
        public string ca_name
        {
            get { return this.field_ca_name.Data; }
            set { this.field_ca_name.Data = value; }
        }




        /// <summary>
        /// Gets or sets ca_app_server.
        /// </summary>
        public bool ca_app_server
        {
            get { return this.field_ca_app_server.Data; }
            set { this.field_ca_app_server.Data = value; }
        }




        /// <summary>
        /// Gets or sets ca_wpf.
        /// </summary>
        public string ca_wpf
        {
            get { return this.field_ca_wpf.Data; }
            set { this.field_ca_wpf.Data = value; }
        }




        /// <summary>
        /// Gets or sets cloudflare_api_key.
        /// </summary>
        public string cloudflare_api_key
        {
            // Reads and writes the stored text with no encryption step. After a write through
            // cloudflare_api_keySecured this returns ciphertext, and a value assigned here is what
            // the secured getter will later pass to decryption.
            get { return this.field_cloudflare_api_key.Data; }
            set { this.field_cloudflare_api_key.Data = value; }
        }



        /// <summary>
        /// Gets or sets cloudflare_api_keySecured.
        /// </summary>
        public TaltatiaSecureString cloudflare_api_keySecured
        {
            // Decrypts on every read; nothing is cached, so each access fetches the private key
            // again through privateKey and runs the full decryption.
            get
            {
                // The stored text is expected in the form the setter below writes.
                string stringEncrypted = this.field_cloudflare_api_key.Data;
                // The private key arrives as a secure string and is turned into plain text for the
                // call, and Salt supplies the current server_id. The method and the two encoding
                // styles mirror the setter: the setter passes Hexa_16bytes then
                // Base64_NoRightContentBits, and this call passes them in swapped order. Any
                // change to the method, the salt source or either encoding style on one side needs
                // the matching change on the other.
                string stringDecrypted = TaltatiaEncryption.DecryptAsymmetric(stringEncrypted, TaltatiaSecureString.FromSecure(this.privateKey), this.Salt, TaltatiaEncryption.AsymmetricMethod.SHA256Base64, TaltatiaEncryption.BytesEncodingStyle.Base64_NoRightContentBits, TaltatiaEncryption.BytesEncodingStyle.Hexa_16bytes);
                // The plain result is wrapped back into a TaltatiaSecureString before it leaves
                // the property.
                return TaltatiaSecureString.ToTaltatiaSecure(stringDecrypted);
            }
            set
            {
                // The incoming secure value is turned into plain text first, since
                // EncryptAsymmetric takes a string.
                string stringToEncrypt = TaltatiaSecureString.FromSecure(value);
                // Encryption uses only the PublicKey text, so writing never fetches privateKey.
                // Salt is read at this moment, so server_id must already hold its final value.
                string stringEncrypted = TaltatiaEncryption.EncryptAsymmetric(stringToEncrypt, this.PublicKey, this.Salt, TaltatiaEncryption.AsymmetricMethod.SHA256Base64, TaltatiaEncryption.BytesEncodingStyle.Hexa_16bytes, TaltatiaEncryption.BytesEncodingStyle.Base64_NoRightContentBits);
                // Only ciphertext is stored; the same wrapper backs cloudflare_api_key and
                // GetString("cloudflare_api_key"), which return it unchanged.
                this.field_cloudflare_api_key.Data = stringEncrypted;
            }
        }




        /// <summary>
        /// Gets or sets serial_comm.
        /// </summary>
        public SyviRo.Utils.TaltatiaSerializationTargetOrmEnum serial_comm
        {
            get { return this.field_serial_comm.GetData<TaltatiaSerializationTargetOrmEnum>(); }
            set { this.field_serial_comm.SetData<TaltatiaSerializationTargetOrmEnum>(value); }
        }



        /// <summary>
        /// Gets or sets serial_cache.
        /// </summary>
        public SyviRo.Utils.TaltatiaCacheTypeOrmEnum serial_cache
        {
            get { return this.field_serial_cache.GetData<TaltatiaCacheTypeOrmEnum>(); }
            set { this.field_serial_cache.SetData<TaltatiaCacheTypeOrmEnum>(value); }
        }




        /// <summary>
        /// Gets or sets pres_cache.
        /// </summary>
        public bool pres_cache
        {
            get { return this.field_pres_cache.Data; }
            set { this.field_pres_cache.Data = value; }
        }




        /// <summary>
        /// Gets or sets sql_cache.
        /// </summary>
        public bool sql_cache
        {
            get { return this.field_sql_cache.Data; }
            set { this.field_sql_cache.Data = value; }
        }




        /// <summary>
        /// Gets or sets defa_skin.
        /// </summary>
        public string defa_skin
        {
            get { return this.field_defa_skin.Data; }
            set { this.field_defa_skin.Data = value; }
        }




        /// <summary>
        /// Gets or sets defa_color_scheme.
        /// </summary>
        public string defa_color_scheme
        {
            get { return this.field_defa_color_scheme.Data; }
            set { this.field_defa_color_scheme.Data = value; }
        }




        /// <summary>
        /// Gets or sets defa_login_params.
        /// </summary>
        public string defa_login_params
        {
            get { return this.field_defa_login_params.Data; }
            set { this.field_defa_login_params.Data = value; }
        }





        /// <summary>
        /// Gets or sets primary_server_id.
        /// </summary>
        public string primary_server_id
        {
            get { return this.field_primary_server_id.Data; }
            set { this.field_primary_server_id.Data = value; }
        }




        /// <summary>
        /// Gets or sets prim_svr_is_active.
        /// </summary>
        public bool prim_svr_is_active
        {
            get { return this.field_prim_svr_is_active.Data; }
            set { this.field_prim_svr_is_active.Data = value; }
        }





        /// <summary>
        /// Gets or sets incr_avail_host.
        /// </summary>
        public string incr_avail_host
        {
            get { return this.field_incr_avail_host.Data; }
            set { this.field_incr_avail_host.Data = value; }
        }




        /// <summary>
        /// Gets or sets incr_avail_port.
        /// </summary>
        public int incr_avail_port
        {
            // An int column, so by name it goes through GetInt/SetInt; GetLong and SetLong reject
            // it.
            get { return this.field_incr_avail_port.Data; }
            set { this.field_incr_avail_port.Data = value; }
        }




        /// <summary>
        /// Gets or sets incr_avail_name.
        /// </summary>
        public string incr_avail_name
        {
            get { return this.field_incr_avail_name.Data; }
            set { this.field_incr_avail_name.Data = value; }
        }




        /// <summary>
        /// Gets or sets incr_avail_uri.
        /// </summary>
        public string incr_avail_uri
        {
            get { return this.field_incr_avail_uri.Data; }
            set { this.field_incr_avail_uri.Data = value; }
        }




        /// <summary>
        /// Gets or sets lic_data.
        /// </summary>
        public string lic_data
        {
            get { return this.field_lic_data.Data; }
            set { this.field_lic_data.Data = value; }
        }




        /// <summary>
        /// Gets or sets lic_data_ts.
        /// </summary>
        public System.DateTime lic_data_ts
        {
            // DateTime columns are reached by name through GetDateTime/SetDateTime; lic_data_ts,
            // ver_data_ts and ts are the only three.
            get { return this.field_lic_data_ts.Data; }
            set { this.field_lic_data_ts.Data = value; }
        }




        /// <summary>
        /// Gets or sets ver_data.
        /// </summary>
        public string ver_data
        {
            get { return this.field_ver_data.Data; }
            set { this.field_ver_data.Data = value; }
        }




        /// <summary>
        /// Gets or sets ver_data_ts.
        /// </summary>
        public System.DateTime ver_data_ts
        {
            get { return this.field_ver_data_ts.Data; }
            set { this.field_ver_data_ts.Data = value; }
        }




        /// <summary>
        /// Gets or sets autor.
        /// </summary>
        public string autor
        {
            get { return this.field_autor.Data; }
            set { this.field_autor.Data = value; }
        }




        /// <summary>
        /// Gets or sets ts.
        /// </summary>
        public System.DateTime ts
        {
            get { return this.field_ts.Data; }
            set { this.field_ts.Data = value; }
        }






        #region Constructor

        /// <summary>
        /// Only hands the table descriptor to OrmDataRow; this.Table is later read for the
        /// TableName in every exception text here.
        /// </summary>
        public orm_cfg_app_server(OrmTableDescriptor table) : base(table)
        {


        }



        /// <summary>
        /// Answers for all 48 columns, not only the five that SetNull accepts, taking each answer
        /// from the wrapper's own IsNull. Names must match exactly, since a C# switch on strings
        /// compares ordinally: "Server_ID" falls to the default branch.
        /// </summary>
        public override bool GetIsNull(string fieldName)
        {
            switch (fieldName)
            {
                case "server_id":
                    return this.field_server_id.IsNull;
                case "name":
                    return this.field_name.IsNull;
                case "service_purpose":
                    return this.field_service_purpose.IsNull;
                case "app_listener":
                    return this.field_app_listener.IsNull;
                case "web_listener":
                    return this.field_web_listener.IsNull;
                case "web_app_listener":
                    return this.field_web_app_listener.IsNull;
                case "web_dav_listener":
                    return this.field_web_dav_listener.IsNull;
                case "agent":
                    return this.field_agent.IsNull;
                case "loader_guid":
                    return this.field_loader_guid.IsNull;
                case "app_guid":
                    return this.field_app_guid.IsNull;
                case "stop_warning":
                    return this.field_stop_warning.IsNull;
                case "wait_for_init":
                    return this.field_wait_for_init.IsNull;
                case "distr_channel":
                    return this.field_distr_channel.IsNull;
                case "except_mail_sndr":
                    return this.field_except_mail_sndr.IsNull;
                case "except_mail_rec":
                    return this.field_except_mail_rec.IsNull;
                case "log_login":
                    return this.field_log_login.IsNull;
                case "check_pwned":
                    return this.field_check_pwned.IsNull;
                case "failed_login_attempt":
                    return this.field_failed_login_attempt.IsNull;
                case "failed_login_mins":
                    return this.field_failed_login_mins.IsNull;
                case "login_on_behalf":
                    return this.field_login_on_behalf.IsNull;
                case "login_with_rights":
                    return this.field_login_with_rights.IsNull;
                case "developer_mode":
                    return this.field_developer_mode.IsNull;
                case "ift_enabled":
                    return this.field_ift_enabled.IsNull;
                case "service_port":
                    return this.field_service_port.IsNull;
                case "ka_mail":
                    return this.field_ka_mail.IsNull;
                case "ca_name":
                    return this.field_ca_name.IsNull;
                case "ca_app_server":
                    return this.field_ca_app_server.IsNull;
                case "ca_wpf":
                    return this.field_ca_wpf.IsNull;
                case "cloudflare_api_key":
                    return this.field_cloudflare_api_key.IsNull;
                case "serial_comm":
                    return this.field_serial_comm.IsNull;
                case "serial_cache":
                    return this.field_serial_cache.IsNull;
                case "pres_cache":
                    return this.field_pres_cache.IsNull;
                case "sql_cache":
                    return this.field_sql_cache.IsNull;
                case "defa_skin":
                    return this.field_defa_skin.IsNull;
                case "defa_color_scheme":
                    return this.field_defa_color_scheme.IsNull;
                case "defa_login_params":
                    return this.field_defa_login_params.IsNull;
                case "primary_server_id":
                    return this.field_primary_server_id.IsNull;
                case "prim_svr_is_active":
                    return this.field_prim_svr_is_active.IsNull;
                case "incr_avail_host":
                    return this.field_incr_avail_host.IsNull;
                case "incr_avail_port":
                    return this.field_incr_avail_port.IsNull;
                case "incr_avail_name":
                    return this.field_incr_avail_name.IsNull;
                case "incr_avail_uri":
                    return this.field_incr_avail_uri.IsNull;
                case "lic_data":
                    return this.field_lic_data.IsNull;
                case "lic_data_ts":
                    return this.field_lic_data_ts.IsNull;
                case "ver_data":
                    return this.field_ver_data.IsNull;
                case "ver_data_ts":
                    return this.field_ver_data_ts.IsNull;
                case "autor":
                    return this.field_autor.IsNull;
                case "ts":
                    return this.field_ts.IsNull;



                default:
                    // Any unlisted name, including null, ends here as ArgumentOutOfRangeException
                    // with fieldName as the parameter name.
                    throw new System.ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' does not exist in table '{this.Table.TableName}'.");
            }
        }





        /// <summary>
        /// Only the 12 OrmDataFieldBool columns are accepted; asking for an int, enum, string or
        /// DateTime column throws rather than converting. For example GetBool("agent") returns
        /// field_agent.Data, while GetBool("failed_login_attempt") throws.
        /// </summary>
        public override bool GetBool(string fieldName)
        {
            switch (fieldName)
            {
                case "app_listener":
                    return this.field_app_listener.Data;
                case "web_listener":
                    return this.field_web_listener.Data;
                case "web_app_listener":
                    return this.field_web_app_listener.Data;
                case "web_dav_listener":
                    return this.field_web_dav_listener.Data;
                case "agent":
                    return this.field_agent.Data;
                case "wait_for_init":
                    return this.field_wait_for_init.Data;
                case "login_with_rights":
                    return this.field_login_with_rights.Data;
                case "service_port":
                    return this.field_service_port.Data;
                case "ca_app_server":
                    return this.field_ca_app_server.Data;
                case "pres_cache":
                    return this.field_pres_cache.Data;
                case "sql_cache":
                    return this.field_sql_cache.Data;
                case "prim_svr_is_active":
                    return this.field_prim_svr_is_active.Data;

                default:
                    throw new System.ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Bool does not exist in table '{this.Table.TableName}'.");
            }
        }




        /// <summary>
        /// Serves two kinds of columns: the nine enum columns return their stored value as an int,
        /// and failed_login_attempt, failed_login_mins and incr_avail_port return their int
        /// directly. Columns of any other type throw instead of being converted.
        /// </summary>
        public override int GetInt(string fieldName)
        {
            switch (fieldName)
            {
                case "service_purpose":
                    return this.field_service_purpose.Data;
                case "distr_channel":
                    return this.field_distr_channel.Data;
                case "log_login":
                    return this.field_log_login.Data;
                case "check_pwned":
                    return this.field_check_pwned.Data;
                case "failed_login_attempt":
                    return this.field_failed_login_attempt.Data;
                case "failed_login_mins":
                    return this.field_failed_login_mins.Data;
                case "login_on_behalf":
                    return this.field_login_on_behalf.Data;
                case "developer_mode":
                    return this.field_developer_mode.Data;
                case "ift_enabled":
                    return this.field_ift_enabled.Data;
                case "serial_comm":
                    return this.field_serial_comm.Data;
                case "serial_cache":
                    return this.field_serial_cache.Data;
                case "incr_avail_port":
                    return this.field_incr_avail_port.Data;

                default:
                    throw new System.ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Int does not exist in table '{this.Table.TableName}'.");
            }
        }



        /// <summary>
        /// This table has no long column, so every call throws, including for int columns such as
        /// incr_avail_port; those must be read with GetInt.
        /// </summary>
        public override long GetLong(string fieldName)
        {
            switch (fieldName)
            {
                default:
                    throw new System.ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Long does not exist in table '{this.Table.TableName}'.");
            }
        }

        /// <summary>
        /// No decimal column exists here, so every name, known or not, throws.
        /// </summary>
        public override decimal GetDecimal(string fieldName)
        {
            switch (fieldName)
            {
                default:
                    throw new System.ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Decimal does not exist in table '{this.Table.TableName}'.");
            }
        }






        /// <summary>
        /// Accepts only lic_data_ts, ver_data_ts and ts.
        /// </summary>
        public override DateTime GetDateTime(string fieldName)
        {
            switch (fieldName)
            {
                case "lic_data_ts":
                    return this.field_lic_data_ts.Data;
                case "ver_data_ts":
                    return this.field_ver_data_ts.Data;
                case "ts":
                    return this.field_ts.Data;

                default:
                    throw new System.ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' DateTime does not exist in table '{this.Table.TableName}'.");
            }
        }





        /// <summary>
        /// Covers all 21 text columns, plain and nullable. For cloudflare_api_key it returns the
        /// stored text as is, which is ciphertext when it was written through
        /// cloudflare_api_keySecured.
        /// </summary>
        public override string GetString(string fieldName)
        {
            switch (fieldName)
            {
                case "server_id":
                    return this.field_server_id.Data;
                case "name":
                    return this.field_name.Data;
                case "loader_guid":
                    return this.field_loader_guid.Data;
                case "app_guid":
                    return this.field_app_guid.Data;
                case "stop_warning":
                    return this.field_stop_warning.Data;
                case "except_mail_sndr":
                    return this.field_except_mail_sndr.Data;
                case "except_mail_rec":
                    return this.field_except_mail_rec.Data;
                case "ka_mail":
                    return this.field_ka_mail.Data;
                case "ca_name":
                    return this.field_ca_name.Data;
                case "ca_wpf":
                    return this.field_ca_wpf.Data;
                case "cloudflare_api_key":
                    return this.field_cloudflare_api_key.Data;
                case "defa_skin":
                    return this.field_defa_skin.Data;
                case "defa_color_scheme":
                    return this.field_defa_color_scheme.Data;
                case "defa_login_params":
                    return this.field_defa_login_params.Data;
                case "primary_server_id":
                    return this.field_primary_server_id.Data;
                case "incr_avail_host":
                    return this.field_incr_avail_host.Data;
                case "incr_avail_name":
                    return this.field_incr_avail_name.Data;
                case "incr_avail_uri":
                    return this.field_incr_avail_uri.Data;
                case "lic_data":
                    return this.field_lic_data.Data;
                case "ver_data":
                    return this.field_ver_data.Data;
                case "autor":
                    return this.field_autor.Data;

                default:
                    throw new System.ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' String does not exist in table '{this.Table.TableName}'.");
            }
        }




        /// <summary>
        /// Only the five OrmDataFieldStringNull columns can be set to null; any other column, even
        /// one GetIsNull accepts, throws instead of being cleared.
        /// </summary>
        public override void SetNull(string fieldName)
        {
            switch (fieldName)
            {
                case "stop_warning":
                    // Each case calls that wrapper's SetNull and returns at once, leaving every
                    // other column untouched.
                    this.field_stop_warning.SetNull(); return;
                case "cloudflare_api_key":
                    this.field_cloudflare_api_key.SetNull(); return;
                case "incr_avail_uri":
                    this.field_incr_avail_uri.SetNull(); return;
                case "lic_data":
                    this.field_lic_data.SetNull(); return;
                case "ver_data":
                    this.field_ver_data.SetNull(); return;

                default:
                    // Reached both by non-nullable columns and by unknown names, so the exception
                    // type alone does not tell the two apart.
                    throw new System.ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Null does not exist in table '{this.Table.TableName}'.");
            }
        }



        /// <summary>
        /// Mirrors GetBool case for case, so the same 12 names are accepted for reading and
        /// writing.
        /// </summary>
        public override void SetBool(string fieldName, bool val)
        {
            switch (fieldName)
            {
                case "app_listener":
                    this.field_app_listener.Data = val; return;
                case "web_listener":
                    this.field_web_listener.Data = val; return;
                case "web_app_listener":
                    this.field_web_app_listener.Data = val; return;
                case "web_dav_listener":
                    this.field_web_dav_listener.Data = val; return;
                case "agent":
                    this.field_agent.Data = val; return;
                case "wait_for_init":
                    this.field_wait_for_init.Data = val; return;
                case "login_with_rights":
                    this.field_login_with_rights.Data = val; return;
                case "service_port":
                    this.field_service_port.Data = val; return;
                case "ca_app_server":
                    this.field_ca_app_server.Data = val; return;
                case "pres_cache":
                    this.field_pres_cache.Data = val; return;
                case "sql_cache":
                    this.field_sql_cache.Data = val; return;
                case "prim_svr_is_active":
                    this.field_prim_svr_is_active.Data = val; return;

                default:
                    throw new System.ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Bool does not exist in table '{this.Table.TableName}'.");
            }
        }



        /// <summary>
        /// Writes the raw int into the enum wrapper's Data instead of going through
        /// SetData&lt;T&gt;; this method makes no check that the int matches a member of the
        /// column's enum type. It accepts the same 12 names as GetInt.
        /// </summary>
        public override void SetInt(string fieldName, int val)
        {
            switch (fieldName)
            {
                case "service_purpose":
                    this.field_service_purpose.Data = val; return;
                case "distr_channel":
                    this.field_distr_channel.Data = val; return;
                case "log_login":
                    this.field_log_login.Data = val; return;
                case "check_pwned":
                    this.field_check_pwned.Data = val; return;
                case "failed_login_attempt":
                    this.field_failed_login_attempt.Data = val; return;
                case "failed_login_mins":
                    this.field_failed_login_mins.Data = val; return;
                case "login_on_behalf":
                    this.field_login_on_behalf.Data = val; return;
                case "developer_mode":
                    this.field_developer_mode.Data = val; return;
                case "ift_enabled":
                    this.field_ift_enabled.Data = val; return;
                case "serial_comm":
                    this.field_serial_comm.Data = val; return;
                case "serial_cache":
                    this.field_serial_cache.Data = val; return;

                case "incr_avail_port":
                    this.field_incr_avail_port.Data = val; return;

                default:
                    throw new System.ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Int does not exist in table '{this.Table.TableName}'.");
            }
        }



        /// <summary>
        /// Always throws because no long column exists; int values go through SetInt.
        /// </summary>
        public override void SetLong(string fieldName, long val)
        {
            switch (fieldName)
            {

                default:
                    throw new System.ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Long does not exist in table '{this.Table.TableName}'.");
            }
        }




        /// <summary>
        /// Always throws; this table has no decimal column.
        /// </summary>
        public override void SetDecimal(string fieldName, decimal val)
        {
            switch (fieldName)
            {

                default:
                    throw new System.ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Decimal does not exist in table '{this.Table.TableName}'.");
            }
        }




        /// <summary>
        /// Mirrors GetDateTime; the three timestamp columns are the only names accepted.
        /// </summary>
        public override void SetDateTime(string fieldName, DateTime val)
        {
            switch (fieldName)
            {
                case "lic_data_ts":
                    this.field_lic_data_ts.Data = val; return;
                case "ver_data_ts":
                    this.field_ver_data_ts.Data = val; return;
                case "ts":
                    this.field_ts.Data = val; return;

                default:
                    throw new System.ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' DateTime does not exist in table '{this.Table.TableName}'.");
            }
        }



        /// <summary>
        /// Assigns text unchanged to any of the 21 string columns, mirroring GetString case for
        /// case.
        /// </summary>
        public override void SetString(string fieldName, string val)
        {
            switch (fieldName)
            {
                case "server_id":
                    // Writing the key column here has the same effect as the server_id property:
                    // GetKey changes, and so does the salt for later reads of
                    // cloudflare_api_keySecured.
                    this.field_server_id.Data = val; return;
                case "name":
                    this.field_name.Data = val; return;
                case "loader_guid":
                    this.field_loader_guid.Data = val; return;
                case "app_guid":
                    this.field_app_guid.Data = val; return;
                case "stop_warning":
                    this.field_stop_warning.Data = val; return;
                case "except_mail_sndr":
                    this.field_except_mail_sndr.Data = val; return;
                case "except_mail_rec":
                    this.field_except_mail_rec.Data = val; return;
                case "ka_mail":
                    this.field_ka_mail.Data = val; return;
                case "ca_name":
                    this.field_ca_name.Data = val; return;
                case "ca_wpf":
                    this.field_ca_wpf.Data = val; return;
                case "cloudflare_api_key":
                    // Stored as given, without encryption; a later read through
                    // cloudflare_api_keySecured passes this text to decryption.
                    this.field_cloudflare_api_key.Data = val; return;
                case "defa_skin":
                    this.field_defa_skin.Data = val; return;
                case "defa_color_scheme":
                    this.field_defa_color_scheme.Data = val; return;
                case "defa_login_params":
                    this.field_defa_login_params.Data = val; return;
                case "primary_server_id":
                    this.field_primary_server_id.Data = val; return;
                case "incr_avail_host":
                    this.field_incr_avail_host.Data = val; return;
                case "incr_avail_name":
                    this.field_incr_avail_name.Data = val; return;
                case "incr_avail_uri":
                    this.field_incr_avail_uri.Data = val; return;
                case "lic_data":
                    this.field_lic_data.Data = val; return;
                case "ver_data":
                    this.field_ver_data.Data = val; return;
                case "autor":
                    this.field_autor.Data = val; return;

                default:
                    throw new System.ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' String does not exist in table '{this.Table.TableName}'.");
            }
        }




        /// <summary>
        /// The row key is server_id alone, taken in its DataSqlString form, the text the wrapper
        /// produces for SQL, rather than the raw Data string. It is read fresh on each call, so it
        /// always follows the current server_id.
        /// </summary>
        public override string GetKey()
        {
            string key = this.field_server_id.DataSqlString;

            return key;
        }


        #endregion




        #region Nested Private Class

        /// <summary>
        /// Exists only to give the key lookup an ITaltatiaPassword instance from inside this class. It
        /// holds no state, and Dummy does nothing.
        /// </summary>
        private class nestedSender : ITaltatiaPassword
        {
            /// <summary>
            /// Implements the interface member with an empty body; nestedSender is created only by
            /// privateKey.
            /// </summary>
            public void Dummy() { }
        }

        #endregion
    }
}
