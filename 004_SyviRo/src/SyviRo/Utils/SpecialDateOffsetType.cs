/*
 * Offset units from days to years, valued in steps of 10.
 */
namespace SyviRo.Utils;

public enum SpecialDateOffsetType
{
	Days = 10,
	Weeks = 20,
	Months = 30,
	Quarters = 40,
	Halfyears = 50,
	Years = 60
}
