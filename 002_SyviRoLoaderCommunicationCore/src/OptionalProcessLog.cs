using System;
using System.Globalization;
using System.IO;
using System.Text;
using SyviRo.Loader.CommunicationCore.Tcp.Shared;

namespace SyviRo.Loader.CommunicationCore
{
    /// <summary>
    /// Appends timestamped lines to a debug log only when that file already exists, choosing the
    /// file by which process is running.
    /// </summary>
    public static class OptionalProcessLog
    {
        private const string CommunicationServiceLogFileName = "CommunicationService.debug.log";
        private const string WinBootstrapLogFileName = "Loader.Win.debug.log";

        /// <summary>
        /// The service log sits in a CommunicationService subfolder of the program data folder,
        /// while the bootstrap log sits directly in the local user folder.
        /// </summary>
        public static string GetCommunicationServiceLogPath() =>
            Path.Combine(ClientHelper.GetProgramDataFolderPath(onClient: false), "CommunicationService", CommunicationServiceLogFileName);

        public static string GetWinBootstrapLogPath() =>
            Path.Combine(ClientHelper.GetLocalUserFolderPath(onClient: false), WinBootstrapLogFileName);

        public static void WriteCommunicationService(string message) =>
            WriteIfExists(GetCommunicationServiceLogPath(), message);

        public static void WriteWinBootstrap(string message) =>
            WriteIfExists(GetWinBootstrapLogPath(), message);

        /// <summary>Optional plain-text log; no-op when the debug log file does not exist.</summary>
        public static void WriteForCurrentProcess(string message)
        {
            // The service-process check wins; a process that is neither the service nor named
            // "SyviRo.Loader.Win" writes nothing.
            if (TaltatiaTcpShared.IsCommunicationServiceProcess.Value)
            {
                WriteCommunicationService(message);
                return;
            }

            if (IsWinBootstrapProcess())
            {
                WriteWinBootstrap(message);
            }
        }

        /// <summary>
        /// Any failure reading the process name counts as not the bootstrap process.
        /// </summary>
        private static bool IsWinBootstrapProcess()
        {
            try
            {
                return string.Equals(
                    System.Diagnostics.Process.GetCurrentProcess().ProcessName,
                    "SyviRo.Loader.Win",
                    StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        private static void WriteIfExists(string logPath, string message)
        {
            try
            {
                // Logging is switched on by creating the file; it is never created here.
                if (string.IsNullOrWhiteSpace(logPath) || !File.Exists(logPath))
                {
                    return;
                }

                // Each entry is one line: local time to milliseconds, a space, then the message,
                // with null written as empty.
                var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " +
                           (message ?? string.Empty) + Environment.NewLine;
                // UTF-8 is written without a byte-order mark, so repeated appends add no BOM bytes
                // in the middle of the file.
                File.AppendAllText(logPath, line, new UTF8Encoding(false));
            }
            catch
            {
                // diagnostics must not change client/server behavior
            }
        }
    }
}
