/*
 * Throws an exception of the given type, created with one string argument, whenever the asserted
 * condition is true.
 */
using System;

namespace SyviRo.Utils
{
    public static class Guard
    {
        public static void Against<TException>(bool assertion, string message)
            where TException : Exception
        {
            if (!assertion) return;
            throw (TException) Activator.CreateInstance(typeof(TException), message);
        }
    }
}
