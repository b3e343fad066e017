/*
 * Passes a drive to TaltatiaWindowsAPI.GetDiskFreeSpace and either returns its result with the
 * available, total and free amounts as out values, or bundles the drive and all four numbers into
 * a DriveInfoSystem.
 */
using SyviRo.Utils;

// ReSharper disable once CheckNamespace
namespace SyviRo.Utils
{
    public class TaltatiaDriveInfo
    {
        public static long GetInfo(string drive, out long available, out long total, out long free)
        {
            return TaltatiaWindowsAPI.GetDiskFreeSpace(drive, out available, out total, out free);
        }

        public static DriveInfoSystem GetInfo(string drive)
        {
            long available, total, free;
            long ret = TaltatiaWindowsAPI.GetDiskFreeSpace(drive, out available, out total, out free);
            return new DriveInfoSystem(drive, ret, available, total, free);
        }
    }
}
