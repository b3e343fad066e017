/*
 * Repairs the on-disk layout of the shared client binary root by moving stray top-level files and
 * folders to where they belong. Subfolders whose names look like client versions become layout
 * records, each with the set of relative paths listed in that folder's ClientChecksum.md5. Every
 * other top-level entry is first offered to the vendor repair, which moves it under the vendor
 * storage root. If it is not recognised as vendor content, it goes into the version folder that
 * fits it best, with newer versions winning ties. After that, duplicate same-named nested folders
 * are flattened, vendor files found in version folders are copied into the vendor cache, and
 * cached vendor files are linked back into version folders that lack them. Two files count as the
 * same when their MD5 hashes match, and an existing target with different content is never
 * overwritten.
 */
using SyviRo.Loader.CommunicationCore.Tcp;
using SyviRo.Loader.CommunicationCore;
using SyviRo.Loader.CommunicationCore.NamedPipes;
using SyviRo.Loader.CommunicationCore.Tcp.Shared;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace SyviRo.Loader.CommunicationService
{
    public partial class CommunicationServiceManager
    {
        private const int MaxConcurrentNamedPipeRequests = 16;
        CancellationTokenSource _cancellationTokenSource = new();
        Task? _serverTask;
        Task? _cleanupTask;
        Task? _periodicUpdateTask;
        private DownloadQueue _downloadQueue = DownloadQueue.Instance;
        private int _selfUpdateInProgress;
        private ProxyDownloadListener? _proxyListener;
        private int _activeClientRequests;

        private const string CommunicationServiceExecutable = "SyviRo.Loader.CommunicationService.exe";
        private const string WinLoaderExecutable = "SyviRo.Loader.Win.exe";
        private const string WinLoaderRuntimeAliasFolderName = "Runtime";
        private const string PrivateRuntimeInfoFileName = "PrivateRuntimeInfo.xml";
        private const string CommunicationServiceName = "TALTATIA Update Client";
        private const string CommunicationServiceRegistryPath = @"SYSTEM\CurrentControlSet\Services\TALTATIA Update Client";
        private const string FailedServiceVersionsFileName = "service-update-failed.txt";
        private const string PendingServiceUpdateFileName = "service-update-pending.txt";
        private const int MissingImagePathConfirmationCount = 2;
        private long _serviceStartTicks;
        private volatile bool _serviceSwitchInitiated;
        private long _lastHelperLaunchTicks;
        private string _missingImagePathExe = string.Empty;
        private int _missingImagePathCount;
        private const int ServiceExecutableProbeOutputLimit = 1000;
        private const int ServiceStopForUpdateRetryCount = 5;
        private const int ServiceStopForUpdateRetryDelayMilliseconds = 2000;
        private const int ServiceUpdateHelperStartupProbeMilliseconds = 3000;
        private const int ServiceUpdateHelperGeneration = 2;

        /// <summary>
        /// Runs the whole repair as a single pass, and the order of the steps matters: stray
        /// entries are moved first, so flattening, cache seeding and linking also see what was just
        /// moved. Any exception ends the pass at that point and is logged through Fail, so later
        /// steps are skipped until the next call.
        /// </summary>
        private void TryRepairClientRootStructure()
        {
            try
            {
                var clientRoot = ClientHelper.GetClientBinaryRootFolderPath(false);
                if (string.IsNullOrWhiteSpace(clientRoot) || !Directory.Exists(clientRoot))
                {
                    // Without a client root there is nothing to repair.
                    return;
                }

                var vendorsRoot = ClientHelper.GetVendorStorageRootForClientRoot(clientRoot, true);

                // The list comes back sorted newest version first, and every fallback below relies
                // on that order when it picks the first entry.
                var versionLayouts = GetClientVersionLayoutInfos(clientRoot);
                if (versionLayouts.Count == 0)
                {
                    // With no version folders there is nowhere to move stray entries, so the pass
                    // stops before touching anything.
                    return;
                }

                // Version folders are skipped here. Any other top-level directory is stray: it is
                // tried as a legacy-named vendor folder first, and only if that parse fails is it
                // merged into a version folder.
                foreach (var directoryPath in Directory.GetDirectories(clientRoot, "*", SearchOption.TopDirectoryOnly))
                {
                    var directoryName = Path.GetFileName(directoryPath);
                    if (LooksLikeClientVersion(directoryName))
                    {
                        continue;
                    }

                    if (!TryRepairMisplacedVendorDirectory(directoryPath, vendorsRoot, versionLayouts))
                    {
                        TryRepairMisplacedTaltatiaDirectory(directoryPath, versionLayouts);
                    }
                }

                // Every top-level file is stray, because valid content lives only inside version
                // or vendor folders. The vendor repair returns false for files it does not claim,
                // and those fall back to placement in a version folder.
                foreach (var filePath in Directory.GetFiles(clientRoot, "*", SearchOption.TopDirectoryOnly))
                {
                    if (!TryRepairMisplacedVendorFile(filePath, vendorsRoot, versionLayouts))
                    {
                        TryRepairMisplacedTaltatiaFile(filePath, versionLayouts);
                    }
                }

                // Flattening runs after the moves, so folders that were just merged into a version
                // are normalised too.
                foreach (var versionLayout in versionLayouts)
                {
                    TryNormalizeDuplicateNamedSubdirectories(versionLayout);
                }

                // Seeding the cache must come before linking back. Otherwise vendor files that
                // exist only inside one version folder would never reach the other versions that
                // list them.
                EnsureVendorCacheFromVersionFolders(versionLayouts, vendorsRoot);
                EnsureVendorHardLinksFromCacheToVersionFolders(versionLayouts, vendorsRoot);
            }
            catch (Exception ex)
            {
                TaltatiaTcpShared.Fail(
                    "Failed to repair shared Client root structure: {0}",
                    ex);
            }
        }

        /// <summary>
        /// Builds one layout record per version-named top-level folder and sorts them by parsed
        /// version, descending. The sort compares numbers, not text, so "1.10.0" comes before
        /// "1.2.0". Names that Version cannot parse count as 0.0 and end up last.
        /// </summary>
        private List<ClientVersionLayoutInfo> GetClientVersionLayoutInfos(string clientRoot)
        {
            var versionLayouts = new List<ClientVersionLayoutInfo>();
            foreach (var directoryPath in Directory.GetDirectories(clientRoot, "*", SearchOption.TopDirectoryOnly))
            {
                var directoryName = Path.GetFileName(directoryPath);
                if (!LooksLikeClientVersion(directoryName))
                {
                    continue;
                }

                versionLayouts.Add(new ClientVersionLayoutInfo
                {
                    Version = directoryName,
                    FolderPath = directoryPath,
                    ExpectedRelativePaths = LoadExpectedRelativePaths(directoryPath),
                });
            }

            return versionLayouts
                .OrderByDescending(info => ParseClientVersion(info.Version))
                .ToList();
        }

        /// <summary>
        /// Returns the checksum-listed relative paths of a version folder as a case-insensitive set
        /// with backslash separators and no leading separator. When there is no checksum file the
        /// set is empty. Callers treat an empty set differently: the linking step lets such a
        /// version accept any file, while the flattening checks refuse to flatten anything in it.
        /// </summary>
        private HashSet<string> LoadExpectedRelativePaths(string versionFolder)
        {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var checksumPath = Path.Combine(versionFolder, "ClientChecksum.md5");
            if (!File.Exists(checksumPath))
            {
                return result;
            }

            // The checksum file comes from a shared manager, so every Acquire must be matched by
            // the Release in the finally block, even if enumeration throws.
            var checksumFile = _sharedChecksumFileManager.Acquire(
                versionFolder,
                null,
                onClient: true,
                readOnly: true,
                checkFileName: "");
            try
            {
                foreach (var relativePath in checksumFile.EnumerateRelativePaths())
                {
                    var normalized = NormalizeClientRelativePath(relativePath);
                    if (!string.IsNullOrWhiteSpace(normalized))
                    {
                        result.Add(normalized);
                    }
                }
            }
            finally
            {
                _sharedChecksumFileManager.Release(checksumFile);
            }

            return result;
        }

        /// <summary>
        /// Picks a version folder for a stray root file in three steps. First it looks for a
        /// version that already holds an identical copy under the same name. Failing that, it takes
        /// the newest version whose checksum list names the file. Failing that, it takes the newest
        /// version overall. If the chosen version holds a different file with that name, the move
        /// is refused, the stray file stays put and nothing is logged.
        /// </summary>
        private static void TryRepairMisplacedTaltatiaFile(
            string sourceFilePath,
            IReadOnlyList<ClientVersionLayoutInfo> versionLayouts)
        {
            var relativePath = Path.GetFileName(sourceFilePath);
            // The relative path is just the file name, because the source sits directly in the
            // client root.
            var matchedVersion = versionLayouts.FirstOrDefault(info =>
            {
                var candidatePath = Path.Combine(info.FolderPath, relativePath);
                return File.Exists(candidatePath) && FilesMatch(sourceFilePath, candidatePath);
            });
            // Reached only when no version holds an identical copy.
            matchedVersion ??= SelectBestVersionForRelativePath(relativePath, versionLayouts);
            if (matchedVersion == null)
            {
                return;
            }

            var targetFilePath = Path.Combine(matchedVersion.FolderPath, relativePath);
            if (MoveFileToTarget(sourceFilePath, targetFilePath))
            {
                TaltatiaTcpShared.Info(
                    "Repaired misplaced Client root file '{0}' -> '{1}'",
                    sourceFilePath,
                    targetFilePath);
            }
        }

        /// <summary>
        /// Merges a stray root directory into the version folder chosen by checksum coverage. Files
        /// that conflict with different existing content stay behind in the source. In that case
        /// the source directory is kept, and no success is logged.
        /// </summary>
        private static void TryRepairMisplacedTaltatiaDirectory(
            string sourceDirectoryPath,
            IReadOnlyList<ClientVersionLayoutInfo> versionLayouts)
        {
            var directoryName = Path.GetFileName(sourceDirectoryPath);
            var targetVersion = SelectBestVersionForDirectory(directoryName, versionLayouts);
            if (targetVersion == null)
            {
                return;
            }

            var targetFolderPath = Path.Combine(targetVersion.FolderPath, directoryName);
            MoveDirectoryContents(sourceDirectoryPath, targetFolderPath);
            if (!Directory.EnumerateFileSystemEntries(sourceDirectoryPath).Any())
            {
                // The non-recursive delete only succeeds on an empty directory, which the check
                // above guarantees.
                Directory.Delete(sourceDirectoryPath, false);
                TaltatiaTcpShared.Info(
                    "Repaired misplaced Client root directory '{0}' -> '{1}'",
                    sourceDirectoryPath,
                    targetFolderPath);
            }
        }

        /// <summary>
        /// Walks two levels below the shared vendor root (vendor folder, then version folder) and
        /// strips runtime subfolders from each version. The first exception stops the walk for all
        /// remaining folders and is logged.
        /// </summary>
        private void TryRemoveRuntimeSubfoldersFromAllVendorVersions()
        {
            try
            {
                var sharedVendorRoot = ClientHelper.GetSharedFolderPathVendors(false);
                if (string.IsNullOrWhiteSpace(sharedVendorRoot) || !Directory.Exists(sharedVendorRoot))
                {
                    return;
                }

                foreach (var vendorFolder in Directory.GetDirectories(sharedVendorRoot, "*", SearchOption.TopDirectoryOnly))
                {
                    foreach (var versionFolder in Directory.GetDirectories(vendorFolder, "*", SearchOption.TopDirectoryOnly))
                    {
                        TryRemoveRuntimeSubfoldersFromVendorVersion(versionFolder);
                    }
                }
            }
            catch (Exception ex)
            {
                TaltatiaTcpShared.Fail(
                    "Failed to normalize vendor version folders: {0}",
                    ex);
            }
        }

        /// <summary>
        /// Handles top-level directories whose names parse as legacy vendor folder names. Their
        /// contents move under the vendor root using the identifier built from the parsed vendor
        /// and version, runtime subfolders are stripped, and every moved file is linked into the
        /// version folders that expect it.
        /// </summary>
        private bool TryRepairMisplacedVendorDirectory(
            string sourceDirectoryPath,
            string vendorsRoot,
            IReadOnlyList<ClientVersionLayoutInfo> versionLayouts)
        {
            if (!VendorRegistry.TryParseLegacyVendorFolderName(
                    Path.GetFileName(sourceDirectoryPath),
                    out var vendorInfo,
                    out var resolvedVersion))
            {
                // False sends the directory on to version-folder placement.
                return false;
            }

            var vendorFolder = VendorRegistry.BuildVendorVersionIdentifier(vendorInfo, resolvedVersion);
            var targetVendorFolder = Path.Combine(vendorsRoot, vendorFolder);

            MoveDirectoryContents(sourceDirectoryPath, targetVendorFolder);
            TryRemoveRuntimeSubfoldersFromVendorVersion(targetVendorFolder);
            EnsureVendorHardLinksInVersionFolders(targetVendorFolder, versionLayouts);
            // The source folder is removed only when nothing conflicting was left behind. Even
            // when it stays, the method returns true, so the caller does not also try to place it
            // in a version folder.
            if (!Directory.EnumerateFileSystemEntries(sourceDirectoryPath).Any())
            {
                Directory.Delete(sourceDirectoryPath, false);
            }

            TaltatiaTcpShared.Info(
                "Repaired misplaced vendor directory '{0}' -> '{1}'",
                sourceDirectoryPath,
                targetVendorFolder);
            return true;
        }

        /// <summary>
        /// Handles a stray root file that VendorDetection assigns to a vendor. The file moves into
        /// that vendor's folder under the vendor root and is then linked into version folders that
        /// expect it. False means the file was left for the version-folder fallback: either the
        /// vendor check rejected the name, no target was found, or the target exists with different
        /// content.
        /// </summary>
        private bool TryRepairMisplacedVendorFile(
            string sourceFilePath,
            string vendorsRoot,
            IReadOnlyList<ClientVersionLayoutInfo> versionLayouts)
        {
            var fileName = Path.GetFileName(sourceFilePath);
            var vendorName = VendorDetection.GetVendorName(fileName);
            // When this check on the detected vendor name is true, the file is not treated as
            // vendor content.
            if (VendorRegistry.SyviRo(vendorName))
            {
                return false;
            }

            var vendorFolder = VendorDetection.GetVendorFolder(fileName, null);
            var targetVendorRoot = Path.Combine(vendorsRoot, vendorFolder);
            var targetFilePath = TryResolveVendorRepairTarget(targetVendorRoot, sourceFilePath);
            if (string.IsNullOrWhiteSpace(targetFilePath))
            {
                return false;
            }
            if (!MoveFileToTarget(sourceFilePath, targetFilePath))
            {
                return false;
            }

            TryRemoveRuntimeSubfoldersFromVendorVersion(targetVendorRoot);
            // From here on, logging and linking use the path directly under the vendor root. The
            // relative path used for linking is the bare file name, so links go to the top level
            // of each version folder.
            targetFilePath = Path.Combine(targetVendorRoot, fileName);
            EnsureVendorHardLinksInVersionFolders(targetFilePath, fileName, versionLayouts);
            TaltatiaTcpShared.Info(
                "Repaired misplaced vendor file '{0}' -> '{1}'",
                sourceFilePath,
                targetFilePath);
            return true;
        }

        /// <summary>
        /// Picks where a stray vendor file should go. The first choice is an identical file
        /// directly under the vendor root. Next is an identical file with the same name anywhere
        /// below it, found by a recursive search. Otherwise it returns the path directly under the
        /// vendor root, even if a different file already sits there; the move then refuses that
        /// case. It returns null only for a blank root.
        /// </summary>
        private static string? TryResolveVendorRepairTarget(string vendorRoot, string sourceFilePath)
        {
            if (string.IsNullOrWhiteSpace(vendorRoot))
            {
                return null;
            }

            var fileName = Path.GetFileName(sourceFilePath);
            if (Directory.Exists(vendorRoot))
            {
                var cachePath = Path.Combine(vendorRoot, fileName);
                // An identical copy as the target means the later move simply deletes the stray
                // duplicate.
                if (File.Exists(cachePath) && FilesMatch(sourceFilePath, cachePath))
                {
                    return cachePath;
                }

                foreach (var candidatePath in Directory.GetFiles(vendorRoot, fileName, SearchOption.AllDirectories))
                {
                    if (FilesMatch(sourceFilePath, candidatePath))
                    {
                        return candidatePath;
                    }
                }
            }

            return Path.Combine(vendorRoot, fileName);
        }

        /// <summary>
        /// Links one vendor file into every version folder that should have it and does not
        /// already. A version with a non-empty checksum list takes the file only if the list names
        /// this exact relative path. A version with no list takes every file. Existing client files
        /// are never replaced.
        /// </summary>
        private static void EnsureVendorHardLinksInVersionFolders(
            string vendorFilePath,
            string relativePath,
            IReadOnlyList<ClientVersionLayoutInfo> versionLayouts)
        {
            foreach (var versionLayout in versionLayouts)
            {
                // The set lookup is case-insensitive but separator-sensitive, which is why callers
                // normalise paths to backslashes first.
                if (versionLayout.ExpectedRelativePaths.Count > 0 &&
                    !versionLayout.ExpectedRelativePaths.Contains(relativePath))
                {
                    continue;
                }

                var clientFilePath = Path.Combine(versionLayout.FolderPath, relativePath);
                if (File.Exists(clientFilePath))
                {
                    continue;
                }

                var folderPath = Path.GetDirectoryName(clientFilePath);
                if (!string.IsNullOrEmpty(folderPath) && !Directory.Exists(folderPath))
                {
                    // The parent folder is created first, because a nested relative path such as
                    // "x64\a.dll" may point into a subfolder that does not exist yet.
                    Directory.CreateDirectory(folderPath);
                }

                // The path just found missing is passed first, and the vendor copy second.
                HardLinkHelper.CreateHardLinkOrCopy(clientFilePath, vendorFilePath, out _);
            }
        }

        /// <summary>
        /// Links every file below one vendor version folder, recursively, into the version folders.
        /// Each file's path relative to the vendor version folder becomes its relative path inside
        /// the client version folders.
        /// </summary>
        private static void EnsureVendorHardLinksInVersionFolders(
            string vendorVersionFolderPath,
            IReadOnlyList<ClientVersionLayoutInfo> versionLayouts)
        {
            if (string.IsNullOrWhiteSpace(vendorVersionFolderPath) ||
                !Directory.Exists(vendorVersionFolderPath))
            {
                return;
            }

            foreach (var vendorFilePath in Directory.GetFiles(
                         vendorVersionFolderPath,
                         "*",
                         SearchOption.AllDirectories))
            {
                // Forward slashes are turned into backslashes so the path matches the keys in the
                // checksum sets.
                var relativePath = Path.GetRelativePath(vendorVersionFolderPath, vendorFilePath)
                    .Replace('/', '\\');
                EnsureVendorHardLinksInVersionFolders(
                    vendorFilePath,
                    relativePath,
                    versionLayouts);
            }
        }

        /// <summary>
        /// Seeds the vendor cache from files that already exist inside version folders. Every file,
        /// recursively, is examined. Files whose vendor name passes the SyviRo check, or whose
        /// detected vendor folder is not a vendor version identifier, are skipped. The rest are
        /// mirrored under vendors root / vendor folder / same relative path.
        /// </summary>
        private static void EnsureVendorCacheFromVersionFolders(
            IReadOnlyList<ClientVersionLayoutInfo> versionLayouts,
            string vendorsRoot)
        {
            if (versionLayouts == null || versionLayouts.Count == 0 || string.IsNullOrWhiteSpace(vendorsRoot))
            {
                return;
            }

            foreach (var versionLayout in versionLayouts)
            {
                foreach (var clientFilePath in Directory.GetFiles(
                             versionLayout.FolderPath,
                             "*",
                             SearchOption.AllDirectories))
                {
                    var fileName = Path.GetFileName(clientFilePath);
                    var vendorName = VendorDetection.GetVendorName(fileName);
                    if (VendorRegistry.SyviRo(vendorName))
                    {
                        continue;
                    }

                    var vendorFolder = VendorDetection.GetVendorFolder(fileName, null);
                    // Files that cannot be mapped to a proper vendor version identifier stay only
                    // in their version folder.
                    if (!VendorRegistry.IsVendorVersionIdentifier(vendorFolder))
                    {
                        continue;
                    }

                    var relativePath = Path.GetRelativePath(versionLayout.FolderPath, clientFilePath)
                        .Replace('/', '\\');
                    // The cache path keeps the file's full relative path inside the version. For
                    // example, "x64\v.dll" in version 2.0 maps to
                    // vendorsRoot\<vendorFolder>\x64\v.dll.
                    var vendorFilePath = Path.Combine(vendorsRoot, vendorFolder, relativePath);
                    var folderPath = Path.GetDirectoryName(vendorFilePath);
                    if (!string.IsNullOrWhiteSpace(folderPath) && !Directory.Exists(folderPath))
                    {
                        Directory.CreateDirectory(folderPath);
                    }

                    // A cache entry is created only when none exists, so the first version scanned
                    // supplies the cached copy.
                    if (!File.Exists(vendorFilePath))
                    {
                        HardLinkHelper.CreateHardLinkOrCopy(vendorFilePath, clientFilePath, out _);
                    }

                    // When the cached file is identical, the client file is recreated from the
                    // cached one, with the client path first. When the cached copy differs,
                    // nothing happens and the client file stays as it is.
                    if (FilesMatch(clientFilePath, vendorFilePath))
                    {
                        HardLinkHelper.CreateHardLinkOrCopy(clientFilePath, vendorFilePath, out _);
                    }
                }
            }
        }

        /// <summary>
        /// Walks vendorsRoot/vendor/version, two levels, and links every cached file into the
        /// version folders that list it or have no checksum list. This is the second half of the
        /// cache round trip that the seeding step starts.
        /// </summary>
        private static void EnsureVendorHardLinksFromCacheToVersionFolders(
            IReadOnlyList<ClientVersionLayoutInfo> versionLayouts,
            string vendorsRoot)
        {
            if (versionLayouts == null || versionLayouts.Count == 0 ||
                string.IsNullOrWhiteSpace(vendorsRoot) || !Directory.Exists(vendorsRoot))
            {
                return;
            }

            foreach (var vendorFolderPath in Directory.GetDirectories(vendorsRoot, "*", SearchOption.TopDirectoryOnly))
            {
                foreach (var versionFolderPath in Directory.GetDirectories(vendorFolderPath, "*", SearchOption.TopDirectoryOnly))
                {
                    EnsureVendorHardLinksInVersionFolders(versionFolderPath, versionLayouts);
                }
            }
        }

        /// <summary>
        /// Returns the newest version whose checksum list names the path, or else the newest
        /// version overall. It returns null only when the list is empty.
        /// </summary>
        private static ClientVersionLayoutInfo? SelectBestVersionForRelativePath(
            string relativePath,
            IReadOnlyList<ClientVersionLayoutInfo> versionLayouts)
        {
            var normalizedPath = NormalizeClientRelativePath(relativePath);
            var exactMatch = versionLayouts.FirstOrDefault(info =>
                info.ExpectedRelativePaths.Contains(normalizedPath));
            if (exactMatch != null)
            {
                return exactMatch;
            }

            return versionLayouts.FirstOrDefault();
        }

        /// <summary>
        /// Scores each version by how many of its expected paths are the directory itself or lie
        /// beneath it, and picks the highest score, with newer versions winning ties. For example,
        /// for "plugins", a version listing "plugins\a.dll" and "plugins\b.dll" scores 2 and beats
        /// one listing only "plugins\a.dll". If every score is 0, the newest version is chosen.
        /// </summary>
        private static ClientVersionLayoutInfo? SelectBestVersionForDirectory(
            string directoryName,
            IReadOnlyList<ClientVersionLayoutInfo> versionLayouts)
        {
            var normalizedDirectory = NormalizeClientRelativePath(directoryName);
            // The trailing separator keeps "plugins" from matching entries such as
            // "pluginsOld\x.dll".
            var normalizedPrefix = normalizedDirectory + "\\";
            // Items scoring 0 become null and are skipped, so the coalesce fallback applies only
            // when no version scored above 0.
            return versionLayouts
                .Select(info => new
                {
                    Info = info,
                    Score = info.ExpectedRelativePaths.Count(path =>
                        path.Equals(normalizedDirectory, StringComparison.OrdinalIgnoreCase) ||
                        path.StartsWith(normalizedPrefix, StringComparison.OrdinalIgnoreCase)),
                })
                .OrderByDescending(item => item.Score)
                .ThenByDescending(item => ParseClientVersion(item.Info.Version))
                .Select(item => item.Score > 0 ? item.Info : null)
                .FirstOrDefault(item => item != null)
                ?? versionLayouts.FirstOrDefault();
        }

        /// <summary>
        /// Returns true when the file is in place afterwards, whether it was moved, or deleted as a
        /// duplicate of an identical target. Returns false only when a different file already
        /// occupies the target; the source is then left untouched. Exceptions from the file system
        /// are not caught here.
        /// </summary>
        private static bool MoveFileToTarget(string sourceFilePath, string targetFilePath)
        {
            // Paths that differ only in case name the same file here, so nothing is done.
            if (string.Equals(sourceFilePath, targetFilePath, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            var targetDirectory = Path.GetDirectoryName(targetFilePath);
            if (!string.IsNullOrEmpty(targetDirectory) && !Directory.Exists(targetDirectory))
            {
                Directory.CreateDirectory(targetDirectory);
            }

            if (!File.Exists(targetFilePath))
            {
                File.Move(sourceFilePath, targetFilePath);
                return true;
            }

            // A differing target is never overwritten, so content at the target wins over stray
            // copies.
            if (!FilesMatch(sourceFilePath, targetFilePath))
            {
                return false;
            }

            File.Delete(sourceFilePath);
            return true;
        }

        /// <summary>
        /// Merges a source tree into a target tree depth-first. Subfolders are merged first and
        /// deleted once empty. Files go through MoveFileToTarget, so conflicting files, and the
        /// folders that hold them, remain in the source. The target directory is created even when
        /// the source is empty.
        /// </summary>
        private static void MoveDirectoryContents(string sourceDirectoryPath, string targetDirectoryPath)
        {
            if (!Directory.Exists(targetDirectoryPath))
            {
                Directory.CreateDirectory(targetDirectoryPath);
            }

            foreach (var childDirectoryPath in Directory.GetDirectories(sourceDirectoryPath, "*", SearchOption.TopDirectoryOnly))
            {
                var targetChildDirectory = Path.Combine(targetDirectoryPath, Path.GetFileName(childDirectoryPath));
                // The recursion has to finish before the emptiness check, so a child is only
                // deleted after its own contents have been moved out.
                MoveDirectoryContents(childDirectoryPath, targetChildDirectory);
                if (!Directory.EnumerateFileSystemEntries(childDirectoryPath).Any())
                {
                    Directory.Delete(childDirectoryPath, false);
                }
            }

            foreach (var childFilePath in Directory.GetFiles(sourceDirectoryPath, "*", SearchOption.TopDirectoryOnly))
            {
                var targetFilePath = Path.Combine(targetDirectoryPath, Path.GetFileName(childFilePath));
                MoveFileToTarget(childFilePath, targetFilePath);
            }
        }

        /// <summary>
        /// Entry point for flattening in one version folder. It ignores null layouts and layouts
        /// without a folder path, then walks that folder recursively.
        /// </summary>
        private static void TryNormalizeDuplicateNamedSubdirectories(ClientVersionLayoutInfo versionLayout)
        {
            if (versionLayout == null || string.IsNullOrWhiteSpace(versionLayout.FolderPath))
            {
                return;
            }

            TryNormalizeDuplicateNamedSubdirectories(versionLayout.FolderPath, versionLayout);
        }

        /// <summary>
        /// Post-order walk: each child tree is processed before the child's own same-named nested
        /// folder is checked, so "a\a\a" collapses from the bottom up. When the checksum list
        /// expects the parent but not the nested copy, a nested folder such as "bin\bin" is merged
        /// into "bin". Failures are logged for each folder, and the walk goes on.
        /// </summary>
        private static void TryNormalizeDuplicateNamedSubdirectories(
            string rootDirectoryPath,
            ClientVersionLayoutInfo versionLayout)
        {
            if (string.IsNullOrWhiteSpace(rootDirectoryPath) || !Directory.Exists(rootDirectoryPath))
            {
                return;
            }

            foreach (var childDirectoryPath in Directory.GetDirectories(rootDirectoryPath, "*", SearchOption.TopDirectoryOnly))
            {
                // Because the nested duplicate is itself a child here, it is normalised before its
                // contents are moved up.
                TryNormalizeDuplicateNamedSubdirectories(childDirectoryPath, versionLayout);

                var childDirectoryName = Path.GetFileName(childDirectoryPath);
                var duplicateNestedPath = Path.Combine(childDirectoryPath, childDirectoryName);
                if (!Directory.Exists(duplicateNestedPath))
                {
                    continue;
                }

                // A nested folder is flattened only when the checksum list confirms it is
                // misplaced; see ShouldFlattenDuplicateNamedSubdirectory.
                if (!ShouldFlattenDuplicateNamedSubdirectory(versionLayout, childDirectoryPath, duplicateNestedPath))
                {
                    continue;
                }

                try
                {
                    MoveDirectoryContents(duplicateNestedPath, childDirectoryPath);
                    if (!Directory.EnumerateFileSystemEntries(duplicateNestedPath).Any())
                    {
                        Directory.Delete(duplicateNestedPath, false);
                    }
                    TaltatiaTcpShared.Info(
                        "Flattened checksum-mismatched duplicate nested directory '{0}' -> '{1}'",
                        duplicateNestedPath,
                        childDirectoryPath);
                }
                catch (Exception ex)
                {
                    TaltatiaTcpShared.Fail(
                        "Failed to flatten duplicate nested directory {0}: {1}",
                        duplicateNestedPath,
                        ex);
                }
            }
        }

        /// <summary>
        /// Decides flattening from the checksum list alone. For example, with "bin\x.dll" listed,
        /// "bin\bin" is flattened because "bin" is covered but "bin\bin" is not. If "bin\bin\y.dll"
        /// were listed, the nested folder would be legitimate and left alone. Without a checksum
        /// list it never flattens.
        /// </summary>
        private static bool ShouldFlattenDuplicateNamedSubdirectory(
            ClientVersionLayoutInfo versionLayout,
            string parentDirectoryPath,
            string duplicateNestedPath)
        {
            if (versionLayout?.ExpectedRelativePaths == null || versionLayout.ExpectedRelativePaths.Count == 0)
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(parentDirectoryPath) || string.IsNullOrWhiteSpace(duplicateNestedPath))
            {
                return false;
            }

            var relativeParentPath = NormalizeClientRelativePath(Path.GetRelativePath(versionLayout.FolderPath, parentDirectoryPath));
            var relativeDuplicatePath = NormalizeClientRelativePath(Path.GetRelativePath(versionLayout.FolderPath, duplicateNestedPath));
            if (string.IsNullOrWhiteSpace(relativeParentPath) || string.IsNullOrWhiteSpace(relativeDuplicatePath))
            {
                return false;
            }

            // Any expected path at or below the nested folder means the nesting is intended.
            if (ContainsExpectedRelativePath(versionLayout.ExpectedRelativePaths, relativeDuplicatePath))
            {
                return false;
            }

            return ContainsExpectedRelativePath(versionLayout.ExpectedRelativePaths, relativeParentPath);
        }

        /// <summary>
        /// Compares two files by their MD5 hash strings, ignoring case. If either file is missing
        /// the result is false, so a missing path never counts as identical.
        /// </summary>
        private static bool FilesMatch(string firstFilePath, string secondFilePath)
        {
            if (!File.Exists(firstFilePath) || !File.Exists(secondFilePath))
            {
                return false;
            }

            var firstHash = ClientHelper.GetFilesMD5Hash(firstFilePath);
            var secondHash = ClientHelper.GetFilesMD5Hash(secondFilePath);
            return string.Equals(firstHash, secondHash, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Turns forward slashes into backslashes and strips leading separators, so "/lib/a.dll"
        /// becomes "lib\a.dll". Null or whitespace input becomes an empty string. Trailing
        /// separators are kept.
        /// </summary>
        private static string NormalizeClientRelativePath(string? relativePath)
        {
            if (string.IsNullOrWhiteSpace(relativePath))
            {
                return string.Empty;
            }

            return relativePath
                .Replace('/', '\\')
                .TrimStart('\\');
        }

        /// <summary>
        /// True when the path is listed exactly or is a directory prefix of a listed path. For
        /// example, "lib" matches "lib\x.dll" but not "library.dll". Null, empty, or whitespace
        /// paths and empty sets always give false.
        /// </summary>
        private static bool ContainsExpectedRelativePath(
            HashSet<string> expectedRelativePaths,
            string? relativePath)
        {
            if (expectedRelativePaths == null || expectedRelativePaths.Count == 0)
            {
                return false;
            }

            var normalizedPath = NormalizeClientRelativePath(relativePath);
            if (string.IsNullOrWhiteSpace(normalizedPath))
            {
                return false;
            }

            if (expectedRelativePaths.Contains(normalizedPath))
            {
                return true;
            }

            var normalizedPrefix = normalizedPath + "\\";
            return expectedRelativePaths.Any(path => path.StartsWith(normalizedPrefix, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Decides whether a runtime subfolder's contents belong one level up. It returns false if
        /// the subfolder's own name is expected, or anything beneath it is. It returns true as soon
        /// as any file, with its first segment removed from its root-relative path, is listed. For
        /// example, for root R, the file R\Runtime\a.dll gives "Runtime\a.dll", which becomes
        /// "a.dll" and is looked up in the set.
        /// </summary>
        private static bool ShouldFlattenRuntimeSubdirectoryToParent(
            string rootDirectoryPath,
            string runtimeSubfolderPath,
            HashSet<string> expectedRelativePaths)
        {
            if (expectedRelativePaths == null || expectedRelativePaths.Count == 0)
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(rootDirectoryPath) || string.IsNullOrWhiteSpace(runtimeSubfolderPath))
            {
                return false;
            }

            // Only the final name is checked, which means the subfolder is assumed to sit directly
            // under the root.
            var runtimeEntryRelativePath = NormalizeClientRelativePath(Path.GetFileName(runtimeSubfolderPath));
            if (string.IsNullOrWhiteSpace(runtimeEntryRelativePath))
            {
                return false;
            }

            if (ContainsExpectedRelativePath(expectedRelativePaths, runtimeEntryRelativePath))
            {
                return false;
            }

            // The removed segment is the first one relative to the root, which is the subfolder's
            // own name only when it sits directly under the root.
            foreach (var filePath in Directory.EnumerateFiles(runtimeSubfolderPath, "*", SearchOption.AllDirectories))
            {
                var relativePath = RemoveLeadingPathSegment(
                    NormalizeClientRelativePath(Path.GetRelativePath(rootDirectoryPath, filePath)));
                if (string.IsNullOrWhiteSpace(relativePath))
                {
                    continue;
                }

                if (expectedRelativePaths.Contains(relativePath))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Drops the first path segment: "a\b\c" becomes "b\c". A single segment, or one followed
        /// only by a separator, such as "a" or "a\", gives an empty string.
        /// </summary>
        private static string RemoveLeadingPathSegment(string? relativePath)
        {
            var normalized = NormalizeClientRelativePath(relativePath);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return string.Empty;
            }

            var separatorIndex = normalized.IndexOf('\\');
            if (separatorIndex < 0 || separatorIndex >= normalized.Length - 1)
            {
                return string.Empty;
            }

            return normalized[(separatorIndex + 1)..];
        }

        /// <summary>
        /// Version.TryParse needs two to four numeric parts, so names such as "5" or "1.0-beta"
        /// parse as 0.0 and sort below every real version.
        /// </summary>
        private static Version ParseClientVersion(string version)
        {
            if (!Version.TryParse(version, out var parsedVersion))
            {
                return new Version(0, 0);
            }

            return parsedVersion;
        }

        /// <summary>
        /// Returns null for a missing or JSON-null element instead of deserializing it. Any other
        /// element is deserialized with the shared payload options, and a shape that does not fit
        /// throws JsonException.
        /// </summary>
        private static T? DeserializePayload<T>(JsonElement element) where T : class
        {
            if (element.ValueKind == JsonValueKind.Undefined || element.ValueKind == JsonValueKind.Null)
            {
                return null;
            }

            return element.Deserialize<T>(PayloadSerializerOptions);
        }

        /// <summary>
        /// Valid means the validator returned a null or blank message. The message is passed out
        /// either way, so callers can report it when validation fails.
        /// </summary>
        private static bool TryValidateNamedPipePayload(object? payload, string payloadContext, out string? validationMessage)
        {
            validationMessage = NamedPipePayloadValidator.ValidatePayload(payload, payloadContext);
            return string.IsNullOrWhiteSpace(validationMessage);
        }
    }
}
