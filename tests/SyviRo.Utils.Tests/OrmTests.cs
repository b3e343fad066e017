/*
 * Covers the ORM row layer: the factory that maps a table name to a typed row class, named getters
 * and setters that share storage with the typed properties, secret columns stored only in
 * encrypted form, and the argument checks on rows, table descriptors and table groups. The table
 * helper builds a descriptor whose columns all carry the flag true, and every factory call here
 * receives one.
 */
using SyviRo.Utils;
using Xunit;

namespace SyviRo.Utils.Tests;

public class OrmTests
{
    private static OrmTableDescriptor table(string name, params string[] keys) =>
        new OrmTableDescriptor(name, "label", keys.Select(k => new OrmColumnDescriptor(k, true)).ToArray());

    [Fact]
    public void Factory_BuildsTypedRowWithNamedAccess()
    {
        // The factory finds the entry whatever the case of the name, while the row keeps the table
        // name as given.
        var row = OrmFactory.Factory["CFG_TCP_PORT"](table("cfg_tcp_port", "server_id", "tcp_type"));
        var port = Assert.IsType<orm_cfg_tcp_port>(row);
        Assert.Equal("cfg_tcp_port", row.Table.TableName);

        port.tcp_type = TaltatiaServerTcpTypeEnum.Loader;
        // The enum property and the named int accessor read and write the same field, in both
        // directions.
        Assert.Equal((int)TaltatiaServerTcpTypeEnum.Loader, row.GetInt("tcp_type"));
        row.SetInt("tcp_type", (int)TaltatiaServerTcpTypeEnum.Agent);
        Assert.Equal(TaltatiaServerTcpTypeEnum.Agent, port.tcp_type);
        row.SetString("server_id", "srv1");
        Assert.Equal("srv1", port.server_id);
        // The key starts with the first key column's value in single quotes, followed by a bar.
        Assert.StartsWith("'srv1'|", row.GetKey());
    }

    [Fact]
    public void PwdRow_EncryptsWithPublicKey_DecryptNeedsMissingPrivateKey()
    {
        var row = (orm_cfg_pwd)OrmFactory.Factory["cfg_pwd"](table("cfg_pwd", "pwd_section", "pwd_key"));
        row.pwd_section = "mail";
        row.pwd_key = "smtp";
        row.pwdSecured = TaltatiaSecureString.ToTaltatiaSecure("secret");

        // Assigning the secure property encrypts the value and stores it as 0x-prefixed hex text
        // in pwd.
        Assert.StartsWith("0x", row.pwd);
        Assert.Equal(2 + 512, row.pwd.Length); // 2048-bit RSA block as hex
        Assert.False(row.GetIsNull("pwd"));
        // Reading the plain secret back is refused with InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => row.pwdSecured);
        // The encrypted pwd column accepts null, unlike the key columns.
        row.SetNull("pwd");
        Assert.True(row.GetIsNull("pwd"));
    }

    [Theory]
    [InlineData("cfg_oauth", "client_secretSecured", "client_secret", "s3cret")]
    [InlineData("cfg_web", "mcp_api_keySecured", "mcp_api_key", "key-1")]
    [InlineData("cfg_app_server", "cloudflare_api_keySecured", "cloudflare_api_key", "00112233445566778899AABBCCDDEEFF")]
    [InlineData("cfg_base", "db_pwdSecured", "db_pwd", "dbpass")]
    public void SecretColumns_AreStoredEncrypted(string tableName, string secured, string column, string plain)
    {
        var row = OrmFactory.Factory[tableName](table(tableName, "server_id"));
        // Reflection reaches each table's secure property by name, so its exceptions arrive
        // wrapped in TargetInvocationException.
        var prop = row.GetType().GetProperty(secured);
        prop.SetValue(row, TaltatiaSecureString.ToTaltatiaSecure(plain));
        string stored = row.GetString(column);
        Assert.False(string.IsNullOrEmpty(stored));
        // The stored column must be non-empty and must not contain the plain text.
        Assert.DoesNotContain(plain, stored);
        var ex = Assert.Throws<System.Reflection.TargetInvocationException>(() => prop.GetValue(row));
        Assert.IsType<InvalidOperationException>(ex.InnerException);
    }

    [Fact]
    public void Rows_RejectUnknownFieldsTypesAndNulls()
    {
        var row = OrmFactory.Factory["cfg_pwd"](table("cfg_pwd", "pwd_section", "pwd_key"));
        Assert.Throws<ArgumentOutOfRangeException>(() => row.GetString("nope"));
        // Reading a string column through GetInt is rejected, just like an unknown name.
        Assert.Throws<ArgumentOutOfRangeException>(() => row.GetInt("pwd_key"));
        Assert.Throws<ArgumentOutOfRangeException>(() => row.SetNull("pwd_key"));
        // Null has to go through SetNull; SetString refuses it.
        Assert.Throws<ArgumentNullException>(() => row.SetString("pwd_key", null));
        // An unset string column reads as an empty string.
        Assert.Equal("", row.GetString("autor"));
    }

    [Fact]
    public void Descriptors_EnforceKeysAndUniqueNames()
    {
        // A descriptor with an empty label and a single column built without the flag is rejected.
        Assert.Throws<ArgumentException>(() => new OrmTableDescriptor("t", "", new[] { new OrmColumnDescriptor("a") }));
        // Table names are lowered; a null label and null columns are accepted here.
        Assert.Equal("ag_module_mail", new OrmTableDescriptor("AG_Module_Mail", null, null).TableName);
        // Descriptors compare equal when their names differ only in case.
        Assert.Equal(table("t", "a"), table("T", "A"));
        var group = new OrmDataTableGroup();
        group.AddTable(new OrmDataTable(table("cfg_web", "id")));
        // A group refuses a second table whose name differs only in case.
        Assert.Throws<ArgumentException>(() => group.AddTable(new OrmDataTable(table("CFG_WEB", "id"))));
    }
}
