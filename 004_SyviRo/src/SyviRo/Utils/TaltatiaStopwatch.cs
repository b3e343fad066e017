/*
 * Measures elapsed time with two clocks at once: a process-wide high-resolution Stopwatch and the
 * system millisecond counter read through TaltatiaWindowsAPI.GetTickCount64. Each instance
 * accumulates both readings over any number of Start/Stop intervals under a per-instance lock, and
 * ElapsedMilliseconds decides which total to return. The static members read the same shared
 * Stopwatch. This means values saved from CurrentStopwatchTicks or CurrentTicks can later be
 * passed to the GetElapsed helpers to time an interval without an instance.
 */
using System.Diagnostics;

namespace SyviRo.Utils
{
    public class TaltatiaStopwatch
    {
        /// <summary>
        /// Started once when the type is initialized and never reset, so every instance and static
        /// helper measures against the same timeline.
        /// </summary>
        [TaltatiaStaticConstantOK]
        private static readonly Stopwatch stopwatch = Stopwatch.StartNew();

        /// <summary>
        /// The sums hold totals of completed intervals only. The two start fields hold the readings
        /// taken at the last Start and are zero whenever isRunning is false.
        /// </summary>
        private long myStopwatchTicksSum = 0;
        private long mySystemMillisecondsSum = 0;
        /// <summary>
        /// Grows by expectedSystemInaccuracyMilliseconds for each completed interval and serves as
        /// the tolerance allowed between the two clocks' totals.
        /// </summary>
        private long mySystemMillisecondsInaccuracy = 0;
        private long myStopwatchTicksStart = 0;
        private long mySystemMillisecondsStart = 0;
        private bool isRunning = false;
        private readonly Lock myLock = new Lock();

        #region Specialized Properties

        public TimeSpan Elapsed => TimeSpan.FromMilliseconds(ElapsedMilliseconds);

        public long ElapsedMilliseconds
        {
            get
            {
                using (var scope = myLock.EnterScope())
                {
                    // The totals are copied into locals so that a running interval can be counted
                    // without changing the stored state.
                    long stopwatchTicksSum = myStopwatchTicksSum;
                    long systemMillisecondsSum = mySystemMillisecondsSum;
                    long systemMillisecondsInaccuracy = mySystemMillisecondsInaccuracy;
                    if (isRunning)
                    {
                        stopwatchTicksSum += CurrentStopwatchTicks - myStopwatchTicksStart;
                        systemMillisecondsSum += CurrentSystemMilliseconds - mySystemMillisecondsStart;
                        systemMillisecondsInaccuracy += expectedSystemInaccuracyMilliseconds;
                    }
                    // Integer division truncates the result: with a frequency of 10,000,000,
                    // 15,999 ticks give 1 ms.
                    long stopwatchMilliseconds = (stopwatchTicksSum * 1000) / Stopwatch.Frequency;

                    // Above 10,000 ms the system total is returned outright. Below that, the
                    // Stopwatch total is used only while the two clocks agree within the
                    // allowance. After two completed intervals the allowance is 40, so system 120
                    // with Stopwatch 118 returns 118, while system 120 with Stopwatch 60 returns
                    // 120.
                    if (systemMillisecondsSum > systemInaccuracyMillisecondsThreshold) return systemMillisecondsSum;
                    if (Math.Abs(systemMillisecondsSum - stopwatchMilliseconds) > systemMillisecondsInaccuracy) return systemMillisecondsSum;
                    return stopwatchMilliseconds;
                }
            }
        }

        public bool IsRunning => isRunning;

        #endregion

        #region Static Properties

        public static long CurrentStopwatchTicks => stopwatch.ElapsedTicks;

        public static long CurrentStopwatchMilliseconds => (stopwatch.ElapsedTicks * 1000) / Stopwatch.Frequency;

        public static long CurrentSystemMilliseconds => TaltatiaWindowsAPI.GetTickCount64();

        /// The low 32 bits are current time in milliseconds, the high 32 bits count milliseconds from the application start (wraps around at about 24.8 days)
        public static long CurrentTicks => (CurrentSystemMilliseconds & 0x7fffffff) + ((CurrentStopwatchMilliseconds & 0x7fffffff) << 32);

        public static long CurrentMilliseconds => CurrentSystemMilliseconds;

        #endregion

        private const int expectedSystemInaccuracyMilliseconds = 20;
        private const int systemInaccuracyMillisecondsThreshold = 10000;

        #region Actions

        /// <summary>
        /// Reset stops the instance and zeroes everything, while Restart zeroes the totals and
        /// immediately begins a new interval.
        /// </summary>
        public void Reset()
        {
            using (var scope = myLock.EnterScope())
            {
                myStopwatchTicksSum = 0;
                mySystemMillisecondsSum = 0;
                mySystemMillisecondsInaccuracy = 0;
                myStopwatchTicksStart = 0;
                mySystemMillisecondsStart = 0;
                isRunning = false;
            }
        }

        public void Restart()
        {
            using (var scope = myLock.EnterScope())
            {
                myStopwatchTicksSum = 0;
                mySystemMillisecondsSum = 0;
                mySystemMillisecondsInaccuracy = 0;
                myStopwatchTicksStart = CurrentStopwatchTicks;
                mySystemMillisecondsStart = CurrentSystemMilliseconds;
                isRunning = true;
            }
        }

        public void Start()
        {
            using (var scope = myLock.EnterScope())
            {
                // A second Start while running is ignored, so the original start readings are
                // kept.
                if (isRunning) return;
                myStopwatchTicksStart = CurrentStopwatchTicks;
                mySystemMillisecondsStart = CurrentSystemMilliseconds;
                isRunning = true;
            }
        }

        public void Stop()
        {
            using (var scope = myLock.EnterScope())
            {
                // Stop on a stopped instance does nothing, so no extra inaccuracy is added to the
                // allowance.
                if (!isRunning) return;
                myStopwatchTicksSum += CurrentStopwatchTicks - myStopwatchTicksStart;
                mySystemMillisecondsSum += CurrentSystemMilliseconds - mySystemMillisecondsStart;
                mySystemMillisecondsInaccuracy += expectedSystemInaccuracyMilliseconds;
                myStopwatchTicksStart = 0;
                mySystemMillisecondsStart = 0;
                isRunning = false;
            }
        }

        public static TaltatiaStopwatch StartNew()
        {
            TaltatiaStopwatch w = new TaltatiaStopwatch();
            w.Start();
            return w;
        }

        #endregion

        #region Static Functions

        /// <summary>
        /// startTicks must come from CurrentStopwatchTicks, because the difference is taken against
        /// the same shared stopwatch.
        /// </summary>
        public static long GetElapsedStopwatchMilliseconds(long startTicks)
        {
            long ticksDiff = stopwatch.ElapsedTicks - startTicks;
            return (ticksDiff * 1000) / Stopwatch.Frequency;
        }

        public static long GetElapsedStopwatchMilliseconds(long startTicks, long endTicks)
        {
            long ticksDiff = endTicks - startTicks;
            return (ticksDiff * 1000) / Stopwatch.Frequency;
        }

        public static long GetElapsedMilliseconds(long startTicks)
        {
            // Both values are packed as in CurrentTicks, so startTicks must come from
            // CurrentTicks. The high and low halves of the difference are compared. When they
            // differ by more than 20 ms, the low-half value is returned; otherwise the high-half
            // value is returned.
            long ticksDiff = CurrentTicks - startTicks;

            int systemMillisecondsDiff = (int)(ticksDiff >> 32);
            int stopwatchMillisecondsDiff = (int)(ticksDiff & 0x7fffffff);

            if (Math.Abs(stopwatchMillisecondsDiff - systemMillisecondsDiff) > expectedSystemInaccuracyMilliseconds)
                return stopwatchMillisecondsDiff;
            else
                return systemMillisecondsDiff;
        }

        /// <summary>
        /// Makes the same selection as the overload above, using two saved CurrentTicks values
        /// instead of the current time.
        /// </summary>
        public static long GetElapsedMilliseconds(long startTicks, long endTicks)
        {
            long ticksDiff = endTicks - startTicks;

            int systemMillisecondsDiff = (int)(ticksDiff >> 32);
            int stopwatchMillisecondsDiff = (int)(ticksDiff & 0x7fffffff);

            if (Math.Abs(stopwatchMillisecondsDiff - systemMillisecondsDiff) > expectedSystemInaccuracyMilliseconds)
                return stopwatchMillisecondsDiff;
            else
                return systemMillisecondsDiff;
        }

        /// <summary>
        /// Unlike the millisecond helpers, this keeps the fraction: 15,000 ticks at a frequency of
        /// 10,000,000 give 0.0015 seconds.
        /// </summary>
        public static double GetElapsedStopwatchSeconds(long startTicks)
        {
            long ticksDiff = stopwatch.ElapsedTicks - startTicks;

            return (double)ticksDiff / Stopwatch.Frequency;
        }

        public static double GetElapsedStopwatchSeconds(long startTicks, long endTicks)
        {
            long ticksDiff = endTicks - startTicks;

            return (double)ticksDiff / Stopwatch.Frequency;
        }

        #endregion
    }
}
