/*
 * Forwards each service call to a local named pipe server as a request envelope and reads back one
 * response envelope, opening a fresh pipe connection for every call. The file sync methods share
 * state (the active sync id, the overall download total and a completed-bytes base), so reported
 * progress stays cumulative when synchronization is restarted. If the server cannot be reached or
 * reports an invalid session while sync is starting or being polled, a recovery loop asks for a
 * new session, adopts its id and address, and restarts sync without resetting the totals. Each
 * recovery failure is logged to a history that is appended to the final exception message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Text;
using System.Threading;
using SyviRo.Loader.CommunicationCore;
using SyviRo.Loader.CommunicationCore.LoaderCore;
using SyviRo.Loader.CommunicationCore.NamedPipes;
using SyviRo.Loader.CommunicationCore.Utils;

namespace SyviRo.Loader.Visual;

/// <summary>
/// Client-side named pipe implementation of <see cref="ICommunicationService"/>.
/// Sends requests to CommunicationService over a named pipe.
/// </summary>
public sealed class NamedPipeCommunicationServiceProxy : ICommunicationService
{
    private const string PipeName = "TaltatiaCommunicationPipe";
    private const int ConnectionTimeoutMilliseconds = 30000;
    /// <summary>
    /// Connect timeout for each recovery probe. It is kept far shorter than the normal 30 s so that
    /// many probes fit inside one recovery window.
    /// </summary>
    private const int RecoveryConnectTimeoutMilliseconds = 1000;
    [TaltatiaStaticConstantOK]
    private static readonly TimeSpan FileSyncRecoveryWindow = TimeSpan.FromSeconds(15);
    [TaltatiaStaticConstantOK]
    private static readonly TimeSpan FileSyncRecoveryProbeDelay = TimeSpan.FromSeconds(1);
    private const int FileSyncRecoveryAttemptCount = 3;
    /// <summary>
    /// AppDomain data key under which the current session id is published. It is written at
    /// construction and again after every successful recovery.
    /// </summary>
    private const string CurrentSessionIdAppDomainKey = "TaltatiaCommunicationService.SessionId";

    /// <summary>
    /// Not readonly because recovery replaces it. Every request sent through the short SendRequest
    /// overload carries this id.
    /// </summary>
    private string sessionId;
    private ServerAddress serverAddress;
    private readonly string[] startArgs;
    private readonly string expectedClientVersion;
    private readonly Action<StartNonvisualResponsePayload> recoveredSessionCallback;
    /// <summary>
    /// Sync id from the latest StartFileSyncCore call. Polling prefers it over the caller's id
    /// because a recovered session issues a new id.
    /// </summary>
    private string activeSyncId;
    /// <summary>
    /// Total bytes reported by the first start of the current sync. A restarted sync only reports
    /// its own chunk, so this keeps the full figure.
    /// </summary>
    private long overallSyncTotalDownloadSize;
    /// <summary>
    /// Bytes counted as already done before the current chunk. It is added to the server's
    /// per-chunk progress so the reported total does not drop after a restart.
    /// </summary>
    private long completedDownloadSizeBase;
    /// <summary>
    /// False until the first start, so a non-reset restart without a known total still initialises
    /// the counters.
    /// </summary>
    private bool hasFileSyncTotal;

    public NamedPipeCommunicationServiceProxy(
        string sessionId,
        ServerAddress serverAddress,
        string[] startArgs,
        string expectedClientVersion,
        Action<StartNonvisualResponsePayload> recoveredSessionCallback = null)
    {
        this.sessionId = sessionId;
        this.serverAddress = serverAddress;
        // Null becomes an empty array, so the recovery request never sends null Args.
        this.startArgs = startArgs ?? [];
        this.expectedClientVersion = expectedClientVersion;
        this.recoveredSessionCallback = recoveredSessionCallback;
        // Published at once so other code in the process can read the session id before any
        // request is made.
        SetCurrentSessionId(sessionId);
    }

    public string DownloadFile(
        string filePath,
        string filePathName,
        ChecksumFile checksumFile,
        string fileRelativePath,
        ClientFileInfo cfi,
        long totalFileSizes,
        long downloadFileSizes,
        Action<long, long, string> progressCallback)
    {
        DownloadFileRequestPayload payload = new()
        {
            FilePath = filePath,
            FilePathName = filePathName,
            FileRelativePath = fileRelativePath,
            ClientFileInfo = cfi,
            TotalFileSizes = totalFileSizes,
            DownloadFileSizes = downloadFileSizes
        };

        var response =
            SendRequest<DownloadFileRequestPayload, DownloadFileResponsePayload>("DOWNLOAD_FILE_REQUEST", payload);

        ThrowIfResponseContainsError(response);

        if (response.Payload != null && progressCallback != null)
        {
            // The first value is the caller's running total plus the bytes the server wrote. For
            // example, 1000 plus BytesWritten 200 reports 1200. The second value is passed through
            // unchanged. No callback is made when the response has no payload.
            progressCallback(
                totalFileSizes + response.Payload.BytesWritten,
                downloadFileSizes,
                cfi.FileName);
        }

        // Falls back to the caller's file name when the server does not return one.
        return response.Payload?.FilePathName ?? filePathName;
    }

    public LoaderCommData ProcessLoaderCommunicationWithResponse(LoaderCommData request)
    {
        CommRequestPayload payload = new()
        {
            Request = request
        };

        var response =
            SendRequest<CommRequestPayload, CommResponsePayload>("COMM_REQUEST", payload);

        ThrowIfResponseContainsError(response);

        return response.Payload?.Response;
    }

    public ServerAddress GetServerAddress()
    {
        return serverAddress;
    }

    public void DisconnectContract()
    {
        DisconnectPayload payload = new()
        {
            Reason = "Client disconnect"
        };

        // Every exception is swallowed here, including error responses, so disconnecting never
        // throws.
        try
        {
            SendRequest<DisconnectPayload, DisconnectPayload>("DISCONNECT", payload);
        }
        catch (Exception)
        {
            // The service may already be gone.
        }
    }

    /// <summary>
    /// A constant; the pipe is not probed, because each request opens its own connection.
    /// </summary>
    public bool IsConnected => true;

    public FileSyncStartResult StartFileSync()
    {
        try
        {
            // Passing true starts a fresh sync, so the counters are reset to the new total.
            return StartFileSyncCore(true);
        }
        catch (CommunicationServiceUnavailableException exception)
        {
            return RecoverFileSyncState(exception, "starting file synchronization");
        }
        catch (SessionRecoveryRequiredException exception)
        {
            return RecoverFileSyncState(exception, "starting file synchronization");
        }
    }

    public FileSyncProgress GetFileSyncProgress(string syncId)
    {
        // A caller holding an id from before a recovery would otherwise poll a sync the new
        // session does not know.
        string progressSyncId = string.IsNullOrWhiteSpace(activeSyncId)
            ? syncId
            : activeSyncId;

        if (string.IsNullOrWhiteSpace(progressSyncId))
        {
            throw new ApplicationException("File sync was not initialized.");
        }

        try
        {
            return GetFileSyncProgressCore(progressSyncId);
        }
        catch (CommunicationServiceUnavailableException exception)
        {
            RecoverFileSyncState(exception, "polling file synchronization progress");
            // The recovery result is discarded; the poll is repeated with the new activeSyncId. A
            // failure on this second call propagates without further recovery.
            return GetFileSyncProgressCore(activeSyncId);
        }
        catch (SessionRecoveryRequiredException exception)
        {
            RecoverFileSyncState(exception, "polling file synchronization progress");
            return GetFileSyncProgressCore(activeSyncId);
        }
    }

    private NamedPipeEnvelope<TResponsePayload> SendRequest<TRequestPayload, TResponsePayload>(
        string messageType,
        TRequestPayload payload)
    {
        return SendRequest<TRequestPayload, TResponsePayload>(
            messageType,
            sessionId,
            payload,
            ConnectionTimeoutMilliseconds);
    }

    private NamedPipeEnvelope<TResponsePayload> SendRequest<TRequestPayload, TResponsePayload>(
        string messageType,
        string requestSessionId,
        TRequestPayload payload,
        int connectionTimeoutMilliseconds)
    {
        // One short-lived client per request, disposed when the method returns. The stream is
        // opened asynchronous because the framing helpers are async, even though they are waited
        // on synchronously.
        using var client = new NamedPipeClientStream(
            ".",
            PipeName,
            PipeDirection.InOut,
            PipeOptions.Asynchronous);

        try
        {
            // A timeout maps to a timeout error. An IOException during connect is reported as the
            // service not running.
            client.Connect(connectionTimeoutMilliseconds);
        }
        catch (TimeoutException ex)
        {
            throw CommunicationServiceUnavailableException.CreateTimeout("connecting to CommunicationService", ex);
        }
        catch (IOException ex)
        {
            throw CommunicationServiceUnavailableException.CreateNotRunning("connecting to CommunicationService", ex);
        }

        try
        {
            NamedPipeEnvelope<TRequestPayload> request =
                NamedPipeEnvelope<TRequestPayload>.Create(messageType, requestSessionId, payload);

            // GetAwaiter().GetResult() blocks and rethrows the original exception rather than an
            // AggregateException, so the catch blocks below see the real type.
            NamedPipeFraming.WriteAsync(
                client,
                request,
                CancellationToken.None)
                .GetAwaiter()
                .GetResult();

            return NamedPipeFraming.ReadAsync<TResponsePayload>(
                client,
                CancellationToken.None)
                .GetAwaiter()
                .GetResult();
        }
        catch (EndOfStreamException ex)
        {
            throw CreateServiceDisconnectedCompatibleException(
                "reading response from CommunicationService",
                ex);
        }
        catch (IOException ex)
        {
            throw CommunicationServiceUnavailableException.CreateCommunicationError(
                "communicating with CommunicationService",
                ex);
        }
    }

    private static CommunicationServiceUnavailableException CreateServiceDisconnectedCompatibleException(
        string operation,
        Exception innerException)
    {
        // The factory is looked up by reflection as a public static method taking (string,
        // Exception). If it is not found or returns another type, the generic communication error
        // is used instead.
        var method = typeof(CommunicationServiceUnavailableException).GetMethod(
            "CreateServiceDisconnected",
            BindingFlags.Public | BindingFlags.Static,
            null,
            new[] { typeof(string), typeof(Exception) },
            null);

        if (method?.Invoke(null, new object[] { operation, innerException }) is CommunicationServiceUnavailableException disconnectException)
        {
            return disconnectException;
        }

        return CommunicationServiceUnavailableException.CreateCommunicationError(operation, innerException);
    }

    private FileSyncStartResult StartFileSyncCore(bool resetProgressTracking)
    {
        StartFileSyncRequestPayload payload = new();

        var response =
            SendRequest<StartFileSyncRequestPayload, StartFileSyncResponsePayload>("START_FILE_SYNC_REQUEST", payload);

        ThrowIfResponseContainsError(response);

        StartFileSyncResponsePayload syncPayload = response.Payload ?? new StartFileSyncResponsePayload();
        long chunkTotalDownloadSize = syncPayload.TotalDownloadSize;

        // On a fresh start, the overall total is set to this chunk and the base to zero. On a
        // restart, the base becomes overall minus the new chunk. For example, overall 1000 with
        // 600 left gives a base of 400, so server progress of 100 reports 500. Math.Max keeps the
        // base from moving backwards if a later chunk is larger.
        if (resetProgressTracking || !hasFileSyncTotal)
        {
            overallSyncTotalDownloadSize = chunkTotalDownloadSize;
            completedDownloadSizeBase = 0;
            hasFileSyncTotal = true;
        }
        else
        {
            long remainingDownloadSize = Math.Max(
                0,
                overallSyncTotalDownloadSize - chunkTotalDownloadSize);
            completedDownloadSizeBase = Math.Max(completedDownloadSizeBase, remainingDownloadSize);
        }

        activeSyncId = syncPayload.SyncId;

        // Reports the overall total, not the chunk total, so callers keep one stable denominator
        // across restarts.
        return new FileSyncStartResult
        {
            SyncId = activeSyncId,
            TotalDownloadSize = overallSyncTotalDownloadSize
        };
    }

    private FileSyncProgress GetFileSyncProgressCore(string syncId)
    {
        FileSyncProgressRequestPayload payload = new()
        {
            SyncId = syncId
        };

        var response =
            SendRequest<FileSyncProgressRequestPayload, FileSyncProgressResponsePayload>("FILE_SYNC_PROGRESS_REQUEST", payload);

        ThrowIfResponseContainsError(response);

        FileSyncProgressResponsePayload progressPayload = response.Payload ?? new FileSyncProgressResponsePayload();

        return new FileSyncProgress
        {
            SyncId = string.IsNullOrWhiteSpace(progressPayload.SyncId)
                ? syncId
                : progressPayload.SyncId,
            FileName = progressPayload.FileName,
            TotalDownloaded = completedDownloadSizeBase + progressPayload.TotalDownloaded,
            IsCompleted = progressPayload.IsCompleted,
            ErrorMessage = progressPayload.ErrorMessage
        };
    }

    private FileSyncStartResult RecoverFileSyncState(Exception initialFailure, string failedOperation)
    {
        var diagnostics = FileSyncRecoveryDiagnostics.Create(initialFailure, failedOperation);

        // Up to three attempts, each probing about once a second until its 15 s window ends.
        // Connection and session failures retry within the window. An ApplicationException (a
        // rejected recovery response or an error reply) ends the attempt at once.
        // SessionRecoveryRequiredException derives from ApplicationException, so its catch must
        // stay above the ApplicationException catch.
        for (int attempt = 1; attempt <= FileSyncRecoveryAttemptCount; attempt++)
        {
            DateTime deadlineUtc = DateTime.UtcNow + FileSyncRecoveryWindow;

            while (DateTime.UtcNow < deadlineUtc)
            {
                try
                {
                    StartNonvisualResponsePayload recoveredSession =
                        SendStartNonvisualRequest(RecoveryConnectTimeoutMilliseconds);

                    ApplyRecoveredSession(recoveredSession);
                    // Passing false keeps the overall total and moves the base forward instead of
                    // resetting progress.
                    return StartFileSyncCore(false);
                }
                catch (CommunicationServiceUnavailableException exception)
                {
                    diagnostics.RecordFailure(attempt, "reconnecting to CommunicationService", exception);
                }
                catch (SessionRecoveryRequiredException exception)
                {
                    diagnostics.RecordFailure(attempt, "restoring a replacement session", exception);
                }
                catch (ApplicationException exception)
                {
                    diagnostics.RecordFailure(attempt, "restarting file synchronization", exception);
                    break;
                }

                // Reached only after a retryable failure; the break above skips the delay and goes
                // straight to the next attempt.
                Thread.Sleep(FileSyncRecoveryProbeDelay);
            }
        }

        // Every attempt failed; the thrown exception carries the whole recovery history.
        throw diagnostics.BuildFailureException();
    }

    private StartNonvisualResponsePayload SendStartNonvisualRequest(int connectionTimeoutMilliseconds)
    {
        StartNonvisualRequestPayload payload = new()
        {
            Args = startArgs,
            ClientType = "Win",
            RuntimeVersion = Environment.Version.ToString()
        };

        // Sent with a null session id because the old session is no longer valid, and with the
        // short recovery timeout.
        var response =
            SendRequest<StartNonvisualRequestPayload, StartNonvisualResponsePayload>(
                "START_NONVISUAL_REQUEST",
                null,
                payload,
                connectionTimeoutMilliseconds);

        ThrowIfResponseContainsError(response);
        return response.Payload;
    }

    private void ApplyRecoveredSession(StartNonvisualResponsePayload response)
    {
        // Each check throws ApplicationException, which ends the current recovery attempt. No
        // state is changed until every check has passed.
        if (response == null)
        {
            throw new ApplicationException("CommunicationService returned an empty recovery response.");
        }

        if (!string.Equals(response.Status, "OK", StringComparison.OrdinalIgnoreCase))
        {
            string recoveryMessage = string.IsNullOrWhiteSpace(response.Message)
                ? "CommunicationService could not restore the file synchronization session."
                : response.Message;

            throw new ApplicationException(recoveryMessage);
        }

        if (response.RequiresWinLoaderSwitch)
        {
            throw new ApplicationException(
                "CommunicationService recovery requested a different Win loader runtime. Automatic file synchronization recovery was cancelled.");
        }

        string recoveredClientVersion = response.ClientInfoResponse?.ClientVersion;

        // Skipped when no expected version was supplied. Otherwise a missing recovered version
        // counts as a mismatch; the comparison ignores case.
        if (!string.IsNullOrWhiteSpace(expectedClientVersion) &&
            !string.Equals(expectedClientVersion, recoveredClientVersion, StringComparison.OrdinalIgnoreCase))
        {
            throw new ApplicationException(
                $"CommunicationService recovery resolved a different client version ({recoveredClientVersion ?? "(unknown)"} instead of {expectedClientVersion}). Automatic file synchronization recovery was cancelled.");
        }

        if (string.IsNullOrWhiteSpace(response.SessionId))
        {
            throw new ApplicationException("CommunicationService recovery did not return a new session identifier.");
        }

        // The new id is stored before publishing it and notifying the callback. The server address
        // is kept if the response carries none.
        sessionId = response.SessionId;
        serverAddress = response.ServerAddress ?? serverAddress;
        SetCurrentSessionId(sessionId);
        recoveredSessionCallback?.Invoke(response);
    }

    private static void ThrowIfResponseContainsError<TPayload>(
        NamedPipeEnvelope<TPayload> response)
    {
        // A null response or one without an error counts as success; callers then deal with a null
        // payload themselves.
        if (response?.Error == null)
        {
            return;
        }

        // INVALID_SESSION becomes the recovery exception that StartFileSync and
        // GetFileSyncProgress catch. Other callers see it as a plain ApplicationException.
        if (string.Equals(response.Error.ErrorCode, "INVALID_SESSION", StringComparison.OrdinalIgnoreCase))
        {
            throw new SessionRecoveryRequiredException(response.Error.Message);
        }

        throw new ApplicationException(response.Error.Message);
    }

    private static ApplicationException BuildFileSyncRecoveryFailedException(FileSyncRecoveryDiagnostics diagnostics)
    {
        // The summary begins with a blank line and is appended straight onto the message. The last
        // recorded failure becomes the inner exception.
        string diagnosticSummary = diagnostics == null
            ? string.Empty
            : diagnostics.BuildSummary();

        return new ApplicationException(
            $"CommunicationService was interrupted during file synchronization and the session could not be restored automatically. Please restart TALTATIA Client.{diagnosticSummary}",
            diagnostics?.LastFailure);
    }

    private static void SetCurrentSessionId(string sessionId)
    {
        // Process-wide, so the value is shared by every proxy in the AppDomain; the last one to
        // write wins.
        AppDomain.CurrentDomain.SetData(CurrentSessionIdAppDomainKey, sessionId);
    }

    private sealed class SessionRecoveryRequiredException : ApplicationException
    {
        /// <summary>
        /// Supplies a default message when the server's error message is empty.
        /// </summary>
        public SessionRecoveryRequiredException(string message)
            : base(string.IsNullOrWhiteSpace(message) ? "CommunicationService session was lost." : message)
        {
        }

    }

    /// <summary>
    /// Collects the initial failure and each recovery failure in order, merging consecutive
    /// duplicates so a long probe loop yields a short history.
    /// </summary>
    private sealed class FileSyncRecoveryDiagnostics
    {
        private readonly string failedOperation;
        private readonly List<RecoveryFailureEntry> entries = [];

        private FileSyncRecoveryDiagnostics(Exception initialFailure, string failedOperation)
        {
            this.failedOperation = string.IsNullOrWhiteSpace(failedOperation)
                ? "processing file synchronization"
                : failedOperation;
            LastFailure = initialFailure;
            // The initial failure is stored as attempt 0, which BuildSummary prints without the
            // "attempt N failed while" prefix.
            RecordFailure(0, "initial failure while " + this.failedOperation, initialFailure);
        }

        public Exception LastFailure { get; private set; }

        public static FileSyncRecoveryDiagnostics Create(Exception initialFailure, string failedOperation)
        {
            return new FileSyncRecoveryDiagnostics(initialFailure, failedOperation);
        }

        public void RecordFailure(int attempt, string stage, Exception failure)
        {
            // A null failure leaves the previous LastFailure in place.
            LastFailure = failure ?? LastFailure;
            string message = string.IsNullOrWhiteSpace(failure?.Message)
                ? "(missing error message)"
                : failure.Message;
            string exceptionType = failure?.GetType().FullName ?? typeof(Exception).FullName;
            RecoveryFailureEntry previous = entries.Count == 0
                ? null
                : entries[entries.Count - 1];

            // Only the most recent entry is compared. For example, three timeouts in a row during
            // attempt 1 produce one entry with RepeatCount 3 rather than three entries.
            if (previous != null &&
                previous.Attempt == attempt &&
                string.Equals(previous.Stage, stage, StringComparison.Ordinal) &&
                string.Equals(previous.ExceptionType, exceptionType, StringComparison.Ordinal) &&
                string.Equals(previous.Message, message, StringComparison.Ordinal))
            {
                previous.RepeatCount++;
                previous.LastSeenUtc = DateTime.UtcNow;
                return;
            }

            entries.Add(new RecoveryFailureEntry
            {
                Attempt = attempt,
                Stage = string.IsNullOrWhiteSpace(stage) ? "recovery" : stage,
                ExceptionType = exceptionType,
                Message = message,
                FirstSeenUtc = DateTime.UtcNow,
                LastSeenUtc = DateTime.UtcNow,
                RepeatCount = 1
            });
        }

        public ApplicationException BuildFailureException()
        {
            return BuildFileSyncRecoveryFailedException(this);
        }

        public string BuildSummary()
        {
            if (entries.Count == 0)
            {
                return string.Empty;
            }

            StringBuilder builder = new();
            builder.Append("\r\n\r\nRecovery history:");

            for (int index = 0; index < entries.Count; index++)
            {
                RecoveryFailureEntry entry = entries[index];
                builder.Append("\r\n");
                builder.Append(index + 1);
                builder.Append(". ");

                // Entries from attempt 0 print their stage text alone.
                if (entry.Attempt <= 0)
                {
                    builder.Append(entry.Stage);
                }
                else
                {
                    builder.Append("attempt ");
                    builder.Append(entry.Attempt);
                    builder.Append(" failed while ");
                    builder.Append(entry.Stage);
                }

                builder.Append(": ");
                builder.Append(entry.Message);

                if (entry.RepeatCount > 1)
                {
                    builder.Append(" (repeated ");
                    builder.Append(entry.RepeatCount);
                    builder.Append("x over ");
                    // The time between the first and last occurrence of a repeated failure, in
                    // seconds with one decimal.
                    builder.Append((entry.LastSeenUtc - entry.FirstSeenUtc).TotalSeconds.ToString("0.0"));
                    builder.Append(" s)");
                }
            }

            return builder.ToString();
        }
    }

    /// <summary>
    /// One line of the recovery history. RepeatCount and the two timestamps record how often, and
    /// over what span, an identical failure recurred.
    /// </summary>
    private sealed class RecoveryFailureEntry
    {
        public int Attempt { get; set; }
        public string Stage { get; set; }
        public string ExceptionType { get; set; }
        public string Message { get; set; }
        public DateTime FirstSeenUtc { get; set; }
        public DateTime LastSeenUtc { get; set; }
        public int RepeatCount { get; set; }
    }
}
