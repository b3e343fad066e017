// Stand-in for the application server host (see AppServerHost.cs): command line start.
using System;
using System.IO;
using System.Threading;
using AppServer;
using SyviRo.Loader.CommunicationCore.Tcp.Shared;

string host = "127.0.0.1", folder = null, data = null;
int port = 0, httpPort = 0;
var encryption = TaltatiaTcpShared.DefaultEncryption;
for (int i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--host": host = args[i + 1]; break;
        case "--port": port = int.Parse(args[i + 1]); break;
        case "--http-port": httpPort = int.Parse(args[i + 1]); break;
        case "--folder": folder = args[i + 1]; break;
        case "--data": data = args[i + 1]; break;
        case "--encryption": encryption = Enum.Parse<TaltatiaEncryptionLevel>(args[i + 1], true); break;
        default:
            Console.Error.WriteLine("Unknown option " + args[i]);
            return 2;
    }
}
if (port <= 0 || string.IsNullOrEmpty(folder))
{
    Console.Error.WriteLine("Usage: AppServer --port <port> --folder <client files folder> [--data <cache folder>] [--encryption Plain|GZip|SymmetricFast|Symmetric|Asymmetric] [--http-port <port>] [--host 127.0.0.1]");
    return 2;
}
data ??= Path.Combine(Path.GetTempPath(), "AppServer-data-" + port);
// Where ProgramFiles is empty (Linux) the server's own program paths are relative: keep them in
// the data folder.
Directory.CreateDirectory(data);
Environment.CurrentDirectory = data;

using var server = new AppServerHost(host, port, folder, data, encryption, httpPort);
server.Start();
Console.WriteLine($"AppServer listening on {host}:{port} (loader contract 6, {encryption}){(httpPort > 0 ? $", http://{host}:{httpPort}/wpf_loader" : "")}, files {Path.GetFullPath(folder)}, cache {data}");
using var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.Set();
stop.Wait();
return 0;
