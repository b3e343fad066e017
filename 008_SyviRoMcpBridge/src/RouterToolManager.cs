using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SyviRo.Mcp.Bridge;

/// <summary>
/// Manages dynamic tools for the Router based on connected instance.
/// </summary>
public sealed class RouterToolManager
{
    private readonly McpNamedPipeClient pipeClient;
    private readonly McpStdioBridge bridge;
    /// <summary>
    /// This list is replaced by RefreshInstanceToolsAsync and cleared on every disconnect.
    /// </summary>
    private List<JObject> instanceTools = new();
    private McpInstanceInfo? connectedInstance;

    /// <summary>
    /// TTL (ms) from the instance <c>tools/list</c> response, or null when the instance did not report one.
    /// </summary>
    public int? InstanceListTtlMs => instanceListTtlMs;
    private int? instanceListTtlMs;

    /// <summary>
    /// Cache scope from the instance <c>tools/list</c> response, or null.
    /// </summary>
    public string? InstanceListCacheScope => instanceListCacheScope;
    private string? instanceListCacheScope;

    /// <summary>
    /// Router-tools color name/emoji lookup by hex.
    /// </summary>
    private static readonly Dictionary<string, (string Name, string Emoji)> ColorInfo = new(StringComparer.OrdinalIgnoreCase)
    {
        { "#2196F3", ("modrá", "🔵") },
        { "#4CAF50", ("zelená", "🟢") },
        { "#FF9800", ("oranžová", "🟠") },
        { "#9C27B0", ("fialová", "🟣") },
        { "#F44336", ("červená", "🔴") },
        { "#00BCD4", ("tyrkysová", "🔵") },
    };

    /// <summary>
    /// Optional instance-tool fields that are removed when the instance sends them as an explicit null.
    /// </summary>
    private static readonly string[] OptionalToolFields =
    {
        "title",
        "description",
        "permissionCategory",
    };

    public McpInstanceInfo? ConnectedInstance => connectedInstance;
    /// <summary>
    /// Both conditions are needed: the pipe can drop while connectedInstance is still set.
    /// </summary>
    public bool IsConnected => pipeClient.IsConnected && connectedInstance != null;

    /// <summary>
    /// Instance ID, to which the connection was explicitly requested by the user (AI picked it).
    /// Not cleared by transport/instance failure - only by explicit disconnect or an explicit switch
    /// (anti-hopping: a dead instance must not silently hand over the work to another one).
    /// </summary>
    public string? PinnedInstanceId => pinnedInstanceId;
    public bool IsPinnedByUser => pinnedByUser;
    private string? pinnedInstanceId;
    private bool pinnedByUser;
    private string? pinnedDisplayName;
    private int pinnedInstanceNumber;

    public RouterToolManager(McpNamedPipeClient pipeClient, McpStdioBridge bridge)
    {
        this.pipeClient = pipeClient ?? throw new ArgumentNullException(nameof(pipeClient));
        this.bridge = bridge ?? throw new ArgumentNullException(nameof(bridge));
    }

    /// <summary>
    /// Gets Router tools - specification aligned with the TALTATIA instance, with router_ prefix.
    /// </summary>
    public List<JObject> GetRouterTools()
    {
        return new List<JObject>
        {
            CreateRouterTool(
                "taltatia_router_list_instances",
                "Vrátí seznam běžících instancí IS TALTATIA s aktivním MCP serverem. Použij tento nástroj jako první krok pro zjištění dostupných instancí. Každá instance má unikátní číslo (#1, #2...) a barvu s barevným emoji. Uživatel vidí v titulku okna IS TALTATIA barevný badge 'AI #N' odpovídající číslu a barvě instance. INSTRUKCE PRO AI: Při práci s konkrétní instancí vždy používej barevný emoji puntík a číslo instance ve svých odpovědích. Příklady: '🔵 #1: Otevřel jsem Státy', '🟢 #2: Nalezeno 42 záznamů', '🟠 #3: Záznam uložen'. Emoji barva odpovídá barvě badge v titulku okna IS TALTATIA, takže uživatel okamžitě vidí, která instance je která. DŮLEŽITÉ: Každá instance je samostatná (může jít o jinou databázi/prostředí). NIKDY neslučuj ani nezaměňuj jejich identity — každou označuj jejím přesným 'displayName' (+ číslem #N). Pokud mají instance podobné názvy, rozliš je podle 'displayName'/'pid' a nikdy nepředpokládej, která je která; při nejasnosti se zeptej uživatele."),
            CreateRouterTool(
                "taltatia_router_connect",
                "Připojí Router k vybrané IS TALTATIA instanci. Po připojení budou k dispozici všechny nástroje dané instance. INSTRUKCE PRO AI: Po připojení si zapamatuj číslo instance, barvu a emoji puntík z odpovědi. Ve všech následujících odpovědích používej barevný emoji prefix, např. '🔵 #1:' nebo '🟢 #2:' aby uživatel věděl, se kterou instancí pracuješ. Práce s více instancemi: přepínej VÝHRADNĚ explicitně přes taltatia_router_connect (připojená je vždy jen jedna naráz) a nikdy nepředpokládej, že jsi na jiné instanci, než na kterou ses naposledy explicitně připojil(a).",
                new JObject
                {
                    ["type"] = "object",
                    ["properties"] = new JObject
                    {
                        ["instanceId"] = new JObject
                        {
                            ["type"] = "string",
                            ["description"] = "ID instance z taltatia_router_list_instances",
                        },
                    },
                    ["required"] = new JArray("instanceId"),
                }),
            CreateRouterTool(
                "taltatia_router_disconnect",
                "Odpojí Router od aktuálně připojené IS TALTATIA instance.",
                new JObject()),
            CreateRouterTool(
                "taltatia_router_refresh_tools",
                "Znovu načte nástroje připojené instance IS TALTATIA a vynutí jejich přepublikování klientovi. POUŽIJ, když taltatia_router_status hlásí připojení k instanci a počet nástrojů, ale nástroje instance přesto nejsou dostupné ani dohledatelné - volání skončí 'tool not found' nebo vyhledání nástrojů nenajde nic než taltatia_router_*. Typicky po přepnutí jiného konektoru, po reconnectu nebo po restartu instance. Nemění připojení ani připnutou instanci - jen si vyžádá aktuální seznam nástrojů a pošle klientovi notifikaci o jeho změně.",
                new JObject()),
            CreateRouterTool(
                "taltatia_router_status",
                "Vrátí aktuální stav Routeru - zda je připojen, k jaké instanci, kolik nástrojů je k dispozici.",
                new JObject()),
        };
    }

    /// <summary>
    /// Gets all available tools (Router + Instance).
    /// </summary>
    public List<JObject> GetAllTools()
    {
        // Router tools come first. GetRouterTools builds new objects on each call, so callers may
        // modify them.
        var all = new List<JObject>();
        all.AddRange(GetRouterTools());
        all.AddRange(instanceTools);
        return all;
    }

    /// <summary>
    /// Handles Router tool calls.
    /// </summary>
    public async Task<JObject?> HandleRouterToolAsync(string toolName, JToken? arguments, CancellationToken ct = default)
    {
        // Status returns before AppendStateLine because its text already describes the connection
        // state, and appending would repeat it.
        if (toolName == "taltatia_router_status")
        {
            return HandleStatus();
        }

        var result = toolName switch
        {
            "taltatia_router_list_instances" => HandleListInstances(),
            "taltatia_router_connect" => await HandleConnectAsync(arguments, ct).ConfigureAwait(false),
            "taltatia_router_disconnect" => HandleDisconnect(),
            "taltatia_router_refresh_tools" => await HandleRefreshToolsAsync(ct).ConfigureAwait(false),
            _ => null,
        };

        // Unknown tool names give a null result. AppendStateLine ignores null, and the caller
        // receives null.
        AppendStateLine(result);
        return result;
    }

    /// <summary>
    /// Appends a line describing the current connection state to the text of the tool result.
    /// </summary>
    private void AppendStateLine(JObject? result)
    {
        // Only the first content item gets the state line. A result without a content array, or
        // with a non-object first item, is returned unchanged.
        var contentItem = result?["content"] as JArray;
        if (contentItem?.FirstOrDefault() is not JObject textItem)
        {
            return;
        }

        string stateLine;
        if (IsConnected)
        {
            string colorEmoji = GetColorEmoji(connectedInstance!.ColorHex);
            // An instance number of 0 or less means the instance has no number, so the emoji and
            // number prefix is left out.
            string instancePrefix = connectedInstance.InstanceNumber > 0 ? $"{colorEmoji} #{connectedInstance.InstanceNumber} " : string.Empty;
            stateLine = $"[Router] Připojeno: {instancePrefix}'{connectedInstance.DisplayName}', nástrojů z instance {instanceTools.Count}.";
        }
        else
        {
            stateLine = "[Router] Nepřipojeno k žádné instanci - nástroje instance teď nejsou k dispozici.";
        }

        // A missing or null text is treated as empty, so the text becomes just the separator and
        // the state line.
        textItem["text"] = (textItem["text"]?.Value<string>() ?? "") + "\n\n" + stateLine;
    }

    /// <summary>
    /// Refreshes the connected instance tool list explicitly, independently of a (re)connect.
    /// </summary>
    private async Task<JObject> HandleRefreshToolsAsync(CancellationToken ct)
    {
        if (!IsConnected)
        {
            return CreateToolResult(false,
                "Router není připojen k žádné instanci, není co načíst. Zavolej taltatia_router_list_instances a taltatia_router_connect.");
        }

        // Exceptions from the refresh are turned into the same error text as returned errors, so
        // the caller always receives a tool result.
        string? error;
        try
        {
            error = await RefreshInstanceToolsAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            error = ex.Message;
            Console.Error.WriteLine("[Router] Refresh tools failed: " + ex.Message);
        }

        if (!string.IsNullOrEmpty(error))
        {
            return CreateToolResult(false,
                "Seznam nástrojů se nepodařilo znovu stáhnout: " + error
                + ". Zkus to zopakovat; pokud instance čeká na potvrzení MCP připojení, musí ho uživatel odkliknout v okně IS TALTATIA.");
        }

        // connectedInstance is non-null here because IsConnected was checked above and the refresh
        // does not clear it.
        return CreateToolResult(true,
            $"Seznam nástrojů znovu načten z '{connectedInstance!.DisplayName}': {instanceTools.Count} nástrojů z instance. "
            + "Klientovi jde notifikace o změně seznamu, takže si ho má vyžádat znovu. "
            + "Pokud nástroje instance i po tomhle zůstanou nedostupné, klient notifikaci ignoruje - pomůže vypnout a zapnout konektor TALTATIA.");
    }

    /// <summary>
    /// Checks if the tool is a Router tool.
    /// </summary>
    public bool IsRouterTool(string toolName)
    {
        // These names must match the ones built in GetRouterTools and dispatched in
        // HandleRouterToolAsync.
        return toolName == "taltatia_router_list_instances"
            || toolName == "taltatia_router_connect"
            || toolName == "taltatia_router_disconnect"
            || toolName == "taltatia_router_refresh_tools"
            || toolName == "taltatia_router_status";
    }

    /// <summary>
    /// Returns the Czech name of the instance color from the hex value.
    /// </summary>
    private static string? GetColorName(string? colorHex)
    {
        if (string.IsNullOrEmpty(colorHex))
        {
            return null;
        }

        // An unknown hex is returned as its own name, while GetColorEmoji gives an empty string
        // for it. The lookup ignores case.
        return ColorInfo.TryGetValue(colorHex!, out var info)
            ? info.Name
            : colorHex;
    }

    /// <summary>
    /// Returns the colored emoji dot of the instance color from the hex value.
    /// </summary>
    private static string GetColorEmoji(string? colorHex)
    {
        if (string.IsNullOrEmpty(colorHex))
        {
            return "";
        }

        return ColorInfo.TryGetValue(colorHex!, out var info)
            ? info.Emoji
            : "";
    }

    /// <summary>
    /// Handles the taltatia_router_list_instances tool.
    /// </summary>
    private JObject HandleListInstances()
    {
        var instances = McpInstanceDiscovery.GetLiveInstances();

        var instanceList = new JArray();
        foreach (var instance in instances)
        {
            var instanceInfo = new JObject
            {
                ["instanceId"] = instance.InstanceId,
                ["displayName"] = instance.DisplayName,
                ["serverName"] = instance.ServerName,
                ["userName"] = instance.UserName,
                ["pid"] = instance.Pid,
                ["mcpRegime"] = instance.McpRegime,
                ["connectionMode"] = instance.ConnectionMode,
                ["transportType"] = instance.TransportType,
                ["pipeName"] = instance.PipeName,
                ["httpUrl"] = instance.HttpUrl,
                ["version"] = instance.Version,
                ["instanceNumber"] = instance.InstanceNumber,
                ["colorHex"] = instance.ColorHex,
                ["colorName"] = GetColorName(instance.ColorHex),
                ["colorEmoji"] = GetColorEmoji(instance.ColorHex),
            };
            instanceList.Add(instanceInfo);
        }

        // With zero instances, the text says none were found, but the structured instances array
        // and a count of 0 are still returned.
        string text = instances.Count == 0
            ? "Žádné běžící IS TALTATIA instance nebyly nalezeny."
            : $"Nalezeno {instances.Count} instancí:\n" +
              string.Join("\n", instances.Select(i =>
              {
                  var emoji = GetColorEmoji(i.ColorHex);
                  // A missing pipe name is shown as "N/A".
                  return $"  - {emoji} {i.DisplayName} (ID: {i.InstanceId}, PID: {i.Pid}, Pipe: {i.PipeName ?? "N/A"})";
              }));

        return CreateToolResult(true, text, new JObject { ["instances"] = instanceList, ["count"] = instances.Count });
    }

    /// <summary>
    /// Handles the <c>taltatia_router_connect</c> tool call - connects the Router to the selected instance.
    /// </summary>
    private async Task<JObject> HandleConnectAsync(JToken? arguments, CancellationToken ct)
    {
        string? instanceId = (arguments as JObject)?["instanceId"]?.Value<string>();
        // If arguments are missing or not an object, instanceId becomes null and
        // ConnectInstanceAsync rejects the call.
        return await ConnectInstanceAsync(instanceId, isExplicit: true, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Connects the Router to the instance with the given ID.
    /// isExplicit=true pins the instance (only explicit disconnect or a switch to another instance may clear it).
    /// </summary>
    public async Task<JObject> ConnectInstanceAsync(string? instanceId, bool isExplicit, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(instanceId))
        {
            return CreateToolResult(false, "Parameter 'instanceId' is required.");
        }

        // Only one instance is connected at a time, so the old connection and its tools are
        // dropped before the target is looked up. If the lookup or the pipe connect then fails,
        // the Router is left disconnected. The pin stays as it was, because the pin is only
        // overwritten further down, after a successful transport connect.
        if (pipeClient.IsConnected || connectedInstance != null)
        {
            // Only one instance is connected at a time: drop the previous connection and its cached tools first.
            pipeClient.Disconnect();
            instanceTools.Clear();
            connectedInstance = null;
        }

        var instances = McpInstanceDiscovery.GetLiveInstances();
        // IDs match case-insensitively, and the first live match wins.
        var target = instances.FirstOrDefault(i => string.Equals(i.InstanceId, instanceId, StringComparison.OrdinalIgnoreCase));

        if (target == null)
        {
            return CreateToolResult(false, $"Instance '{instanceId}' not found.");
        }

        // Only named pipe transport is supported here, so an instance without a pipe name cannot
        // be connected.
        if (string.IsNullOrEmpty(target.PipeName))
        {
            return CreateToolResult(false, $"Instance '{target.DisplayName}' does not support Named Pipe transport. ConnectionMode: {target.ConnectionMode}");
        }

        try
        {
            await pipeClient.ConnectAsync(target.PipeName!, ct).ConfigureAwait(false);
            // connectedInstance is assigned only after ConnectAsync returns, so IsConnected stays
            // false when the pipe connect throws.
            connectedInstance = target;
        }
        catch (Exception ex)
        {
            return CreateToolResult(false, $"Failed to connect: {ex.Message}");
        }

        // The pin is set as soon as the pipe is up, before the handshake and the tool fetch, so a
        // failure in either of those still leaves the work pinned to this instance. A call with
        // isExplicit=false replaces an earlier user pin with a pin that GetUserPinViolation and
        // IsUserPinnedToOther ignore.
        pinnedInstanceId = target.InstanceId;
        pinnedByUser = isExplicit;
        pinnedDisplayName = target.DisplayName;
        pinnedInstanceNumber = target.InstanceNumber;

        // A failed initialize handshake is only logged. The tool list is still fetched, because
        // the instance may answer tools/list anyway.
        try
        {
            await AnnounceToInstanceAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("[Router] Warning: initialize handshake with instance failed: " + ex.Message);
        }

        string? refreshError;
        try
        {
            refreshError = await RefreshInstanceToolsAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            refreshError = ex.Message;
            Console.Error.WriteLine("[Router] Warning: Failed to fetch tools from instance: " + ex.Message);
        }

        var colorEmoji = GetColorEmoji(target.ColorHex);
        string instancePrefix = target.InstanceNumber > 0 ? $"{colorEmoji} #{target.InstanceNumber}" : "";
        string emojiHint = !string.IsNullOrEmpty(instancePrefix)
            ? $" Toto je instance {instancePrefix}. Ve všech odpovědích používej prefix '{instancePrefix}:' aby uživatel věděl, se kterou instancí pracuješ."
            : "";

        // An empty tool list here usually means that fetching the list failed, not that the instance has no tools.
        string toolsHint;
        if (instanceTools.Count > 0)
        {
            toolsHint = $"K dispozici {instanceTools.Count} nástrojů z instance.";
        }
        else
        {
            // An empty list with no error is reported as a failed download rather than an empty
            // instance.
            toolsHint = string.IsNullOrEmpty(refreshError)
                ? "Instance ale nevrátila ŽÁDNÝ nástroj - to skoro jistě není prázdná instance, ale nepovedené stažení seznamu."
                : "Seznam nástrojů se ale nepodařilo stáhnout: " + refreshError + ".";
            toolsHint += " Zkus taltatia_router_status, případně connect zopakuj. Pokud instance čeká na potvrzení MCP připojení, musí ho uživatel odkliknout v okně IS TALTATIA.";
        }

        return CreateToolResult(true, $"Připojeno k '{target.DisplayName}' (PID: {target.Pid}). {toolsHint}{emojiHint}");
    }

    /// <summary>
    /// Handles the taltatia_router_disconnect tool call.
    /// </summary>
    private JObject HandleDisconnect()
    {
        bool wasConnected = IsConnected;
        // The name is read before ForceDisconnect clears connectedInstance.
        string instanceName = connectedInstance?.DisplayName ?? "unknown";

        // The order matters. ForceDisconnect deliberately keeps the pin, so only this explicit
        // disconnect also calls ClearPin to free the Router to connect elsewhere.
        ForceDisconnect();
        ClearPin();

        return CreateToolResult(true, wasConnected
            ? $"Odpojeno od '{instanceName}'."
            : "Router není připojen k žádné instanci.");
    }

    /// <summary>
    /// Clears the explicit pin on an explicit disconnect (after that the Router is free to connect elsewhere).
    /// </summary>
    private void ClearPin()
    {
        pinnedInstanceId = null;
        pinnedByUser = false;
        pinnedDisplayName = null;
        pinnedInstanceNumber = 0;
    }

    /// <summary>
    /// Silently drops the upstream connection (no response to the user) - used when a connected instance/Bridge dies.
    /// The explicit pin (pinnedInstanceId) is deliberately kept: see <see cref="IsUserPinnedToOther"/>.
    /// </summary>
    public void ForceDisconnect()
    {
        pipeClient.Disconnect();
        instanceTools.Clear();
        connectedInstance = null;
    }

    /// <summary>
    /// True when work should go to an instance the user explicitly connected to, other than the given one.
    /// Used for anti-hopping: without it, Router would silently switch to another live instance after failure, and the AI
    /// would not find out it is working in the wrong one.
    /// </summary>
    public bool IsUserPinnedToOther(string? instanceId)
    {
        // With a user pin, a null or empty instanceId counts as "other" and also blocks.
        return pinnedByUser
            && !string.IsNullOrEmpty(pinnedInstanceId)
            && !string.Equals(pinnedInstanceId, instanceId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A message for the AI for the state in which Router is not connected to the instance the user explicitly chose. Null = no violation.
    /// </summary>
    public string? GetUserPinViolation()
    {
        // Pins made with isExplicit=false never produce a violation message.
        if (!pinnedByUser)
        {
            return null;
        }

        var connectedId = connectedInstance?.InstanceId;
        // This compares connectedInstance against the pin rather than checking IsConnected. A set
        // connectedInstance with the same ID counts as no violation even if the pipe itself has
        // dropped.
        if (connectedInstance != null
            && string.Equals(connectedId, pinnedInstanceId, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // A pin number of 0 means no number, so only the name is shown. For example, number 2 and
        // name "Test" give "#2 'Test'".
        string pinDescription = pinnedInstanceNumber > 0
            ? $"#{pinnedInstanceNumber} '{pinnedDisplayName}'"
            : $"'{pinnedDisplayName}'";

        return $"Byl(a) jsi explicitně připojen(a) k instanci {pinDescription}, ale ta už není dostupná (spojení se ztratilo nebo instance skončila). Z bezpečnostních důvodů Router automaticky NEPŘEPÍNÁ na jinou instanci. Zavolej taltatia_router_list_instances pro aktuální seznam a explicitně se připoj přes taltatia_router_connect na tu správnou instanci.";
    }

    /// <summary>
    /// Handles the taltatia_router_status tool call.
    /// </summary>
    private JObject HandleStatus()
    {
        if (IsConnected)
        {
            var colorName = GetColorName(connectedInstance!.ColorHex);
            var colorEmoji = GetColorEmoji(connectedInstance.ColorHex);
            var instancePrefix = connectedInstance.InstanceNumber > 0 ? $"{colorEmoji} #{connectedInstance.InstanceNumber}" : "";
            return CreateToolResult(true,
                $"Připojeno k '{connectedInstance.DisplayName}' (PID: {connectedInstance.Pid}).\n" +
                (!string.IsNullOrEmpty(instancePrefix) ? $"Instance: {instancePrefix}\n" : "") +
                $"Pipe: {connectedInstance.PipeName}\n" +
                $"Nástrojů: {instanceTools.Count} z instance + {GetRouterTools().Count} router tools",
                new JObject
                {
                    ["connected"] = true,
                    ["instanceId"] = connectedInstance.InstanceId,
                    ["displayName"] = connectedInstance.DisplayName,
                    ["instanceNumber"] = connectedInstance.InstanceNumber,
                    ["colorHex"] = connectedInstance.ColorHex,
                    ["colorName"] = colorName,
                    ["colorEmoji"] = colorEmoji,
                    ["instanceToolCount"] = instanceTools.Count,
                    ["routerToolCount"] = GetRouterTools().Count,
                });
        }

        return CreateToolResult(true, "Router není připojen k žádné instanci. Použij taltatia_router_list_instances a taltatia_router_connect.",
            new JObject { ["connected"] = false });
    }

    /// <summary>
    /// Re-runs the initialize handshake on an already established connection. Keeps the connection and the pin intact.
    /// </summary>
    public async Task ReannounceToInstanceAsync(CancellationToken ct)
    {
        if (!IsConnected)
        {
            return;
        }

        await AnnounceToInstanceAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends an MCP initialize request to the instance with the server-push extension flag, so the instance
    /// knows that the Router can receive server-initiated messages.
    /// </summary>
    private async Task AnnounceToInstanceAsync(CancellationToken ct)
    {
        const string serverPushExtension = "cz.briredor.taltatia/serverPush";

        var bridgeVersion = typeof(RouterToolManager).Assembly.GetName().Version?.ToString() ?? "0.0.0.0";
        var clientLabel = bridge?.UpstreamClientLabel;
        var publicBridgeName = string.IsNullOrWhiteSpace(clientLabel)
            ? "SyviRo.Mcp.Bridge"
            : $"SyviRo.Mcp.Bridge ({clientLabel})";

        var announce = new
        {
            jsonrpc = "2.0",
            id = "router_initialize",
            method = "initialize",
            @params = new
            {
                protocolVersion = "2024-11-05",
                clientInfo = new { name = publicBridgeName, version = bridgeVersion },
                capabilities = new
                {
                    extensions = new Dictionary<string, object?>(StringComparer.Ordinal)
                    {
                        [serverPushExtension] = true,
                    },
                },
            },
        };

        // Ignoring nulls keeps null properties out of the request JSON.
        var json = JsonConvert.SerializeObject(announce, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
        var response = await pipeClient.SendRequestAsync(json, ct).ConfigureAwait(false);
        // An empty response is returned without any log line. A non-empty response that is not
        // JSON makes JObject.Parse throw. ConnectInstanceAsync catches that exception;
        // ReannounceToInstanceAsync lets it propagate.
        if (string.IsNullOrEmpty(response))
        {
            return;
        }

        var root = JObject.Parse(response);
        // The protocol version is read only for the log line and is not checked against the
        // requested one.
        var instanceProtocol = root["result"]?["protocolVersion"]?.Value<string>();
        var error = root["error"]?["message"]?.Value<string>();
        if (!string.IsNullOrEmpty(error))
        {
            Console.Error.WriteLine("[Router] Instance rejected initialize: " + error);
            return;
        }

        Console.Error.WriteLine($"[Router] Announced to instance (bridge {bridgeVersion}, instance protocol {instanceProtocol ?? "?"}), server push requested");
    }

    public async Task<string?> RefreshInstanceToolsAsync(CancellationToken ct = default)
    {
        // This checks the pipe only, not connectedInstance, because ConnectInstanceAsync calls it
        // right after the pipe is up.
        if (!pipeClient.IsConnected)
        {
            return "roura k instanci není připojená";
        }

        var request = JsonConvert.SerializeObject(
            new { jsonrpc = "2.0", id = "router_tools_list", method = "tools/list", @params = new { } },
            new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
        var response = await pipeClient.SendRequestAsync(request, ct).ConfigureAwait(false);

        if (string.IsNullOrEmpty(response))
        {
            return "instance na tools/list neodpověděla";
        }

        var root = JObject.Parse(response);

        // An "error" member holding an explicit JSON null is treated as no error.
        if (root["error"] is { Type: not JTokenType.Null } rpcError)
        {
            string message = rpcError["message"]?.Value<string>() ?? rpcError.ToString(Formatting.None);
            int? code = rpcError["code"]?.Value<int?>();
            Console.Error.WriteLine("[Router] tools/list rejected by instance (" + (code?.ToString() ?? "?") + "): " + message);
            // Without a numeric code, only the message is returned. The message falls back to the
            // raw error JSON when it has no message field.
            return code != null ? $"instance odmítla tools/list ({code}): {message}" : message;
        }

        // On this and every earlier error return, instanceTools and the TTL and scope values keep
        // their previous contents.
        var tools = root["result"]?["tools"] as JArray;
        if (tools == null)
        {
            return "odpověď na tools/list neobsahovala seznam nástrojů";
        }

        // The list is replaced, not merged. Entries that are not JSON objects are dropped, so a
        // tools array of 5 items with one string gives 4 tools.
        instanceTools = tools
            .Select(t => t as JObject)
            .Where(t => t != null)
            .ToList()!;

        // The tool objects are changed in place, and the count of removed fields is used only for
        // the log.
        int stripped = RemoveNullOptionalFields(instanceTools);
        Console.Error.WriteLine($"[Router] Loaded {instanceTools.Count} tools from instance" + (stripped > 0 ? $" ({stripped} null field(s) removed)" : string.Empty));

        // Keep the TTL and cache scope reported with the instance tool list.
        instanceListTtlMs = (int?)(root["result"] as JObject)?["ttlMs"];
        instanceListCacheScope = (root["result"] as JObject)?["cacheScope"]?.Value<string>();
        return null;
    }

    /// <summary>
    /// Strips the optional instance tool fields that are serialized with an explicit null.
    /// Fields with a value stay unchanged.
    /// </summary>
    private static int RemoveNullOptionalFields(List<JObject> tools)
    {
        int removed = 0;
        foreach (var tool in tools)
        {
            foreach (string field in OptionalToolFields)
            {
                // A field that is absent reads as a null reference and does not match this
                // pattern, so only fields holding an explicit JSON null are removed. For example,
                // a tool with "title": null and "description": null adds 2 to the count.
                if (tool[field] is { Type: JTokenType.Null })
                {
                    tool.Remove(field);
                    ++removed;
                }
            }
        }

        return removed;
    }

    /// <summary>
    /// Forwards a tool request to the connected instance.
    /// </summary>
    public async Task<string> ForwardToolCallAsync(string requestJson, CancellationToken ct = default)
    {
        // This throws instead of returning a tool result, so callers must handle the exception.
        if (!pipeClient.IsConnected)
        {
            throw new InvalidOperationException("Not connected to any instance");
        }

        return await pipeClient.SendRequestAsync(requestJson, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Creates the routing tool definition.
    /// </summary>
    private static JObject CreateRouterTool(string name, string description, JObject? inputSchema = null)
    {
        var tool = new JObject
        {
            ["name"] = name,
            ["description"] = description,
        };

        // An empty JObject has no values, so tools with no parameters (disconnect, refresh,
        // status) get the default schema with additionalProperties false, which rejects any
        // argument.
        if (inputSchema != null && inputSchema.HasValues)
        {
            tool["inputSchema"] = inputSchema;
        }
        else
        {
            tool["inputSchema"] = new JObject
            {
                ["type"] = "object",
                ["properties"] = new JObject(),
                ["additionalProperties"] = false,
            };
        }

        return tool;
    }

    /// <summary>
    /// Creates a tool error result for callers outside this class.
    /// </summary>
    public static JObject CreateErrorToolResult(string text) => CreateToolResult(false, text);

    /// <summary>
    /// Creates a tool result.
    /// </summary>
    private static JObject CreateToolResult(bool success, string text, JObject? additionalData = null)
    {
        var result = new JObject
        {
            ["content"] = new JArray
            {
                new JObject
                {
                    ["type"] = "text",
                    ["text"] = text,
                },
            },
        };

        // isError is added only on failure; successful results leave the field out.
        if (!success)
        {
            result["isError"] = true;
        }

        if (additionalData != null)
        {
            result["structuredContent"] = additionalData;
        }

        return result;
    }
}
