/*
 * Runs download jobs one at a time on a single background worker. The next job always comes from
 * the User queue first, then the Proxy queue, then the Background queue. EnqueueAsync gives the
 * caller a task that completes when the job's delegate returns, throws or is cancelled. Each
 * enqueue releases the semaphore once, and each wake of the worker dequeues at most one job. A
 * User job arriving while lower-priority work runs cancels that work's token, and the interrupted
 * job goes back to the tail of its own queue. On shutdown, every job still queued has its task
 * cancelled.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using SyviRo.Loader.CommunicationCore;
using SyviRo.Loader.CommunicationCore.Tcp.Shared;

namespace SyviRo.Loader.CommunicationService
{
    /// <summary>
    /// Single-threaded download queue. Processes work strictly by priority:
    /// User first, then Proxy, then Background.
    /// </summary>
    internal sealed class DownloadQueue : IDisposable
    {
        private readonly ConcurrentQueue<DownloadWorkItem> _userQueue = new ConcurrentQueue<DownloadWorkItem>();
        private readonly ConcurrentQueue<DownloadWorkItem> _proxyQueue = new ConcurrentQueue<DownloadWorkItem>();
        private readonly ConcurrentQueue<DownloadWorkItem> _backgroundQueue = new ConcurrentQueue<DownloadWorkItem>();
        /// <summary>
        /// Counts enqueues the worker has not yet taken. It starts at zero, so the worker sleeps
        /// until the first release.
        /// </summary>
        private readonly SemaphoreSlim _signal = new SemaphoreSlim(0);
        /// <summary>
        /// Linked to the constructor's stop token, so either that token or Dispose ends the worker
        /// loop.
        /// </summary>
        private readonly CancellationTokenSource _shutdownCts;
        private readonly Task _worker;
        private bool _disposed;

        // Cancellation support for lower-priority work
        private CancellationTokenSource _currentItemCts;
        /// <summary>
        /// Holds the priority value of the running job, or -1 between jobs. It is read and written
        /// only under _cancelLock, together with _currentItemCts, which holds that job's token
        /// source.
        /// </summary>
        private int _currentPriority = -1;
        private readonly object _cancelLock = new object();
        /// <summary>
        /// The shared queue is built with CancellationToken.None, so only Dispose stops its worker.
        /// </summary>
        private static readonly Lazy<DownloadQueue> _instance = new Lazy<DownloadQueue>(() => new DownloadQueue(CancellationToken.None));

        /// <summary>
        /// Queue shared by the process until Start creates one tied to the service's stop token.
        /// </summary>
        public static DownloadQueue Instance => _instance.Value;

        public DownloadQueue(CancellationToken stopToken)
        {
            _shutdownCts = CancellationTokenSource.CreateLinkedTokenSource(stopToken);
            _worker = TaltatiaTask.Run(() => RunAsync(_shutdownCts.Token));
        }

        /// <summary>
        /// Enqueues a download job and returns a task with the result.
        /// </summary>
        public Task<T> EnqueueAsync<T>(DownloadPriority priority, Func<CancellationToken, T> work, string description = null)
        {
            if (work == null) throw new ArgumentNullException(nameof(work));
            if (_disposed) throw new ObjectDisposedException(nameof(DownloadQueue));

            // RunContinuationsAsynchronously keeps callers' continuations off the worker thread,
            // so an awaiting caller cannot stall the queue when a result is set.
            var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            var item = new DownloadWorkItem<T>(priority, work, tcs, description);

            EnqueueInternal(priority, item);
            return tcs.Task;
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;

            try
            {
                _shutdownCts.Cancel();
                _signal.Release(); // unblock worker
                // The wait is bounded, so Dispose returns even if the running job does not observe
                // cancellation. Any error from the wait is swallowed by the empty catch.
                _worker?.Wait(TimeSpan.FromSeconds(10));
            }
            catch { }

            _shutdownCts.Dispose();
            _signal.Dispose();
        }

        private void EnqueueInternal(DownloadPriority priority, DownloadWorkItem item)
        {
            switch (priority)
            {
                case DownloadPriority.User:
                    _userQueue.Enqueue(item);
                    break;
                case DownloadPriority.Proxy:
                    _proxyQueue.Enqueue(item);
                    break;
                // Any priority other than User and Proxy lands in the background queue.
                default:
                    _backgroundQueue.Enqueue(item);
                    break;
            }

            // Cancel currently running lower-priority work
            if (priority == DownloadPriority.User)
                TryCancelLowerPriority();

            // One release per enqueued item, requeues included, keeps the semaphore count in step
            // with queued items.
            _signal.Release();
        }

        private void TryCancelLowerPriority()
        {
            lock (_cancelLock)
            {
                // Only a running job whose stored priority value is greater than User's is
                // cancelled, so one User job never interrupts another.
                if (_currentPriority > (int)DownloadPriority.User)
                {
                    TaltatiaTcpShared.Info("DownloadQueue: Cancelling {0} work due to incoming User request.", (DownloadPriority)_currentPriority);
                    _currentItemCts?.Cancel();
                }
            }
        }

        private async Task RunAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    await _signal.WaitAsync(token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                // WaitAsync can succeed just as shutdown begins, for example on the release from
                // Dispose. This check stops the loop before another job is taken.
                if (token.IsCancellationRequested)
                    break;

                DownloadWorkItem item;
                // A wake with nothing to dequeue, such as the extra release from Dispose, is
                // skipped.
                if (!TryDequeue(out item))
                    continue;

                // Create a per-item cancellation token linked to shutdown
                CancellationTokenSource itemCts;
                lock (_cancelLock)
                {
                    // The previous job's source is disposed only here, under the lock.
                    // TryCancelLowerPriority therefore never cancels a source that has been
                    // disposed.
                    _currentItemCts?.Dispose();
                    _currentItemCts = CancellationTokenSource.CreateLinkedTokenSource(token);
                    itemCts = _currentItemCts;
                    _currentPriority = (int)item.Priority;
                }

                bool wasCancelled = false;
                try
                {
                    item.Execute(itemCts.Token);
                }
                catch (OperationCanceledException) when (itemCts.IsCancellationRequested && !token.IsCancellationRequested)
                {
                    // The filter counts a cancellation as preemption only when the job's own
                    // source was cancelled and shutdown was not requested. Cancellations during
                    // shutdown fall to the general handler instead.
                    wasCancelled = true;
                }
                catch (Exception ex)
                {
                    // Execute stores ordinary failures in the task itself. Exceptions reaching
                    // here are cancellations that missed the preemption filter, and the caller's
                    // task is cancelled.
                    TaltatiaTcpShared.Fail("DownloadQueue worker error: {0}", ex);
                    item.Cancel();
                }
                finally
                {
                    // Marks the worker idle, so a User request arriving between jobs triggers no
                    // cancellation.
                    lock (_cancelLock) { _currentPriority = -1; }
                }

                // Re-queue at the same priority if it was cancelled by a higher-priority request
                if (wasCancelled && !item.IsCompleted)
                {
                    TaltatiaTcpShared.Info("DownloadQueue: {0} work cancelled, requeueing.", item.Priority);
                    // The job goes to the tail of its own queue with a fresh release, so queued
                    // User jobs run first. It later restarts from the beginning with a new token.
                    EnqueueInternal(item.Priority, item);
                }
            }

            // Cancel any pending items on shutdown
            CancelPending();
        }

        private bool TryDequeue(out DownloadWorkItem item)
        {
            // A Proxy or Background job runs only when every higher queue is empty at that moment.
            if (_userQueue.TryDequeue(out item)) return true;
            if (_proxyQueue.TryDequeue(out item)) return true;
            if (_backgroundQueue.TryDequeue(out item)) return true;
            item = null;
            return false;
        }

        private void CancelPending()
        {
            while (TryDequeue(out var item))
            {
                item.Cancel();
            }
        }

        private abstract class DownloadWorkItem
        {
            protected DownloadWorkItem(DownloadPriority priority, string description)
            {
                Priority = priority;
                Description = description;
            }

            public DownloadPriority Priority { get; }
            public string Description { get; }
            /// <summary>
            /// Lets the worker skip requeueing a job whose task has already finished.
            /// </summary>
            public abstract bool IsCompleted { get; }
            public abstract void Execute(CancellationToken token);
            public abstract void Cancel();
        }

        private sealed class DownloadWorkItem<T> : DownloadWorkItem
        {
            private readonly Func<CancellationToken, T> _work;
            private readonly TaskCompletionSource<T> _tcs;

            public DownloadWorkItem(DownloadPriority priority, Func<CancellationToken, T> work, TaskCompletionSource<T> tcs, string description)
                : base(priority, description)
            {
                _work = work ?? throw new ArgumentNullException(nameof(work));
                _tcs = tcs ?? throw new ArgumentNullException(nameof(tcs));
            }

            public override bool IsCompleted => _tcs.Task.IsCompleted;

            public override void Execute(CancellationToken token)
            {
                // A token cancelled before the delegate starts is thrown as a preemption, so the
                // job is requeued without running.
                if (token.IsCancellationRequested)
                    throw new OperationCanceledException(token);

                try
                {
                    var result = _work(token);
                    _tcs.TrySetResult(result);
                }
                catch (OperationCanceledException ex)
                {
                    // Rethrowing leaves the task pending, which lets the worker requeue the job.
                    if (!_tcs.Task.IsCompleted)
                        throw; // propagate for re-queue
                    _tcs.TrySetCanceled(ex.CancellationToken);
                }
                catch (Exception ex)
                {
                    _tcs.TrySetException(ex);
                }
            }

            public override void Cancel()
            {
                // Also used at shutdown for every job still queued.
                _tcs.TrySetCanceled();
            }
        }
    }
}
