/*
 * This node stands for an XML attribute and is told apart from elements by an "@" prefix on its
 * name. It holds a value but cannot have children.
 */
using System;

namespace SyviRo.Utils
{
	[Obsolete]
	public class TaltatiaXmlAttribute : TaltatiaXmlNode
	{
		// --------------------------------------------------------------------------
		// CONSTRUCTORS
		// --------------------------------------------------------------------------
		public TaltatiaXmlAttribute(string name, string value) : base("@" + name)
		{
			Value = value;
		}

		// --------------------------------------------------------------------------
		// METHODS
		// --------------------------------------------------------------------------
		#region Overrides of TaltatiaXmlNode

		public override TaltatiaXmlNode AppendChild(TaltatiaXmlNode newChild)
		{
			// Attributes are leaves, so appending throws and ChildNodes stays null.
			throw new System.InvalidOperationException("Invalid usage TaltatiaXmlAttribute.AppendChild");
		}

		#endregion
	}
}
