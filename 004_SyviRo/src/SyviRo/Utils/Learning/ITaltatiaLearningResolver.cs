namespace SyviRo.Utils.Learning;

/// <summary>
/// Именованный резолвер целей для записи шага обучения.
/// </summary>
public interface ITaltatiaLearningResolver
{
	/// <summary>
	/// Returns void, so any result can only go back through the step object.
	/// </summary>
	void Resolve(TaltatiaLearningStep step);
}
