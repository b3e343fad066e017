/*
 * Root node of the tree, under a fixed name, that accepts only element nodes as children.
 */
using System.Diagnostics.CodeAnalysis;

namespace SyviRo.Utils
{
	public class TaltatiaXmlDocument : TaltatiaXmlNode
	{
		public const string XmlDocumentName = "XmlDocumentElement";

		public TaltatiaXmlDocument() : base(XmlDocumentName)
		{
		}

		#region Overrides of TaltatiaXmlNode

		[SuppressMessage("ReSharper", "SuspiciousTypeConversion.Global")]
		public override TaltatiaXmlNode AppendChild(TaltatiaXmlNode newChild)
		{
			// Only TaltatiaXmlElement and its subclasses pass; plain nodes, attributes, CDATA and
			// documents throw.
			if (!(newChild is TaltatiaXmlElement))
				throw new System.InvalidOperationException("Invalid use of TaltatiaXmlDocument.AppendChild");

			return base.AppendChild(newChild);
		}

		#endregion
	}
}
