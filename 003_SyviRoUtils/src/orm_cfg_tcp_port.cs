using System;

namespace SyviRo.Utils;

/// <summary>
/// Anagrafica server WCF con host in ascolto per il server.
/// </summary>
public sealed class orm_cfg_tcp_port : OrmDataRow {
  #region orm_cfg_tcp_port

  // Identificativo del server.
  private OrmDataFieldString field_server_id;
  // Tipologia del servizio.
  private OrmDataFieldEnum field_tcp_type;
  // Host da porre in ascolto per il server WCF.
  private OrmDataFieldString field_tcp_host;
  // Porta in ascolto per il server WCF.
  private OrmDataFieldInt field_tcp_port;
  // Sicurezza della comunicazione col server WCF.
  private OrmDataFieldEnum field_tcp_encryption;
  // Se valorizzato (es. 'AZIENDA1|AZIENDA2|') controlla che l'azienda di registrazione dell'utenza sia tra quelle elencate, msg:'Codice azienda non previsto'.
  private OrmDataFieldStringNull field_only_firms;
  // Utenza o processo che ha effettuato l'ultima modifica del record.
  private OrmDataFieldString field_autor;
  // Timestamp dell'ultima modifica del record.
  private OrmDataFieldDateTime field_ts;

  #endregion

  #region Public Properties

  // Identificativo del server.
  public string server_id {
    get => field_server_id.Data;
    set => field_server_id.Data = value;
  }

  // Tipologia del servizio.
  public TaltatiaServerTcpTypeEnum tcp_type {
    // The enum column is kept as an int in the field and converted to TaltatiaServerTcpTypeEnum on
    // read.
    get => field_tcp_type.GetData<TaltatiaServerTcpTypeEnum>();
    set => field_tcp_type.SetData<TaltatiaServerTcpTypeEnum>(value);
  }

  // Host da porre in ascolto per il server WCF.
  public string tcp_host {
    get => field_tcp_host.Data;
    set => field_tcp_host.Data = value;
  }

  // Porta in ascolto per il server WCF.
  public int tcp_port {
    get => field_tcp_port.Data;
    set => field_tcp_port.Data = value;
  }

  // Sicurezza della comunicazione col server WCF.
  public TaltatiaServerTcpEncryptionEnum tcp_encryption {
    // The enum column is kept as an int in the field and converted to TaltatiaServerTcpEncryptionEnum
    // on read.
    get => field_tcp_encryption.GetData<TaltatiaServerTcpEncryptionEnum>();
    set => field_tcp_encryption.SetData<TaltatiaServerTcpEncryptionEnum>(value);
  }

  // Se valorizzato (es. 'AZIENDA1|AZIENDA2|') controlla che l'azienda di registrazione dell'utenza sia tra quelle elencate, msg:'Codice azienda non previsto'.
  public string only_firms {
    // Null means no firm check. The example format lists firm codes each followed by "|".
    get => field_only_firms.Data;
    set => field_only_firms.Data = value;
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
  public orm_cfg_tcp_port(OrmTableDescriptor table) : base(table) {
  }
  
  #region Generic Field Access Methods

  // Get if field null. Throw ArgumentOutOfRangeException(fieldName)
  public override bool GetIsNull(string fieldName) {
    //
    // Use switch for evaluate int hash code in linear-time O(1)
    //
    switch (fieldName) {
      // All eight columns are accepted here. Any other name reaches the throw below.
      case "server_id": return field_server_id.IsNull;
      case "tcp_type": return field_tcp_type.IsNull;
      case "tcp_host": return field_tcp_host.IsNull;
      case "tcp_port": return field_tcp_port.IsNull;
      case "tcp_encryption": return field_tcp_encryption.IsNull;
      case "only_firms": return field_only_firms.IsNull;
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
      // The enum columns are read by name as their underlying int, not as the enum type.
      case "tcp_type": return field_tcp_type.Data;
      // tcp_port is the only plain int column, and it is part of the key.
      case "tcp_port": return field_tcp_port.Data;
      case "tcp_encryption": return field_tcp_encryption.Data;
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
      // The enum and port columns are not strings and throw here. Read them with GetInt.
      case "server_id": return field_server_id.Data;
      case "tcp_host": return field_tcp_host.Data;
      case "only_firms": return field_only_firms.Data;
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
      // only_firms is the only nullable column. Every other name throws.
      case "only_firms": field_only_firms.SetNull(); break;
      default: throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Null does not exist in table '{this.Table.TableName}'.");
    }
  }

  // Set bool value. Throw ArgumentOutOfRangeException(fieldName)
  public override void SetBool(string fieldName, bool val) {
    //
    // Use switch for evaluate int hash code in linear-time O(1)
    //
    switch (fieldName) {
      // There are no bool columns, so every call throws.
      default: throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' Bool does not exist in table '{this.Table.TableName}'.");
    }
  }

  // Set int value. Throw ArgumentOutOfRangeException(fieldName)
  public override void SetInt(string fieldName, int val) {
    //
    // Use switch for evaluate int hash code in linear-time O(1)
    //
    switch (fieldName) {
      // The int is stored directly in the enum field. Any int is accepted here, including values
      // not defined by the enum.
      case "tcp_type": field_tcp_type.Data = val; break;
      case "tcp_port": field_tcp_port.Data = val; break;
      case "tcp_encryption": field_tcp_encryption.Data = val; break;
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
      // server_id is part of the key, so changing it changes GetKey.
      case "server_id": field_server_id.Data = val; break;
      case "tcp_host": field_tcp_host.Data = val; break;
      case "only_firms": field_only_firms.Data = val; break;
      case "autor": field_autor.Data = val; break;
      default: throw new ArgumentOutOfRangeException(nameof(fieldName), "Field '{fieldName}' String does not exist in table '{this.Table.TableName}'.");
    }
  }

  #endregion

  #region Key

  /// <summary>
  /// The key joins four columns with "|", so one server can hold several rows differing by type,
  /// host or port. For example, server A, type 1, host h and port 8080 give A|1|h|8080 in their SQL
  /// forms.
  /// </summary>
  public override string GetKey() {
    return field_server_id.DataSqlString + "|" + 
    field_tcp_type.DataSqlString + "|" + 
    field_tcp_host.DataSqlString + "|" + 
    field_tcp_port.DataSqlString;
  }

  #endregion

}
