// Example of SyviRo.Utils: a few string tools, a PB decimal, SQL table names and an ORM row.
using SyviRo.Utils;

// Prints a few SyviRo.Utils helper results, the table names found in an SQL select (the first
// argument or a sample join), and then a cfg_pwd ORM row built through the factory, with its key
// and the start of its stored password.
string dirs = "#USER=novak;#MODE=edit;";
Console.WriteLine($"GetDirective(MODE): {dirs.GetDirective("MODE")}");
Console.WriteLine($"PBMid(\"Taltatia\", 3, 4): {"Taltatia".PBMid(3, 4)}");
Console.WriteLine($"Levenshtein(kitten, sitting): {StringExtensions.DistanceLevenshtein("kitten", "sitting")}");
Console.WriteLine($"PBDecimal 1.5 * 3: {new PBDecimal(1.5m) * new PBDecimal(3m)}");
Console.WriteLine($"Roman 1994: {ConverterBase.Roman.ToString(1994)}");

string sql = args.Length > 0 ? args[0] : "select a.x, b.y from orders a join items b on a.id = b.order_id where a.x > 1";
var tables = new List<string>();
string found = ",";
StringQueryParser.ExtractTableNames(sql, 1, StringQueryParser.SqlQueryType.select, ref tables, ref found);
Console.WriteLine($"Tables of \"{sql}\": {string.Join(", ", tables)}");

var row = (orm_cfg_pwd)OrmFactory.Factory["cfg_pwd"](new OrmTableDescriptor("cfg_pwd", "Passwords", new[] { new OrmColumnDescriptor("pwd_section", true), new OrmColumnDescriptor("pwd_key", true) }));
row.pwd_section = "mail";
row.pwd_key = "smtp";
row.pwdSecured = TaltatiaSecureString.ToTaltatiaSecure("secret");
// The range [..24] throws ArgumentOutOfRangeException when pwd holds fewer than 24 characters, so
// this line needs a stored value at least that long.
Console.WriteLine($"cfg_pwd key {row.GetKey()}, stored password (RSA, public key): {row.pwd[..24]}...");
