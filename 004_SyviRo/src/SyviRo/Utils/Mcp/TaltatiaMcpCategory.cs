namespace SyviRo.Utils.Mcp;

/// <summary>
/// Категории MCP-инструментов. <see cref="Model"/> относится ко всем активным моделям в
/// адресном пространстве и может быть опрошен на клиенте без захода в конкретный домен;
/// остальные категории описывают поведение конкретного домена.
/// </summary>
public static class TaltatiaMcpCategory
{
	/// <summary>
	/// Const values are inlined at compile time, so renaming one means rebuilding every consumer.
	/// </summary>
	public const string Model    = "MODEL";
	public const string ModCode  = "MOD_CODE";
	public const string Doc      = "DOC";
	public const string WpfRead  = "WPF_READ";
	public const string WpfWrite = "WPF_WRITE";
}
