namespace SyviRo.Loader.CommunicationCore.LoaderCore
{
	/// <summary>
	/// Результат выполнения команды SaveFileToClient/ContinueDownloadOfFile.
	/// </summary>
	public sealed class DownloadFileResult
	{
		/// <summary>
		/// MD5 ответа по байтам файла.
		/// </summary>
		public string Md5
		{
			get;
			set;
		}

		/// <summary>
		/// Количество фактически принятых байт в текущей команде.
		/// </summary>
		public long BytesWritten
		{
			// This counts only the bytes of the current command, not a running total across
			// commands.
			get;
			set;
		}
	}
}
