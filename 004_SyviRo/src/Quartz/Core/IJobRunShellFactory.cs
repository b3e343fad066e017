namespace Quartz.Core;

/// <summary>
/// creates and initializes JobRunShell instances
/// </summary>
public interface IJobRunShellFactory
{
	/// <summary>
	/// Initializes the JobRunShellFactory.
	/// </summary>
	/// <param name="sched">The scheduler that instances produce.</param>
	/// <param name="ctx">The scheduling context that will be assigned to JobExecutionContexts at runtime.</param>
	void Initialize(IScheduler sched, SchedulingContext ctx);

	/// <summary>
	/// Gets a job run shell and initializes it
	/// </summary>
	/// <returns></returns>
	JobRunShell BorrowJobRunShell();

	/// <summary>
	/// Return a JobRunShell
	/// </summary>
	/// <param name="jobRunShell"></param>
	void ReturnJobRunShell(JobRunShell jobRunShell);
}
