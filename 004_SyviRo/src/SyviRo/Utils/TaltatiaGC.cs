using System;
using System.Runtime;
using System.Threading;
using SyviRo.Utils.Logging;

namespace SyviRo.Utils
{
    /// <summary>
    /// TaltatiaGC provides helper methods for garbage collection and for handling out of memory situations of the server.
    /// </summary>
    public static class TaltatiaGC
    {
        /// <summary>
        /// Collects garbage.
        /// </summary>
        public static void Collect()
        {
            // The second collection frees objects whose finalizers ran in between.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
        }

        /// <summary>
        /// Does nothing; kept for compatibility.
        /// </summary>
        public static void PreventServerOOM()
        {
        }

        /// <summary>
        /// Handles server OOM situation - collects garbage and logs the occurrence.
        /// </summary>
        /// <param name="ex">The exception that occurred.</param>
        /// <param name="sourceInfo">Information about the source - typically "StageAssemblyLoader.ReadThread - ThreadId:" + Thread.CurrentThread.GetHashCode()</param>
        public static void HandleServerOOM(Exception ex, string sourceInfo)
        {
            try
            {
                // Collecting first may free enough memory for the logging below to succeed.
                Collect();

                LogManager.Log(null, LogMessageLevel.Exception, LogMessageType.Threading, "HandleServerOOM occurred");
                LogManager.Log(null, LogMessageLevel.Exception, LogMessageType.Threading, "HandleServerOOM occurred - details: {0}\r\n{1}", sourceInfo, ex);
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch
            {
                //Silence
            }
        }



        /// <summary>
        /// Zajistí dočasně batch GC (pokud není ServerGC) během sebrání odpadků, poté vyvolá zadanou akci.
        /// </summary>
        /// <param name="actionAfterCollect">Akce vyvolaná až po dokončení GC</param>
        public static void BatchCollect(Action actionAfterCollect = null)
        {
            GCLatencyMode curr = GCSettings.LatencyMode;
            try
            {
                if (!GCSettings.IsServerGC)
                {
                    // Batch mode is used only for the forced collection; after it the mode is set
                    // to LowLatency while the action runs, and the finally block restores the
                    // saved mode. Under server GC the mode is never changed.
                    GCSettings.LatencyMode = GCLatencyMode.Batch;
                    GC.Collect();
                    GC.WaitForFullGCComplete();
                    GCSettings.LatencyMode = GCLatencyMode.LowLatency;
                }

                actionAfterCollect?.Invoke();
            }
            finally
            {
                if (!GCSettings.IsServerGC)
                {
                    GCSettings.LatencyMode = curr;
                }
            }
        }

    }
}
