using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SyviRo.Loader.CommunicationCore;
using SyviRo.Loader.CommunicationCore.Tcp.Shared;
using SyviRo.Utils.Logging;

namespace SyviRo.Utils
{
    /// <summary>
    /// Provider threadu pro AppDomain - zajistuje jednu společnou smyčku čekání na handlech pro všechny providery v daném appdomainu.
    /// 
    /// Obecně platí, že (alespoň by tomu tak mělo být) pro AppDomain existuje jen jedna instance tohoto providera
    /// v rámci daného AppDomainu, tj. je-li tato třída použita ve více AppDomainech, pak v každém je zvlášť a nesdílí 
    /// mezi nimi žádná data (ani není nějak synchronizována).
    /// </summary>
    public sealed class TaltatiaDomainThread : IDisposable
    {
        /// <summary>
        /// Provider domain threadu pro aktuální AppDomain.
        /// </summary>
        public static TaltatiaDomainThread Instance
        {
            get
            {
                ITaltatiaAppDomain curr = TaltatiaAppDomain.CurrentDomain;
                // The instance is stored as domain data under a fixed key, so every caller in this
                // domain shares one provider; the factory runs only when no object is stored yet.
                TaltatiaDomainThread instance = curr.GetDataObject<TaltatiaDomainThread>("TaltatiaDomainThread", () => new TaltatiaDomainThread());
                return instance;
            }
        }

        /// <summary>
        /// Zaregistrované thready pro DomainThread (jde o thready různých obsluh daného appdomainu)
        /// </summary>
        private ConcurrentDictionary<Thread, string> registeredThreads = new ConcurrentDictionary<Thread, string>();

        /// <summary>
        /// Vlákno providera v aktuálním AppDomainu (ve statických instancích pro jednotlivé AppDomainy).
        /// </summary>
        private TaltatiaThread mainThread = null;

        /// <summary>
        /// Priorita threadu ve kterém běží provider handlů.
        /// </summary>
        private ThreadPriority mainThreadPriority = ThreadPriority.Lowest;

        /// <summary>
        /// Flag - vlákno má běžet (je false, provoz je třeba u dokončit a vlákno může skončit v co nejkratším čase)
        /// </summary>
        private volatile bool mainThreadLoop = false;

        /// <summary>
        /// Event pro nastavení signálu, že hlavní thread skončil.
        /// </summary>
        private ManualResetEvent mainThreadExited = new ManualResetEvent(false);

        /// <summary>
        /// Signálový event, kterým se budí vlákno, když se nemá vždy dočkat nejbližšího časového intervalu (tj. 
        /// předčasné probuzení ze spánku kvůli registracím nových handlů)
        /// </summary>
        private AutoResetEvent mainThreadWakeUp = new AutoResetEvent(false);

        /// <summary>
        /// Generace oživení smyčky - zvýší se, když se dobíhající vlákno znovu oživí místo založení nového.
        /// </summary>
        private int resurrectGeneration = 0;

        /// <summary>
        /// Položky zaregistrované do wait handlů.
        /// </summary>
        private readonly Dictionary<WaitHandle, TaltatiaDomainThreadItem> waitHandles = new Dictionary<WaitHandle, TaltatiaDomainThreadItem>();

        /// <summary>
        /// Položky zaregistrované do timeru.
        /// </summary>
        private readonly Dictionary<int, TaltatiaDomainThreadItem> timerHandles = new Dictionary<int, TaltatiaDomainThreadItem>();

        /// <summary>
        /// Objekt pro zajištění synchronizace v rámci instance providera.
        /// </summary>
        private readonly Lock padlock = new Lock();

        /// <summary>
        /// Identifikátor counteru registrací do timeru.
        /// </summary>
        private volatile int timerIdCounter = 0;

        /// <summary>
        /// Čas uběhlý od posledního nastavení timeru
        /// </summary>
        private int elapsedWait = 0;

        /// <summary>
        /// Instance již byla uvolněna.
        /// </summary>
        private volatile bool disposed = false;

        /// <summary>
        /// Akce pro uvolnění instance z finalizeru.
        /// </summary>
        private Action<bool> disposeAction = null;

        /// <summary>
        /// Výchozí konstruktor providera.
        /// </summary>
        public TaltatiaDomainThread()
        {
            // Holding Dispose in a field lets the finalizer hand it off exactly once: myDispose
            // clears the field before scheduling it, so a second finalizer pass finds null and
            // does nothing.
            disposeAction = Dispose;
        }

        /// <summary>
        /// Finalizer – zajistí uvolnění instance v samostatném vlákně.
        /// </summary>
        ~TaltatiaDomainThread()
        {
            if (!disposed)
                myDispose();
        }

        /// <summary>
        /// Disposes the instance in separate thread
        /// </summary>
        [SecurityCritical]
        private void myDispose()
        {
            try
            {
                Action<bool> da = disposeAction;
                if (da != null)
                {
                    disposeAction = null;
                    // The dispose runs on a pool task rather than on the finalizer thread, because
                    // stopThread can wait up to about 300 seconds for the loop to exit.
                    Task.Run(() => da(false));
                }
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch
            {
                //just for sure - exception on finalization
            }
        }

        /// <summary>
        /// Uvede do provozu vlákno providera (pokud je to třeba - pokud existuje již funkční vlákno (v poli threadů), tak se spustí toto.
        /// </summary>
        private void startThread()
        {
            using (Lock.Scope _ = padlock.EnterScope())
            {
                //Loop not finished yet, thread has not exited - we restore it again
                if (mainThread != null && !mainThreadLoop && mainThread.IsAlive && !(mainThreadExited?.WaitOne(0) ?? true))
                {
                    resurrectGeneration++;
                    mainThreadLoop = true;
                    mainThreadWakeUp?.Set();
                    return;
                }

                // A dead thread, or one that stopped and already signalled exit, is dropped so a
                // fresh thread is built below.
                if (mainThread != null && (!mainThread.IsAlive || (!mainThreadLoop && (mainThreadExited?.WaitOne(0) ?? false))))
                {
                    mainThread = null;
                }

                if (mainThread == null)
                {
                    mainThread = new TaltatiaThread(
                        threadBody,
                        TaltatiaAppDomain.CurrentDomain.FriendlyName + " TaltatiaDomainThread",
                        false)
                    {
                        IsBackground = true,
                        Priority = mainThreadPriority
                    };

                    // The loop flag and the reset exit event must be set before Start, otherwise
                    // the new thread could read a false flag and leave at once.
                    mainThreadLoop = true;
                    mainThreadExited?.Reset();
                    try
                    {
                        mainThread.Start();
                    }
                    catch (Exception ex)
                    {
                        // On a failed start the state is rolled back so the next call tries again,
                        // and the error still reaches the caller.
                        mainThread = null;
                        mainThreadLoop = false;
                        writeWindowsLog("TaltatiaDomainThread start failed\r\n" + ex, EventLogEntryType.Error);
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Tělo vlákna providera. Ve smyčce počká WaitAny na jeden ze zaregistrovaných handlů, wakeUpEvent nebo timeout.
        /// Musí signalizovat hlavní vlákno, že se vlákno zrušilo.
        /// </summary>
        [SecurityCritical]
        private void threadBody()
        {
            bool normalEnd = true;

            bool exitEventSet = false;

            int resurrectGenerationCopy;
            using (Lock.Scope _ = padlock.EnterScope())
            {
                // The generation is copied at start; if it differs at exit, a revival happened
                // while this thread was ending and the thread must hand over instead of stopping.
                resurrectGenerationCopy = resurrectGeneration;
            }

            using (TaltatiaDomainRegisteredThreadBody registered = new TaltatiaDomainRegisteredThreadBody("DomainThread"))
            {
                try
                {
                    while (mainThreadLoop)
                    {
                        List<TaltatiaDomainThreadItem> itemsList;
                        WaitHandle[] waitHandles;
                        int index;
                        using (Lock.Scope _ = padlock.EnterScope())
                        {
                            // Only the thread currently stored as mainThread may run the loop; a
                            // replaced thread leaves without touching shared state, so two loops
                            // never dispatch at once.
                            if (mainThread != null && Thread.CurrentThread != mainThread.Thread)
                            {
                                normalEnd = false;
                                return;
                            }

                            int cnt = this.waitHandles.Count;
                            itemsList = new List<TaltatiaDomainThreadItem>(cnt + 1);
                            foreach (KeyValuePair<WaitHandle, TaltatiaDomainThreadItem> pair in this.waitHandles)
                            {
                                TaltatiaDomainThreadItem itm = pair.Value;
                                itemsList.Add(itm);
                            }

                            // Slot 0 is always the wake-up event, so handle N in the array matches
                            // itemsList[N - 1]. The snapshot is taken under the lock, so
                            // registrations made during the wait take effect only after the next
                            // wake-up.
                            waitHandles = new WaitHandle[this.waitHandles.Count + 1];
                            waitHandles[0] = mainThreadWakeUp; //zarážka pro vyvolání doběhu
                            Array.Copy(this.waitHandles.Keys.ToArray(), 0, waitHandles, 1, this.waitHandles.Count);
                        }

                        // Time spent in handlers counts toward the one-second tick, so a busy
                        // stream of signals cannot starve the timers; for example 700 ms of
                        // waiting plus 400 ms of handler work skips the wait and fires the timer.
                        if (elapsedWait >= 1000)
                        {
                            index = WaitHandle.WaitTimeout;
                        }
                        else
                        {
                            long start = TaltatiaStopwatch.CurrentTicks;
                            index = WaitHandle.WaitAny(waitHandles, 1000);
                            long ticks = TaltatiaStopwatch.GetElapsedMilliseconds(start);
                            elapsedWait += (int)ticks;
                        }

                        if (index == 0) // 0 - oznámení pokračovat dál - pokračovat ve while cyklu - nic se nesignalizuje
                        {
                            // just a time interval
                        }
                        else if (index == WaitHandle.WaitTimeout) // vypršel timout - uplynula 1 vteřina - proto calback - timer
                        {
                            // The counter resets on every tick even if more than 1000 ms went by,
                            // so a late tick is not caught up; timer items count ticks, not
                            // elapsed time.
                            elapsedWait = 0;

                            using (Lock.Scope _ = padlock.EnterScope())
                            {
                                int cnt = timerHandles.Count;
                                itemsList = new List<TaltatiaDomainThreadItem>(cnt + 1);
                                foreach (KeyValuePair<int, TaltatiaDomainThreadItem> pair in timerHandles)
                                {
                                    TaltatiaDomainThreadItem itm = pair.Value;
                                    itemsList.Add(itm);
                                }
                            }

                            for (int i = 0; i < itemsList.Count; i++)
                            {
                                try
                                {
                                    // Each item counts ticks; with an interval of 5 the action
                                    // runs on every fifth tick, that is about every 5 seconds.
                                    itemsList[i].Timer();
                                }
                                catch (ObjectDisposedException)
                                {
                                    LogManager.Log(this, LogMessageLevel.Info, LogMessageType.Threading, "DomainThread signal1 - ObjectDisposed");
                                    LogManager.Flush();
                                    // These returns leave normalEnd true, so the finally block
                                    // still decides whether to restart or to signal exit.
                                    return;
                                }
                                catch (AppDomainUnloadedException)
                                {
                                    LogManager.Log(this, LogMessageLevel.Info, LogMessageType.Threading, "DomainThread signal1 - AppDomainUnloaded");
                                    LogManager.Flush();
                                    return;
                                }
                                catch (ThreadAbortException tae)
                                {
                                    LogManager.Log(this, LogMessageLevel.Info, LogMessageType.Threading, "ThreadAbort signal1 - {0}\r\n{1}", tae.Message, new StackTrace(true));
                                    LogManager.Flush();
                                    return;
                                }
                                catch (Exception ex)
                                {
                                    LogManager.Log(this, LogMessageLevel.Exception, LogMessageType.Threading, "{0}", ex);
                                }

                                using (Lock.Scope _ = padlock.EnterScope())
                                {
                                    // Zpanikaření vlákna - nezastavilo se ihned při mainThreadLoop = false
                                    if (mainThread != null && Thread.CurrentThread != mainThread.Thread)
                                    {
                                        normalEnd = false;
                                        return;
                                    }
                                }
                            }
                        }
                        else //signum - vyvolaný index v poli handlů
                        {
                            // The index matches the snapshot taken before the wait, so it stays
                            // valid even if the dictionary has changed since.
                            if (index < 0 || index > itemsList.Count)
                                continue;

                            try
                            {
                                long start = TaltatiaStopwatch.CurrentTicks;
                                itemsList[index - 1].Invoke();
                                long ticks = TaltatiaStopwatch.GetElapsedMilliseconds(start);
                                elapsedWait += (int)ticks;
                            }
                            catch (ObjectDisposedException)
                            {
                                LogManager.Log(this, LogMessageLevel.Info, LogMessageType.Threading, "DomainThread signal2 - ObjectDisposed");
                            }
                            catch (AppDomainUnloadedException)
                            {
                                LogManager.Log(this, LogMessageLevel.Info, LogMessageType.Threading, "DomainThread signal2 - AppDomainUnloaded");
                            }
                            catch (ThreadAbortException e)
                            {
                                LogManager.Log(this, LogMessageLevel.Info, LogMessageType.Threading, "ThreadAbort signal2 - {0}\r\n{1}", e.Message, new StackTrace(true));
                                LogManager.Flush();
                                return;
                            }
                            catch (Exception ex)
                            {
                                LogManager.Log(this, LogMessageLevel.Exception, LogMessageType.Threading, "{0}", ex);
                            }

                            using (Lock.Scope _ = padlock.EnterScope())
                            {
                                // Zpanikaření vlákna - nezastavilo se ihned při mainThreadLoop = false
                                if (mainThread != null && Thread.CurrentThread != mainThread.Thread)
                                {
                                    normalEnd = false;
                                    return;
                                }
                            }
                        }
                    }

                    // Reached only when the loop flag turned false; the finally block uses this to
                    // tell a normal end from an exception.
                    exitEventSet = true;
                }
                catch (ObjectDisposedException)
                {
                    LogManager.Log(this, LogMessageLevel.Info, LogMessageType.Threading, "DomainThread - ObjectDisposed");
                }
                catch (AppDomainUnloadedException)
                {
                    LogManager.Log(this, LogMessageLevel.Info, LogMessageType.Threading, "DomainThread - AppDomainUnloaded");
                }
                catch (ThreadAbortException e)
                {
                    LogManager.Log(this, LogMessageLevel.Info, LogMessageType.Threading, "DomainThread - ThreadAbort signal - {0}\r\n{1}", e.Message, new StackTrace(true));
                    LogManager.Flush();
                }
                catch (Exception ex)
                {
                    LogManager.Log(this, LogMessageLevel.Exception, LogMessageType.Threading, "{0}", ex);
                    LogManager.Flush();
                }
                finally
                {
                    if (normalEnd)
                    {
                        bool signalLoss = false;
                        using (Lock.Scope _ = padlock.EnterScope())
                        {
                            // Only the current owner thread, or any thread once mainThread is
                            // cleared, may restart the loop or set the exit event; a replaced
                            // thread must not signal exit for its successor.
                            if (mainThread == null || Thread.CurrentThread == mainThread.Thread)
                            {
                                // The lock is reentrant, so calling startThread here is allowed. A
                                // restart happens only if the loop is still wanted and something
                                // is registered.
                                if ((exitEventSet || resurrectGenerationCopy != resurrectGeneration) &&
                                    mainThreadLoop && !disposed && (waitHandles.Count > 0 || timerHandles.Count > 0))
                                {
                                    mainThread = null;
                                    startThread();
                                }
                                else
                                {
                                    mainThreadLoop = false;
                                    mainThreadExited?.Set();
                                    // Ending while registrations remain means no thread will serve
                                    // them until CheckThread or a new Register starts one, so this
                                    // case is logged.
                                    signalLoss = !disposed && (waitHandles.Count > 0 || timerHandles.Count > 0);
                                }
                            }
                        }

                        if (signalLoss)
                        {
                            LogManager.Log(this, LogMessageLevel.Warning, LogMessageType.Threading, "DomainThread - konec bez předání štafety, ve slovnících zbývají registrace");
                            writeWindowsLog("TaltatiaDomainThread - konec bez předání štafety, ve slovnících zbývají registrace", EventLogEntryType.Warning);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Pokud není zaregistrován žádný handle ani timer, vypne smyčku a zastaví vlákno.
        /// </summary>
        private void testStopThread()
        {
            bool result;
            using (Lock.Scope _ = padlock.EnterScope())
            {
                result = waitHandles.Count == 0 && timerHandles.Count == 0;
                if (result)
                {
                    mainThreadLoop = false;
                    mainThreadWakeUp?.Set();
                }
            }

            // stopThread rechecks the counts under its own lock, so a registration made between
            // the two locks keeps the thread running.
            if (result)
                stopThread(false);
        }

        /// <summary>
        /// Zastavení threadu providera, pokud běží. Z cizího threadu se čeká na skončení threadu,
        /// z vlastního threadu providera se nečeká.
        /// </summary>
        private void stopThread(bool clearHandles)
        {
            using (Lock.Scope _ = padlock.EnterScope())
            {
                if (!clearHandles && (waitHandles.Count != 0 || timerHandles.Count != 0))
                    return;

                mainThreadLoop = false;
                mainThreadWakeUp?.Set();
            }

            // Waiting is skipped on the provider's own thread, since it cannot wait for its own
            // exit.
            if (mainThread != null && Thread.CurrentThread != mainThread.Thread)
            {
                int maxIterationsCount = 0;
                // This waits at most about 300 seconds, waking the loop again each second; a
                // revival during the wait ends it at once, and the thread is left to the revived
                // loop.
                while (!mainThreadExited.WaitOne(1000))
                {
                    if (mainThreadLoop)
                        return;

                    mainThreadWakeUp?.Set();
                    maxIterationsCount++;
                    if (maxIterationsCount >= 300)
                    {
                        break;
                    }
                }
            }

            using (Lock.Scope _ = padlock.EnterScope())
            {
                // Zpanikaření vlákna - nezastavilo se
                if (mainThreadLoop)
                    return;

                if (clearHandles)
                {
                    timerHandles.Clear();
                    waitHandles.Clear();
                }

                mainThreadWakeUp?.Reset();
                mainThread = null;
                mainThreadExited?.Set();
            }
        }

        /// <summary>
        /// Priorita vlákna providera.
        /// </summary>
        public ThreadPriority MainThreadPriority
        {
            get => mainThreadPriority;
            set
            {
                mainThreadPriority = value;
                // The new priority is applied to a running thread as well as to future ones.
                if (mainThread != null)
                    mainThread.Priority = mainThreadPriority;
            }
        }

        /// <summary>
        /// Ujistí se, že je v chodu vlákno providera, pokud ne, tak ho spustí a případně to zaloguje jako warning.
        /// </summary>
        public void CheckThread()
        {
            if (disposed)
                return;

            bool unexpectedCrash = false;
            using (Lock.Scope _ = padlock.EnterScope())
            {
                if ((!mainThreadLoop || mainThread == null || !mainThread.IsAlive) &&
                    (waitHandles.Count > 0 || timerHandles.Count > 0))
                {
                    // It counts as a crash only when the loop flag is still set but the thread is
                    // dead; a normal stop with registrations left is restarted without a warning.
                    unexpectedCrash = mainThreadLoop && mainThread != null && !mainThread.IsAlive;
                    startThread();
                }
            }

            if (unexpectedCrash)
                writeWindowsLog("TaltatiaDomainThread - vlákno bylo mrtvé se zapnutou smyčkou, spuštěno nové", EventLogEntryType.Warning);
        }

        /// <summary>
        /// Zaloguje do Windows application logu akci providera.
        /// </summary>
        /// <param name="message">Zpráva k zalogování.</param>
        /// <param name="logType">Typ logování providera.</param>
        private static void writeWindowsLog(string message, EventLogEntryType logType)
        {
            try
            {
                WindowsLog.WriteServerWindowsApplicationLog(TaltatiaAppDomain.CurrentDomain.FriendlyName + ": " + message, logType, 1113, "TALTATIA Server", "Application");
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Provede odvázání threadu providera od instance aktuálního AppDomenu a provede nové spuštění pomocí startThread, pokud je k tomu důvod.
        /// </summary>
        public void ReleaseThread()
        {
            using (Lock.Scope _ = padlock.EnterScope())
            {
                // Only the provider's own thread, usually from inside a callback, may give up its
                // role; then CheckThread starts a replacement if registrations remain, and the old
                // thread leaves the loop through the owner check.
                if (mainThread != null && Thread.CurrentThread != mainThread.Thread)
                    throw new ApplicationException("ReleaseThread Error - CurrentThread is not TaltatiaDomainThread.Thread");

                mainThread = null;
                CheckThread();
            }
        }

        /// <summary>
        /// Registrace položky do waitHandles.
        /// </summary>
        /// <param name="waitHandle"></param>
        /// <param name="action"></param>
        /// <param name="actionObjectArg"></param>
        public void Register(WaitHandle waitHandle, Action<WaitHandle, int, object> action, object actionObjectArg)
        {
            if (waitHandle == null)
                throw new ArgumentException("waitHandle is null");

            if (action == null)
                throw new ArgumentException("action is null");

            if (disposed)
                return;

            startThread();

            TaltatiaDomainThreadItem item = new TaltatiaDomainThreadItem(action, waitHandle, actionObjectArg);

            using (Lock.Scope _ = padlock.EnterScope())
            {
                // Dictionary.Add throws when the handle is already registered; one handle holds
                // one item.
                waitHandles.Add(waitHandle, item);
                mainThreadWakeUp?.Set();

                // Register calls startThread first, but the loop may have stopped before the add,
                // so the check is repeated under the lock after the add.
                if (!mainThreadLoop)
                    startThread();
            }
        }

        /// <summary>
        /// Odregistrace položky z waitHandles.
        /// </summary>
        /// <param name="waitHandle"></param>
        public void UnRegister(WaitHandle waitHandle)
        {
            if (waitHandle == null)
                throw new ArgumentException("waitHandle is null");

            if (disposed)
                return;

            using (Lock.Scope _ = padlock.EnterScope())
            {
                waitHandles.Remove(waitHandle);
                mainThreadWakeUp?.Set();
            }

            testStopThread();
        }

        /// <summary>
        /// Registrace timer callbacku.
        /// </summary>
        /// <param name="secondsInterval">Interval v sekundách.</param>
        /// <param name="action">Akce s handlem.</param>
        /// <param name="actionObjectArg">Parametr dodaný do akce.</param>
        /// <returns>Handle registrace do timeru.</returns>
        public int Register(int secondsInterval, Action<WaitHandle, int, object> action, object actionObjectArg)
        {
            if (action == null)
                throw new ArgumentException("action is null");

            if (secondsInterval <= 0)
                throw new ArgumentException("secondsInterval");

            if (disposed)
                return -1;

            startThread();

            // Ids are 1, 2, 3 and so on per instance; -1 is returned only after dispose, so
            // callers can tell a refused registration.
            int cnt = Interlocked.Increment(ref timerIdCounter);

            TaltatiaDomainThreadItem item = new TaltatiaDomainThreadItem(action, actionObjectArg, secondsInterval, cnt);

            using (Lock.Scope _ = padlock.EnterScope())
            {
                timerHandles.Add(cnt, item);
                mainThreadWakeUp?.Set();

                if (!mainThreadLoop)
                    startThread();

                return cnt;
            }
        }

        /// <summary>
        /// Registrace timer callbacku.
        /// </summary>
        public int Register(int secondsInterval, ITaltatiaDomainThreadTimerConsumer timerConsumer)
        {
            if (timerConsumer == null)
                throw new ArgumentException("timerConsumer is null");

            if (secondsInterval <= 0)
                throw new ArgumentException("secondsInterval");

            if (disposed)
                return -1;

            startThread();

            int cnt = Interlocked.Increment(ref timerIdCounter);

            TaltatiaDomainThreadItem item = new TaltatiaDomainThreadItem(timerConsumer, secondsInterval, cnt);

            using (Lock.Scope _ = padlock.EnterScope())
            {
                timerHandles.Add(cnt, item);
                mainThreadWakeUp?.Set();

                if (!mainThreadLoop)
                    startThread();

                return cnt;
            }
        }

        /// <summary>
        /// Odregistrace timer callbacku.
        /// </summary>
        /// <param name="timerId">Handle registrace do timeru.</param>
        public void UnRegister(int timerId)
        {
            if (disposed)
                return;

            using (Lock.Scope _ = padlock.EnterScope())
            {
                timerHandles.Remove(timerId);
            }

            testStopThread();
        }

        /// <summary>
        /// Registrace vlastního caller threadu pro DomainThread (což je thread různých obsluh appdomainu)
        /// </summary>
        /// <param name="name">Jméno threadu</param>
        /// <returns></returns>
        public static string RegisterCurrentThread(string name)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentException("name is null or empty");

            string ret;
            // The previous name is returned so the caller can pass it back to
            // UnRegisterCurrentThread, which makes nested registrations on one thread restore the
            // outer name.
            Instance.registeredThreads.TryGetValue(Thread.CurrentThread, out ret);
            Instance.registeredThreads[Thread.CurrentThread] = name;
            return ret;
        }

        /// <summary>
        /// Odregistrace vlastního caller threadu pro DomainThread (což je thread různých obsluh appdomainu)
        /// </summary>
        /// <param name="oldName">Jméno předchozího threadu, bylo-li něco zaregistrováno (nikoliv, pokud řídíme vlastní registraci)</param>
        /// <returns></returns>
        public static bool UnRegisterCurrentThread(string oldName)
        {
            bool ret = Instance.registeredThreads.TryRemove(Thread.CurrentThread, out string removed);
            if (!string.IsNullOrEmpty(oldName))
            {
                Instance.registeredThreads[Thread.CurrentThread] = oldName;
            }

            return ret;
        }

        /// <summary>
        /// Spuštění cyklu sběru threadů a vypsání jejich stack tracu.
        /// </summary>
        /// <returns></returns>
        public static string GetDomainThreadStackTracesString()
        {
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<Thread, string> kvp in Instance.registeredThreads)
            {
                sb.AppendFormat("======== {0} / {1} ======== BeginStackTrace\r\n", kvp.Value, kvp.Key.Name);
                // Stack traces are taken of other live threads; entries can change during the loop
                // because the dictionary is concurrent.
                sb.AppendLine(TaltatiaStackTrace.GetStackTraceString(kvp.Key));
                sb.AppendFormat("======== {0} / {1} ======== EndStackTrace\r\n", kvp.Value, kvp.Key.Name);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Dispose the instance (part of IDispose).
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose the instance - allows get rid of instance.
        /// </summary>
        /// <param name="disposing">"true" when is called from Dispose (part of IDispose), false if called from finalizer.</param>
        public void Dispose(bool disposing)
        {
            if (disposed)
                return;

            disposed = true;
            disposeAction = null;
            try
            {
                // true clears all registrations, so the thread stops even when handles remain.
                stopThread(true);

                try
                {
                    TaltatiaSimpleThreadPool.Instance.Stop();
                    TaltatiaTimer.StopAll();
                }
                catch (ThreadAbortException)
                {
                    throw;
                }
                catch
                {
                    //intentionally left for finalization cases
                }

                //walk through threads and interrupt until thread is done - just for sure
                Thread[] keys = Instance.registeredThreads.Keys.ToArray();
                foreach (Thread key in keys)
                {
                    try
                    {
                        const System.Threading.ThreadState MaskForStop = System.Threading.ThreadState.StopRequested | System.Threading.ThreadState.Unstarted | System.Threading.ThreadState.Stopped | System.Threading.ThreadState.AbortRequested | System.Threading.ThreadState.Aborted;
                        // Only threads that are running or blocked are interrupted; the mask skips
                        // threads that are stopped, not started, or already stopping.
                        if ((key.ThreadState & MaskForStop) == 0)
                        {
                            key.Interrupt();
                        }
                    }
                    catch (ThreadAbortException)
                    {
                        throw;
                    }
                    catch
                    {
                        //intentionally left
                    }
                }

                // The events are disposed last and the fields set to null; the null-conditional
                // calls elsewhere depend on this.
                mainThreadExited?.Dispose();
                mainThreadExited = null;
                mainThreadWakeUp?.Dispose();
                mainThreadWakeUp = null;
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch
            {
                //intentionally left
            }
        }
    }
}
