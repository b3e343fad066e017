/*
 * Creates an IJob instance from the TriggerFiredBundle the caller passes in.
 */
namespace Quartz.Spi;

public interface IJobFactory
{
    IJob NewJob(TriggerFiredBundle bundle);
}
