/*
 * Supplies display text for SpecialDate values, for offset types and for the end of a day.
 */
namespace SyviRo.Utils;

public interface ISpecialDateText
{
	string GetSpecialDateText(SpecialDate specialDate);
	string GetSpecialDateOffsetTypeText(SpecialDateOffsetType specialDateOffsetType);
	string GetToDayEndText();
}
