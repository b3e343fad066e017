using System.Collections.Concurrent;
using System.Diagnostics;

namespace SyviRo.Utils;

/// <summary>
/// Manages background ensuring of object pools to maintain minimum available objects.
/// </summary>
internal static class TaltatiaObjectPoolManager {
    // Milliseconds of work before yielding with a delay.
    private const int MillisecondsBeforeDelay = 10;

    [TaltatiaStaticConstantOK]
    private static Task<bool> workerTask = null!;
    [TaltatiaStaticConstantOK]
    private static readonly object padlock = new();
    [TaltatiaStaticConstantOK]
    private static readonly ConcurrentDictionary<ITaltatiaObjectPool, object?> pools = [];
    [TaltatiaStaticConstantOK]
    private static readonly CancellationTokenSource cts = new();
    /// <summary>
    /// Request that the given pool is ensured asynchronously.
    /// </summary>
    internal static void EnsurePool(ITaltatiaObjectPool pool) {
        if (pool == null)
            throw new ArgumentNullException(nameof(pool));
        // Only pools below MinCount are registered, yet the worker fills each registered pool up
        // to MaxCount.
        if (pool.Count < pool.MinCount) {
            pools.TryAdd(pool, null);

            lock (padlock) {
                // The padlock ensures at most one worker is started; a pool added while a worker
                // runs is picked up by that same worker's loop.
                if (workerTask == null!) {
                    // Start the background worker
                    workerTask = Task.Run(doPoolWorkAsync);
                    workerTask.ContinueWith(t => {
                        lock (padlock) {
                            // Only clears the field if it still refers to this task, so a worker
                            // started in the meantime is not forgotten.
                            if (workerTask == t) workerTask = null!;
                        }
                        if (t.IsFaulted) {
                            var ex = t.Exception!.GetBaseException();
                            Debug.WriteLine($"TaltatiaObjectPoolManager: {ex}");
                        }
                    });
                }
            }
        }
    }

    private static async Task<bool> doPoolWorkAsync() {
        try {
            while (!cts.Token.IsCancellationRequested) {
                // Takes any registered pool; the order between pools is not defined.
                ITaltatiaObjectPool pool = pools.Keys.FirstOrDefault()!;
                if (pool == null) {
                    break; // Nothing to do, exit the loop
                }
                try {
                    int endTicks = Environment.TickCount + MillisecondsBeforeDelay;
                    // Fills in slices of about 10 ms, then yields with a delay so a large fill
                    // does not monopolise a thread-pool thread.
                    while (pool.Count < pool.MaxCount) {
                        if (Environment.TickCount >= endTicks) {
                            await Task.Delay(MillisecondsBeforeDelay, cts.Token);
                            if (cts.Token.IsCancellationRequested) {
                                break; // Stop if cancellation is requested
                            }
                            endTicks = Environment.TickCount + MillisecondsBeforeDelay;
                        }
                        // Create a new object and enqueue it
                        pool.EnqueueNew();
                    }
                } catch (ThreadAbortException) {
                    return false; // exit immediately without worrying about cleaning up or anything
                    // IIS is most likely recycling
                } catch {
                    // Ignore all exceptions
                }
                // A pool is removed even if its factory threw, so a failing pool is retried only
                // when a later EnsurePool call registers it again.
                pools.TryRemove(pool, out _); // Remove the pool from the set after processing
            }
        } finally {
            lock (padlock) {
                // The worker clears the field on exit so that the next EnsurePool call can start a
                // new one.
                workerTask = null!; // Clear the worker task when done
            }
        }
        return true;
    }
}
