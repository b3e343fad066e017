/*
 * Declares a marker attribute with no data, allowed only on methods.
 */
using System;

namespace SyviRo.Utils.Parser
{
    [AttributeUsage(AttributeTargets.Method)]
    public class TaltatiaMethodCompatibilityOnlyAttribute : Attribute
    {
        public TaltatiaMethodCompatibilityOnlyAttribute()
        { }
    }
}
