using System;
using System.Runtime.CompilerServices;
using System.Security;

namespace SyviRo.Utils;

/// <summary>
/// Configurazione OAuth2 per l'autenticazione https://datatracker.ietf.org/doc/html/rfc6749.
/// </summary>
public sealed class orm_cfg_oauth : OrmDataRow {
  #region Encrypt

  /// <summary>
  /// ((0)) - Chiave pubblica decodiciato da trasmettere agli utenti a scopo di crittografia.
  /// </summary>
  public string PublicKey { get => "0x0602000000a4000052534131000800000100010045eed34bdb0eddfe50b2b6046d4ece610026656ab93b103a49b7fb6d30338c576afb18990f279dd8284aac1a0a2979010f1915b2f952d76b81543dea3b324c297280726dd14ee9d6cb0a0e061d52cdef00a86bb7a105a6a6e3fdcd980773e78eb58f200fcd58496aab6a72e97fc7d423cebfb97ad23944f64c7f44ff01a5ebfe789584bc7394e3e5cd8ae26a5de7ffebf8a5218757b361dd1d1f58c3a1a60e2750ae9f5bca75e739be2ce2f567ebf862fef3e33249ba72650699244f3d8abe9fe1966c4342ec3e48a109717a91ec40a5682a11b6783b00280c7afb2d0d0046372636fa7a695f30ffb5367a66545a4f24bd24ca62c3194111a77aa0d87d1328be"; }

  /// <summary>
  /// ((1)) - Chiave privata criptata con il parametro 'TaltatiaUtility.DataSender' da considerare come password di accesso ai server.
  /// </summary>
  private TaltatiaSecureString privateKey {
    // The private key is rebuilt through a new nestedSender on every read and is never held in a
    // field of the row. NoInlining keeps this getter as its own call rather than letting it be
    // folded into callers.
    [MethodImpl(MethodImplOptions.NoInlining)]
    get => new nestedSender().GetString("0");
  }

  /// <summary>
  /// ((2)) - Fisso e non segreto, per la decodifica del campo in questione, verrà utilizzata la chiave primaria del record.
  /// </summary>
  public string Salt => field_server_id.Data;

  /// <summary>
  /// Nested class for sender.
  /// </summary>
  private class nestedSender : ITaltatiaPassword {
    /// <summary>
    /// The GetString call in privateKey is reached through ITaltatiaPassword. This class declares only
    /// Dummy, so everything that produces the key comes from the interface side.
    /// </summary>
    public void Dummy() {}
  }

  #endregion

  #region orm_cfg_oauth

  // Identificativo del server.
  private OrmDataFieldString field_server_id;
  // Numero di serie del sistema di autenticazione.
  private OrmDataFieldInt field_num;
  // Descrizione del sistema di autenticazione.
  private OrmDataFieldString field_name;
  // Indica se l'autenticazione sia attiva o meno.
  private OrmDataFieldBool field_validity;
  // Indica se è abilitato lo standard OpenIdConnect.
  private OrmDataFieldBool field_open_id_connect;
  // URL del provider per fare la richiesta di autorizzazione.
  private OrmDataFieldStringNull field_auth_uri;
  // URL del provider per richiedere il Token.
  private OrmDataFieldStringNull field_token_uri;
  // Codice identificativo del cliente assegnato dal gestore.
  private OrmDataFieldStringNull field_client_id;
  // Token segreto per scambiare il Token con il gestore dell'autenticazione.
  private OrmDataFieldStringNull field_client_secret;
  // Richiesta di specifiche autorizzazioni dal gestore.
  private OrmDataFieldStringNull field_auth_scope;
  // Campo restiutito per verificare l'esito della richiesta in caso di errore.
  private OrmDataFieldString field_error_field;
  // Apre un browser externo all'applicazione per fare per la richiesta.
  private OrmDataFieldBool field_wpf_extern_browser;
  // Agente browser da porre nelle richieste, se previsto dal gestore.
  private OrmDataFieldStringNull field_browser_usr_agent;
  // URI dove il provider della risorsa richiesta conserva e rende disponibili le chiavi pubbliche per la validazione di un JWT.
  private OrmDataFieldStringNull field_jwk_uri;
  // Modifica il percorso di callback (apribile direttamente nel browser, viene intercettato dal client) dove il provider restituisce il Token.
  private OrmDataFieldStringNull field_callback_uri;
  // Modifica l'URL di re-direzione assegnato dal gestore dopo aver ottenuto l'autorizzazione.
  private OrmDataFieldStringNull field_redirect_uri;
  // Indirizzo utilizzato per scambiare il Token con i dati dell'utenza associata.
  private OrmDataFieldStringNull field_usr_info_uri;
  // Primo attributo aggiuntivo da porre nel risultato chiave.
  private OrmDataFieldString field_attr1_key;
  // Valore del primo attributo aggiuntivo da porre nel risultato.
  private OrmDataFieldStringNull field_attr1_val;
  // Secondo attributo aggiuntivo da porre nel risultato chiave.
  private OrmDataFieldString field_attr2_key;
  // Valore del secondo attributo aggiuntivo da porre nel risultato.
  private OrmDataFieldStringNull field_attr2_val;
  // Campo del risultato con il codice identificativo univoco per il gestore dell'autenticazione.
  private OrmDataFieldString field_usr_id_field;
  // Campo del risultato con il nominativo dell'utenza nel gestore dell'autenticazione.
  private OrmDataFieldString field_usr_name_field;
  // Utenza o processo che ha effettuato l'ultima modifica del record.
  private OrmDataFieldString field_autor;
  // Timestamp dell'ultima modifica del record.
  private OrmDataFieldDateTime field_ts;

  #endregion

  #region Public Properties

  // Identificativo del server.
  public string server_id {
    // server_id is also the Salt for client_secret. If it changes after the secret was encrypted,
    // the stored ciphertext will be decrypted with a different salt than the one used to write it.
    get => field_server_id.Data;
    set => field_server_id.Data = value;
  }

  // Numero di serie del sistema di autenticazione.
  public int num {
    get => field_num.Data;
    set => field_num.Data = value;
  }

  // Descrizione del sistema di autenticazione.
  public string name {
    get => field_name.Data;
    set => field_name.Data = value;
  }

  // Indica se l'autenticazione sia attiva o meno.
  public bool validity {
    get => field_validity.Data;
    set => field_validity.Data = value;
  }

  // Indica se è abilitato lo standard OpenIdConnect.
  public bool open_id_connect {
    get => field_open_id_connect.Data;
    set => field_open_id_connect.Data = value;
  }

  // URL del provider per fare la richiesta di autorizzazione.
  public string auth_uri {
    get => field_auth_uri.Data;
    set => field_auth_uri.Data = value;
  }

  // URL del provider per richiedere il Token.
  public string token_uri {
    get => field_token_uri.Data;
    set => field_token_uri.Data = value;
  }

  // Codice identificativo del cliente assegnato dal gestore.
  public string client_id {
    get => field_client_id.Data;
    set => field_client_id.Data = value;
  }

  // Token segreto per scambiare il Token con il gestore dell'autenticazione.
  public string client_secret {
    // This returns the stored encrypted text, not the plain secret. Read the plain value through
    // client_secretSecured.
    get => field_client_secret.Data;
    // A value assigned here is stored exactly as given, with no encryption. Use
    // client_secretSecured to store a secret that client_secretSecured can later read back.
    set => field_client_secret.Data = value;
  }

  // Richiesta di specifiche autorizzazioni dal gestore.
  public string auth_scope {
    get => field_auth_scope.Data;
    set => field_auth_scope.Data = value;
  }

  // Campo restiutito per verificare l'esito della richiesta in caso di errore.
  public string error_field {
    get => field_error_field.Data;
    set => field_error_field.Data = value;
  }

  // Apre un browser externo all'applicazione per fare per la richiesta.
  public bool wpf_extern_browser {
    get => field_wpf_extern_browser.Data;
    set => field_wpf_extern_browser.Data = value;
  }

  // Agente browser da porre nelle richieste, se previsto dal gestore.
  public string browser_usr_agent {
    get => field_browser_usr_agent.Data;
    set => field_browser_usr_agent.Data = value;
  }

  // URI dove il provider della risorsa richiesta conserva e rende disponibili le chiavi pubbliche per la validazione di un JWT.
  public string jwk_uri {
    get => field_jwk_uri.Data;
    set => field_jwk_uri.Data = value;
  }

  // Modifica il percorso di callback (apribile direttamente nel browser, viene intercettato dal client) dove il provider restituisce il Token.
  public string callback_uri {
    get => field_callback_uri.Data;
    set => field_callback_uri.Data = value;
  }

  // Modifica l'URL di re-direzione assegnato dal gestore dopo aver ottenuto l'autorizzazione.
  public string redirect_uri {
    get => field_redirect_uri.Data;
    set => field_redirect_uri.Data = value;
  }

  // Indirizzo utilizzato per scambiare il Token con i dati dell'utenza associata.
  public string usr_info_uri {
    get => field_usr_info_uri.Data;
    set => field_usr_info_uri.Data = value;
  }

  // Primo attributo aggiuntivo da porre nel risultato chiave.
  public string attr1_key {
    get => field_attr1_key.Data;
    set => field_attr1_key.Data = value;
  }

  // Valore del primo attributo aggiuntivo da porre nel risultato.
  public string attr1_val {
    get => field_attr1_val.Data;
    set => field_attr1_val.Data = value;
  }

  // Secondo attributo aggiuntivo da porre nel risultato chiave.
  public string attr2_key {
    get => field_attr2_key.Data;
    set => field_attr2_key.Data = value;
  }

  // Valore del secondo attributo aggiuntivo da porre nel risultato.
  public string attr2_val {
    get => field_attr2_val.Data;
    set => field_attr2_val.Data = value;
  }

  // Campo del risultato con il codice identificativo univoco per il gestore dell'autenticazione.
  public string usr_id_field {
    get => field_usr_id_field.Data;
    set => field_usr_id_field.Data = value;
  }

  // Campo del risultato con il nominativo dell'utenza nel gestore dell'autenticazione.
  public string usr_name_field {
    get => field_usr_name_field.Data;
    set => field_usr_name_field.Data = value;
  }

  // Utenza o processo che ha effettuato l'ultima modifica del record.
  public string autor {
    get => field_autor.Data;
    set => field_autor.Data = value;
  }

  // Timestamp dell'ultima modifica del record.
  public DateTime ts {
    get => field_ts.Data;
    set => field_ts.Data = value;
  }

  #endregion

  /// <summary>
  /// The row is bound to its table descriptor. The field-by-name methods below use Table.TableName
  /// in their error messages.
  /// </summary>
  public orm_cfg_oauth(OrmTableDescriptor table) : base(table) {
  }

  #region Generic Field Access Methods

  // Get if field null. Throw ArgumentOutOfRangeException(fieldName)
  public override bool GetIsNull(string fieldName) {
    //
    // Use switch for evaluate int hash code in linear-time O(1)
    //
    switch (fieldName) {
      // Every mapped column answers here, whatever its type. An unknown name falls through to the
      // throw after the switch.
      case "server_id": return field_server_id.IsNull;
      case "num": return field_num.IsNull;
      case "name": return field_name.IsNull;
      case "validity": return field_validity.IsNull;
      case "open_id_connect": return field_open_id_connect.IsNull;
      case "auth_uri": return field_auth_uri.IsNull;
      case "token_uri": return field_token_uri.IsNull;
      case "client_id": return field_client_id.IsNull;
      case "client_secret": return field_client_secret.IsNull;
      case "auth_scope": return field_auth_scope.IsNull;
      case "error_field": return field_error_field.IsNull;
      case "wpf_extern_browser": return field_wpf_extern_browser.IsNull;
      case "browser_usr_agent": return field_browser_usr_agent.IsNull;
      case "jwk_uri": return field_jwk_uri.IsNull;
      case "callback_uri": return field_callback_uri.IsNull;
      case "redirect_uri": return field_redirect_uri.IsNull;
      case "usr_info_uri": return field_usr_info_uri.IsNull;
      case "attr1_key": return field_attr1_key.IsNull;
      case "attr1_val": return field_attr1_val.IsNull;
      case "attr2_key": return field_attr2_key.IsNull;
      case "attr2_val": return field_attr2_val.IsNull;
      case "usr_id_field": return field_usr_id_field.IsNull;
      case "usr_name_field": return field_usr_name_field.IsNull;
      case "autor": return field_autor.IsNull;
      case "ts": return field_ts.IsNull;
    }
    // This is reached only when fieldName matches none of the columns of this row.
    throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' does not exist in table '{this.Table.TableName}'.");
  }

  // Get bool value. Throw ArgumentOutOfRangeException(fieldName)
  public override bool GetBool(string fieldName) {
    //
    // Use switch for evaluate int hash code in linear-time O(1)
    //
    switch (fieldName) {
      // Only the three bool columns are accepted. Any other name, even a valid column, throws.
      case "validity": return field_validity.Data;
      case "open_id_connect": return field_open_id_connect.Data;
      case "wpf_extern_browser": return field_wpf_extern_browser.Data;
    }
    throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Bool does not exist in table '{this.Table.TableName}'.");
  }

  // Get int value. Throw ArgumentOutOfRangeException(fieldName)
  public override int GetInt(string fieldName) {
    //
    // Use switch for evaluate int hash code in linear-time O(1)
    //
    switch (fieldName) {
      // num is the only int column. It is also the second part of GetKey.
      case "num": return field_num.Data;
    }
    throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Int does not exist in table '{this.Table.TableName}'.");
  }

  // Get long value. Throw ArgumentOutOfRangeException(fieldName)
  public override long GetLong(string fieldName) {
    //
    // Use switch for evaluate int hash code in linear-time O(1)
    //
    switch (fieldName) {
    }
    // There are no long columns, so this always throws.
    throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Long does not exist in table '{this.Table.TableName}'.");
  }

  // Get decimal value. Throw ArgumentOutOfRangeException(fieldName)
  public override decimal GetDecimal(string fieldName) {
    //
    // Use switch for evaluate int hash code in linear-time O(1)
    //
    switch (fieldName) {
    }
    // There are no decimal columns, so this always throws.
    throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Decimal does not exist in table '{this.Table.TableName}'.");
  }

  // Get datetime value. Throw ArgumentOutOfRangeException(fieldName)
  public override DateTime GetDateTime(string fieldName) {
    //
    // Use switch for evaluate int hash code in linear-time O(1)
    //
    switch (fieldName) {
      // ts is the only DateTime column.
      case "ts": return field_ts.Data;
    }
    throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' DateTime does not exist in table '{this.Table.TableName}'.");
  }

  // Get String value. Throw ArgumentOutOfRangeException(fieldName)
  public override string GetString(string fieldName) {
    //
    // Use switch for evaluate int hash code in linear-time O(1)
    //
    switch (fieldName) {
      // Only string columns are listed here. num, the bools and ts throw here even though they
      // exist.
      case "server_id": return field_server_id.Data;
      case "name": return field_name.Data;
      case "auth_uri": return field_auth_uri.Data;
      case "token_uri": return field_token_uri.Data;
      case "client_id": return field_client_id.Data;
      // This returns the encrypted form of client_secret.
      case "client_secret": return field_client_secret.Data;
      case "auth_scope": return field_auth_scope.Data;
      case "error_field": return field_error_field.Data;
      case "browser_usr_agent": return field_browser_usr_agent.Data;
      case "jwk_uri": return field_jwk_uri.Data;
      case "callback_uri": return field_callback_uri.Data;
      case "redirect_uri": return field_redirect_uri.Data;
      case "usr_info_uri": return field_usr_info_uri.Data;
      case "attr1_key": return field_attr1_key.Data;
      case "attr1_val": return field_attr1_val.Data;
      case "attr2_key": return field_attr2_key.Data;
      case "attr2_val": return field_attr2_val.Data;
      case "usr_id_field": return field_usr_id_field.Data;
      case "usr_name_field": return field_usr_name_field.Data;
      case "autor": return field_autor.Data;
    }
    throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' String does not exist in table '{this.Table.TableName}'.");
  }

  // Set field NULL. Throw ArgumentOutOfRangeException("fieldName") or ArgumentNullException("val") if field not is nullable
  public override void SetNull(string fieldName) {
    //
    // Use switch for evaluate int hash code in linear-time O(1)
    //
    switch (fieldName) {
      // Only the columns declared as OrmDataFieldStringNull are listed. server_id, name,
      // error_field, the attr keys, the usr fields and autor are non-nullable and throw here.
      case "auth_uri": field_auth_uri.SetNull(); break;
      case "token_uri": field_token_uri.SetNull(); break;
      case "client_id": field_client_id.SetNull(); break;
      case "client_secret": field_client_secret.SetNull(); break;
      case "auth_scope": field_auth_scope.SetNull(); break;
      case "browser_usr_agent": field_browser_usr_agent.SetNull(); break;
      case "jwk_uri": field_jwk_uri.SetNull(); break;
      case "callback_uri": field_callback_uri.SetNull(); break;
      case "redirect_uri": field_redirect_uri.SetNull(); break;
      case "usr_info_uri": field_usr_info_uri.SetNull(); break;
      case "attr1_val": field_attr1_val.SetNull(); break;
      case "attr2_val": field_attr2_val.SetNull(); break;
      default: throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Null does not exist in table '{this.Table.TableName}'.");
    }
  }

  // Set bool value. Throw ArgumentOutOfRangeException(fieldName)
  public override void SetBool(string fieldName, bool val) {
    //
    // Use switch for evaluate int hash code in linear-time O(1)
    //
    switch (fieldName) {
      // The cases mirror GetBool, so a name readable as bool is also writable as bool.
      case "validity": field_validity.Data = val; break;
      case "open_id_connect": field_open_id_connect.Data = val; break;
      case "wpf_extern_browser": field_wpf_extern_browser.Data = val; break;
      default: throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Bool does not exist in table '{this.Table.TableName}'.");
    }
  }

  // Set int value. Throw ArgumentOutOfRangeException(fieldName)
  public override void SetInt(string fieldName, int val) {
    //
    // Use switch for evaluate int hash code in linear-time O(1)
    //
    switch (fieldName) {
      // Writing num changes the row key built by GetKey.
      case "num": field_num.Data = val; break;
      default: throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Int does not exist in table '{this.Table.TableName}'.");
    }
  }

  // Set long value
  public override void SetLong(string fieldName, long val) {
    //
    // Use switch for evaluate int hash code in linear-time O(1)
    //
    switch (fieldName) {
      // There are no long columns, so every call throws.
      default: throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Long does not exist in table '{this.Table.TableName}'.");
    }
  }

  // Set decimal value
  public override void SetDecimal(string fieldName, decimal val) {
    //
    // Use switch for evaluate int hash code in linear-time O(1)
    //
    switch (fieldName) {
      // There are no decimal columns, so every call throws.
      default: throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Decimal does not exist in table '{this.Table.TableName}'.");
    }
  }

  // Set datetime value
  public override void SetDateTime(string fieldName, DateTime val) {
    //
    // Use switch for evaluate int hash code in linear-time O(1)
    //
    switch (fieldName) {
      // ts is the only DateTime column that can be written.
      case "ts": field_ts.Data = val; break;
      default: throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' DateTime does not exist in table '{this.Table.TableName}'.");
    }
  }

  // Set String value. Throw ArgumentOutOfRangeException(fieldName) or ArgumentNullException("val")
  public override void SetString(string fieldName, string val) {
    //
    // Use switch for evaluate int hash code in linear-time O(1)
    //
    switch (fieldName) {
      // Changing server_id changes both the key and the Salt. Re-encrypt client_secret after
      // changing it.
      case "server_id": field_server_id.Data = val; break;
      case "name": field_name.Data = val; break;
      case "auth_uri": field_auth_uri.Data = val; break;
      case "token_uri": field_token_uri.Data = val; break;
      case "client_id": field_client_id.Data = val; break;
      // The value is stored exactly as given, the same as the client_secret property setter.
      case "client_secret": field_client_secret.Data = val; break;
      case "auth_scope": field_auth_scope.Data = val; break;
      case "error_field": field_error_field.Data = val; break;
      case "browser_usr_agent": field_browser_usr_agent.Data = val; break;
      case "jwk_uri": field_jwk_uri.Data = val; break;
      case "callback_uri": field_callback_uri.Data = val; break;
      case "redirect_uri": field_redirect_uri.Data = val; break;
      case "usr_info_uri": field_usr_info_uri.Data = val; break;
      case "attr1_key": field_attr1_key.Data = val; break;
      case "attr1_val": field_attr1_val.Data = val; break;
      case "attr2_key": field_attr2_key.Data = val; break;
      case "attr2_val": field_attr2_val.Data = val; break;
      case "usr_id_field": field_usr_id_field.Data = val; break;
      case "usr_name_field": field_usr_name_field.Data = val; break;
      case "autor": field_autor.Data = val; break;
      default: throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' String does not exist in table '{this.Table.TableName}'.");
    }
  }

  #endregion

  #region Encapsulated Field

  // Canifica client_secret. Solo client_secretSecured per modifica
  public TaltatiaSecureString client_secretSecured { 
    // The stored text is decrypted with the private key and with Salt, taken from server_id. The
    // plain bytes are read as UTF-8 and wrapped back into a TaltatiaSecureString.
    get {
      // The encodings must mirror the setter: UTF-8 plain bytes on the way in, then this getter
      // reads the result back as UTF-8. Changing either side breaks round-trips of existing rows.
      return TaltatiaSecureString.ToTaltatiaSecure(TaltatiaEncryption.DecryptAsymmetric(field_client_secret.Data, TaltatiaSecureString.FromSecure(privateKey),Salt,TaltatiaEncryption.AsymmetricMethod.RSA,TaltatiaEncryption.BytesEncodingStyle.None,TaltatiaEncryption.BytesEncodingStyle.Utf8,TaltatiaEncryption.BytesEncodingStyle.None));
    }
    // Encryption uses only the public key, so writing a secret does not need the private key.
    set { 
      // The plain secret is encoded as UTF-8, and the encrypted result is stored as hex text in
      // client_secret. The getter depends on that layout.
      field_client_secret.Data = TaltatiaEncryption.EncryptAsymmetric(TaltatiaSecureString.FromSecure(value),PublicKey,Salt,TaltatiaEncryption.AsymmetricMethod.RSA,TaltatiaEncryption.BytesEncodingStyle.Utf8,TaltatiaEncryption.BytesEncodingStyle.Hex,TaltatiaEncryption.BytesEncodingStyle.None); 
    }
  }

  #endregion Encapsulated Field

  #region Key

  /// <summary>
  /// The key is the two primary-key columns joined by "|". For example, server A with num 2 gives
  /// A's SQL form, then "|", then 2's SQL form.
  /// </summary>
  public override string GetKey() {
    return field_server_id.DataSqlString + "|" + 
    field_num.DataSqlString;
  }

  #endregion

}
