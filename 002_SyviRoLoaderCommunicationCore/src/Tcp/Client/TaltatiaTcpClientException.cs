using SyviRo.Loader.CommunicationCore.Utils;
using System;

namespace SyviRo.Loader.CommunicationCore.Tcp.Client
{
	/// <summary>
	/// Общее исключение для всех TCP Client контрактов
	/// </summary>
	[Serializable]
	public class TaltatiaTcpClientException : Exception
	{
		public TaltatiaTcpClientException() { }
		/// <summary>
		/// Contract methods put the inner error text after a "--" separator line in the message.
		/// </summary>
		public TaltatiaTcpClientException(string message) : base(message) { }
		public TaltatiaTcpClientException(string message, System.Exception inner) : base(message, inner) { }
	}
}
