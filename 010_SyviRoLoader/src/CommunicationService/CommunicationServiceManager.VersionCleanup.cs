/*
 * Keeps a store of usage records and removes payload folders on disk that no record or keep set
 * still needs. Each usage record is keyed by server key and client version. Session events upsert
 * these records: start, heartbeat, request, download, vendor file sync, expiry and close. Before
 * cleanup, the records are copied, vendor identifiers are rewritten, invalid and .NET Framework
 * rows are dropped, and stale active rows are set inactive; the result is saved only when one of
 * those steps changed something. Folder passes scan version directories under plain roots and
 * under "Vendors" roots, delete whatever is not kept, and count each folder as deleted or skipped
 * in a UsageCleanupSummary. The shared state is the _sessions map and _usageStore.
 */
using SyviRo.Loader.CommunicationCore;
using SyviRo.Loader.CommunicationCore.LoaderCore;
using SyviRo.Loader.CommunicationCore.Tcp.Shared;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SyviRo.Loader.CommunicationService
{
    public partial class CommunicationServiceManager
    {
        /// <summary>
        /// Works in two passes over the win-loader runtime root. The first pass classifies each
        /// subfolder: "net48" folders are left alone, version-named folders whose runtime label is
        /// not kept are deleted, and version-named folders whose label is kept are grouped by
        /// label. Other folder names are kept only if their normalized runtime identity is in the
        /// keep set; otherwise they are deleted. The second pass trims each group down to its
        /// newest versions.
        /// </summary>
        private void DeleteUnusedWinLoaderRuntimes(
            HashSet<string> keepRuntimeLabels,
            UsageCleanupSummary summary)
        {
            if (summary == null)
            {
                return;
            }

            // An empty or missing keep set returns before anything is deleted, so it never means
            // "delete every runtime".
            if (keepRuntimeLabels == null || keepRuntimeLabels.Count == 0)
            {
                return;
            }

            // A blank or missing runtime root means there is nothing to scan, and the summary
            // stays unchanged.
            string runtimeRoot = GetWinLoaderRuntimeFolder(null);
            if (string.IsNullOrWhiteSpace(runtimeRoot) || !Directory.Exists(runtimeRoot))
            {
                return;
            }

            // The dictionary ignores case, so labels that differ only in case share one retention
            // group and one limit.
            Dictionary<string, List<LoaderVersionFolderInfo>> retainedVersionsByRuntimeLabel =
                new Dictionary<string, List<LoaderVersionFolderInfo>>(StringComparer.OrdinalIgnoreCase);

            string[] runtimeDirs = Directory.GetDirectories(runtimeRoot);
            for (int i = 0; i < runtimeDirs.Length; i++)
            {
                string runtimeDir = runtimeDirs[i];
                string runtimeFolderName = Path.GetFileName(runtimeDir);
                if (IsLegacyRollbackLoaderFolder(runtimeFolderName))
                {
                    // Fallback na DotNet48 je zrusen. Legacy net48 slozky v runtime/win-loader
                    // se neudrzuji jako aktivni payload; stary evidence zaznam uz byl smazan.
                    summary.SkippedWinLoaderFolders++;
                    continue;
                }

                if (Version.TryParse(runtimeFolderName, out Version loaderRuntimeVersion))
                {
                    string runtimeLabel = GetLoaderRuntimeLabel(loaderRuntimeVersion);
                    // A blank label counts as not kept. These folders are deleted right away and
                    // never reach the retention pass.
                    if (string.IsNullOrWhiteSpace(runtimeLabel) || !keepRuntimeLabels.Contains(runtimeLabel))
                    {
                        if (TryDeleteFolderIfExists(runtimeDir))
                        {
                            summary.DeletedWinLoaderFolders++;
                        }
                        else
                        {
                            summary.SkippedWinLoaderFolders++;
                        }

                        continue;
                    }

                    // The first version seen for a label creates its list; later versions with the
                    // same label join that list.
                    if (!retainedVersionsByRuntimeLabel.TryGetValue(runtimeLabel, out List<LoaderVersionFolderInfo> retainedVersions))
                    {
                        retainedVersions = [];
                        retainedVersionsByRuntimeLabel.Add(runtimeLabel, retainedVersions);
                    }

                    retainedVersions.Add(new LoaderVersionFolderInfo
                    {
                        FolderPath = runtimeDir,
                        LoaderVersion = loaderRuntimeVersion
                    });

                    continue;
                }

                // Folder names that are neither legacy nor a version are matched as runtime
                // identities, after the same normalization used for usage records.
                string vendorRuntimeLabel = NormalizeRuntimeIdentityForUsage(runtimeFolderName);
                if (!string.IsNullOrWhiteSpace(vendorRuntimeLabel) && keepRuntimeLabels.Contains(vendorRuntimeLabel))
                {
                    // Vendor-only loader runtime remains loader-global and cannot be
                    // destroyed together with one vendor installation.
                    summary.SkippedWinLoaderFolders++;
                    continue;
                }

                // Any folder that is not recognized and not kept is removed. A failed delete is
                // counted as skipped, not deleted.
                if (TryDeleteFolderIfExists(runtimeDir))
                {
                    summary.DeletedWinLoaderFolders++;
                }
                else
                {
                    summary.SkippedWinLoaderFolders++;
                }
            }

            // Keep N newest loader versions per one logical runtime label.
            foreach (KeyValuePair<string, List<LoaderVersionFolderInfo>> runtimeGroup in retainedVersionsByRuntimeLabel)
            {
                // Version ordering compares components numerically, so 1.10.0 sorts above 1.9.0,
                // which a string sort would not do.
                List<LoaderVersionFolderInfo> versionsForRuntime = runtimeGroup.Value
                    .OrderByDescending(folder => folder.LoaderVersion)
                    .ToList();

                for (int versionIndex = 0; versionIndex < versionsForRuntime.Count; versionIndex++)
                {
                    LoaderVersionFolderInfo loaderFolder = versionsForRuntime[versionIndex];
                    // Suppose MaxLoaderVersionsPerRuntime is 2 and a label holds 1.0.3, 1.0.2 and
                    // 1.0.1. Indexes 0 and 1 are kept and counted as skipped, and 1.0.1 at index 2
                    // is deleted. A limit of zero or less deletes the whole group.
                    if (versionIndex < UsagePolicy.MaxLoaderVersionsPerRuntime)
                    {
                        summary.SkippedWinLoaderFolders++;
                        continue;
                    }

                    if (TryDeleteFolderIfExists(loaderFolder.FolderPath))
                    {
                        summary.DeletedWinLoaderFolders++;
                        continue;
                    }

                    summary.SkippedWinLoaderFolders++;
                }
            }
        }

        /// <summary>
        /// Matches the name "net48" exactly, ignoring case; names such as "net481" do not match.
        /// </summary>
        private static bool IsLegacyRollbackLoaderFolder(string folderName)
        {
            return string.Equals(
                folderName,
                "net48",
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Adds the full path with trailing separators removed, and only when the directory exists
        /// at call time.
        /// </summary>
        private static void AddRootIfExists(ICollection<string> roots, string rootPath)
        {
            if (roots == null || string.IsNullOrWhiteSpace(rootPath))
            {
                return;
            }

            if (!Directory.Exists(rootPath))
            {
                return;
            }

            string normalizedRoot = NormalizePath(rootPath);
            roots.Add(normalizedRoot);
        }

        /// <summary>
        /// Returns true only when the user root exists and resolves to a different path than the
        /// active root. A blank active root never counts as equal, so in that case cleanup is
        /// allowed.
        /// </summary>
        private static bool ShouldCleanLegacyUserFolder(string activeRoot, string userRoot)
        {
            if (string.IsNullOrWhiteSpace(userRoot) || !Directory.Exists(userRoot))
            {
                return false;
            }

            // Skip legacy LocalAppData cleanup for same path.
            if (PathsEqual(activeRoot, userRoot))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Looks for a folder named version directly under each root. Roots where that folder is
        /// missing are not counted; a failed delete counts as skipped.
        /// </summary>
        private void DeleteVersionAcrossRoots(
            string version,
            IReadOnlyList<string> roots,
            UsageCleanupSummary summary)
        {
            if (string.IsNullOrWhiteSpace(version) || roots == null || roots.Count == 0 || summary == null)
            {
                return;
            }

            foreach (string root in roots)
            {
                if (string.IsNullOrWhiteSpace(root))
                {
                    continue;
                }

                string versionFolder = Path.Combine(root, version);
                if (!Directory.Exists(versionFolder))
                {
                    continue;
                }

                if (TryDeleteFolderIfExists(versionFolder))
                {
                    summary.DeletedFolders++;
                    continue;
                }

                summary.SkippedFolders++;
            }
        }

        /// <summary>
        /// Resolves to a full path and strips trailing separators, so "C:\a\b\" and "C:\a\b"
        /// compare equal. If GetFullPath throws, the raw text is trimmed instead, and relative
        /// input then stays relative.
        /// </summary>
        private static string NormalizePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return string.Empty;
            }

            try
            {
                return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
            catch (Exception)
            {
                return path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
        }

        /// <summary>
        /// Two blank paths are treated as not equal, so callers never take an empty configuration
        /// value as a match. The comparison ignores case.
        /// </summary>
        private static bool PathsEqual(string left, string right)
        {
            if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
            {
                return false;
            }

            string normalizedLeft = NormalizePath(left);
            string normalizedRight = NormalizePath(right);
            return string.Equals(normalizedLeft, normalizedRight, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Runs the old-folder cleanup only when the user client folder is the same path as the
        /// legacy local client folder.
        /// </summary>
        private static bool ShouldRunLegacyDeleteOldFolders(string userFolderPathClient)
        {
            if (string.IsNullOrWhiteSpace(userFolderPathClient))
            {
                return false;
            }

            string legacyFolderPath = ClientHelper.GetLegacyLocalFolderPathClient(loaderOnlyUpdated: false);
            if (string.IsNullOrWhiteSpace(legacyFolderPath))
            {
                return false;
            }

            return PathsEqual(userFolderPathClient, legacyFolderPath);
        }

        /// <summary>
        /// Returns a cleaned copy of the records and never changes the input objects. Null records
        /// are dropped silently. Records that have an invalid version or a .NET Framework runtime
        /// are dropped and counted, and vendor identifiers are rewritten to their canonical form.
        /// Active records with no live session are demoted once LastConnectedUtc falls before the
        /// cutoff. Any counted change logs a message and saves the new list.
        /// </summary>
        private IReadOnlyList<UsageRecord> NormalizeUsageRecordsForCleanup(IReadOnlyList<UsageRecord> records)
        {
            if (records == null || records.Count == 0)
            {
                // An empty or null input is returned without touching the store, as an empty array
                // when it was null.
                return records ?? Array.Empty<UsageRecord>();
            }

            DateTime now = DateTime.UtcNow;
            // Suppose SessionTimeout is 30 minutes and the time is 12:00. The cutoff is then
            // 11:30, so an active record last connected at 11:20 with no live session becomes
            // inactive.
            DateTime cutoff = now - UsagePolicy.SessionTimeout;
            // Live session keys protect a record from demotion no matter how old its
            // LastConnectedUtc is.
            HashSet<string> activeUsageKeys = BuildActiveUsageKeys();
            List<UsageRecord> normalizedRecords = new List<UsageRecord>(records.Count);
            int expiredRecordCount = 0;
            int invalidRecordCount = 0;
            int normalizedVendorVersionCount = 0;
            int legacyNetFrameworkRecordCount = 0;

            foreach (UsageRecord record in records)
            {
                if (record == null)
                {
                    continue;
                }

                string normalizedClientVersion = NormalizeUsageVersionIdentifier(record.ClientVersion);
                if (IsInvalidClientVersionRecord(normalizedClientVersion))
                {
                    invalidRecordCount++;
                    continue;
                }

                if (IsNetFrameworkUsageRuntime(record.ServerRuntime))
                {
                    // Net48 sessions may remain inside one service process after the
                    // rollback window ended. Their old records must never preserve
                    // payloads used only by those sessions forever.
                    legacyNetFrameworkRecordCount++;
                    continue;
                }

                // Edits are made on a clone, so the caller's list and the objects it shares keep
                // their original values.
                UsageRecord normalizedRecord = CloneUsageRecord(record);
                normalizedRecord.ClientVersion = normalizedClientVersion;
                // Only a change beyond letter case is counted, so a case-only difference alone
                // does not trigger a save.
                if (!string.Equals(record.ClientVersion, normalizedClientVersion, StringComparison.OrdinalIgnoreCase))
                {
                    normalizedVendorVersionCount++;
                }

                if (normalizedRecord.IsActive)
                {
                    string usageKey = BuildUsageKey(normalizedRecord);
                    // Both conditions must hold: no live session uses the key, and the last
                    // connection is older than the cutoff.
                    if (!activeUsageKeys.Contains(usageKey) && normalizedRecord.LastConnectedUtc < cutoff)
                    {
                        normalizedRecord.IsActive = false;
                        expiredRecordCount++;
                    }
                }

                normalizedRecords.Add(normalizedRecord);
            }

            // Dropping null records alone does not set this flag, so those removals are not saved
            // on their own.
            bool shouldPersist = false;
            if (invalidRecordCount > 0)
            {
                shouldPersist = true;
                TaltatiaTcpShared.Info("Usage cleanup dropped {0} invalid records with path separators in ClientVersion.", invalidRecordCount);
            }

            if (normalizedVendorVersionCount > 0)
            {
                shouldPersist = true;
                TaltatiaTcpShared.Info("Usage cleanup normalized {0} vendor version identifiers to the shared Vendors layout.", normalizedVendorVersionCount);
            }

            if (legacyNetFrameworkRecordCount > 0)
            {
                shouldPersist = true;
                TaltatiaTcpShared.Info("Usage cleanup dropped {0} legacy net48 records handled outside shared usage evidence.", legacyNetFrameworkRecordCount);
            }

            if (expiredRecordCount > 0)
            {
                shouldPersist = true;
                TaltatiaTcpShared.Info(
                    "Usage cleanup normalized {0} stale active records older than {1:u}.",
                    expiredRecordCount,
                    cutoff);
            }

            if (shouldPersist)
            {
                // Writes the normalized list back to the store, so the drops and demotions are
                // kept for later runs as well.
                _usageStore.SaveAll(normalizedRecords);
            }

            return normalizedRecords;
        }

        /// <summary>
        /// A blank version is not invalid here. Vendor identifiers may contain separators because
        /// they use the vendor\version layout. Any other version containing either separator
        /// character is invalid: "1.2.3" passes, while "x\1.2" fails unless VendorRegistry
        /// recognizes it.
        /// </summary>
        private static bool IsInvalidClientVersionRecord(string clientVersion)
        {
            if (string.IsNullOrWhiteSpace(clientVersion))
            {
                return false;
            }

            if (VendorRegistry.IsVendorVersionIdentifier(clientVersion))
            {
                return false;
            }

            return clientVersion.IndexOf(Path.DirectorySeparatorChar) >= 0
                   || clientVersion.IndexOf(Path.AltDirectorySeparatorChar) >= 0;
        }

        /// <summary>
        /// Builds a key for every live session that has an address and a server key: one key for
        /// its client version and one for each vendor version in its file sync state. The set
        /// ignores case, to match how keys are compared elsewhere.
        /// </summary>
        private HashSet<string> BuildActiveUsageKeys()
        {
            HashSet<string> activeUsageKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (KeyValuePair<string, ServiceSession> sessionPair in _sessions)
            {
                ServiceSession session = sessionPair.Value;
                if (session?.ServerAddress == null)
                {
                    continue;
                }

                string serverKey = BuildServerKey(session.ServerAddress);
                if (string.IsNullOrWhiteSpace(serverKey))
                {
                    continue;
                }

                AddUsageKey(activeUsageKeys, serverKey, session.ClientInfoResponse?.ClientVersion);

                HashSet<string> vendorVersions = session.FileSyncState?.VendorVersions;
                if (vendorVersions == null || vendorVersions.Count == 0)
                {
                    continue;
                }

                foreach (string vendorVersion in vendorVersions)
                {
                    AddUsageKey(activeUsageKeys, serverKey, vendorVersion);
                }
            }

            return activeUsageKeys;
        }

        /// <summary>
        /// Blank server keys and blank versions are skipped, so no key such as "s|" is ever added.
        /// </summary>
        private static void AddUsageKey(ICollection<string> keys, string serverKey, string clientVersion)
        {
            if (keys == null || string.IsNullOrWhiteSpace(serverKey) || string.IsNullOrWhiteSpace(clientVersion))
            {
                return;
            }

            keys.Add(BuildUsageKey(serverKey, clientVersion));
        }

        /// <summary>
        /// Copies the nine listed properties into a new instance.
        /// </summary>
        private static UsageRecord CloneUsageRecord(UsageRecord record)
        {
            if (record == null)
            {
                return null;
            }

            return new UsageRecord
            {
                ServerKey = record.ServerKey,
                Alias = record.Alias,
                Host = record.Host,
                Port = record.Port,
                ClientVersion = record.ClientVersion,
                LastUsedUtc = record.LastUsedUtc,
                LastConnectedUtc = record.LastConnectedUtc,
                IsActive = record.IsActive,
                ServerRuntime = record.ServerRuntime
            };
        }

        private static bool IsVendorUsageRecord(UsageRecord record)
        {
            return VendorRegistry.IsVendorVersionIdentifier(record?.ClientVersion);
        }

        /// <summary>
        /// A blank value, or a value VendorRegistry cannot parse, is returned unchanged. A parsed
        /// vendor identifier is rebuilt, so different spellings of the same vendor and version end
        /// up as one string.
        /// </summary>
        private static string NormalizeUsageVersionIdentifier(string clientVersion)
        {
            if (string.IsNullOrWhiteSpace(clientVersion))
            {
                return clientVersion;
            }

            if (!VendorRegistry.TryParseVendorVersionIdentifier(
                    clientVersion,
                    out VendorInfo vendor,
                    out string version))
            {
                return clientVersion;
            }

            return VendorRegistry.BuildVendorVersionIdentifier(vendor, version);
        }

        /// <summary>
        /// Joins the two parts with a pipe, so server "s" and version "1.2.3" give "s|1.2.3".
        /// </summary>
        private static string BuildUsageKey(string serverKey, string clientVersion)
        {
            return serverKey + "|" + clientVersion;
        }

        private static string BuildUsageKey(UsageRecord record)
        {
            if (record == null)
            {
                return string.Empty;
            }

            return BuildUsageKey(record.ServerKey, record.ClientVersion);
        }

        /// <summary>
        /// The first record for a key wins, and later records with the same key, ignoring case, are
        /// ignored.
        /// </summary>
        private static void AddKeepRecord(UsageRecord record, HashSet<string> keepKeys, List<UsageRecord> keepRecords)
        {
            if (record == null)
            {
                return;
            }

            string key = BuildUsageKey(record);
            if (keepKeys.Add(key))
            {
                keepRecords.Add(record);
            }
        }

        /// <summary>
        /// Picks one non-vendor version per server key: the record with the latest
        /// LastConnectedUtc, with LastUsedUtc breaking ties. For example, if server s has 1.0 last
        /// connected at 10:00 and 2.0 at 11:00, only 2.0 is kept for s. Server keys are grouped
        /// ignoring case.
        /// </summary>
        private static HashSet<string> BuildLatestClientVersionsPerServer(IEnumerable<UsageRecord> records)
        {
            HashSet<string> versions = new(StringComparer.OrdinalIgnoreCase);
            if (records == null)
            {
                return versions;
            }

            IEnumerable<UsageRecord> latestPerServer = records
                .Where(record => record != null
                                 && !string.IsNullOrWhiteSpace(record.ServerKey)
                                 && !string.IsNullOrWhiteSpace(record.ClientVersion)
                                 && !IsVendorUsageRecord(record))
                .GroupBy(record => record.ServerKey, StringComparer.OrdinalIgnoreCase)
                .Select(group => group
                    .OrderByDescending(record => record.LastConnectedUtc)
                    .ThenByDescending(record => record.LastUsedUtc)
                    .First());

            foreach (UsageRecord record in latestPerServer)
            {
                versions.Add(record.ClientVersion);
            }

            return versions;
        }

        /// <summary>
        /// Returns false for a blank or missing path, or when deletion throws; the exception is
        /// logged rather than passed up. A recursive delete that fails partway can leave some
        /// content already removed.
        /// </summary>
        private static bool TryDeleteFolderIfExists(string folderPath)
        {
            if (string.IsNullOrWhiteSpace(folderPath))
            {
                return false;
            }

            if (!Directory.Exists(folderPath))
            {
                return false;
            }

            try
            {
                Directory.Delete(folderPath, recursive: true);
                return true;
            }
            catch (Exception ex)
            {
                TaltatiaTcpShared.Fail("Usage cleanup delete failed for {0}: {1}", folderPath, ex);
                return false;
            }
        }

        /// <summary>
        /// Deletes top-level folders under the client root that look like client versions, are not
        /// protected, and contain no files at any depth. Any exception, including one thrown by the
        /// protected-version lookup, ends the whole scan and is logged.
        /// </summary>
        private void TryDeleteOrphanEmptyClientVersionFolders()
        {
            try
            {
                string clientRoot = ClientHelper.GetClientBinaryRootFolderPath(false);
                if (string.IsNullOrWhiteSpace(clientRoot) || !Directory.Exists(clientRoot))
                {
                    return;
                }

                HashSet<string> protectedVersions = GetProtectedVersionsForCleanup();

                foreach (string versionFolder in Directory.GetDirectories(clientRoot, "*", SearchOption.TopDirectoryOnly))
                {
                    string versionName = Path.GetFileName(versionFolder);
                    if (!LooksLikeClientVersion(versionName))
                    {
                        continue;
                    }

                    if (protectedVersions.Contains(versionName))
                    {
                        continue;
                    }

                    if (!IsClientVersionFolderEmpty(versionFolder))
                    {
                        continue;
                    }

                    if (TryDeleteFolderIfExists(versionFolder))
                    {
                        TaltatiaTcpShared.Info(
                            "Deleted empty client version folder left by legacy eager creation: {0}",
                            versionFolder);
                    }
                }
            }
            catch (Exception ex)
            {
                TaltatiaTcpShared.Fail("Failed to delete empty client version folders: {0}", ex);
            }
        }

        /// <summary>
        /// Empty subdirectories do not count as content, so a tree that holds only folders counts
        /// as empty. A missing folder returns false, so it is never treated as empty.
        /// </summary>
        private static bool IsClientVersionFolderEmpty(string versionFolder)
        {
            if (string.IsNullOrWhiteSpace(versionFolder) || !Directory.Exists(versionFolder))
            {
                return false;
            }

            return !Directory
                .EnumerateFiles(versionFolder, "*", SearchOption.AllDirectories)
                .Any();
        }

        /// <summary>
        /// The threshold uses local time, DateTime.Now minus LegacyLocalClientRetention. The same
        /// threshold is applied to both legacy roots.
        /// </summary>
        internal static void TryDeleteLegacyLocalClientRoot()
        {
            DateTime retentionThreshold = DateTime.Now.Subtract(LegacyLocalClientRetention);

            TryDeleteLegacyVersionFolders(
                ClientHelper.GetLegacyLocalFolderPathClient(loaderOnlyUpdated: false),
                retentionThreshold);

            TryDeleteLegacyVersionFolders(
                ClientHelper.GetLegacyLocalFolderPathVisLoader(loaderOnlyUpdated: false),
                retentionThreshold);
        }

        /// <summary>
        /// Deletes a version folder only when its last usage is known and at or before the
        /// threshold. With a 30-day retention, a folder last used 40 days ago is deleted, while one
        /// that reports DateTime.MinValue is kept. Delete results are not counted anywhere.
        /// </summary>
        private static void TryDeleteLegacyVersionFolders(string root, DateTime retentionThreshold)
        {
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
            {
                return;
            }

            foreach (string versionFolder in GetVersionDirectories(root))
            {
                DateTime lastUsage;
                try
                {
                    // A failed read skips only this folder; the remaining folders are still
                    // checked.
                    lastUsage = ClientHelper.GetLastUsage(versionFolder);
                }
                catch (Exception ex)
                {
                    TaltatiaTcpShared.Fail("Legacy LocalAppData last usage read failed for {0}: {1}", versionFolder, ex);
                    continue;
                }

                if (lastUsage == DateTime.MinValue || lastUsage > retentionThreshold)
                {
                    continue;
                }

                TryDeleteFolderIfExists(versionFolder);
            }
        }

        /// <summary>
        /// Deletes every version folder under the roots whose identifier is not in the keep set. A
        /// null keep set becomes an empty set, which means every version folder found is deleted.
        /// </summary>
        private void DeleteOrphanVersionFolders(
            ISet<string> keepVersions,
            IReadOnlyList<string> roots,
            UsageCleanupSummary summary)
        {
            if (roots == null || roots.Count == 0 || summary == null)
            {
                return;
            }

            // The keep set is copied into a case-insensitive set, whatever comparer the caller's
            // set uses.
            HashSet<string> normalizedKeepVersions = keepVersions == null
                ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                : new HashSet<string>(keepVersions, StringComparer.OrdinalIgnoreCase);
            foreach (string root in roots)
            {
                foreach (string versionFolder in GetVersionDirectories(root))
                {
                    // Under a "Vendors" root the identifier is the vendor\version path, so the
                    // keep set must hold vendor entries in that form.
                    string version = GetVersionIdentifierForRoot(root, versionFolder);
                    if (string.IsNullOrWhiteSpace(version))
                    {
                        continue;
                    }

                    if (normalizedKeepVersions.Contains(version))
                    {
                        summary.SkippedFolders++;
                        continue;
                    }

                    if (TryDeleteFolderIfExists(versionFolder))
                    {
                        summary.DeletedFolders++;
                        continue;
                    }

                    summary.SkippedFolders++;
                }
            }
        }

        /// <summary>
        /// Only picks a candidate; nothing is deleted here. The versions skipped are the protected
        /// versions, the keep versions and the runtime vendor versions. Among the rest, across
        /// client and communication roots, the folder with the oldest last write time wins, with
        /// ties going to the name that sorts first ignoring case. Returns null when nothing is
        /// left.
        /// </summary>
        private string GetOldestOrphanVersionCandidate(
            ISet<string> protectedVersions,
            ISet<string> keepVersions)
        {
            HashSet<string> keepSet = new(StringComparer.OrdinalIgnoreCase);
            if (protectedVersions != null)
            {
                foreach (string version in protectedVersions)
                {
                    keepSet.Add(version);
                }
            }

            if (keepVersions != null)
            {
                foreach (string version in keepVersions)
                {
                    keepSet.Add(version);
                }
            }

            AddRuntimeVendorVersionsToKeepSet(keepSet, vendor: null);

            string oldestCandidate = null;
            DateTime oldestWriteUtc = DateTime.MaxValue;
            foreach (string root in BuildClientVersionCleanupRoots().Concat(BuildCommunicationCleanupRoots()))
            {
                foreach (string versionFolder in GetVersionDirectories(root))
                {
                    string version = GetVersionIdentifierForRoot(root, versionFolder);
                    if (string.IsNullOrWhiteSpace(version))
                    {
                        continue;
                    }

                    if (keepSet.Contains(version))
                    {
                        continue;
                    }

                    DateTime lastWriteUtc;
                    try
                    {
                        lastWriteUtc = Directory.GetLastWriteTimeUtc(versionFolder);
                    }
                    catch
                    {
                        // A folder whose timestamp cannot be read cannot be ranked, so it is
                        // skipped.
                        continue;
                    }

                    // Starting from DateTime.MaxValue, the first readable folder is always taken;
                    // after that, only older folders, or equal times with a smaller name, replace
                    // it.
                    if (oldestCandidate == null
                        || lastWriteUtc < oldestWriteUtc
                        || (lastWriteUtc == oldestWriteUtc && string.Compare(version, oldestCandidate, StringComparison.OrdinalIgnoreCase) < 0))
                    {
                        oldestCandidate = version;
                        oldestWriteUtc = lastWriteUtc;
                    }
                }
            }

            return oldestCandidate;
        }

        /// <summary>
        /// Under a "Vendors" root, this returns every second-level folder (vendor\version) with no
        /// name filter. Other roots return only top-level folders whose names look like client
        /// versions. A scan failure is logged and returns an empty list, so callers delete nothing
        /// for that root.
        /// </summary>
        private static IReadOnlyList<string> GetVersionDirectories(string root)
        {
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
            {
                return Array.Empty<string>();
            }

            try
            {
                if (IsVendorStorageRoot(root))
                {
                    List<string> vendorVersions = new List<string>();
                    foreach (string vendorFolder in Directory.GetDirectories(root, "*", SearchOption.TopDirectoryOnly))
                    {
                        foreach (string versionFolder in Directory.GetDirectories(vendorFolder, "*", SearchOption.TopDirectoryOnly))
                        {
                            vendorVersions.Add(versionFolder);
                        }
                    }

                    return vendorVersions;
                }

                return Directory
                    .GetDirectories(root)
                    .Where(folder => LooksLikeClientVersion(Path.GetFileName(folder)))
                    .ToList();
            }
            catch (Exception ex)
            {
                TaltatiaTcpShared.Fail("Usage cleanup directory scan failed for {0}: {1}", root, ex);
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// Trailing separators are trimmed first, so both "D:\data\Vendors\" and "D:\data\Vendors"
        /// match; the name check ignores case.
        /// </summary>
        private static bool IsVendorStorageRoot(string root)
        {
            if (string.IsNullOrWhiteSpace(root))
            {
                return false;
            }

            string normalizedRoot = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string folderName = Path.GetFileName(normalizedRoot);
            return folderName.Equals(
                "Vendors",
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// For a vendor root, the relative path uses backslashes and has no leading or trailing
        /// ones. Root "...\Vendors" with folder "...\Vendors\VendorA\2.1" gives "VendorA\2.1".
        /// Other roots use only the folder name.
        /// </summary>
        private static string GetVersionIdentifierForRoot(string root, string versionFolder)
        {
            if (string.IsNullOrWhiteSpace(versionFolder))
            {
                return string.Empty;
            }

            if (!IsVendorStorageRoot(root))
            {
                return Path.GetFileName(versionFolder);
            }

            string relativePath = Path.GetRelativePath(root, versionFolder);
            return relativePath.Replace('/', '\\').Trim('\\');
        }

        private void CleanupExpiredSessions()
        {
            // Sessions whose last activity is at or after this instant are still fresh.
            DateTime expiredBefore = DateTime.UtcNow - UsagePolicy.SessionTimeout;

            foreach (KeyValuePair<string, ServiceSession> sessionPair in _sessions)
            {
                if (sessionPair.Value.IsRequestActive)
                {
                    // Never close a socket while a request is running.
                    continue;
                }

                if (sessionPair.Value.LastActivityUtc >= expiredBefore)
                {
                    continue;
                }

                // Only the caller whose TryRemove succeeds goes on, so a session already removed
                // elsewhere is not closed or marked twice.
                if (_sessions.TryRemove(sessionPair.Key, out ServiceSession expiredSession))
                {
                    // The client-version record is set inactive only when no other session,
                    // excluding this key, still uses it. Vendor versions are checked one by one in
                    // MarkVendorUsageInactive.
                    if (!HasAnyActiveSessionForUsage(expiredSession, sessionPair.Key))
                    {
                        MarkUsageInactive(expiredSession);
                    }

                    MarkVendorUsageInactive(expiredSession, sessionPair.Key);
                    // The session is closed last, after the usage records have been updated.
                    expiredSession.Close(notifyServer: true);
                }
            }
        }

        /// <summary>
        /// Start and download set LastUsedUtc to now. Heartbeat and request only refresh
        /// LastConnectedUtc through the upsert, so LastUsedUtc reflects real use, not keep-alive
        /// traffic.
        /// </summary>
        private void TouchUsageOnStart(ServiceSession session)
        {
            if (session == null)
            {
                return;
            }

            UpsertUsageRecord(
                session.ServerAddress,
                session.ClientInfoResponse?.ClientVersion,
                session.ServerRuntime,
                isActive: true,
                updateLastUsed: true);
        }

        private void TouchUsageOnHeartbeat(ServiceSession session)
        {
            if (session == null)
            {
                return;
            }

            UpsertUsageRecord(
                session.ServerAddress,
                session.ClientInfoResponse?.ClientVersion,
                session.ServerRuntime,
                isActive: true,
                updateLastUsed: false);
        }

        private void TouchUsageOnCommRequest(ServiceSession session)
        {
            if (session == null)
            {
                return;
            }

            UpsertUsageRecord(
                session.ServerAddress,
                session.ClientInfoResponse?.ClientVersion,
                session.ServerRuntime,
                isActive: true,
                updateLastUsed: false);
        }

        private void TouchUsageOnDownload(ServiceSession session)
        {
            if (session == null)
            {
                return;
            }

            UpsertUsageRecord(
                session.ServerAddress,
                session.ClientInfoResponse?.ClientVersion,
                session.ServerRuntime,
                isActive: true,
                updateLastUsed: true);
        }

        /// <summary>
        /// An inactive request can still end up active, because UpsertUsageRecord sets it back when
        /// another session uses the same server and version.
        /// </summary>
        private void MarkUsageInactive(ServiceSession session)
        {
            if (session == null)
            {
                return;
            }

            UpsertUsageRecord(
                session.ServerAddress,
                session.ClientInfoResponse?.ClientVersion,
                session.ServerRuntime,
                isActive: false,
                updateLastUsed: false);
        }

        /// <summary>
        /// Each vendor version of the closing session is marked inactive only when no other
        /// session, excluding the given id, still uses that version. Blank versions and blank
        /// server keys are skipped.
        /// </summary>
        private void MarkVendorUsageInactive(ServiceSession session, string excludedSessionId)
        {
            if (session == null || session.ServerAddress == null)
            {
                return;
            }

            HashSet<string> vendorVersions = session.FileSyncState?.VendorVersions;
            if (vendorVersions == null || vendorVersions.Count == 0)
            {
                return;
            }

            string serverKey = BuildServerKey(session.ServerAddress);
            if (string.IsNullOrWhiteSpace(serverKey))
            {
                return;
            }

            foreach (string vendorVersion in vendorVersions)
            {
                if (string.IsNullOrWhiteSpace(vendorVersion))
                {
                    continue;
                }

                if (HasAnyActiveSessionForUsageVersion(serverKey, vendorVersion, excludedSessionId))
                {
                    continue;
                }

                UpsertUsageRecord(
                    session.ServerAddress,
                    vendorVersion,
                    session.ServerRuntime,
                    isActive: false,
                    updateLastUsed: false);
            }
        }

        /// <summary>
        /// Stores the computed vendor versions on the state before upserting them. If none are
        /// found, the method returns early and leaves state.VendorVersions as it was.
        /// </summary>
        private void TouchVendorUsageFromFileSync(ServiceSession session, FileSyncState state)
        {
            if (session == null || session.ServerAddress == null || state == null)
            {
                return;
            }

            HashSet<string> vendorVersions = BuildVendorVersions(state);
            if (vendorVersions.Count == 0)
            {
                return;
            }

            state.VendorVersions = vendorVersions;
            foreach (string vendorVersion in vendorVersions)
            {
                UpsertUsageRecord(
                    session.ServerAddress,
                    vendorVersion,
                    session.ServerRuntime,
                    isActive: true,
                    updateLastUsed: true);
            }
        }

        /// <summary>
        /// Takes the values of VendorFolders and skips blank entries, entries equal to the state's
        /// own ClientVersion (ignoring case), and entries VendorRegistry does not accept as vendor
        /// identifiers. The set ignores case, so duplicates collapse into one entry.
        /// </summary>
        private static HashSet<string> BuildVendorVersions(FileSyncState state)
        {
            HashSet<string> versions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (state?.VendorFolders == null || state.VendorFolders.Count == 0)
            {
                return versions;
            }

            foreach (string versionIdentifier in state.VendorFolders.Values)
            {
                if (string.IsNullOrWhiteSpace(versionIdentifier))
                {
                    continue;
                }

                if (string.Equals(
                        versionIdentifier,
                        state.ClientVersion,
                        StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (!VendorRegistry.IsVendorVersionIdentifier(versionIdentifier))
                {
                    continue;
                }

                versions.Add(versionIdentifier);
            }

            return versions;
        }

        /// <summary>
        /// Skips a null address, a blank version or a blank server key. LastConnectedUtc is always
        /// set to now, even when the record is being marked inactive.
        /// </summary>
        private void UpsertUsageRecord(
            ServerAddress serverAddress,
            string clientVersion,
            string serverRuntime,
            bool isActive,
            bool updateLastUsed)
        {
            if (serverAddress == null || string.IsNullOrWhiteSpace(clientVersion))
            {
                return;
            }

            string serverKey = BuildServerKey(serverAddress);
            if (string.IsNullOrWhiteSpace(serverKey))
            {
                return;
            }

            // A request to mark a record inactive is turned back into active while any session
            // still uses this server key and version.
            if (!isActive && HasAnyActiveSessionForUsageVersion(serverKey, clientVersion, excludedSessionId: null))
            {
                isActive = true;
            }

            UsageRecord existingRecord = FindUsageRecord(serverKey, clientVersion);
            DateTime now = DateTime.UtcNow;
            // Without updateLastUsed, the existing LastUsedUtc is kept; a brand-new record falls
            // back to now.
            DateTime lastUsedUtc = updateLastUsed
                ? now
                : existingRecord?.LastUsedUtc ?? now;

            string normalizedRuntime = NormalizeRuntimeIdentityForUsage(serverRuntime);
            // For a .NET Framework runtime, no record is written, and every row for the server key
            // is removed instead.
            if (IsNetFrameworkUsageRuntime(normalizedRuntime))
            {
                // One server identity is either net8 or net48 only for its latest
                // observed runtime. Drop stale rows for this serverKey regardless of
                // the current loader version on that machine.
                RemoveUsageRecordsForServer(serverKey);
                return;
            }

            UsageRecord record = new UsageRecord
            {
                ServerKey = serverKey,
                Alias = serverAddress.Alias ?? string.Empty,
                Host = serverAddress.Host ?? string.Empty,
                Port = serverAddress.Port,
                ClientVersion = clientVersion,
                LastUsedUtc = lastUsedUtc,
                LastConnectedUtc = now,
                IsActive = isActive,
                ServerRuntime = normalizedRuntime ?? existingRecord?.ServerRuntime
            };

            _usageStore.Upsert(record);
        }

        /// <summary>
        /// Loads all records and removes the ones for this server key, ignoring case. It logs and
        /// saves only when at least one row was removed.
        /// </summary>
        private void RemoveUsageRecordsForServer(string serverKey)
        {
            if (string.IsNullOrWhiteSpace(serverKey))
            {
                return;
            }

            IReadOnlyList<UsageRecord> existingRecords = _usageStore.LoadAll();
            if (existingRecords == null || existingRecords.Count == 0)
            {
                return;
            }

            List<UsageRecord> remaining = existingRecords
                .Where(record => !string.Equals(record.ServerKey, serverKey, StringComparison.OrdinalIgnoreCase))
                .ToList();

            if (remaining.Count == existingRecords.Count)
            {
                return;
            }

            OptionalProcessLog.WriteCommunicationService("usage evidence purge for legacy serverKey=" + serverKey);
            _usageStore.SaveAll(remaining);
        }

        /// <summary>
        /// Each call loads the whole store and returns the first row that matches both server key
        /// and version, ignoring case, or null if none does.
        /// </summary>
        private UsageRecord FindUsageRecord(string serverKey, string clientVersion)
        {
            return _usageStore.LoadAll().FirstOrDefault(record =>
                string.Equals(record.ServerKey, serverKey, StringComparison.OrdinalIgnoreCase)
                && string.Equals(record.ClientVersion, clientVersion, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns false when the session lacks an address, client info, a server key or a client
        /// version, so such sessions never block marking usage inactive.
        /// </summary>
        private bool HasAnyActiveSessionForUsage(ServiceSession session, string excludedSessionId)
        {
            if (session == null || session.ServerAddress == null || session.ClientInfoResponse == null)
            {
                return false;
            }

            string serverKey = BuildServerKey(session.ServerAddress);
            if (string.IsNullOrWhiteSpace(serverKey) || string.IsNullOrWhiteSpace(session.ClientInfoResponse.ClientVersion))
            {
                return false;
            }

            return HasAnyActiveSessionForUsageVersion(serverKey, session.ClientInfoResponse.ClientVersion, excludedSessionId);
        }
    }
}
