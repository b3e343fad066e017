using System.Diagnostics;

namespace SyviRo.Loader.CommunicationCore;

public static class TaltatiaStackTrace
{
    /// <summary>
    /// Throws for any thread argument, so it never returns a StackTrace.
    /// </summary>
    public static StackTrace GetStackTrace(Thread targetThread)
    {
        // V .NET Core STACK TRACE nelze získat!
        throw new InvalidOperationException("StackTrace is not available in .NET Core");
    }

    /// <summary>
    /// Callers get the InvalidOperationException from GetStackTrace, not a string.
    /// </summary>
    public static string GetStackTraceString(Thread targetThread)
    {
        StackTrace stackTrace = GetStackTrace(targetThread);

        // A null trace would yield the fixed text "Invalid StackTrace".
        if (stackTrace == null)
            return "Invalid StackTrace";

        return stackTrace.ToString();
    }
}
