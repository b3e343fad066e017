using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using SyviRo.Loader.CommunicationCore.Tcp.Shared;

namespace SyviRo.Loader.CommunicationService
{
    /// <summary>
    /// Warnings for the user of this machine, at most one for each key within its interval. The
    /// service runs in session 0, so on Windows the message goes to the active console session
    /// through the terminal services API without waiting for an answer; elsewhere there is no
    /// user desktop and the warning goes to the service log.
    /// </summary>
    internal static class UserNotification
    {
        private static readonly ConcurrentDictionary<string, DateTime> LastShownUtc = new ConcurrentDictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        private const uint MB_ICONWARNING = 0x30;

        [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool WTSSendMessage(IntPtr hServer, uint sessionId, string title, int titleLength, string message, int messageLength, uint style, int timeout, out int response, bool wait);

        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        /// <summary>
        /// Returns true when the warning was passed on, false when the key is still within its
        /// interval or nothing could show it.
        /// </summary>
        public static bool TryShowWarning(string title, string message, string key, TimeSpan interval)
        {
            var now = DateTime.UtcNow;
            var shownKey = key ?? string.Empty;
            if (LastShownUtc.TryGetValue(shownKey, out var lastShownUtc) && now - lastShownUtc < interval)
            {
                return false;
            }

            LastShownUtc[shownKey] = now;
            TaltatiaTcpShared.Info("User warning [{0}] {1}: {2}", shownKey, title, message);
            if (!OperatingSystem.IsWindows())
            {
                return true;
            }

            try
            {
                var sessionId = WTSGetActiveConsoleSessionId();
                // 0xFFFFFFFF means no user is attached to the console.
                if (sessionId == 0xFFFFFFFF)
                {
                    return false;
                }

                return WTSSendMessage(IntPtr.Zero, sessionId, title, title.Length * 2, message, message.Length * 2, MB_ICONWARNING, 0, out _, false);
            }
            catch (Exception ex)
            {
                TaltatiaTcpShared.Fail("User warning could not be shown: {0}", ex.Message);
                return false;
            }
        }
    }
}
