/*
 * Parses command-line options into a target URL and a bridge mode, writes a banner to standard
 * error, and then runs an McpStdioBridge until it finishes or is cancelled. The static constructor
 * registers the assembly resolver before Main runs. Ctrl+C and the parent watchdog share one
 * CancellationTokenSource, so either can stop the bridge. The exit code is 0 after help or a
 * normal finish, and 1 if the bridge throws.
 */
using System.Text;

namespace SyviRo.Mcp.Bridge;

public class Program
{
    /// <summary>
    /// Used as the Http-mode target when neither --url nor --port is given.
    /// </summary>
    private const string DefaultHttpUrl = "http://localhost:19780/mcp";

    /// <summary>
    /// A static constructor on the entry type runs before Main's body, so the resolver is in place
    /// before anything in Main executes.
    /// </summary>
    static Program()
    {
        // Registers the assembly resolver as early as possible.
        BridgeAssemblyResolver.EnsureRegistered();
    }

    public static async Task<int> Main(string[] args)
    {
        // Ensure UTF-8 encoding
        Console.InputEncoding = Encoding.UTF8;
        // The banner below contains box-drawing and arrow characters, which need UTF-8 to appear
        // intact.
        Console.OutputEncoding = Encoding.UTF8;

        var url = DefaultHttpUrl;
        var mode = McpStdioBridge.BridgeMode.Http;

        var i = 0;
        // The index is advanced by hand so that an option taking a value can consume the following
        // argument. Unrecognised arguments are skipped one at a time.
        while (i < args.Length)
        {
            if (args[i] is "--url" or "-u")
            {
                // If an option is the last argument and has no value, it is ignored. For example,
                // args ["--url"] leave url at its default.
                if (i + 1 < args.Length)
                {
                    url = args[i + 1];
                    i++;
                }
            }
            else if (args[i] is "--port" or "-p")
            {
                if (i + 1 < args.Length)
                {
                    // A value that does not parse still gets consumed. So "--port abc" leaves url
                    // unchanged and skips "abc". Options apply in order, so "--port 5000 --url X"
                    // ends with X and the reverse order ends with localhost:5000.
                    if (int.TryParse(args[i + 1], out var port))
                    {
                        url = $"http://localhost:{port}/mcp";
                    }
                    i++;
                }
            }
            else if (args[i] is "--mode" or "-m")
            {
                if (i + 1 < args.Length)
                {
                    // Lower-casing makes "PIPE" or "Http" match. Each mode also has an alias:
                    // router for pipe, bridge for http.
                    var modeStr = args[i + 1].ToLowerInvariant();
                    mode = modeStr switch
                    {
                        "pipe" or "router" => McpStdioBridge.BridgeMode.Pipe,
                        "http" or "bridge" => McpStdioBridge.BridgeMode.Http,
                        _ => mode // Unknown mode keeps the current one
                    };
                    i++;
                }
            }
            else if (args[i] is "--help" or "-h")
            {
                // Help returns before the log file, banner, watchdog or bridge are set up.
                PrintHelp();
                return 0;
            }
            i++;
        }

        // Log file is optional; `TryEnable` reports the log path back via
        // the return string.
        var logPath = BridgeFileLog.TryEnable();

        Console.Error.WriteLine("═══════════════════════════════════════════════════════════");
        // The banner goes to standard error, which keeps standard output free for the stdio side
        // of the proxy.
        if (mode == McpStdioBridge.BridgeMode.Pipe)
        {
            Console.Error.WriteLine("  IS TALTATIA MCP Router");
            Console.Error.WriteLine("  Multi-instance proxy (stdio ↔ Named Pipe)");
        }
        else
        {
            Console.Error.WriteLine("  IS TALTATIA MCP Bridge");
            Console.Error.WriteLine("  Proxy between Claude Desktop (stdio) and IS TALTATIA (HTTP)");
        }
        Console.Error.WriteLine("═══════════════════════════════════════════════════════════");
        // The URL is shown only in Http mode, although it is passed to the bridge in both modes.
        if (mode == McpStdioBridge.BridgeMode.Http)
        {
            Console.Error.WriteLine("  Target URL: " + url);
        }
        Console.Error.WriteLine($"  Mode: {mode}");
        if (!string.IsNullOrEmpty(logPath)) Console.Error.WriteLine("  Log:  " + logPath);
        Console.Error.WriteLine("═══════════════════════════════════════════════════════════");
        Console.Error.Flush();

        var cts = new CancellationTokenSource();
        Console.CancelKeyPress += (sender, e) =>
        {
            // Setting Cancel stops the runtime from ending the process at once. Shutdown then goes
            // through the token, and RunAsync can return so Main exits with 0.
            e.Cancel = true;
            cts.Cancel();
            Console.Error.WriteLine("[Bridge] Shutting down...");
        };

        // Orphan watchdog
        BridgeParentWatchdog.Start(cts);

        try
        {
            var bridge = new McpStdioBridge(url, mode);
            await bridge.RunAsync(cts.Token).ConfigureAwait(false);
            return 0;
        }
        catch (Exception ex)
        {
            // Any exception from constructing or running the bridge is reduced to its message and
            // exit code 1.
            Console.Error.WriteLine("[Bridge] Fatal error: " + ex.Message);
            return 1;
        }
    }

    /// <summary>
    /// Help is written to standard output, unlike the banner, and is printed only when the bridge
    /// will not run.
    /// </summary>
    private static void PrintHelp()
    {
        Console.WriteLine("IS TALTATIA MCP Bridge / Router");
        Console.WriteLine("Proxy between Claude Desktop/Code (stdio) and IS TALTATIA");
        Console.WriteLine();
        Console.WriteLine("Usage: SyviRo.Mcp.Bridge.exe [options]");
        Console.WriteLine();
        Console.WriteLine("Options:");
        Console.WriteLine("  --mode, -m <mode>  Operation mode:");
        Console.WriteLine("                       http   - Direct HTTP forwarding (default)");
        Console.WriteLine("                       pipe   - Router with instance discovery (Named Pipe)");
        Console.WriteLine("  --url, -u <url>    Full URL of IS TALTATIA MCP server (HTTP mode only)");
        Console.WriteLine("                     (default: http://localhost:19780/mcp)");
        Console.WriteLine("  --port, -p <port>  Port number (shortcut for --url http://localhost:<port>/mcp)");
        Console.WriteLine("  --help, -h         Show this help");
        Console.WriteLine();
        Console.WriteLine("HTTP Mode (Bridge) - Claude Desktop Configuration:");
        Console.WriteLine("  Add to claude_desktop_config.json:");
        Console.WriteLine();
        Console.WriteLine("  {");
        Console.WriteLine("    \"mcpServers\": {");
        Console.WriteLine("      \"taltatia\": {");
        Console.WriteLine("        \"command\": \"D:\\\\path\\\\to\\\\SyviRo.Mcp.Bridge.exe\",");
        Console.WriteLine("        \"args\": []");
        Console.WriteLine("      }");
        Console.WriteLine("    }");
        Console.WriteLine("  }");
        Console.WriteLine();
        Console.WriteLine("Pipe Mode (Router) - Claude Code Configuration:");
        Console.WriteLine("  Add to .claude/settings.json:");
        Console.WriteLine();
        Console.WriteLine("  {");
        Console.WriteLine("    \"mcpServers\": {");
        Console.WriteLine("      \"taltatia\": {");
        Console.WriteLine("        \"command\": \"D:\\\\path\\\\to\\\\SyviRo.Mcp.Bridge.exe\",");
        Console.WriteLine("        \"args\": [\"--mode\", \"pipe\"]");
        Console.WriteLine("      }");
        Console.WriteLine("    }");
        Console.WriteLine("  }");
        Console.WriteLine();
        Console.WriteLine("Router Tools (Pipe mode):");
        Console.WriteLine("  taltatia_router_list_instances  - List running IS TALTATIA instances");
        Console.WriteLine("  taltatia_router_connect         - Connect to a specific instance");
        Console.WriteLine("  taltatia_router_disconnect      - Disconnect from current instance");
        Console.WriteLine("  taltatia_router_status          - Show current connection status");
        Console.WriteLine();
        Console.WriteLine("Requirements:");
        Console.WriteLine("  - IS TALTATIA must be running with MCP server enabled");
        Console.WriteLine("  - HTTP mode: Default HTTP port is 19780");
        Console.WriteLine("  - Pipe mode: IS TALTATIA must use McpConnectionMode=Router or Both");
    }
}
