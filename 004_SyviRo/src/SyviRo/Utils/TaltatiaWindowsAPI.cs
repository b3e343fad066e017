/*
 * Each public method checks OperatingSystem.IsWindows at call time and either calls the native
 * Windows function or builds the same result from managed APIs, /proc/meminfo or libc. No state is
 * shared between the methods, so they can be called in any order. On the non-Windows paths,
 * expected I/O and argument failures become an invalid handle, zero figures or a zero return
 * rather than an exception. Unsigned native values are cast to long before they reach callers.
 */
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace SyviRo.Utils;

/// <summary>
/// Calls of the Windows API (kernel32, shlwapi) used by the library. On other systems each call is
/// answered by the nearest managed or POSIX equivalent, so the callers run there too.
/// </summary>
public static class TaltatiaWindowsAPI
{
    /// <summary>
    /// Sequential layout keeps the fields in the native structure's order, so the struct passed by
    /// ref lines up with what kernel32 fills in.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MEMORYSTATUSEX
    {
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX lpBuffer);

    /// <summary>
    /// SetLastError lets callers read the failure code with Marshal.GetLastPInvokeError when the
    /// returned handle is invalid.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "CreateFileW")]
    private static extern SafeFileHandle CreateFileNative(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "GetDiskFreeSpaceExW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetDiskFreeSpaceEx(string lpDirectoryName, out ulong lpFreeBytesAvailable, out ulong lpTotalNumberOfBytes, out ulong lpTotalNumberOfFreeBytes);

    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode, EntryPoint = "PathFileExistsW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool PathFileExistsNative(string pszPath);

    [DllImport("kernel32.dll", EntryPoint = "GetCurrentThreadId")]
    private static extern uint GetCurrentThreadIdNative();

    [DllImport("libc", EntryPoint = "gettid")]
    private static extern int gettid();

    /// <summary>
    /// Memory figures in bytes (MemoryLoad in percent). Outside Windows they come from /proc/meminfo,
    /// where the page file is the swap; the virtual address space is left 0.
    /// </summary>
    public static void GlobalMemoryStatus(out int memoryLoad, out long totalPhysical, out long availablePhysical, out long totalPageFile, out long availablePageFile, out long totalVirtual, out long availableVirtual, out long availableExtendedVirtual)
    {
        if (OperatingSystem.IsWindows())
        {
            // The Windows call requires dwLength to hold the structure size before it fills the
            // other fields.
            var status = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
            GlobalMemoryStatusEx(ref status);
            memoryLoad = (int)status.dwMemoryLoad;
            totalPhysical = (long)status.ullTotalPhys;
            availablePhysical = (long)status.ullAvailPhys;
            totalPageFile = (long)status.ullTotalPageFile;
            availablePageFile = (long)status.ullAvailPageFile;
            totalVirtual = (long)status.ullTotalVirtual;
            availableVirtual = (long)status.ullAvailVirtual;
            availableExtendedVirtual = (long)status.ullAvailExtendedVirtual;
            return;
        }

        // If /proc/meminfo is missing or unreadable, the dictionary stays empty, so every figure
        // below comes out 0, including memoryLoad.
        var info = new Dictionary<string, long>(StringComparer.Ordinal);
        try
        {
            foreach (var line in File.ReadLines("/proc/meminfo"))
            {
                // A line such as "MemTotal:   16314412 kB" splits into "MemTotal", "16314412" and
                // "kB". Lines whose second part is not a number are skipped, and a repeated key
                // keeps its last value.
                var parts = line.Split(new[] { ':', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 2 && long.TryParse(parts[1], out var kb))
                    info[parts[0]] = kb * 1024;
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
        totalPhysical = info.GetValueOrDefault("MemTotal");
        availablePhysical = info.GetValueOrDefault("MemAvailable");
        // Windows counts the commit limit as RAM plus page file; the swap plays that part here.
        totalPageFile = totalPhysical + info.GetValueOrDefault("SwapTotal");
        availablePageFile = availablePhysical + info.GetValueOrDefault("SwapFree");
        // Integer division truncates, so the load rounds up. With 16 GiB in total and 4 GiB
        // available, the result is 100 - 25 = 75. The check on totalPhysical avoids dividing by
        // zero.
        memoryLoad = totalPhysical > 0 ? (int)(100 - availablePhysical * 100 / totalPhysical) : 0;
        totalVirtual = 0;
        availableVirtual = 0;
        availableExtendedVirtual = 0;
    }

    /// <summary>
    /// Opens a file handle; on failure the handle is invalid (no exception), as with the Windows call.
    /// </summary>
    public static SafeFileHandle CreateFile(string fileName, FileAccess fileAccess, FileShare fileShare, IntPtr securityAttributes, FileMode creationDisposition, FileAttributes flagsAndAttributes, IntPtr template)
    {
        if (OperatingSystem.IsWindows())
        {
            // Maps FileAccess to GENERIC_READ (0x80000000) and GENERIC_WRITE (0x40000000);
            // ReadWrite sets both bits.
            uint access = (fileAccess.HasFlag(FileAccess.Read) ? 0x80000000u : 0) | (fileAccess.HasFlag(FileAccess.Write) ? 0x40000000u : 0);
            // The other enums are passed as raw numbers. FileMode's CreateNew to Truncate values
            // (1 to 5) line up with the Windows creation dispositions.
            return CreateFileNative(fileName, access, (uint)fileShare, securityAttributes, (uint)creationDisposition, (uint)flagsAndAttributes, template);
        }
        try
        {
            // The security attributes, flags and template handle are not used on this path.
            return File.OpenHandle(fileName, creationDisposition, fileAccess, fileShare);
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is NotSupportedException)
        {
            // The low 16 bits of HResult become the last P/Invoke error, so callers read an error
            // code just as they would after the native call.
            Marshal.SetLastPInvokeError(e.HResult & 0xFFFF);
            // -1 is INVALID_HANDLE_VALUE, so IsInvalid is true on the returned handle.
            return new SafeFileHandle(new IntPtr(-1), true);
        }
    }

    /// <summary>
    /// Free space of the drive (or of the file system holding the path): returns non-zero on success.
    /// </summary>
    public static long GetDiskFreeSpace(string drive, out long available, out long total, out long free)
    {
        if (OperatingSystem.IsWindows())
        {
            var ok = GetDiskFreeSpaceEx(drive, out var a, out var t, out var f);
            available = (long)a;
            total = (long)t;
            free = (long)f;
            // The Windows BOOL result is turned into 1 or 0.
            return ok ? 1 : 0;
        }
        try
        {
            var driveInfo = new DriveInfo(drive);
            // AvailableFreeSpace is the space open to the current user, which can be smaller than
            // TotalFreeSpace, for example under quotas.
            available = driveInfo.AvailableFreeSpace;
            total = driveInfo.TotalSize;
            free = driveInfo.TotalFreeSpace;
            return 1;
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException)
        {
            available = total = free = 0;
            return 0;
        }
    }

    public static bool PathFileExists(string path)
    {
        if (OperatingSystem.IsWindows())
            return PathFileExistsNative(path);
        // The Windows call is true for directories as well as files, so both are checked.
        return File.Exists(path) || Directory.Exists(path);
    }

    public static long GetTickCount64()
    {
        // TickCount64 is milliseconds since system start on every platform, so no native call is
        // needed.
        return Environment.TickCount64;
    }

    /// <summary>
    /// Id of the operating system thread (not the managed thread id).
    /// </summary>
    public static int GetCurrentThreadId()
    {
        if (OperatingSystem.IsWindows())
            return (int)GetCurrentThreadIdNative();
        // gettid returns the kernel's id for the calling thread.
        if (OperatingSystem.IsLinux())
            return gettid();
        return Environment.CurrentManagedThreadId;
    }
}
