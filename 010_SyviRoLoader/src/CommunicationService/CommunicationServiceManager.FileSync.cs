/*
 * Decides, for each entry in a client file sync, whether a file already on disk can be reused,
 * copied or linked from an earlier version folder or the all-users area, or must be queued for
 * download. It also fetches the download manifest from the server and deduplicates it, and
 * finalizes a sync by linking vendor files, handling Loader.xml and cleaning up folders. Every
 * step works on one shared FileSyncState, which holds the queue, the running byte totals, the
 * current index and per-file maps. Plans are rebuilt from those maps with
 * BuildStoredFileSyncEntryPlan, so scheduling, download and finalization all work out the same
 * target path for an entry. TryProcessPendingFileSyncDownload handles one queued file per call and
 * returns false once DownloadIndex reaches the end of the queue.
 */
using SyviRo.Loader.CommunicationCore;
using SyviRo.Loader.CommunicationCore.LoaderCore;
using SyviRo.Loader.CommunicationCore.Tcp.Shared;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SyviRo.Loader.CommunicationService;

public partial class CommunicationServiceManager
{
    /// <summary>
    /// Tries to satisfy a vendor entry without a download. A target whose MD5 already matches is
    /// kept; otherwise it is hard-linked or copied from an earlier version folder whose checksum
    /// file lists the same CRC. The method then makes sure the current version folder also holds
    /// the file. It returns the current version's checksum-file call for the first other version
    /// that qualifies, or false when none does.
    /// </summary>
    private bool TryReuseExistingVendorFile(
        FileSyncState state,
        ClientFileInfo cfi,
        FileSyncEntryPlan plan,
        string fileCrc)
    {
        // The current version folder keeps its own entry at the same relative path as the vendor
        // target.
        var clientVersionTargetPath = Path.Combine(state.ClientVersionDir, plan.RelativePath);
        // fileCrc is compared as MD5 text, ignoring case; if the hash cannot be read, this counts
        // as not found.
        var fileFound = ClientHelper.TryGetFilesMD5Hash(plan.TargetPath, out var actualMd5)
            && string.Equals(actualMd5, fileCrc, StringComparison.OrdinalIgnoreCase);
        if (!fileFound)
        {
            // A target whose content does not match is removed, so the link step below writes a
            // fresh file at that path.
            TryDeleteFileBestEffort(plan.TargetPath);
        }

        // Even when the target already matches, some other version must list the CRC; if none
        // does, the method returns false and nothing is recorded.
        foreach (var checksumFile in state.ChecksumFiles)
        {
            // The current version is skipped because its checksum file is where the result is
            // recorded, not a source to copy from.
            if (checksumFile.Key.Equals(state.ClientVersion, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // An earlier version counts if its checksum file knows the CRC under either the
            // relative path or the lowercased bare file name.
            if (!checksumFile.Value.CheckFileCrc(plan.RelativePath, fileCrc, false)
                && !checksumFile.Value.CheckFileCrc(cfi.FileName.ToLowerInvariant(), fileCrc, false))
            {
                continue;
            }

            // Earlier versions keep their files under UserFolderPathClient, then the version key,
            // then the relative path.
            var prevVendorPath = Path.Combine(state.UserFolderPathClient, checksumFile.Key, plan.RelativePath);
            if (!fileFound)
            {
                if (!File.Exists(prevVendorPath))
                {
                    continue;
                }

                // The parent folder is created first so the link or copy has a folder to write
                // into.
                EnsureDirectoryExists(Path.GetDirectoryName(plan.TargetPath));
                if (!HardLinkHelper.CreateHardLinkOrCopy(plan.TargetPath, prevVendorPath, out _))
                {
                    continue;
                }

                // Hashing again after the link confirms the content; a wrong file is deleted and
                // the next version is tried.
                fileFound = ClientHelper.TryGetFilesMD5Hash(plan.TargetPath, out var linkedActualMd5)
                    && string.Equals(linkedActualMd5, fileCrc, StringComparison.OrdinalIgnoreCase);
                if (!fileFound)
                {
                    TryDeleteFileBestEffort(plan.TargetPath);
                    continue;
                }
            }

            // An existing version-folder file is left as it is, and its content is not checked
            // here.
            if (!File.Exists(clientVersionTargetPath))
            {
                EnsureDirectoryExists(Path.GetDirectoryName(clientVersionTargetPath));
                if (!HardLinkHelper.CreateHardLinkOrCopy(clientVersionTargetPath, plan.TargetPath, out _))
                {
                    continue;
                }
            }

            // Only the first qualifying version reaches this line; the loop ends here, and later
            // versions are never looked at.
            return state.ChecksumFiles[state.ClientVersion].CheckFileCrc(plan.RelativePath, fileCrc, true);
        }

        return false;
    }

    /// <summary>
    /// Accepts a runtime file already on disk only when its byte length equals the manifest size
    /// and its MD5 equals fileCrc. On success the CRC is stored in the plan's checksum file. Every
    /// outcome writes a log line with the expected and actual values.
    /// </summary>
    private bool TryReuseExistingRuntimeFile(
        FileSyncEntryPlan plan,
        string fileCrc)
    {
        if (!File.Exists(plan.TargetPath))
        {
            OptionalProcessLog.WriteCommunicationService(string.Format(
                "runtime file missing relative={0} target={1} expectedSize={2} expectedMd5={3}",
                plan.RelativePath,
                plan.TargetPath,
                plan.FileInfo?.FileSize ?? -1L,
                fileCrc ?? string.Empty));
            return false;
        }

        // The length stays at -1 if it cannot be read. With no FileInfo the expected size is also
        // -1, so -1 == -1 and only the hash decides.
        var actualSize = -1L;
        try
        {
            actualSize = new FileInfo(plan.TargetPath).Length;
        }
        catch
        {
        }

        var hashReadOk = ClientHelper.TryGetFilesMD5Hash(plan.TargetPath, out var actualMd5);
        var sizeMatches = actualSize == (plan.FileInfo?.FileSize ?? -1L);
        var hashMatches = hashReadOk && string.Equals(actualMd5, fileCrc, StringComparison.OrdinalIgnoreCase);
        if (sizeMatches && hashMatches)
        {
            // The flag returned by SetFileCrc only goes into the log; the method returns true
            // either way.
            var crcStored = plan.TargetChecksumFile.SetFileCrc(plan.RelativePath, fileCrc);
            OptionalProcessLog.WriteCommunicationService(string.Format(
                "runtime file reused from disk relative={0} target={1} expectedSize={2} actualSize={3} expectedMd5={4} actualMd5={5} checksumStored={6}",
                plan.RelativePath,
                plan.TargetPath,
                plan.FileInfo?.FileSize ?? -1L,
                actualSize,
                fileCrc ?? string.Empty,
                actualMd5 ?? string.Empty,
                crcStored));
            return true;
        }

        OptionalProcessLog.WriteCommunicationService(string.Format(
            "runtime file requires download relative={0} target={1} expectedSize={2} actualSize={3} expectedMd5={4} actualMd5={5} hashReadOk={6}",
            plan.RelativePath,
            plan.TargetPath,
            plan.FileInfo?.FileSize ?? -1L,
            actualSize,
            fileCrc ?? string.Empty,
            actualMd5 ?? string.Empty,
            hashReadOk));
        return false;
    }

    /// <summary>
    /// Only SyviRo files are removed here; vendor targets are left alone even when they did not
    /// verify.
    /// </summary>
    private void TryDeleteInvalidTaltatiaTarget(FileSyncEntryPlan plan, bool isFileFound)
    {
        // Delete errors are swallowed, so a locked file simply stays in place.
        try
        {
            if (!isFileFound && plan.SyviRoFile && File.Exists(plan.TargetPath))
            {
                File.Delete(plan.TargetPath);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Decides where a missing entry comes from. Runtime files go straight to the download queue.
    /// Other files are first looked for in earlier version folders, then in the shared all-users
    /// area, and are queued only when both lookups fail.
    /// </summary>
    private void ScheduleMissingFileSyncEntry(
        FileSyncState state,
        ClientFileInfo cfi,
        FileSyncEntryPlan plan)
    {
        // The expected MD5 is carried inside the file tag.
        var fileCrc = ClientFileInfo.GetMD5FromFileTag(cfi.FileTag);
        if (plan.IsRuntimeFile)
        {
            OptionalProcessLog.WriteCommunicationService(string.Format(
                "runtime file queued for download relative={0} target={1} expectedSize={2} expectedMd5={3}",
                plan.RelativePath,
                plan.TargetPath,
                cfi.FileSize,
                ClientFileInfo.GetMD5FromFileTag(cfi.FileTag) ?? string.Empty));
            QueueFileForDownload(state, cfi);
            return;
        }

        if (LoaderSharedHelpers.TryFindInPrevVersion(
            state.UserFolderPathClient,
            state.ChecksumFiles,
            state.ClientVersion,
            plan.RelativePath,
            fileCrc,
            plan.VendorFolder))
        {
            return;
        }

        if (TryFindInAllUsers(
            state.UserFolderPathClient,
            state.SharedAllFolder,
            state.SharedChecksumFile,
            state.ChecksumFiles[state.ClientVersion],
            state.ClientVersion,
            plan.RelativePath,
            fileCrc,
            plan.VendorName,
            plan.VendorFolder))
        {
            return;
        }

        QueueFileForDownload(state, cfi);
    }

    /// <summary>
    /// Adds the entry's size to the running total used for progress. Adding the same entry twice
    /// counts its size twice.
    /// </summary>
    private static void QueueFileForDownload(FileSyncState state, ClientFileInfo cfi)
    {
        state.ToDownload.Add(cfi);
        state.TotalDownloadSize += cfi.FileSize;
    }

    private void LogSkippedLegacyVersionFolders(int skippedLegacyVersionFolders)
    {
        if (skippedLegacyVersionFolders > 0)
        {
            TaltatiaTcpShared.Info(
                "BuildFileSyncState skipped legacy-version folders count={0}",
                skippedLegacyVersionFolders);
        }
    }

    /// <summary>
    /// Fallback for the case where nothing is queued but the main client assembly is missing from
    /// the version folder: every manifest file is then queued. It does nothing when the manifest is
    /// empty or something is already queued.
    /// </summary>
    private void EnsureCoreClientAssemblyScheduled(FileSyncState state)
    {
        if (state.AllFiles.Count == 0 || state.ToDownload.Count > 0)
        {
            return;
        }

        var coreAssemblyPath = Path.Combine(state.ClientVersionDir, "SyviRo.Client.Window.dll");
        if (File.Exists(coreAssemblyPath))
        {
            return;
        }

        state.ToDownload.AddRange(state.AllFiles);
        state.TotalDownloadSize = state.AllFiles.Sum(f => f.FileSize);
    }

    /// <summary>
    /// Downloads the single queued file at DownloadIndex and reports progress for it. When the
    /// index is past the end of the queue it returns false and progress stays null.
    /// </summary>
    private bool TryProcessPendingFileSyncDownload(
        ServiceSession session,
        FileSyncState state,
        out FileSyncProgress? progress)
    {
        progress = null;
        if (state.DownloadIndex >= state.ToDownload.Count)
        {
            return false;
        }

        var fileToDownload = state.ToDownload[state.DownloadIndex];
        // The plan is rebuilt from the stored maps, so the download lands on the same target path
        // and checksum file that scheduling chose.
        var plan = BuildStoredFileSyncEntryPlan(state, fileToDownload);
        if (plan.TargetChecksumFile == null)
        {
            throw new ApplicationException($"Missing checksumFile {state.ClientVersion}");
        }

        // A new ServerCommunicationManager is built for each file from the session's TCP client,
        // server address, client version and proxy info.
        ServerCommunicationManager? downloadCommunicationClient = new ServerCommunicationManager(
            session.TcpClient,
            session.ServerAddress,
            session.ClientInfoResponse?.ClientVersion,
            session.ProxyInfo);
        var destinationFolder = Path.GetDirectoryName(plan.TargetPath) ?? string.Empty;
        var checksumFileName = plan.RelativePath;
        // The totals passed in are the values before this file. For example, with 300 of 1000
        // bytes done and a 200-byte file, the call sees 300, and TotalDownloaded becomes 500
        // afterwards.
        LoaderSharedHelpers.DownloadFile(downloadCommunicationClient, destinationFolder, plan.TargetPath, plan.TargetChecksumFile, checksumFileName, fileToDownload, state.TotalDownloaded, state.TotalDownloadSize, null);
        // The counters move only after DownloadFile returns. If it throws, DownloadIndex is
        // unchanged and the next call retries the same file.
        state.TotalDownloaded += fileToDownload.FileSize;
        state.DownloadIndex++;
        // Progress for a single file always has IsCompleted set to false.
        progress = new FileSyncProgress
        {
            SyncId = state.SyncId,
            FileName = fileToDownload.FileName,
            TotalDownloaded = state.TotalDownloaded,
            IsCompleted = false
        };
        return true;
    }

    /// <summary>
    /// Rebuilds an entry's plan from the per-file maps saved in state; a file with no saved values
    /// falls back to the "Taltatia" vendor name, no vendor or runtime folder, a folder derived from
    /// ContentFolder, and the current version's checksum file.
    /// </summary>
    private FileSyncEntryPlan BuildStoredFileSyncEntryPlan(
        FileSyncState state,
        ClientFileInfo cfi)
    {
        var vendorName = state.VendorNames.TryGetValue(cfi, out var storedVendorName)
            ? storedVendorName
            : "Taltatia";
        var vendorFolder = state.VendorFolders.TryGetValue(cfi, out var storedVendorFolder)
            ? storedVendorFolder
            : string.Empty;
        var runtimeFolder = state.RuntimeFolders.TryGetValue(cfi, out var storedRuntimeFolder)
            ? storedRuntimeFolder
            : string.Empty;
        // Example of the fallback: ContentFolder "Client\1.2\lib" with client version "1.2"
        // becomes "1.2\lib", then "lib", before the runtime-label and vendor-folder prefixes are
        // stripped.
        var relativeFolder = state.RelativeFolders.TryGetValue(cfi, out var storedRelativeFolder)
            ? storedRelativeFolder
            : StripVendorFolderPrefix(
                NormalizeContentFolderForClientStorage(cfi.ContentFolder, state.ClientVersion),
                vendorFolder);
        var targetChecksumFile = state.TargetChecksumFiles.TryGetValue(cfi, out var storedChecksumFile)
            ? storedChecksumFile
            : state.ChecksumFiles[state.ClientVersion];
        var plan = new FileSyncEntryPlan
        {
            FileInfo = cfi,
            VendorName = vendorName,
            VendorFolder = vendorFolder,
            RuntimeFolder = runtimeFolder,
            RelativeFolder = relativeFolder,
            RelativePath = BuildRelativeFilePath(relativeFolder, cfi.FileName),
            TargetChecksumFile = targetChecksumFile
        };
        // TargetPath is set after the object is built because it depends on RelativePath,
        // VendorFolder and the flags of the finished plan.
        plan.TargetPath = BuildFileSyncTargetPath(state, plan);
        return plan;
    }

    /// <summary>
    /// The steps run in a fixed order: vendor links, Loader.xml, disposing the state, then folder
    /// cleanup. Finalized is set last, so it is true only when every earlier step returned without
    /// throwing.
    /// </summary>
    private void FinalizeFileSyncState(FileSyncState state)
    {
        var linkSummary = FinalizeVendorLinks(state);
        TaltatiaTcpShared.Info(
            "Finalization vendor links: created={0} skipped={1} failed={2}",
            linkSummary.Created,
            linkSummary.Skipped,
            linkSummary.Failed);

        FinalizeLoaderXml(state);
        state.Dispose();

        RunPostFileSyncCleanup(state);
        state.Finalized = true;
    }

    /// <summary>
    /// Makes each vendor file present in both the vendor folder and the current version folder;
    /// SyviRo, runtime and vendor-less files are skipped because their target already is the
    /// version path.
    /// </summary>
    private FileSyncVendorLinkSummary FinalizeVendorLinks(FileSyncState state)
    {
        var summary = new FileSyncVendorLinkSummary();
        foreach (var cfi in state.AllFiles)
        {
            var plan = BuildStoredFileSyncEntryPlan(state, cfi);
            if (string.IsNullOrEmpty(plan.VendorName) || plan.SyviRoFile || plan.IsRuntimeFile || string.IsNullOrEmpty(plan.VendorFolder))
            {
                continue;
            }

            // This is the entry's location under the current version folder, which is separate
            // from its vendor-folder target.
            var versionTargetPath = Path.Combine(state.UserFolderPathClient, state.ClientVersion, plan.RelativePath);
            // Only the version copy exists. It is copied into the vendor folder, deleted, and then
            // recreated as a link or copy of the vendor file. The result of that last call is
            // ignored, so the entry is counted as Created either way.
            if (!File.Exists(plan.TargetPath) && File.Exists(versionTargetPath))
            {
                EnsureDirectoryExists(Path.GetDirectoryName(plan.TargetPath));
                try
                {
                    // Because overwrite is false, a vendor file that appears in the meantime makes
                    // Copy throw, and the entry is counted as Failed.
                    File.Copy(versionTargetPath, plan.TargetPath, false);
                    File.Delete(versionTargetPath);
                    HardLinkHelper.CreateHardLinkOrCopy(versionTargetPath, plan.TargetPath, out _);
                    summary.Created++;
                }
                catch (Exception ex)
                {
                    summary.Failed++;
                    TaltatiaTcpShared.Fail(
                        "  => Failed copy version->vendor: {0} error={1}",
                        cfi.FileName,
                        ex.Message);
                }
            }
            else if (File.Exists(plan.TargetPath) && !File.Exists(versionTargetPath))
            {
                EnsureDirectoryExists(Path.GetDirectoryName(versionTargetPath));
                if (HardLinkHelper.CreateHardLinkOrCopy(versionTargetPath, plan.TargetPath, out _))
                {
                    summary.Created++;
                }
                else
                {
                    summary.Failed++;
                    TaltatiaTcpShared.Fail("  => Failed hardlink vendor->version: {0}", cfi.FileName);
                }
            }
            else
            {
                // Both paths present or both missing are counted as Skipped. An existing pair is
                // not checked for holding the same content.
                summary.Skipped++;
            }
        }

        return summary;
    }

    /// <summary>
    /// For SA addresses, any Loader.xml in the version folder is deleted. Otherwise an existing one
    /// is handed to LoaderXmlCoordinator for the user folder. Errors are swallowed in both
    /// branches.
    /// </summary>
    private void FinalizeLoaderXml(FileSyncState state)
    {
        var versionLoaderXmlPath = Path.Combine(state.ClientVersionDir, "Loader.xml");
        if (IsSaAddress(state.Args))
        {
            try
            {
                if (File.Exists(versionLoaderXmlPath))
                {
                    File.Delete(versionLoaderXmlPath);
                }
            }
            catch
            {
                // ignore local SA cleanup issues; update must not depend on Loader.xml
            }

            return;
        }

        try
        {
            if (!File.Exists(versionLoaderXmlPath))
            {
                return;
            }

            LoaderXmlCoordinator.PromoteLoaderXml(versionLoaderXmlPath, state.UserFolderPath);
        }
        catch
        {
            // ignore local Loader.xml promotion issues; update must not depend on it
        }
    }

    /// <summary>
    /// Old folders are removed only when ShouldRunLegacyDeleteOldFolders allows it; the client
    /// cache layout is repaired every time.
    /// </summary>
    private void RunPostFileSyncCleanup(FileSyncState state)
    {
        if (ShouldRunLegacyDeleteOldFolders(state.UserFolderPathClient))
        {
            Communication.DeleteOldFolders(
                state.DataFromClient,
                state.DataFromServer,
                state.UserFolderPathClient,
                state.ClientVersionDir,
                state.ClientFolders);
        }

        RepairClientCacheLayout(state.ClientVersionDir);
    }

    /// <summary>
    /// Runtime files go under the runtime root in the last segment of their runtime folder,
    /// SyviRo files under the client version folder, and vendor files under the vendors root by
    /// vendor folder.
    /// </summary>
    private static string BuildFileSyncTargetPath(
        FileSyncState state,
        FileSyncEntryPlan plan)
    {
        if (plan.IsRuntimeFile)
        {
            // Only the last segment of RuntimeFolder is used. For example, "shared\r1" gives
            // UserFolderPathRuntime\r1\<RelativePath>.
            return Path.Combine(state.UserFolderPathRuntime, Path.GetFileName(plan.RuntimeFolder), plan.RelativePath);
        }

        // The SyviRo target uses the same UserFolderPathClient\ClientVersion layout as the version
        // path in FinalizeVendorLinks.
        return plan.SyviRoFile
            ? Path.Combine(state.UserFolderPathClient, state.ClientVersion, plan.RelativePath)
            : Path.Combine(state.UserFolderPathVendors, plan.VendorFolder, plan.RelativePath);
    }

    /// <summary>
    /// A null or empty path does nothing, so callers can pass the result of GetDirectoryName
    /// directly.
    /// </summary>
    private static void EnsureDirectoryExists(string? directoryPath)
    {
        if (!string.IsNullOrEmpty(directoryPath) && !Directory.Exists(directoryPath))
        {
            Directory.CreateDirectory(directoryPath);
        }
    }

    /// <summary>
    /// File.Exists returns false for null, so a null path does nothing here.
    /// </summary>
    private static void TryDeleteFileBestEffort(string? filePath)
    {
        try
        {
            if (File.Exists(filePath))
            {
                File.Delete(filePath!);
            }
        }
        catch
        {
            // caller decides how to recover
        }
    }

    /// <summary>
    /// Asks for the V2 manifest first. A "NotFound" reply, matched ignoring case, triggers one V1
    /// request. Either manifest must pass validation and is then deduplicated; any other reply
    /// throws with its message type.
    /// </summary>
    private List<ClientFileInfo> GetDownloadInfoFromServer(ServiceSession session)
    {
        if (session == null) throw new ApplicationException("Missing session for download info.");

        var communicationClient = session.TcpClient;
        LoaderCommData loaderFilesInfo = new LoaderCommData
        {
            MessageType = "GetDownloadInfo2",
            ClientVersion = session.ClientInfoResponse?.ClientVersion
        };

        LoaderCommData loaderResponseInfo = communicationClient.ProcessLoaderCommunicationWithResponse(loaderFilesInfo);

        if (loaderResponseInfo.MessageType == "DownloadInfo2")
        {
            // Proxy info is updated before validation, so the session's proxy changes even when
            // the manifest is then rejected.
            UpdateProxyInfo(session, loaderResponseInfo);
            if (!LoaderTransferSecurityGuards.TryValidateManifest(loaderResponseInfo.ClientDownloadInfo, out var manifestError))
            {
                throw new ApplicationException(manifestError);
            }

            return DeduplicateDownloadInfoFiles(
                loaderResponseInfo.ClientDownloadInfo?.FilesToClient ?? new List<ClientFileInfo>(),
                session.ClientInfoResponse?.ClientVersion,
                session.ServerRuntime);
        }

        if (string.Equals(loaderResponseInfo.MessageType, "NotFound", StringComparison.OrdinalIgnoreCase))
        {
            TaltatiaTcpShared.Info("GetDownloadInfoFromServer: server does not support V2, falling back to V1.");

            LoaderCommData loaderFilesInfoFallback = new LoaderCommData
            {
                MessageType = "GetDownloadInfo",
                ClientVersion = session.ClientInfoResponse?.ClientVersion
            };

            LoaderCommData loaderResponseInfoFallback = communicationClient.ProcessLoaderCommunicationWithResponse(loaderFilesInfoFallback);
            if (loaderResponseInfoFallback.MessageType != "DownloadInfo")
            {
                throw new ApplicationException("Unexpected response " + loaderResponseInfoFallback.MessageType);
            }

            UpdateProxyInfo(session, loaderResponseInfoFallback);
            if (!LoaderTransferSecurityGuards.TryValidateManifest(loaderResponseInfoFallback.ClientDownloadInfo, out var manifestErrorFallback))
            {
                throw new ApplicationException(manifestErrorFallback);
            }

            return DeduplicateDownloadInfoFiles(
                loaderResponseInfoFallback.ClientDownloadInfo?.FilesToClient ?? new List<ClientFileInfo>(),
                session.ClientInfoResponse?.ClientVersion,
                session.ServerRuntime);
        }

        throw new ApplicationException("Unexpected response " + loaderResponseInfo.MessageType);
    }

    /// <summary>
    /// Keeps one entry per key, in the order each key first appears. Null entries are dropped, and
    /// a null or empty list gives a new empty list. For example, [A(k1), B(k2), C(k1)] becomes
    /// [preferred of A and C, B].
    /// </summary>
    private static List<ClientFileInfo> DeduplicateDownloadInfoFiles(
        List<ClientFileInfo> files,
        string? clientVersion,
        string? serverRuntime = null)
    {
        if (files == null || files.Count == 0)
        {
            return new List<ClientFileInfo>();
        }

        var dedupIndex = new Dictionary<string, ClientFileInfo>(StringComparer.OrdinalIgnoreCase);
        var orderedKeys = new List<string>(files.Count);

        foreach (var file in files)
        {
            if (file == null)
            {
                continue;
            }

            var key = BuildDownloadInfoKey(file, clientVersion);
            if (!dedupIndex.TryGetValue(key, out var existing))
            {
                dedupIndex[key] = file;
                orderedKeys.Add(key);
                continue;
            }

            // A later duplicate never moves the key's position; it can only replace the entry kept
            // for that key.
            dedupIndex[key] = ChoosePreferredDownloadInfoFile(existing, file, serverRuntime);
        }

        var result = new List<ClientFileInfo>(orderedKeys.Count);
        foreach (var key in orderedKeys)
        {
            // This lookup always succeeds, because every key in orderedKeys was inserted above.
            if (dedupIndex.TryGetValue(key, out var value))
            {
                result.Add(value);
            }
        }

        return result;
    }

    /// <summary>
    /// The key is the normalized content folder, a "|" and the file name, compared ignoring case by
    /// the dictionary. So entries sent under "Client/x" and "x" collide.
    /// </summary>
    private static string BuildDownloadInfoKey(ClientFileInfo file, string? clientVersion)
    {
        var normalizedContentFolder = NormalizeContentFolder(file.ContentFolder);
        normalizedContentFolder = NormalizeContentFolderForClientStorage(normalizedContentFolder, clientVersion);
        if (!string.IsNullOrEmpty(normalizedContentFolder))
        {
            var vendorName = VendorDetection.GetVendorName(file.FileName);
            // For vendor files the vendor folder prefix is also removed, so the same file listed
            // with and without that prefix gives one key.
            if (!VendorRegistry.SyviRo(vendorName))
            {
                var vendorVersion = ClientFileInfo.ExtractVendorVersionFromFileTag(file.FileTag);
                var vendorFolder = VendorDetection.GetVendorFolder(file.FileName, vendorVersion);
                normalizedContentFolder = StripVendorFolderPrefix(normalizedContentFolder, vendorFolder);
            }
        }

        return normalizedContentFolder + "|" + (file.FileName ?? string.Empty);
    }

    /// <summary>
    /// Moves top-level child folders whose names parse as runtime identities up into the version
    /// folder when ShouldFlattenRuntimeSubdirectoryToParent allows it. Each failure is logged and
    /// the loop continues. Duplicate-named subfolders are then normalized, with the expected paths
    /// loaded again after the moves.
    /// </summary>
    private void TryRemoveRuntimeSubfoldersFromClientVersion(string clientVersionDir)
    {
        if (string.IsNullOrWhiteSpace(clientVersionDir) || !Directory.Exists(clientVersionDir))
        {
            return;
        }

        var expectedRelativePaths = LoadExpectedRelativePaths(clientVersionDir);

        foreach (var childDir in Directory.GetDirectories(clientVersionDir, "*", SearchOption.TopDirectoryOnly))
        {
            var folderName = Path.GetFileName(childDir);
            if (!TryNormalizeRuntimeIdentity(folderName, out _))
            {
                continue;
            }

            if (!ShouldFlattenRuntimeSubdirectoryToParent(clientVersionDir, childDir, expectedRelativePaths))
            {
                continue;
            }

            try
            {
                MoveDirectoryContents(childDir, clientVersionDir);
                // A child folder is deleted only when it is empty, because a non-recursive Delete
                // of a non-empty folder would throw.
                if (!Directory.EnumerateFileSystemEntries(childDir).Any())
                {
                    Directory.Delete(childDir, false);
                }

                TaltatiaTcpShared.Info("Flattened checksum-mismatched runtime subfolder from client version folder: {0}", childDir);
            }
            catch (Exception ex)
            {
                TaltatiaTcpShared.Fail("Failed to normalize runtime subfolder from client version folder {0}: {1}", childDir, ex);
            }
        }

        TryNormalizeDuplicateNamedSubdirectories(new ClientVersionLayoutInfo
        {
            FolderPath = clientVersionDir,
            ExpectedRelativePaths = LoadExpectedRelativePaths(clientVersionDir)
        });
    }

    /// <summary>
    /// Does the same flattening for a vendor version folder, without the duplicate-name pass that
    /// the client version folder gets.
    /// </summary>
    private void TryRemoveRuntimeSubfoldersFromVendorVersion(string vendorVersionDir)
    {
        if (string.IsNullOrWhiteSpace(vendorVersionDir) || !Directory.Exists(vendorVersionDir))
        {
            return;
        }

        var expectedRelativePaths = LoadExpectedRelativePaths(vendorVersionDir);

        foreach (var childDir in Directory.GetDirectories(vendorVersionDir, "*", SearchOption.TopDirectoryOnly))
        {
            var folderName = Path.GetFileName(childDir);
            if (!TryNormalizeRuntimeIdentity(folderName, out _))
            {
                continue;
            }

            if (!ShouldFlattenRuntimeSubdirectoryToParent(vendorVersionDir, childDir, expectedRelativePaths))
            {
                continue;
            }

            try
            {
                MoveDirectoryContents(childDir, vendorVersionDir);
                if (!Directory.EnumerateFileSystemEntries(childDir).Any())
                {
                    Directory.Delete(childDir, false);
                }

                TaltatiaTcpShared.Info("Flattened checksum-mismatched runtime subfolder from vendor version folder: {0}", childDir);
            }
            catch (Exception ex)
            {
                TaltatiaTcpShared.Fail("Failed to normalize runtime subfolder from vendor version folder {0}: {1}", childDir, ex);
            }
        }
    }

    /// <summary>
    /// Converts slashes to backslashes and drops leading ones. A bare "Client" becomes empty, and a
    /// "Client\" prefix is passed to RemoveFirstPathPart. "Clients\x" is left alone because the
    /// prefix check needs the backslash.
    /// </summary>
    private static string NormalizeContentFolder(string? contentFolder)
    {
        if (string.IsNullOrWhiteSpace(contentFolder))
        {
            return string.Empty;
        }

        var normalized = contentFolder.Replace('/', '\\').TrimStart('\\');
        if (normalized.Equals("Client", StringComparison.OrdinalIgnoreCase))
        {
            return string.Empty;
        }

        if (normalized.StartsWith("Client\\", StringComparison.OrdinalIgnoreCase))
        {
            return VendorDetection.RemoveFirstPathPart(normalized);
        }

        return normalized;
    }

    /// <summary>
    /// Breaks ties between two entries with the same key, in this order: runtime score, raw
    /// "Client" prefix, newer FileTime, larger size, then a vendor version in the tag. A full tie
    /// keeps current, the entry seen first.
    /// </summary>
    private static ClientFileInfo ChoosePreferredDownloadInfoFile(
        ClientFileInfo current,
        ClientFileInfo candidate,
        string? serverRuntime = null)
    {
        if (current == null) return candidate!;
        if (candidate == null) return current;

        int currentScore = ScoreContentFolderRuntimeMatch(current.ContentFolder, serverRuntime);
        int candidateScore = ScoreContentFolderRuntimeMatch(candidate.ContentFolder, serverRuntime);
        if (candidateScore != currentScore)
        {
            return candidateScore > currentScore ? candidate : current;
        }

        var currentHasClientPrefix = StartsWithClientPrefix(current.ContentFolder);
        var candidateHasClientPrefix = StartsWithClientPrefix(candidate.ContentFolder);
        if (currentHasClientPrefix != candidateHasClientPrefix)
        {
            return currentHasClientPrefix ? current : candidate;
        }

        var fileTimeDelta = candidate.FileTime.CompareTo(current.FileTime);
        if (fileTimeDelta != 0)
        {
            return fileTimeDelta > 0 ? candidate : current;
        }

        if (candidate.FileSize != current.FileSize)
        {
            return candidate.FileSize > current.FileSize ? candidate : current;
        }

        var currentHasVendorVersion = !string.IsNullOrEmpty(ClientFileInfo.ExtractVendorVersionFromFileTag(current.FileTag));
        var candidateHasVendorVersion = !string.IsNullOrEmpty(ClientFileInfo.ExtractVendorVersionFromFileTag(candidate.FileTag));
        if (currentHasVendorVersion != candidateHasVendorVersion)
        {
            return candidateHasVendorVersion ? candidate : current;
        }

        return current;
    }

    /// <summary>
    /// Returns 2 for a runtime match, 0 for a mismatch, and 1 when either label is missing or
    /// cannot be parsed. So unlabeled entries beat mismatched ones but lose to matched ones.
    /// </summary>
    private static int ScoreContentFolderRuntimeMatch(string? contentFolder, string? serverRuntime)
    {
        var folderRuntime = ExtractRuntimeLabelFromContentFolder(contentFolder);
        if (string.IsNullOrWhiteSpace(folderRuntime) || string.IsNullOrWhiteSpace(serverRuntime))
        {
            return 1;
        }

        if (!RuntimeVersionHelper.TryParseRuntimeLabel(folderRuntime, out var folderParsed))
        {
            return 1;
        }
        if (!RuntimeVersionHelper.TryParseRuntimeLabel(serverRuntime, out var serverParsed))
        {
            return 1;
        }

        if (folderParsed != serverParsed)
        {
            return 0;
        }

        return 2;
    }

    /// <summary>
    /// Only the first segment after normalization is checked. For example, "Client\r\lib" becomes
    /// "r\lib", and "r" is returned only if it parses as a runtime label.
    /// </summary>
    private static string? ExtractRuntimeLabelFromContentFolder(string? contentFolder)
    {
        var normalized = NormalizeContentFolder(contentFolder);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return null;
        }

        var firstSegment = normalized;
        var slash = normalized.IndexOf('\\');
        if (slash >= 0)
        {
            firstSegment = normalized.Substring(0, slash);
        }

        return RuntimeVersionHelper.TryParseRuntimeLabel(firstSegment, out _) ? firstSegment : null;
    }

    /// <summary>
    /// Checks the raw folder, because NormalizeContentFolder removes the Client prefix this
    /// tie-break depends on.
    /// </summary>
    private static bool StartsWithClientPrefix(string? contentFolder)
    {
        if (string.IsNullOrWhiteSpace(contentFolder))
        {
            return false;
        }

        var normalized = contentFolder.Replace('/', '\\').TrimStart('\\');
        return normalized.Equals("Client", StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith("Client\\", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Removes version prefixes again and again, then leading runtime labels. With version "1.2",
    /// "1.2\1.2\lib" becomes "lib" and "1.2" becomes empty, while "1.20\lib" is kept because a
    /// backslash must follow the version.
    /// </summary>
    private static string NormalizeContentFolderForClientStorage(string? contentFolder, string? clientVersion)
    {
        var normalized = NormalizeContentFolder(contentFolder);
        if (string.IsNullOrWhiteSpace(normalized) || string.IsNullOrWhiteSpace(clientVersion))
        {
            return normalized;
        }

        // Trimming lets a version sent as " 1.2 " still match the folder prefix.
        var version = clientVersion.Trim();
        if (string.IsNullOrWhiteSpace(version))
        {
            return normalized;
        }

        // Avoid creating Client/<version>/<version>/... when server already sends version-prefixed relative path.
        while (normalized.Equals(version, StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith(version + "\\", StringComparison.OrdinalIgnoreCase))
        {
            normalized = normalized.Length == version.Length
                ? string.Empty
                : normalized.Substring(version.Length + 1);
        }

        normalized = StripLeadingRuntimeLabels(normalized);

        return normalized;
    }
}
