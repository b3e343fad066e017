using System;

namespace SyviRo.Loader.CommunicationCore.LoaderCore
{
	/// <summary>
	/// Specific exception for situations when CommunicationService is not available.
	/// </summary>
	public sealed class CommunicationServiceUnavailableException : ApplicationException
	{
		/// <summary>
		/// Kind of the failure that caused this exception.
		/// </summary>
		public CommunicationServiceFailureKind FailureKind { get; }

		/// <summary>
		/// Logical operation that was being executed when the failure occurred.
		/// </summary>
		public string Operation { get; }

		public CommunicationServiceUnavailableException(
			CommunicationServiceFailureKind failureKind,
			string operation,
			string message,
			Exception innerException = null)
			: base(message, innerException)
		{
			FailureKind = failureKind;
			// A null operation is stored as an empty string, so Operation is never null.
			Operation = operation ?? string.Empty;
		}

		/// <summary>
		/// Создаёт исключение на основе таймаута операции.
		/// </summary>
		public static CommunicationServiceUnavailableException CreateTimeout(string operation, Exception innerException)
		{
			// Each factory method pairs a fixed user-facing Czech message with its own
			// FailureKind; callers branch on FailureKind, not on the message text.
			string message = $"Služba komunikace TALTATIA neodpověděla včas. Zkuste to prosím znovu.";
			return new CommunicationServiceUnavailableException(
				CommunicationServiceFailureKind.Timeout,
				operation,
				message,
				innerException);
		}

		/// <summary>
		/// Создаёт исключение на основе факта, что сервис вообще не запущен.
		/// </summary>
		public static CommunicationServiceUnavailableException CreateNotRunning(string operation, Exception innerException)
		{
			string message = $"Služba komunikace TALTATIA není dostupná. Zkuste to prosím znovu.";
			return new CommunicationServiceUnavailableException(
				CommunicationServiceFailureKind.ServiceNotRunning,
				operation,
				message,
				innerException);
		}

		/// <summary>
		/// Создаёт исключение для общего случая ошибки коммуникации.
		/// </summary>
		public static CommunicationServiceUnavailableException CreateCommunicationError(string operation, Exception innerException)
		{
			string message = $"Spojení se službou komunikace TALTATIA bylo přerušeno. Zkuste to prosím znovu.";
			return new CommunicationServiceUnavailableException(
				CommunicationServiceFailureKind.CommunicationError,
				operation,
				message,
				innerException);
		}

		/// <summary>
		/// Создаёт исключение для ситуации, когда сервис разорвал соединение
		/// в середине выполнения операции (например, перезапуск службы при обновлении).
		/// </summary>
		public static CommunicationServiceUnavailableException CreateServiceDisconnected(string operation, Exception innerException)
		{
			// Separate from CommunicationError so that a restart of the service during an
			// operation can be told apart from a general failure.
			string message = $"Služba komunikace TALTATIA neočekávaně ukončila spojení (pravděpodobně se restartuje). Zkuste to prosím znovu.";
			return new CommunicationServiceUnavailableException(
				CommunicationServiceFailureKind.ServiceDisconnected,
				operation,
				message,
				innerException);
		}
	}
}
