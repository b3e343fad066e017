/*
 * Implemented by objects that handle a domain thread timer tick, returning a bool from each tick.
 */
namespace SyviRo.Utils;

public interface ITaltatiaDomainThreadTimerConsumer
{
	bool DomainThreadTimerTick();
}
