/*
 * Reads descriptive text attached to a reflected method through
 * TaltatiaMethodDescriptionAttribute: the method text, the return value text and one text per
 * argument. Every lookup also searches inherited attributes and uses only the first attribute
 * found. When the method carries none, it returns an empty string or an empty array.
 */
using System;
using System.Reflection;

namespace SyviRo.Utils;

[AttributeUsage(AttributeTargets.Method)]
public class TaltatiaMethodDescriptionAttribute : Attribute
{
	public readonly string MethodDescription;
	public readonly string ReturnValueDescription;
	/// <summary>
	/// Holds the params values in the order given, so entry 0 describes the first argument; with no
	/// extra arguments it is an empty array.
	/// </summary>
	public readonly string[] ArgumentsDescription;

	public TaltatiaMethodDescriptionAttribute(string methodDescription, string returnValueDescription, params string[] argumentsDescription)
	{
		MethodDescription = methodDescription;
		ReturnValueDescription = returnValueDescription;
		ArgumentsDescription = argumentsDescription;
	}
}

public static class MethodInfoExtensions
{
	public static string GetMethodDescription(this MethodInfo mi)
	{
		object[] attrs = mi.GetCustomAttributes(typeof(TaltatiaMethodDescriptionAttribute), true);
		if (attrs.Length == 0) {
			return "";
		}

		var attr = attrs[0] as TaltatiaMethodDescriptionAttribute;
		if (attr == null) {
			return "";
		}

		return attr.MethodDescription;
	}

	public static string GetReturnValueDescription(this MethodInfo mi)
	{
		object[] attrs = mi.GetCustomAttributes(typeof(TaltatiaMethodDescriptionAttribute), true);
		if (attrs.Length == 0) {
			return "";
		}

		var attr = attrs[0] as TaltatiaMethodDescriptionAttribute;
		if (attr == null) {
			return "";
		}

		return attr.ReturnValueDescription;
	}
	public static string[] GetArgumentsDescription(this MethodInfo mi)
	{
		object[] attrs = mi.GetCustomAttributes(typeof(TaltatiaMethodDescriptionAttribute), true);
		if (attrs.Length == 0) {
			return new string[0];
		}

		var attr = attrs[0] as TaltatiaMethodDescriptionAttribute;
		if (attr == null) {
			return new string[0];
		}

		return attr.ArgumentsDescription;
	}

	/// <summary>
	/// An index past the end of the description list yields an empty string, so a method that
	/// describes only two arguments returns "" for index 2.
	/// </summary>
	public static string GetArgumentDescription(this MethodInfo mi, int index)
	{
		object[] attrs = mi.GetCustomAttributes(typeof(TaltatiaMethodDescriptionAttribute), true);
		if (attrs.Length == 0) {
			return "";
		}

		var attr = attrs[0] as TaltatiaMethodDescriptionAttribute;
		if (attr == null) {
			return "";
		}

		if (index >= attr.ArgumentsDescription.Length) {
			return "";
		}

		return attr.ArgumentsDescription[index];
	}
}
