/*
 * Holds the shared state of the partial service manager and a few helpers that read the loader
 * install on disk. Nested record types carry data between steps: client sessions, file-sync
 * progress, cleanup counts, preparation failures and pending service updates. Sessions are kept in
 * a case-insensitive concurrent dictionary and count their in-flight requests through disposable
 * scopes. File-sync state hands its checksum files back to a shared manager when one is set, and
 * disposes them directly when none is set. The static helpers find the highest prepared Win loader
 * folder, check whether the root loader files match a target version, and detect running loader
 * processes.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using SyviRo.Loader.CommunicationCore;
using SyviRo.Loader.CommunicationCore.LoaderCore;
using SyviRo.Loader.CommunicationCore.Tcp.Client;
using SyviRo.Loader.CommunicationCore.Utils;

namespace SyviRo.Loader.CommunicationService
{
    public partial class CommunicationServiceManager
    {
        /// <summary>
        /// Describes one client version folder together with the relative file paths expected
        /// inside it, so a folder can be compared against that set.
        /// </summary>
        private sealed class ClientVersionLayoutInfo
        {
            public string Version { get; set; }
            public string FolderPath { get; set; }
            public HashSet<string> ExpectedRelativePaths { get; set; }
        }

        /// <summary>
        /// Each member names the step at which preparing the communication core failed. It is
        /// stored in a CommunicationCorePreparationIssue together with the paths and versions
        /// involved.
        /// </summary>
        private enum CommunicationCorePreparationFailureKind
        {
            MissingLocalSource,
            UnresolvedLocalSourceVersion,
            SourceVersionMismatch,
            SharedVersionFolderCreateFailed,
            CanonicalBinaryCreateFailed,
            DerivedLinkSourceMissing,
            DerivedLinkCreateFailed
        }

        /// <summary>
        /// The interval starts at UsagePolicy.PeriodicUpdateInterval but is not readonly, so it can
        /// be reassigned at runtime.
        /// </summary>
        private TimeSpan _periodicUpdateInterval = UsagePolicy.PeriodicUpdateInterval;

        /// <summary>
        /// The initial count and the maximum are the same value, so at most
        /// MaxConcurrentNamedPipeRequests holders can be inside at once. Releasing past that
        /// maximum throws SemaphoreFullException.
        /// </summary>
        private readonly SemaphoreSlim _namedPipeRequestLimiter = new(initialCount: MaxConcurrentNamedPipeRequests, maxCount: MaxConcurrentNamedPipeRequests);
        /// <summary>
        /// Starting at DateTime.MinValue means any elapsed-time comparison against the current UTC
        /// time sees a very large gap until the first cleanup records a real value.
        /// </summary>
        private DateTime _lastAggressiveCleanupUtc = DateTime.MinValue;
        /// <summary>
        /// A private lock object, so no code outside this class can take the same lock.
        /// </summary>
        private readonly object _aggressiveCleanupLock = new();

        /// <summary>
        /// Records one preparation failure. Which of the path, label and version fields are filled
        /// depends on FailureKind, and the rest may stay null.
        /// </summary>
        private sealed class CommunicationCorePreparationIssue
        {
            public CommunicationCorePreparationFailureKind FailureKind { get; set; }
            public Version ServiceVersion { get; set; }
            public string SourceLabel { get; set; }
            public string TargetLabel { get; set; }
            public string SourcePath { get; set; }
            public string TargetPath { get; set; }
            public string FolderPath { get; set; }
            public Version LocalVersion { get; set; }
            public Exception Exception { get; set; }
        }

        /// <summary>
        /// Counts the outcome of one usage cleanup pass. Records and folders are counted
        /// separately, and Win loader folders have their own counters.
        /// </summary>
        private sealed class UsageCleanupSummary
        {
            public int RemovedRecords { get; set; }
            public int DeletedFolders { get; set; }
            public int SkippedFolders { get; set; }
            public int DeletedWinLoaderFolders { get; set; }
            public int SkippedWinLoaderFolders { get; set; }
        }

        /// <summary>
        /// Pairs a loader folder with the version parsed for it.
        /// </summary>
        private sealed class LoaderVersionFolderInfo
        {
            public string FolderPath { get; set; }
            public Version LoaderVersion { get; set; }
        }

        /// <summary>
        /// One connected client. It holds the TCP client, server address, arguments, both
        /// client-info messages and the SID of the owning user. Idle detection relies on
        /// LastActivityUtc together with the count of open request scopes.
        /// </summary>
        private sealed class ServiceSession
        {
            /// <summary>
            /// Changed only through Interlocked and read through Volatile, so threads serving
            /// concurrent requests see the current count.
            /// </summary>
            private int _activeRequestCount;

            public ServiceSession(string sessionId, LoaderCommunicationTcpClient tcpClient, ServerAddress serverAddress, string[] args, LoaderCommData clientInfoRequest, LoaderCommData clientInfoResponse, string userFolderPath, string serverRuntime, string ownerUserSid)
            {
                SessionId = sessionId;
                TcpClient = tcpClient;
                ServerAddress = serverAddress;
                // A null argument list becomes an empty array, so Args is never null.
                Args = args ?? Array.Empty<string>();
                ClientInfoRequest = clientInfoRequest;
                ClientInfoResponse = clientInfoResponse;
                // The proxy is copied from the server's response at construction. It is null when
                // there is no response, and it can be replaced later through the setter.
                ProxyInfo = clientInfoResponse?.ProxyInfo;
                UserFolderPath = userFolderPath;
                ServerRuntime = serverRuntime;
                OwnerUserSid = ownerUserSid;
                // Stamping activity at creation keeps a new session from looking idle before its
                // first request.
                LastActivityUtc = DateTime.UtcNow;
            }

            public string SessionId { get; }
            public LoaderCommunicationTcpClient TcpClient { get; }
            public ServerAddress ServerAddress { get; }
            public string[] Args { get; }
            public LoaderCommData ClientInfoRequest { get; }
            public LoaderCommData ClientInfoResponse { get; }
            public string ServerRuntime { get; }
            public ProxyInfo ProxyInfo { get; set; }
            public string OwnerUserSid { get; }
            public string UserFolderPath { get; }
            public FileSyncState FileSyncState { get; set; }
            public DateTime LastActivityUtc { get; private set; }
            /// <summary>
            /// Stays true while at least one scope from EnterRequestScope has not been disposed.
            /// </summary>
            public bool IsRequestActive => Volatile.Read(ref _activeRequestCount) > 0;

            public void Touch()
            {
                LastActivityUtc = DateTime.UtcNow;
            }

            /// <summary>
            /// The caller must dispose the returned scope, usually with using, to decrement the
            /// count. For example, two overlapping requests raise the count to 2, and
            /// IsRequestActive stays true until both scopes are disposed. Entering and leaving both
            /// refresh LastActivityUtc.
            /// </summary>
            public IDisposable EnterRequestScope()
            {
                Interlocked.Increment(ref _activeRequestCount);
                Touch();
                return new RequestScope(this);
            }

            private void ExitRequestScope()
            {
                Interlocked.Decrement(ref _activeRequestCount);
                Touch();
            }

            /// <summary>
            /// Each step runs in its own try block, so a failure while disposing the sync state
            /// still lets the disconnect run. All exceptions are swallowed. The DebugClient
            /// disconnect is used only when notifyServer is false and a DebugClient exists; every
            /// other case calls DisconnectContract.
            /// </summary>
            public void Close(bool notifyServer = true)
            {
                try
                {
                    FileSyncState?.Dispose();
                }
                catch
                {
                }

                try
                {
                    if (TcpClient != null)
                    {
                        if (notifyServer || TcpClient.DebugClient == null)
                        {
                            TcpClient.DisconnectContract();
                        }
                        else
                        {
                            TcpClient.DebugClient.Disconnect(fromReconnect: false);
                        }
                    }
                }
                catch
                {
                }
            }

            /// <summary>
            /// Interlocked.Exchange clears the session reference, so disposing the same scope
            /// twice, even from two threads, decrements the count only once.
            /// </summary>
            private sealed class RequestScope : IDisposable
            {
                private ServiceSession _session;

                public RequestScope(ServiceSession session)
                {
                    _session = session;
                }

                public void Dispose()
                {
                    var session = Interlocked.Exchange(ref _session, null);
                    session?.ExitRequestScope();
                }
            }
        }

        /// <summary>
        /// Keys compare case-insensitively, so "ABC" and "abc" address the same session.
        /// </summary>
        private readonly ConcurrentDictionary<string, ServiceSession> _sessions = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds the UTC time each key is next due for a prefetch, with the same case-insensitive
        /// keys as _sessions.
        /// </summary>
        private readonly ConcurrentDictionary<string, DateTime> _periodicClientPrefetchDueUtc = new(StringComparer.OrdinalIgnoreCase);

        private readonly UsageStore _usageStore = new UsageStore();
        /// <summary>
        /// A null naming policy keeps C# member names unchanged in the JSON. IncludeFields makes
        /// public fields serialize as well as properties.
        /// </summary>
        [TaltatiaStaticConstantOK] private static readonly JsonSerializerOptions PayloadSerializerOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = null,
            IncludeFields = true
        };

        [TaltatiaStaticConstantOK] private static readonly TimeSpan LegacyLocalClientRetention = TimeSpan.FromDays(30);
        [TaltatiaStaticConstantOK] private static readonly TimeSpan PeriodicClientPayloadPrefetchMaxJitter = TimeSpan.FromMinutes(20);
        /// <summary>
        /// Files expected next to the Win loader executable. Unlike RootWinLoaderFiles, this list
        /// leaves out SyviRo.Loader.Win.exe and includes PrivateRuntimeInfo.xml.
        /// </summary>
        [TaltatiaStaticConstantOK] private static readonly string[] WinLoaderRequiredSidecarFiles = new[]
        {
            "SyviRo.Loader.Win.dll",
            "SyviRo.Loader.Win.deps.json",
            "SyviRo.Loader.Win.runtimeconfig.json",
            "SyviRo.Mcp.Bridge.exe",
            "SyviRo.Mcp.Bridge.dll",
            "SyviRo.Mcp.Bridge.deps.json",
            "SyviRo.Mcp.Bridge.runtimeconfig.json",
            "PrivateRuntimeInfo.xml"
        };
        /// <summary>
        /// Every entry must exist in the root folder for IsRootWinLoaderAligned to succeed. Only
        /// the .exe and .dll entries are also version-checked.
        /// </summary>
        [TaltatiaStaticConstantOK] private static readonly string[] RootWinLoaderFiles = new[]
        {
            "SyviRo.Loader.Win.exe",
            "SyviRo.Loader.Win.dll",
            "SyviRo.Loader.Win.deps.json",
            "SyviRo.Loader.Win.runtimeconfig.json",
            "SyviRo.Mcp.Bridge.exe",
            "SyviRo.Mcp.Bridge.dll",
            "SyviRo.Mcp.Bridge.deps.json",
            "SyviRo.Mcp.Bridge.runtimeconfig.json"
        };
        [TaltatiaStaticConstantOK] private static readonly TimeSpan LegacyHelperLifetimeThreshold = TimeSpan.FromMinutes(3);
        [TaltatiaStaticConstantOK] private static readonly TimeSpan CurrentHelperLifetimeThreshold = TimeSpan.FromMinutes(20);

        /// <summary>
        /// Scans the immediate subfolders of the Win loader root. A folder is kept only if its name
        /// parses as a Version with a major number above 4 and its executable passes the prepared
        /// check for that major's runtime label. For example, with folders "4.9", "beta", "5.1" and
        /// "6.0.2", the first two are skipped, and if both others are prepared the result is 6.0.2.
        /// A missing root returns false with both outputs null.
        /// </summary>
        private static bool TryGetHighestPreparedModernWinLoader(out Version highestVersion, out string highestLoaderPath)
        {
            highestVersion = null;
            highestLoaderPath = null;

            var rootFolder = GetWinLoaderRootFolder();
            if (string.IsNullOrWhiteSpace(rootFolder) || !Directory.Exists(rootFolder))
            {
                return false;
            }

            foreach (var folder in Directory.GetDirectories(rootFolder))
            {
                if (!Version.TryParse(Path.GetFileName(folder), out var version) || version.Major <= 4)
                {
                    continue;
                }

                var runtimeLabel = RuntimeVersionHelper.GetRuntimeLabelFromMajor(version.Major);
                var loaderPath = Path.Combine(folder, WinLoaderExecutable);
                if (!IsPreparedWinLoaderExecutable(loaderPath, runtimeLabel))
                {
                    continue;
                }

                if (highestVersion == null || version > highestVersion)
                {
                    highestVersion = version;
                    highestLoaderPath = loaderPath;
                }
            }

            return highestVersion != null && !string.IsNullOrWhiteSpace(highestLoaderPath);
        }

        [TaltatiaStaticConstantOK] private static readonly TimeSpan PendingServiceUpdateMaxAge = TimeSpan.FromHours(24);
        /// <summary>
        /// Returns true only if the runtime alias folder exists, every root file exists, and every
        /// .exe or .dll reports exactly targetVersion. Version equality counts components, so a
        /// file at 5.1.0 does not match a target of 5.1.
        /// </summary>
        private bool IsRootWinLoaderAligned(string rootFolder, Version targetVersion)
        {
            if (string.IsNullOrWhiteSpace(rootFolder) || !IsUsableVersion(targetVersion))
            {
                return false;
            }

            var runtimeAliasFolder = Path.Combine(rootFolder, WinLoaderRuntimeAliasFolderName);
            if (!Directory.Exists(runtimeAliasFolder))
            {
                return false;
            }

            foreach (var relativeFileName in RootWinLoaderFiles)
            {
                var filePath = Path.Combine(rootFolder, relativeFileName);
                if (!File.Exists(filePath))
                {
                    return false;
                }

                // JSON files carry no assembly version, so for them only existence is checked.
                if (!HasAssemblyVersionMetadata(relativeFileName))
                {
                    continue;
                }

                // A file whose version cannot be read counts as misaligned.
                if (!TryGetAssemblyVersion(filePath, out var fileVersion) || fileVersion != targetVersion)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The decision rests on the file extension only.
        /// </summary>
        private static bool HasAssemblyVersionMetadata(string rootLoaderFile)
        {
            return rootLoaderFile.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
                   rootLoaderFile.EndsWith(".dll", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Checks only the executable entries, by process name without extension, for example
        /// "SyviRo.Loader.Win".
        /// </summary>
        private static bool IsAnyRootEntryPointProcessRunning()
        {
            // With the current list, only SyviRo.Loader.Win and SyviRo.Mcp.Bridge are looked up.
            foreach (var relativeFileName in RootWinLoaderFiles)
            {
                if (!relativeFileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (IsAnyProcessRunning(Path.GetFileNameWithoutExtension(relativeFileName)))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns true if any process with this name has not exited. A process whose HasExited
        /// check throws is skipped. A failure to enumerate processes at all returns true, so
        /// callers treat that state as busy. The finally block disposes every Process object that
        /// was obtained, including after an early return.
        /// </summary>
        private static bool IsAnyProcessRunning(string processName)
        {
            if (string.IsNullOrWhiteSpace(processName))
            {
                return false;
            }

            // Starting with an empty array lets the finally loop run safely even when
            // GetProcessesByName throws.
            Process[] processes = Array.Empty<Process>();

            try
            {
                processes = Process.GetProcessesByName(processName);
                foreach (var process in processes)
                {
                    try
                    {
                        if (!process.HasExited)
                        {
                            return true;
                        }
                    }
                    catch
                    {
                    }
                }

                return false;
            }
            catch
            {
                return true;
            }
            finally
            {
                foreach (var process in processes)
                {
                    try
                    {
                        process.Dispose();
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Records a service update that has not yet completed. The version is kept as a string,
        /// and HelperGeneration is stored alongside the old and new executable paths.
        /// </summary>
        private sealed class PendingServiceUpdate
        {
            public DateTime TimestampUtc { get; set; }
            public string Version { get; set; }
            public string OldExePath { get; set; }
            public string NewExePath { get; set; }
            public string RawOldImagePath { get; set; }
            public int HelperGeneration { get; set; }
        }

        [TaltatiaStaticConstantOK] private static readonly TimeSpan ServiceUpdateHelperRetention = TimeSpan.FromDays(30);
        [TaltatiaStaticConstantOK] private static readonly string[] ServiceDependencyWhitelist = new[]
        {
            "SyviRo.Loader.CommunicationCore.dll",
            "System.ServiceProcess.ServiceController.dll",
            "SyviRo.Loader.CommunicationService.dll",
            "SyviRo.Loader.CommunicationService.deps.json",
            "SyviRo.Loader.CommunicationService.runtimeconfig.json",
            "SyviRo.Loader.CommunicationService.exe.config"
        };
        [TaltatiaStaticConstantOK] private static readonly TimeSpan ServiceExecutableProbeTimeout = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Each of these characters has special meaning in Windows command scripts.
        /// </summary>
        [TaltatiaStaticConstantOK] private static readonly char[] HelperScriptForbiddenCharacters = new[] { '&', '|', '<', '>', '^', '%', '!', '"' };

        /// <summary>
        /// The resolved placement of one synced file: its vendor, runtime and relative folders, the
        /// final target path and the checksum file that tracks it. IsRuntimeFile is true whenever
        /// RuntimeFolder is non-empty.
        /// </summary>
        private sealed class FileSyncEntryPlan
        {
            public ClientFileInfo FileInfo { get; set; }
            public string VendorName { get; set; }
            public string VendorFolder { get; set; }
            public string RuntimeFolder { get; set; }
            public string RelativeFolder { get; set; }
            public string RelativePath { get; set; }
            public string TargetPath { get; set; }
            public ChecksumFile TargetChecksumFile { get; set; }

            public bool IsRuntimeFile => !string.IsNullOrEmpty(RuntimeFolder);
            public bool SyviRoFile => VendorRegistry.SyviRo(VendorName);
        }

        /// <summary>
        /// Counts how many vendor links one sync created, skipped or failed.
        /// </summary>
        private sealed class FileSyncVendorLinkSummary
        {
            public int Created { get; set; }
            public int Skipped { get; set; }
            public int Failed { get; set; }
        }

        /// <summary>
        /// Carries one file sync across several requests: the messages exchanged, resolved folders,
        /// size totals, download position and the per-file lookups keyed by ClientFileInfo. Dispose
        /// must run to give the checksum files back.
        /// </summary>
        private sealed class FileSyncState
        {
            public string SyncId { get; set; }
            public string[] Args { get; set; }
            public LoaderCommData DataFromClient { get; set; }
            public LoaderCommData DataFromServer { get; set; }
            public string UserFolderPath { get; set; }
            public string ClientVersion { get; set; }
            public string UserFolderPathClient { get; set; }
            public string UserFolderPathVendors { get; set; }
            public string UserFolderPathRuntime { get; set; }
            public string ClientVersionDir { get; set; }
            public List<string> ClientFolders { get; set; }
            public long TotalDownloadSize { get; set; }
            public long TotalDeleteSize { get; set; }
            public long TotalBackupSize { get; set; }
            public long TotalDownloaded { get; set; }
            public int DownloadIndex { get; set; }
            public bool Finalized { get; set; }
            public List<ClientFileInfo> ToDownload { get; set; }
            public List<ClientFileInfo> AllFiles { get; set; }
            public Dictionary<ClientFileInfo, string> VendorNames { get; set; }
            public Dictionary<ClientFileInfo, string> VendorFolders { get; set; }
            public Dictionary<ClientFileInfo, string> RuntimeFolders { get; set; }
            public Dictionary<ClientFileInfo, string> RelativeFolders { get; set; }
            public Dictionary<ClientFileInfo, ChecksumFile> TargetChecksumFiles { get; set; }
            public HashSet<string> VendorVersions { get; set; }
            public Dictionary<string, ChecksumFile> ChecksumFiles { get; set; }
            public Dictionary<string, ChecksumFile> AdditionalChecksumFiles { get; set; }
            public ChecksumFile SharedChecksumFile { get; set; }
            public string SharedAllFolder { get; set; }
            public SharedChecksumFileManager ChecksumFileManager { get; set; }

            /// <summary>
            /// The shared checksum file is released to the manager only when both the manager and
            /// the file are set; otherwise the file is disposed directly. Every release has its own
            /// try block, so one failure does not stop the others.
            /// </summary>
            public void Dispose()
            {
                try
                {
                    if (ChecksumFileManager != null && SharedChecksumFile != null)
                    {
                        ChecksumFileManager.Release(SharedChecksumFile);
                    }
                    else
                    {
                        SharedChecksumFile?.Dispose();
                    }
                }
                catch
                {
                }

                if (ChecksumFiles != null)
                {
                    foreach (var checksumFile in ChecksumFiles.Values)
                    {
                        try
                        {
                            if (ChecksumFileManager != null)
                            {
                                ChecksumFileManager.Release(checksumFile);
                            }
                            else
                            {
                                checksumFile.Dispose();
                            }
                        }
                        catch
                        {
                        }
                    }
                }

                if (AdditionalChecksumFiles != null)
                {
                    // Distinct makes sure an instance stored under several keys is released only
                    // once.
                    foreach (var checksumFile in AdditionalChecksumFiles.Values.Distinct())
                    {
                        try
                        {
                            if (ChecksumFileManager != null)
                            {
                                ChecksumFileManager.Release(checksumFile);
                            }
                            else
                            {
                                checksumFile.Dispose();
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A single manager instance is shared by every FileSyncState this manager creates, through
        /// their ChecksumFileManager property.
        /// </summary>
        private readonly SharedChecksumFileManager _sharedChecksumFileManager = new SharedChecksumFileManager();
    }
}
