/*
 * Connects a line-based JSON-RPC (MCP) stream to a backend, reading from an input reader (stdin by
 * default). In Http mode each request line is posted unchanged to one URL and the reply is passed
 * back. In Pipe mode the bridge acts as a router over named-pipe instances, using
 * McpNamedPipeClient and RouterToolManager. RunAsync reads one line at a time, and
 * ProcessRequestAsync answers initialize and client notifications itself and dispatches everything
 * else by mode. Every outgoing line goes through WriteLineToOutputAsync under outputLock, because
 * replies, instance notifications and monitor notifications are written from different tasks. In
 * Pipe mode routerStateLock serializes request handling, tool refreshes and the two-second monitor
 * that cleans up dead pipes and auto-connects.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SyviRo.Mcp.Bridge
{
    /// <summary>
    /// Create the bridge, then call RunAsync once. RunAsync returns when input ends, when
    /// cancellation is observed, or when an exception other than a JSON parse error escapes request
    /// handling. Dispose releases the HTTP client and, if present, the pipe client.
    /// </summary>
    public sealed class McpStdioBridge : IDisposable
    {
        /// <summary>
        /// Fixed at construction. Pipe creates pipeClient and routerToolManager, while Http leaves
        /// both null, so code reached only in Pipe mode may use them directly.
        /// </summary>
        public enum BridgeMode
        {
            Http,
            Pipe
        }

        /// <summary>
        /// Used when the constructor receives a null URL; only Http mode ever posts to it.
        /// </summary>
        private const string DefaultHttpUrl = "http://localhost:19780/mcp";
        private readonly string httpUrl;
        /// <summary>
        /// Newline-delimited: each incoming request must arrive as exactly one line.
        /// </summary>
        private readonly TextReader input;
        /// <summary>
        /// Each response or notification is written as one line and flushed, so standard output
        /// carries nothing but protocol lines.
        /// </summary>
        private readonly TextWriter output;
        /// <summary>
        /// Created in every mode, but only ForwardToHttpAsync sends with it; the 60-second timeout
        /// surfaces there as a TaskCanceledException.
        /// </summary>
        private readonly HttpClient httpClient;
        private readonly BridgeMode mode;
        private readonly McpNamedPipeClient pipeClient;
        /// <summary>
        /// Holds connection, pin and tool-list state and receives this bridge in its constructor.
        /// Request handling, notification refresh and the monitor all read and change it under
        /// routerStateLock.
        /// </summary>
        private readonly RouterToolManager routerToolManager;
        /// <summary>
        /// Serializes writes to output, so a reply and a notification written from another task
        /// never interleave inside one line or skip a flush.
        /// </summary>
        private readonly SemaphoreSlim outputLock = new SemaphoreSlim(1, 1);

        // Žádosti klienta (tools/call a další) se v Bridge zpracovávají po jedné.
        // Bez tohoto zámku by se spojení na instanci a následný forward nástroje mohly
        // proplést a Bridge by přiřadil připojení k instanci, která pro to nebyla vybraná.
        // Zámek drží i monitor automatického připojení.
        private readonly SemaphoreSlim routerStateLock = new SemaphoreSlim(1, 1);

        // Notifikace list_changed se klientovi odešle až po dokončení zpracování požadavku.
        private volatile bool pendingListChangedNotification;

        // Instance, u které byl auto-connect naposledy potlačen - brání opakování
        // stejné hlášky v každém ticku monitoru (2 s).
        private string suppressedAutoConnectInstanceId;

        /// <summary>
        /// Delay between monitor ticks. The first check runs one interval after RunAsync starts the
        /// monitor, following the startup auto-connect.
        /// </summary>
        private const int MonitorIntervalMs = 2000;

        /// <summary>
        /// Wires the bridge to the process's standard input and output, which is how an MCP client
        /// speaking over stdio reaches it.
        /// </summary>
        public McpStdioBridge(string httpUrl = null, BridgeMode bridgeMode = BridgeMode.Http)
            : this(httpUrl, Console.In, Console.Out, bridgeMode)
        {
        }

        /// <summary>
        /// A null input or output throws ArgumentNullException, while a null URL falls back to
        /// DefaultHttpUrl.
        /// </summary>
        public McpStdioBridge(string httpUrl, TextReader input, TextWriter output, BridgeMode bridgeMode = BridgeMode.Http)
        {
            this.httpUrl = httpUrl ?? DefaultHttpUrl;
            this.input = input ?? throw new ArgumentNullException(nameof(input));
            this.output = output ?? throw new ArgumentNullException(nameof(output));
            this.mode = bridgeMode;

            this.httpClient = new HttpClient();
            this.httpClient.Timeout = TimeSpan.FromSeconds(60);

            // Clearing first leaves application/json as the only Accept value the HttpClient
            // sends.
            this.httpClient.DefaultRequestHeaders.Accept.Clear();
            this.httpClient.DefaultRequestHeaders.Accept.Add(
                new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

            if (mode == BridgeMode.Pipe)
            {
                this.pipeClient = new McpNamedPipeClient();
                this.routerToolManager = new RouterToolManager(pipeClient, this);
                // Both handlers only start a background task, so the pipe reader is not held up by
                // routerStateLock or by output writes.
                this.pipeClient.NotificationReceived += OnInstanceNotification;
                this.pipeClient.ServerRequestReceived += OnInstanceServerRequest;
            }
        }

        /// <summary>
        /// Diagnostics go to standard error, because standard output is reserved for JSON-RPC
        /// lines.
        /// </summary>
        public async Task RunAsync(CancellationToken cancellationToken)
        {
            if (mode == BridgeMode.Pipe)
            {
                Console.Error.WriteLine("MCP Router ready (Named Pipe mode)");
                Console.Error.WriteLine("Use taltatia_router_list_instances to discover running IS TALTATIA instances");
                // Startup auto-connect runs before the first line is read, so a single running
                // instance is already connected when the client first asks for tools/list.
                await TryAutoConnectAsync(cancellationToken).ConfigureAwait(false);
                // The monitor is not awaited. It ends when cancellationToken is cancelled and logs
                // its own errors per tick.
                _ = Task.Run(() => MonitorLoopAsync(cancellationToken), cancellationToken);
            }
            else
            {
                Console.Error.WriteLine("MCP Bridge ready, forwarding to " + httpUrl);
            }

            Console.Error.WriteLine("Waiting for requests...");
            Console.Error.Flush();

            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    // ReadLineAsync takes no token, so cancellation is only noticed after the next
                    // line arrives or the stream closes.
                    var line = await input.ReadLineAsync().ConfigureAwait(false);

                    // Null means end of stream, e.g. the client closed stdin; the loop ends and
                    // RunAsync returns.
                    if (line == null)
                    {
                        Console.Error.WriteLine("[Bridge] Input stream closed, exiting...");
                        break;
                    }

                    if (string.IsNullOrWhiteSpace(line))
                        continue;

                    // Called once for each non-blank line, since empty lines are skipped just
                    // above.
                    BridgeParentWatchdog.NotifyRequestReceived();

                    // Log previews are cut at 200 characters: a 350-character line is logged as
                    // its first 200 characters followed by "...".
                    Console.Error.WriteLine("[Bridge] Received: " + (line.Length > 200 ? line.Substring(0, 200) + "..." : line));
                    Console.Error.Flush();

                    try
                    {
                        var response = await ProcessRequestAsync(line, cancellationToken).ConfigureAwait(false);

                        // Null or empty means there is nothing to send, which is the case for
                        // every notification, so the client gets no reply line for those.
                        if (!string.IsNullOrEmpty(response))
                        {
                            Console.Error.WriteLine("[Bridge] Sending response: " + (response.Length > 200 ? response.Substring(0, 200) + "..." : response));
                            await WriteLineToOutputAsync(response).ConfigureAwait(false);
                        }

                        // list_changed notifikaci vystaví Bridge až po odeslání odpovědi na požadavek.
                        await FlushPendingListChangedAsync().ConfigureAwait(false);
                    }
                    catch (JsonException ex)
                    {
                        Console.Error.WriteLine("[Bridge] JSON parse error: " + ex.Message);
                        // Reached when JObject.Parse in ProcessRequestAsync throws. The id cannot
                        // be recovered, so it is null and NullValueHandling.Ignore leaves it out
                        // of the serialized reply.
                        var errorResponse = CreateErrorResponse(null, -32700, "Parse error");
                        await WriteLineToOutputAsync(errorResponse).ConfigureAwait(false);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Raised when the token cancels an awaited step that does not catch it itself,
                // e.g. waiting on routerStateLock in ProcessPipeRequestAsync.
                Console.Error.WriteLine("[Bridge] Cancelled");
            }
            catch (Exception ex)
            {
                // Any other exception escaping request handling ends the read loop, so RunAsync
                // returns after this log line.
                Console.Error.WriteLine("[Bridge] Fatal error: " + ex.Message);
            }
        }

        /// <summary>
        /// Set from clientInfo during initialize, and null until a handshake provides a non-blank
        /// name.
        /// </summary>
        public string UpstreamClientLabel { get; private set; }

        /// <summary>
        /// Builds the label from the name and an optional version, e.g. name " agent " with version
        /// "2.1 " gives "agent 2.1". A blank name leaves the label as it was, and an unchanged
        /// label skips both the log line and the re-announcement.
        /// </summary>
        private async Task SetUpstreamClientIdentityAsync(string name, string version, CancellationToken ct)
        {
            if (string.IsNullOrWhiteSpace(name))
                return;

            var label = string.IsNullOrWhiteSpace(version) ? name.Trim() : name.Trim() + " " + version.Trim();
            if (string.Equals(UpstreamClientLabel, label, StringComparison.Ordinal))
                return;

            UpstreamClientLabel = label;
            Console.Error.WriteLine("[Bridge] Upstream client: " + label);

            // Je-li instance už připojená, oznámí se jí nová identita klienta znovu.
            if (mode == BridgeMode.Pipe && routerToolManager != null && routerToolManager.IsConnected)
                await routerToolManager.ReannounceToInstanceAsync(ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns the reply line to write, or null when nothing is sent back. Messages with a
        /// method but no id are handled as notifications, and initialize is answered locally in
        /// both modes. Everything else goes to ProcessPipeRequestAsync or ForwardToHttpAsync
        /// depending on mode.
        /// </summary>
        private async Task<string> ProcessRequestAsync(string requestJson, CancellationToken ct)
        {
            // Throws a JsonException on malformed JSON or on valid JSON that is not an object;
            // RunAsync turns that into a -32700 reply.
            var request = JObject.Parse(requestJson);
            // A missing id and a JSON null id both give null here, so both count as notifications
            // below. Other ids are echoed back in the reply.
            var id = request["id"]?.ToObject<object>();
            var method = request["method"]?.Value<string>();

            Console.Error.WriteLine($"[Bridge] Method: {method}, Id: {id}");

            // A message without an id counts as a notification only if it has a method; with
            // neither, it falls through to the -32600 error below.
            if (id == null && !string.IsNullOrEmpty(method))
            {
                if (string.Equals(method, "notifications/initialized", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(method, "initialized", StringComparison.OrdinalIgnoreCase))
                {
                    Console.Error.WriteLine("[Bridge] Client initialized notification received");
                }
                else if (mode == BridgeMode.Pipe)
                {
                    // Ostatní notifications od klienta se případně předají instanci (fire-and-forget).
                    await TryForwardClientNotificationAsync(requestJson, method!, ct).ConfigureAwait(false);
                }
                return null;
            }

            // Reached with an id but no method, or with neither; in the second case the null id is
            // omitted from the error.
            if (string.IsNullOrEmpty(method))
            {
                return CreateErrorResponse(id, -32600, "Invalid request - method is required");
            }

            // Handshake vyřizuje Bridge sám a pamatuje si identitu upstream klienta.
            if (string.Equals(method, "initialize", StringComparison.OrdinalIgnoreCase))
            {
                // clientInfo is optional; without it, UpstreamClientLabel keeps its previous
                // value.
                var clientInfo = request["params"]?["clientInfo"];
                if (clientInfo != null)
                {
                    await SetUpstreamClientIdentityAsync(
                            clientInfo["name"]?.Value<string>(),
                            clientInfo["version"]?.Value<string>(),
                            ct)
                        .ConfigureAwait(false);
                }

                // serverName and routerHint depend on mode, and the Pipe hint is spliced into the
                // instructions after their first sentence.
                var serverName = mode == BridgeMode.Pipe
                    ? "taltatia-router"
                    : "taltatia";
                var routerHint = mode == BridgeMode.Pipe
                    ? "Nejdřív vyber instanci IS TALTATIA: taltatia_router_list_instances vypíše běžící instance, taltatia_router_connect se k jedné připojí. Teprve po připojení se objeví nástroje instance. Identity instancí nikdy neslučuj - každou označuj jejím displayName a číslem #N. "
                    : string.Empty;
                // resources listChanged is advertised only in Pipe mode, the only mode in which
                // SendListChangedNotificationsAsync is ever reached.
                var result = new
                {
                    protocolVersion = "2024-11-05",
                    serverInfo = new { name = serverName, version = "1.0.0" },
                    capabilities = new { tools = new { listChanged = true }, resources = new { listChanged = mode == BridgeMode.Pipe } },
                    instructions =
                        "MCP server pro ovládání ERP IS TALTATIA (menu, seznamy, detaily, filtry, editor dokumentace, tiskové sestavy) a pro čtení jeho metadat, datového modelu a dokumentace. "
                        + routerHint
                        + "Nástroje pro OVLÁDÁNÍ GUI se mění podle právě otevřené obrazovky - konkrétní agendu (faktury, sklad, partneři, banka, mzdy...) nehledej podle názvů nástrojů, ale otevři ji přes taltatia_menu_search a taltatia_menu_launch; kde právě jsi zjistíš přes taltatia_get_context, postup a principy přes taltatia_help. "
                        + "Nezávisle na otevřené obrazovce jsou hned po připojení k dispozici READ-ONLY nástroje nad metadaty: sd_* (datový slovník - tabulky, sloupce, domény, relace, indexy, triggery, procedury, menu, definice seznamů a detailů), db_* (definice databázových objektů, jejich závislosti, validace a plán SQL), docs_* (věcná dokumentace IS TALTATIA) a help_* (nápověda k direktivám a otevřenosti) - použij je na analýzu, dohledání souvislostí a psaní SQL, i bez otevírání obrazovek. "
                        + "Podrobné návody k jednotlivým oblastem (seznamy, detaily, filtry, editace dokumentace, přehledové a tiskové sestavy) vydá nástroj taltatia_help s parametrem guide - začni rozcestníkem taltatia_help(guide='usage-guide'), úplný soupis návodů je v poli 'guides' odpovědi taltatia_help bez parametrů. Tytéž texty jsou i jako MCP resources taltatia://docs/..., pokud je tvůj klient umí číst. "
                        + "Návody jsou doplňkové - řiď se popisy nástrojů a svými zavedenými postupy, tyto návody je nenahrazují."
                };

                Console.Error.WriteLine($"[Bridge] Handled initialize locally (mode: {mode})");
                // CreateSuccessResponse adds resultType "complete" to this result, as it does to
                // every object result it builds.
                return CreateSuccessResponse(id, result);
            }

            // Only Pipe mode goes through the router; Http mode posts the raw line unchanged, id
            // included.
            if (mode == BridgeMode.Pipe)
            {
                return await ProcessPipeRequestAsync(request, requestJson, id, method, ct).ConfigureAwait(false);
            }

            return await ForwardToHttpAsync(requestJson, id, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Holds routerStateLock for the whole request, including a forwarded tools/call, so the
        /// monitor or a list_changed refresh cannot connect, disconnect or swap tools midway. If
        /// the token is cancelled during the wait, OperationCanceledException propagates to
        /// RunAsync.
        /// </summary>
        private async Task<string> ProcessPipeRequestAsync(JObject request, string requestJson, object id, string method, CancellationToken ct)
        {
            await routerStateLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                return await ProcessPipeRequestCoreAsync(request, requestJson, id, method, ct).ConfigureAwait(false);
            }
            finally
            {
                routerStateLock.Release();
            }
        }

        /// <summary>
        /// Automatické připojení při startu — běží-li právě jedna instance s pipe, připojí se k ní.
        /// </summary>
        private async Task TryAutoConnectAsync(CancellationToken ct)
        {
            try
            {
                // A startup snapshot. Instances without a PipeName are logged but not eligible,
                // because the bridge reaches instances only over a pipe.
                var instances = McpInstanceDiscovery.GetLiveInstances();
                Console.Error.WriteLine($"[Discovery] Found {instances.Count} live instance(s)");
                foreach (var instance in instances)
                {
                    Console.Error.WriteLine($"[Discovery]   - {instance.DisplayName} (PID: {instance.Pid}, Transport: {instance.TransportType}, Pipe: {instance.PipeName ?? "N/A"})");
                }

                var pipeInstances = instances.Where(i => !string.IsNullOrEmpty(i.PipeName)).ToList();
                // Exactly one eligible instance is connected. With two or more the client must
                // choose through the router tools, and with none the bridge stays unconnected
                // until the monitor finds one.
                if (pipeInstances.Count == 1)
                {
                    var instance = pipeInstances[0];
                    Console.Error.WriteLine($"[Router] Auto-connecting to single instance: {instance.DisplayName}");
                    // Spojení na jedinou běžící instanci není připnutí uživatelem
                    var result = await routerToolManager.ConnectInstanceAsync(instance.InstanceId, false, ct).ConfigureAwait(false);
                    // Reads the tool-result shape: the first content item's text is the message
                    // and isError true marks failure. A missing text is logged as empty.
                    var text = result?["content"]?[0]?["text"]?.Value<string>() ?? "";
                    var isError = result?["isError"]?.Value<bool>();
                    if (isError == true)
                    {
                        Console.Error.WriteLine($"[Router] Auto-connect failed: {text}");
                    }
                    else
                    {
                        Console.Error.WriteLine($"[Router] Auto-connected: {text}");
                    }
                }
                else if (pipeInstances.Count > 1)
                {
                    Console.Error.WriteLine($"[Router] Found {pipeInstances.Count} instances - manual selection required");
                }
                else
                {
                    Console.Error.WriteLine("[Router] No instances with pipe transport found");
                }
            }
            catch (Exception ex)
            {
                // Discovery or connect failures are only logged. Startup continues, and the
                // monitor tries again on each tick.
                Console.Error.WriteLine($"[Router] Auto-connect failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Both notifications go out together, because connecting or disconnecting changes the
        /// tools and also which instance serves resources.
        /// </summary>
        private async Task SendListChangedNotificationsAsync()
        {
            await SendNotificationAsync("notifications/tools/list_changed").ConfigureAwait(false);
            await SendNotificationAsync("notifications/resources/list_changed").ConfigureAwait(false);
        }

        /// <summary>
        /// The flag is cleared before sending, so a flag set again during the send is kept for the
        /// next flush. After a connect tool call, the client therefore sees the response first and
        /// then the two notifications.
        /// </summary>
        private async Task FlushPendingListChangedAsync()
        {
            if (!pendingListChangedNotification)
                return;

            pendingListChangedNotification = false;
            await SendListChangedNotificationsAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// The notification carries no id and no params. Write failures are logged rather than
        /// thrown, so a failed notification never ends the read loop.
        /// </summary>
        private async Task SendNotificationAsync(string method)
        {
            try
            {
                var notification = new JObject
                {
                    ["jsonrpc"] = "2.0",
                    ["method"] = method
                };

                var json = notification.ToString(Formatting.None);
                await WriteLineToOutputAsync(json).ConfigureAwait(false);

                Console.Error.WriteLine($"[Router] Sent {method} notification");
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[Router] Failed to send notification {method}: {ex.Message}");
            }
        }

        /// <summary>
        /// Every line written to output passes through here. Flushing after each line lets the
        /// client see it at once instead of when a buffer fills.
        /// </summary>
        private async Task WriteLineToOutputAsync(string line)
        {
            await outputLock.WaitAsync().ConfigureAwait(false);
            try
            {
                await output.WriteLineAsync(line).ConfigureAwait(false);
                await output.FlushAsync().ConfigureAwait(false);
            }
            finally
            {
                outputLock.Release();
            }
        }

        /// <summary>
        /// Předá notifikaci od klienta instanci (router-mode). Není-li spojení, notifikace se zahodí
        /// (protokolově jde o fire-and-forget).
        /// </summary>
        private async Task TryForwardClientNotificationAsync(string notificationJson, string method, CancellationToken ct)
        {
            // notifications/cancelled a notifications/progress se předávají instanci; ostatní notifikace
            // se nepředávají.
            if (!string.Equals(method, "notifications/cancelled", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(method, "notifications/progress", StringComparison.OrdinalIgnoreCase))
            {
                Console.Error.WriteLine($"[Bridge] Notification '{method}' not forwarded (handled by Bridge)");
                return;
            }

            // With no connected pipe the notification is simply dropped; nothing is queued for
            // later.
            if (pipeClient == null || !pipeClient.IsConnected)
            {
                Console.Error.WriteLine($"[Bridge] Notification '{method}' dropped - no instance connected");
                return;
            }

            try
            {
                // The client's JSON is sent unchanged, so every field keeps the value the client
                // chose.
                await pipeClient.SendMessageAsync(notificationJson, ct).ConfigureAwait(false);
                Console.Error.WriteLine($"[Bridge] Forwarded '{method}' to instance");
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[Bridge] Failed to forward '{method}': {ex.Message}");
            }
        }

        /// <summary>
        /// Příchozí notifikace z pipe od instance → při tools/list_changed obnoví nástroje instance
        /// a notifikaci předá klientovi. Zpracovává se asynchronně, aby čtení z pipe nestálo na zámku / refreshi.
        /// </summary>
        private void OnInstanceNotification(string notificationJson)
        {
            // The task is discarded, but HandleInstanceNotificationAsync catches all its
            // exceptions, so none goes unobserved.
            _ = Task.Run(() => HandleInstanceNotificationAsync(notificationJson));
        }

        /// <summary>
        /// The message is parsed only to read method; the client receives the original text, not a
        /// re-serialized copy.
        /// </summary>
        private async Task HandleInstanceNotificationAsync(string notificationJson)
        {
            try
            {
                string method;
                try
                {
                    method = JObject.Parse(notificationJson)["method"]?.Value<string>();
                }
                catch (JsonException jex)
                {
                    Console.Error.WriteLine("[Router] Unparsable instance notification dropped: " + jex.Message);
                    return;
                }

                // Klientovi se předávají pouze notifikace, jiné zprávy se zahazují.
                if (string.IsNullOrEmpty(method) || !method.StartsWith("notifications/", StringComparison.OrdinalIgnoreCase))
                {
                    // Anything whose method lacks the notifications/ prefix, including a message
                    // with no method at all, stops here.
                    Console.Error.WriteLine($"[Router] Instance message '{method}' is not a notification - dropped");
                    return;
                }

                // For tools/list_changed the local tool list is refreshed first, so a tools/list
                // sent by the client in response already sees the new tools. The refresh waits on
                // routerStateLock and so runs after any request in progress.
                if (string.Equals(method, "notifications/tools/list_changed", StringComparison.OrdinalIgnoreCase))
                {
                    await RefreshInstanceToolsSafeAsync().ConfigureAwait(false);
                }

                // Forwarded as received, even when the refresh failed, because
                // RefreshInstanceToolsSafeAsync logs its errors instead of throwing.
                await WriteLineToOutputAsync(notificationJson).ConfigureAwait(false);
                Console.Error.WriteLine($"[Router] Forwarded instance notification '{method}' to client");
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("[Router] Failed to handle instance notification: " + ex.Message);
            }
        }

        /// <summary>
        /// Obnovení nástrojů instance v reakci na notifikaci; pod zámkem stavu routeru, aby se neproplétalo s forwardováním.
        /// </summary>
        private async Task RefreshInstanceToolsSafeAsync()
        {
            // Takes no token: it waits as long as the current request holds the lock, and the
            // refresh itself runs with CancellationToken.None.
            await routerStateLock.WaitAsync().ConfigureAwait(false);
            try
            {
                await routerToolManager.RefreshInstanceToolsAsync(CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("[Router] Refresh of instance tools failed: " + ex.Message);
            }
            finally
            {
                routerStateLock.Release();
            }
        }

        /// <summary>
        /// Server-initiated request od instance → Bridge tyto požadavky klientovi neproxuje,
        /// proto instanci neprodleně odpoví JSON-RPC chybou.
        /// </summary>
        private void OnInstanceServerRequest(string requestJson)
        {
            // Same pattern as OnInstanceNotification: the pipe reader only starts the task, and
            // all errors are caught inside it.
            _ = Task.Run(() => RejectInstanceServerRequestAsync(requestJson));
        }

        /// <summary>
        /// Replies with -32601, echoing the instance's id so the error matches its request. If the
        /// request cannot be parsed, no reply is sent and only a log line is written.
        /// </summary>
        private async Task RejectInstanceServerRequestAsync(string requestJson)
        {
            try
            {
                var obj = JObject.Parse(requestJson);
                var id = obj["id"]?.ToObject<object>();
                var method = obj["method"]?.Value<string>();
                Console.Error.WriteLine($"[Router] Server-initiated request '{method}' from instance - rejecting (no client capability negotiated)");
                var error = CreateErrorResponse(id, -32601, $"Method '{method}' is not supported: this Bridge does not proxy server-initiated requests to the AI client.");
                // pipeClient exists here because this handler is subscribed only in Pipe mode.
                await pipeClient.SendMessageAsync(error, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("[Router] Failed to reject server-initiated request: " + ex.Message);
            }
        }

        /// <summary>
        /// Smyčka monitoru: v intervalu kontroluje spojení s instancí a případně spustí auto-connect.
        /// </summary>
        private async Task MonitorLoopAsync(CancellationToken ct)
        {
            // The delay comes before each check, so each tick starts two seconds after the
            // previous one finished, not on a fixed schedule.
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(MonitorIntervalMs, ct).ConfigureAwait(false);
                    await CheckAndAutoConnectAsync(ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation during the delay or the lock wait stops the monitor. Any other
                    // error is logged, and the next tick runs as usual.
                    break;
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine($"[Router][Monitor] Error: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Krok monitoru: uklidí mrtvé spojení a, není-li Bridge připojen, zkusí se připojit k vhodné instanci.
        /// </summary>
        private async Task CheckAndAutoConnectAsync(CancellationToken ct)
        {
            // Set under the lock but acted on after release, so the notifications are written
            // without holding routerStateLock.
            var listChanged = false;
            await routerStateLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // Discovery runs before the cleanup, so a tick that drops a dead pipe can
                // reconnect in the same pass to an instance in this list.
                var instances = McpInstanceDiscovery.GetLiveInstances();

                // Úklid: spojení je evidované, ale pipe je už mrtvá.
                if (routerToolManager.ConnectedInstance != null && !pipeClient.IsConnected)
                {
                    Console.Error.WriteLine("[Router][Monitor] Roura připojené instance je mrtvá - úklid.");
                    // The tool set changes here, so list_changed is due even if no reconnect
                    // follows.
                    routerToolManager.ForceDisconnect();
                    listChanged = true;
                }

                if (!routerToolManager.IsConnected)
                {
                    // Auto-connect jen k instancím, ke kterým lze navázat spojení.
                    var pipeInstances = instances.Where(i => !string.IsNullOrEmpty(i.PipeName)).ToList();

                    // Připnutá instance má při auto-connectu přednost
                    McpInstanceInfo instance = null;
                    // The pinned id wins only if that instance is among the current pipe
                    // instances. userPin carries the user's pin into the reconnect, and is false
                    // in every other case.
                    var pinnedId = routerToolManager.PinnedInstanceId;
                    var userPin = false;
                    if (!string.IsNullOrEmpty(pinnedId))
                    {
                        instance = pipeInstances.FirstOrDefault(i => string.Equals(i.InstanceId, pinnedId, StringComparison.OrdinalIgnoreCase));
                        userPin = instance != null && routerToolManager.IsPinnedByUser;
                    }

                    if (instance == null)
                    {
                        // Připnutá instance neběží: automaticky se připojí JEN když běží právě jedna
                        // a uživatel nemá připnutou jinou instanci.
                        if (pipeInstances.Count == 1 && routerToolManager.IsUserPinnedToOther(pipeInstances[0].InstanceId))
                        {
                            // The message is logged once per instance id. A different sole
                            // instance logs again, and any auto-connect attempt clears the stored
                            // id.
                            if (!string.Equals(suppressedAutoConnectInstanceId, pipeInstances[0].InstanceId, StringComparison.OrdinalIgnoreCase))
                            {
                                suppressedAutoConnectInstanceId = pipeInstances[0].InstanceId;
                                Console.Error.WriteLine($"[Router][Monitor] Auto-connect potlačen: uživatel je připnut na jinou instanci než jedinou běžící ({pipeInstances[0].DisplayName}). Čeká se na explicitní taltatia_router_connect.");
                            }
                        }
                        else
                        {
                            instance = pipeInstances.Count == 1 ? pipeInstances[0] : null;
                        }
                    }

                    if (instance != null)
                    {
                        // Před připojením se zruší potlačení auto-connectu
                        suppressedAutoConnectInstanceId = null;
                        Console.Error.WriteLine("[Router][Monitor] Auto-connecting to instance: " + instance.DisplayName);
                        var result = await routerToolManager.ConnectInstanceAsync(instance.InstanceId, userPin, ct).ConfigureAwait(false);
                        // A result with isError true, or a connect that leaves IsConnected false,
                        // produces no list_changed unless the cleanup above already set the flag.
                        var isError = result?["isError"]?.Value<bool>();

                        // Notifikace pouze při skutečném úspěchu.
                        if (isError != true && routerToolManager.IsConnected)
                        {
                            Console.Error.WriteLine("[Router][Monitor] Auto-connected to " + instance.DisplayName);
                            listChanged = true;
                        }
                    }
                }
            }
            finally
            {
                routerStateLock.Release();
            }

            if (listChanged)
            {
                await SendListChangedNotificationsAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Runs only under routerStateLock. tools/list and router tools are answered from
        /// routerToolManager. Other tool calls and other methods are forwarded to the connected
        /// instance unless a user pin violation blocks them.
        /// </summary>
        private async Task<string> ProcessPipeRequestCoreAsync(JObject request, string requestJson, object id, string method, CancellationToken ct)
        {
            if (string.Equals(method, "tools/list", StringComparison.OrdinalIgnoreCase))
            {
                // Built under the lock, so the list cannot mix state from before and after a
                // connect.
                var tools = routerToolManager.GetAllTools();
                var toolsListResult = new JObject
                {
                    ["tools"] = new JArray(tools)
                };

                // TTL a cacheScope seznamu nástrojů podle připojené instance.
                var ttlMs = routerToolManager.InstanceListTtlMs;
                // ttlMs and cacheScope are added only when the manager has values; otherwise the
                // result contains just tools plus resultType.
                if (ttlMs.HasValue)
                {
                    toolsListResult["ttlMs"] = ttlMs.Value;
                }

                var cacheScope = routerToolManager.InstanceListCacheScope;
                if (!string.IsNullOrEmpty(cacheScope))
                {
                    toolsListResult["cacheScope"] = cacheScope;
                }

                return CreateSuccessResponse(id, toolsListResult);
            }
            else if (string.Equals(method, "tools/call", StringComparison.OrdinalIgnoreCase))
            {
                var paramsObj = request["params"] as JObject;
                var toolName = paramsObj?["name"]?.Value<string>();
                // Missing arguments become an empty JObject, so the router handler never receives
                // null.
                var arguments = paramsObj?["arguments"] ?? new JObject();

                Console.Error.WriteLine("[Router] tools/call: " + toolName);

                // Router nástroje si řeší samotný router...
                if (routerToolManager.IsRouterTool(toolName))
                {
                    // Router tool results are always wrapped as successful JSON-RPC replies; any
                    // failure is reported inside the tool result itself.
                    var routerResult = await routerToolManager.HandleRouterToolAsync(toolName, arguments, ct).ConfigureAwait(false);
                    // Připojení, odpojení i obnova nástrojů mění sadu nástrojů - klient si načte nový seznam
                    if (toolName == "taltatia_router_connect" ||
                        toolName == "taltatia_router_disconnect" ||
                        toolName == "taltatia_router_refresh_tools")
                    {
                        // Only the flag is set here. RunAsync sends the notifications after this
                        // response line has been written.
                        pendingListChangedNotification = true;
                    }
                    return CreateSuccessResponse(id, routerResult);
                }

                // ...ostatní nástroje se předají připojené instanci, pokud to připnutí uživatele dovoluje
                var pinViolation = routerToolManager.GetUserPinViolation();
                if (pinViolation != null)
                {
                    // A pin violation on a tool call becomes a successful reply carrying a
                    // CreateErrorToolResult payload, unlike other methods, which get a JSON-RPC
                    // -32603 error below.
                    return CreateSuccessResponse(id, RouterToolManager.CreateErrorToolResult(pinViolation));
                }

                if (routerToolManager.IsConnected)
                {
                    try
                    {
                        // The instance's reply is returned as received, so its id and result pass
                        // through without resultType being added.
                        return await routerToolManager.ForwardToolCallAsync(requestJson, ct).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine($"[Router] Forward error: {ex.Message}");
                        return CreateErrorResponse(id, -32603, $"Error forwarding to instance: {ex.Message}");
                    }
                }

                // Without a connection, a non-router tool fails with -32603, and the message names
                // the router tools needed to connect.
                return CreateErrorResponse(id, -32603, $"Tool '{toolName}' not found. Router is not connected to any instance. Use taltatia_router_list_instances and taltatia_router_connect first.");
            }
            else
            {
                var blockReason = routerToolManager?.GetUserPinViolation();
                if (blockReason != null)
                {
                    // Same pin check as for tool calls, but reported as a JSON-RPC error instead
                    // of a tool result.
                    return CreateErrorResponse(id, -32603, blockReason);
                }

                // Všechno ostatní (resources/list, resources/read, ping, prompts/*, ...) jde připojené instanci
                if (routerToolManager != null && routerToolManager.IsConnected)
                {
                    try
                    {
                        return await routerToolManager.ForwardToolCallAsync(requestJson, ct).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        return CreateErrorResponse(id, -32603, $"Error forwarding: {ex.Message}");
                    }
                }

                // Bez připojené instance nejsou resources k dispozici - resources/list vrátí
                // prázdný seznam, resources/read chybu.
                if (string.Equals(method, "resources/list", StringComparison.OrdinalIgnoreCase))
                {
                    Console.Error.WriteLine("[Router] resources/list without connected instance - returning empty list");
                    // Goes through CreateSuccessResponse, so the empty list also carries
                    // resultType "complete".
                    return CreateSuccessResponse(id, new { resources = Array.Empty<object>() });
                }

                if (string.Equals(method, "resources/read", StringComparison.OrdinalIgnoreCase))
                {
                    return CreateErrorResponse(id, -32603,
                        "Router is not connected to any instance - resources (taltatia://docs/...) are provided by the connected IS TALTATIA instance. Use taltatia_router_list_instances and taltatia_router_connect first.");
                }

                // Any other method without a connection, e.g. ping or prompts/list, gets -32601.
                return CreateErrorResponse(id, -32601, $"Method '{method}' not found");
            }
        }

        /// <summary>
        /// On a 2xx status, returns the backend body unchanged. On any other status, builds a
        /// -32603 error using the backend's error.message if its body is JSON with one, and "HTTP
        /// &lt;code&gt;: &lt;reason&gt;" otherwise.
        /// </summary>
        private async Task<string> ForwardToHttpAsync(string requestJson, object id, CancellationToken ct)
        {
            try
            {
                Console.Error.WriteLine($"[Bridge] Forwarding to {httpUrl}");

                var content = new StringContent(requestJson, Encoding.UTF8, "application/json");
                // The token and the 60-second timeout both surface as TaskCanceledException. The
                // when filter below keeps only the timeout for the timeout message, and a real
                // cancellation falls to the generic handler as an error reply.
                var response = await httpClient.PostAsync(httpUrl, content, ct).ConfigureAwait(false);
                var responseJson = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                Console.Error.WriteLine($"[Bridge] HTTP {(int)response.StatusCode}: {(responseJson.Length > 200 ? responseJson.Substring(0, 200) + "..." : responseJson)}");

                if (!response.IsSuccessStatusCode)
                {
                    try
                    {
                        // Example: a 500 reply with body {"error":{"message":"x"}} becomes code
                        // -32603 with message x, while a 502 HTML page fails to parse and becomes
                        // "HTTP 502: Bad Gateway".
                        var errorObj = JObject.Parse(responseJson);
                        var errorMessage = errorObj["error"]?["message"]?.Value<string>()
                            ?? $"HTTP {(int)response.StatusCode}: {response.ReasonPhrase}";
                        return CreateErrorResponse(id, -32603, errorMessage);
                    }
                    catch
                    {
                        return CreateErrorResponse(id, -32603, $"HTTP {(int)response.StatusCode}: {response.ReasonPhrase}");
                    }
                }

                // Success bodies pass through without resultType being added, unlike the replies
                // the bridge builds itself.
                return responseJson;
            }
            catch (HttpRequestException ex)
            {
                Console.Error.WriteLine("[Bridge] HTTP error: " + ex.Message);
                return CreateErrorResponse(id, -32603, $"Cannot connect to IS TALTATIA at {httpUrl}. Is the application running? Error: {ex.Message}");
            }
            catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
            {
                Console.Error.WriteLine("[Bridge] HTTP timeout: " + ex.Message);
                return CreateErrorResponse(id, -32603, "Request timeout - IS TALTATIA is not responding");
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("[Bridge] Error: " + ex.Message);
                return CreateErrorResponse(id, -32603, $"Error: {ex.Message}");
            }
        }

        /// <summary>
        /// Accepts a JObject, which is modified in place, or any object JObject.FromObject can
        /// convert. Adds resultType "complete" when absent, e.g. {"tools":[]} becomes
        /// {"tools":[],"resultType":"complete"}. A null id or null result is left out of the JSON
        /// by NullValueHandling.Ignore.
        /// </summary>
        private string CreateSuccessResponse(object id, object result)
        {
            var resultObject = result as JObject;
            if (resultObject == null && result != null)
            {
                resultObject = JObject.FromObject(result);
            }

            if (resultObject != null && resultObject["resultType"] == null)
            {
                resultObject["resultType"] = "complete";
            }

            var response = new
            {
                jsonrpc = "2.0",
                id = id,
                result = resultObject
            };

            return JsonConvert.SerializeObject(response, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore
            });
        }

        /// <summary>
        /// The same null handling omits the id when it is null, as it is for parse errors and
        /// id-less invalid requests.
        /// </summary>
        private string CreateErrorResponse(object id, int code, string message)
        {
            var response = new
            {
                jsonrpc = "2.0",
                id = id,
                error = new
                {
                    code = code,
                    message = message
                }
            };

            return JsonConvert.SerializeObject(response, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore
            });
        }

        /// <summary>
        /// pipeClient is null in Http mode, so the null-conditional skips it there.
        /// </summary>
        public void Dispose()
        {
            httpClient?.Dispose();
            pipeClient?.Dispose();
        }
    }
}
