namespace SyviRo.Utils;
public class MemoryStatus {
    // physical mem as with task mgr
    public readonly int MemoryLoad; // how busy is memory (0-100)
    public readonly long TotalPhysical; // How much physical memory RAM 
    public readonly long AvailablePhysical; // Avail physical memory
    public readonly long TotalPageFile; // How big is the system pagefile
    public readonly long AvailablePageFile; // Avail in system pagefile
    // the Page File is a file on disk that OS uses to store memory pages. If you add pagefile and RAM -> TotalPhysical + PageFileSize
    public readonly long TotalVirtual; // How much virtual address space
    public readonly long AvailableVirtual; // Avail in virtual address space
    public readonly long AvailableExtendedVirtual; // Available extended virtual address space
    /// <summary>
    /// Derived from the total commit limit minus RAM, e.g. 24 GB total page file and 16 GB RAM
    /// gives 8 GB.
    /// </summary>
    public long PageFileSize { get { return TotalPageFile - TotalPhysical; } } 
    /// <summary>
    /// Commit in use, e.g. 24 GB total and 10 GB available gives 14 GB.
    /// </summary>
    public long CommitTotal { get { return TotalPageFile - AvailablePageFile; } }
    /// <summary>
    /// Address space in use by this process, e.g. 128 TB total and 127 TB available gives 1 TB.
    /// </summary>
    public long VirtualUsed { get { return TotalVirtual - AvailableVirtual; } }

    public MemoryStatus() {
        // Save things in this object for provide access to our users
        TaltatiaWindowsAPI.GlobalMemoryStatus(out MemoryLoad, out TotalPhysical, out AvailablePhysical, out TotalPageFile, out AvailablePageFile, out TotalVirtual, out AvailableVirtual, out AvailableExtendedVirtual);
    }
}
