using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using SyviRo.Mcp.Bridge;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyviRo.Mcp.Bridge.Tests;

/// <summary>
/// Points the per-user data folder (instance registrations, bridge log) at a temp folder for the
/// whole run and removes it afterwards.
/// </summary>
public sealed class BridgeTestHome : IDisposable
{
    private readonly string previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "syviro-mcp-tests-" + Guid.NewGuid().ToString("N"));

    public BridgeTestHome()
    {
        Directory.CreateDirectory(Folder);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Folder);
    }

    public string InstancesFolder => Path.Combine(Folder, "TALTATIA Software", "Taltatia Client", "Mcp", "Instances");

    /// <summary>
    /// Runs the bridge over the given stdin lines and returns the stdout lines, parsed.
    /// </summary>
    public static async Task<List<JObject>> RunBridgeAsync(string url, McpStdioBridge.BridgeMode mode, params string[] lines)
    {
        var output = new StringWriter();
        using var cts = new CancellationTokenSource();
        using (var bridge = new McpStdioBridge(url, new StringReader(string.Join("\n", lines) + "\n"), output, mode))
        {
            await bridge.RunAsync(cts.Token);
            // Stops the pipe mode's monitor.
            cts.Cancel();
        }

        return output.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(JObject.Parse).ToList();
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
        try
        {
            Directory.Delete(Folder, true);
        }
        catch (IOException)
        {
            // The bridge log may still be open in this process.
        }
    }
}

[CollectionDefinition("Bridge")]
public sealed class BridgeCollection : ICollectionFixture<BridgeTestHome>
{
}
