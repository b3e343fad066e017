/*
 * Downloads and prepares a Windows loader package from a connected server, then checks that it can
 * run on this machine. EnsureWinLoaderForRuntimeAsync settles on a runtime label and reads the
 * version of any loader already prepared. It then runs TryDownloadWinLoaderFromServer inline or
 * queues it. That method asks the server for the loader info and validates the returned manifest.
 * It then fetches each manifest file in gzip chunks into the shared folder, links the shared
 * runtime folder beside the loader, and verifies the result. The remaining helpers normalize
 * runtime labels, build and check manifest paths, describe servers for logs, and test whether
 * other sessions on the same server still use a client version.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using SyviRo.Loader.CommunicationCore;
using SyviRo.Loader.CommunicationCore.LoaderCore;
using SyviRo.Loader.CommunicationCore.Tcp;
using SyviRo.Loader.CommunicationCore.Tcp.Shared;
using SyviRo.Loader.CommunicationCore.Utils;

namespace SyviRo.Loader.CommunicationService
{
    public partial class CommunicationServiceManager
    {
        /// <summary>
        /// Reports whether any session other than excludedSessionId targets the server identified
        /// by serverKey and uses clientVersion. A blank key or version yields false without
        /// scanning. Sessions are matched by rebuilding their key with BuildServerKey, so serverKey
        /// must come from that same method.
        /// </summary>
        private bool HasAnyActiveSessionForUsageVersion(string serverKey, string clientVersion, string excludedSessionId)
        {
            if (string.IsNullOrWhiteSpace(serverKey) || string.IsNullOrWhiteSpace(clientVersion))
            {
                return false;
            }

            foreach (var pair in _sessions)
            {
                // The excluded session is compared case-insensitively, so an id that differs only
                // in letter case is still skipped.
                if (string.Equals(pair.Key, excludedSessionId, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var session = pair.Value;
                // Sessions without a server address cannot be matched to a server key and are
                // ignored.
                if (session?.ServerAddress == null)
                {
                    continue;
                }

                if (!string.Equals(BuildServerKey(session.ServerAddress), serverKey, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (IsVersionUsedBySession(session, clientVersion))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A session uses a version when its reported client version equals it (case-insensitive),
        /// or when its file sync state lists it among its vendor versions. That list lookup uses
        /// the collection's own Contains, not the case-insensitive comparison.
        /// </summary>
        private static bool IsVersionUsedBySession(ServiceSession session, string clientVersion)
        {
            if (session == null || string.IsNullOrWhiteSpace(clientVersion))
            {
                return false;
            }

            if (string.Equals(session.ClientInfoResponse?.ClientVersion, clientVersion, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            var vendorVersions = session.FileSyncState?.VendorVersions;
            return vendorVersions != null && vendorVersions.Contains(clientVersion);
        }

        /// <summary>
        /// Builds a key as "Alias|Host|Port" with null parts turned into empty text. For example,
        /// alias "Main", host "hostA" and port 5000 give "Main|hostA|5000". A null address gives an
        /// empty key, which HasAnyActiveSessionForUsageVersion treats as no match.
        /// </summary>
        private static string BuildServerKey(ServerAddress serverAddress)
        {
            return serverAddress == null
                ? string.Empty
                : $"{serverAddress.Alias ?? string.Empty}|{serverAddress.Host ?? string.Empty}|{serverAddress.Port}";
        }

        /// <summary>
        /// Builds a log label for a usage record. Alias "Main", host "hostA" and port 5000 give
        /// "Main (hostA:5000)". A port of 0 or below drops the ":port" part. With no alias, the
        /// label is the host alone. With neither alias nor host, it falls back to the stored
        /// ServerKey.
        /// </summary>
        private static string DescribeServer(UsageRecord server)
        {
            if (server == null)
            {
                return string.Empty;
            }

            if (!string.IsNullOrWhiteSpace(server.Alias))
            {
                if (!string.IsNullOrWhiteSpace(server.Host))
                {
                    var endpointHost = server.Port > 0 ? $"{server.Host}:{server.Port}" : server.Host;
                    return $"{server.Alias} ({endpointHost})";
                }

                return server.Alias;
            }

            if (!string.IsNullOrWhiteSpace(server.Host))
            {
                return server.Port > 0 ? $"{server.Host}:{server.Port}" : server.Host;
            }

            return server.ServerKey ?? string.Empty;
        }

        /// <summary>
        /// Builds the log label for a live server address. For example, host "hostA", port 5000 and
        /// no alias give "hostA:5000". The endpoint text is built before the alias is checked, so
        /// alias "Main", a null host and port 5000 give "Main (:5000)".
        /// </summary>
        private static string DescribeServer(ServerAddress serverAddress)
        {
            if (serverAddress == null)
            {
                return string.Empty;
            }

            var host = serverAddress.Host ?? string.Empty;
            var endpointHost = serverAddress.Port > 0 ? $"{host}:{serverAddress.Port}" : host;
            if (!string.IsNullOrWhiteSpace(serverAddress.Alias))
            {
                return string.IsNullOrWhiteSpace(endpointHost)
                    ? serverAddress.Alias
                    : $"{serverAddress.Alias} ({endpointHost})";
            }

            return endpointHost;
        }

        /// <summary>
        /// Settles on a runtime label, notes the version of any loader already prepared for it, and
        /// runs the download job. Nothing happens without a TCP client. The job runs inline when
        /// runInline is set or no download queue exists; its bool result is then discarded.
        /// Otherwise the job is awaited through the queue with the given priority.
        /// </summary>
        private async Task EnsureWinLoaderForRuntimeAsync(LoaderCommunicationTcpClient tcpClient, ServerAddress serverAddress, string serverRuntime, DownloadPriority priority, bool runInline)
        {
            if (tcpClient == null)
            {
                return;
            }

            // An unreadable server runtime label falls back to this process's own runtime label.
            // The download is skipped only when neither label normalizes.
            if (!TryNormalizeRuntimeIdentity(serverRuntime, out var runtimeLabel))
            {
                if (!TryNormalizeRuntimeIdentity(RuntimeVersionHelper.GetRuntimeLabel(), out runtimeLabel))
                {
                    TaltatiaTcpShared.Fail("Win loader download skipped: invalid runtime label '{0}'.", serverRuntime);
                    return;
                }

                TaltatiaTcpShared.Info("Win loader runtime fallback applied. requested='{0}', fallback='{1}'.", serverRuntime, runtimeLabel);
            }

            // localVersion stays null when no prepared loader exists or its version cannot be
            // read; the request then carries no local loader version.
            Version localVersion = null;
            var preparedLoaderPath = GetPreparedWinLoaderPath(runtimeLabel);
            if (TryGetAssemblyVersion(preparedLoaderPath, out var existingVersion))
            {
                localVersion = existingVersion;
            }

            // The job ignores the queue's cancellation token. Once started, a download runs to
            // completion or failure.
            Func<CancellationToken, bool> job = _ => TryDownloadWinLoaderFromServer(tcpClient, serverAddress, runtimeLabel, localVersion);
            if (runInline || _downloadQueue == null)
            {
                job(CancellationToken.None);
                return;
            }

            await _downloadQueue.EnqueueAsync(priority, job, "Win loader download");
        }

        /// <summary>
        /// Runs the full download for one runtime label and returns true only when a prepared
        /// loader executable with a readable version results. The steps run in this order: request
        /// info, validate the manifest, download its files, link the runtime alias, check the
        /// package, and read the final version. Each step depends on the one before it. Any
        /// exception, including those thrown by TryDownloadWinLoaderManifestFile, is logged here
        /// and turns into false.
        /// </summary>
        private bool TryDownloadWinLoaderFromServer(LoaderCommunicationTcpClient tcpClient, ServerAddress serverAddress, string runtimeLabel, Version localVersion)
        {
            if (tcpClient == null)
            {
                return false;
            }

            var serverLabel = DescribeServer(serverAddress);
            try
            {
                // The info request carries the runtime label in MessageInfo plus this client's
                // values. The local loader version, if known, is added to VersionVisLoader so the
                // server can compare it.
                var winLoaderInfoRequest = new LoaderCommData
                {
                    MessageType = "WinLoaderInfo",
                    MessageInfo = runtimeLabel,
                    ClientInfo = new ClientLoaderInfo()
                };
                winLoaderInfoRequest.ClientInfo.SetClientValues();
                if (localVersion != null)
                {
                    winLoaderInfoRequest.ClientInfo.VersionVisLoader.Add(localVersion.ToString());
                }

                var winLoaderInfo = tcpClient.ProcessLoaderCommunicationWithResponse(winLoaderInfoRequest);
                if (winLoaderInfo == null)
                {
                    TaltatiaTcpShared.Fail("Win loader download failed: null response from server {0}.", serverLabel);
                    return false;
                }

                // When the server has no loader for the requested runtime, the download retries
                // once with this process's own runtime label, if that differs. The retry cannot
                // recurse again: inside it, the current label equals the requested one, so this
                // branch only logs and fails.
                if (winLoaderInfo.MessageType == "WinLoaderNotFound")
                {
                    if (TryNormalizeRuntimeIdentity(RuntimeVersionHelper.GetRuntimeLabel(), out var currentRuntimeLabel) &&
                        !string.Equals(currentRuntimeLabel, runtimeLabel, StringComparison.OrdinalIgnoreCase))
                    {
                        Version fallbackLocalVersion = null;
                        var fallbackPath = GetPreparedWinLoaderPath(currentRuntimeLabel);
                        if (TryGetAssemblyVersion(fallbackPath, out var fallbackVersion))
                        {
                            fallbackLocalVersion = fallbackVersion;
                        }

                        TaltatiaTcpShared.Info(
                            "Win loader runtime fallback retry. server={0} requested={1} fallback={2}.",
                            serverLabel,
                            runtimeLabel,
                            currentRuntimeLabel);
                        return TryDownloadWinLoaderFromServer(tcpClient, serverAddress, currentRuntimeLabel, fallbackLocalVersion);
                    }

                    TaltatiaTcpShared.Fail("Win loader not found on server {0} for runtime {1}.", serverLabel, runtimeLabel);
                    return false;
                }

                if (winLoaderInfo.MessageType != "WinLoaderInfoAccepted")
                {
                    TaltatiaTcpShared.Fail("Unexpected Win loader response {0} from server {1}.", winLoaderInfo.MessageType, serverLabel);
                    return false;
                }

                // The server's loader version is taken from the first VersionVisLoader entry. It
                // must parse and pass IsUsableVersion, because it names the version folder the
                // files go into.
                var serverVersionText = winLoaderInfo.ClientInfo?.VersionVisLoader?.FirstOrDefault();
                if (!Version.TryParse(serverVersionText, out var serverLoaderVersion) || !IsUsableVersion(serverLoaderVersion))
                {
                    TaltatiaTcpShared.Fail("Win loader download failed: invalid server version '{0}' for runtime {1}.", serverVersionText, runtimeLabel);
                    return false;
                }

                if (!LoaderTransferSecurityGuards.TryValidateManifest(winLoaderInfo.ClientDownloadInfo, out var manifestRejectReason))
                {
                    TaltatiaTcpShared.Fail(
                        "Win loader manifest rejected runtime={0} server={1}: {2}.",
                        runtimeLabel,
                        serverLabel,
                        manifestRejectReason);
                    return false;
                }

                // The expected executable path is built from the server version, not from the
                // runtime label. For example, version 2.3.0 leads to <shared>\Loader\2.3.0\
                // followed by the executable name.
                var preparedLoaderPath = Path.Combine(GetWinLoaderVersionFolder(serverLoaderVersion), WinLoaderExecutable);
                var manifestFiles = winLoaderInfo.ClientDownloadInfo?.FilesToClient;
                if (manifestFiles == null || manifestFiles.Count == 0)
                {
                    TaltatiaTcpShared.Fail("Win loader manifest missing for runtime {0} from server {1}.", runtimeLabel, serverLabel);
                    return false;
                }

                if (!TryDownloadWinLoaderManifestFromServer(tcpClient, runtimeLabel, serverLoaderVersion, winLoaderInfo.ClientDownloadInfo, serverLabel))
                {
                    return false;
                }

                // The runtime alias is linked before the package check runs, because
                // IsPreparedWinLoaderExecutable requires the alias folder to exist for runtimes
                // other than net48.
                if (!TryFinalizePreparedWinLoaderFolder(preparedLoaderPath, runtimeLabel))
                {
                    TaltatiaTcpShared.Fail("Win loader manifest download for runtime {0} could not finalize runtime alias at {1}.", runtimeLabel, preparedLoaderPath);
                    return false;
                }

                if (!IsPreparedWinLoaderExecutable(preparedLoaderPath, runtimeLabel))
                {
                    TaltatiaTcpShared.Fail("Win loader manifest download for runtime {0} produced incomplete package at {1}.", runtimeLabel, preparedLoaderPath);
                    return false;
                }

                if (!TryGetAssemblyVersion(preparedLoaderPath, out var finalVersion))
                {
                    TaltatiaTcpShared.Fail("Win loader manifest download produced unreadable version for runtime {0} from server {1}.", runtimeLabel, serverLabel);
                    return false;
                }

                // A final version that differs from the server's advertised text is logged as a
                // failure, but the method still goes on to report success.
                if (!string.IsNullOrWhiteSpace(serverVersionText)
                    && !string.Equals(finalVersion.ToString(), serverVersionText, StringComparison.OrdinalIgnoreCase))
                {
                    TaltatiaTcpShared.Fail("Win loader manifest version mismatch for runtime {0}: expected {1}, got {2}.", runtimeLabel, serverVersionText, finalVersion);
                }

                TaltatiaTcpShared.Info(
                    "Win loader manifest downloaded for runtime {0} (version {1}) from server {2}.",
                    runtimeLabel,
                    finalVersion,
                    serverLabel);
                return true;
            }
            catch (Exception ex)
            {
                TaltatiaTcpShared.Fail("Win loader download failed for runtime {0} from server {1}: {2}", runtimeLabel, serverLabel, ex);
                return false;
            }
        }

        /// <summary>
        /// Walks the manifest in order and makes sure each file exists locally with the expected
        /// size and MD5. Only missing or different files are downloaded. The first invalid path or
        /// failed download stops the walk and returns false. Files already written stay on disk, so
        /// a later run skips them through the local match check.
        /// </summary>
        private bool TryDownloadWinLoaderManifestFromServer(
            LoaderCommunicationTcpClient tcpClient,
            string runtimeLabel,
            Version serverVersion,
            ClientDownloadInfo downloadInfo,
            string serverLabel)
        {
            var manifestFiles = downloadInfo?.FilesToClient;
            if (tcpClient == null || !IsUsableVersion(serverVersion) || manifestFiles == null || manifestFiles.Count == 0)
            {
                return false;
            }

            // The progress total is the manifest's TotalSize when positive; otherwise it is the
            // sum of file sizes, with negative sizes counted as 0. For example, sizes 100, -5 and
            // 300 give 400.
            var totalFileSizes = downloadInfo.TotalSize > 0
                ? downloadInfo.TotalSize
                : manifestFiles.Where(file => file != null).Sum(file => Math.Max(file.FileSize, 0));
            long downloadFileSizes = 0;

            foreach (var file in manifestFiles)
            {
                // A null entry, a blank file name, or a path outside the allowed roots rejects the
                // whole manifest.
                if (!TryResolveWinLoaderManifestTargetPath(serverVersion, file, out var filePathName, out var fileRelativePath))
                {
                    TaltatiaTcpShared.Fail("Win loader manifest contains invalid target path ContentFolder={0} FileName={1}.", file?.ContentFolder, file?.FileName);
                    return false;
                }

                if (DoesLocalFileMatchManifest(filePathName, file))
                {
                    OptionalProcessLog.WriteCommunicationService($"win-loader manifest match path={fileRelativePath} target={filePathName}");
                    // Files that already match still count toward downloaded bytes, so progress
                    // reflects the whole package and not only the transferred part.
                    downloadFileSizes += Math.Max(file.FileSize, 0);
                    continue;
                }

                OptionalProcessLog.WriteCommunicationService($"win-loader manifest download required path={fileRelativePath} target={filePathName}");
                if (!TryDownloadWinLoaderManifestFile(tcpClient, runtimeLabel, file, filePathName, fileRelativePath, totalFileSizes, downloadFileSizes))
                {
                    TaltatiaTcpShared.Fail(
                        "Win loader manifest file download failed runtime={0} server={1} path={2}.",
                        runtimeLabel,
                        serverLabel,
                        fileRelativePath);
                    return false;
                }

                downloadFileSizes += Math.Max(file.FileSize, 0);
            }

            return true;
        }

        /// <summary>
        /// Fetches one gzip-compressed file in blocks of at most 524288 bytes and decompresses it
        /// to filePathName. It then checks the written MD5 against both the server's reply and the
        /// requested manifest entry. Failures are thrown as ApplicationException, not returned, so
        /// callers must catch them.
        /// </summary>
        private static bool TryDownloadWinLoaderManifestFile(
            LoaderCommunicationTcpClient tcpClient,
            string runtimeLabel,
            ClientFileInfo fileInfo,
            string filePathName,
            string fileRelativePath,
            long totalFileSizes,
            long downloadFileSizes)
        {
            var isFirstData = true;
            byte[] byteContent = null;
            var copyPos = 0;
            // remainingSize starts at int.MaxValue because the compressed size is not known until
            // the first reply. The first request therefore asks for a full 524288-byte block.
            var remainingSize = int.MaxValue;
            var clientDataObject = new LoaderCommData();
            ClientFileInfo resFileInfo;

            do
            {
                var blockSize = remainingSize;
                if (blockSize > 524288)
                {
                    blockSize = 524288;
                }

                clientDataObject.MessageType = "GetWinLoaderFile";
                // The request text is "runtime|offset|length|". The same request object is reused
                // for every block, with only these fields overwritten.
                clientDataObject.MessageInfo = $"{runtimeLabel}|{copyPos}|{blockSize}|";
                clientDataObject.ClientFileInfo = fileInfo;

                var serverDataObject = tcpClient.ProcessLoaderCommunicationWithResponse(clientDataObject);
                if (serverDataObject == null)
                {
                    throw new ApplicationException("Unexpected response - null");
                }

                if (serverDataObject.MessageType == "FileNotFound")
                {
                    throw new ApplicationException($"Requested Win loader file [{fileInfo}] not found on server.");
                }

                if (serverDataObject.MessageType == "LostConnection")
                {
                    throw new ApplicationException("Connection lost\r\n" + serverDataObject.MsgException?.Message,
                        new Exception(serverDataObject.MsgException?.ExceptionString));
                }

                if (serverDataObject.MessageType != "WinLoaderFile")
                {
                    throw new ApplicationException("Unexpected response " + serverDataObject.MessageType);
                }

                if (serverDataObject.LoaderByteContent == null)
                {
                    throw new ApplicationException("Unexpected response - empty content");
                }

                resFileInfo = serverDataObject.ClientFileInfo;
                // Each reply must describe the same file as requested, which keeps blocks of a
                // different file out of the buffer.
                if (ClientHelper.CompareTo(fileInfo, resFileInfo) != 0)
                {
                    throw new ApplicationException($"Unexpected FileInfo\r\n[{fileInfo}]\r\n[{resFileInfo}]");
                }

                // The first reply carries the total gzip size in MessageInfo; sizes below 0 or
                // above 1 GiB are rejected. The advance for this block is the length actually
                // received. Later blocks advance by the requested size. For example, with a total
                // of 1,200,000 bytes and a 524288-byte first block, the offsets go 0, 524288,
                // 1048576, and the last request asks for 151424 bytes.
                if (isFirstData)
                {
                    isFirstData = false;
                    if (!long.TryParse(serverDataObject.MessageInfo, out var gzipSize)
                        || gzipSize < 0
                        || gzipSize > 1024 * 1024 * 1024)
                    {
                        throw new ApplicationException(
                            $"Unexpected Win loader gzip size for file [{fileRelativePath}]: {serverDataObject.MessageInfo}");
                    }

                    var size = (int)gzipSize;
                    byteContent = new byte[size];
                    blockSize = serverDataObject.LoaderByteContent.Length;
                    remainingSize = size;
                }

                // The copy writes at copyPos into the buffer sized from the first reply. A reply
                // longer than the room left raises an exception that ends the download.
                Buffer.BlockCopy(serverDataObject.LoaderByteContent, 0, byteContent, copyPos, serverDataObject.LoaderByteContent.Length);
                copyPos += blockSize;
                remainingSize -= blockSize;
            } while (remainingSize > 0);

            var directoryName = Path.GetDirectoryName(filePathName);
            if (!string.IsNullOrWhiteSpace(directoryName) && !Directory.Exists(directoryName))
            {
                Directory.CreateDirectory(directoryName);
            }

            // Both MD5 values come from file tags: the expected one from the requested entry, the
            // server one from the reply. The written file must match both.
            var expectedMd5 = ClientFileInfo.GetMD5FromFileTag(fileInfo.FileTag);
            OptionalProcessLog.WriteCommunicationService($"win-loader materialization start path={fileRelativePath} target={filePathName}");
            // The buffer is decompressed straight into the target path, and the reply's file time
            // is passed along. The returned MD5 is of the written output.
            var writtenMd5 = ClientHelper.DecompressGzipBytesWithRetry(byteContent, filePathName, resFileInfo.FileTime);
            var serverMd5 = ClientFileInfo.GetMD5FromFileTag(resFileInfo.FileTag);
            if (!string.Equals(writtenMd5, serverMd5, StringComparison.OrdinalIgnoreCase))
            {
                throw new ApplicationException($"Unexpected File [{fileRelativePath}] checksum\r\n[{writtenMd5}]\r\n[{serverMd5}]");
            }

            if (!string.Equals(writtenMd5, expectedMd5, StringComparison.OrdinalIgnoreCase))
            {
                throw new ApplicationException($"Unexpected File [{fileRelativePath}] checksum\r\n[{writtenMd5}]\r\n[{expectedMd5}]");
            }

            OptionalProcessLog.WriteCommunicationService($"win-loader materialization done path={fileRelativePath} target={filePathName} md5={writtenMd5}");
            return true;
        }

        /// <summary>
        /// Maps a manifest entry to an absolute path under the shared folder. Forward slashes
        /// become backslashes, and leading backslashes are trimmed from the folder. For example,
        /// folder "/Loader/2.3.0/" and file "x.exe" give "Loader\2.3.0\x.exe". The result is
        /// accepted only inside Loader\&lt;serverVersion&gt; or Vendors\Runtime.
        /// </summary>
        private static bool TryResolveWinLoaderManifestTargetPath(Version serverVersion, ClientFileInfo file, out string filePathName, out string fileRelativePath)
        {
            filePathName = null;
            fileRelativePath = null;

            if (!IsUsableVersion(serverVersion) || file == null || string.IsNullOrWhiteSpace(file.FileName))
            {
                return false;
            }

            var normalizedFolder = file.ContentFolder?.Replace('/', '\\').Trim() ?? string.Empty;
            normalizedFolder = normalizedFolder.TrimStart('\\');
            var relativePath = string.IsNullOrWhiteSpace(normalizedFolder)
                ? file.FileName
                : Path.Combine(normalizedFolder, file.FileName);

            if (!IsSafeRelativeManifestPath(relativePath))
            {
                return false;
            }

            // The root check uses the server version's own text. A file under Loader\2.3.1 is
            // rejected when the server version is 2.3.0.
            var loaderRoot = Path.Combine("Loader", serverVersion.ToString());
            if (!relativePath.StartsWith(loaderRoot + "\\", StringComparison.OrdinalIgnoreCase)
                && !relativePath.Equals(loaderRoot, StringComparison.OrdinalIgnoreCase)
                && !relativePath.StartsWith("Vendors\\Runtime\\", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            fileRelativePath = relativePath;
            filePathName = Path.Combine(ClientHelper.GetSharedFolderPath(true), relativePath);
            return true;
        }

        /// <summary>
        /// Accepts only relative paths whose segments include no "." or "..". This keeps the prefix
        /// check in the caller meaningful, because "Loader\2.3.0\..\..\x" would pass that check but
        /// resolve elsewhere. Empty segments from doubled separators are dropped before the check.
        /// </summary>
        private static bool IsSafeRelativeManifestPath(string relativePath)
        {
            if (string.IsNullOrWhiteSpace(relativePath))
            {
                return false;
            }

            var cleanPath = relativePath.Replace('/', '\\').Trim();
            if (Path.IsPathRooted(cleanPath))
            {
                return false;
            }

            var segments = cleanPath.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            return segments.Length > 0
                   && segments.All(segment => !segment.Equals(".", StringComparison.Ordinal) &&
                                              !segment.Equals("..", StringComparison.Ordinal));
        }

        /// <summary>
        /// Compares an existing local file against a manifest entry. The length is checked first so
        /// a size mismatch skips hashing. Any I/O or hashing error counts as a mismatch, which
        /// makes the caller download the file again.
        /// </summary>
        private static bool DoesLocalFileMatchManifest(string filePathName, ClientFileInfo file)
        {
            if (string.IsNullOrWhiteSpace(filePathName) || file == null || !File.Exists(filePathName))
            {
                return false;
            }

            try
            {
                var fileInfo = new FileInfo(filePathName);
                if (fileInfo.Length != file.FileSize)
                {
                    OptionalProcessLog.WriteCommunicationService($"win-loader manifest mismatch size target={filePathName} local={fileInfo.Length} expected={file.FileSize}");
                    return false;
                }

                var expectedMd5 = ClientFileInfo.GetMD5FromFileTag(file.FileTag);
                var localMd5 = ClientHelper.GetFilesMD5Hash(filePathName);
                var isMatch = string.Equals(localMd5, expectedMd5, StringComparison.OrdinalIgnoreCase);
                if (!isMatch)
                {
                    OptionalProcessLog.WriteCommunicationService($"win-loader manifest mismatch md5 target={filePathName} local={localMd5} expected={expectedMd5}");
                }

                return isMatch;
            }
            catch
            {
                OptionalProcessLog.WriteCommunicationService("win-loader manifest local match check failed target=" + filePathName);
                return false;
            }
        }

        /// <summary>
        /// Makes a freshly downloaded loader folder runnable by linking the shared runtime folder
        /// beside it. The loader executable must exist. A runtime label that does not normalize, or
        /// one that normalizes to net48, needs no alias and returns true. Otherwise the private
        /// runtime info file next to the loader names the runtime version. That version's folder
        /// under the shared runtime root must already exist.
        /// </summary>
        private bool TryFinalizePreparedWinLoaderFolder(string loaderPath, string runtimeLabel)
        {
            if (string.IsNullOrWhiteSpace(loaderPath) || !File.Exists(loaderPath))
            {
                return false;
            }

            if (!TryNormalizeRuntimeIdentity(runtimeLabel, out var normalizedRuntime))
            {
                return true;
            }

            if (string.Equals(normalizedRuntime, "net48", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            var loaderFolder = Path.GetDirectoryName(loaderPath);
            if (string.IsNullOrWhiteSpace(loaderFolder))
            {
                return false;
            }

            var runtimeInfoPath = Path.Combine(loaderFolder, PrivateRuntimeInfoFileName);
            if (!File.Exists(runtimeInfoPath))
            {
                return false;
            }

            if (!TryReadPrivateRuntimeInfo(runtimeInfoPath, out var runtimeVersion, out var runtimeRelativePath)
                || string.IsNullOrWhiteSpace(runtimeVersion))
            {
                return false;
            }

            var runtimeSourcePath = Path.Combine(ClientHelper.GetSharedFolderPathRuntime(true), runtimeVersion);
            if (!Directory.Exists(runtimeSourcePath))
            {
                return false;
            }

            // The alias goes to RuntimeRelativePath from the info file when given, with slashes
            // normalized and outer backslashes trimmed. Otherwise it goes to the default alias
            // folder name.
            var runtimeAliasPath = string.IsNullOrWhiteSpace(runtimeRelativePath)
                ? WinLoaderRuntimeAliasFolderName
                : runtimeRelativePath.Replace('/', '\\').Trim('\\');
            var runtimeAliasTarget = Path.Combine(loaderFolder, runtimeAliasPath);
            // A junction is tried first; the helper may copy the runtime instead. Either way the
            // alias must end up in place for success.
            if (!HardLinkHelper.CreateDirectoryJunctionOrCopy(runtimeAliasTarget, runtimeSourcePath, out _))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads RuntimeVersion and RuntimeRelativePath from a PrivateRuntimeInfo XML file,
        /// trimming both. Success requires a non-blank version; the relative path may be null.
        /// Malformed XML or read errors give false.
        /// </summary>
        private static bool TryReadPrivateRuntimeInfo(string runtimeInfoPath, out string runtimeVersion, out string runtimeRelativePath)
        {
            runtimeVersion = null;
            runtimeRelativePath = null;

            if (string.IsNullOrWhiteSpace(runtimeInfoPath) || !File.Exists(runtimeInfoPath))
            {
                return false;
            }

            try
            {
                var xmlDoc = new XmlDocument();
                xmlDoc.Load(runtimeInfoPath);
                runtimeVersion = xmlDoc.SelectSingleNode("/PrivateRuntimeInfo/RuntimeVersion")?.InnerText?.Trim();
                runtimeRelativePath = xmlDoc.SelectSingleNode("/PrivateRuntimeInfo/RuntimeRelativePath")?.InnerText?.Trim();
                return !string.IsNullOrWhiteSpace(runtimeVersion);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Finds the shared runtime folder named by a loader folder's private runtime info. Unlike
        /// TryFinalizePreparedWinLoaderFolder, it creates nothing. It succeeds only when that
        /// folder already exists.
        /// </summary>
        private static bool TryResolveSharedRuntimeFolderForLoader(string loaderFolder, out string runtimeSourcePath)
        {
            runtimeSourcePath = null;
            if (string.IsNullOrWhiteSpace(loaderFolder))
            {
                return false;
            }

            var runtimeInfoPath = Path.Combine(loaderFolder, PrivateRuntimeInfoFileName);
            if (!TryReadPrivateRuntimeInfo(runtimeInfoPath, out var runtimeVersion, out _))
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(runtimeVersion))
            {
                return false;
            }

            var sharedRuntimeRoot = ClientHelper.GetSharedFolderPathRuntime(true);
            var sharedRuntime = Path.Combine(sharedRuntimeRoot, runtimeVersion);
            if (!Directory.Exists(sharedRuntime))
            {
                return false;
            }

            runtimeSourcePath = sharedRuntime;
            return true;
        }

        /// <summary>
        /// Checks that the default runtime alias under rootFolder points straight at
        /// expectedRuntimeTarget. A plain directory that is not a link counts as valid. A link is
        /// rejected when its target is missing or is itself a link, so chained links never count as
        /// direct.
        /// </summary>
        private static bool IsRootRuntimeAliasDirect(string rootFolder, string expectedRuntimeTarget)
        {
            if (string.IsNullOrWhiteSpace(rootFolder) || string.IsNullOrWhiteSpace(expectedRuntimeTarget))
            {
                return false;
            }

            var aliasPath = Path.Combine(rootFolder, WinLoaderRuntimeAliasFolderName);
            if (!Directory.Exists(aliasPath))
            {
                return false;
            }

            try
            {
                // returnFinalTarget is false, so only the first link hop is resolved. That is what
                // lets the reparse-point check below detect chains.
                var resolvedTarget = Directory.ResolveLinkTarget(aliasPath, returnFinalTarget: false);
                if (resolvedTarget == null)
                {
                    return true;
                }

                if (!Directory.Exists(resolvedTarget.FullName))
                {
                    return false;
                }

                var attributes = File.GetAttributes(resolvedTarget.FullName);
                if ((attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint)
                {
                    return false;
                }

                return PathsEqual(resolvedTarget.FullName, expectedRuntimeTarget);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the normalized runtime label, or null when the input is blank or does not
        /// normalize.
        /// </summary>
        private static string NormalizeRuntimeIdentityForUsage(string runtimeIdentity)
        {
            if (string.IsNullOrWhiteSpace(runtimeIdentity))
            {
                return null;
            }

            return TryNormalizeRuntimeIdentity(runtimeIdentity, out var normalized)
                ? normalized
                : null;
        }

        private static bool IsNetFrameworkUsageRuntime(string runtimeIdentity)
        {
            var normalized = NormalizeRuntimeIdentityForUsage(runtimeIdentity);
            return string.Equals(normalized, "net48", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Normalizes a runtime identity to the helper's label for its major version. Labels the
        /// helper can parse are used directly. Otherwise a plain version string is accepted, with
        /// any major of 4 or below mapped to 4. For example, "4.7.2" gives major 4 and "8.0.1"
        /// gives major 8.
        /// </summary>
        private static bool TryNormalizeRuntimeIdentity(string runtimeIdentity, out string normalizedLabel)
        {
            normalizedLabel = null;
            if (string.IsNullOrWhiteSpace(runtimeIdentity))
            {
                return false;
            }

            if (!RuntimeVersionHelper.TryParseRuntimeLabel(runtimeIdentity, out var parsedMajor))
            {
                if (!Version.TryParse(runtimeIdentity, out var parsedVersion))
                {
                    return false;
                }

                parsedMajor = parsedVersion.Major <= 4 ? 4 : parsedVersion.Major;
            }

            // Success also requires the helper to return a non-blank label for that major.
            normalizedLabel = RuntimeVersionHelper.GetRuntimeLabelFromMajor(parsedMajor);
            return !string.IsNullOrWhiteSpace(normalizedLabel);
        }

        private static string GetWinLoaderRootFolder()
        {
            return Path.Combine(ClientHelper.GetSharedFolderPath(true), "Loader");
        }

        /// <summary>
        /// Version folders sit directly under the Loader root, for example
        /// &lt;shared&gt;\Loader\2.3.0. An unusable version throws instead of returning a path.
        /// </summary>
        private static string GetWinLoaderVersionFolder(Version loaderVersion)
        {
            if (!IsUsableVersion(loaderVersion))
            {
                throw new ArgumentException("Loader version is required.", nameof(loaderVersion));
            }

            return Path.Combine(GetWinLoaderRootFolder(), loaderVersion.ToString());
        }

        /// <summary>
        /// A blank runtime label yields the Loader root itself, not a subfolder.
        /// </summary>
        private static string GetWinLoaderRuntimeFolder(string runtimeLabel)
        {
            var loaderRoot = GetWinLoaderRootFolder();
            return string.IsNullOrWhiteSpace(runtimeLabel)
                ? loaderRoot
                : Path.Combine(loaderRoot, runtimeLabel);
        }

        /// <summary>
        /// Checks whether a loader version belongs to a runtime. net48 requires exactly version
        /// 4.8. Other runtimes require the same major with minor 0, so 8.0.5 matches runtime 8 but
        /// 8.1.0 does not.
        /// </summary>
        private static bool MatchesLoaderVersionRuntime(Version loaderVersion, string runtimeLabel)
        {
            if (!IsUsableVersion(loaderVersion) || string.IsNullOrWhiteSpace(runtimeLabel))
            {
                return false;
            }

            if (!TryNormalizeRuntimeIdentity(runtimeLabel, out var normalizedRuntime))
            {
                return false;
            }

            if (string.Equals(normalizedRuntime, "net48", StringComparison.OrdinalIgnoreCase))
            {
                return loaderVersion.Major == 4 && loaderVersion.Minor == 8;
            }

            if (!RuntimeVersionHelper.TryParseRuntimeLabel(normalizedRuntime, out var runtimeMajor))
            {
                return false;
            }

            return loaderVersion.Major == runtimeMajor && loaderVersion.Minor == 0;
        }

        /// <summary>
        /// Maps a loader version back to a runtime label. Major 4 maps only when the minor is 8.
        /// Other majors go to the helper's label, so 4.7 yields null.
        /// </summary>
        private static string GetLoaderRuntimeLabel(Version loaderVersion)
        {
            if (!IsUsableVersion(loaderVersion))
            {
                return null;
            }

            // v4.8 stays on .NET Framework.
            if (loaderVersion.Major == 4)
            {
                return loaderVersion.Minor == 8 ? "net48" : null;
            }

            return RuntimeVersionHelper.GetRuntimeLabelFromMajor(loaderVersion.Major);
        }

        /// <summary>
        /// A prepared loader counts as runnable when its executable exists. For runtimes other than
        /// net48, the default runtime alias folder and every required sidecar file must also sit
        /// next to it. An unparseable runtime label skips these extra checks, matching
        /// TryFinalizePreparedWinLoaderFolder.
        /// </summary>
        private static bool IsPreparedWinLoaderExecutable(string loaderPath, string runtimeLabel)
        {
            if (string.IsNullOrWhiteSpace(loaderPath) || !File.Exists(loaderPath))
            {
                return false;
            }

            if (!TryNormalizeRuntimeIdentity(runtimeLabel, out var normalizedRuntime))
            {
                return true;
            }

            if (string.Equals(normalizedRuntime, "net48", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            var loaderFolder = Path.GetDirectoryName(loaderPath);
            if (string.IsNullOrWhiteSpace(loaderFolder))
            {
                return false;
            }

            // This looks only for the default alias folder name, even where
            // TryFinalizePreparedWinLoaderFolder placed the alias at a RuntimeRelativePath.
            var runtimeAliasPath = Path.Combine(loaderFolder, WinLoaderRuntimeAliasFolderName);
            if (!Directory.Exists(runtimeAliasPath))
            {
                return false;
            }

            foreach (var sidecarFile in WinLoaderRequiredSidecarFiles)
            {
                var sidecarPath = Path.Combine(loaderFolder, sidecarFile);
                if (!File.Exists(sidecarPath))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
