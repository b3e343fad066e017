/*
 * Copies the namespaces in scope on the root element into a namespace manager for XPath queries.
 */
using System.Xml;

namespace SyviRo.Utils
{
	public static class TaltatiaDomExt
	{
		public static XmlNamespaceManager GetPopulatedNamespaceMgr(this XmlDocument xd)
		{
			var ns = new XmlNamespaceManager(xd.NameTable);
			var navigator = xd.DocumentElement.CreateNavigator();

			foreach (var kvp in navigator.GetNamespacesInScope(XmlNamespaceScope.All))
			{
				var prefix = kvp.Key;
				// XPath needs a prefix to match the default namespace.
				if (prefix == "")
					prefix = "default";

				ns.AddNamespace(prefix, kvp.Value);
			}

			return ns;
		}
	}
}
