/*
 * Declares the public surface of an application-domain wrapper. It covers identity and setup
 * information, processor-time and survived-memory monitoring values, lifecycle and exception
 * events, and string and typed object storage by key. It also covers cross-domain instance
 * creation, listing assemblies, access to a thread domain context and a thread pool, and adding
 * and removing threads. The typed getters come in three forms: a plain lookup, one with a
 * parameterless factory, and one whose factory takes an extra argument.
 */
using SyviRo.Loader.CommunicationCore.Tcp.Shared;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace SyviRo.Loader.CommunicationCore {
    public interface ITaltatiaAppDomain : IDisposable {
        int Id { get; }
        string FriendlyName { get; }
        AppDomainSetup SetupInformation { get; }
        string BaseDirectory { get; }
        TimeSpan MonitoringTotalProcessorTime { get; }
        long MonitoringSurvivedMemorySize { get; }
        bool IsDisposed { get; }

        event ResolveEventHandler AssemblyResolve;
        event EventHandler ProcessExit;
        event EventHandler DomainUnload;
        event UnhandledExceptionEventHandler UnhandledException;
        event EventHandler<FirstChanceExceptionEventArgs> FirstChanceException;

        string GetData(string key);
        void SetData(string key, string value);
        T GetDataObject<T>(string key);
        T GetDataObject<T>(string key, Func<T> create);
        /// <summary>
        /// The factory receives arg as its parameter, so a caller can pass state to it without
        /// capturing that state in a closure.
        /// </summary>
        T GetDataObject<T, TArg>(string key, TArg arg, Func<TArg, T> create);
        void SetDataObject<T>(string key, T obj);
        bool IsDefaultAppDomain();
        /// <summary>
        /// ctorArgs may be left out, passing null; the result is typed as
        /// TaltatiaMarshalByRefObjectBase.
        /// </summary>
        TaltatiaMarshalByRefObjectBase CreateInstanceAndUnwrap(string assemblyName, string typeName, object[] ctorArgs = null);
        Assembly[] GetAssemblies();
        TaltatiaThreadDomainContext GetThreadDomainContext();
        TaltatiaSimpleThreadPool GetSimpleThreadPool();
        
        void AddThread(Thread thread);
        void RemoveThread(Thread thread);
    }
}
