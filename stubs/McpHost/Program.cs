// Stand-in for the main application hosting its MCP server (not in this repo).
//   McpHost http --port <port>        HTTP endpoint http://localhost:<port>/mcp (also 127.0.0.1)
//   McpHost instance [--name <name>]  instance on a named pipe, registered for the bridge's discovery
// Runs until Ctrl+C or SIGTERM; the instance then removes its registration.
using System.Runtime.InteropServices;
using McpHost;

var mode = args.Length > 0 ? args[0] : "";
var port = 19780;
var name = "McpHost stand-in";
for (var i = 1; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--port")
    {
        port = int.Parse(args[i + 1]);
    }
    else if (args[i] == "--name")
    {
        name = args[i + 1];
    }
}

IDisposable host;
if (mode == "http")
{
    host = new McpHostHttpEndpoint(port);
    Console.Error.WriteLine($"[McpHost] HTTP endpoint on http://localhost:{port}/mcp");
}
else if (mode == "instance")
{
    var instance = new McpHostPipeInstance(name);
    host = instance;
    Console.Error.WriteLine($"[McpHost] Instance '{name}' {instance.InstanceId} on pipe {instance.PipeName}, registered in {instance.RegistrationPath}");
}
else
{
    Console.Error.WriteLine("Usage: McpHost http --port <port> | McpHost instance [--name <name>]");
    return 2;
}

var stop = new ManualResetEventSlim();
using var onInterrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, context => { context.Cancel = true; stop.Set(); });
using var onTerminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => { context.Cancel = true; stop.Set(); });
stop.Wait();
host.Dispose();
return 0;
