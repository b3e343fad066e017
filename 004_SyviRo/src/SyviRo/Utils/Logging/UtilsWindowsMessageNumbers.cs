namespace SyviRo.Utils.Logging;

/// <summary>
/// Номера сообщений для Windows Event Log (Event ID).
/// Общие сообщения: 1000-9999.
/// </summary>
public static class UtilsWindowsMessageNumbers
{
	/// <summary>Общее сообщение без диапазона.</summary>
	public const int GeneralMessage = 1111;
	/// <summary>ошибка записи в лог.</summary>
	public const int LoggingError = 5001;
	/// <summary>
	/// Logging codes run from 5001 to 5004; new general codes stay within 1000-9999.
	/// </summary>
	public const int LoggingStoppedError = 5002;
	public const int LogSettingsNotFound = 5003;
	public const int LogSettingsFileError = 5004;
}
