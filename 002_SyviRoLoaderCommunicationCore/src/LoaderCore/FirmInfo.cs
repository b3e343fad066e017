using SyviRo.Loader.CommunicationCore.Properties;
using System.Xml;

namespace SyviRo.Loader.CommunicationCore.LoaderCore
{
	/// <summary>
	/// Описывает одну фирму, к которой можно подключиться через АКТУАЛЬНЫЙ бэк-энд.
	/// </summary>
	public class FirmInfo
	{
		/// <summary>
		/// Описывает одну фирму, к которой можно подключиться через АКТУАЛЬНЫЙ бэк-энд.
		/// </summary>
		/// <param name="el"></param>
		public FirmInfo(XmlElement el)
		{
			// Missing attributes fall back to placeholder strings, so Id may be "No ID" rather
			// than null.
			label = el.HasAttribute("label") ? el.GetAttribute("label") : "No label";
			id = el.HasAttribute("id") ? el.GetAttribute("id") : "No ID";
		}

		/// <summary>
		/// Как к этой фирме обращаются пользователи
		/// </summary>
		private string label;

		/// <summary>
		/// Как к этой фирме обращаются пользователи
		/// </summary>
		public string Label => label;

		/// <summary>
		/// Идентификатор этой фирмы для СЕРВЕРА
		/// </summary>
		private string id;

		/// <summary>
		/// Идентификатор этой фирмы для СЕРВЕРА
		/// </summary>
		public string Id => id;
	}
}
