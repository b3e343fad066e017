using System.Collections.Generic;
using System.Xml;

using SyviRo.Loader.CommunicationCore.Properties;

namespace SyviRo.Loader.CommunicationCore.LoaderCore
{
	/// <summary>
	/// Описывает параметры подключения к КАКОМУ-то бэк-энду.
	/// На этапе запуска приложения сервер присылает такие элементы для всех доступных бэкендов и клиент выбирает один.
	/// </summary>
	public class AppServerInfo
	{
		/// <summary>
		/// Описывает параметры подключения к КАКОМУ-то бэк-энду.
		/// На этапе запуска приложения сервер присылает такие элементы для всех доступных бэкендов и клиент выбирает один.
		/// </summary>
		public AppServerInfo(XmlElement el)
		{
			// A missing attribute is replaced by a default value, so Alias and Label are never
			// null.
			alias = el.HasAttribute("alias") ? el.GetAttribute("alias") : "noname";
			label = el.HasAttribute("label") ? el.GetAttribute("label") : "Nezadáno";

			// GetElementsByTagName searches all descendants, not only direct children.
			XmlNodeList firms = el.GetElementsByTagName("Firm");
			List<FirmInfo> firmsInfo = new List<FirmInfo>();
			if (firms is not null && firms.Count > 0)
			{
				foreach (XmlElement firm in firms)
				{
					firmsInfo.Add(new FirmInfo(firm));
				}
			}
			// An element with no Firm elements gives an empty array, never null.
			firmInfos = firmsInfo.ToArray();
		}

		/// <summary>
		/// Набор данных фирм, к которым можно подключиться через этот бэкенд
		/// </summary>
		private FirmInfo[] firmInfos;

		/// <summary>
		/// Набор данных фирм, к которым можно подключиться через этот бэкенд
		/// </summary>
		public FirmInfo[] FirmInfos => firmInfos;

		/// <summary>
		/// Системное имя этого бэкенда
		/// </summary>
		private string alias;

		/// <summary>
		/// Системное имя этого бэкенда
		/// </summary>
		public string Alias => alias;

		/// <summary>
		/// Отображаемое пользователю имя этого бэкенда
		/// </summary>
		private string label;

		/// <summary>
		/// Отображаемое пользователю имя этого бэкенда
		/// </summary>
		public string Label => label;
	}
}
