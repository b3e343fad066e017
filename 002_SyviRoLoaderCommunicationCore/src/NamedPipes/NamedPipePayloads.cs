using SyviRo.Loader.CommunicationCore.LoaderCore;

namespace SyviRo.Loader.CommunicationCore.NamedPipes
{
	/// <summary>
	/// Отдельные типизированные payload/result для первого progress/cancel ядра.
	/// Внешний контракт Named Pipes остается JSON envelope plus UTF-8 byte[] LoaderByteContent.
	/// </summary>
	public sealed class HelloPayload
	{
		public string ClientType { get; set; }

		public int WinProcessId { get; set; }

		public string UserSid { get; set; }

		public string UserProfilePath { get; set; }

		public string[] Args { get; set; }
	}

	public sealed class StartNonvisualRequestPayload
	{
		public string[] Args { get; set; }

		public string ClientType { get; set; }

		public string RuntimeVersion { get; set; }
	}

	public sealed class StartNonvisualResponsePayload
	{
		public string SessionId { get; set; }

		public ServerAddress ServerAddress { get; set; }

		public string VisualLoaderPath { get; set; }

		public bool RequiresWinLoaderSwitch { get; set; }

		public string WinLoaderPath { get; set; }

		public LoaderCommData ClientInfoRequest { get; set; }

		public LoaderCommData ClientInfoResponse { get; set; }

		public string CommLoaderVersion { get; set; }

		public string ServerRuntime { get; set; }

		public bool LegacyServerRuntimeFallback { get; set; }

		public string Status { get; set; }

		public string Message { get; set; }
	}

	public sealed class CommRequestPayload
	{
		public LoaderCommData Request { get; set; }
	}

	public sealed class CommResponsePayload
	{
		public LoaderCommData Response { get; set; }
	}

	public sealed class DownloadFileRequestPayload
	{
		// 2026-03-02: Имя локального write-root для CLIENT_FILE_INFO / SAVE_FILE_TO_CLIENT (legacy совместимость).
		public string FilePath { get; set; }

		// 2026-03-02: Абсолютный путь файла на сервере.
		public string FilePathName { get; set; }

		// 2026-03-02: Явный относительный путь файла для локального сохранения (приоритетный источник имени).
		public string FileRelativePath { get; set; }

		// 2026-03-02: Метаданные файла клиента для сверки после скачивания.
		public ClientFileInfo ClientFileInfo { get; set; }

		// 2026-03-02: Полный объем скачивания (если требуется backend-контрактом).
		public long TotalFileSizes { get; set; }

		// 2026-03-02: Объем этого шага скачивания.
		public long DownloadFileSizes { get; set; }
	}

	public sealed class DownloadFileResponsePayload
	{
		public string FilePathName { get; set; }

		public string Md5 { get; set; }

		public long BytesWritten { get; set; }
	}

	/// <summary>
	/// Payload для фоновой синхронизации файлов через Named Pipes.
	/// </summary>
	public sealed class StartFileSyncRequestPayload
	{
	}

	/// <summary>
	/// Ответ на запуск фоновой синхронизации.
	/// </summary>
	public sealed class StartFileSyncResponsePayload
	{
		public string SyncId { get; set; }

		public long TotalDownloadSize { get; set; }
	}

	/// <summary>
	/// Payload для получения прогресса фоновой синхронизации.
	/// </summary>
	public sealed class FileSyncProgressRequestPayload
	{
		public string SyncId { get; set; }
	}

	/// <summary>
	/// Ответ с прогрессом фоновой синхронизации.
	/// </summary>
	public sealed class FileSyncProgressResponsePayload
	{
		public string SyncId { get; set; }

		public string FileName { get; set; }

		public long TotalDownloaded { get; set; }

		public bool IsCompleted { get; set; }

		public string ErrorMessage { get; set; }
	}

	public sealed class DisconnectPayload
	{
		public string Reason { get; set; }
	}

	/// <summary>
	/// Heartbeat для индикации активности сессии.
	/// </summary>
	public sealed class HeartbeatPayload
	{
		public string Status { get; set; }
	}

	/// <summary>
	/// Запрос на отмену текущей операции.
	/// </summary>
	public sealed class CancelRequestPayload
	{
		public string RequestIdToCancel { get; set; }

		public string Reason { get; set; }
	}

	/// <summary>
	/// Fail-fast проверка content-oriented payload/result.
	/// SaveFileToClient обязан использовать LoaderByteContent, а не FileBytesContent/FileContent.
	/// </summary>
	public static class NamedPipePayloadValidator
	{
		/// <summary>
		/// Returns null when the envelope is valid and an error text otherwise; a null envelope
		/// counts as valid.
		/// </summary>
		public static string ValidateEnvelope<TPayload>(NamedPipeEnvelope<TPayload> envelope)
		{
			if (envelope == null)
			{
				return null;
			}

			// The context string prefixes the error text with a path such as
			// "X.Payload.Request.LoaderByteContent".
			string payloadContext = string.IsNullOrWhiteSpace(envelope.MessageType)
				? "Payload"
				: envelope.MessageType + ".Payload";
			return ValidatePayload(envelope.Payload, payloadContext);
		}

		public static string ValidatePayload(object payload, string payloadContext = "Payload")
		{
			if (payload == null)
			{
				return null;
			}

			// Only the payload types listed below are checked for LoaderByteContent; any other
			// payload type always passes.
			if (payload is LoaderCommData loaderCommData)
			{
				return LoaderCommData.ValidateLoaderByteContentLength(
					loaderCommData,
					AppendLoaderByteContentSegment(payloadContext));
			}

			if (payload is CommRequestPayload requestPayload)
			{
				return LoaderCommData.ValidateLoaderByteContentLength(
					requestPayload.Request,
					AppendLoaderByteContentSegment(payloadContext + ".Request"));
			}

			if (payload is CommResponsePayload responsePayload)
			{
				return LoaderCommData.ValidateLoaderByteContentLength(
					responsePayload.Response,
					AppendLoaderByteContentSegment(payloadContext + ".Response"));
			}

			if (payload is StartNonvisualResponsePayload startResponsePayload)
			{
				// The ?? operator returns the first error found, so ClientInfoResponse is checked
				// only when ClientInfoRequest passes.
				return LoaderCommData.ValidateLoaderByteContentLength(
						startResponsePayload.ClientInfoRequest,
						AppendLoaderByteContentSegment(payloadContext + ".ClientInfoRequest"))
					?? LoaderCommData.ValidateLoaderByteContentLength(
						startResponsePayload.ClientInfoResponse,
						AppendLoaderByteContentSegment(payloadContext + ".ClientInfoResponse"));
			}

			// Payloads without LoaderCommData content are not validated.
			return null;
		}

		private static string AppendLoaderByteContentSegment(string context)
		{
			return string.IsNullOrWhiteSpace(context)
				? "LoaderByteContent"
				: context + ".LoaderByteContent";
		}
	}
}
