using System;
using System.Management;

namespace SoltaVo.Standard
{
    public static partial class HardwareIdProvider
    {
        private static readonly string[] VirtualMachineMarks = { "virtual", "vmware", "virtualbox", "qemu", "kvm", "xen", "hyper-v", "parallels", "bochs" };

        /// <summary>
        /// True, pokud Win32_ComputerSystem (výrobce/model) nebo Win32_BIOS hlásí virtuální stroj.
        /// </summary>
        private static bool IsVirtualMachine()
        {
            string system = (GetWmiValue("Win32_ComputerSystem", "Manufacturer") + " " + GetWmiValue("Win32_ComputerSystem", "Model")
                + " " + GetWmiValue("Win32_BIOS", "Manufacturer") + " " + GetWmiValue("Win32_BIOS", "Version")).ToLowerInvariant();

            foreach (string mark in VirtualMachineMarks)
            {
                if (system.Contains(mark))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// První neprázdná hodnota vlastnosti z WMI třídy; prázdný řetězec, když ji WMI nevrátí (nebo WMI není).
        /// </summary>
        private static string GetWmiValue(string wmiClass, string property)
        {
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher($"SELECT {property} FROM {wmiClass}"))
                {
                    foreach (ManagementBaseObject item in searcher.Get())
                    {
                        string value = item[property]?.ToString()?.Trim();
                        if (!string.IsNullOrEmpty(value))
                            return value;
                    }
                }
            }
            catch (Exception)
            {
                // WMI is Windows only (PlatformNotSupportedException elsewhere)
            }
            return string.Empty;
        }
    }
}
