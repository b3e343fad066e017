using SyviRo.Loader.CommunicationCore.LoaderCore;
using SyviRo.Loader.CommunicationCore.Properties;
using SyviRo.Loader.CommunicationCore.Tcp.Shared;

namespace SyviRo.Loader.CommunicationCore.Tcp.Client
{
	/// <summary>
	/// Класс, устанавливающий соединение с сервером и возвращающий TaltatiaTcpClient. В параметрах - адрес и порт сервера, контракты. 
	/// </summary>
	public static class TaltatiaTcpClientManager
	{
		/// <summary>
		/// Устанавливает соединение с сервером и возвращает клиент.
		/// </summary>
		/// <param name="serverAddress"></param>
		/// <param name="contractId"></param>
		/// <returns></returns>
		/// <exception cref="Exception"></exception>
		public static ITaltatiaEndpoint GetEndpoint(ServerAddress serverAddress, byte contractId)
		{
			// TaltatiaHttpClient
			if (serverAddress.Uri is not null)
			{
				// When a Uri is set, the HTTP transport is chosen and Host and Port are ignored.
				TaltatiaHttpClient httpClient = new TaltatiaHttpClient();
				httpClient.Connect(serverAddress.Uri, new[] { contractId, });
				return httpClient;
			}
			else
			{
				TaltatiaTcpClient tcpClient = new TaltatiaTcpClient();
				// Without a Uri the TCP transport uses Host and Port, so both must be set.
				tcpClient.Connect(serverAddress.Host, serverAddress.Port, false, new[] { contractId, });
				return tcpClient;
			}
		}

		/// <summary>
		/// Разрывает соединение с сервером.
		/// </summary>
		public static void DisconnectContract(byte contractId, TaltatiaTcpClient client)
		{
			// The contractId argument is not used; the whole client connection is dropped.
			client?.Disconnect(false);
		}
	}
}
