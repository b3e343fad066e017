/*
 * Obsolete two-way converter between T1 and T2, with untyped object variants.
 */
namespace SyviRo.Utils;

[Obsolete]
public interface ITaltatiaConverter<T1, T2>
{
	T2 ConvertTo(T1 val);
	T1 ConvertFrom(T2 val);
	object ConvertToObject(object val);
	object ConvertFromObject(object val);
}
