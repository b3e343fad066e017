/*
 * Queues a seven-argument callback on the .NET thread pool and runs it inside the
 * TaltatiaAppDomain that was current when Start was called. A single volatile flag, set by Stop,
 * makes later Start calls log a failure and return; work already queued still runs.
 */
using System;
using System.Threading;

namespace SyviRo.Loader.CommunicationCore.Tcp.Shared
{
    /// <summary>
    /// Runs handlers off the socket reader on the .NET thread pool, inside the domain context of
    /// the caller. After Stop no new work is started.
    /// </summary>
    public class TaltatiaSimpleThreadPool
    {
        public static TaltatiaSimpleThreadPool Instance => TaltatiaAppDomain.CurrentDomain.GetSimpleThreadPool();

        private volatile bool stopped;

        public void Start(string name, Action<object, object, object, object, object, object, object> callback,
            object arg1, object arg2, object arg3, object arg4, object arg5, object arg6, object arg7)
        {
            if (stopped)
            {
                TaltatiaTcpShared.Fail("TaltatiaSimpleThreadPool.Start {0} after Stop", name);
                return;
            }
            // Read on the calling thread so that the queued work enters the caller's domain, not
            // whatever the pool thread has.
            var domain = TaltatiaAppDomain.CurrentDomain;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                using (TaltatiaThreadDomainContext.Create(domain))
                {
                    // Exceptions are caught and logged here; one escaping a thread-pool work item
                    // would end the process.
                    try
                    {
                        callback(arg1, arg2, arg3, arg4, arg5, arg6, arg7);
                    }
                    catch (Exception ex)
                    {
                        TaltatiaTcpShared.Fail("TaltatiaSimpleThreadPool {0} error:\r\n{1}", name, ex);
                    }
                }
            });
        }

        public void Stop()
        {
            stopped = true;
        }
    }
}
