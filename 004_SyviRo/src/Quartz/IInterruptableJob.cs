namespace Quartz;

/// <summary>
/// 	Interface to be implemented by existing job classes if they wish the Interrupt method to be called on job interruption.
/// </summary>
public interface IInterruptableJob : IJob
{
    /// <summary>
    ///	Called by the <see cref="IScheduler" /> when a user interrupts the <see cref="IJob" />.
	///
    /// 	The implementation of this method should do whatever it can to stop as soon as
    ///	possible. For example, if the <see cref="IJob" /> is doing a long, complex
    ///	calculation (such as recursively finding fibonacci primes), setting a flag
    /// 	that the calculation loop checks, and breaks out of the loop if it's set, would
    ///	be a good idea.
    /// </summary>
    /// <exception cref="NotImplementedException">if this <see cref="IJob" /> chooses not to be interruptable, it can throw <see cref="NotImplementedException" />. </exception>
    void Interrupt();
}
