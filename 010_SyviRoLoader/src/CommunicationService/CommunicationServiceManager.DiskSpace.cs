/*
 * Keeps the service's periodic client-payload updates and file syncs within the free space on
 * disk, and answers two named-pipe requests, comm forwarding and file download. A periodic update
 * first asks the server for the payload size and skips the run if free space minus that size would
 * fall below the policy threshold. It then connects, makes sure a WinLoader exists for the server
 * runtime, prefetches the payload in a temporary session, records the client version in usage
 * evidence and closes the session. Low-space paths can start an aggressive cleanup, gated by
 * active client work and a cooldown, which deletes one least recently used unprotected version per
 * round until the threshold is met. The pipe handlers authorize the session, validate the payload,
 * forward the work to the session's TCP client or the download queue, and write a response
 * envelope.
 */
using SyviRo.Loader.CommunicationCore;
using SyviRo.Loader.CommunicationCore.NamedPipes;
using SyviRo.Loader.CommunicationCore.Tcp.Shared;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Pipes;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Tasks;
using LoaderCore = SyviRo.Loader.CommunicationCore.LoaderCore;

namespace SyviRo.Loader.CommunicationService
{
    public partial class CommunicationServiceManager
    {
        // Aktualizuje klientské payloady pro konkrétní server. Nepouští WinLoader ani neřeší UI.
        private void RunPeriodicUpdateForServer(UsageRecord server)
        {
            // A null record means there is nothing to check, so the method returns without logging
            // anything.
            if (server == null)
            {
                return;
            }

            // Probes the server for the download size before any real work. A failed estimate
            // returns false here, so it never blocks the update by itself.
            if (ShouldSkipPeriodicUpdateDueToProjectedDiskSpace(server))
            {
                return;
            }

            // An empty argument array means no usable arguments exist for this record, so nothing
            // is started.
            string[] args = BuildPeriodicUpdateArgs(server);
            if (args.Length == 0)
            {
                return;
            }

            // These are declared outside the try so the finally block can close the session or
            // release the TCP client however the run ends.
            LoaderCore.StartNonvisualResult result = null;
            string commonFolderPath = ClientHelper.GetCommonFolderPath();
            LoaderCommunicationTcpClient tcpClient = null;
            ServiceSession periodicSession = null;

            PeriodicUpdateLog.ServerCheckStarted(server.Host, server.Port);

            try
            {
                // Connects and runs the client-info exchange in "service" mode. The connected
                // client and the resolved address come back as out values, and this method is then
                // responsible for releasing the client.
                result = ExecuteCommunicationCoreForWin(
                    args,
                    "service",
                    commonFolderPath,
                    null,
                    out tcpClient,
                    out LoaderCore.ServerAddress resolvedServer);

                string resolvedServerRuntime = null;

                // Runtime detection, WinLoader provisioning and prefetch run only for an OK status
                // with a connected client and a resolved address. Otherwise resolvedServerRuntime
                // stays null.
                if (result != null &&
                    string.Equals(result.Status, "OK", StringComparison.OrdinalIgnoreCase) &&
                    tcpClient != null &&
                    resolvedServer != null)
                {
                    // The label reported over the connection is combined with the runtime stored
                    // in the usage record. runtimeWasReported tells the resolver whether the
                    // server actually sent a label.
                    string runtimeInfoLabel = ResolveServerRuntimeLabel(tcpClient, out bool runtimeWasReported);
                    resolvedServerRuntime = ResolveEffectiveServerRuntimeForUsage(server?.ServerRuntime, runtimeInfoLabel, runtimeWasReported);
                    PeriodicUpdateLog.ServerCheckSucceeded(resolvedServer.Host, resolvedServer.Port, result.ClientInfoResponse?.ClientVersion, resolvedServerRuntime);

                    // Blocks synchronously on the async check, at background download priority, so
                    // the WinLoader for this runtime is handled before the payload prefetch
                    // starts.
                    EnsureWinLoaderForRuntimeAsync(tcpClient, resolvedServer, resolvedServerRuntime, DownloadPriority.Background, true)
                        .GetAwaiter()
                        .GetResult();

                    // The "periodic-" prefix on the session id is what
                    // WriteClientPayloadDownloadStartedEvent uses to mark a download as a periodic
                    // update.
                    periodicSession = new ServiceSession(
                        "periodic-" + Guid.NewGuid().ToString("N"),
                        tcpClient,
                        resolvedServer,
                        args,
                        result.ClientInfoRequest,
                        result.ClientInfoResponse,
                        commonFolderPath,
                        resolvedServerRuntime,
                        null);

                    // Prefetch errors are logged and swallowed, so the usage record below is still
                    // updated for a server that answered OK.
                    try
                    {
                        TryPrefetchClientPayloadForPeriodicUpdate(periodicSession);
                    }
                    catch (Exception periodicDownloadEx)
                    {
                        PeriodicUpdateLog.DownloadFailed(resolvedServer.Host, resolvedServer.Port, result.ClientInfoResponse?.ClientVersion, periodicDownloadEx.Message);
                        TaltatiaTcpShared.Fail(
                            "Periodic update client payload prefetch failed for server {0}:{1} version={2}: {3}",
                            resolvedServer.Host,
                            resolvedServer.Port,
                            result.ClientInfoResponse?.ClientVersion,
                            periodicDownloadEx);
                    }
                }

                // A null result or a non-OK status is logged against the requested host and port,
                // not the resolved ones. The run then ends without touching usage evidence.
                if (result == null || !string.Equals(result.Status, "OK", StringComparison.OrdinalIgnoreCase))
                {
                    PeriodicUpdateLog.ServerCheckFailed(server.Host, server.Port, result?.Message);
                    TaltatiaTcpShared.Fail(
                        "Periodic update failed for server {0}:{1} ({2})",
                        server.Host,
                        server.Port,
                        result?.Message);
                    return;
                }

                // With no resolved address or a blank client version there is nothing to record,
                // so the run ends quietly.
                if (resolvedServer == null || result.ClientInfoResponse == null || String.IsNullOrWhiteSpace(result.ClientInfoResponse.ClientVersion))
                {
                    return;
                }

                // Stores the server's current client version and runtime in usage evidence.
                // GetNextCleanupCandidate later reads these records to decide which versions to
                // keep.
                UpsertUsageRecord(
                    resolvedServer,
                    result.ClientInfoResponse.ClientVersion,
                    resolvedServerRuntime,
                    false,
                    true);
            }
            catch (Exception ex)
            {
                // Unexpected exceptions are logged and rethrown to the caller, and the finally
                // block still runs.
                PeriodicUpdateLog.ServerCheckFailed(server.Host, server.Port, ex.Message);
                throw;
            }
            finally
            {
                // Periodic session je diagnostický/prefetch-only. Nelze ji zanechat aktivní, protože by blokovala background cleanup.
                if ((periodicSession?.FileSyncState?.VendorVersions?.Count ?? 0) > 0)
                {
                    // Vendor versions recorded during the prefetch are marked inactive before the
                    // session is closed.
                    MarkVendorUsageInactive(periodicSession, null);
                }

                // Closes the session if one was created. Whether it exists decides whether the raw
                // client is released below.
                periodicSession?.Close(true);

                // Without a session nothing else owns the connected client, so it is released here.
                if (periodicSession == null)
                {
                    try
                    {
                        // Disconnect errors are ignored, so cleanup in finally cannot replace the
                        // original exception or return value.
                        tcpClient?.DisconnectContract();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Returns true when the update may go ahead. If the drive cannot be read, the check counts
        /// as passed rather than blocking the update.
        /// </summary>
        private bool EnsureDiskSpaceForPeriodicUpdate()
        {
            if (!TryGetDiskSpaceStatus(out long freeBytes, out long thresholdBytes, out string driveName))
            {
                return true;
            }

            // Example: with a 10 GB threshold and 12 GB free, the update goes ahead with no
            // cleanup.
            if (freeBytes >= thresholdBytes)
            {
                return true;
            }

            // If cleanup did not start, because of active client work or the cooldown, the update
            // is skipped.
            if (!TryRunAggressiveCleanup("periodic update", freeBytes, thresholdBytes, driveName))
            {
                TaltatiaTcpShared.Info("Periodic update skipped due to low disk space on {0}.", driveName);
                return false;
            }

            // Space is measured again because cleanup deleted folders. A failed re-read still lets
            // the update go ahead.
            if (!TryGetDiskSpaceStatus(out freeBytes, out thresholdBytes, out driveName))
            {
                return true;
            }

            if (freeBytes >= thresholdBytes)
            {
                return true;
            }

            // Cleanup ran but space is still short, so this is reported as a failure and the
            // update is skipped.
            ReportLowDiskAfterCleanup("periodic update", freeBytes, thresholdBytes, driveName);
            return false;
        }


        /// <summary>
        /// Throws when the drive holding the client user folder cannot fit the rest of the sync
        /// plus a margin plus the threshold. Returns silently when the state is null, nothing
        /// remains to download, or the drive cannot be read.
        /// </summary>
        private void EnsureDiskSpaceForFileSync(FileSyncState state)
        {
            if (state == null)
            {
                return;
            }

            // Math.Max clamps the value to zero when more was downloaded than the recorded total.
            // For example, a 5 MB total with 6 MB downloaded gives 0, and the check ends.
            long remainingDownloadBytes = Math.Max(0L, state.TotalDownloadSize - state.TotalDownloaded);
            if (remainingDownloadBytes <= 0L)
            {
                return;
            }

            long thresholdBytes = GetDiskThresholdBytes();
            // Free space is measured on the drive of the user folder, not the common folder that
            // the periodic checks use.
            if (!TryGetDiskSpaceStatusForPath(state.UserFolderPathClient, out long freeBytes, out string driveName))
            {
                return;
            }

            // Example: 200 MB remaining and a 1 GB threshold require 1 GB plus 200 MB plus a 20 MB
            // margin.
            long requiredFreeBytes = CalculateRequiredFileSyncFreeBytes(remainingDownloadBytes, thresholdBytes);
            if (freeBytes >= requiredFreeBytes)
            {
                return;
            }

            string message = BuildFileSyncInsufficientDiskSpaceMessage(driveName, freeBytes, requiredFreeBytes, remainingDownloadBytes);

            // The warning is passed the key "FileSyncDiskSpace" and a five-minute TimeSpan. The
            // same text also goes to the Windows application log as warning event 1206.
            UserNotification.TryShowWarning(
                "DalroTec",
                message,
                "FileSyncDiskSpace",
                TimeSpan.FromMinutes(5));

            WindowsLog.WriteLoaderWindowsApplicationLog(message, WindowsLog.LogType.Warning, 1206);

            // The exception aborts the sync in the caller and carries the same text the user was
            // shown.
            throw new ApplicationException(message);
        }

        /// <summary>
        /// Returns true only when every step succeeds and the projection falls short. Any failure
        /// to read the disk or to estimate the size returns false, so the update still runs.
        /// </summary>
        private bool ShouldSkipPeriodicUpdateDueToProjectedDiskSpace(UsageRecord server)
        {
            if (server == null)
            {
                return false;
            }

            if (!TryGetDiskSpaceStatus(out long freeBytes, out long thresholdBytes, out string driveName))
            {
                return false;
            }

            if (!TryEstimatePeriodicDownloadSize(server, out long estimatedDownloadBytes))
            {
                return false;
            }

            if (estimatedDownloadBytes <= 0)
            {
                return false;
            }

            // Example: 15 GB free, 4 GB estimated and a 10 GB threshold leave 11 GB, so the update
            // runs. A 6 GB estimate would leave 9 GB and skip it.
            if (freeBytes - estimatedDownloadBytes >= thresholdBytes)
            {
                return false;
            }

            string serverAlias = DescribeServer(server);
            double freeGb = BytesToGigabytes(freeBytes);
            double downloadGb = BytesToGigabytes(estimatedDownloadBytes);
            double thresholdGb = BytesToGigabytes(thresholdBytes);

            TaltatiaTcpShared.Info(
                "Periodic update skipped for {0} due to projected low disk space on {1} (free {2:F2} GB, estimated {3:F2} GB, threshold {4:F2} GB).",
                serverAlias,
                driveName,
                freeGb,
                downloadGb,
                thresholdGb);

            return true;
        }

        /// <summary>
        /// Opens its own short-lived connection to ask the server how large the client payload is,
        /// separate from the communication core run.
        /// </summary>
        private bool TryEstimatePeriodicDownloadSize(
            UsageRecord server,
            out long estimatedBytes)
        {
            estimatedBytes = 0L;

            if (server == null)
            {
                return false;
            }

            // Only the record's own host is tried. A blank host gives an empty list and the
            // estimate fails.
            List<LoaderCore.ServerAddress> servers = BuildServersForEstimate(server);
            if (servers.Count == 0)
            {
                return false;
            }

            LoaderCommunicationTcpClient probeClient = null;

            try
            {
                // probeClient is assigned by this call and disconnected in finally, including when
                // the connection attempt reports failure.
                bool connected = NonvisualLoaderHelper.ConnectServerNoSplash(
                    servers,
                    DescribeServer(server),
                    string.Empty,
                    out LoaderCore.ServerAddress resolvedServer,
                    out probeClient);

                if (!connected)
                {
                    return false;
                }

                // Asks for download info for the client version stored in the usage record.
                LoaderCommData request = new LoaderCommData
                {
                    MessageType = "GetDownloadInfo",
                    ClientVersion = server.ClientVersion
                };

                LoaderCommData response = probeClient.ProcessLoaderCommunicationWithResponse(request);
                if (response == null)
                {
                    return false;
                }

                // Any reply other than DownloadInfo with a manifest is treated as having no
                // estimate.
                if (response.MessageType != "DownloadInfo" || response.ClientDownloadInfo == null)
                {
                    return false;
                }

                string validationError;
                // The manifest is validated before its sizes are used. An invalid manifest gives
                // no estimate rather than an error.
                if (!LoaderTransferSecurityGuards.TryValidateManifest(response.ClientDownloadInfo, out validationError))
                {
                    return false;
                }

                long totalSize = response.ClientDownloadInfo.TotalSize;
                // When the manifest total is zero or negative, the file sizes are summed instead.
                // For example, files of 3 MB and 5 MB give 8 MB.
                if (totalSize <= 0 && response.ClientDownloadInfo.FilesToClient != null)
                {
                    totalSize = response.ClientDownloadInfo.FilesToClient.Sum(file => file.FileSize);
                }

                // A total that is still zero or negative fails the estimate, so the caller never
                // decides to skip based on it.
                if (totalSize <= 0)
                {
                    return false;
                }

                estimatedBytes = totalSize;
                return true;
            }
            catch (Exception probeEx)
            {
                // Probe exceptions are logged and become a failed estimate, so they never stop the
                // periodic update itself.
                TaltatiaTcpShared.Fail("Periodic update size estimate failed for {0}: {1}", DescribeServer(server), probeEx);
                return false;
            }
            finally
            {
                try
                {
                    probeClient?.DisconnectContract();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Builds at most one address, taken from the usage record itself.
        /// </summary>
        private static List<LoaderCore.ServerAddress> BuildServersForEstimate(UsageRecord server)
        {
            List<LoaderCore.ServerAddress> servers = new List<LoaderCore.ServerAddress>();

            if (server == null)
            {
                return servers;
            }

            if (!string.IsNullOrWhiteSpace(server.Host))
            {
                // A missing or non-positive port falls back to 4466.
                int port = server.Port > 0 ? server.Port : 4466;

                servers.Add(
                    new LoaderCore.ServerAddress
                    {
                        Alias = server.Alias ?? string.Empty,
                        Host = server.Host,
                        Port = port
                    });
            }

            return servers;
        }

        /// <summary>
        /// Measures the drive of the common client folder. The threshold is filled before the try,
        /// so callers get it even when reading the drive fails.
        /// </summary>
        private bool TryGetDiskSpaceStatus(out long freeBytes, out long thresholdBytes, out string driveName)
        {
            freeBytes = 0;
            thresholdBytes = GetDiskThresholdBytes();
            driveName = string.Empty;

            try
            {
                return TryGetDiskSpaceStatusForPath(ClientHelper.GetCommonFolderPath(), out freeBytes, out driveName);
            }
            catch (Exception ex)
            {
                TaltatiaTcpShared.Fail("TryGetDiskSpaceStatus failed: {0}", ex);
                return false;
            }
        }

        /// <summary>
        /// Resolves the path root and reads AvailableFreeSpace, which counts only the space
        /// available to the current user. A null or relative path with no root, or any exception,
        /// returns false.
        /// </summary>
        private static bool TryGetDiskSpaceStatusForPath(string path, out long freeBytes, out string driveName)
        {
            freeBytes = 0;
            driveName = string.Empty;

            try
            {
                string root = System.IO.Path.GetPathRoot(path);
                if (string.IsNullOrWhiteSpace(root))
                {
                    return false;
                }

                System.IO.DriveInfo drive = new System.IO.DriveInfo(root);
                driveName = drive.Name;
                freeBytes = drive.AvailableFreeSpace;
                return true;
            }
            catch
            {
                return false;
            }
        }

        private long GetDiskThresholdBytes()
        {
            // Converts the policy value with 1024-based units. The long literals make the product
            // a long, so for example 10 gives 10,737,418,240 bytes.
            return UsagePolicy.DiskFreeThresholdGb * 1024L * 1024L * 1024L;
        }

        /// <summary>
        /// Required space is the threshold plus the remaining bytes plus a margin of one tenth of
        /// the remaining bytes.
        /// </summary>
        private static long CalculateRequiredFileSyncFreeBytes(long remainingDownloadBytes, long thresholdBytes)
        {
            if (remainingDownloadBytes <= 0L)
            {
                return thresholdBytes;
            }

            // Integer division gives a zero margin below 10 remaining bytes. The margin then
            // becomes the remaining amount capped at 16 MB, so 7 bytes remaining give a 7-byte
            // margin.
            long safetyMarginBytes = remainingDownloadBytes / 10L;
            if (safetyMarginBytes <= 0L)
            {
                safetyMarginBytes = Math.Min(remainingDownloadBytes, 16L * 1024L * 1024L);
            }

            return SafeAddBytes(thresholdBytes, SafeAddBytes(remainingDownloadBytes, safetyMarginBytes));
        }

        /// <summary>
        /// Negative inputs count as zero. A sum past long.MaxValue saturates at long.MaxValue
        /// instead of wrapping to a negative value, which would make any free space look
        /// sufficient.
        /// </summary>
        private static long SafeAddBytes(long left, long right)
        {
            if (left < 0L) left = 0L;
            if (right < 0L) right = 0L;

            if (left > long.MaxValue - right)
            {
                return long.MaxValue;
            }

            return left + right;
        }

        /// <summary>
        /// The drive name falls back to a placeholder when blank. All sizes are shown in 1024-based
        /// GB with two decimals.
        /// </summary>
        private static string BuildFileSyncInsufficientDiskSpaceMessage(
            string driveName,
            long freeBytes,
            long requiredFreeBytes,
            long remainingDownloadBytes)
        {
            return string.Format(
                "Na disku {0} není dostatek volného místa pro synchronizaci klienta TALTATIA. Uvolněte místo a spusťte klienta znovu. Volné místo: {1:F2} GB, požadované minimum: {2:F2} GB, zbývající stahování: {3:F2} GB.",
                string.IsNullOrWhiteSpace(driveName) ? "(neznámý disk)" : driveName,
                BytesToGigabytes(freeBytes),
                BytesToGigabytes(requiredFreeBytes),
                BytesToGigabytes(remainingDownloadBytes));
        }

        /// <summary>
        /// Returns false without deleting anything while client work is active or the cooldown has
        /// not passed. Otherwise it runs the cleanup and returns true whatever space was freed, so
        /// callers must measure again.
        /// </summary>
        private bool TryRunAggressiveCleanup(string reason, long freeBytes, long thresholdBytes, string driveName)
        {
            if (HasActiveClientWork())
            {
                return false;
            }

            DateTime now = DateTime.UtcNow;
            // The cooldown check and the timestamp update happen under one lock, so two concurrent
            // callers cannot both pass. The timestamp is stored before cleanup runs, so a cleanup
            // that frees nothing still starts the cooldown.
            lock (_aggressiveCleanupLock)
            {
                TimeSpan sinceLast = now - _lastAggressiveCleanupUtc;
                if (sinceLast < UsagePolicy.AggressiveCleanupCooldown)
                {
                    TaltatiaTcpShared.Info(
                        "Aggressive cleanup skipped (cooldown {0} remaining).",
                        UsagePolicy.AggressiveCleanupCooldown - sinceLast);
                    return false;
                }

                _lastAggressiveCleanupUtc = now;
            }

            double freeGb = BytesToGigabytes(freeBytes);
            double thresholdGb = BytesToGigabytes(thresholdBytes);

            string message = string.Format(
                "Low disk space on {0} (free {1:F2} GB, threshold {2:F2} GB). Iterative cleanup started. Reason: {3}.",
                driveName,
                freeGb,
                thresholdGb,
                reason);

            // The user-facing warning is passed the key "LowDiskSpace" and a 30-minute TimeSpan.
            // It tells the user the next client start may be slower because libraries will be
            // downloaded again.
            UserNotification.TryShowWarning(
                "DalroTec",
                string.Format(
                    "Nedostatek místa na disku {0} (volné {1:F2} GB, limit {2:F2} GB). Proběhne vyčištění cache klienta. Příští spuštění klienta může být delší, protože se budou znovu stahovat knihovny.",
                    driveName,
                    freeGb,
                    thresholdGb),
                "LowDiskSpace",
                TimeSpan.FromMinutes(30));

            TaltatiaTcpShared.Info(message);
            WindowsLog.WriteLoaderWindowsApplicationLog(message, WindowsLog.LogType.Warning, 1206);

            // Runs synchronously on the caller's thread before true is returned.
            RunIterativeCleanup(thresholdBytes);
            return true;
        }

        /// <summary>
        /// Deletes one version per round until the drive reaches the given threshold, candidates
        /// run out, the drive cannot be read, or 100 rounds pass.
        /// </summary>
        private void RunIterativeCleanup(long thresholdBytes)
        {
            int iteration = 0;

            while (iteration < 100)
            {
                iteration++;

                // The threshold returned here is ignored. The loop compares against the value it
                // was called with.
                if (!TryGetDiskSpaceStatus(out long freeBytes, out long currentThreshold, out string driveName))
                {
                    break;
                }

                // The counter is incremented before this check, so iteration - 1 is the number of
                // deletions done. Enough space at the first check logs 0.
                if (freeBytes >= thresholdBytes)
                {
                    TaltatiaTcpShared.Info(
                        "Iterative cleanup complete after {0} iterations. Disk {1} now has {2:F2} GB free.",
                        iteration - 1,
                        driveName,
                        BytesToGigabytes(freeBytes));
                    TryRepairRootRuntimeAlias();
                    return;
                }

                // The candidate is recomputed each round from persisted evidence, which shrinks as
                // RemoveVersionFromEvidence drops deleted versions.
                string oldestVersion = GetNextCleanupCandidate(out CommunicationServiceEventLogMessages.CleanupVersionContext cleanupContext);
                if (string.IsNullOrWhiteSpace(oldestVersion))
                {
                    TaltatiaTcpShared.Info("Iterative cleanup: no more candidates available after {0} iterations.", iteration - 1);
                    break;
                }

                WriteCleanupVersionPlannedEvent("iterative low-disk cleanup", cleanupContext);

                var iterationSummary = new UsageCleanupSummary();
                // Roots are rebuilt each round, and the version's folders are then deleted across
                // all of them.
                var cleanupRoots = BuildCleanupRoots();
                DeleteVersionAcrossRoots(oldestVersion, cleanupRoots, iterationSummary);

                TaltatiaTcpShared.Info(
                    "Iterative cleanup iteration {0}: deleted version {1}, folders={2}.",
                    iteration,
                    oldestVersion,
                    iterationSummary.DeletedFolders);

                // Dropping every record for the deleted version stops the next round from choosing
                // it again from evidence.
                RemoveVersionFromEvidence(oldestVersion);
            }

            // Reached after a break or after 100 rounds. The count logged here includes the round
            // that broke out.
            TaltatiaTcpShared.Info("Iterative cleanup finished with {0} iterations.", iteration);

            // Po cleanupu oprav client-common alias, pokud směřoval na smazanou verzi.
            TryRepairRootRuntimeAlias();
        }

        /// <summary>
        /// Picks the least recently used version that is not active, not vendor-owned, not
        /// protected and not the latest version of any server. If evidence has no such version, it
        /// falls back to an orphan version found among the folders.
        /// </summary>
        private string GetNextCleanupCandidate(out CommunicationServiceEventLogMessages.CleanupVersionContext cleanupContext)
        {
            cleanupContext = null;

            // Proces může být vícevláknový, ale UsageStore obsahuje lock. Cleanup má tedy používat jen snímek persistovaných dat.
            _usageStore.FlushPendingWrites();

            IReadOnlyList<UsageRecord> records = _usageStore.LoadAll();
            // Records are normalized before use, and the null check below also covers a null
            // result from normalization.
            records = NormalizeUsageRecordsForCleanup(records);
            HashSet<string> protectedVersions = GetProtectedVersionsForCleanup();

            // With no evidence at all, only orphan folders are candidates, and only the protected
            // versions are excluded.
            if (records == null || records.Count == 0)
            {
                string orphanVersionWithoutEvidence = GetOldestOrphanVersionCandidate(protectedVersions, null);
                cleanupContext = CommunicationServiceEventLogMessages.BuildCleanupVersionContext(orphanVersionWithoutEvidence, records);
                return orphanVersionWithoutEvidence;
            }

            HashSet<string> latestClientVersionsPerServer = BuildLatestClientVersionsPerServer(records);

            // Ponech verze aktivních serverů a aktuální verze každého serveru.
            HashSet<string> keepVersions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The ordering does not change the result, since keepVersions is a set. A record's
            // version is kept if the record is active, vendor-owned, or holds the latest version
            // of some server.
            foreach (var item in records.OrderByDescending(record => record.LastUsedUtc))
            {
                if (String.IsNullOrWhiteSpace(item?.ClientVersion))
                {
                    continue;
                }

                if (item.IsActive)
                {
                    keepVersions.Add(item.ClientVersion);
                    continue;
                }

                if (IsVendorUsageRecord(item))
                {
                    keepVersions.Add(item.ClientVersion);
                    continue;
                }

                // The test is by version string, so a version that is any server's latest is kept
                // for every record holding it.
                if (latestClientVersionsPerServer.Contains(item.ClientVersion))
                {
                    keepVersions.Add(item.ClientVersion);
                }
            }

            // Applies the per-record keep rules plus the protected set, then takes the oldest
            // LastUsedUtc. Example: inactive, unkept versions A and B, with A used earlier than B,
            // give A.
            string nextCandidateFromEvidence = records
                .Where(record => !String.IsNullOrWhiteSpace(record.ClientVersion))
                .Where(record => !record.IsActive)
                .Where(record => !IsVendorUsageRecord(record))
                .Where(record => !protectedVersions.Contains(record.ClientVersion))
                .Where(record => !keepVersions.Contains(record.ClientVersion))
                .OrderBy(record => record.LastUsedUtc)
                .Select(record => record.ClientVersion)
                .FirstOrDefault();

            if (!string.IsNullOrWhiteSpace(nextCandidateFromEvidence))
            {
                cleanupContext = CommunicationServiceEventLogMessages.BuildCleanupVersionContext(nextCandidateFromEvidence, records);
                return nextCandidateFromEvidence;
            }

            // The orphan search here excludes both the protected and the kept versions.
            string orphanFromPhysicalFolders = GetOldestOrphanVersionCandidate(protectedVersions, keepVersions);
            cleanupContext = CommunicationServiceEventLogMessages.BuildCleanupVersionContext(orphanFromPhysicalFolders, records);
            return orphanFromPhysicalFolders;
        }

        /// <summary>
        /// Reloads all records and saves back every record whose version differs,
        /// case-insensitively, from the deleted one.
        /// </summary>
        private void RemoveVersionFromEvidence(string version)
        {
            if (string.IsNullOrWhiteSpace(version))
            {
                return;
            }

            IReadOnlyList<UsageRecord> records = _usageStore.LoadAll();
            if (records == null || records.Count == 0)
            {
                return;
            }

            List<UsageRecord> filtered = records
                .Where(record => !string.Equals(record.ClientVersion, version, StringComparison.OrdinalIgnoreCase))
                .ToList();

            _usageStore.SaveAll(filtered);
        }

        /// <summary>
        /// Only logged as a failure. Nothing is shown to the user here.
        /// </summary>
        private void ReportLowDiskAfterCleanup(string reason, long freeBytes, long thresholdBytes, string driveName)
        {
            double freeGb = BytesToGigabytes(freeBytes);
            double thresholdGb = BytesToGigabytes(thresholdBytes);

            string message = string.Format(
                "Low disk space persists on {0} (free {1:F2} GB, threshold {2:F2} GB) after cleanup. Reason: {3}.",
                driveName,
                freeGb,
                thresholdGb,
                reason);

            TaltatiaTcpShared.Fail(message);
        }

        /// <summary>
        /// Uses 1024-based units, so 1,610,612,736 bytes give 1.5.
        /// </summary>
        private static double BytesToGigabytes(long bytes)
        {
            return bytes / 1024.0 / 1024.0 / 1024.0;
        }

        private void WriteCleanupVersionPlannedEvent(string cleanupMode, CommunicationServiceEventLogMessages.CleanupVersionContext cleanupContext)
        {
            // Without a candidate version no event 1208 is written, so a round with no candidate
            // leaves no planned-cleanup entry.
            if (cleanupContext == null || String.IsNullOrWhiteSpace(cleanupContext.Version))
            {
                return;
            }

            WindowsLog.WriteLoaderWindowsApplicationLog(
                CommunicationServiceEventLogMessages.BuildCleanupVersionPlannedMessage(cleanupMode, cleanupContext),
                WindowsLog.LogType.Information,
                1208);
        }

        private void WritePeriodicPrefetchScheduledEvent(LoaderCore.ServerAddress serverAddress, string clientVersion, string runtimeLabel, DateTime dueUtc)
        {
            // Writes information event 1209 with the server description and the due time passed
            // in.
            WindowsLog.WriteLoaderWindowsApplicationLog(
                CommunicationServiceEventLogMessages.BuildPeriodicPrefetchScheduledMessage(
                    DescribeServer(serverAddress),
                    clientVersion,
                    runtimeLabel,
                    dueUtc),
                WindowsLog.LogType.Information,
                1209);
        }

        private void WriteClientPayloadDownloadStartedEvent(ServiceSession session, FileSyncState state)
        {
            // Event 1210 is written only when there is a positive total size and at least one file
            // to download.
            if (state == null || state.TotalDownloadSize <= 0 || state.ToDownload == null || state.ToDownload.Count == 0)
            {
                return;
            }

            // The "periodic-" prefix set in RunPeriodicUpdateForServer marks the download as
            // periodic. A null session or session id gives false.
            bool isPeriodicUpdate = session?.SessionId?.StartsWith("periodic-", StringComparison.OrdinalIgnoreCase) == true;
            WindowsLog.WriteLoaderWindowsApplicationLog(
                CommunicationServiceEventLogMessages.BuildClientPayloadDownloadStartedMessage(
                    DescribeServer(session?.ServerAddress),
                    state.ClientVersion,
                    NormalizeRuntimeIdentityForUsage(session?.ServerRuntime),
                    state.SyncId,
                    state.ToDownload.Count,
                    state.TotalDownloadSize,
                    isPeriodicUpdate),
                WindowsLog.LogType.Information,
                1210);
        }

        // ======= COMM REQUEST =======

        private async Task HandleCommRequest(NamedPipeServerStream pipeServer, NamedPipeEnvelope<JsonElement> envelope)
        {
            // The session id in the envelope is checked together with this pipe connection. On
            // failure, the error code and message from that check are sent back.
            if (!TryGetAuthorizedSession(pipeServer, envelope.SessionId, out ServiceSession session, out string errorCode, out string errorMessage))
            {
                await SendErrorResponse(pipeServer, envelope, errorCode, errorMessage);
                return;
            }

            // The request scope is held until the response is written, and it is disposed on every
            // return path, including the early errors.
            using (session.EnterRequestScope())
            {
                CommRequestPayload payload = DeserializePayload<CommRequestPayload>(envelope.Payload);
                if (payload?.Request == null)
                {
                    await SendErrorResponse(pipeServer, envelope, "INVALID_PAYLOAD", "Comm request missing.");
                    return;
                }

                // Size limits are checked on both the incoming request and the outgoing response,
                // and both are reported as PAYLOAD_TOO_LARGE.
                if (!TryValidateNamedPipePayload(payload, "COMM_REQUEST.Payload", out string payloadValidationError))
                {
                    await SendErrorResponse(pipeServer, envelope, "PAYLOAD_TOO_LARGE", payloadValidationError);
                    return;
                }

                session.Touch();

                // Forwards the request over the session's TCP connection and waits synchronously
                // for the reply.
                LoaderCommData response = session.TcpClient.ProcessLoaderCommunicationWithResponse(payload.Request);
                // Proxy info is taken from the reply before size validation, so it is updated even
                // if the response is then rejected.
                UpdateProxyInfo(session, response);

                var responsePayload = new CommResponsePayload
                {
                    Response = response
                };

                if (!TryValidateNamedPipePayload(responsePayload, "COMM_RESPONSE.Payload", out payloadValidationError))
                {
                    await SendErrorResponse(pipeServer, envelope, "PAYLOAD_TOO_LARGE", payloadValidationError);
                    return;
                }

                // Usage is touched only after the response passes validation, just before it is
                // written.
                TouchUsageOnCommRequest(session);
                var responseEnvelope = CreateResponseEnvelope(envelope, "COMM_RESPONSE", responsePayload);
                await NamedPipeFraming.WriteAsync(pipeServer, responseEnvelope, CancellationToken.None);
            }
        }

        // ======= DOWNLOAD FILE =======

        private async Task HandleDownloadFileRequest(NamedPipeServerStream pipeServer, NamedPipeEnvelope<JsonElement> envelope)
        {
            // Uses the same session authorization as comm requests, and failures are answered with
            // that check's code and message.
            if (!TryGetAuthorizedSession(pipeServer, envelope.SessionId, out ServiceSession session, out string errorCode, out string errorMessage))
            {
                await SendErrorResponse(pipeServer, envelope, errorCode, errorMessage);
                return;
            }

            string validationError;
            DownloadFileResponsePayload downloadResponse;
            NamedPipeEnvelope<DownloadFileResponsePayload> responseEnvelope;

            using (session.EnterRequestScope())
            {
                DownloadFileRequestPayload payload = DeserializePayload<DownloadFileRequestPayload>(envelope.Payload);
                if (payload?.ClientFileInfo == null)
                {
                    await SendErrorResponse(pipeServer, envelope, "INVALID_PAYLOAD", "DownloadFile payload missing.");
                    return;
                }

                // Requested file paths are checked against the session before any download, and a
                // rejection is reported as FORBIDDEN_PATH.
                if (!TryValidateDownloadRequestPaths(session, payload, out validationError))
                {
                    await SendErrorResponse(pipeServer, envelope, "FORBIDDEN_PATH", validationError);
                    return;
                }

                LoaderCore.DownloadFileResult downloadResult = null;
                // The manager is built from the session's connection, address, client version and
                // proxy info.
                var manager = new ServerCommunicationManager(session.TcpClient, session.ServerAddress, session.ClientInfoResponse?.ClientVersion, session.ProxyInfo);

                try
                {
                    // With a queue, the download runs at user priority and is awaited. Without
                    // one, it runs inline on this thread.
                    if (_downloadQueue != null)
                    {
                        downloadResult = await _downloadQueue.EnqueueAsync(
                            DownloadPriority.User,
                            _ => manager.DownloadFileToPath(
                                payload.FilePath,
                                payload.FilePathName,
                                payload.FileRelativePath,
                                payload.ClientFileInfo,
                                payload.TotalFileSizes,
                                payload.DownloadFileSizes),
                            "User download");
                    }
                    else
                    {
                        downloadResult = manager.DownloadFileToPath(
                            payload.FilePath,
                            payload.FilePathName,
                            payload.FileRelativePath,
                            payload.ClientFileInfo,
                            payload.TotalFileSizes,
                            payload.DownloadFileSizes);
                    }
                }
                catch (OutOfMemoryException oomEx)
                {
                    // Only out-of-memory errors become an error reply here. Other exceptions
                    // propagate out of the handler.
                    string oomErrorMessage = HandleOutOfMemory("stahování souboru", oomEx);
                    await SendErrorResponse(pipeServer, envelope, "OUT_OF_MEMORY", oomErrorMessage);
                    return;
                }

                // Runs even when downloadResult is null. In that case the reply carries a null Md5
                // and zero bytes written.
                UpdateChecksumAfterDownload(session, payload, downloadResult);
                session.Touch();

                TouchUsageOnDownload(session);

                downloadResponse = new DownloadFileResponsePayload
                {
                    FilePathName = payload.FilePathName,
                    Md5 = downloadResult?.Md5,
                    BytesWritten = downloadResult?.BytesWritten ?? 0
                };

                responseEnvelope = CreateResponseEnvelope(envelope, "DOWNLOAD_FILE_RESPONSE", downloadResponse);

                await NamedPipeFraming.WriteAsync(pipeServer, responseEnvelope, CancellationToken.None);
            }
        }

    }
}
