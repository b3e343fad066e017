// Stand-in for the main application's MCP server logic: answers one JSON-RPC request with two
// tools whose results are computed from the call's arguments (add, reverse).
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace McpHost;

public static class McpHostTools
{
    /// <summary>
    /// Keeps non-ASCII text readable in the replies.
    /// </summary>
    public static readonly JsonSerializerOptions WriteOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>
    /// Returns the response to <paramref name="request"/>, or null for a notification (no id).
    /// </summary>
    public static JsonObject Handle(JsonObject request)
    {
        var id = request["id"]?.DeepClone();
        var method = request["method"]?.GetValue<string>();
        if (id == null)
        {
            return null;
        }

        var parameters = request["params"] as JsonObject;
        switch (method)
        {
            case "initialize":
                return Result(id, new JsonObject
                {
                    ["protocolVersion"] = parameters?["protocolVersion"]?.GetValue<string>() ?? "2024-11-05",
                    ["serverInfo"] = new JsonObject { ["name"] = "McpHost stand-in", ["version"] = "1.0.0" },
                    ["capabilities"] = new JsonObject { ["tools"] = new JsonObject() },
                });
            case "ping":
                return Result(id, new JsonObject());
            case "tools/list":
                return Result(id, new JsonObject { ["tools"] = ToolList() });
            case "resources/list":
                return Result(id, new JsonObject { ["resources"] = new JsonArray() });
            case "tools/call":
                return CallTool(id, parameters?["name"]?.GetValue<string>(), parameters?["arguments"] as JsonObject ?? new JsonObject());
            default:
                return Error(id, -32601, $"Method '{method}' not found");
        }
    }

    private static JsonArray ToolList() => new JsonArray
    {
        new JsonObject
        {
            ["name"] = "add",
            ["description"] = "Adds two numbers.",
            ["inputSchema"] = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject { ["a"] = new JsonObject { ["type"] = "number" }, ["b"] = new JsonObject { ["type"] = "number" } },
                ["required"] = new JsonArray("a", "b"),
            },
        },
        new JsonObject
        {
            ["name"] = "reverse",
            ["description"] = "Reverses a text.",
            ["inputSchema"] = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject { ["text"] = new JsonObject { ["type"] = "string" } },
                ["required"] = new JsonArray("text"),
            },
        },
    };

    private static JsonObject CallTool(JsonNode id, string name, JsonObject arguments)
    {
        try
        {
            switch (name)
            {
                case "add":
                    var sum = arguments["a"].GetValue<double>() + arguments["b"].GetValue<double>();
                    return Result(id, ToolText(sum.ToString(System.Globalization.CultureInfo.InvariantCulture), false));
                case "reverse":
                    var text = arguments["text"].GetValue<string>().ToCharArray();
                    Array.Reverse(text);
                    return Result(id, ToolText(new string(text), false));
                default:
                    return Error(id, -32602, $"Unknown tool '{name}'");
            }
        }
        catch (Exception ex) when (ex is NullReferenceException or InvalidOperationException or FormatException)
        {
            return Result(id, ToolText($"Invalid arguments for '{name}': {ex.Message}", true));
        }
    }

    private static JsonObject ToolText(string text, bool isError)
    {
        var result = new JsonObject { ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = text }) };
        if (isError)
        {
            result["isError"] = true;
        }

        return result;
    }

    private static JsonObject Result(JsonNode id, JsonObject result) =>
        new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["result"] = result };

    private static JsonObject Error(JsonNode id, int code, string message) =>
        new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["error"] = new JsonObject { ["code"] = code, ["message"] = message } };
}
