/*
 * Reads the Windows version from the CurrentVersion registry key and folds the client-or-server
 * distinction into the sign of the build number. The OS kind is decided by InstallationType, then
 * EditionID, then ProductName, each consulted only while still unknown. Version numbers come from
 * the numeric major and minor values, then the dotted CurrentVersion string, then
 * Environment.OSVersion, with every registry failure swallowed.
 */
using System;
using System.Globalization;
using Microsoft.Win32;

namespace SyviRo.Loader.CommunicationCore
{
    public static class OsVersionHelper
    {
        public static void GetWindowsVersion(out int major, out int minor, out int build)
        {
            // Null means the OS kind is unknown; it then stays positive in the returned build.
            bool? isClientOs = null;

            try
            {
                // Registry.GetValue returns the "" default when the value is missing, which
                // contains neither word and so leaves the kind unknown.
                var installationType = Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "InstallationType", "") as string;
                if (installationType != null)
                {
                    if (installationType.IndexOf("Client", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        isClientOs = true;
                    }
                    else if (installationType.IndexOf("Server", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        isClientOs = false;
                    }
                }
            }
            catch
            {
            }

            try
            {
                if (!isClientOs.HasValue)
                {
                    // EditionID can only mark a server, never a client.
                    var editionId = Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "EditionID", "") as string;
                    if (editionId != null && editionId.IndexOf("Server", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        isClientOs = false;
                    }
                }
            }
            catch
            {
            }

            try
            {
                if (!isClientOs.HasValue)
                {
                    // Last resort: any readable name without "Server" means client, including the
                    // "" returned when the value is missing.
                    var productName = Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "ProductName", "") as string;
                    if (productName != null)
                    {
                        if (productName.IndexOf("Server", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            isClientOs = false;
                        }
                        else
                        {
                            isClientOs = true;
                        }
                    }
                }
            }
            catch
            {
            }

            try
            {
                // These two values are DWORDs, read back as boxed int; both must be present and
                // the build must parse for this path to be used.
                var majorObj = Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "CurrentMajorVersionNumber", "");
                if (majorObj is int)
                {
                    var minorObj = Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "CurrentMinorVersionNumber", "");
                    if (minorObj is int)
                    {
                        var buildStr = Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "CurrentBuildNumber", "") as string;
                        // NumberStyles.None accepts plain digits only, so signs, spaces or
                        // separators fail the parse and fall through.
                        if (buildStr != null && int.TryParse(buildStr, NumberStyles.None, NumberFormatInfo.InvariantInfo, out var buildInt))
                        {
                            major = (int)majorObj;
                            minor = (int)minorObj;
                            build = buildInt;
                            build = buildNumber(build, isClientOs);
                            return;
                        }
                    }
                }

                var currentVersion = Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "CurrentVersion", "") as string;
                if (currentVersion != null)
                {
                    var points = currentVersion.IndexOf('.');
                    // Requires exactly one dot, e.g. "6.3" gives major 6 and minor 3, while
                    // "6.3.1" or "6" is rejected.
                    if (points >= 0 && currentVersion.IndexOf('.', points + 1) < 0)
                    {
                        if (int.TryParse(currentVersion.Substring(0, points), NumberStyles.None, NumberFormatInfo.InvariantInfo, out var majorInt) &&
                            int.TryParse(currentVersion.Substring(points + 1), NumberStyles.None, NumberFormatInfo.InvariantInfo, out var minorInt))
                        {
                            var buildStr = Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "CurrentBuildNumber", "") as string;
                            if (buildStr != null && int.TryParse(buildStr, NumberStyles.None, NumberFormatInfo.InvariantInfo, out var buildInt))
                            {
                                major = majorInt;
                                minor = minorInt;
                                build = buildInt;
                                build = buildNumber(build, isClientOs);
                                return;
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            // Reached when both registry paths fail or throw; the build still gets the same sign
            // treatment.
            major = Environment.OSVersion.Version.Major;
            minor = Environment.OSVersion.Version.Minor;
            build = Environment.OSVersion.Version.Build;
            build = buildNumber(build, isClientOs);
        }

        /// <summary>
        /// Makes the build positive and nonzero, then negates it only for a known server, so the
        /// sign always carries the OS kind. For example 17763 on a server becomes -17763, and 0
        /// with unknown kind becomes 1.
        /// </summary>
        private static int buildNumber(int build, bool? isClientOs)
        {
            if (build < 0)
            {
                build = -build;
            }

            if (build == 0)
            {
                build = 1;
            }

            if (isClientOs.HasValue && !isClientOs.Value)
            {
                build = -build;
            }

            return build;
        }
    }
}
