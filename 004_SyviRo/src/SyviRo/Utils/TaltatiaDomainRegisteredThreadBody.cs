namespace SyviRo.Utils;

/// <summary>
/// A default instance never registered anything, and its Dispose passes null.
/// </summary>
[TaltatiaImmutable]
public struct TaltatiaDomainRegisteredThreadBody : IDisposable
{
    private string? oldRegisteredThread;

    /// <summary>
    /// Use in a using block so the previous registration returns even when an exception leaves the
    /// scope.
    /// </summary>
    public TaltatiaDomainRegisteredThreadBody(string name)
    {
        oldRegisteredThread = null;
        // Keeps the registration this call replaced so Dispose can put it back.
        oldRegisteredThread = TaltatiaDomainThread.RegisterCurrentThread(name);
    }

    /// <summary>
    /// As soon as this object is disposed, the old registered thread is restored.
    /// </summary>
    public void Dispose()
    {
        TaltatiaDomainThread.UnRegisterCurrentThread(oldRegisteredThread);
    }
}
