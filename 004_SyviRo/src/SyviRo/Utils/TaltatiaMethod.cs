/*
 * Wraps a reflected method as a function the expression evaluator can look up and call. The
 * constructor builds a lowercase lookup key from the method name and one-letter codes for its
 * parameter types. It marks the method contextual when it carries ContextualFunctionAttribute, and
 * aggregated when its four parameters are named akt, agreg, rowcount and step. EvaluateFunction
 * converts the arguments to the declared parameter types, appends the evaluator context for
 * contextual methods, invokes the method and wraps the result. GetFuntionListString sorts a
 * name-to-method map into listing sections.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using SyviRo.Utils.Parser;

namespace SyviRo.Utils;

[TaltatiaImmutable]
public sealed class TaltatiaMethod
{
	private readonly MethodInfo methodInfo;
	/// <summary>
	/// When true, the method's last parameter receives the evaluator context; that parameter is
	/// left out of Key and FullName and is supplied by EvaluateFunction.
	/// </summary>
	private readonly bool isContextual;
	private readonly string key;
	private readonly IReadOnlyList<ParameterInfo> parameters;
	private readonly bool isAggregated;

	public MethodInfo MethodInfo => methodInfo;

	public IReadOnlyList<ParameterInfo> Parameters => parameters;

	/// <summary>
	/// Function name in lower case without arguments. Can be used to retrieved functions by name.
	/// Function names are case insensitive.
	/// </summary>
	public string ShortKey => methodInfo.Name.ToLower(CultureInfo.InvariantCulture);

	/// <summary>
	/// Function name in lower case and only with argument types. Can be used to retrieved functions by name.
	/// It does not contain the <see cref="SyviRo.Utils.Parser.ContextualFunctionAttribute"/> argument.
	/// Function names are case insensitive.
	/// </summary>
	public string Key => key;

	/// <summary>
	/// Full function name.
	/// </summary>
	public string FullName
	{
		get
		{
			// Builds a readable signature such as "String Left(String s, Int n)". An unsupported
			// return type falls back to the CLR type name, while an unsupported parameter type
			// throws ApplicationException from typeToStringFull.
			var sb = new StringBuilder();
			string returnTypeName;
			try {
				returnTypeName = typeToStringFull(ReturnType, methodInfo.Name);
			} catch (ApplicationException) {
				returnTypeName = ReturnType.Name;
			}

			sb.Append(returnTypeName);
			sb.Append(" ");
			sb.Append(methodInfo.Name);
			sb.Append("(");
			var b = true;
			for (var i = 0; i < parameters.Count - 1; i++) {
				if (b) {
					b = false;
				} else {
					sb.Append(", ");
				}

				var param = parameters[i];
				sb.Append(typeToStringFull(param.ParameterType, methodInfo.Name));
				sb.Append(" ");
				sb.Append(param.Name);
			}

			// The last parameter is handled separately so that a contextual method's context
			// parameter is omitted.
			if (parameters.Count > 0) {
				var param = parameters[parameters.Count - 1];
				if (!isContextual) {
					if (b) {
						b = false;
					} else {
						sb.Append(", ");
					}

					sb.Append(typeToStringFull(param.ParameterType, methodInfo.Name));
					sb.Append(" ");
					sb.Append(param.Name);
				}
			}

			sb.Append(")");
			return sb.ToString();
		}
	}

	/// <summary>
	/// Function name not lower case without arguments.
	/// </summary>
	public string Name => methodInfo.Name;

	public bool IsContextual => isContextual;

	public Type ReturnType => methodInfo.ReturnType;

	/// <summary>
	/// This and IsOnlyForReports read attributes on each access rather than caching them.
	/// </summary>
	public bool IsCompatibilityOnly => methodInfo.GetCustomAttribute(typeof(TaltatiaMethodCompatibilityOnlyAttribute)) != null;

	/// <summary>
	///  True if the function is used only for reports.
	/// </summary>
	public bool IsOnlyForReports => methodInfo.GetCustomAttribute(typeof(OnlyForReportsAttribute)) != null;

	public bool IsAggregated => isAggregated;

	/// <summary>
	/// Try to call (Invoke) with the provided arguments.
	/// </summary>
	public object Invoke(object obj, object[] parameters)
	{
		return methodInfo.Invoke(obj, parameters);
	}

	public EvaluatorValue EvaluateFunction(string functionName, object[] args, EvaluatorValueType[] argTypes, HashSet<string> computes, IEvaluatorContext context)
	{
		if (argTypes == null) {
			argTypes = new EvaluatorValueType[args.Length];
			var idx = 0;
			foreach (var arg in args) {
				argTypes[idx] = EvaluatorValue.Type2ValueType(arg?.GetType() ?? parameters[idx].ParameterType);
				idx++;
			}
		}

		var returnType = ReturnType;
		// Null arguments pass through unchanged. Others whose runtime type differs from the
		// parameter type are converted with EvaluatorValue.ChangeType, and the result is written
		// back into the caller's args array.
		for (var i = 0; i < args.Length; i++) {
			var argValue = args[i];
			if (argValue == null) {
				continue;
			}

			var parameter = parameters[i];
			var argType = argValue.GetType();
			if (argType != parameter.ParameterType) {
				args[i] = EvaluatorValue.ChangeType(argValue, parameter.ParameterType, argType);
			}
		}

		object returnValue = null;
		if (!isContextual) {
			returnValue = Invoke(this, args);
		} else {
			// The context goes after the expression arguments, matching the contextual method's
			// last parameter.
			var newArgs = new object[args.Length + 1];
			args.CopyTo(newArgs, 0);
			newArgs[args.Length] = context;
			returnValue = Invoke(this, newArgs);
		}

		// The value type comes from the declared return type, not from the runtime type of the
		// result.
		var returnValType = EvaluatorValue.Type2ValueType(returnType);
		return new EvaluatorValue(returnValType, returnValue);
	}

	public TaltatiaMethod(MethodInfo methodInfo)
	{
		this.methodInfo = methodInfo;
		parameters = methodInfo.GetParameters();
		isContextual = false;
		foreach (var attr in methodInfo.GetCustomAttributes(false)) {
			if (attr is ContextualFunctionAttribute) {
				isContextual = true;
				break;
			}
		}

		// For example, Left(string s, int n) gives "left(sn)", and a contextual Foo(decimal x,
		// IEvaluatorContext c) gives "foo(n)". A parameter named groupObject that is not last is
		// coded g.
		var sb = new StringBuilder(methodInfo.Name);
		sb.Append("(");
		for (var i = 0; i < parameters.Count - 1; i++) {
			var param = parameters[i];
			if (string.Equals(param.Name, "groupObject", StringComparison.Ordinal)) {
				sb.Append("g");
			} else {
				sb.Append(typeToString(param.ParameterType, methodInfo.Name));
			}
		}

		if (parameters.Count > 0) {
			var param = parameters[parameters.Count - 1];
			if (!isContextual) {
				sb.Append(typeToString(param.ParameterType, methodInfo.Name));
			}
		}

		sb.Append(")");
		key = sb.ToString().ToLower(CultureInfo.InvariantCulture);
		try {
			typeToString(methodInfo.ReturnType, methodInfo.Name + " return value");
		} catch {
			//we don't want anything to be thrown on find functions, we now have more types and functions for results (t[,], n[,])
		}

		// Aggregation is recognized by the count and names of the parameters alone, not by their
		// types or attributes.
		isAggregated = parameters.Count == 4 &&
			parameters[0].Name == "akt" &&
			parameters[1].Name == "agreg" && 
			parameters[2].Name == "rowcount" && 
			parameters[3].Name == "step";
	}

	public static string GetFuntionListString(IReadOnlyDictionary<string, TaltatiaMethod> methods)
	{
		var sb = new StringBuilder();
		sb.AppendLine("Functions:");
		// Each method lands in exactly one section, checked in this order: report-only, then
		// compatibility-only, then aggregated, then contextual, and plain functions otherwise.
		// Each section lists the dictionary's keys, sorted, followed by a blank line.
		var funs = methods.Where(m => !m.Value.IsCompatibilityOnly && !m.Value.IsAggregated && !m.Value.IsContextual && !m.Value.IsOnlyForReports).Select(m => m.Key).ToList();
		funs.Sort();
		foreach (var fun in funs) {
			sb.AppendLine(fun);
		}

		sb.AppendLine();
		sb.AppendLine("Contextual:");
		funs = methods.Where(m => !m.Value.IsCompatibilityOnly && !m.Value.IsAggregated && m.Value.IsContextual && !m.Value.IsOnlyForReports).Select(m => m.Key).ToList();
		funs.Sort();
		foreach (var fun in funs) {
			sb.AppendLine(fun);
		}

		sb.AppendLine();
		sb.AppendLine("Agregated:");
		funs = methods.Where(m => !m.Value.IsCompatibilityOnly && m.Value.IsAggregated && !m.Value.IsOnlyForReports).Select(m => m.Key).ToList();
		funs.Sort();
		foreach (var fun in funs) {
			sb.AppendLine(fun);
		}

		sb.AppendLine();
		sb.AppendLine("Obsolete:");
		funs = methods.Where(m => m.Value.IsCompatibilityOnly && !m.Value.IsOnlyForReports).Select(m => m.Key).ToList();
		funs.Sort();
		foreach (var fun in funs) {
			sb.AppendLine(fun);
		}

		sb.AppendLine();
		sb.AppendLine("ReportOnly:");
		funs = methods.Where(m => m.Value.IsOnlyForReports).Select(m => m.Key).ToList();
		funs.Sort();
		foreach (var fun in funs) {
			sb.AppendLine(fun);
		}

		sb.AppendLine();

		var x = sb.ToString();
		return x;
	}

	/// <summary>
	/// Short type codes for Key. Every int, decimal and double form, nullable or not, maps to n, so
	/// overloads that differ only among these types share a key. Other types throw
	/// ApplicationException unless the method is marked OnlyForReports, which codes them o.
	/// </summary>
	private string typeToString(Type t, string methodName)
	{
		if (t.Equals(typeof(string))) {
			return "s";
		} else if (t.Equals(typeof(DateTime?))) {
			return "t";
		} else if (t.Equals(typeof(bool?))) {
			return "b";
		} else if (t.Equals(typeof(int?))) {
			return "n";
		} else if (t.Equals(typeof(decimal?))) {
			return "n";
		} else if (t.Equals(typeof(int))) {
			return "n";
		} else if (t.Equals(typeof(decimal))) {
			return "n";
		} else if (t.Equals(typeof(double))) {
			return "n";
		} else if (t.Equals(typeof(double?))) {
			return "n";
		} else if (t.Equals(typeof(DateTime))) {
			return "t";
		} else if (t.Equals(typeof(bool))) {
			return "b";
		} else if (t.Equals(typeof(object))) {
			return "o";
		} else if (IsOnlyForReports) {
			return "o";
		} else {
			throw new ApplicationException(string.Format("Invalid argument {0} in {1}", t.FullName, methodName));
		}
	}

	/// <summary>
	/// Display names for FullName. Unlike typeToString it has no report-only fallback, so any type
	/// not listed throws.
	/// </summary>
	private string typeToStringFull(Type t, string methodName)
	{
		if (t.Equals(typeof(string))) {
			return "String";
		} else if (t.Equals(typeof(DateTime?))) {
			return "DateTime?";
		} else if (t.Equals(typeof(bool?))) {
			return "Bool?";
		} else if (t.Equals(typeof(int?))) {
			return "Int?";
		} else if (t.Equals(typeof(decimal?))) {
			return "Decimal?";
		} else if (t.Equals(typeof(int))) {
			return "Int";
		} else if (t.Equals(typeof(decimal))) {
			return "Decimal";
		} else if (t.Equals(typeof(double))) {
			return "Double";
		} else if (t.Equals(typeof(double?))) {
			return "Double?";
		} else if (t.Equals(typeof(DateTime))) {
			return "DateTime";
		} else if (t.Equals(typeof(bool))) {
			return "Bool";
		} else if (t.Equals(typeof(object))) {
			return "Object";
		} else {
			throw new ApplicationException(string.Format("Invalid argument {0} in {1}", t.FullName, methodName));
		}
	}
}
