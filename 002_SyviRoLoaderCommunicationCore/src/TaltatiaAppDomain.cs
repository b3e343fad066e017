using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using SyviRo.Loader.CommunicationCore.Tcp.Shared;
using SyviRo.Loader.CommunicationCore.Utils;

namespace SyviRo.Loader.CommunicationCore
{
    /// <summary>
    /// Creation of domains. .NET has one AppDomain per process, so every domain is a
    /// <see cref="TaltatiaAppDomain" /> over it (SingleDomain).
    /// </summary>
    public static class TaltatiaAppDomainFactory
    {
        [TaltatiaStaticConstantOK] public static readonly bool SingleDomain = true;
    }

    /// <summary>
    /// A logical domain over the process AppDomain: its own data (GetData/SetData and typed
    /// objects), threads, thread pool, and the events of the AppDomain. The domain of a thread is
    /// the one set by <see cref="TaltatiaThreadDomainContext" />, else the main one.
    /// </summary>
    public class TaltatiaAppDomain : ITaltatiaAppDomain, ITaltatiaAppDomainInternal
    {
        [TaltatiaStaticConstantOK] private static readonly ConcurrentDictionary<AppDomain, TaltatiaAppDomain> domains = new();

        private readonly ConcurrentDictionary<string, string> data = new();
        private readonly ConcurrentDictionary<string, object> dataObjects = new();
        private readonly List<Thread> threads = new();
        private readonly TaltatiaSimpleThreadPool simpleThreadPool = new();

        protected TaltatiaAppDomain(AppDomain appDomain)
        {
            AppDomain = appDomain;
        }

        /// <summary> The domain of the current thread. </summary>
        public static ITaltatiaAppDomain CurrentDomain => TaltatiaThreadDomainContext.CurrentDomain ?? AppDomainsExtension.MainAppDomain ?? GetOrCreate(System.AppDomain.CurrentDomain);

        public static ITaltatiaAppDomain GetOrCreate(AppDomain appDomain)
        {
            return domains.GetOrAdd(appDomain, ad =>
            {
                var d = new TaltatiaAppDomain(ad);
                AppDomainsExtension.RegisterAppDomain(d);
                return d;
            });
        }

        public AppDomain AppDomain { get; }

        public int Id => AppDomain.Id;
        public string FriendlyName => AppDomain.FriendlyName;
        public AppDomainSetup SetupInformation => AppDomain.SetupInformation;
        public string BaseDirectory => AppDomain.BaseDirectory;
        public TimeSpan MonitoringTotalProcessorTime => AppDomain.MonitoringTotalProcessorTime;
        public long MonitoringSurvivedMemorySize => AppDomain.MonitoringSurvivedMemorySize;
        public bool IsDisposed { get; private set; }

        public event ResolveEventHandler AssemblyResolve { add => AppDomain.AssemblyResolve += value; remove => AppDomain.AssemblyResolve -= value; }
        public event EventHandler ProcessExit { add => AppDomain.ProcessExit += value; remove => AppDomain.ProcessExit -= value; }
        public event EventHandler DomainUnload { add => AppDomain.DomainUnload += value; remove => AppDomain.DomainUnload -= value; }
        public event UnhandledExceptionEventHandler UnhandledException { add => AppDomain.UnhandledException += value; remove => AppDomain.UnhandledException -= value; }
        public event EventHandler<FirstChanceExceptionEventArgs> FirstChanceException { add => AppDomain.FirstChanceException += value; remove => AppDomain.FirstChanceException -= value; }

        public string GetData(string key)
        {
            return data.TryGetValue(key, out var v) ? v : AppDomain.GetData(key)?.ToString();
        }

        public void SetData(string key, string value)
        {
            if (value == null)
                data.TryRemove(key, out _);
            else
                data[key] = value;
        }

        public T GetDataObject<T>(string key)
        {
            return dataObjects.TryGetValue(key, out var o) && o is T t ? t : default;
        }

        public T GetDataObject<T>(string key, Func<T> create)
        {
            return (T)dataObjects.GetOrAdd(key, _ => create());
        }

        public T GetDataObject<T, TArg>(string key, TArg arg, Func<TArg, T> create)
        {
            return (T)dataObjects.GetOrAdd(key, _ => create(arg));
        }

        public void SetDataObject<T>(string key, T obj)
        {
            if (obj == null)
                dataObjects.TryRemove(key, out _);
            else
                dataObjects[key] = obj;
        }

        public bool IsDefaultAppDomain() => AppDomain.IsDefaultAppDomain();

        public TaltatiaMarshalByRefObjectBase CreateInstanceAndUnwrap(string assemblyName, string typeName, object[] ctorArgs = null)
        {
            using (TaltatiaThreadDomainContext.Create(this))
            {
                var type = Assembly.Load(assemblyName).GetType(typeName, true);
                return (TaltatiaMarshalByRefObjectBase)Activator.CreateInstance(type, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, ctorArgs, null);
            }
        }

        public Assembly[] GetAssemblies() => AppDomain.GetAssemblies();

        public TaltatiaThreadDomainContext GetThreadDomainContext() => new TaltatiaThreadDomainContext(this);

        public TaltatiaSimpleThreadPool GetSimpleThreadPool() => simpleThreadPool;

        public void AddThread(Thread thread)
        {
            lock (threads)
                threads.Add(thread);
        }

        public void RemoveThread(Thread thread)
        {
            lock (threads)
                threads.Remove(thread);
        }

        void ITaltatiaAppDomainInternal.UnloadInternal() => Dispose();

        public void Dispose()
        {
            if (IsDisposed) return;
            IsDisposed = true;
            simpleThreadPool.Stop();
            AppDomainsExtension.UnRegisterAppDomain(this);
        }

        public override string ToString() => $"TaltatiaAppDomain {Id} {FriendlyName}";
    }

    /// <summary>
    /// Sets the domain of the current thread until Dispose, which restores the previous one.
    /// </summary>
    public sealed class TaltatiaThreadDomainContext : IDisposable
    {
        [ThreadStatic] private static ITaltatiaAppDomain current;

        private readonly ITaltatiaAppDomain previous;
        private bool disposed;

        internal static ITaltatiaAppDomain CurrentDomain => current;

        public TaltatiaThreadDomainContext(ITaltatiaAppDomain domain)
        {
            previous = current;
            current = domain ?? previous;
        }

        public static TaltatiaThreadDomainContext Create(ITaltatiaAppDomain domain) => new TaltatiaThreadDomainContext(domain);

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            current = previous;
        }
    }

    /// <summary>
    /// Base of objects shared between domains; remembers the domain it was created in.
    /// </summary>
    public class TaltatiaMarshalByRefObjectBase : MarshalByRefObject, ITaltatiaMarshalByRefObjectBase
    {
        public TaltatiaMarshalByRefObjectBase()
        {
            ContextTaltatiaAppDomain = TaltatiaAppDomain.CurrentDomain;
        }

        public ITaltatiaAppDomain ContextTaltatiaAppDomain { get; }

        public bool IsDisposed { get; private set; }

        public TaltatiaThreadDomainContext GetThreadDomainContext() => new TaltatiaThreadDomainContext(ContextTaltatiaAppDomain);

        public virtual void Dispose()
        {
            IsDisposed = true;
        }
    }
}
