/*
 * Ordinary named node that keeps the base child handling unchanged.
 */
namespace SyviRo.Utils
{
	public class TaltatiaXmlElement : TaltatiaXmlNode
	{
		public TaltatiaXmlElement(string name) : base(name)
		{
		}
	}
}
