namespace SyviRo.Utils.Learning;

/// <summary>
/// Доменные типы шагов обучения.
/// </summary>
public static class TaltatiaLearningStepKinds
{
	/// <summary>
	/// These are const strings, inlined into consuming assemblies; changing a value requires
	/// rebuilding every dependent assembly.
	/// </summary>
	public const string Action    = "action";
	public const string FormButton = "formButton";
	public const string FieldValue = "fieldValue";
	public const string AutoFill  = "autoFill";
	public const string RowChange = "rowChange";
}

/// <summary>
/// Источники шагов обучения.
/// </summary>
public static class TaltatiaLearningStepSources
{
	public const string User = "user";
	public const string Ai   = "ai";
}
