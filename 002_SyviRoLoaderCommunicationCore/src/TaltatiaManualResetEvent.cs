using System.Diagnostics;

namespace SyviRo.Loader.CommunicationCore
    {
    /// <summary>
    /// A class for emulating the behaviour of ManualResetEvent. This class optionally 
    /// provides for spin waiting to avoid the significant syscall overhead of the 
    /// underlying ManualResetEvent implementation at runtime (although with the 
    /// caveat of extra CPU load and lack of precision).
    /// To disable spin waiting, specify spinNanoseconds=0 or spinNanoseconds=-1. 
    /// The default constructor args are spinNanoseconds = 1000 and yieldEveryNthSpin = 100.
    /// This class also provides a replacement for WaitHandle.WaitAll and WaitHandle.WaitAny 
    /// based off the TaltatiaManualResetEvent implementation, meaning the custom 
    /// TaltatiaManualResetEvent can be used rather than the regular ManualResetEvent class.
    /// </summary>
    public class TaltatiaManualResetEvent : IDisposable
        {
        #region Constants

        /// <summary>
        /// These constants are unused by the shown code. The spin budget is converted with
        /// nanosecondsInSecond, which together with the millisecondsTimeout * 1000L caps below
        /// treats one millisecond as 1000 units of spinNanoseconds.
        /// </summary>
        const long nanosecondsInMillisecond = 1000;
        const long nanosecondsInSecond = 1000000;
        const long millisecondsInSecond = 1000;

        /// <summary>
        /// Matches the 64-handle limit of WaitHandle.WaitAll and WaitHandle.WaitAny, which WaitAll
        /// and WaitAny here fall back onto. Larger arrays are rejected up front instead of failing
        /// after spinning.
        /// </summary>
        const int maxWaitHandles = 64;

        #endregion

        #region Private Fields

        /// <summary>
        /// Created lazily, so an event that is only ever satisfied by spinning never allocates a
        /// kernel handle. Readers must therefore tolerate null here.
        /// </summary>
        volatile ManualResetEvent? manualResetEvent;
        /// <summary>
        /// Stored as 1 or 0 rather than bool. Spinning threads poll it without locking, and
        /// volatile makes each poll see the latest write.
        /// </summary>
        volatile int isSet;

        /// <summary>
        /// For fail fast during disposed state.
        /// </summary>
        volatile bool isDisposed;

        /// <summary>
        /// Guards state changes and the lazy creation of manualResetEvent.
        /// </summary>
        readonly object syncRoot = new object();

        /// <summary>
        /// How long we spin in the spin lock before falling back onto a regular unspinned 
        /// blocking wait. This is a tradeoff between CPU usage and latency. In terms 
        /// of CPU usage, the CPU will be doing a busy spin wait here for this period, 
        /// meaning CPU cores will be occupied. This will happen most when the 
        /// TaltatiaManualResetEvent is signalled very infrequently. 
        /// However, if latency of TCP connections is a concern, if a msg arrives when 
        /// this class is spinning, we avoid the thread sleep/wake cost of the blocking 
        /// ManualResetEvent wait. Setting spinNanoseconds to 0 or -1 disables 
        /// spin waiting - it's then the same as regular ManualResetEvent. The default 
        /// is spinNanoseconds = 1000.
        /// </summary>
        readonly long spinNanoseconds;

        /// <summary>
        /// Specify an interval for how often to Yield when spin waiting. The default 
        /// is 100. Specify 0 or -1 to disable Yielding.
        /// </summary>
        readonly int yieldEveryNthSpin;

        #endregion

        #region Constructor

        /// <summary>
        /// Constructor lets you specify initial state, spin waiting behaviour.
        /// </summary>
        public TaltatiaManualResetEvent(bool initialState, long spinNanoseconds = 1000, int yieldEveryNthSpin = 100)
            {
            // -1 and 0 both disable spinning. Anything below -1 is rejected so that a negative
            // budget never reaches the tick arithmetic.
            if (spinNanoseconds < -1)
                throw new ArgumentOutOfRangeException("spinNanoseconds");
            if (yieldEveryNthSpin < -1)
                throw new ArgumentOutOfRangeException("yieldEveryNthSpin");

            this.spinNanoseconds = spinNanoseconds;
            this.yieldEveryNthSpin = yieldEveryNthSpin;
            // This goes through the property setter. manualResetEvent is still null here, so only
            // the flag is written.
            IsSet = initialState;
            }

        #endregion

        #region Properties
        
        /// <summary>
        /// Check whether the TaltatiaManualResetEvent is set or not. This property reflects 
        /// the signalled state of the TaltatiaManualResetEvent at the instant at which 
        /// it is accessed. Returns false once disposed.
        /// </summary>
        public bool IsSet
            {
            get
                {
                // A disposed event reads as unset, so spin loops never report success after
                // Dispose. They throw on their own isDisposed checks instead.
                return !isDisposed && isSet == 1;
                }
            private set
                {
                if (isDisposed)
                    throw new ObjectDisposedException("TaltatiaManualResetEvent");

                // The flag is published before the kernel event is signalled. A spinner therefore
                // sees the set state no later than a blocked waiter, and isSetAll or isSetAny
                // agree with any handle already released.
                lock (syncRoot)
                    {
                    if (value == true)
                        {
                        // Note this ordering is important due to the WaitHandle.WaitAll and 
                        // WaitHandle.WaitAny implementations.
                        isSet = 1;
                        manualResetEvent?.Set();
                        }
                    else
                        {
                        isSet = 0;
                        // Reset clears the flag before the kernel event. A waiter that checks IsSet
                        // and then blocks cannot see true while the handle has already been reset.
                        manualResetEvent?.Reset();
                        }
                    }
                }
            }

        /// <summary>
        /// The ManualResetEvent object. Will instantiate the object if it's not already instantiated.
        /// </summary>
        public ManualResetEvent WaitHandleObject
            {
            get
                {
                if (isDisposed)
                    throw new ObjectDisposedException("TaltatiaManualResetEvent");

                // This lazy creation is synchronised with the one in WaitOne, so only one
                // instance is ever created.
                // Seeding it with IsSet keeps a late-created handle consistent with the flag.
                lock (syncRoot)
                    {
                    if (manualResetEvent == null)
                        manualResetEvent = new ManualResetEvent(IsSet);
                    }
                return manualResetEvent;
                }
            }

        #endregion

        #region Public Methods

        /// <summary>
        /// Set the TaltatiaManualResetEvent (released waiting threads).
        /// </summary>
        public void Set()
            {
            IsSet = true;
            }

        /// <summary>
        /// Set the TaltatiaManualResetEvent as reset (block waiting threads).
        /// </summary>
        public void Reset()
            {
            IsSet = false;
            }

        /// <summary>
        /// Wait for the TaltatiaManualResetEvent to become set (unblock)
        /// Waits for up to the specified millisecondsTimeout. If the TaltatiaManualResetEvent 
        /// is not ever set or the millisecondsTimeout passes the method will return 
        /// false. If the millisecondsTimeout is -1 then the method will only return when 
        /// the TaltatiaManualResetEvent is no longer blocked.
        /// If the TaltatiaManualResetEvent is already set when this method is called then 
        /// the method will return without spin waiting or blocking.
        /// </summary>
        public bool WaitOne(int millisecondsTimeout = -1)
            {
            // -1 means wait forever, matching the ManualResetEvent convention. Other negatives are
            // invalid.
            if (millisecondsTimeout < -1)
                throw new ArgumentOutOfRangeException("millisecondsTimeout");

            if (isDisposed)
                throw new ObjectDisposedException("TaltatiaManualResetEvent");

            if (IsSet)
                return true;

            // Do an initial spinning phase to avoid syscall fallback.
            long adjustedSpinNanoseconds = spinNanoseconds;
            // Here the spin budget is capped at the whole timeout. For example, a timeout of 0 ms
            // caps the spin at 0, so a non-blocking probe does no spinning at all.
            if (adjustedSpinNanoseconds > 0 && millisecondsTimeout >= 0 &&
                adjustedSpinNanoseconds > millisecondsTimeout * 1000L)
                {
                // Sanity check to cap spin wait if the standard wait would be smaller.
                adjustedSpinNanoseconds = millisecondsTimeout * 1000L;
                }
            if (adjustedSpinNanoseconds > 0)
                {
                // Spin for an interval (or millisecondsTimeout if it's passed). Using 
                // Stopwatch.Frequency is required for synchronicity between 
                // Stopwatch.GetTimestamp across different cores.
                long start = Stopwatch.GetTimestamp();
                long ticksPerSecond = Stopwatch.Frequency;
                // This converts the budget to Stopwatch ticks. With a 10,000,000 Hz frequency,
                // 1000 * 10,000,000 / 1,000,000 gives 10,000 ticks. Multiplying before dividing
                // keeps precision for small budgets.
                long numberOfTickCountsToSpinFor = adjustedSpinNanoseconds * ticksPerSecond / nanosecondsInSecond;
                long endTicks = start + numberOfTickCountsToSpinFor;

                if (isDisposed)
                    throw new ObjectDisposedException("TaltatiaManualResetEvent");

                if (IsSet)
                    return true;

                int spinsBeforeYield = 0;
                while (Stopwatch.GetTimestamp() < endTicks)
                    {
                    if (isDisposed)
                        throw new ObjectDisposedException("TaltatiaManualResetEvent");

                    if (IsSet)
                        return true;

                    spinsBeforeYield++;
                    // When yieldEveryNthSpin is 0 or -1, the counter (which starts at 1 after
                    // increment) never equals it, so yielding is disabled. Otherwise, every Nth
                    // iteration gives up the time slice instead of busy spinning.
                    if (spinsBeforeYield == yieldEveryNthSpin)
                        {
                        Thread.Yield();
                        spinsBeforeYield = 0;
                        }
                    else
                        {
                        Thread.SpinWait(10);
                        }
                    }
                long elapsedTimestamps = Stopwatch.GetTimestamp() - start;
                // Integer division truncates, so a spin shorter than 1 ms counts as 0. The timeout
                // is then not reduced at all.
                long elapsedMilliseconds = elapsedTimestamps * 1000 / ticksPerSecond;

                if (isDisposed)
                    throw new ObjectDisposedException("TaltatiaManualResetEvent");

                if (IsSet)
                    return true;

                // The spin has used up the whole timeout. Returning false here avoids passing a
                // zero or negative remaining wait to the kernel.
                if (millisecondsTimeout >= 0 && elapsedMilliseconds >= millisecondsTimeout)
                    return false;

                // Only the remaining time is given to the blocking wait, so the total wait
                // approximates the requested timeout. An infinite timeout of -1 is never adjusted.
                if (millisecondsTimeout >= 0 && elapsedMilliseconds > 0)
                    millisecondsTimeout -= (int)elapsedMilliseconds;
                }

            // The TaltatiaManualResetEvent did not become signalled during the spinning 
            // phase, so fallback onto the blocking ManualResetEvent.WaitOne method.

            if (isDisposed)
                throw new ObjectDisposedException("TaltatiaManualResetEvent");

            if (IsSet)
                return true;

            // This handle is created unset even if Set raced in between. The IsSet recheck that
            // follows returns true in that case instead of blocking on it.
            lock (syncRoot)
                {
                if (manualResetEvent == null)
                    manualResetEvent = new ManualResetEvent(false);
                }

            if (isDisposed)
                throw new ObjectDisposedException("TaltatiaManualResetEvent");

            // This is the final check before blocking. Set writes the flag before signalling the
            // handle, so a set occurring after this point will still release the wait.
            if (IsSet)
                return true;

            return manualResetEvent.WaitOne(millisecondsTimeout);
            }

        /// <summary>
        /// A helper for WaitAll below, checks the TaltatiaManualResetEvents to see if they're 
        /// all set. Throws ObjectDisposedException if any of them are disposed.
        /// </summary>
        static bool isSetAll(TaltatiaManualResetEvent[] waitHandles)
            {
            // Disposal is checked first, because IsSet on a disposed event returns false and would
            // otherwise look like merely not set.
            if (waitHandles.Any(w => w.isDisposed))
                throw new ObjectDisposedException("TaltatiaManualResetEvent");

            return waitHandles.All(w => w.IsSet);
            }

        /// <summary>
        /// A helper for WaitAny below, checks the TaltatiaManualResetEvents to see if any of them are set. 
        /// Returns the index of the first set TaltatiaManualResetEvent found (the lowest index).
        /// -1 if none were found. Throws ObjectDisposedException if any of them are disposed.
        /// </summary>
        static int isSetAny(TaltatiaManualResetEvent[] waitHandles)
            {
            if (waitHandles.Any(w => w.isDisposed))
                throw new ObjectDisposedException("TaltatiaManualResetEvent");

            // FindIndex returns the lowest set index, or -1 when none is set. This gives WaitAny
            // its lowest-index tie break.
            return Array.FindIndex(waitHandles, w => w.IsSet);
            }

        /// <summary>
        /// Waits for all of the specified TaltatiaManualResetEvent(s) to become signalled.
        /// This implementation will check the signalled state of all handles with 
        /// a managed spin waiting loop before falling back onto WaitHandle.WaitAll 
        /// over the underlying ManualResetEvent objects. It returns true when all given 
        /// handles become signaled. Returns false if block timed-out without all 
        /// given handles becoming signaled. Throws ObjectDisposedException if any 
        /// handles have been disposed.
        /// </summary>
        public static bool WaitAll(TaltatiaManualResetEvent[] waitHandles, int millisecondsTimeout = -1, long spinNanoseconds = 1000, int yieldEveryNthSpin = 100)
            {
            if (waitHandles == null)
                throw new ArgumentNullException("waitHandles");
            // Null, oversized and empty arrays are all rejected before any spinning, so misuse
            // fails fast.
            if (waitHandles.Length > maxWaitHandles)
                throw new NotSupportedException("waitHandles");
            if (waitHandles.Length == 0)
                throw new ArgumentException("waitHandles");
            if (millisecondsTimeout < -1)
                throw new ArgumentOutOfRangeException("millisecondsTimeout");
            if (spinNanoseconds < -1)
                throw new ArgumentOutOfRangeException("spinNanoseconds");
            if (yieldEveryNthSpin < -1)
                throw new ArgumentOutOfRangeException("yieldEveryNthSpin");

            // Return immediately if they are all set already.
            if (isSetAll(waitHandles))
                return true;

            // Do an initial spinning phase to avoid syscall fallback.
            long adjustedSpinNanoseconds = spinNanoseconds;
            // This uses the same spin capping and tick arithmetic as WaitOne. Here the spin
            // parameters come from the call rather than from the handles' own settings.
            if (adjustedSpinNanoseconds > 0 && millisecondsTimeout >= 0 &&
                adjustedSpinNanoseconds > millisecondsTimeout * 1000L)
                {
                // Sanity check to cap spin wait if the standard wait would be smaller.
                adjustedSpinNanoseconds = millisecondsTimeout * 1000L;
                }
            if (adjustedSpinNanoseconds > 0)
                {
                // Spin for an interval (or millisecondsTimeout if it's passed). Using 
                // Stopwatch.Frequency is required for synchronicity between 
                // Stopwatch.GetTimestamp across different cores.
                long start = Stopwatch.GetTimestamp();
                long ticksPerSecond = Stopwatch.Frequency;
                long numberOfTickCountsToSpinFor = adjustedSpinNanoseconds * ticksPerSecond / nanosecondsInSecond;
                long endTicks = start + numberOfTickCountsToSpinFor;

                if (isSetAll(waitHandles))
                    return true;

                int spinsBeforeYield = 0;
                while (Stopwatch.GetTimestamp() < endTicks)
                    {
                    if (isSetAll(waitHandles))
                        return true;

                    spinsBeforeYield++;
                    if (spinsBeforeYield == yieldEveryNthSpin)
                        {
                        Thread.Yield();
                        spinsBeforeYield = 0;
                        }
                    else
                        {
                        Thread.SpinWait(10);
                        }
                    }
                long elapsedTimestamps = Stopwatch.GetTimestamp() - start;
                long elapsedMilliseconds = elapsedTimestamps * 1000 / ticksPerSecond;

                if (isSetAll(waitHandles))
                    return true;

                if (millisecondsTimeout >= 0 && elapsedMilliseconds >= millisecondsTimeout)
                    return false;

                if (millisecondsTimeout >= 0 && elapsedMilliseconds > 0)
                    millisecondsTimeout -= (int)elapsedMilliseconds;
                }

            // The TaltatiaManualResetEvent did not become signalled during the spinning 
            // phase, so fall back onto the normal WaitHandle.WaitAll.

            if (isSetAll(waitHandles))
                return true;

            // Reading WaitHandleObject forces each handle's kernel event into existence, seeded
            // with its current state. Disposed handles throw here.
            WaitHandle[] handles = waitHandles.Select(w => w.WaitHandleObject).ToArray();
            
            // The state is rechecked after creating the handles, because creation takes time and
            // the set may already have happened.
            if (isSetAll(waitHandles))
                return true;

            return WaitHandle.WaitAll(handles, millisecondsTimeout);
            }

        /// <summary>
        /// Waits for any of the specified TaltatiaManualResetEvent(s) to become signalled.
        /// This implementation will check the signalled state of the handles with 
        /// a managed spin waiting loop before falling back onto WaitHandle.WaitAny 
        /// over the underlying ManualResetEvent objects. If multiple handles are set 
        /// during the spinning phase this function will tie break by returning the 
        /// lowest index that was set. It returns the 0 based index of the handle that 
        /// became signalled, or WaitHandle.WaitTimeout if none did within the timeout.
        /// </summary>
        public static int WaitAny(TaltatiaManualResetEvent[] waitHandles, int millisecondsTimeout = -1, long spinNanoseconds = 1000, int yieldEveryNthSpin = 100)
            {
            if (waitHandles == null)
                throw new ArgumentNullException("waitHandles");
            // WaitAny validates its arguments the same way as WaitAll.
            if (waitHandles.Length > maxWaitHandles)
                throw new NotSupportedException("waitHandles");
            if (waitHandles.Length == 0)
                throw new ArgumentException("waitHandles");
            if (millisecondsTimeout < -1)
                throw new ArgumentOutOfRangeException("millisecondsTimeout");
            if (spinNanoseconds < -1)
                throw new ArgumentOutOfRangeException("spinNanoseconds");
            if (yieldEveryNthSpin < -1)
                throw new ArgumentOutOfRangeException("yieldEveryNthSpin");

            int index;

            // Return immediately if one of them is set already.
            if ((index = isSetAny(waitHandles)) >= 0)
                return index;

            // Do an initial spinning phase to avoid syscall fallback.
            long adjustedSpinNanoseconds = spinNanoseconds;
            if (adjustedSpinNanoseconds > 0 && millisecondsTimeout >= 0 &&
                adjustedSpinNanoseconds > millisecondsTimeout * 1000L)
                {
                // Sanity check to cap spin wait if the standard wait would be smaller.
                adjustedSpinNanoseconds = millisecondsTimeout * 1000L;
                }
            if (adjustedSpinNanoseconds > 0)
                {
                // Spin for an interval (or millisecondsTimeout if it's passed). Using 
                // Stopwatch.Frequency is required for synchronicity between 
                // Stopwatch.GetTimestamp across different cores.
                long start = Stopwatch.GetTimestamp();
                long ticksPerSecond = Stopwatch.Frequency;
                long numberOfTickCountsToSpinFor = adjustedSpinNanoseconds * ticksPerSecond / nanosecondsInSecond;
                long endTicks = start + numberOfTickCountsToSpinFor;

                if ((index = isSetAny(waitHandles)) >= 0)
                    return index;

                int spinsBeforeYield = 0;
                while (Stopwatch.GetTimestamp() < endTicks)
                    {
                    if ((index = isSetAny(waitHandles)) >= 0)
                        return index;

                    spinsBeforeYield++;
                    if (spinsBeforeYield == yieldEveryNthSpin)
                        {
                        Thread.Yield();
                        spinsBeforeYield = 0;
                        }
                    else
                        {
                        Thread.SpinWait(10);
                        }
                    }
                long elapsedTimestamps = Stopwatch.GetTimestamp() - start;
                long elapsedMilliseconds = elapsedTimestamps * 1000 / ticksPerSecond;

                if ((index = isSetAny(waitHandles)) >= 0)
                    return index;

                // On timeout during spinning, this returns the same sentinel WaitHandle.WaitAny
                // uses, so callers handle a single value.
                if (millisecondsTimeout >= 0 && elapsedMilliseconds >= millisecondsTimeout)
                    return WaitHandle.WaitTimeout;

                if (millisecondsTimeout >= 0 && elapsedMilliseconds > 0)
                    millisecondsTimeout -= (int)elapsedMilliseconds;
                }

            // The TaltatiaManualResetEvent did not become signalled during the spinning 
            // phase, so fall back onto the normal WaitHandle.WaitAny.

            if ((index = isSetAny(waitHandles)) >= 0)
                return index;

            // From here on, an index comes from the kernel wait. Its tie-break order is whatever
            // WaitHandle.WaitAny gives, not necessarily this method's lowest-set rule.
            WaitHandle[] handles = waitHandles.Select(w => w.WaitHandleObject).ToArray();

            if ((index = isSetAny(waitHandles)) >= 0)
                return index;

            return WaitHandle.WaitAny(handles, millisecondsTimeout);
            }

        /// <summary>
        /// Free managed resources.
        /// </summary>
        public void Dispose()
            {
            // The flag is raised before the handle is disposed, so spinners and IsSet stop
            // treating the event as usable at once. A thread already blocked on the kernel handle
            // is not woken by this.
            isDisposed = true;
            manualResetEvent?.Dispose();
            }

        #endregion
        }
    }
