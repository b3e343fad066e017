/*
 * Holds one connection setting (host, port, optional URI, encryption level and a firm filter) that
 * can be loaded from an XML config node or read from and written to a Taltatia byte stream. The
 * XML path goes constructor → setValuesFromXml → GetCommValue, falling back to a default for every
 * missing or unreadable key. The byte-stream path writes either host and port or a "(uri)"/0
 * marker followed by the URI string, and the reader recognises that marker to decide whether a URI
 * follows. Every property setter raises PropertyChanged, but only when the value actually changes.
 * The static helpers turn matching connectionSettings nodes of a file into a list of
 * configurations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using SyviRo.Loader.CommunicationCore;
using SyviRo.Loader.CommunicationCore.Tcp.Shared;
using SyviRo.Loader.CommunicationCore.Utils;
using System.ComponentModel;

namespace SyviRo.Loader.CommunicationCore
{
	[Serializable]
	public class CommunicationConfiguration : ITaltatiaByteArraySerializable, INotifyPropertyChanged
	{
		private Uri uri;
		/// <summary>
		/// Assigning the same value again is a no-op, so listeners are notified only on real
		/// changes; the other setters follow the same pattern.
		/// </summary>
		public Uri Uri { get { return uri; } set { if (uri == value) { return; } uri = value; OnPropertyChanged("Uri"); } }

		private string host = "localhost";
		public string Host { get { return host; } set { if (host == value) { return; } host = value; OnPropertyChanged("Host"); } }

		private int port = LoaderCore.ServerAddress.DefaultPort;
		public int Port { get { return port; } set { if (port == value) { return; } port = value; OnPropertyChanged("Port"); } }

		private TaltatiaEncryptionLevel encryption = TaltatiaEncryptionLevel.SymmetricFast;
		public TaltatiaEncryptionLevel Encryption { get { return encryption; } set { if (encryption == value) { return; } encryption = value; OnPropertyChanged("Encryption"); } }

		private string onlyFirms = "";
		public string OnlyFirms { get { return onlyFirms; } set { if (onlyFirms == value) { return; } onlyFirms = value; OnPropertyChanged("OnlyFirms"); } }

		/// <summary>
		/// Excluded from binary serialization; it is only set by the XML constructor and stays null
		/// otherwise.
		/// </summary>
		[NonSerialized]
		public readonly XmlElement MyXmlConfigNode;
		#region Init functions

		public CommunicationConfiguration()
		{ }

		public CommunicationConfiguration(XmlElement configNode)
		{
			MyXmlConfigNode = configNode;
			// Values are assigned through the properties, so any PropertyChanged handler would
			// already see them; at this point no handler can have subscribed yet.
			setValuesFromXml();
		}

		protected virtual void setValuesFromXml()
		{
			Host = GetCommValue("Host", "localhost");
			int intPort;

			// A missing or non-numeric Port falls back to the default port, so "abc" yields
			// DefaultPort rather than an error.
			if (Int32.TryParse(GetCommValue("Port", LoaderCore.ServerAddress.DefaultPort.ToString()), out intPort) == false)
			{ intPort = LoaderCore.ServerAddress.DefaultPort; }

			Port = intPort;

			TaltatiaEncryptionLevel taltatiaEncryptionLevel;
			// Parsing ignores case, so "symmetricfast" is accepted; an unknown name falls back to
			// SymmetricFast.
			if (Enum.TryParse(GetCommValue("Encryption", TaltatiaEncryptionLevel.SymmetricFast.ToString()), true, out taltatiaEncryptionLevel) == false)
			{ taltatiaEncryptionLevel = TaltatiaEncryptionLevel.SymmetricFast; }

			Encryption = taltatiaEncryptionLevel;

			OnlyFirms = GetCommValue("OnlyFirms", "");
		}

		public virtual string GetCommValue(string key, string defValue)
		{
			string value = String.Empty;

			try
			{
				if (MyXmlConfigNode == null)
				{ return defValue; }

				// The key is inserted into the XPath as-is, so a key containing a single quote
				// would produce an invalid expression and end up in the catch below.
				var node = MyXmlConfigNode.SelectSingleNode(String.Format("add[@key='{0}']", key));

				if (node == null)
				{ return defValue; }

				value = node.Attributes["value"].Value;
			}
			catch
			{ value = defValue; }

			return value;
		}
		#endregion

		/// <summary>
		/// Returns null on success or an error text; the properties are assigned only after every
		/// read has succeeded, so a failed read leaves the object unchanged.
		/// </summary>
		public virtual string FromTaltatiaByteArray(TaltatiaByteArray byteData)
		{
			string exceptionText;

			if ((exceptionText = byteData.ReadString(out string host)) != null)
			{ return TaltatiaTcpShared.FailExt(exceptionText, "CommunicationConfiguration FromTaltatiaByteArray failed - Host"); }

			if ((exceptionText = byteData.ReadVarInt(out int port)) != null)
			{ return TaltatiaTcpShared.FailExt(exceptionText, "CommunicationConfiguration FromTaltatiaByteArray failed - Port"); }

			Uri uri = null;
			// The "(uri)" host with port 0 is the marker that ToTaltatiaByteArray writes when a
			// Uri is set; only then does a URI string follow in the stream.
			if (String.Equals(host, "(uri)") && port == 0)
			{
				host = "";
				port = 0;

				if ((exceptionText = byteData.ReadString(out string uriStr)) != null)
				{ return TaltatiaTcpShared.FailExt(exceptionText, "CommunicationConfiguration FromTaltatiaByteArray failed - UriStr"); }

				// Host was cleared above, so the pipe split below never runs for a URI entry and
				// OnlyFirms stays empty.
				uri = new Uri(uriStr);
			}

			if ((exceptionText = byteData.ReadEnum(out TaltatiaEncryptionLevel encrypt)) != null)
			{ return TaltatiaTcpShared.FailExt(exceptionText, "CommunicationConfiguration FromTaltatiaByteArray failed - Encrypt"); }

			string onlyFirms = "";
			// Undoes the "host|firms" packing done by the writer, for example "srv01|A,B" gives
			// Host "srv01" and OnlyFirms "A,B"; with several pipes, only the first two parts are
			// kept.
			if (host.Contains("|"))
			{
				var parts = host.Split('|');
				host = parts [0];
				onlyFirms = parts [1];
			}

			Uri = uri;
			Host = host;
			Port = port;
			Encryption = encrypt;
			OnlyFirms = onlyFirms;

			return null;
		}

		/// <summary>
		/// Mirror of FromTaltatiaByteArray. When Uri is set, the "(uri)"/0 marker replaces host and
		/// port, and OnlyFirms is not written.
		/// </summary>
		public virtual string ToTaltatiaByteArray(TaltatiaByteArray byteData)
		{
			string exceptionText;

			if (Uri == null)
			{
				string hostName = Host;
				if (!String.IsNullOrEmpty(OnlyFirms))
				{ hostName = hostName + "|" + OnlyFirms; }

				if ((exceptionText = byteData.WriteString(hostName)) != null)
				{ return TaltatiaTcpShared.FailExt(exceptionText, "CommunicationConfiguration ToTaltatiaByteArray failed - Host"); }

				if ((exceptionText = byteData.WriteVarInt(Port)) != null)
				{ return TaltatiaTcpShared.FailExt(exceptionText, "CommunicationConfiguration ToTaltatiaByteArray failed - Port"); }
			}
			else
			{
				if ((exceptionText = byteData.WriteString("(uri)")) != null)
				{ return TaltatiaTcpShared.FailExt(exceptionText, "CommunicationConfiguration ToTaltatiaByteArray failed - Host"); }

				if ((exceptionText = byteData.WriteVarInt(0)) != null)
				{ return TaltatiaTcpShared.FailExt(exceptionText, "CommunicationConfiguration ToTaltatiaByteArray failed - Port"); }

				string uriStr = Uri.ToString();

				if ((exceptionText = byteData.WriteString(uriStr)) != null)
				{ return TaltatiaTcpShared.FailExt(exceptionText, "CommunicationConfiguration ToTaltatiaByteArray failed - UriStr"); }
			}

			// Encryption is written after either branch, matching the reader, which reads it after
			// the optional URI.
			if ((exceptionText = byteData.WriteEnum(Encryption)) != null)
			{ return TaltatiaTcpShared.FailExt(exceptionText, "CommunicationConfiguration ToTaltatiaByteArray failed - Encrypt"); }

			return null;
		}

		// ----

		public event PropertyChangedEventHandler PropertyChanged;

		protected virtual void OnPropertyChanged(string propertyName)
		{
			if (PropertyChanged != null)
			{ PropertyChanged(this, new PropertyChangedEventArgs(propertyName)); }
		}

		// ----

		public static XmlNodeList GetConfigurationXmlNodes(string communicationXmlPath, string configType)
		{
			// Throws ApplicationException with the original exception as inner when the file
			// cannot be loaded or parsed.
			var doc = new XmlDocument();

			try
			{
				doc.Load(communicationXmlPath);
			}
			catch (Exception e)
			{
				throw new ApplicationException($"Configuration file {communicationXmlPath} load failed: {e.Message}", e);
			}

			// Selects every connectionSettings element under configuration whose type attribute
			// equals configType, at any depth.
			var result = doc.SelectNodes(String.Format("//configuration/connectionSettings[@type='{0}']", configType));

			if (result == null)
			{
				try
				{
					throw new ApplicationException(String.Format("Configuration {0} not found in file {1}.", configType, communicationXmlPath));
				}
				catch
				{ }
			}

			return result;
		}

		/// <summary>
		/// getConfigItem lets a caller build a derived configuration from each node; when it is
		/// null, the base XML constructor is used.
		/// </summary>
		public static List<CommunicationConfiguration> GetConfigurationList(string communicationXmlPath, string configType, Func<XmlElement, CommunicationConfiguration> getConfigItem)
		{
			var modNodes = GetConfigurationXmlNodes(communicationXmlPath, configType);
			var result = new List<CommunicationConfiguration>();

			if (modNodes != null)
			{
				foreach (var nItem in modNodes)
				{
					var nSettings = nItem as XmlElement;

					if (nItem != null)
					{
						CommunicationConfiguration commConfiguration;
						if (getConfigItem == null)
						{ commConfiguration = new CommunicationConfiguration(nSettings); }
						else
						{ commConfiguration = getConfigItem(nSettings); }

						result.Add(commConfiguration);
					}
				}
			}

			return result;
		}

		// ---

		public override string ToString()
		{
			// For example "CommunicationConfiguration [localhost]:1234/SymmetricFast " when no Uri
			// is set.
			return $"CommunicationConfiguration [{Host}]:{Port}/{Encryption} {Uri}";
		}

	}
}
