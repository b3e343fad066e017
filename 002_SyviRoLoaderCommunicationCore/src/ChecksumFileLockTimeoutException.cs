/*
 * Exception raised when a checksum file lock times out; it keeps the file path and timeout as
 * properties and builds a user message with an administrator detail line.
 */
using System;

namespace SyviRo.Loader.CommunicationCore
{
  public sealed class ChecksumFileLockTimeoutException : ApplicationException
  {
    public ChecksumFileLockTimeoutException(string checksumFilePath, TimeSpan timeout)
      : base(BuildMessage(checksumFilePath, timeout))
    {
      ChecksumFilePath = checksumFilePath;
      Timeout = timeout;
    }

    public string ChecksumFilePath { get; }

    public TimeSpan Timeout { get; }

    private static string BuildMessage(string checksumFilePath, TimeSpan timeout)
    {
      // A null path prints as empty, and the int cast truncates minutes, so a 90-second timeout
      // shows as 1.
      return String.Format(
        "TALTATIA je momentálně používán. Zkuste prosím znovu.{0}{0}" +
        "Detail pro správce:{0}" +
        "zámek '{1}' > {2} min.",
        Environment.NewLine,
        checksumFilePath ?? String.Empty,
        (int)timeout.TotalMinutes);
    }
  }
}
