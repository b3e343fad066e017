namespace Quartz;

/// <summary> 
/// An interface for objects that can be 'run' by a thread.
/// 
/// The lifecyle of the <code>IThreadRunnable</code> will be controlled by a 
/// <see cref="IThreadPool" />.
/// </summary>
public interface IThreadRunnable
{
    /// <summary>
	///	This is akin to <see cref="IThread.Run()" />
	/// 	Called by your specific <see cref="IThreadPool" /> to have
    /// 	the actual work done.
    ///	No locks/monitors should be held by the caller as it will 
    ///	be done with the lock release ( <see cref="Monitor.TryEnter(Object, Int32)()"/>).
	///
	///	To control/synchronize shared resource access you must enter/exit
    ///	your own locks/monitors with <c>Montior.TryEnter()</c> and
    ///	<c>Monitor.Exit()</c>.
    /// </summary>
    void Run();
}
