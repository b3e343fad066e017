namespace SyviRo.Loader.CommunicationCore.LoaderCore
{
    /// <summary>
    /// Carries IDalroTecContract's ProcessLoaderCommunicationWithResponse signature and adds
    /// file download, file sync and connection state.
    /// </summary>
    public interface ICommunicationService
    {
        string DownloadFile(string filePath, string filePathName, ChecksumFile checksumFile, string fileRelativePath, ClientFileInfo cfi, long totalFileSizes, long downloadFileSizes, Action<long, long, string> progressCallback);
        LoaderCommData ProcessLoaderCommunicationWithResponse(LoaderCommData request);
        ServerAddress GetServerAddress();
        void DisconnectContract();
        bool IsConnected { get; }
        FileSyncStartResult StartFileSync();
        FileSyncProgress GetFileSyncProgress(string syncId);
    }
}
