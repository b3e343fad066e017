using System.Collections.ObjectModel;
using System.Reflection;
using SyviRo.Utils.Parser;

namespace SyviRo.Utils;

/// <summary>
/// Finds and runs the functions that parsed expressions call.
/// </summary>
public interface IFunctionEvaluator
{
	string FindFunctionName(string functionName);
	/// <summary>
	/// Метод для поиска метода функции по названию функции
	/// </summary>
	/// <param name="functionName">Название функции</param>
	/// <param name="argTypes">Типы параметров функции</param>
	/// <param name="parameters">Метод, в случае удачного выполнения, содержит информацию обо всех параметрах метода функции</param>
	/// <param name="returnType">Метод, в случае удачного выполнения, содержит информацию о типа, который возвращается функцией</param>
	/// <param name="sender">Метод, в случае неуспешного выполнения, содержит ссылку на токен, на котором произошла ошибка в выражении</param>
	/// <param name="tokens">Метод, в случае неуспешного выполнения, содержит список токенов с которыми проходило выполнение выражения</param>
	/// <returns>Возвращает функцию для выполнения</returns>
	TaltatiaMethod FindMethod(string functionName, EvaluatorValueType[] argTypes, out IReadOnlyList<ParameterInfo> parameters,
		out Type returnType, AbstractSyntaxTreeNode sender, List<Token> tokens);

	/// <summary>
	/// Overload of FindMethod without the out parameters, for callers that need only the returned
	/// TaltatiaMethod.
	/// </summary>
	TaltatiaMethod FindMethod(string functionName, EvaluatorValueType[] argTypes, AbstractSyntaxTreeNode sender, List<Token> tokens);

	bool IsAgregated(string functionName);
	/// <summary>
	/// Untyped counterpart of the overload below: it takes no argTypes and returns a plain object,
	/// not an EvaluatorValue. row and computes mean the same as there.
	/// </summary>
	object EvaluateFunction(string functionName, object[] args, int row, HashSet<string> computes, IEvaluatorContext context,
		AbstractSyntaxTreeNode sender, List<Token> tokens);

	/// <summary>
	/// Метод предназначен для выполнения функции из выражения по указанному названию
	/// </summary>
	/// <param name="functionName">Название функции</param>
	/// <param name="args">Список входных параметров</param>
	/// <param name="argTypes">Массив параметров для которых необходимо выполнить выражение, если параметры не указаны, тогда выражение выполняется только по args</param>
	/// <param name="row">Строка для которой необходимо выполнить функцию, -1 означает актуальную строку для вычислений</param>
	/// <param name="computes">Названия вычисляемых колонок, используется для предотвращения зацикливаний при вычислении колонок</param>
	/// <param name="context">Контекст для вычисления выражения</param>
	/// <param name="sender">Объект для которого выполняется функция</param>
	/// <param name="tokens">Список выполняемых токенов</param>
	/// <returns>Результат выполнения</returns>
	EvaluatorValue EvaluateFunction(string functionName, object[] args, EvaluatorValueType[] argTypes, int row,
		HashSet<string> computes, IEvaluatorContext context, AbstractSyntaxTreeNode sender, List<Token> tokens);

	/// <summary>
	/// Both results are read-only views keyed by string, so callers cannot register functions
	/// through them.
	/// </summary>
	ReadOnlyDictionary<string, TaltatiaMethod> GetFunctions();

	ReadOnlyDictionary<string, TaltatiaMethod> GetAggregatedFunctions();
}
