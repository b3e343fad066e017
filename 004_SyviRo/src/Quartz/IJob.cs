namespace Quartz;

/// <summary>
/// 	The interface to be implemented by classes which represent a 'job' to be
/// 	performed.
/// </summary>
/// <seealso cref="JobExecutionContext" />
/// <seealso cref="IJobDetail" />
public interface IJob
{
    /// <summary>
    /// 	Called by the <see cref="IScheduler" /> when a <see cref="ITrigger" />
    /// 	fires that is associated with the <see cref="IJob" />.
    /// </summary>
    /// <param name="context">The execution context.</param>
    /// <exception cref="JobExecutionException">
    /// 	Any exception thrown will be captured by the
    /// 	<see cref="IScheduler" /> and rethrown, wrapped in
    /// 		a <see cref="SchedulerException" />, to be reported to a human.
    /// </exception>
    void Execute(JobExecutionContext context);
}
