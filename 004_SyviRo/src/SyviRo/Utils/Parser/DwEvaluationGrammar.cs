/*
 * Returns the evaluation grammar text, which is stored as a project resource string.
 */
using System;
using SyviRo.Utils.Properties;

namespace SyviRo.Utils.Parser
{
    public static class DwEvaluationGrammar
    {
        public static String Get()
        {
            return Resources.DwEvaluationGrammar;
        }
    }
}
