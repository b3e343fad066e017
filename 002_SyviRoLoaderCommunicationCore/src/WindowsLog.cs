/*
 * Writes messages to the Windows event log under a source per caller kind, registering the source
 * when it is missing. Each message is cut so that, with an event-id suffix added, it fits the
 * log's size limit. Client writes also append a timestamped line to err_detail.txt, but only when
 * that file already exists, under one process-wide write lock. The LogType overloads cast to
 * EventLogEntryType. Failures of the event log write itself are swallowed.
 */
using System;
using System.Diagnostics;
using System.IO;
using SyviRo.Loader.CommunicationCore.Utils;

namespace SyviRo.Loader.CommunicationCore
{
    public static class WindowsLog
    {
        /// <summary>
        /// Serializes appends to the detail file among threads of this process; it does not
        /// coordinate other processes writing the same file.
        /// </summary>
        [TaltatiaStaticConstantOK]
        private static readonly System.Threading.ReaderWriterLockSlim DetailFileLock = new System.Threading.ReaderWriterLockSlim();

        /// <summary>
        /// Error, Warning and Information equal EventLogEntryType's values 1, 2 and 4, and every
        /// alias maps to one of them, so the casts below stay valid.
        /// </summary>
        public enum LogType
        {
            Error = 1,
            Warning = 2,
            Information = 4,
            // Other names the callers use for the same three entry types.
            Informaton = Information,
            EventLog = Error,
            LoaderError = Error,
            Fatal = Error
        }

        public const int LoaderMessage = 1111;
        public const int GeneralMessage = 1112;
        public const int UnhlandledException = 1113;
        public const int CommunicationServiceStarted = 1200;
        public const int CommunicationServiceStopped = 1201;
        public const int CommunicationServiceStartFailed = 1202;
        public const int CommunicationServiceStopFailed = 1203;
        public const int CommunicationServiceSelfUpdate = 1204;
        public const int CommunicationServiceSelfUpdateFailed = 1205;
        public const int CommunicationServiceLowDiskSpace = 1206;
        public const int CommunicationServiceOutOfMemory = 1207;
        public const int CommunicationServiceCleanupVersionPlanned = 1208;
        public const int CommunicationServicePeriodicPrefetchScheduled = 1209;
        public const int CommunicationServiceClientPayloadDownloadStarted = 1210;
        public const int CommunicationServiceImagePathRepaired = 1211;
        public const string LoaderSourceName = "DalroTec";
        public const string ApplicationLogName = "Application";

        public static void WriteClientWindowsApplicationLog(string message, LogType logType, int eventId = GeneralMessage, string sourceName = "TALTATIA Client", string logName = ApplicationLogName)
        {
            EventLogEntryType winLogType = (EventLogEntryType)logType;
            WriteClientWindowsApplicationLog(message, winLogType, eventId, sourceName, logName);
        }

        public static void WriteClientWindowsApplicationLog(string message, EventLogEntryType logType, int eventId = GeneralMessage, string sourceName = "TALTATIA Client", string logName = ApplicationLogName)
        {
            WriteWindowsApplicationLogCore(message, logType, eventId, sourceName, logName);

            // The detail file is appended to only when it already exists; nothing here creates it,
            // so creating it turns this extra log on.
            string DetailLog = Path.Combine(ClientHelper.GetLocalUserFolderPath(true), "err_detail.txt");
            if (File.Exists(DetailLog))
            {
                // The lock covers only the append, which runs after the event log write, so event
                // log calls themselves are not serialized.
                DetailFileLock.EnterWriteLock();
                try
                {
                    // Each line has a local time with a two-digit year. WriteLine after the added
                    // Environment.NewLine leaves a blank line between entries.
                    using (StreamWriter W = File.AppendText(DetailLog))
                        W.WriteLine(DateTime.Now.ToString("yy-MM-dd HH:mm:ss") + " " + logType.ToString() + " " + message + Environment.NewLine);
                }
                catch (Exception)
                {
                    // nemame nic smysluplneho na zachyceni err_detail.txt
                }
                finally
                {
                    DetailFileLock.ExitWriteLock();
                }
            }

        }

        public static void WriteServerWindowsApplicationLog(string message, LogType logType, int eventId = GeneralMessage, string sourceName = "TALTATIA Server", string logName = ApplicationLogName)
        {
            EventLogEntryType winLogType = (EventLogEntryType)logType;
            WriteServerWindowsApplicationLog(message, winLogType, eventId, sourceName, logName);
        }

        public static void WriteLoaderWindowsApplicationLog(string message, LogType logType, int eventId = LoaderMessage, string sourceName = LoaderSourceName, string logName = ApplicationLogName)
        {
            EventLogEntryType winLogType = (EventLogEntryType)logType;
            WriteLoaderWindowsApplicationLog(message, winLogType, eventId, sourceName, logName);
        }

        public static void WriteLoaderWindowsApplicationLog(string message, EventLogEntryType logType, int eventId = LoaderMessage, string sourceName = LoaderSourceName, string logName = ApplicationLogName)
        {
            WriteWindowsApplicationLogCore(message, logType, eventId, sourceName, logName);
        }

        [System.Security.SecurityCritical]
        public static void WriteServerWindowsApplicationLog(string message, EventLogEntryType logType, int eventId = GeneralMessage, string sourceName = "TALTATIA Server", string logName = ApplicationLogName)
        {
            WriteWindowsApplicationLogCore(message, logType, eventId, sourceName, logName);
        }

        [System.Security.SecurityCritical]
        private static void WriteWindowsApplicationLogCore(string message, EventLogEntryType logType, int eventId, string sourceName, string logName)
        {
            try
            {
                // Creating a source needs write access to the event log registration. If this or
                // any later step throws, the catch below drops the entry.
                if (!EventLog.SourceExists(sourceName))
                    EventLog.CreateEventSource(sourceName, logName);

                // Windows Application log (.NET EventLog.WriteEntry) ma hard limit 31839 znaku —
                // WriteEntry hazi ArgumentException "message too long".
                string KarPlomLink = "\r\n\r\nhttp://service.example/event/" + eventId.ToString();
                // The suffix is kept whole and only the message text is shortened to make room for
                // it.
                string NormalizedMessage = NormalizeEventLogMessage(message, KarPlomLink);

                EventLog.WriteEntry(sourceName, NormalizedMessage, logType, eventId);

            }
            catch (Exception)
            {
                // Event log path je kritický jen pro diagnostics; pád writeru nesmí shodit výjimku log operace.
            }
        }

        /// <summary>
        /// A blank or null message becomes a placeholder and is trimmed of surrounding whitespace,
        /// then cut to the budget left after the suffix. Example: with a 40-character suffix the
        /// text may keep 31799 characters, so the total stays at MaxEventLogMessageLength. The
        /// floor of 1 keeps the length passed to Substring positive.
        /// </summary>
        private static string NormalizeEventLogMessage(string message, string detailSuffix)
        {
            if (string.IsNullOrWhiteSpace(message))
                message = "Empty message";

            message = message.Trim();

            if (string.IsNullOrEmpty(detailSuffix))
                return TrimWithEllipsis(message, MaxEventLogMessageLength);

            int TextBudget = MaxEventLogMessageLength - detailSuffix.Length;
            if (TextBudget < 1)
                TextBudget = 1;

            message = TrimWithEllipsis(message, TextBudget);
            return message + detailSuffix;
        }

        /// <summary>
        /// Returns the text unchanged when it fits; otherwise it keeps maxLength - 3 characters
        /// plus "...". Example: 15 characters with maxLength 10 gives 7 + "..." = 10. At 3 or less
        /// there is no room for the ellipsis, so the text is simply cut.
        /// </summary>
        private static string TrimWithEllipsis(string message, int maxLength)
        {
            if (string.IsNullOrEmpty(message) || message.Length <= maxLength)
                return message;

            if (maxLength <= 3)
                return message.Substring(0, maxLength);

            return message.Substring(0, maxLength - 3) + "...";
        }

        /// <summary>
        /// The cap applies to the whole entry, suffix included.
        /// </summary>
        private const int MaxEventLogMessageLength = 31839;
    }
}
