/*
 * Runs the lifecycle of the communication service and the client-payload file sync it offers.
 * Start parses the proxy options, creates the cancellation source and download queue, tidies the
 * on-disk client cache, optionally opens the proxy listener, and launches the pipe server, session
 * cleanup and periodic update tasks. Stop cancels that shared token, disposes the queue and
 * listener, and waits for the tasks. A file sync is built once per session as a FileSyncState
 * holding checksum files and the list of files to fetch, then advanced one step per call until it
 * reports completion. Periodic prefetch drives that same sync to the end, after a per-machine
 * delay tracked in a concurrent schedule.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using SyviRo.Loader.CommunicationCore;
using SyviRo.Loader.CommunicationCore.Utils;
using SyviRo.Loader.CommunicationCore.Tcp.Shared;
using LoaderCore = SyviRo.Loader.CommunicationCore.LoaderCore;

namespace SyviRo.Loader.CommunicationService;

public partial class CommunicationServiceManager
{
    #region Start and stop

    /// <summary>
    /// Setup runs in a fixed order: the cancellation source must exist before the download queue
    /// and the three tasks, which all take its token. The cache-repair passes finish before any
    /// task starts, so no session sees a half-repaired folder layout.
    /// </summary>
    public void Start(string[] args)
    {
        TaltatiaTcpShared.Info("CommunicationServiceManager starting...");
        InitializeServiceStartTicks();

        // Proxy mode is on only when "--proxy" is passed. It both starts the listener and switches
        // to the proxy-specific periodic update interval.
        var proxyConfigured = TryGetProxyListenerConfig(args, out var proxyHost, out var proxyPort);
        _cancellationTokenSource = new CancellationTokenSource();
        _downloadQueue = new DownloadQueue(_cancellationTokenSource.Token);
        _periodicUpdateInterval = proxyConfigured
            ? UsagePolicy.ProxyPeriodicUpdateInterval
            : UsagePolicy.PeriodicUpdateInterval;
        // Installed before the folder clean-up steps and cleared again in Stop.
        Communication.ProtectedClientVersionsProvider = GetProtectedClientFolders;
        TryEnsureCurrentServiceVersionFolder();

        TryRemoveRuntimeSubfoldersFromAllClientVersions();
        RepairClientCacheLayout();
        TryDeleteOrphanEmptyClientVersionFolders();
        TryRefreshRootWinLoaderLinks();

        // A listener failure is logged inside TryStartProxyListener and does not stop the service
        // from starting.
        if (proxyConfigured)
        {
            TryStartProxyListener(proxyHost, proxyPort);
        }

        _serverTask = TaltatiaTask.Run(() => RunNamedPipeServer(_cancellationTokenSource.Token));

        // Starting the session cleanup task
        _cleanupTask = TaltatiaTask.Run(() => RunSessionCleanup(_cancellationTokenSource.Token));

        // Starting the periodic update task
        _periodicUpdateTask = TaltatiaTask.Run(() => RunPeriodicUpdate(_cancellationTokenSource.Token));
        TaltatiaTcpShared.Info("Periodic update interval set to {0} (proxyMode={1}).", _periodicUpdateInterval, proxyConfigured);
        TaltatiaTcpShared.Info(
            "CommunicationService config file='{0}', heartbeat={1}, sessionTimeout={2}, cleanup={3}, maxLoaderVersionsPerRuntime={4}, shareToFolder='{5}'.",
            CommunicationServiceConfig.ConfigFilePath,
            UsagePolicy.HeartbeatInterval,
            UsagePolicy.SessionTimeout,
            UsagePolicy.CleanupInterval,
            UsagePolicy.MaxLoaderVersionsPerRuntime,
            CommunicationServiceConfig.Current.ShareToFolder);

        TaltatiaTcpShared.Info("CommunicationServiceManager started");
        WindowsLog.WriteLoaderWindowsApplicationLog(
            $"{CommunicationServiceName} started. PeriodicUpdateInterval={_periodicUpdateInterval}; ProxyMode={proxyConfigured}; ConfigFile='{CommunicationServiceConfig.ConfigFilePath}'.",
            WindowsLog.LogType.Information,
            1200);
    }

    /// <summary>
    /// Cancellation comes first so the running loops can see it while the queue and listener are
    /// torn down. Each task then gets up to 10 seconds, so a full stop can take about 30 seconds.
    /// </summary>
    public void Stop()
    {
        TaltatiaTcpShared.Info("CommunicationServiceManager stopping...");

        _cancellationTokenSource?.Cancel();
        _downloadQueue?.Dispose();
        _proxyListener?.Dispose();

        // Wait can throw, for example when a task ended faulted. The error is logged so that
        // shutdown still reaches the clean-up below.
        try
        {
            // Waiting for the completion of all tasks (with timeout)
            _serverTask?.Wait(TimeSpan.FromSeconds(10));
            _cleanupTask?.Wait(TimeSpan.FromSeconds(10));
            _periodicUpdateTask?.Wait(TimeSpan.FromSeconds(10));
        }
        catch (Exception ex)
        {
            try
            {
                TaltatiaTcpShared.Fail("CommunicationServiceManager.Stop error: {0}", ex);
            }
            catch
            {
                // Best-effort logging.
            }

            try
            {
                WindowsLog.WriteLoaderWindowsApplicationLog(
                    "CommunicationServiceManager.Stop failed.\r\n\r\n" + ex,
                    WindowsLog.LogType.Error,
                    1203);
            }
            catch
            {
                // Best-effort logging.
            }
        }

        // Clears the provider Start installed and drops the references, so a later Start creates
        // fresh instances.
        Communication.ProtectedClientVersionsProvider = null;
        _downloadQueue = null;
        _proxyListener = null;
        _cancellationTokenSource?.Dispose();

        try
        {
            TaltatiaTcpShared.Info("CommunicationServiceManager stopped");
        }
        catch
        {
            // The process may already be terminating.
        }

        try
        {
            WindowsLog.WriteLoaderWindowsApplicationLog(
                $"{CommunicationServiceName} stopped.",
                WindowsLog.LogType.Information,
                1201);
        }
        catch
        {
            // The process may already be terminating.
        }
    }

    #endregion

    /// <summary>
    /// Errors are only logged, so the service runs on without a proxy. If the constructor succeeded
    /// but Start threw, _proxyListener stays assigned and Stop still disposes it.
    /// </summary>
    private void TryStartProxyListener(string host, int port)
    {
        try
        {
            _proxyListener = new ProxyDownloadListener(host, port, TaltatiaEncryptionLevel.MaximumEncryption);
            _proxyListener.Start();
        }
        catch (Exception ex)
        {
            TaltatiaTcpShared.Fail("Proxy listener start failed: {0}", ex);
        }
    }

    /// <summary>
    /// Returns true only when "--proxy" appears. Host and port options on their own return false.
    /// When the same option appears more than once, the last one wins. A port that fails to parse
    /// keeps the earlier value. Example: ["--proxy", "--proxy-port=0"] parses port 0, and the check
    /// below resets it to the default 4466.
    /// </summary>
    private static bool TryGetProxyListenerConfig(string[] args, out string host, out int port)
    {
        host = null;
        port = 4466;

        if (args == null || args.Length == 0)
        {
            return false;
        }

        var enabled = false;
        foreach (var arg in args)
        {
            if (string.Equals(arg, "--proxy", StringComparison.OrdinalIgnoreCase))
            {
                enabled = true;
            }
            else if (arg.StartsWith("--proxy-port=", StringComparison.OrdinalIgnoreCase))
            {
                if (int.TryParse(arg.Substring("--proxy-port=".Length), out var parsed))
                {
                    port = parsed;
                }
            }
            else if (arg.StartsWith("--proxy-host=", StringComparison.OrdinalIgnoreCase))
            {
                host = arg.Substring("--proxy-host=".Length);
            }
        }

        if (!enabled)
        {
            return false;
        }

        // With no usable host given, the listener binds to the local machine name.
        if (string.IsNullOrWhiteSpace(host))
        {
            host = Dns.GetHostName();
        }

        if (port <= 0)
        {
            port = 4466;
        }

        return true;
    }

    /// <summary>
    /// The specific version folder is handled first, then every vendor version, then the client
    /// root structure.
    /// </summary>
    private void RepairClientCacheLayout(string clientVersionDir = null)
    {
        if (!string.IsNullOrWhiteSpace(clientVersionDir))
        {
            TryRemoveRuntimeSubfoldersFromClientVersion(clientVersionDir);
        }

        TryRemoveRuntimeSubfoldersFromAllVendorVersions();
        TryRepairClientRootStructure();
    }

    /// <summary>
    /// Any earlier sync state on the session is disposed and replaced, so one session holds at most
    /// one active sync.
    /// </summary>
    private LoaderCore.FileSyncStartResult StartFileSync(ServiceSession session)
    {
        session.FileSyncState?.Dispose();

        var state = BuildFileSyncState(session);
        session.FileSyncState = state;

        try
        {
            EnsureDiskSpaceForFileSync(state);
            WriteClientPayloadDownloadStartedEvent(session, state);

            return new LoaderCore.FileSyncStartResult
            {
                SyncId = state.SyncId,
                TotalDownloadSize = state.TotalDownloadSize
            };
        }
        catch
        {
            session.FileSyncState = null;
            state.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Each guard returns quietly, in this order: missing server or info, blank version,
    /// unsupported runtime, payload already on disk, delay not yet elapsed. Only the last two touch
    /// the schedule.
    /// </summary>
    private void TryPrefetchClientPayloadForPeriodicUpdate(ServiceSession session)
    {
        if (session?.ServerAddress == null || session.ClientInfoResponse == null)
        {
            return;
        }

        var clientVersion = session.ClientInfoResponse.ClientVersion;
        if (string.IsNullOrWhiteSpace(clientVersion))
        {
            return;
        }

        var runtime = NormalizeRuntimeIdentityForUsage(session.ServerRuntime);
        if (!ShouldPrefetchPeriodicClientPayload(runtime))
        {
            OptionalProcessLog.WriteCommunicationService(
                $"periodic prefetch skipped server={BuildServerKey(session.ServerAddress)} version={clientVersion} runtime={runtime ?? string.Empty} reason=unsupported-runtime");
            return;
        }

        if (IsClientVersionPrepared(clientVersion))
        {
            PeriodicUpdateLog.DownloadNotNeeded(
                session.ServerAddress.Host,
                session.ServerAddress.Port,
                clientVersion);
            OptionalProcessLog.WriteCommunicationService(
                $"periodic prefetch skipped server={BuildServerKey(session.ServerAddress)} version={clientVersion} runtime={runtime} reason=already-prepared");
            // The version is already on disk, so any pending delay for it is dropped and a later
            // new version starts a fresh schedule.
            ClearPeriodicPrefetchSchedule(session.ServerAddress, clientVersion);
            return;
        }

        if (!IsPeriodicPrefetchDue(session.ServerAddress, clientVersion, runtime))
        {
            return;
        }

        TaltatiaTcpShared.Info(
            "Periodic update starting client payload prefetch server={0} version={1} runtime={2}.",
            BuildServerKey(session.ServerAddress),
            clientVersion,
            runtime);
        OptionalProcessLog.WriteCommunicationService(
            $"periodic prefetch start server={BuildServerKey(session.ServerAddress)} version={clientVersion} runtime={runtime}");
        PeriodicUpdateLog.DownloadStarted(
            session.ServerAddress.Host,
            session.ServerAddress.Port,
            clientVersion);

        var downloadStopwatch = Stopwatch.StartNew();

        // The whole download runs synchronously on the calling thread. Each ProcessFileSyncStep
        // moves the sync forward until it reports IsCompleted.
        LoaderCore.FileSyncStartResult start = StartFileSync(session);
        do
        {
        }
        while (!ProcessFileSyncStep(session, session.FileSyncState).IsCompleted);

        downloadStopwatch.Stop();
        // The schedule is cleared only after a completed sync. If the sync throws, the entry keeps
        // its past due time and the next pass retries straight away, without a new delay.
        ClearPeriodicPrefetchSchedule(session.ServerAddress, clientVersion);
        PeriodicUpdateLog.DownloadFinished(
            session.ServerAddress.Host,
            session.ServerAddress.Port,
            clientVersion,
            start?.TotalDownloadSize ?? 0L,
            downloadStopwatch.Elapsed);
        TaltatiaTcpShared.Info(
            "Periodic update completed client payload prefetch server={0} version={1} downloadSize={2}.",
            BuildServerKey(session.ServerAddress),
            clientVersion,
            start?.TotalDownloadSize ?? 0L);
        OptionalProcessLog.WriteCommunicationService(
            $"periodic prefetch completed server={BuildServerKey(session.ServerAddress)} version={clientVersion} runtime={runtime} downloadSize={start?.TotalDownloadSize ?? 0L}");
    }

    /// <summary>
    /// Blank runtimes and "net48" (in any case) are not prefetched.
    /// </summary>
    private static bool ShouldPrefetchPeriodicClientPayload(string normalizedRuntime)
    {
        return !string.IsNullOrWhiteSpace(normalizedRuntime) && !string.Equals(
            normalizedRuntime,
            "net48",
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Counts a version as prepared when its folder holds both the main client assembly and the
    /// checksum file. File contents are not verified here.
    /// </summary>
    private static bool IsClientVersionPrepared(string clientVersion)
    {
        if (string.IsNullOrWhiteSpace(clientVersion))
        {
            return false;
        }

        var userFolderClient = ClientHelper.GetClientBinaryRootFolderPath(false);
        if (string.IsNullOrWhiteSpace(userFolderClient) || !Directory.Exists(userFolderClient))
        {
            return false;
        }

        var clientVersionDir = Path.Combine(userFolderClient, clientVersion);
        if (!Directory.Exists(clientVersionDir))
        {
            return false;
        }

        var checksumPath = Path.Combine(clientVersionDir, "ClientChecksum.md5");
        var mainClientAssemblyPath = Path.Combine(clientVersionDir, "SyviRo.Client.Window.dll");
        return File.Exists(mainClientAssemblyPath) && File.Exists(checksumPath);
    }

    /// <summary>
    /// The due time is fixed the first time a server and version pair is seen, and later passes
    /// compare against it rather than re-rolling. Example: with a 20-minute jitter computed at
    /// first sight, a pass 5 minutes later is postponed by 15 minutes. A pass at or after 20
    /// minutes returns true.
    /// </summary>
    private bool IsPeriodicPrefetchDue(LoaderCore.ServerAddress serverAddress, string clientVersion, string runtimeLabel)
    {
        var scheduleKey = BuildPeriodicPrefetchScheduleKey(serverAddress, clientVersion);
        // An empty key means no server or no version, and such a pair is never reported as due.
        if (string.IsNullOrWhiteSpace(scheduleKey))
        {
            return false;
        }

        var nowUtc = DateTime.UtcNow;
        var scheduleCreated = false;
        var dueUtc = _periodicClientPrefetchDueUtc.GetOrAdd(scheduleKey, _ =>
        {
            scheduleCreated = true;
            return nowUtc + ComputeDeterministicPrefetchJitter(serverAddress, clientVersion);
        });
        if (dueUtc > nowUtc)
        {
            PeriodicUpdateLog.DownloadPostponed(
                serverAddress?.Host,
                serverAddress?.Port ?? 0,
                clientVersion,
                dueUtc - nowUtc);
            TaltatiaTcpShared.Info(
                "Periodic update postponed client payload prefetch server={0} version={1} dueUtc={2:O}.",
                BuildServerKey(serverAddress),
                clientVersion,
                dueUtc);
            OptionalProcessLog.WriteCommunicationService(
                $"periodic prefetch postponed server={BuildServerKey(serverAddress)} version={clientVersion} dueUtc={dueUtc:O}");
            // The scheduled event is written only by the call whose factory created the entry, not
            // on every postponed pass.
            if (scheduleCreated)
            {
                WritePeriodicPrefetchScheduledEvent(serverAddress, clientVersion, runtimeLabel, dueUtc);
            }

            return false;
        }

        return true;
    }

    private void ClearPeriodicPrefetchSchedule(LoaderCore.ServerAddress serverAddress, string clientVersion)
    {
        var scheduleKey = BuildPeriodicPrefetchScheduleKey(serverAddress, clientVersion);
        if (!string.IsNullOrWhiteSpace(scheduleKey))
        {
            _periodicClientPrefetchDueUtc.TryRemove(scheduleKey, out _);
        }
    }

    /// <summary>
    /// Returns an empty string when either part is blank. Callers treat that as having no schedule.
    /// </summary>
    private static string BuildPeriodicPrefetchScheduleKey(LoaderCore.ServerAddress serverAddress, string clientVersion)
    {
        var serverKey = BuildServerKey(serverAddress);
        if (string.IsNullOrWhiteSpace(serverKey) || string.IsNullOrWhiteSpace(clientVersion))
        {
            return string.Empty;
        }

        return serverKey + "|" + clientVersion;
    }

    /// <summary>
    /// The delay is deterministic: the same machine name, server and version always give the same
    /// delay, even across restarts, while different machines spread across the range. A zero or
    /// negative maximum turns the delay off.
    /// </summary>
    private static TimeSpan ComputeDeterministicPrefetchJitter(LoaderCore.ServerAddress serverAddress, string clientVersion)
    {
        if (PeriodicClientPayloadPrefetchMaxJitter <= TimeSpan.Zero)
        {
            return TimeSpan.Zero;
        }

        var seed = string.Concat(
            Environment.MachineName ?? string.Empty,
            "|",
            BuildServerKey(serverAddress),
            "|",
            clientVersion ?? string.Empty);

        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(seed));
        // The first four hash bytes become an unsigned value, and dividing by uint.MaxValue maps
        // it into 0..1. For example, uint.MaxValue itself gives 1.0, which is the full maximum
        // jitter, and 0 gives no delay.
        var seedValue = BitConverter.ToUInt32(bytes, 0);
        var normalized = seedValue / (double)uint.MaxValue;
        var jitterTicks = (long)Math.Round(
            PeriodicClientPayloadPrefetchMaxJitter.Ticks * normalized,
            MidpointRounding.AwayFromZero);
        // These clamps keep the result within 0..max in case rounding pushes it past either end.
        if (jitterTicks < 0)
        {
            jitterTicks = 0;
        }

        if (jitterTicks > PeriodicClientPayloadPrefetchMaxJitter.Ticks)
        {
            jitterTicks = PeriodicClientPayloadPrefetchMaxJitter.Ticks;
        }

        return TimeSpan.FromTicks(jitterTicks);
    }

    /// <summary>
    /// The sync id must match the session's current sync, ignoring case. Each call advances the
    /// download by one step rather than only reading its status.
    /// </summary>
    private LoaderCore.FileSyncProgress GetFileSyncProgress(ServiceSession session, string syncId)
    {
        if (session.FileSyncState == null || !string.Equals(session.FileSyncState.SyncId, syncId, StringComparison.OrdinalIgnoreCase))
        {
            throw new ApplicationException("File sync not initialized.");
        }

        return ProcessFileSyncStep(session, session.FileSyncState);
    }

    /// <summary>
    /// The order of steps matters. Folders and checksum files are set up first, then the server's
    /// file list is fetched, then the legacy marker is waited out, then vendor folders are mapped
    /// and entries planned. Only after that is the core assembly guaranteed a slot.
    /// </summary>
    private FileSyncState BuildFileSyncState(ServiceSession session)
    {
        if (session.ClientInfoResponse == null || session.ClientInfoRequest == null)
        {
            throw new ApplicationException("Missing client info for file sync.");
        }

        var state = new FileSyncState
        {
            SyncId = Guid.NewGuid().ToString("D"),
            Args = session.Args,
            DataFromClient = session.ClientInfoRequest,
            DataFromServer = session.ClientInfoResponse,
            UserFolderPath = string.IsNullOrEmpty(session.UserFolderPath)
                ? ClientHelper.GetUserFolderPath()
                : session.UserFolderPath,
            ChecksumFileManager = _sharedChecksumFileManager
        };

        try
        {
            InitializeFileSyncState(state, session);
            var allFiles = GetDownloadInfoFromServer(session);
            WaitForLegacyFileSyncMarker(state);

            var vendorFolderMap = VendorDetection.BuildVendorFolderMap(allFiles, state.ClientVersion);
            PopulateFileSyncEntries(state, allFiles, vendorFolderMap, out var skippedLegacyVersionFolders);
            LogSkippedLegacyVersionFolders(skippedLegacyVersionFolders);
            EnsureCoreClientAssemblyScheduled(state);

            TouchVendorUsageFromFileSync(session, state);
        }
        catch
        {
            state.Dispose();
            throw;
        }

        return state;
    }

    /// <summary>
    /// While downloads are pending, their progress is returned. After that, finalization runs once,
    /// guarded by Finalized, and every later call returns the same completed result with
    /// TotalDownloaded equal to TotalDownloadSize.
    /// </summary>
    private LoaderCore.FileSyncProgress ProcessFileSyncStep(ServiceSession session, FileSyncState state)
    {
        if (TryProcessPendingFileSyncDownload(session, state, out var progress))
        {
            return progress;
        }

        if (!state.Finalized)
        {
            FinalizeFileSyncState(state);
        }

        return new LoaderCore.FileSyncProgress
        {
            SyncId = state.SyncId,
            FileName = string.Empty,
            TotalDownloaded = state.TotalDownloadSize,
            IsCompleted = true
        };
    }

    private void InitializeFileSyncState(FileSyncState state, ServiceSession session)
    {
        // The null-forgiving operator relies on BuildFileSyncState having already rejected a
        // missing ClientInfoResponse.
        state.ClientVersion = session.ClientInfoResponse!.ClientVersion;
        TryDeleteLegacyLocalClientRoot();

        state.UserFolderPathClient = ClientHelper.GetClientBinaryRootFolderPath();
        state.UserFolderPathVendors = ClientHelper.GetVendorStorageRootForClientRoot(state.UserFolderPathClient, true);
        state.UserFolderPathRuntime = ClientHelper.GetRuntimeStorageRootForClientRoot(state.UserFolderPathClient, true);

        state.ClientVersionDir = Path.Combine(state.UserFolderPathClient, state.ClientVersion);
        // The version folder is created before the subfolders are listed, so it normally appears
        // among ClientFolders.
        EnsureDirectoryExists(state.ClientVersionDir);

        state.ClientFolders = Directory.Exists(state.UserFolderPathClient)
            ? ClientHelper.GetSubFolders(state.UserFolderPathClient).Where(LooksLikeClientVersion).ToList()
            : new List<string>();
        // Keys are lower-cased folder names and compare without case, so any spelling of the
        // client version finds its entry; two folders that differ only in case would collide
        // and throw here.
        state.ChecksumFiles = state.ClientFolders.ToDictionary(
            f => f.ToLowerInvariant(),
            f => _sharedChecksumFileManager.Acquire(Path.Combine(state.UserFolderPathClient, f)),
            StringComparer.OrdinalIgnoreCase);
        // Covers a current version folder that LooksLikeClientVersion did not accept, so
        // ResolveFileSyncStorageTarget always finds a default checksum file.
        EnsureCurrentClientChecksumFile(state);

        state.SharedAllFolder = Path.Combine(ClientHelper.GetSharedFolderPathClient(), state.ClientVersion);
        state.SharedChecksumFile = _sharedChecksumFileManager.Acquire(state.SharedAllFolder);

        state.VendorNames = new Dictionary<ClientFileInfo, string>();
        state.VendorFolders = new Dictionary<ClientFileInfo, string>();
        state.RuntimeFolders = new Dictionary<ClientFileInfo, string>();
        state.RelativeFolders = new Dictionary<ClientFileInfo, string>();
        state.TargetChecksumFiles = new Dictionary<ClientFileInfo, ChecksumFile>();
        state.AdditionalChecksumFiles = new Dictionary<string, ChecksumFile>(StringComparer.OrdinalIgnoreCase);
        state.ToDownload = new List<ClientFileInfo>();
        state.AllFiles = new List<ClientFileInfo>();
        state.TotalDownloadSize = 0;
    }

    private void EnsureCurrentClientChecksumFile(FileSyncState state)
    {
        var clientVersionKey = state.ClientVersion?.ToLowerInvariant();
        if (!state.ChecksumFiles.ContainsKey(clientVersionKey))
        {
            state.ChecksumFiles[clientVersionKey] = _sharedChecksumFileManager.Acquire(state.ClientVersionDir);
        }
    }

    /// <summary>
    /// Polls every 100 ms for as long as the marker file exists in the version folder, with no
    /// upper limit on the wait.
    /// </summary>
    private void WaitForLegacyFileSyncMarker(FileSyncState state)
    {
        var lockFilePath = Path.Combine(state.ClientVersionDir, "LetItBe.log");
        while (File.Exists(lockFilePath))
        {
            Thread.Sleep(100);
        }
    }

    private void PopulateFileSyncEntries(
        FileSyncState state,
        List<ClientFileInfo> allFiles,
        Dictionary<string, string> vendorFolderMap,
        out int skippedLegacyVersionFolders)
    {
        skippedLegacyVersionFolders = 0;

        // Files under another client version's folder are counted and skipped entirely. Every
        // other file is registered, checked against what is already on disk, and scheduled for
        // download only when no existing copy is accepted.
        foreach (var cfi in allFiles)
        {
            var plan = TryBuildFileSyncEntryPlan(state, cfi, vendorFolderMap, out var skippedLegacyVersionFolder);
            if (skippedLegacyVersionFolder)
            {
                skippedLegacyVersionFolders++;
                continue;
            }

            RegisterFileSyncEntry(state, cfi, plan);

            var resolvedExistingFile = TryResolveExistingFileSyncEntry(state, cfi, plan);
            // Runs before scheduling, so a target that failed validation can be removed before a
            // fresh download is queued.
            TryDeleteInvalidTaltatiaTarget(plan, resolvedExistingFile);

            if (!resolvedExistingFile)
            {
                ScheduleMissingFileSyncEntry(state, cfi, plan);
            }
        }
    }

    /// <summary>
    /// Returns null only when the file is skipped as belonging to another client version.
    /// </summary>
    private FileSyncEntryPlan TryBuildFileSyncEntryPlan(
        FileSyncState state,
        ClientFileInfo cfi,
        Dictionary<string, string> vendorFolderMap,
        out bool skippedLegacyVersionFolder)
    {
        skippedLegacyVersionFolder = false;

        var contentFolder = NormalizeContentFolderForClientStorage(cfi.ContentFolder, state.ClientVersion);
        if (StartsWithDifferentClientVersionFolder(contentFolder, state.ClientVersion))
        {
            skippedLegacyVersionFolder = true;
            return null;
        }

        // For runtime files, the content folder is replaced by the path inside the runtime folder,
        // so relative paths are tracked against the runtime storage rather than the client
        // version.
        var isRuntimeFile = TryParseRuntimeStorageFolder(contentFolder, out var runtimeFolder, out var runtimeRelativeFolder);
        if (isRuntimeFile)
        {
            contentFolder = runtimeRelativeFolder;
        }

        ResolveFileSyncStorageTarget(
            state,
            cfi,
            vendorFolderMap,
            isRuntimeFile,
            runtimeFolder,
            ref contentFolder,
            out var vendorName,
            out var vendorFolder,
            out var targetChecksumFile);

        var plan = new FileSyncEntryPlan
        {
            FileInfo = cfi,
            VendorName = vendorName,
            VendorFolder = vendorFolder,
            RuntimeFolder = runtimeFolder,
            RelativeFolder = contentFolder,
            RelativePath = BuildRelativeFilePath(contentFolder, cfi.FileName),
            TargetChecksumFile = targetChecksumFile
        };
        plan.TargetPath = BuildFileSyncTargetPath(state, plan);
        return plan;
    }

    private void ResolveFileSyncStorageTarget(
        FileSyncState state,
        ClientFileInfo cfi,
        Dictionary<string, string> vendorFolderMap,
        bool isRuntimeFile,
        string runtimeFolder,
        ref string normalizedContentFolder,
        out string vendorName,
        out string vendorFolder,
        out ChecksumFile targetChecksumFile)
    {
        // The current version's checksum file is the default. The case-insensitive dictionary lets
        // the version string match the lower-cased key.
        targetChecksumFile = state.ChecksumFiles[state.ClientVersion];

        // Runtime files take the runtime alias as their vendor name, and their checksums go to a
        // checksum file under the runtime storage root, named after the runtime folder's last
        // segment.
        if (isRuntimeFile)
        {
            vendorName = WinLoaderRuntimeAliasFolderName;
            vendorFolder = runtimeFolder;
            targetChecksumFile = GetOrAcquireAdditionalChecksumFile(state, Path.Combine(state.UserFolderPathRuntime, Path.GetFileName(runtimeFolder)));
            return;
        }

        vendorName = VendorDetection.GetVendorName(cfi.FileName);
        // SyviRo files live inside the client version folder, and their content folder is left
        // unchanged.
        if (VendorRegistry.SyviRo(vendorName))
        {
            vendorFolder = string.IsNullOrEmpty(normalizedContentFolder)
                ? state.ClientVersion
                : Path.Combine(state.ClientVersion, normalizedContentFolder);
            return;
        }

        vendorFolder = ResolveVendorFolder(cfi, vendorFolderMap);
        if (!string.IsNullOrEmpty(vendorFolder))
        {
            // The vendor folder prefix is removed so the relative path is not nested twice under
            // the vendor folder.
            normalizedContentFolder = StripVendorFolderPrefix(normalizedContentFolder, vendorFolder);
        }
    }

    private string ResolveVendorFolder(ClientFileInfo cfi, Dictionary<string, string> vendorFolderMap)
    {
        string vendorFolder;
        // The map lookup uses the raw server content folder, not the normalized one. Without a
        // match, the vendor folder comes from the file name and the version declared in the file
        // tag.
        if (vendorFolderMap != null && vendorFolderMap.TryGetValue(Path.Combine(cfi.ContentFolder, cfi.FileName), out vendorFolder))
        {
            return vendorFolder;
        }

        var declaredVendorVersion = ClientFileInfo.ExtractVendorVersionFromFileTag(cfi.FileTag);
        return VendorDetection.GetVendorFolder(cfi.FileName, declaredVendorVersion);
    }

    /// <summary>
    /// Every planned file is recorded here, including ones already on disk, so later steps can look
    /// up each file's folders and checksum file.
    /// </summary>
    private void RegisterFileSyncEntry(FileSyncState state, ClientFileInfo cfi, FileSyncEntryPlan plan)
    {
        state.VendorNames[cfi] = plan.VendorName;
        state.VendorFolders[cfi] = plan.VendorFolder;
        state.RuntimeFolders[cfi] = plan.RuntimeFolder;
        state.RelativeFolders[cfi] = plan.RelativeFolder;
        state.TargetChecksumFiles[cfi] = plan.TargetChecksumFile;
        state.AllFiles.Add(cfi);
    }

    /// <summary>
    /// Trust is checked in order: the tracked checksum entry first. Next, for runtime files, a
    /// reuse check on the runtime copy. Last, for non-SyviRo vendor files only, a reuse check on a
    /// copy already at the target path. SyviRo client files are accepted only through the tracked
    /// checksum.
    /// </summary>
    private bool TryResolveExistingFileSyncEntry(FileSyncState state, ClientFileInfo cfi, FileSyncEntryPlan plan)
    {
        var expectedMd5 = ClientFileInfo.GetMD5FromFileTag(cfi.FileTag);
        var resolvedExistingFile = plan.TargetChecksumFile.CheckFileCrc(plan.RelativePath, expectedMd5, false);
        if (resolvedExistingFile && plan.IsRuntimeFile)
        {
            OptionalProcessLog.WriteCommunicationService(
                $"runtime reuse confirmed by tracked checksum relative={plan.RelativePath} target={plan.TargetPath} expectedSize={plan.FileInfo?.FileSize ?? -1L} expectedMd5={expectedMd5 ?? string.Empty}");
        }
        if (!resolvedExistingFile && plan.IsRuntimeFile)
        {
            resolvedExistingFile = TryReuseExistingRuntimeFile(plan, expectedMd5);
        }
        if (!resolvedExistingFile
            && !plan.IsRuntimeFile
            && !plan.SyviRoFile
            && !string.IsNullOrEmpty(plan.VendorFolder)
            && File.Exists(plan.TargetPath))
        {
            resolvedExistingFile = TryReuseExistingVendorFile(state, cfi, plan, expectedMd5);
        }

        return resolvedExistingFile;
    }
}
