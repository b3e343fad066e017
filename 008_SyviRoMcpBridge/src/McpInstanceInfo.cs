namespace SyviRo.Mcp.Bridge;

/// <summary>
/// One running instance with an MCP server, as the instance itself registers it for
/// <see cref="McpInstanceDiscovery"/> (one JSON file an instance; property names match without
/// regard to case).
/// </summary>
public sealed class McpInstanceInfo
{
    public string InstanceId { get; set; }
    public string DisplayName { get; set; }
    public string ServerName { get; set; }
    public string UserName { get; set; }
    public int Pid { get; set; }
    public string McpRegime { get; set; }
    public string ConnectionMode { get; set; }
    public string TransportType { get; set; }
    /// <summary>
    /// Null or empty when the instance serves no named pipe (HTTP only); such an instance is listed
    /// but cannot be connected.
    /// </summary>
    public string PipeName { get; set; }
    public string HttpUrl { get; set; }
    public string Version { get; set; }
    /// <summary>
    /// 0 or less means the instance has no number.
    /// </summary>
    public int InstanceNumber { get; set; }
    public string ColorHex { get; set; }
}
