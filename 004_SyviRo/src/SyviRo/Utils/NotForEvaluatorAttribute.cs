/*
 * Marker attributes for methods that carry no data, only their presence.
 */
using System;

namespace SyviRo.Utils;

[AttributeUsage(AttributeTargets.Method)]
public class NotForEvaluatorAttribute : Attribute
{
}

[AttributeUsage(AttributeTargets.Method)]
public class OnlyForReportsAttribute : Attribute
{
}
