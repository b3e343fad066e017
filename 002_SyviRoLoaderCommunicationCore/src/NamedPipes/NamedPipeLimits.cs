namespace SyviRo.Loader.CommunicationCore.NamedPipes
{
	/// <summary>
	/// Лимиты Named Pipes-транспорта.
	/// </summary>
	public static class NamedPipeLimits
	{
		/// <summary>
		/// Максимальный размер одного payload (32 MB).
		/// </summary>
		public const int MaxPayloadBytes = 32 * 1024 * 1024; // 32MB
	}
}
