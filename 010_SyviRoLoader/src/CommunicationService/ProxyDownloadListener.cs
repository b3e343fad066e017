/*
 * Serves client files to other loaders over TCP. ProxyDownloadListener registers a
 * ProxyLoaderTcpServer contract with the shared listener manager on one host and port. The server
 * answers only GetDownloadFile requests by resolving the file under the shared client folder. It
 * keeps a cached .gzip copy beside that file and returns one block of the compressed data with
 * size, time and MD5. Other message types get "NotFound", and any exception becomes an "Exception"
 * response instead of propagating.
 */
using System;
using System.IO;
using SyviRo.Loader.CommunicationCore;
using SyviRo.Loader.CommunicationCore.Tcp.Server;
using SyviRo.Loader.CommunicationCore.Tcp.Shared;

namespace SyviRo.Loader.CommunicationService
{
    internal sealed class ProxyDownloadListener : IDisposable
    {
        private readonly string _host;
        private readonly int _port;
        private readonly TaltatiaEncryptionLevel _encryption;
        private readonly TaltatiaTcpListenerManager _listenerManager;
        private readonly ProxyLoaderTcpServer _proxyServer;
        private readonly TaltatiaTcpListenerContract _contract;
        private bool _started;

        public ProxyDownloadListener(string host, int port, TaltatiaEncryptionLevel encryption)
        {
            _host = host;
            _port = port;
            _encryption = encryption;
            _listenerManager = TaltatiaTcpListenerManager.Instance;
            var clientRootPath = ClientHelper.GetSharedFolderPathClient(true);
            _proxyServer = new ProxyLoaderTcpServer(clientRootPath);
            // Stop unregisters by this same contract instance.
            _contract = new TaltatiaTcpListenerContractLoader(_proxyServer);
        }

        public void Start()
        {
            // _started makes repeated Start or Stop calls no-ops, so Dispose after Stop does
            // nothing.
            if (_started)
                return;

            _listenerManager.StartListener(_host, _port, _contract, _encryption);
            _started = true;
            TaltatiaTcpShared.Info("Proxy listener started on {0}:{1}", _host, _port);
        }

        public void Stop()
        {
            if (!_started)
                return;

            _listenerManager.StopContract(_contract);
            _started = false;
            TaltatiaTcpShared.Info("Proxy listener stopped");
        }

        public void Dispose()
        {
            Stop();
        }
    }

    internal sealed class ProxyLoaderTcpServer : IDalroTecTcpContract
    {
        private readonly string _clientRootPath;
        private readonly object _fileReadLock = new object();

        public ProxyLoaderTcpServer(string clientRootPath)
        {
            _clientRootPath = clientRootPath ?? throw new ArgumentNullException(nameof(clientRootPath));
        }

        public LoaderCommData ProcessLoaderCommunicationWithResponse(LoaderCommData commData)
        {
            try
            {
                if (commData == null)
                    return new LoaderCommData { MessageType = "NotFound" };

                if (string.Equals(commData.MessageType, "GetDownloadFile", StringComparison.OrdinalIgnoreCase))
                    return GetDownloadFile(commData);

                return new LoaderCommData { MessageType = "NotFound" };
            }
            catch (Exception ex)
            {
                return new LoaderCommData
                {
                    MessageType = "Exception",
                    MsgException = new ResponseMessageException(ex)
                };
            }
        }

        public bool InitializeContract()
        {
            return true;
        }

        public void DisconnectContract()
        {
        }

        /// <summary>
        /// Replies "FileNotFound" when the request has no file info or the resolved path does not
        /// exist. Otherwise size and time come from the uncompressed file on disk, and the name and
        /// content folder are echoed from the request.
        /// </summary>
        private LoaderCommData GetDownloadFile(LoaderCommData request)
        {
            ClientFileInfo fileInfo = request.ClientFileInfo;
            if (fileInfo == null)
                return new LoaderCommData { MessageType = "FileNotFound" };

            string filePath = TryResolveFilePath(fileInfo, request.ClientVersion);
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
                return new LoaderCommData { MessageType = "FileNotFound" };

            var fileInfoDisk = new FileInfo(filePath);
            var commData = new LoaderCommData
            {
                MessageType = "DownloadFile",
                ClientFileInfo = new ClientFileInfo()
            };

            var clientFileInfo = commData.ClientFileInfo;
            clientFileInfo.ContentFolder = fileInfo.ContentFolder;
            clientFileInfo.FileName = fileInfo.FileName;
            clientFileInfo.FileSize = fileInfoDisk.Length;
            clientFileInfo.FileTime = fileInfoDisk.LastWriteTimeUtc;

            // One lock per server instance serializes hashing, gzip rebuilding and reading for all
            // requests, so two requests cannot rebuild the same .gzip at once.
            lock (_fileReadLock)
            {
                // FileTag is the MD5 of the uncompressed file, not of the gzip data that is sent.
                var md5 = ClientHelper.GetFilesMD5Hash(filePath);
                clientFileInfo.FileTag = md5;

                string gzipFilePath = filePath + ".gzip";
                // The compressed file is kept, with the source's timestamp; it is rebuilt when
                // that timestamp no longer matches the source.
                if (!File.Exists(gzipFilePath) ||
                    File.GetLastWriteTimeUtc(gzipFilePath) != fileInfoDisk.LastWriteTimeUtc)
                {
                    // File.Delete does not throw when the file is absent, so this also covers the
                    // first build.
                    File.Delete(gzipFilePath);
                    ClientHelper.CompressGzip(filePath, gzipFilePath);
                    // Copying the source timestamp onto the gzip file is what the cache check
                    // above compares on the next request.
                    File.SetLastWriteTimeUtc(gzipFilePath, fileInfoDisk.LastWriteTimeUtc);
                }

                // MessageInfo is "blockIndex|loaderSpeed", and a missing or unparsable part leaves
                // 0 because TryParse outputs 0 on failure. Example: "3|500" gives block 3 and
                // speed 500, while "abc" gives block 0.
                string[] messageParts = request.MessageInfo?.Split('|');
                int blockIndex = 0;
                if (messageParts?.Length >= 1)
                    int.TryParse(messageParts[0], out blockIndex);

                int loaderSpeed = 0;
                if (messageParts?.Length >= 2)
                    int.TryParse(messageParts[1], out loaderSpeed);

                byte[] data = ClientHelper.ReadAllFileData(gzipFilePath, 20, 100, blockIndex, loaderSpeed);
                // The reply carries the full compressed length alongside the block.
                commData.MessageInfo = new FileInfo(gzipFilePath).Length.ToString();
                commData.LoaderByteContent = data;
            }

            return commData;
        }

        /// <summary>
        /// Null means the name or folder failed the transfer guards. Example: ContentFolder
        /// "Client/bin", FileName "a.dll" and version "1.2" normalize to "bin". The method tries
        /// root\bin\a.dll, then root\1.2\bin\a.dll. If neither exists, the base path is returned
        /// and the caller's File.Exists check yields FileNotFound.
        /// </summary>
        private string TryResolveFilePath(ClientFileInfo fileInfo, string clientVersion)
        {
            if (fileInfo == null ||
                !LoaderTransferSecurityGuards.IsSafeFileName(fileInfo.FileName) ||
                !LoaderTransferSecurityGuards.IsSafeRelativeContentFolder(fileInfo.ContentFolder, allowEmpty: true))
            {
                return null;
            }

            string contentFolder = NormalizeContentFolder(fileInfo.ContentFolder);
            string baseFilePath = Path.Combine(_clientRootPath, contentFolder, fileInfo.FileName);
            if (File.Exists(baseFilePath))
                return baseFilePath;

            // The version lookup runs only for a version that passes the same folder guard;
            // otherwise the base path is returned unchanged.
            if (string.IsNullOrWhiteSpace(clientVersion) ||
                !LoaderTransferSecurityGuards.IsSafeRelativeContentFolder(clientVersion, false))
                return baseFilePath;

            if (string.IsNullOrEmpty(contentFolder))
            {
                string versionRootPath = Path.Combine(_clientRootPath, clientVersion, fileInfo.FileName);
                if (File.Exists(versionRootPath))
                    return versionRootPath;
            }

            string versionPath = Path.Combine(_clientRootPath, clientVersion, contentFolder, fileInfo.FileName);
            return File.Exists(versionPath) ? versionPath : baseFilePath;
        }

        /// <summary>
        /// Example: "Client/data" becomes "data", "Client" alone becomes empty, and leading
        /// separators are trimmed.
        /// </summary>
        private static string NormalizeContentFolder(string contentFolder)
        {
            if (string.IsNullOrWhiteSpace(contentFolder))
                return string.Empty;

            string normalized = contentFolder.Replace('/', Path.DirectorySeparatorChar);

            if (string.Equals(normalized, "Client", StringComparison.OrdinalIgnoreCase))
                return string.Empty;

            string clientPrefix = "Client" + Path.DirectorySeparatorChar;
            if (normalized.StartsWith(clientPrefix, StringComparison.OrdinalIgnoreCase))
                normalized = normalized.Substring(clientPrefix.Length);

            return normalized.TrimStart(Path.DirectorySeparatorChar);
        }
    }
}
