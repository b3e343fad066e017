/*
 * Value kind of an info item: string, numeric or date, valued 10 to 30.
 */
namespace SyviRo.Utils;

public enum TaltatiaAppDomainInfoItemType
{
	StringType = 10,
	NumericType = 20,
	DateType = 30
}
