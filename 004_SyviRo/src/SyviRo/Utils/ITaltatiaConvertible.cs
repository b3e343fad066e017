namespace SyviRo.Utils;

/// <summary>
/// Variance lets ITaltatiaConvertible&lt;object, string&gt; be used as ITaltatiaConvertible&lt;string,
/// object&gt;.
/// </summary>
[Obsolete]
public interface ITaltatiaConvertible<in T1, out T2>
{
	T2 Convert(T1 val);
	object ConvertObject(object val);
}
