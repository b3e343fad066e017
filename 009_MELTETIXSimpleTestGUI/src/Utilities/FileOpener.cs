using System;
using System.Diagnostics;

namespace MELTETIX.SimpleTestGUI.Utilities
{
    /// <summary>Opens a file in the program the system associates with it.</summary>
    public static class FileOpener
    {
        public static void OpenFile(string path)
        {
            if (OperatingSystem.IsWindows())
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            else
                Process.Start(OperatingSystem.IsMacOS() ? "open" : "xdg-open", new[] { path });
        }
    }
}
