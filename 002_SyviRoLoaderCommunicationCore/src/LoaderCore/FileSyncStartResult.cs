namespace SyviRo.Loader.CommunicationCore.LoaderCore
{
	/// <summary>
	/// Результат запуска фоновой синхронизации файлов.
	/// </summary>
	public sealed class FileSyncStartResult
	{
		/// <summary>
		/// Идентификатор синхронизации для опроса прогресса.
		/// </summary>
		public string SyncId
		{
			get;
			set;
		}

		/// <summary>
		/// Общее количество байт для синхронизации.
		/// </summary>
		public long TotalDownloadSize
		{
			// The denominator for TotalDownloaded progress.
			get;
			set;
		}
	}
}
