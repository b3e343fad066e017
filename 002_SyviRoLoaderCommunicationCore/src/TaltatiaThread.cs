/*
 * Runs a delegate on a new thread inside the domain that was current when the wrapper was built,
 * and keeps the thread listed in that domain only while the delegate runs. The constructor
 * captures the domain on the creating thread. On the new thread, run opens the domain context,
 * adds the thread, calls the delegate and removes the thread in a finally block. The other members
 * forward to the wrapped Thread or to the current thread.
 */
using System;
using System.Globalization;
using System.Threading;

namespace SyviRo.Loader.CommunicationCore
{
    /// <summary>
    /// A thread that runs in the domain of its creator (<see cref="TaltatiaThreadDomainContext" />)
    /// and is registered in that domain while it runs, plus the static helpers over the current
    /// thread.
    /// </summary>
    public class TaltatiaThread
    {
        private readonly ITaltatiaAppDomain domain;
        private readonly ThreadStart start;
        private readonly ParameterizedThreadStart parameterizedStart;

        public Thread Thread { get; }

        public TaltatiaThread(ThreadStart start, string name, bool isDomainThread = false)
        {
            // Read here on the creating thread, not in run, so the new thread joins its creator's
            // domain rather than whatever domain would be current on it.
            domain = TaltatiaAppDomain.CurrentDomain;
            this.start = start;
            // Both constructors hand run to the Thread, and run matches ParameterizedThreadStart,
            // so either kind of delegate starts through Thread.Start(object).
            Thread = new Thread(run) { Name = name };
        }

        public TaltatiaThread(ParameterizedThreadStart start, string name, bool isDomainThread = false)
        {
            domain = TaltatiaAppDomain.CurrentDomain;
            parameterizedStart = start;
            Thread = new Thread(run) { Name = name };
        }

        private void run(object arg)
        {
            using (TaltatiaThreadDomainContext.Create(domain))
            {
                // Registered inside the context and removed in finally, so the domain stops
                // listing the thread even when the delegate throws.
                domain.AddThread(Thread);
                try
                {
                    if (parameterizedStart != null)
                        parameterizedStart(arg);
                    else
                        start();
                }
                finally
                {
                    domain.RemoveThread(Thread);
                }
            }
        }

        public bool IsBackground { get => Thread.IsBackground; set => Thread.IsBackground = value; }
        public ThreadPriority Priority { get => Thread.Priority; set => Thread.Priority = value; }
        public bool IsAlive => Thread.IsAlive;
        public string Name => Thread.Name;

        /// <summary>
        /// Passes null as the argument, and a ThreadStart delegate never sees it.
        /// </summary>
        public void Start() => Thread.Start(null);
        public void Start(object arg) => Thread.Start(arg);
        public void Join() => Thread.Join();
        public bool Join(int millisecondsTimeout) => Thread.Join(millisecondsTimeout);
        public void SetApartmentState(ApartmentState state) => Thread.SetApartmentState(state);
        public void SetApartmentStateSTA() => Thread.SetApartmentState(ApartmentState.STA);

        public static void Sleep(int millisecondsTimeout) => Thread.Sleep(millisecondsTimeout);
        public static CultureInfo CurrentCulture { get => Thread.CurrentThread.CurrentCulture; set => Thread.CurrentThread.CurrentCulture = value; }
        public static CultureInfo CurrentUICulture { get => Thread.CurrentThread.CurrentUICulture; set => Thread.CurrentThread.CurrentUICulture = value; }
        /// <summary>
        /// True for every apartment state other than STA, so an unset or unknown apartment counts
        /// as MTA.
        /// </summary>
        public static bool IsCurrentThreadMTA => Thread.CurrentThread.GetApartmentState() != ApartmentState.STA;
        public static ThreadPriority CurrentThreadPriority => Thread.CurrentThread.Priority;
        public static bool CurrentThreadIsBackground => Thread.CurrentThread.IsBackground;
        public static int CurrentManagedThreadId => Environment.CurrentManagedThreadId;
    }
}
