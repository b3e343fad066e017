// Stand-in for a running main-application instance with its MCP server in Router mode: serves
// McpHostTools on a named pipe (frames of a 4-byte little-endian length + UTF-8 JSON; on Linux .NET
// named pipes are Unix domain sockets in the temp folder) and registers itself as a JSON file in
// LocalApplicationData/TALTATIA Software/Taltatia Client/Mcp/Instances, where the bridge's
// McpInstanceDiscovery looks; the file is removed on Dispose.
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace McpHost;

public sealed class McpHostPipeInstance : IDisposable
{
    private static readonly string[] Colors = { "#2196F3", "#4CAF50", "#FF9800", "#9C27B0", "#F44336", "#00BCD4" };

    private readonly CancellationTokenSource cts = new();
    private NamedPipeServerStream listening;

    public string InstanceId { get; } = Guid.NewGuid().ToString("N");
    public string PipeName { get; }
    public string RegistrationPath { get; }

    public McpHostPipeInstance(string displayName)
    {
        PipeName = $"SyviRo.Mcp.{Environment.ProcessId}.{InstanceId.Substring(0, 8)}";
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TALTATIA Software", "Taltatia Client", "Mcp", "Instances");
        Directory.CreateDirectory(folder);
        var number = NextFreeNumber(folder);

        _ = Task.Run(AcceptLoopAsync);

        var registration = new JsonObject
        {
            ["instanceId"] = InstanceId,
            ["displayName"] = displayName,
            ["serverName"] = "localhost",
            ["userName"] = Environment.UserName,
            ["pid"] = Environment.ProcessId,
            ["mcpRegime"] = "StandIn",
            ["connectionMode"] = "Router",
            ["transportType"] = "NamedPipe",
            ["pipeName"] = PipeName,
            ["version"] = "1.0.0",
            ["instanceNumber"] = number,
            ["colorHex"] = Colors[(number - 1) % Colors.Length],
        };
        RegistrationPath = Path.Combine(folder, InstanceId + ".json");
        File.WriteAllText(RegistrationPath, registration.ToJsonString());
    }

    /// <summary>
    /// Lowest number not taken by another registered instance whose process runs.
    /// </summary>
    private static int NextFreeNumber(string folder)
    {
        var taken = new HashSet<int>();
        foreach (var file in Directory.GetFiles(folder, "*.json"))
        {
            try
            {
                var entry = JsonNode.Parse(File.ReadAllText(file));
                Process.GetProcessById(entry["pid"].GetValue<int>()).Dispose();
                taken.Add(entry["instanceNumber"].GetValue<int>());
            }
            catch (Exception ex) when (ex is IOException or JsonException or ArgumentException or InvalidOperationException or NullReferenceException)
            {
            }
        }

        var number = 1;
        while (taken.Contains(number))
        {
            number++;
        }

        return number;
    }

    private async Task AcceptLoopAsync()
    {
        while (!cts.IsCancellationRequested)
        {
            var server = listening = new NamedPipeServerStream(PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            try
            {
                await server.WaitForConnectionAsync(cts.Token);
            }
            catch (OperationCanceledException)
            {
                server.Dispose();
                return;
            }

            _ = Task.Run(() => ServeAsync(server));
        }
    }

    private async Task ServeAsync(NamedPipeServerStream stream)
    {
        using (stream)
        {
            var header = new byte[4];
            try
            {
                while (true)
                {
                    await stream.ReadExactlyAsync(header, cts.Token);
                    var payload = new byte[BinaryPrimitives.ReadInt32LittleEndian(header)];
                    await stream.ReadExactlyAsync(payload, cts.Token);
                    var text = Encoding.UTF8.GetString(payload);

                    var reply = McpHostTools.Handle(JsonNode.Parse(text) as JsonObject ?? new JsonObject());
                    Console.Error.WriteLine($"[McpHost] pipe {text} -> {reply?.ToJsonString(McpHostTools.WriteOptions) ?? "(no reply)"}");
                    if (reply == null)
                    {
                        continue;
                    }

                    var data = Encoding.UTF8.GetBytes(reply.ToJsonString(McpHostTools.WriteOptions));
                    BinaryPrimitives.WriteInt32LittleEndian(header, data.Length);
                    await stream.WriteAsync(header, cts.Token);
                    await stream.WriteAsync(data, cts.Token);
                    await stream.FlushAsync(cts.Token);
                }
            }
            catch (Exception ex) when (ex is EndOfStreamException or IOException or OperationCanceledException or JsonException)
            {
                // Client gone, instance stopping or a broken frame: this connection ends.
            }
        }
    }

    public void Dispose()
    {
        cts.Cancel();
        // Disposing the waiting server also removes the pipe's socket file on Linux.
        listening?.Dispose();
        try
        {
            File.Delete(RegistrationPath);
        }
        catch (IOException)
        {
        }
    }
}
