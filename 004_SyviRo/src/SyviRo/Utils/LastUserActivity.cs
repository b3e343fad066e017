/*
 * Tracks how long ago the latest mouse, keyboard or MCP activity happened, with one stopwatch per
 * source. Each Set method creates its stopwatch on the first call and restarts it on later calls,
 * but does nothing while IsLastUserActivityChecked is false. LastUserActivityMilliseconds reads
 * every stopwatch that has been started and returns the smallest elapsed time.
 */
using System.Diagnostics;

namespace SyviRo.Utils {

    /// <summary>
    /// Class used to track user keyboard and mouse activity.
    /// </summary>
    public class LastUserActivity {
        public bool IsLastUserActivityChecked = true;
        public bool WasRefreshAfterDeactivate = false;

        /// <summary>
        /// Each stays null until its first Set call, so a source that was never reported is left
        /// out of the minimum.
        /// </summary>
        private Stopwatch? lastMouseActivity = null;
        private Stopwatch? lastKeyboardActivity = null;
        private Stopwatch? lastMcpActivity = null;

        /// <summary>
        /// Restarts lastKeyboardActivity timer.
        /// </summary>
        public void SetLastKeyboardActivity() {
            // While tracking is off, timers are not restarted, so their elapsed time keeps growing
            // from the last restart.
            if (!IsLastUserActivityChecked) return;
            if (lastKeyboardActivity is null)
                lastKeyboardActivity = Stopwatch.StartNew();
            else
                lastKeyboardActivity.Restart();
        }

        /// <summary>
        /// Restarts lastMouseActivity timer.
        /// </summary>
        public void SetLastMouseActivity() {
            if (!IsLastUserActivityChecked) return;
            if (lastMouseActivity is null)
                lastMouseActivity = Stopwatch.StartNew();
            else
                lastMouseActivity.Restart();
        }

        /// <summary>
        /// Restarts the last MCP activity timer.
        /// </summary>
        public void SetLastMcpActivity() {
            if (!IsLastUserActivityChecked) return;
            if (lastMcpActivity is null)
                lastMcpActivity = Stopwatch.StartNew();
            else
                lastMcpActivity.Restart();
        }

        /// <summary>
        /// Returns time in milliseconds from the last user activity (mouse, keyboard or MCP).
        /// </summary>
        public long LastUserActivityMilliseconds {
            get {
                // min starts at long.MaxValue so any started stopwatch replaces it; for example,
                // mouse at 500 ms, keyboard at 120 ms and MCP never set gives 120.
                long min = long.MaxValue;
                if (lastMouseActivity is not null) {
                    long curr = lastMouseActivity.ElapsedMilliseconds;
                    if (min > curr) min = curr;
                }
                if (lastKeyboardActivity is not null) {
                    long curr = lastKeyboardActivity.ElapsedMilliseconds;
                    if (min > curr) min = curr;
                }
                if (lastMcpActivity is not null) {
                    long curr = lastMcpActivity.ElapsedMilliseconds;
                    if (min > curr) min = curr;
                }
                // If no source was ever set, the result is 0, the same as for activity that just
                // happened.
                if (min == long.MaxValue) min = 0;
                return min;
            }
        }
    }
}
