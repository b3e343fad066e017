using System.Collections;

namespace Quartz;

/// <summary> 
/// The interface to be implemented by classes that want to be the
/// 'producer' of <see cref="IScheduler" /> instances.
/// 
/// Instances are produced 'by a factory whose type is registered with the Quartz
/// server, and resides in the quartz.config file.
/// 
/// Each factory is responsible for creating the instance(s) of <see cref="IScheduler" />
/// it produces with the appropriate configuration settings.  These configuration
/// settings are typically read for the Quartz configuration file (quartz.config),
/// and/or from some external resource such as a database.
/// </summary>
public interface ISchedulerFactory
{
    /// <summary>
    ///	Returns a handle to the Scheduler produced by this factory (the default scheduler name).
    /// </summary>
    /// <remarks>
    ///	If one of the <see cref="GetScheduler()" />
    /// family of methods has not been called yet, then the default
    /// Scheduler instance will be created.
	///
    ///	This method is synonomous with:  GetScheduler(SchedulerConstants.DefaultSchedulerName);
    /// </remarks>
    /// <returns>A handle to a Scheduler.</returns>
    IScheduler GetScheduler();

    /// <summary>
    ///	Returns a handle to the Scheduler with the given name, if it exists (it must have
    /// 	already been instantiated).
    /// </summary>
    /// <returns>A handle to the Scheduler with the given name.</returns>
    IScheduler GetScheduler(string schedName);

    /// <summary>
    ///	Returns a collection of all of the known Schedulers (unmodifiable).  This
    /// 	schedulers have been instantiated, ir may have not been started (running) yet.
    /// 	See <see cref="IScheduler.IsStarted()" />.
    /// </summary>
    ICollection AllSchedulers { get; }
}
