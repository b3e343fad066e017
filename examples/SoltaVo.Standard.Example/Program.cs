// Example of the SoltaVo.Standard library:
//   send "<directives>"   directive-driven HTTP call (e.g. "#URL=http://127.0.0.1:8080/;#METHOD=GET;")
//   xml2json <xml>        XML -> JSON (pretty)
//   json2xml <json>       JSON -> XML (pretty)
//   sha3 <text>           SHA3-512 hash
//   pin <input> <key>     6-digit PIN
using System.Text;
using SoltaVo.Standard;

Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

string command = args.Length > 0 ? args[0] : string.Empty;
string argument = args.Length > 1 ? args[1] : string.Empty;

switch (command)
{
    case "send":
        using (var client = new MeltetixHttpClient(directives: argument))
        {
            bool sent = client.Send();
            Console.WriteLine($"sent={sent} status={client.StatusCode} {client.StatusDescription}");
            Console.WriteLine(sent ? client.Result : client.Error);
            return sent ? 0 : 1;
        }
    case "xml2json":
        Console.WriteLine(MyUtility.XmlToJson(argument, true, ""));
        return 0;
    case "json2xml":
        Console.WriteLine(MyUtility.GetPrettyXml(MyUtility.JsonToXml(argument)));
        return 0;
    case "sha3":
        Console.WriteLine(MyCryptography.GetSHA3_512Hash(argument));
        return 0;
    case "pin":
        Console.WriteLine(PinHelper.MakePin(argument, args.Length > 2 ? args[2] : string.Empty));
        return 0;
    default:
        Console.WriteLine("usage: send \"<directives>\" | xml2json <xml> | json2xml <json> | sha3 <text> | pin <input> <key>");
        return 2;
}
