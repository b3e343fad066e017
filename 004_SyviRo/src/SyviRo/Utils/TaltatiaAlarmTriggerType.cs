/*
 * Time units for an alarm trigger: minutes, hours or days, valued 10 to 30.
 */
namespace SyviRo.Utils;

public enum TaltatiaAlarmTriggerType
{
	Minutes = 10,
	Hours = 20,
	Days = 30
}
