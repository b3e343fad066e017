namespace SyviRo.Utils.Mcp;

/// <summary>
/// Имена служебных полей, которыми обёрнут результат MCP-инструмента.
/// </summary>
public static class TaltatiaMcpContentFields
{
	/// <summary>
	/// Exact strings matter: every reader of a wrapped result must use these same names.
	/// </summary>
	public const string Content = "_mcpContent";
	public const string IsError = "_mcpIsError";
}
