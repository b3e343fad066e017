/*
 * Defines the JSON envelope carried by every Named Pipe message, with its typed payload and an
 * optional error object.
 */
using System;

namespace SyviRo.Loader.CommunicationCore.NamedPipes
{
	/// <summary>
	/// Единый конверт сообщений Named Pipe (JSON envelope).
	/// </summary>
	public sealed class NamedPipeEnvelope<TPayload>
	{
		public int ProtocolVersion { get; set; } = 1;

		public string MessageType { get; set; }

		public string RequestId { get; set; }

		public string SessionId { get; set; }

		public string TimestampUtc { get; set; }

		public TPayload Payload { get; set; }

		public NamedPipeError Error { get; set; }

		/// <summary>
		/// Each call gets a new GUID request id in "D" form and the current UTC time in round-trip
		/// "o" format; Error is left null.
		/// </summary>
		public static NamedPipeEnvelope<TPayload> Create(string messageType, string sessionId, TPayload payload)
		{
			return new NamedPipeEnvelope<TPayload>
			{
				ProtocolVersion = 1,
				MessageType = messageType,
				RequestId = Guid.NewGuid().ToString("D"),
				SessionId = sessionId,
				TimestampUtc = DateTime.UtcNow.ToString("o"),
				Payload = payload
			};
		}
	}

	/// <summary>
	/// Ошибка обработки запроса по Named Pipes.
	/// </summary>
	public sealed class NamedPipeError
	{
		public string ErrorCode { get; set; }

		public string Message { get; set; }

		public string StackTrace { get; set; }
	}
}
