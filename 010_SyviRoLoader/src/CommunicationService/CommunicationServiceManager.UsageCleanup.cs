using System.IO;
using System.Linq;
using SyviRo.Loader.CommunicationCore;
using SyviRo.Loader.CommunicationCore.Tcp.Shared;

namespace SyviRo.Loader.CommunicationService;

/// <summary>
/// Usage cleanup after each periodic update: usage.csv keeps the recent servers, and the client
/// versions, vendor versions and Win loader runtimes that no kept row, live session or runtime uses
/// are deleted from the cleanup roots.
/// </summary>
public partial class CommunicationServiceManager
{
    /// <summary>
    /// Kept rows: active ones, vendor ones, and for the newest MaxServerCount servers
    /// (AggressiveMaxServerCount when aggressive) their latest version and every version used
    /// within RetentionDays.
    /// </summary>
    private void RunUsageCleanup(bool aggressive)
    {
        try
        {
            if (HasActiveClientWork())
            {
                return;
            }

            _usageStore.FlushPendingWrites();
            IReadOnlyList<UsageRecord> records = NormalizeUsageRecordsForCleanup(_usageStore.LoadAll());
            // Without any usage evidence nothing tells a used version from an unused one.
            if (records.Count == 0)
            {
                return;
            }

            int maxServerCount = aggressive ? UsagePolicy.AggressiveMaxServerCount : UsagePolicy.MaxServerCount;
            DateTime retentionCutoff = DateTime.UtcNow.AddDays(-UsagePolicy.RetentionDays);
            HashSet<string> keptServers = new(
                records.Where(record => !string.IsNullOrWhiteSpace(record.ServerKey) && !IsVendorUsageRecord(record))
                    .GroupBy(record => record.ServerKey, StringComparer.OrdinalIgnoreCase)
                    .OrderByDescending(group => group.Max(record => record.LastConnectedUtc))
                    .Take(Math.Max(maxServerCount, 1))
                    .Select(group => group.Key),
                StringComparer.OrdinalIgnoreCase);
            HashSet<string> latestVersions = BuildLatestClientVersionsPerServer(records.Where(record => keptServers.Contains(record.ServerKey)));

            HashSet<string> keepKeys = new(StringComparer.OrdinalIgnoreCase);
            List<UsageRecord> keepRecords = new();
            foreach (UsageRecord record in records.OrderByDescending(record => record.LastUsedUtc))
            {
                if (record.IsActive || IsVendorUsageRecord(record))
                {
                    AddKeepRecord(record, keepKeys, keepRecords);
                    continue;
                }

                if (keptServers.Contains(record.ServerKey) &&
                    (latestVersions.Contains(record.ClientVersion) || record.LastUsedUtc >= retentionCutoff))
                {
                    AddKeepRecord(record, keepKeys, keepRecords);
                }
            }

            var summary = new UsageCleanupSummary { RemovedRecords = records.Count - keepRecords.Count };
            if (summary.RemovedRecords > 0)
            {
                _usageStore.SaveAll(keepRecords);
            }

            HashSet<string> keepVersions = GetProtectedVersionsForCleanup();
            foreach (UsageRecord record in keepRecords)
            {
                keepVersions.Add(record.ClientVersion);
            }

            AddRuntimeVendorVersionsToKeepSet(keepVersions, vendor: null);
            DeleteOrphanVersionFolders(keepVersions, BuildClientVersionCleanupRoots(), summary);

            HashSet<string> keepRuntimeLabels = new(StringComparer.OrdinalIgnoreCase);
            foreach (UsageRecord record in keepRecords)
            {
                string runtimeLabel = NormalizeRuntimeIdentityForUsage(record.ServerRuntime);
                if (!string.IsNullOrWhiteSpace(runtimeLabel))
                {
                    keepRuntimeLabels.Add(runtimeLabel);
                }
            }

            DeleteUnusedWinLoaderRuntimes(keepRuntimeLabels, summary);
            TryRepairRootRuntimeAlias();
            TaltatiaTcpShared.Info(
                "Usage cleanup (aggressive={0}) removed records={1}, deleted folders={2}, skipped folders={3}, deleted Win loader folders={4}, skipped Win loader folders={5}.",
                aggressive,
                summary.RemovedRecords,
                summary.DeletedFolders,
                summary.SkippedFolders,
                summary.DeletedWinLoaderFolders,
                summary.SkippedWinLoaderFolders);
        }
        catch (Exception ex)
        {
            TaltatiaTcpShared.Fail("Usage cleanup failed: {0}", ex);
        }
    }

    /// <summary>
    /// Client versions and vendor versions that live sessions use.
    /// </summary>
    private HashSet<string> GetProtectedVersionsForCleanup()
    {
        return new HashSet<string>(GetProtectedClientFolders(), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The shared runtimes sit in the vendor storage under the runtime alias folder
    /// (Vendors\Runtime\{version}); the Win loaders run on them, so they are never cleanup
    /// candidates. A vendor folder name other than the runtime alias keeps that vendor's versions.
    /// </summary>
    private static void AddRuntimeVendorVersionsToKeepSet(ISet<string> keepSet, string? vendor)
    {
        if (keepSet == null)
        {
            return;
        }

        string vendorFolderName = string.IsNullOrWhiteSpace(vendor) ? WinLoaderRuntimeAliasFolderName : vendor;
        foreach (string vendorsRoot in new[]
                 {
                     ClientHelper.GetSharedFolderPathVendors(false),
                     ClientHelper.GetVendorStorageRootForClientRoot(ClientHelper.GetClientBinaryRootFolderPath(false), false),
                 })
        {
            if (string.IsNullOrWhiteSpace(vendorsRoot))
            {
                continue;
            }

            string runtimeVendorFolder = Path.Combine(vendorsRoot, vendorFolderName);
            if (!Directory.Exists(runtimeVendorFolder))
            {
                continue;
            }

            foreach (string versionFolder in Directory.GetDirectories(runtimeVendorFolder))
            {
                keepSet.Add(vendorFolderName + "\\" + Path.GetFileName(versionFolder));
            }
        }
    }

    /// <summary>
    /// Roots whose children are client versions or, under a Vendors root, vendor versions: the
    /// client root of this machine, its vendor storage, the shared client and vendor folders, and
    /// the legacy per-user client folder when it is another folder.
    /// </summary>
    private static IReadOnlyList<string> BuildClientVersionCleanupRoots()
    {
        List<string> roots = new();
        string clientRoot = ClientHelper.GetClientBinaryRootFolderPath(false);
        AddRootIfExists(roots, clientRoot);
        if (!string.IsNullOrWhiteSpace(clientRoot))
        {
            AddRootIfExists(roots, ClientHelper.GetVendorStorageRootForClientRoot(clientRoot, false));
        }

        AddRootIfExists(roots, ClientHelper.GetSharedFolderPathClient(false));
        AddRootIfExists(roots, ClientHelper.GetSharedFolderPathVendors(false));
        string legacyRoot = ClientHelper.GetLegacyLocalFolderPathClient(loaderOnlyUpdated: false);
        if (ShouldCleanLegacyUserFolder(clientRoot, legacyRoot))
        {
            AddRootIfExists(roots, legacyRoot);
        }

        return roots.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Roots of the CommunicationCore versions that the client versions came with.
    /// </summary>
    private static IReadOnlyList<string> BuildCommunicationCleanupRoots()
    {
        List<string> roots = new();
        AddRootIfExists(roots, ClientHelper.GetSharedFolderPathCommunication(false));
        AddRootIfExists(roots, ClientHelper.GetCommunicationBinaryRootFolderPath());
        return roots.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static IReadOnlyList<string> BuildCleanupRoots()
    {
        return BuildClientVersionCleanupRoots()
            .Concat(BuildCommunicationCleanupRoots())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Runtime subfolders are flattened in every client version folder, as the file sync does for
    /// the one version it syncs.
    /// </summary>
    private void TryRemoveRuntimeSubfoldersFromAllClientVersions()
    {
        try
        {
            string clientRoot = ClientHelper.GetClientBinaryRootFolderPath(false);
            if (string.IsNullOrWhiteSpace(clientRoot) || !Directory.Exists(clientRoot))
            {
                return;
            }

            foreach (string versionFolder in Directory.GetDirectories(clientRoot, "*", SearchOption.TopDirectoryOnly))
            {
                if (LooksLikeClientVersion(Path.GetFileName(versionFolder)))
                {
                    TryRemoveRuntimeSubfoldersFromClientVersion(versionFolder);
                }
            }
        }
        catch (Exception ex)
        {
            TaltatiaTcpShared.Fail("Failed to normalize client version folders: {0}", ex);
        }
    }
}
