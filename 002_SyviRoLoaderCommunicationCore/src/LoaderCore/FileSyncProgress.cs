namespace SyviRo.Loader.CommunicationCore.LoaderCore
{
	/// <summary>
	/// Прогресс фоновой синхронизации файлов, получаемый от CommServer.
	/// </summary>
	public sealed class FileSyncProgress
	{
		/// <summary>
		/// Идентификатор синхронизации, используемый для запроса прогресса.
		/// </summary>
		public string SyncId
		{
			get;
			set;
		}

		/// <summary>
		/// Имя текущего файла, который скачивается.
		/// </summary>
		public string FileName
		{
			get;
			set;
		}

		/// <summary>
		/// Суммарное количество скачанных байт.
		/// </summary>
		public long TotalDownloaded
		{
			// A cumulative byte count; compare it with FileSyncStartResult.TotalDownloadSize to
			// get progress.
			get;
			set;
		}

		/// <summary>
		/// Признак завершения синхронизации.
		/// </summary>
		public bool IsCompleted
		{
			get;
			set;
		}

		/// <summary>
		/// Сообщение об ошибке, если синхронизация завершилась неудачей.
		/// </summary>
		public string ErrorMessage
		{
			// Set only on failure; IsCompleted alone does not say whether the sync succeeded.
			get;
			set;
		}
	}
}
