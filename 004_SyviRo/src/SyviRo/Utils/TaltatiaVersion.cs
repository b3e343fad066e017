using System.Reflection;

namespace SyviRo.Utils;

/// <summary>
/// Version of this library (SyviRo.dll), as the directories and the evaluator report it.
/// </summary>
public static class TaltatiaVersion
{
	public static string Version => typeof(TaltatiaVersion).Assembly.GetName().Version?.ToString() ?? "0.0.0.0";
}
