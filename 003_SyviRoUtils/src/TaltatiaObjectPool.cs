using System.Collections.Concurrent;
using System.Diagnostics;

namespace SyviRo.Utils;

/// <summary>
/// Represents an object pool with configurable minimum and maximum object counts.
/// This class is designed to be used as a singleton.
/// </summary>
/// <typeparam name="T">The type of objects managed by the pool.</typeparam>
public sealed class TaltatiaObjectPool<T> : ITaltatiaObjectPool where T : class {
    private readonly int minCount;
    private readonly int maxCount;
    private readonly Func<T> create;
    // Lazy singleton instance of the pool
    [TaltatiaStaticConstantOK]
    private static readonly TaltatiaLazyWithArg<TaltatiaObjectPool<T>, Func<TaltatiaObjectPoolCtorArgs>> instance =
        new TaltatiaLazyWithArg<TaltatiaObjectPool<T>, Func<TaltatiaObjectPoolCtorArgs>>(createPool);

    // Configuration for pre-warming the pool
    private class TaltatiaObjectPoolCtorArgs {
        public readonly int MinCount;
        public readonly int MaxCount;
        public readonly bool Prewarm;
        public readonly Func<T> Create;
        public TaltatiaObjectPoolCtorArgs(int minCount, int maxCount, bool prewarm, Func<T> create) {
            this.MinCount = minCount;
            this.MaxCount = maxCount;
            this.Prewarm = prewarm;
            this.Create = create;
        }
    }

    /// <summary>
    /// Every call shares one pool per T; the arguments are read only by whichever call builds the
    /// instance first, and later calls get that pool regardless of the values they pass.
    /// </summary>
    public static TaltatiaObjectPool<T> Singleton(int minCount, int maxCount, bool prewarm, Func<T> create) {
        return instance.Get(() => new TaltatiaObjectPoolCtorArgs(minCount, maxCount, prewarm, create));
    }
    private static TaltatiaObjectPool<T> createPool(Func<TaltatiaObjectPoolCtorArgs> getCtorArgs) {
        TaltatiaObjectPoolCtorArgs args = getCtorArgs();
        return new TaltatiaObjectPool<T>(args.MinCount, args.MaxCount, args.Prewarm, args.Create);
    }

    /// <summary>
    /// Queue that holds the pooled instances.
    /// </summary>
    private readonly ConcurrentQueue<T> queue = new();

    /// <summary>
    /// Initializes a new pool. Can be done also via singleton, if pool is used as singleton.
    /// </summary>
    /// <param name="minCount">Minimum number of pooled objects.</param>
    /// <param name="maxCount">Maximum number of pooled objects.</param>
    /// <param name="prewarm">Indicates whether the pool should pre-fill up to the minimum count on first use.</param>
    /// <param name="create">A factory function that creates new instances.</param>
    /// <exception cref="ArgumentOutOfRangeException">Thrown when <paramref name="minCount"/> is greater than <paramref name="maxCount"/>.</exception>
    public TaltatiaObjectPool(int minCount, int maxCount, bool prewarm, Func<T> create) {
        // Accepts minCount 0 (no background refill) but requires maxCount of at least 1 and
        // minCount not above maxCount; for example (5, 10) is valid, while (0, 0) and (10, 5)
        // throw.
        if (!(minCount >= 0 && maxCount > 0) || minCount > maxCount) throw new ArgumentOutOfRangeException();
        this.minCount = minCount;
        this.maxCount = maxCount;
        this.create = create;
        // Prewarming only asks the manager to fill in the background, so the pool may still be
        // empty when the constructor returns.
        if (prewarm) TaltatiaObjectPoolManager.EnsurePool(this);
    }

    /// <summary>
    /// Gets the minimum number of objects that should be kept in the pool.
    /// </summary>
    public int MinCount { get { return this.minCount; } }

    /// <summary>
    /// Gets the maximum number of objects that the pool can hold.
    /// </summary>
    public int MaxCount { get { return this.maxCount; } }

    /// <summary>
    /// Gets the current number of objects available in the pool.
    /// </summary>
    public int Count { get { return queue.Count; } }

    /// <summary>
    /// Retrieves an object from the pool. If the pool is empty, a new object is created.
    /// </summary>
    /// <returns>An instance of <typeparamref name="T"/>.</returns>
    public T Get() {
        // Both branches notify the manager after taking or creating an object, so a pool that
        // drops below MinCount is refilled without blocking the caller.
        if (queue.TryDequeue(out var obj)) {
            TaltatiaObjectPoolManager.EnsurePool(this);
            return obj;
        } else {
            // An empty pool never makes the caller wait; it builds a fresh object through the
            // factory instead.
            T newObj = create();
            TaltatiaObjectPoolManager.EnsurePool(this);
            return newObj;
        }
    }

    /// <summary>
    /// Returns an object to the pool. The object is only re-queued if the pool has not reached its maximum capacity.
    /// </summary>
    /// <param name="obj">The object to return to the pool.</param>
    public void Put(T obj) {
        if (obj == null) return;
        // Only enqueue the object if we haven't reached the maximum capacity.
        if (!(Count < MaxCount)) return;
        // The count check and the enqueue are not atomic, so concurrent Put calls can push the
        // queue slightly past MaxCount.
        queue.Enqueue(obj);
    }
    /// <summary>
    /// Called by pool manager to create new object and add to queue.
    /// Internal method for pool manager.
    /// </summary>
    public void EnqueueNew() {
        // Enqueues without any MaxCount check; the manager's loop condition is what bounds the
        // fill.
        T newObj = create();
        queue.Enqueue(newObj);
    }

    // Tests whether pooling improves efficiency with the current object.
    public double TestEfficiency() {
        // Clear pool
        while (queue.TryDequeue(out _)) { }
        // warm-up
        var warmObj = create();

        // time construction
        var swNew = Stopwatch.StartNew();
        // Objects created here are discarded, so only the raw cost of the factory is timed.
        for (int i = 0; i < MaxCount; i++) {
            var obj = create();
        }
        swNew.Stop();

        // pre-fill pool with MaxCount new objects
        for (int i = 0; i < MaxCount; i++) {
            var obj = create();
            queue.Enqueue(obj);
        }

        // time pooled Get()
        var swPool = Stopwatch.StartNew();
        // Each Get also notifies the manager, so this timing includes that overhead, and a
        // background refill may run while the loop executes.
        for (int i = 0; i < MaxCount; i++) {
            var obj = Get();
        }
        swPool.Stop();

        // ratio >1 means pooling was faster
        return (double)swNew.ElapsedTicks / swPool.ElapsedTicks;
    }

    /// <summary>
    /// Clears all pooled objects from the pool.
    /// This can be used for cleanup or resetting the pool.
    /// </summary>
    public void Clear() {
        while (queue.TryDequeue(out _)) { }
    }
}
