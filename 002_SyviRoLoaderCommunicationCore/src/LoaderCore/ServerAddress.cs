using System;
using System.Net;

namespace SyviRo.Loader.CommunicationCore.LoaderCore
{
	/// <summary>
	/// Класс для хранения адреса сервера.
	/// </summary>
	public class ServerAddress
	{
		/// <summary>
		/// Хост сервера
		/// </summary>
		public IPAddress Host { get; set; }

		/// <summary>
		/// Порт сервера
		/// </summary>
		public int Port { get; set; }

		/// <summary>
		/// Uri для HTTP транспорта
		/// </summary>
		public Uri Uri { get; set; }

		/// <summary>
		/// Осуществляет парсинг строки подключения (host:port).
		/// </summary>
		/// <param name="input">Строка подключения в формате host:port.</param>
		public static ServerAddress Parse(string input)
		{
			string[] parts = input.Split(':');
			if (parts.Length < 2)
			{
				try
				{
					// Without a port, the default TCP port is used; an unparsable host falls back
					// to loopback.
					return new ServerAddress(IPAddress.Parse(parts[0]), TcpSettings.Port); // Default port.
				}
				catch
				{
					return new ServerAddress(IPAddress.Parse("127.0.0.1"), TcpSettings.Port); // Default host.
				}
			}

			// Extra colons are ignored, so IPv6 text does not parse here. Parse throws on a bad
			// port or host, and a null input throws before any fallback.
			return new ServerAddress(IPAddress.Parse(parts[0]), int.Parse(parts[1]));
		}

		public ServerAddress(IPAddress host, int port)
		{
			// Uri stays null here, which means this address always selects the TCP transport.
			Host = host;
			Port = port;
		}

		/// <summary>
		/// Строковое представление адреса (host:port).
		/// </summary>
		public override string ToString()
		{
			return $"{Host}:{Port}";
		}
	}
}
