/*
 * A leaf node holding character data; adding children to it throws.
 */
namespace SyviRo.Utils
{
	public class TaltatiaXmlCData : TaltatiaXmlNode
	{
		/// <summary>
		/// Because every such node shares this name, a parent's name-keyed ChildNodes holds at most
		/// one.
		/// </summary>
		public const string CDataName = "CDataElement";

		#region Overrides of TaltatiaXmlNode

		public override TaltatiaXmlNode AppendChild(TaltatiaXmlNode newChild)
		{
			throw new System.InvalidOperationException("Invalid usage TaltatiaXmlCData.AppendChild");
		}

		#endregion

		public TaltatiaXmlCData(string value) : base(CDataName)
		{
			Value = value;
		}
	}
}
