/*
 * Holds a single log entry and appends entries to a shared concurrent queue.
 */
using System;
using System.Collections.Concurrent;

namespace SoltaVo.Standard
{
    public class LogItem
    {
        public enum LogType
        {
            INF,
            ERR,
            DBG,
            TRC
        }
        public LogType Type { get; set; }
        public string Text { get; set; } = "";
        public DateTime Time { get; set; } = DateTime.Now;

        /// <summary>
        /// Creates the queue through the ref parameter when it is null. The message text is
        /// prefixed with a UTC timestamp, while Time keeps its local DateTime.Now default.
        /// </summary>
        public static void LogStep(LogType type, string message, ref ConcurrentQueue<LogItem> Log)
        {
            if (Log == null)
                Log = new ConcurrentQueue<LogItem>();
            Log.Enqueue(new LogItem() { Type = type, Text = DateTime.UtcNow.ToString("dd.MM.yyyy HH:mm:ss.fff") + " - " + message });
        }
    }
}
