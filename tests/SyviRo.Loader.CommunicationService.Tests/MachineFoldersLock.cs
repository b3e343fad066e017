using System.Diagnostics;

namespace SyviRo.Loader.CommunicationService.Tests;

/// <summary>
/// The test projects run side by side, and two of them change the service's folders under
/// CommonApplicationData: the 010 tests for their whole run, 006's heartbeat test for one config
/// file. Each holds this lock, a file locked for one process at a time, while it does.
/// </summary>
public static class MachineFoldersLock
{
    public static FileStream Take()
    {
        var path = Path.Combine(Path.GetTempPath(), "SyviRo.Tests.MachineFolders.lock");
        for (var waited = Stopwatch.StartNew(); ; Thread.Sleep(200))
        {
            try
            {
                return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException) when (waited.Elapsed < TimeSpan.FromMinutes(10))
            {
            }
        }
    }
}
