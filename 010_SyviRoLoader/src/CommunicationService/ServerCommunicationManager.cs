/*
 * Downloads one file from a loader server in gzip chunks, rebuilds it in memory, decompresses it
 * to disk and checks its tag, and forwards other calls to the shared TCP client.
 * DownloadFileToPath first tries a configured proxy on its own short-lived connection. It falls
 * back to the main client on any failure other than a full disk or out-of-memory.
 * DownloadFileToPathInternal runs the chunk loop: the first reply fixes the total size and the
 * buffer, later requests ask for the next offset and length, and a FileNotFound at offset zero can
 * retry once without the leading Client folder. A failure during decompression or the tag checks
 * deletes the target file, and a disk-full IOException anywhere in the inner chain is rewrapped
 * with a user-facing message.
 */
using System;
using System.IO;
using SyviRo.Loader.CommunicationCore;
using SyviRo.Loader.CommunicationCore.Tcp.Shared;
using SyviRo.Loader.CommunicationCore.LoaderCore;

namespace SyviRo.Loader.CommunicationService;

public class ServerCommunicationManager : ICommunicationService {
    /// <summary>
    /// Client and address are required. clientVersion is sent with every chunk request, and
    /// proxyInfo, when present and valid, enables the proxy attempt.
    /// </summary>
    public ServerCommunicationManager(LoaderCommunicationTcpClient tcpClient, ServerAddress serverAddress, string clientVersion = null, ProxyInfo proxyInfo = null) {
        this.tcpClient = tcpClient ?? throw new ArgumentNullException(nameof(tcpClient));
        this.serverAddress = serverAddress ?? throw new ArgumentNullException(nameof(serverAddress));
        this.clientVersion = clientVersion;
        this.proxyInfo = proxyInfo;
    }

    /// <summary>
    /// Largest chunk requested per round trip, 512 KiB; the last chunk asks only for what remains.
    /// </summary>
    private const int transferByeSize = 524288;
    /// <summary>
    /// Upper bound, 1 GiB, on the compressed size the server may announce, which keeps the cast to
    /// int and the single in-memory buffer within range.
    /// </summary>
    private const long maxGzipBytes = 1073741824L;

    private readonly LoaderCommunicationTcpClient tcpClient;
    private readonly ServerAddress serverAddress;
    private readonly string clientVersion;
    private readonly ProxyInfo proxyInfo;

    public bool IsConnected => this.tcpClient.IsConnected;

    /// <summary>
    /// Downloads through DownloadFileToPath, then records the resulting tag in the checksum file
    /// under the relative path when a checksum file is given; the returned value is the target path
    /// passed in, unchanged.
    /// </summary>
    public string DownloadFile(string filePath, string filePathName, ChecksumFile checksumFile, string fileRelativePath, ClientFileInfo cfi, long totalFileSizes, long downloadFileSizes, Action<long, long, string> progressCallback) {
        var result = this.DownloadFileToPath(filePath, filePathName, fileRelativePath, cfi, totalFileSizes, downloadFileSizes, progressCallback);

        checksumFile?.SetFileCrc(fileRelativePath, result.Md5);

        return filePathName;
    }

    /// <summary>
    /// The main client is used only when no valid proxy is set or the proxy attempt failed with an
    /// exception that TryDownloadViaProxy swallowed.
    /// </summary>
    public DownloadFileResult DownloadFileToPath(string filePath, string filePathName, string fileRelativePath, ClientFileInfo cfi, long totalFileSizes, long downloadFileSizes, Action<long, long, string> progressCallback = null) {
        if (this.TryDownloadViaProxy(filePath, filePathName, fileRelativePath, cfi, totalFileSizes, downloadFileSizes, progressCallback, out var proxyResult)) {
            return proxyResult;
        }

        return this.DownloadFileToPathInternal(this.tcpClient, filePath, filePathName, fileRelativePath, cfi, totalFileSizes, downloadFileSizes, progressCallback);
    }

    private DownloadFileResult DownloadFileToPathInternal(LoaderCommunicationTcpClient client, string filePath, string filePathName, string fileRelativePath, ClientFileInfo cfi, long totalFileSizes, long downloadFileSizes, Action<long, long, string> progressCallback) {
        var firstFlag = true;
        var fileByteInfo = (byte[])null;
        var startSendBytes = 0;
        var remainBytes = int.MaxValue;
        var lcd = new LoaderCommData();
        var currentClientFileInfo = cfi;
        var usedClientRootFallback = false;
        ClientFileInfo cfiFromServer;

        // Example with a 1,200,000-byte gzip: requests of 524288 at offset 0, 524288 at 524288,
        // then 151424 at 1048576, after which remainBytes reaches 0 and the loop ends.
        while (true) {
            // objem byte ktery budu ve vysledek odesilat
            var transferBytes = remainBytes;
            if (transferByeSize < transferBytes) {
                transferBytes = transferByeSize;
            }

            // MessageInfo carries offset and length as "offset|length|", e.g. "524288|524288|" for
            // the second chunk.
            lcd.MessageType = "GetDownloadFile";
            lcd.MessageInfo = startSendBytes.ToString() + "|" + transferBytes.ToString() + "|";
            lcd.ClientFileInfo = currentClientFileInfo;
            lcd.ClientVersion = this.clientVersion;

            var dataIn = client.ProcessLoaderCommunicationWithResponse(lcd);

            if (dataIn.MessageType == "FileNotFound") {
                // The retry happens only before any bytes arrived and only once, so buffer and
                // offset are still empty and the next request reuses offset 0 with the rewritten
                // folder.
                if (startSendBytes == 0 && !usedClientRootFallback && TryCreateClientRootFallback(currentClientFileInfo, out var fallbackClientFileInfo)) {
                    usedClientRootFallback = true;
                    currentClientFileInfo = fallbackClientFileInfo;
                    TaltatiaTcpShared.Info("Download retry without Client prefix file={0} originalFolder={1} fallbackFolder={2}", cfi?.FileName, cfi?.ContentFolder, currentClientFileInfo?.ContentFolder);
                    continue;
                }

                throw new ApplicationException(string.Format("Requested file [{0}] not found on server.", currentClientFileInfo.ToString()));
            }

            if (dataIn.MessageType == "LostConnection") {
                // The server's exception text becomes the inner exception, and its message is
                // appended to the outer one.
                throw new ApplicationException("Connection lost\r\n" + dataIn.MsgException.Message, new Exception(dataIn.MsgException.ExceptionString));
            }

            if (dataIn.MessageType != "DownloadFile") {
                throw new ApplicationException("Unexpected response " + dataIn.MessageType);
            }

            if (dataIn.LoaderByteContent == null) {
                throw new ApplicationException("Unexpected response - empty content");
            }

            cfiFromServer = dataIn.ClientFileInfo;
            // Every chunk must describe the same file that was requested (the fallback info if one
            // was used), so chunks of different files never mix in one buffer.
            if (ClientHelper.CompareTo(currentClientFileInfo, cfiFromServer) != 0) {
                throw new ApplicationException(string.Format("Unexpected FileInfo\r\n[{0}]\r\n[{1}]", currentClientFileInfo, cfiFromServer));
            }

            // Only the first reply carries the total compressed size in MessageInfo; it must parse
            // and lie in 0..1 GiB before the buffer is allocated.
            if (firstFlag) {
                firstFlag = false;
                if (!long.TryParse(dataIn.MessageInfo, out var totalGzipBytesLong) || totalGzipBytesLong < 0 || totalGzipBytesLong > maxGzipBytes) {
                    throw new ApplicationException(string.Format("Unexpected gzip size for file [{0}]: {1}", fileRelativePath, dataIn.MessageInfo));
                }
                var totalGzipBytes = (int)totalGzipBytesLong;
                fileByteInfo = new byte[totalGzipBytes];

                // The first step advances by what actually arrived instead of the requested
                // 524288, since the file may be smaller than one chunk.
                transferBytes = dataIn.LoaderByteContent.Length;
                remainBytes = totalGzipBytes;
            }

            // A chunk longer than the space left in the buffer makes BlockCopy throw
            // ArgumentException.
            Buffer.BlockCopy(dataIn.LoaderByteContent, 0, fileByteInfo, startSendBytes, dataIn.LoaderByteContent.Length);

            startSendBytes += transferBytes;
            remainBytes -= transferBytes;
            // totalFileSizes is a local copy, so progress grows from the caller's starting value
            // without feeding back to the caller; downloadFileSizes passes through unchanged.
            totalFileSizes += transferBytes;

            if (progressCallback != null) {
                progressCallback(totalFileSizes, downloadFileSizes, cfiFromServer.FileName);
            }

            // A zero-length file also ends here after one round trip, because its first reply sets
            // remainBytes to 0.
            if (remainBytes <= 0) {
                break;
            }
        }

        if (!Directory.Exists(filePath)) {
            Directory.CreateDirectory(filePath);
        }

        // Two expected tags: one from the requested (possibly fallback) info and one from the
        // server's reply; the written file must match both, compared case-insensitively.
        var tag = ClientFileInfo.GetMD5FromFileTag(currentClientFileInfo.FileTag);
        var serverTag = ClientFileInfo.GetMD5FromFileTag(cfiFromServer.FileTag);

        string fileTag;

        try {
            // Decompression writes to filePathName with the server's file time and returns the tag
            // that the two checks compare.
            fileTag = ClientHelper.DecompressGzipBytesWithRetry(fileByteInfo, filePathName, cfiFromServer.FileTime);

            if (!string.Equals(fileTag, serverTag, StringComparison.OrdinalIgnoreCase)) {
                throw new ApplicationException(string.Format("Unexpected File [{0}] checksum\r\n[{1}]\r\n[{2}]", fileRelativePath, fileTag, serverTag));
            }

            if (!string.Equals(fileTag, tag, StringComparison.OrdinalIgnoreCase)) {
                throw new ApplicationException(string.Format("Unexpected File [{0}] checksum\r\n[{1}]\r\n[{2}]", fileRelativePath, fileTag, tag));
            }
        } catch (Exception exception) {
            // Runs for decompression and tag failures alike, before the exception is rethrown or
            // rewrapped, so a mismatching file is not left on disk.
            TryDeletePartialDownloadFile(filePathName);

            if (TryUnwrapDiskFullIOException(exception, out var diskFullException)) {
                throw new ApplicationException(BuildDiskFullMessage(filePathName), diskFullException);
            }

            throw;
        }

        // Best effort: a missing file or any read error leaves 0 instead of failing a download
        // that already passed its checks.
        long bytesWritten = 0;
        try {
            if (File.Exists(filePathName)) {
                bytesWritten = new FileInfo(filePathName).Length;
            }
        } catch (Exception) {
        }

        return new DownloadFileResult {
            Md5 = fileTag,
            BytesWritten = bytesWritten,
        };
    }

    /// <summary>
    /// Returns false with a null result when no valid proxy is set or the attempt failed with an
    /// ordinary exception; the caller then starts over from offset 0 on the main client.
    /// </summary>
    private bool TryDownloadViaProxy(string filePath, string filePathName, string fileRelativePath, ClientFileInfo cfi, long totalFileSizes, long downloadFileSizes, Action<long, long, string> progressCallback, out DownloadFileResult result) {
        result = null;
        if (this.proxyInfo is null || !this.proxyInfo.IsValid) {
            return false;
        }

        try {
            var proxyAddress = new ServerAddress {
                Host = this.proxyInfo.Host,
                Port = this.proxyInfo.Port,
            };
            LoaderCommunicationTcpClient proxyClient = null;

            try {
                // Each attempt opens its own connection and closes it in finally on success and
                // failure, leaving the main client's connection untouched.
                proxyClient = LoaderSharedHelpers.ConnectTcpServer(proxyAddress);
                result = this.DownloadFileToPathInternal(proxyClient, filePath, filePathName, fileRelativePath, cfi, totalFileSizes, downloadFileSizes, progressCallback);
                return true;
            } finally {
                proxyClient?.DisconnectContract();
            }
        } catch (OutOfMemoryException) {
            throw;
        } catch (Exception exception) {
            if (TryUnwrapDiskFullIOException(exception, out _)) {
                throw;
            }

            TaltatiaTcpShared.Info("Proxy download failed, fallback to server. {0}", exception.Message);
            return false;
        }
    }

    /// <summary>
    /// Best effort: a blank path or any delete error is ignored, so the original exception stays
    /// the one reported.
    /// </summary>
    private static void TryDeletePartialDownloadFile(string filePathName) {
        if (string.IsNullOrWhiteSpace(filePathName)) {
            return;
        }

        try {
            if (File.Exists(filePathName)) {
                File.Delete(filePathName);
            }
        } catch (Exception) {
        }
    }

    /// <summary>
    /// Walks the exception and each InnerException in turn and returns the first disk-full
    /// IOException, e.g. one wrapped inside an ApplicationException.
    /// </summary>
    private static bool TryUnwrapDiskFullIOException(Exception exception, out IOException diskFullException) {
        for (var current = exception; current != null; current = current.InnerException) {
            if (current is IOException ioException && IsDiskFullIOException(ioException)) {
                diskFullException = ioException;
                return true;
            }
        }

        diskFullException = null;
        return false;
    }

    private static bool IsDiskFullIOException(IOException exception) {
        if (exception == null) {
            return false;
        }

        // ERROR_DISK_FULL (112), ERROR_HANDLE_DISK_FULL (39)
        var errorCode = exception.HResult & 0xFFFF;
        return errorCode == 112 || errorCode == 39;
    }

    /// <summary>
    /// Names the target folder, or a placeholder word when the path has no folder part or
    /// GetDirectoryName throws on it.
    /// </summary>
    private static string BuildDiskFullMessage(string filePathName) {
        var directory = string.Empty;
        try {
            directory = Path.GetDirectoryName(filePathName) ?? string.Empty;
        } catch {
        }

        return string.Format("Na stanici není dostatek volného místa pro stažení souborů klienta Northwind. Uvolněte místo a spusťte klienta znovu. Cílová složka: {0}", string.IsNullOrWhiteSpace(directory) ? "(neznámá)" : directory);
    }

    public LoaderCommData ProcessLoaderCommunicationWithResponse(LoaderCommData request) {
        return this.tcpClient.ProcessLoaderCommunicationWithResponse(request);
    }

    public ServerAddress GetServerAddress() {
        return this.serverAddress;
    }

    public void DisconnectContract() {
        this.tcpClient.DisconnectContract();
    }

    /// <summary>
    /// Both sync entry points reject the call with NotSupportedException.
    /// </summary>
    public FileSyncStartResult StartFileSync() {
        throw new NotSupportedException("File sync must be executed through CommunicationService.");
    }

    public FileSyncProgress GetFileSyncProgress(string syncId) {
        throw new NotSupportedException("File sync must be executed through CommunicationService.");
    }

    /// <summary>
    /// Only a ContentFolder equal to Client or starting with Client\ or Client/ (any case, after
    /// trimming) qualifies. "Client" becomes an empty folder, and longer values go through
    /// VendorDetection.RemoveFirstPathPart, on a clone so the caller's info stays as it was.
    /// </summary>
    private static bool TryCreateClientRootFallback(ClientFileInfo source, out ClientFileInfo fallback) {
        fallback = null;
        if (source is null || string.IsNullOrWhiteSpace(source.ContentFolder)) {
            return false;
        }

        var contentFolder = source.ContentFolder.Trim();
        var isClientRoot = contentFolder.Equals("Client", StringComparison.OrdinalIgnoreCase);
        if (!isClientRoot
            && !contentFolder.StartsWith("Client\\", StringComparison.OrdinalIgnoreCase)
            && !contentFolder.StartsWith("Client/", StringComparison.OrdinalIgnoreCase)) {
            return false;
        }

        var fallbackFolder = isClientRoot ? string.Empty : VendorDetection.RemoveFirstPathPart(contentFolder);
        fallback = source.Clone();
        fallback.ContentFolder = fallbackFolder;
        return true;
    }
}
