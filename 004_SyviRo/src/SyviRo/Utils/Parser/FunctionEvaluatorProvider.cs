/*
 * Declares an internal class that is marked obsolete and has no members.
 */
using System;

namespace SyviRo.Utils.Parser
{
[Obsolete]
internal class FunctionEvaluatorProvider
{
}
}
