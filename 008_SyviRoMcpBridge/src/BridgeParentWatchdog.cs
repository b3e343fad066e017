using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace SyviRo.Mcp.Bridge;

/// <summary>
/// Ends the run when the process that started the bridge (the assistant) is gone, so a bridge whose
/// standard input never closes does not stay behind as an orphan.
/// </summary>
public static class BridgeParentWatchdog
{
    private const int CheckIntervalMs = 2000;

    /// <summary>
    /// The bridge's read of standard input does not observe the token, so after cancelling the run
    /// gets this long to end by itself before the process exits.
    /// </summary>
    private const int ExitGraceMs = 3000;

    private static int started;
    private static long lastRequestTicks = Environment.TickCount64;

    /// <summary>
    /// Called for every request line; the time of the last one goes into the shutdown log line.
    /// </summary>
    public static void NotifyRequestReceived()
    {
        Interlocked.Exchange(ref lastRequestTicks, Environment.TickCount64);
    }

    /// <summary>
    /// Starts watching the parent process on a background thread (once a process). Cancels
    /// <paramref name="cts"/> when the parent is gone, and exits the process when the run has not
    /// ended <see cref="ExitGraceMs"/> after the token was cancelled (by the parent's end or Ctrl+C).
    /// </summary>
    public static void Start(CancellationTokenSource cts)
    {
        if (cts == null)
        {
            throw new ArgumentNullException(nameof(cts));
        }

        if (Interlocked.Exchange(ref started, 1) == 1)
        {
            return;
        }

        var parentId = TryGetParentProcessId();
        var parent = parentId > 0 ? TryGetProcess(parentId) : null;
        if (parent == null)
        {
            Console.Error.WriteLine("[Watchdog] Parent process not found - only Ctrl+C ends the run");
        }
        else
        {
            Console.Error.WriteLine($"[Watchdog] Watching parent process {parentId} ({parent.ProcessName})");
        }

        var thread = new Thread(() => WatchLoop(cts, parent, parentId))
        {
            IsBackground = true,
            Name = "BridgeParentWatchdog",
        };
        thread.Start();
    }

    private static void WatchLoop(CancellationTokenSource cts, Process parent, int parentId)
    {
        var token = cts.Token;
        while (!token.WaitHandle.WaitOne(CheckIntervalMs))
        {
            if (parent != null && IsParentGone(parent, parentId))
            {
                var idleSeconds = (Environment.TickCount64 - Interlocked.Read(ref lastRequestTicks)) / 1000;
                Console.Error.WriteLine($"[Watchdog] Parent process {parentId} is gone (no request for {idleSeconds} s) - shutting down");
                try
                {
                    cts.Cancel();
                }
                catch (ObjectDisposedException)
                {
                    return;
                }

                break;
            }
        }

        Thread.Sleep(ExitGraceMs);
        Console.Error.WriteLine("[Watchdog] Run did not end after cancel - exiting");
        Console.Error.Flush();
        Environment.Exit(0);
    }

    private static bool IsParentGone(Process parent, int parentId)
    {
        // On Linux an orphan is handed to another parent at once, before the old parent is reaped.
        var currentParentId = TryGetParentProcessId();
        if (currentParentId > 0 && currentParentId != parentId)
        {
            return true;
        }

        try
        {
            return parent.HasExited;
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
        {
            return false;
        }
    }

    private static Process TryGetProcess(int processId)
    {
        try
        {
            var process = Process.GetProcessById(processId);
            // On Windows the parent id stays in the child after the parent ends and may already
            // name a newer process.
            if (OperatingSystem.IsWindows() && process.StartTime > Process.GetCurrentProcess().StartTime)
            {
                return null;
            }

            return process;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Parent process id, or 0 where it cannot be read.
    /// </summary>
    private static int TryGetParentProcessId()
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                var info = new ProcessBasicInformation();
                using var self = Process.GetCurrentProcess();
                var status = NtQueryInformationProcess(self.Handle, 0, ref info, Marshal.SizeOf<ProcessBasicInformation>(), out _);
                return status == 0 ? (int)info.InheritedFromUniqueProcessId : 0;
            }

            if (File.Exists("/proc/self/stat"))
            {
                // "pid (name) state ppid ...": the name may hold spaces and parentheses.
                var stat = File.ReadAllText("/proc/self/stat");
                var fields = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
                return int.Parse(fields[1]);
            }
        }
        catch (Exception ex) when (ex is IOException or FormatException or Win32Exception or EntryPointNotFoundException)
        {
        }

        return 0;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessBasicInformation
    {
        public IntPtr ExitStatus;
        public IntPtr PebBaseAddress;
        public IntPtr AffinityMask;
        public IntPtr BasePriority;
        public IntPtr UniqueProcessId;
        public IntPtr InheritedFromUniqueProcessId;
    }

    [DllImport("ntdll.dll")]
    private static extern int NtQueryInformationProcess(IntPtr processHandle, int processInformationClass, ref ProcessBasicInformation processInformation, int processInformationLength, out int returnLength);
}
