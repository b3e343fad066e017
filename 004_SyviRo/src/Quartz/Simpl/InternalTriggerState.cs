/*
 * Eight trigger states numbered 0 to 7, with paused and blocked combined as 6.
 */
namespace Quartz.Simpl;

public enum InternalTriggerState
{
	Waiting = 0,
	Acquired = 1,
	Executing = 2,
	Complete = 3,
	Paused = 4,
	Blocked = 5,
	PausedAndBlocked = 6,
	Error = 7
}
