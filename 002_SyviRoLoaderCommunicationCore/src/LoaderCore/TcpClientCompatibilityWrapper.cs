/*
 * Adapts a LoaderCommunicationTcpClient to ICommunicationService. DownloadFile drives the transfer
 * itself: it requests the file in chunks of at most 524288 bytes with GetDownloadFile messages and
 * checks each response's type and file info. It collects the gzip bytes in memory, then hands them
 * to ClientHelper.DecompressGzipBytes and checks the returned checksum against both the requested
 * and the returned file tag. If the first chunk is reported missing, TryCreateClientRootFallback
 * allows one retry with a leading Client folder removed. Message exchange and disconnect go
 * straight to the wrapped client; the file sync members always throw.
 */
using SyviRo.Loader.CommunicationCore.Tcp.Shared;

namespace SyviRo.Loader.CommunicationCore.LoaderCore
{
    /// <summary>
    /// Compatibility wrapper around <see cref="LoaderCommunicationTcpClient"/> that exposes the
    /// <see cref="ICommunicationService"/> DownloadFile/ProcessLoaderCommunication API names.
    /// </summary>
    public class TcpClientCompatibilityWrapper : ICommunicationService
    {
        /// <summary>
        /// Never null; the constructor rejects null.
        /// </summary>
        private readonly LoaderCommunicationTcpClient tcpClient;
        /// <summary>
        /// Not checked, so GetServerAddress may return null.
        /// </summary>
        private readonly ServerAddress serverAddress;

        public TcpClientCompatibilityWrapper(LoaderCommunicationTcpClient tcpClient, ServerAddress serverAddress)
        {
            this.tcpClient = tcpClient ?? throw new ArgumentNullException(nameof(tcpClient));
            this.serverAddress = serverAddress;
        }

        /// <summary>
        /// Downloads a file from the server using TCP protocol.
        /// Compatible with ICommunicationService.DownloadFile signature.
        /// </summary>
        public string DownloadFile(string filePath, string filePathName, ChecksumFile checksumFile,
            string fileRelativePath, ClientFileInfo cfi,
            long totalFileSizes, long downloadFileSizes,
            Action<long, long, string> progressCallback)
        {
            // The first response carries the total gzip size, and content is allocated only then.
            bool first = true;
            byte[] content = null;
            int compressFileOffset = 0;
            // int.MaxValue until the size is known, so the first request asks for a full
            // 524288-byte chunk.
            int remainingFileSize = int.MaxValue;
            LoaderCommData reqxml = new LoaderCommData();
            var requestedFileInfo = cfi;
            bool retriedWithoutClientPrefix = false;
            ClientFileInfo respFileInfo;

            while (true)
            {
                // Chunk size is min(remaining, 524288). For a 1,200,000-byte gzip the requests are
                // 524288, 524288 and 151424 bytes at offsets 0, 524288 and 1048576, after which
                // remaining reaches 0.
                int chunkSize = remainingFileSize;
                if (chunkSize > 524288)
                {
                    chunkSize = 524288;
                }

                reqxml.MessageType = "GetDownloadFile";
                // Offset and length are sent as "offset|length|", e.g. "524288|524288|".
                reqxml.MessageInfo = compressFileOffset.ToString() + "|" + chunkSize.ToString() + "|";
                reqxml.ClientFileInfo = requestedFileInfo;

                LoaderCommData respxml = tcpClient.ProcessLoaderCommunicationWithResponse(reqxml);

                if (respxml.MessageType == "FileNotFound")
                {
                    // The fallback is tried only for the first chunk and only once; a FileNotFound
                    // later, or after the retry, ends the download with an exception.
                    if (compressFileOffset == 0 &&
                        !retriedWithoutClientPrefix &&
                        TryCreateClientRootFallback(requestedFileInfo, out var fallbackFileInfo))
                    {
                        retriedWithoutClientPrefix = true;
                        requestedFileInfo = fallbackFileInfo;
                        TaltatiaTcpShared.Info(
                            "Legacy TCP download retry without Client prefix file={0} originalFolder={1} fallbackFolder={2}",
                            cfi?.FileName,
                            cfi?.ContentFolder,
                            requestedFileInfo?.ContentFolder);
                        // Restarts the loop with the fallback file info; the offset is still 0, so
                        // the request repeats from the start.
                        continue;
                    }

                    throw new ApplicationException(
                        string.Format("Requested file [{0}] not found on server.", requestedFileInfo.ToString()));
                }

                if (respxml.MessageType == "LostConnection")
                {
                    throw new ApplicationException("Connection lost\r\n" +
                        respxml.MsgException.Message, new Exception(respxml.MsgException.ExceptionString));
                }

                if (respxml.MessageType != "DownloadFile")
                {
                    throw new ApplicationException("Unexpected response " + respxml.MessageType);
                }

                if (respxml.LoaderByteContent == null)
                {
                    throw new ApplicationException("Unexpected response - empty content");
                }

                // Each response must match requestedFileInfo by ClientHelper.CompareTo; after a
                // fallback that is the folder-stripped copy.
                respFileInfo = respxml.ClientFileInfo;

                // Verify file info matches
                if (ClientHelper.CompareTo(requestedFileInfo, respFileInfo) != 0)
                {
                    throw new ApplicationException(string.Format("Unexpected FileInfo\r\n[{0}]\r\n[{1}]", requestedFileInfo, respFileInfo));
                }

                if (first)
                {
                    first = false;
                    // The size is accepted only from 0 to 1073741824 bytes (1 GiB), so the checked
                    // cast below cannot overflow.
                    if (!long.TryParse(respxml.MessageInfo, out long filesize) ||
                        filesize < 0 ||
                        filesize > 1073741824L)
                    {
                        throw new ApplicationException(
                            string.Format(
                                "Unexpected gzip size for file [{0}]: {1}",
                                fileRelativePath,
                                respxml.MessageInfo));
                    }

                    int byteCount = checked((int)filesize);
                    content = new byte[byteCount];
                    // On the first chunk the cursor advances by the bytes actually received; on
                    // later chunks it advances by the requested chunkSize. A zero-length file with
                    // empty content ends after the first pass with remaining 0.
                    chunkSize = respxml.LoaderByteContent.Length;
                    remainingFileSize = byteCount;
                }

                // A chunk larger than the space left in content makes BlockCopy throw.
                System.Buffer.BlockCopy(
                    respxml.LoaderByteContent, 0,
                    content, compressFileOffset,
                    respxml.LoaderByteContent.Length);

                compressFileOffset += chunkSize;
                remainingFileSize -= chunkSize;
                // totalFileSizes is this method's copy of the caller's running total; it grows
                // with each chunk and goes to the callback, while the caller's variable stays
                // unchanged.
                totalFileSizes += chunkSize;

                if (progressCallback != null)
                {
                    progressCallback(totalFileSizes, downloadFileSizes, respFileInfo.FileName);
                }

                if (remainingFileSize <= 0)
                    break;
            }

            // The folder is created only after every chunk has arrived, so a failed transfer
            // creates no folder.
            if (!Directory.Exists(filePath))
            {
                Directory.CreateDirectory(filePath);
            }

            string fileChecksum = ClientFileInfo.GetMD5FromFileTag(requestedFileInfo.FileTag);
            var filechecksum = ClientHelper.DecompressGzipBytes(content, filePathName);
            // SetLastWriteTimeUtc needs filePathName to exist, so the checksum checks below run
            // with the file already written.
            File.SetLastWriteTimeUtc(filePathName, respFileInfo.FileTime);

            // The returned checksum must equal, ignoring case, the MD5 from the response's file
            // tag and then the one from the requested file tag; either mismatch throws.
            if (!string.Equals(filechecksum, ClientFileInfo.GetMD5FromFileTag(respFileInfo.FileTag), StringComparison.OrdinalIgnoreCase))
            {
                throw new ApplicationException(string.Format("Unexpected File [{0}] checksum\r\n[{1}]\r\n[{2}]",
                    fileRelativePath, filechecksum, ClientFileInfo.GetMD5FromFileTag(respFileInfo.FileTag)));
            }

            if (!string.Equals(filechecksum, fileChecksum, StringComparison.OrdinalIgnoreCase))
            {
                throw new ApplicationException(string.Format("Unexpected File [{0}] checksum\r\n[{1}]\r\n[{2}]",
                    fileRelativePath, filechecksum, fileChecksum));
            }

            return filePathName;
        }

        private static bool TryCreateClientRootFallback(ClientFileInfo source, out ClientFileInfo fallback)
        {
            fallback = null;
            // Only a non-blank ContentFolder that is exactly Client, or starts with Client\ or
            // Client/, qualifies; a folder such as Clients does not.
            if (source == null || string.IsNullOrWhiteSpace(source.ContentFolder))
            {
                return false;
            }

            string sourceFolder = source.ContentFolder.Trim();
            bool clientRootFolder =
                sourceFolder.Equals("Client", StringComparison.OrdinalIgnoreCase) ||
                sourceFolder.StartsWith("Client\\", StringComparison.OrdinalIgnoreCase) ||
                sourceFolder.StartsWith("Client/", StringComparison.OrdinalIgnoreCase);

            if (!clientRootFolder)
            {
                return false;
            }

            // "Client" becomes the empty folder, and a longer path goes through
            // VendorDetection.RemoveFirstPathPart; the fallback is a Clone of source with only
            // ContentFolder replaced.
            string fallbackFolder = sourceFolder.Equals("Client", StringComparison.OrdinalIgnoreCase)
                ? string.Empty
                : VendorDetection.RemoveFirstPathPart(sourceFolder);

            fallback = source.Clone();
            fallback.ContentFolder = fallbackFolder;
            return true;
        }

        /// <summary>
        /// Sends a loader communication message and gets the response.
        /// </summary>
        public LoaderCommData ProcessLoaderCommunicationWithResponse(LoaderCommData request)
        {
            return tcpClient.ProcessLoaderCommunicationWithResponse(request);
        }

        /// <summary>
        /// Gets the server address being used.
        /// </summary>
        public ServerAddress GetServerAddress()
        {
            return serverAddress;
        }

        /// <summary>
        /// Disconnects from the server gracefully.
        /// </summary>
        public void DisconnectContract()
        {
            tcpClient.DisconnectContract();
        }

        /// <summary>
        /// Returns whether the client is connected (for compatibility).
        /// </summary>
        public bool IsConnected => tcpClient.IsConnected;

        /// <summary>
        /// Starts a desktop-side file sync operation (not supported by TCP wrapper).
        /// </summary>
        /// <returns>File sync start result.</returns>
        public FileSyncStartResult StartFileSync()
        {
            // Always throws, so callers that need file sync must use another ICommunicationService
            // implementation.
            throw new NotSupportedException("File sync requires CommunicationService.");
        }

        /// <summary>
        /// Gets desktop file sync progress (not supported by TCP wrapper).
        /// </summary>
        /// <param name="syncId">Sync operation ID.</param>
        /// <returns>File sync progress.</returns>
        public FileSyncProgress GetFileSyncProgress(string syncId)
        {
            throw new NotSupportedException("File sync requires CommunicationService.");
        }
   }
}
