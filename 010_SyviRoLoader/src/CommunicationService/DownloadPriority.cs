namespace SyviRo.Loader.CommunicationService
{
    /// <summary>
    /// Order of the download queue: a lower value runs first, and a User item cancels running work
    /// of a higher value.
    /// </summary>
    internal enum DownloadPriority
    {
        User = 0,
        Proxy = 1,
        Background = 2
    }
}
