/*
 * Runs a delegate on a single-threaded-apartment thread and blocks until it finishes. When the
 * caller is MTA, a new STA thread takes the caller's priority and background flag, and is started
 * and joined. Any exception it raised is rethrown on the caller, wrapped in ApplicationException.
 * Otherwise the delegate runs inline on the current thread.
 */
using SyviRo.Loader.CommunicationCore;
using System;
using System.Threading;

namespace SyviRo.Utils
{
    public static class TaltatiaStaThread
    {
        public static void Run(ThreadStart threadStart)
        {
            // The adapter ignores its argument, so the parameterless delegate runs with null
            // passed through.
            Run(arg => threadStart.Invoke(), null);
        }

        public static void Run(
            ParameterizedThreadStart threadStart,
            object arg = null)
        {
            if (TaltatiaThread.IsCurrentThreadMTA)
            {
                Exception thrownException = null;
                TaltatiaThread thread = new TaltatiaThread(
                    arg =>
                    {
                        try
                        {
                            threadStart(arg);
                        }
                        catch (Exception ex)
                        {
                            thrownException = ex;
                        }
                    },
                    Thread.CurrentThread.Name + " - STA Thread",
                    false);
                thread.SetApartmentStateSTA();
                thread.Priority = TaltatiaThread.CurrentThreadPriority;
                thread.IsBackground = TaltatiaThread.CurrentThreadIsBackground;
                thread.Start(arg);
                thread.Join();
                if (thrownException != null)
                {
                    throw new ApplicationException("STA Thread Error: " + thrownException.Message, thrownException);
                }
            }
            else
            {
                threadStart(arg);
            }
        }
    }
}
