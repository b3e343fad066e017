using System;
using System.Runtime.CompilerServices;
using System.Security;

namespace SyviRo.Utils;

/// <summary>
/// Anagrafica delle credenziali accesso per macro-argomento.
/// </summary>
public sealed class orm_cfg_pwd : OrmDataRow {
  #region Encrypt

  /// <summary>
  /// ((0)) - Chiave pubblica decodiciato da trasmettere agli utenti a scopo di crittografia.
  /// </summary>
  public string PublicKey { get => "0x0602000000a400005253413100080000010001003dfc93d65e58c95135f23d5010d61c5e4cd8a36304c5d5fc49f950b5b2d0d16382f300d980d104d1cbad895d56436a663ee31d77bb38895c24225620a6552f33a86572261574183e92257af210e619d0755eef0a08732be5bc30ba772c0a6d010bdd20a48acd2a4059159f97705e16560276fb3ca95a78dced8d2acea523a60d4d61a7dbca0e3c7185abf578236e70fce0081344614df44187a60653bb35fbfb7189b2a51e39471e97a04c50c1d2c7f4b27606c2fc63f1b47f9a2744f1038d64a796e910961754f53c681a94d2e3a9a221cd22f7ea667f8dec6785fc53f9505ec2eae351fe909a0e3bc13268196a4b4793551d59993278fa62365684ee3cbbd3"; }

  /// <summary>
  /// ((1)) - Chiave privata criptata con il parametro 'TaltatiaUtility.DataSender' da considerare come password di accesso ai server.
  /// </summary>
  private TaltatiaSecureString privateKey {
    // The private key is produced fresh on each read through nestedSender and is not stored on the
    // row. NoInlining keeps this getter as a separate call.
    [MethodImpl(MethodImplOptions.NoInlining)]
    get => new nestedSender().GetString("0");
  }

  /// <summary>
  /// ((2)) - Fisso e non segreto, per la decodifica del campo in questione, verrà utilizzata la chiave primaria del record.
  /// </summary>
  public string Salt => field_pwd_section.Data;

  /// <summary>
  /// Nested class for sender.
  /// </summary>
  private class nestedSender : ITaltatiaPassword {
    /// <summary>
    /// The GetString call in privateKey comes from ITaltatiaPassword. Dummy is the only member this
    /// class declares.
    /// </summary>
    public void Dummy() {}
  }

  #endregion

  #region orm_cfg_pwd

  // Macro-argomento delle credenziali d'accesso.
  private OrmDataFieldString field_pwd_section;
  // Identificativo univoco nel macro-argomento.
  private OrmDataFieldString field_pwd_key;
  // Password di accesso verso il servizio.
  private OrmDataFieldStringNull field_pwd;
  // Utenza o processo che ha effettuato l'ultima modifica del record.
  private OrmDataFieldString field_autor;
  // Timestamp dell'ultima modifica del record.
  private OrmDataFieldDateTime field_ts;

  #endregion

  #region Public Properties

  // Macro-argomento delle credenziali d'accesso.
  public string pwd_section {
    // pwd_section is also the Salt for pwd. Changing it after encryption means later decryption
    // uses a different salt from the one that wrote the value.
    get => field_pwd_section.Data;
    set => field_pwd_section.Data = value;
  }

  // Identificativo univoco nel macro-argomento.
  public string pwd_key {
    get => field_pwd_key.Data;
    set => field_pwd_key.Data = value;
  }

  // Password di accesso verso il servizio.
  public string pwd {
    // This returns the stored encrypted text. Read the plain password through pwdSecured.
    get => field_pwd.Data;
    // A value assigned here is stored without encryption. Use pwdSecured to store a password
    // readable by pwdSecured.
    set => field_pwd.Data = value;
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
  /// The row is bound to its table descriptor, whose TableName appears in the error messages below.
  /// </summary>
  public orm_cfg_pwd(OrmTableDescriptor table) : base(table) {
  }
  
  #region Generic Field Access Methods

  // Get if field null. Throw ArgumentOutOfRangeException(fieldName)
  public override bool GetIsNull(string fieldName) {
    //
    // Use switch for evaluate int hash code in linear-time O(1)
    //
    switch (fieldName) {
      // All five columns are accepted. Any other name reaches the throw below.
      case "pwd_section": return field_pwd_section.IsNull;
      case "pwd_key": return field_pwd_key.IsNull;
      case "pwd": return field_pwd.IsNull;
      case "autor": return field_autor.IsNull;
      case "ts": return field_ts.IsNull;
    }
    throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' does not exist in table '{this.Table.TableName}'.");
  }

  // Get bool value. Throw ArgumentOutOfRangeException(fieldName)
  public override bool GetBool(string fieldName) {
    //
    // Use switch for evaluate int hash code in linear-time O(1)
    //
    switch (fieldName) {
    }
    // There are no bool columns, so this always throws.
    throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Bool does not exist in table '{this.Table.TableName}'.");
  }

  // Get int value. Throw ArgumentOutOfRangeException(fieldName)
  public override int GetInt(string fieldName) {
    //
    // Use switch for evaluate int hash code in linear-time O(1)
    //
    switch (fieldName) {
    }
    // There are no int columns, so this always throws.
    throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Int does not exist in table '{this.Table.TableName}'.");
  }

  // Get long value. Throw ArgumentOutOfRangeException(fieldName)
  public override long GetLong(string fieldName) {
    //
    // Use switch for evaluate int hash code in linear-time O(1)
    //
    switch (fieldName) {
    }
    throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Long does not exist in table '{this.Table.TableName}'.");
  }

  // Get decimal value. Throw ArgumentOutOfRangeException(fieldName)
  public override decimal GetDecimal(string fieldName) {
    //
    // Use switch for evaluate int hash code in linear-time O(1)
    //
    switch (fieldName) {
    }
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
      case "pwd_section": return field_pwd_section.Data;
      case "pwd_key": return field_pwd_key.Data;
      // This returns pwd as stored, which is the encrypted form.
      case "pwd": return field_pwd.Data;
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
      // pwd is the only nullable column. pwd_section, pwd_key, autor and ts throw here.
      case "pwd": field_pwd.SetNull(); break;
      default: throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Null does not exist in table '{this.Table.TableName}'.");
    }
  }

  // Set bool value. Throw ArgumentOutOfRangeException(fieldName)
  public override void SetBool(string fieldName, bool val) {
    //
    // Use switch for evaluate int hash code in linear-time O(1)
    //
    switch (fieldName) {
      default: throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Bool does not exist in table '{this.Table.TableName}'.");
    }
  }

  // Set int value. Throw ArgumentOutOfRangeException(fieldName)
  public override void SetInt(string fieldName, int val) {
    //
    // Use switch for evaluate int hash code in linear-time O(1)
    //
    switch (fieldName) {
      default: throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Int does not exist in table '{this.Table.TableName}'.");
    }
  }

  // Set long value
  public override void SetLong(string fieldName, long val) {
    //
    // Use switch for evaluate int hash code in linear-time O(1)
    //
    switch (fieldName) {
      default: throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Long does not exist in table '{this.Table.TableName}'.");
    }
  }

  // Set decimal value
  public override void SetDecimal(string fieldName, decimal val) {
    //
    // Use switch for evaluate int hash code in linear-time O(1)
    //
    switch (fieldName) {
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
      // Changing pwd_section alters the Salt and the key. Re-encrypt pwd after the change.
      case "pwd_section": field_pwd_section.Data = val; break;
      case "pwd_key": field_pwd_key.Data = val; break;
      // The value is stored as given, with no encryption.
      case "pwd": field_pwd.Data = val; break;
      case "autor": field_autor.Data = val; break;
      default: throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' String does not exist in table '{this.Table.TableName}'.");
    }
  }

  #endregion

  #region Encapsulated Field

  // Canifica pwd. Solo pwdSecured per modifica
  public TaltatiaSecureString pwdSecured { 
    // The stored text is decrypted with the private key and with Salt, which is pwd_section. The
    // plain bytes are read back as UTF-8.
    get {
      return TaltatiaSecureString.ToTaltatiaSecure(TaltatiaEncryption.DecryptAsymmetric(field_pwd.Data, TaltatiaSecureString.FromSecure(privateKey),Salt,TaltatiaEncryption.AsymmetricMethod.RSA,TaltatiaEncryption.BytesEncodingStyle.None,TaltatiaEncryption.BytesEncodingStyle.Utf8,TaltatiaEncryption.BytesEncodingStyle.None));
    }
    set { 
      // The password is encoded as UTF-8, encrypted with the public key, and stored as hex. The
      // getter's decoding must stay in step with this.
      field_pwd.Data = TaltatiaEncryption.EncryptAsymmetric(TaltatiaSecureString.FromSecure(value),PublicKey,Salt,TaltatiaEncryption.AsymmetricMethod.RSA,TaltatiaEncryption.BytesEncodingStyle.Utf8,TaltatiaEncryption.BytesEncodingStyle.Hex,TaltatiaEncryption.BytesEncodingStyle.None); 
    }
  }

  #endregion Encapsulated Field

  #region Key

  /// <summary>
  /// The key is section and key joined by "|". For example, section S and key K give S's SQL form,
  /// "|", then K's SQL form.
  /// </summary>
  public override string GetKey() {
    return field_pwd_section.DataSqlString + "|" + 
    field_pwd_key.DataSqlString;
  }

  #endregion

}
