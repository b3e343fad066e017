using McpHost;
using Newtonsoft.Json.Linq;
using Xunit;
using static SyviRo.Mcp.Bridge.McpStdioBridge;

namespace SyviRo.Mcp.Bridge.Tests;

/// <summary>
/// The jobs, run through the bridge's classes as Program joins them, against the host
/// stand-ins of stubs/McpHost.
/// </summary>
[Collection("Bridge")]
public sealed class BridgeJobTests
{
    private const string ToolsList = """{"jsonrpc":"2.0","id":2,"method":"tools/list"}""";

    private readonly BridgeTestHome home;

    public BridgeJobTests(BridgeTestHome home)
    {
        this.home = home;
    }

    private static string Call(int id, string tool, string arguments) =>
        $$$"""{"jsonrpc":"2.0","id":{{{id}}},"method":"tools/call","params":{"name":"{{{tool}}}","arguments":{{{arguments}}}}}""";

    private static string Text(JObject response) => (string)response["result"]["content"][0]["text"];

    private static JObject ById(List<JObject> responses, int id) => responses.Single(r => (int?)r["id"] == id);

    [Fact]
    public async Task Help_PrintsUsageAndExitsZero()
    {
        var previous = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            Assert.Equal(0, await Program.Main(new[] { "--help" }));
        }
        finally
        {
            Console.SetOut(previous);
        }

        Assert.Contains("Usage: SyviRo.Mcp.Bridge.exe [options]", output.ToString());
        Assert.Contains("--mode, -m <mode>", output.ToString());
    }

    [Fact]
    public async Task HttpMode_AnswersInitializeItselfAndForwardsToolsOneLineEach()
    {
        var port = BridgeTestHome.FreePort();
        using var host = new McpHostHttpEndpoint(port);

        var responses = await BridgeTestHome.RunBridgeAsync($"http://localhost:{port}/mcp", BridgeMode.Http,
            """{"jsonrpc":"2.0","id":1,"method":"initialize","params":{"clientInfo":{"name":"test","version":"1"}}}""",
            """{"jsonrpc":"2.0","method":"notifications/initialized"}""",
            ToolsList,
            Call(3, "add", """{"a":40,"b":2}"""));

        Assert.Equal(new[] { 1, 2, 3 }, responses.Select(r => (int)r["id"]));
        Assert.Equal("taltatia", (string)responses[0]["result"]["serverInfo"]["name"]);
        Assert.Equal(new[] { "add", "reverse" }, responses[1]["result"]["tools"].Select(t => (string)t["name"]));
        Assert.Equal("42", Text(responses[2]));
    }

    [Theory]
    [InlineData(ToolsList, 2, -32603)]
    [InlineData("this is no json", null, -32700)]
    [InlineData("""{"jsonrpc":"2.0","id":5}""", 5, -32600)]
    public async Task HttpMode_ErrorLinesGetTheirErrorCodes(string line, int? id, int code)
    {
        // Nothing listens on the port.
        var responses = await BridgeTestHome.RunBridgeAsync($"http://localhost:{BridgeTestHome.FreePort()}/mcp", BridgeMode.Http, line);

        var response = Assert.Single(responses);
        Assert.Equal(id, (int?)response["id"]);
        Assert.Equal(code, (int)response["error"]["code"]);
    }

    [Fact]
    public async Task PipeMode_ConnectsToTheOneInstanceAndRunsRouterAndInstanceTools()
    {
        using var instance = new McpHostPipeInstance("Test instance");

        var responses = await BridgeTestHome.RunBridgeAsync(null, BridgeMode.Pipe,
            ToolsList,
            Call(3, "taltatia_router_list_instances", "{}"),
            Call(4, "add", """{"a":1.5,"b":2}"""),
            Call(5, "taltatia_router_status", "{}"),
            Call(6, "taltatia_router_refresh_tools", "{}"),
            Call(7, "taltatia_router_disconnect", "{}"),
            Call(8, "reverse", """{"text":"abc"}"""),
            Call(9, "taltatia_router_connect", $$"""{"instanceId":"{{instance.InstanceId}}"}"""),
            Call(10, "reverse", """{"text":"kůň"}"""));

        Assert.Equal(
            new[] { "taltatia_router_list_instances", "taltatia_router_connect", "taltatia_router_disconnect", "taltatia_router_refresh_tools", "taltatia_router_status", "add", "reverse" },
            ById(responses, 2)["result"]["tools"].Select(t => (string)t["name"]));
        Assert.Contains("Test instance (ID: " + instance.InstanceId, Text(ById(responses, 3)));
        Assert.Equal(instance.InstanceId, (string)ById(responses, 3)["result"]["structuredContent"]["instances"].Single()["instanceId"]);
        Assert.Equal("3.5", Text(ById(responses, 4)));
        Assert.Contains("Připojeno k 'Test instance'", Text(ById(responses, 5)));
        Assert.Contains("2 nástrojů z instance", Text(ById(responses, 6)));
        Assert.StartsWith("Odpojeno od 'Test instance'.", Text(ById(responses, 7)));
        Assert.Equal(-32603, (int)ById(responses, 8)["error"]["code"]);
        Assert.StartsWith("Připojeno k 'Test instance'", Text(ById(responses, 9)));
        Assert.Equal("ňůk", Text(ById(responses, 10)));

        // The client hears of the changed tool set right after the connect's answer.
        var afterConnect = responses.IndexOf(ById(responses, 9)) + 1;
        Assert.Equal("notifications/tools/list_changed", (string)responses[afterConnect]["method"]);
    }

    [Fact]
    public async Task PipeMode_WithNoLiveInstance_ResourcesAreEmptyAndToolCallFails()
    {
        // A registration whose process is gone is left out.
        Directory.CreateDirectory(home.InstancesFolder);
        var stale = Path.Combine(home.InstancesFolder, "stale.json");
        File.WriteAllText(stale, """{"instanceId":"stale","displayName":"Gone","pid":2147483647,"pipeName":"SyviRo.Mcp.gone"}""");
        try
        {
            var responses = await BridgeTestHome.RunBridgeAsync(null, BridgeMode.Pipe,
                """{"jsonrpc":"2.0","id":1,"method":"resources/list"}""",
                Call(2, "add", """{"a":1,"b":2}"""),
                Call(3, "taltatia_router_list_instances", "{}"));

            Assert.Empty((JArray)ById(responses, 1)["result"]["resources"]);
            Assert.Equal(-32603, (int)ById(responses, 2)["error"]["code"]);
            Assert.StartsWith("Žádné běžící IS TALTATIA instance nebyly nalezeny.", Text(ById(responses, 3)));
        }
        finally
        {
            File.Delete(stale);
        }
    }
}
