using System;
using System.Collections.Concurrent;
using System.Threading;

namespace SyviRo.Utils
{
    /// <summary>
    /// Like Lazy&lt;T&gt;, but the factory takes an argument that the first Get supplies; later
    /// calls get the same value whatever argument they pass. Creation runs once, under a lock.
    /// </summary>
    public sealed class TaltatiaLazyWithArg<T, TArg>
    {
        private readonly Func<TArg, T> factory;
        private readonly Lock padlock = new Lock();
        private volatile bool isValueCreated;
        private T value;

        public TaltatiaLazyWithArg(Func<TArg, T> factory)
        {
            this.factory = factory ?? throw new ArgumentNullException(nameof(factory));
        }

        public bool IsValueCreated => isValueCreated;

        public T Get(TArg arg)
        {
            if (isValueCreated) return value;
            using (padlock.EnterScope())
            {
                if (!isValueCreated)
                {
                    value = factory(arg);
                    isValueCreated = true;
                }
            }
            return value;
        }
    }

    /// <summary>
    /// Dictionary whose values are made on first request by a factory that returns
    /// (found, value); a value is kept only when found is true.
    /// </summary>
    public sealed class TaltatiaLazyDictionary<TKey, TValue>
    {
        private readonly Func<TKey, (bool, TValue)> factory;
        private readonly ConcurrentDictionary<TKey, TValue> values = new ConcurrentDictionary<TKey, TValue>();

        public TaltatiaLazyDictionary(Func<TKey, (bool, TValue)> factory)
        {
            this.factory = factory ?? throw new ArgumentNullException(nameof(factory));
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            if (values.TryGetValue(key, out value)) return true;
            var (found, created) = factory(key);
            if (!found)
            {
                value = default;
                return false;
            }
            value = values.GetOrAdd(key, created);
            return true;
        }
    }
}
