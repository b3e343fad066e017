using System.Diagnostics;

namespace SyviRo.Utils;
/// <summary>
/// Simple rate limiter enforcing a minimal interval between actions.
/// </summary>
public sealed class TaltatiaSimpleRateLimiter {
    private readonly long minimalIntervalTicks;
    private readonly Stopwatch stopwatch = Stopwatch.StartNew();
    /// <summary>
    /// Starting at 0 on a fresh stopwatch means the first action waits for a full interval unless
    /// that interval is zero.
    /// </summary>
    private long lastActionTicks = 0;
    private readonly Lock padlock = new();
    public TaltatiaSimpleRateLimiter(TimeSpan minimalInterval) {
        minimalIntervalTicks = minimalInterval.Ticks;
    }
    /// <summary>
    /// Waits synchronously until the minimum interval has passed,
    /// then resets timing. Thread-safe via lock.
    /// </summary>
    public void Wait() {
        while (true) {
            // The time is sampled before taking the lock, so a thread that waited longer on the
            // lock can store an earlier timestamp.
            long now = stopwatch.Elapsed.Ticks;
            long elapsed;
            lock (padlock) {
                elapsed = now - lastActionTicks;
                if (elapsed >= minimalIntervalTicks) {
                    // Mark when this permit was granted
                    lastActionTicks = now;
                    return;
                }
            }
            // Compute remaining ms and sleep briefly to avoid busy-waiting
            int delayMs = (int)((minimalIntervalTicks - elapsed) / TimeSpan.TicksPerMillisecond);
            // The sleep is capped at one second so that long intervals are rechecked periodically.
            if (delayMs > 1000) delayMs = 1000;
            if (delayMs > 0) Thread.Sleep(delayMs);
        }
    }

    /// <summary>
    /// Attempts to acquire a permit without blocking. 
    /// Returns true if the interval has passed, and updates lastActionTicks.
    /// </summary>
    public bool TryWait() {
        long now = stopwatch.Elapsed.Ticks;
        lock (padlock) {
            long elapsed = now - lastActionTicks;
            if (elapsed >= minimalIntervalTicks) {
                lastActionTicks = now;
                return true;
            }
            return false;
        }
    }
    /// <summary>
    /// Forcibly marks “now” as the last use, without waiting.
    /// </summary>
    public void MarkUsedNow() {
        long now = stopwatch.Elapsed.Ticks;
        lock (padlock) {
            lastActionTicks = now;
        }
    }
}
