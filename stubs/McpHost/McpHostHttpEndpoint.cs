// Stand-in for the main application's MCP HTTP endpoint: POST http://localhost:<port>/mcp (and
// 127.0.0.1) with one JSON-RPC request in the body, answered by McpHostTools.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace McpHost;

public sealed class McpHostHttpEndpoint : IDisposable
{
    private readonly HttpListener listener = new();

    public McpHostHttpEndpoint(int port)
    {
        listener.Prefixes.Add($"http://localhost:{port}/mcp/");
        listener.Prefixes.Add($"http://127.0.0.1:{port}/mcp/");
        listener.Start();
        _ = Task.Run(AcceptLoopAsync);
    }

    private async Task AcceptLoopAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                return;
            }

            _ = Task.Run(() => Answer(context));
        }
    }

    private static void Answer(HttpListenerContext context)
    {
        using var response = context.Response;
        string body;
        using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
        {
            body = reader.ReadToEnd();
        }

        JsonObject reply;
        try
        {
            reply = McpHostTools.Handle(JsonNode.Parse(body) as JsonObject ?? new JsonObject());
        }
        catch (JsonException)
        {
            response.StatusCode = 400;
            reply = new JsonObject { ["jsonrpc"] = "2.0", ["error"] = new JsonObject { ["code"] = -32700, ["message"] = "Parse error" } };
        }

        Console.Error.WriteLine($"[McpHost] HTTP {body} -> {reply?.ToJsonString(McpHostTools.WriteOptions) ?? "(no reply)"}");
        if (reply == null)
        {
            response.StatusCode = 202;
            return;
        }

        var bytes = Encoding.UTF8.GetBytes(reply.ToJsonString(McpHostTools.WriteOptions));
        response.ContentType = "application/json";
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes, 0, bytes.Length);
    }

    public void Dispose()
    {
        listener.Close();
    }
}
