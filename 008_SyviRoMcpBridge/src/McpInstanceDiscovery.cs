using System.ComponentModel;
using System.Diagnostics;
using Newtonsoft.Json;

namespace SyviRo.Mcp.Bridge;

/// <summary>
/// Finds the running instances with an MCP server. Each instance registers itself as one JSON file
/// (<see cref="McpInstanceInfo"/>) in the user's instance folder and removes the file when it ends;
/// a file whose process is gone is left out.
/// </summary>
public static class McpInstanceDiscovery
{
    /// <summary>
    /// The client's per-user data folder (LocalApplicationData\TALTATIA Software\Taltatia Client),
    /// subfolder Mcp\Instances.
    /// </summary>
    private static string InstancesFolderPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TALTATIA Software", "Taltatia Client", "Mcp", "Instances");

    /// <summary>
    /// Live instances ordered by instance number; a file that cannot be read (being written or
    /// removed) is skipped.
    /// </summary>
    public static List<McpInstanceInfo> GetLiveInstances()
    {
        var instances = new List<McpInstanceInfo>();
        var folder = InstancesFolderPath;
        if (!Directory.Exists(folder))
        {
            return instances;
        }

        foreach (var file in Directory.GetFiles(folder, "*.json"))
        {
            McpInstanceInfo info;
            try
            {
                info = JsonConvert.DeserializeObject<McpInstanceInfo>(File.ReadAllText(file));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                continue;
            }

            if (info == null || string.IsNullOrEmpty(info.InstanceId) || !IsProcessAlive(info.Pid))
            {
                continue;
            }

            instances.Add(info);
        }

        return instances.OrderBy(i => i.InstanceNumber).ThenBy(i => i.Pid).ToList();
    }

    private static bool IsProcessAlive(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            return !process.HasExited;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            return false;
        }
        catch (Win32Exception)
        {
            // The process exists but may not be queried (another session): it still runs.
            return true;
        }
    }
}
