/*
 * Wraps a recursive ReaderWriterLockSlim so that each Enter call is timed. The ticks spent waiting
 * are added to a running total, and any single wait that reaches the threshold is logged as a
 * warning under the configured message type. Exit calls pass straight through without timing, and
 * Dispose disposes the inner lock and clears the field. Each Enter must still be paired with the
 * matching Exit, as on the inner lock.
 */
using SyviRo.Loader.CommunicationCore;
using SyviRo.Utils.Logging;
using System;
using System.Threading;

namespace SyviRo.Utils
{
    public sealed class TaltatiaReaderWriterLockSlim : IDisposable
    {
        /// <summary>
        /// SupportsRecursion lets a thread that already holds a mode enter it again, so every extra
        /// Enter needs its own Exit.
        /// </summary>
        private ReaderWriterLockSlim lockObject = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

        /// <summary>
        /// Sum of the ticks each Enter call spent blocked, added in checked arithmetic so an
        /// overflow throws instead of wrapping.
        /// </summary>
        private long totalWaitTicks = 0;

        /// <summary>
        /// Passing 0 as the start tick converts the whole accumulated sum to milliseconds.
        /// </summary>
        public long TotalWaitMilliseconds => TaltatiaStopwatch.GetElapsedMilliseconds(0, totalWaitTicks);

        private readonly object actionContext;
        private readonly LogMessageType logMessageType;
        /// <summary>
        /// Threshold in milliseconds. The test is &gt;=, so with the default of 100 a 100 ms wait
        /// is logged and a 99 ms wait is not.
        /// </summary>
        private readonly long logTimeOutMilliseconds;

        public TaltatiaReaderWriterLockSlim(
            object actionContext = null,
            LogMessageType logMessageType = LogMessageType.UserInterface,
            long logTimeOutMilliseconds = 100)
        {
            this.actionContext = actionContext;
            this.logMessageType = logMessageType;
            this.logTimeOutMilliseconds = logTimeOutMilliseconds;
        }

        public void EnterReadLock()
        {
            long tick1 = TaltatiaStopwatch.CurrentTicks;
            lockObject.EnterReadLock();
            long tick2 = TaltatiaStopwatch.CurrentTicks;
            // Only the blocking call is measured, so the total update and the log call below run
            // while the lock is already held.
            totalWaitTicks = checked(totalWaitTicks + (tick2 - tick1));
            long second = TaltatiaStopwatch.GetElapsedMilliseconds(tick1, tick2);
            if (second >= logTimeOutMilliseconds)
                LogManager.Log(nameof(TaltatiaReaderWriterLockSlim), LogMessageLevel.Warning, logMessageType,
                    "EnterReadLock is too long ({0}ms)", second);
        }

        public void EnterUpgradeableReadLock()
        {
            long tick1 = TaltatiaStopwatch.CurrentTicks;
            lockObject.EnterUpgradeableReadLock();
            long tick2 = TaltatiaStopwatch.CurrentTicks;
            totalWaitTicks = checked(totalWaitTicks + (tick2 - tick1));
            long second = TaltatiaStopwatch.GetElapsedMilliseconds(tick1, tick2);
            if (second >= logTimeOutMilliseconds)
                LogManager.Log(nameof(TaltatiaReaderWriterLockSlim), LogMessageLevel.Warning, logMessageType,
                    "EnterUpgradeableReadLock is too long ({0}ms)", second);
        }

        public void EnterWriteLock()
        {
            long tick1 = TaltatiaStopwatch.CurrentTicks;
            lockObject.EnterWriteLock();
            long tick2 = TaltatiaStopwatch.CurrentTicks;
            totalWaitTicks = checked(totalWaitTicks + (tick2 - tick1));
            long second = TaltatiaStopwatch.GetElapsedMilliseconds(tick1, tick2);
            if (second >= logTimeOutMilliseconds)
                LogManager.Log(nameof(TaltatiaReaderWriterLockSlim), LogMessageLevel.Warning, logMessageType,
                    "EnterWriteLock is too long ({0}ms)", second);
        }

        public void ExitReadLock() => lockObject.ExitReadLock();

        public void ExitUpgradeableReadLock() => lockObject.ExitUpgradeableReadLock();

        public void ExitWriteLock() => lockObject.ExitWriteLock();

        public void Dispose()
        {
            lockObject?.Dispose();
            lockObject = null;
        }
    }
}
