/*
 * Relative date anchors valued in steps of 10: a fixed date, today, and the first or last day of
 * periods.
 */
namespace SyviRo.Utils;

public enum SpecialDate
{
	Date = 10,
	Today = 20,
	FirstDayOfWeek = 30,

	LastDayOfWeek = 40,

	FirstDayOfMonth = 50,

	LastDayOfMonth = 60,
	FirstDayOfQuarter = 70,
	LastDayOfQuarter = 80,
	FirstDayOfHalfyear = 90,
	LastDayOfHalfyear = 100,
	FirstDayOfYear = 110,
	LastDayOfYear = 120
}
