/*
 * Writes timestamped one-line entries about periodic server checks and client downloads to
 * PeriodicUpdate.log in the program-data folder. Each public method formats its message with
 * invariant culture through FormatServer, FormatValue and the duration helpers, then passes it to
 * Write. Write keeps only the current day's entries: the first entry on a new local day overwrites
 * the file instead of appending. Logging failures are swallowed, so callers are never interrupted
 * by a log problem.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using SyviRo.Loader.CommunicationCore;
using SyviRo.Loader.CommunicationCore.Utils;

namespace SyviRo.Loader.CommunicationService
{
    internal static class PeriodicUpdateLog
    {
        private const string LogFileName = "PeriodicUpdate.log";
        /// <summary>
        /// Serializes writes from all threads in this process, so lines and the daily reset do not
        /// interleave.
        /// </summary>
        [TaltatiaStaticConstantOK]
        private static readonly object WriteLock = new object();

        /// <summary>
        /// Passes false, so the folder is not created here; Write creates it when it is missing.
        /// </summary>
        public static string LogFilePath => Path.Combine(ClientHelper.GetProgramDataFolderPath(false), LogFileName);

        public static void ServerCheckStarted(string host, int port)
        {
            Write(string.Format(
                CultureInfo.InvariantCulture,
                "server {0} check started",
                FormatServer(host, port)));
        }

        public static void ServerCheckSucceeded(string host, int port, string clientVersion, string serverRuntime)
        {
            Write(string.Format(
                CultureInfo.InvariantCulture,
                "server {0} check ok, client version {1}, runtime {2}",
                FormatServer(host, port),
                FormatValue(clientVersion),
                FormatValue(serverRuntime)));
        }

        public static void ServerCheckFailed(string host, int port, string reason)
        {
            Write(string.Format(
                CultureInfo.InvariantCulture,
                "server {0} check failed: {1}",
                FormatServer(host, port),
                FormatValue(reason)));
        }

        public static void DownloadNotNeeded(string host, int port, string clientVersion)
        {
            Write(string.Format(
                CultureInfo.InvariantCulture,
                "server {0} client version {1} already downloaded",
                FormatServer(host, port),
                FormatValue(clientVersion)));
        }

        /// <summary>
        /// remaining is shown in seconds when under a minute, otherwise in whole minutes.
        /// </summary>
        public static void DownloadPostponed(string host, int port, string clientVersion, TimeSpan remaining)
        {
            Write(string.Format(
                CultureInfo.InvariantCulture,
                "server {0} client version {1} download starts in {2}",
                FormatServer(host, port),
                FormatValue(clientVersion),
                FormatDelay(remaining)));
        }

        public static void DownloadStarted(string host, int port, string clientVersion)
        {
            Write(string.Format(
                CultureInfo.InvariantCulture,
                "server {0} client version {1} download started",
                FormatServer(host, port),
                FormatValue(clientVersion)));
        }

        public static void DownloadFinished(string host, int port, string clientVersion, long downloadedBytes, TimeSpan duration)
        {
            Write(string.Format(
                CultureInfo.InvariantCulture,
                "server {0} client version {1} download finished, {2} bytes in {3}",
                FormatServer(host, port),
                FormatValue(clientVersion),
                downloadedBytes,
                FormatElapsed(duration)));
        }

        public static void DownloadFailed(string host, int port, string clientVersion, string reason)
        {
            Write(string.Format(
                CultureInfo.InvariantCulture,
                "server {0} client version {1} download failed: {2}",
                FormatServer(host, port),
                FormatValue(clientVersion),
                FormatValue(reason)));
        }

        private static void Write(string message)
        {
            try
            {
                var filePath = LogFilePath;
                if (string.IsNullOrWhiteSpace(filePath))
                    return;

                // Local time is used for both the timestamp and the daily reset check. This
                // matches File.GetLastWriteTime, which also reports local time.
                DateTime now = DateTime.Now;
                // Each line is the date, the 24-hour time, a space, the message and a newline; a
                // null message becomes empty.
                var line = now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) +
                           " " + (message ?? string.Empty) + Environment.NewLine;

                lock (WriteLock)
                {
                    var folder = Path.GetDirectoryName(filePath);
                    if (!string.IsNullOrWhiteSpace(folder) && !Directory.Exists(folder))
                        Directory.CreateDirectory(folder);

                    // UTF-8 without a byte-order mark, so rewrites after the daily reset put no
                    // BOM at the start of the file.
                    var encoding = new UTF8Encoding(false);
                    // A file last written on an earlier day is replaced by this single line; one
                    // written earlier today gets the line appended.
                    if (IsStaleForToday(filePath, now.Date))
                        File.WriteAllText(filePath, line, encoding);
                    else
                        File.AppendAllText(filePath, line, encoding);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// A missing file counts as stale, so it is created by WriteAllText. If the timestamp
        /// cannot be read the answer is false, and Write appends rather than erases.
        /// </summary>
        private static bool IsStaleForToday(string logFilePath, DateTime today)
        {
            try
            {
                if (!File.Exists(logFilePath))
                    return true;
                return File.GetLastWriteTime(logFilePath).Date != today;
            }
            catch
            {
                return false;
            }
        }

        private static string FormatServer(string host, int port)
        {
            return FormatValue(host) + ":" + port.ToString(CultureInfo.InvariantCulture);
        }

        private static string FormatDelay(TimeSpan duration)
        {
            // Negative remaining time prints as zero.
            if (duration < TimeSpan.Zero)
            {
                duration = TimeSpan.Zero;
            }

            if (duration.TotalMinutes < 1)
            {
                return FormatElapsed(duration);
            }

            // Rounded half away from zero: 90 seconds is 1.5 minutes and prints "2 min", while 89
            // seconds prints "1 min".
            long minutes = (long)Math.Round(duration.TotalMinutes, MidpointRounding.AwayFromZero);
            return minutes.ToString(CultureInfo.InvariantCulture) + " min";
        }

        private static string FormatElapsed(TimeSpan duration)
        {
            if (duration < TimeSpan.Zero)
            {
                duration = TimeSpan.Zero;
            }

            // Example: 59.5 seconds rounds to "60 s", which is also what FormatDelay shows just
            // under a minute.
            long seconds = (long)Math.Round(duration.TotalSeconds, MidpointRounding.AwayFromZero);
            return seconds.ToString(CultureInfo.InvariantCulture) + " s";
        }

        private static string FormatValue(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "?";
            }

            // Null or blank values print "?". CR and LF become spaces, so each entry stays on one
            // line.
            return value.Replace("\r", " ").Replace("\n", " ").Trim();
        }
    }
}
