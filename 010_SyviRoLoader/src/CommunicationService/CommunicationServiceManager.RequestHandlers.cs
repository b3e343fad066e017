using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
#if WINDOWS
using System.Windows.Threading;
#endif
using SyviRo.Loader.CommunicationCore;
using SyviRo.Loader.CommunicationCore.LoaderCore;
using SyviRo.Loader.CommunicationCore.NamedPipes;
using SyviRo.Loader.CommunicationCore.Tcp.Shared;
using WindowsLog = SyviRo.Loader.CommunicationCore.WindowsLog;
using Logger = SyviRo.Loader.CommunicationCore.Tcp.Shared.TaltatiaTcpShared;

namespace SyviRo.Loader.CommunicationService;

public partial class CommunicationServiceManager
{
    /// <summary>
    /// Records the downloaded file's MD5 against its normalised relative path. This does nothing
    /// when any input is null, the MD5 is blank, or the path normalises to nothing.
    /// </summary>
    private void UpdateChecksumAfterDownload(
        ServiceSession session,
        DownloadFileRequestPayload payload,
        DownloadFileResult downloadResult)
    {
        if (session == null || payload == null || downloadResult == null)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(downloadResult.Md5))
        {
            return;
        }

        var fileRelativePath = NormalizeClientChecksumPath(payload.FileRelativePath);
        if (string.IsNullOrWhiteSpace(fileRelativePath))
        {
            return;
        }

        // The live session's checksum file, keyed by lowercase client version, is used first. The
        // shared manager is the fallback when the session has none.
        if (TryUpdateSessionChecksumFile(session, fileRelativePath, downloadResult.Md5))
        {
            return;
        }

        if (!TryResolveChecksumBasePath(session, payload.FilePathName, payload.FilePath, out var checksumBasePath))
        {
            return;
        }

        // The acquired checksum file must always be released, so the release sits in finally and
        // also runs if SetFileCrc throws.
        var checksumFile = _sharedChecksumFileManager.Acquire(
            checksumBasePath!,
            null,
            onClient: true,
            readOnly: false);
        try
        {
            checksumFile.SetFileCrc(fileRelativePath, downloadResult.Md5);
        }
        finally
        {
            _sharedChecksumFileManager.Release(checksumFile);
        }
    }

    /// <summary>
    /// Converts forward slashes to backslashes, strips leading separators, and drops a leading
    /// "Client\" folder. For example, "/Client/bin/a.dll" becomes "bin\a.dll" and "Client\x.txt"
    /// becomes "x.txt". Returns null for blank input.
    /// </summary>
    private static string? NormalizeClientChecksumPath(string? fileRelativePath)
    {
        if (string.IsNullOrWhiteSpace(fileRelativePath))
        {
            return null;
        }

        var normalized = fileRelativePath!
            .Replace('/', '\\')
            .TrimStart('\\');
        // The match requires the trailing backslash, so "ClientData\a" keeps its first part.
        if (normalized.StartsWith("Client\\", StringComparison.OrdinalIgnoreCase))
        {
            normalized = VendorDetection.RemoveFirstPathPart(normalized);
        }
        return normalized;
    }

    private static bool TryUpdateSessionChecksumFile(
        ServiceSession session,
        string fileRelativePath,
        string md5)
    {
        if (session?.FileSyncState?.ChecksumFiles == null)
        {
            return false;
        }

        var clientVersion = session.FileSyncState.ClientVersion;
        if (string.IsNullOrWhiteSpace(clientVersion))
        {
            return false;
        }

        var key = clientVersion!.ToLowerInvariant();
        if (session.FileSyncState.ChecksumFiles.TryGetValue(key, out var checksumFile))
        {
            checksumFile.SetFileCrc(fileRelativePath, md5);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Tries sources in priority order. First it uses the client binary root combined with the
    /// session's client version. Next it uses the FilePath folder as given. Last it uses the
    /// directory part of FilePathName. It fails only when none yields a non-blank path.
    /// </summary>
    private static bool TryResolveChecksumBasePath(
        ServiceSession session,
        string? filePathName,
        string? filePath,
        out string? checksumBasePath)
    {
        checksumBasePath = null;
        var clientVersion = session?.ClientInfoResponse?.ClientVersion;
        if (!string.IsNullOrWhiteSpace(clientVersion))
        {
            var clientRoot = ClientHelper.GetClientBinaryRootFolderPath();
            if (!string.IsNullOrWhiteSpace(clientRoot))
            {
                checksumBasePath = System.IO.Path.Combine(clientRoot, clientVersion!);
                return true;
            }
        }

        if (!string.IsNullOrWhiteSpace(filePath))
        {
            checksumBasePath = filePath;
            return true;
        }

        if (!string.IsNullOrWhiteSpace(filePathName))
        {
            // GetDirectoryName returns null for a root or a bare file name, so that case counts as
            // failure.
            checksumBasePath = System.IO.Path.GetDirectoryName(filePathName);
            return !string.IsNullOrWhiteSpace(checksumBasePath);
        }

        return false;
    }

    private async Task HandleStartFileSyncRequest(
        NamedPipeServerStream pipeServer,
        NamedPipeEnvelope<JsonElement> envelope)
    {
        var requestId = Guid.NewGuid().ToString("N");
        var stopwatch = Stopwatch.StartNew();
        if (!TryGetAuthorizedSession(pipeServer, envelope.SessionId!, out var session, out var errorCode, out var errorMessage))
        {
            Logger.Info(
                $"START_FILE_SYNC request rejected requestId={requestId} sessionId={envelope.SessionId ?? "<null>"} error={errorCode ?? "<null>"} reason={(errorMessage ?? "<null>")}");
            await SendErrorResponse(pipeServer, envelope, errorCode!, errorMessage!);
            return;
        }

        // The scope is entered before Touch and disposed at method end, so it covers the whole
        // request, including the response write.
        using var requestScope = session!.EnterRequestScope();
        session.Touch();
        FileSyncStartResult? start = null;
        try
        {
            start = StartFileSync(session);
        }
        catch (OutOfMemoryException exception)
        {
            var message = HandleOutOfMemory("přípravě synchronizace souborů", exception);
            Logger.Info(
                $"START_FILE_SYNC request finished requestId={requestId} session={session.SessionId} processedFiles=0 totalDelete={session.FileSyncState?.TotalDeleteSize ?? 0} totalDownload={session.FileSyncState?.TotalDownloadSize ?? 0} totalBackup={session.FileSyncState?.TotalBackupSize ?? 0} outcome=OUT_OF_MEMORY durationMs={(long)stopwatch.Elapsed.TotalMilliseconds}");
            await SendErrorResponse(pipeServer, envelope, "OUT_OF_MEMORY", message);
            return;
        }
        catch (Exception exception)
        {
            Logger.Info(
                $"START_FILE_SYNC request failed requestId={requestId} session={session.SessionId} outcome=FILE_SYNC_ERROR durationMs={(long)stopwatch.Elapsed.TotalMilliseconds} error={exception.Message}");
            await SendErrorResponse(pipeServer, envelope, "FILE_SYNC_ERROR", exception.Message);
            return;
        }
        // A null start result is still answered as success, with a null SyncId and zero size.
        var payload = new StartFileSyncResponsePayload
        {
            SyncId = start?.SyncId,
            TotalDownloadSize = start?.TotalDownloadSize ?? 0
        };
        session.Touch();
        TouchUsageOnDownload(session);
        var responseEnvelope = CreateResponseEnvelope(envelope, "START_FILE_SYNC_RESPONSE", payload);
        Logger.Info(
            $"START_FILE_SYNC request finished requestId={requestId} session={session.SessionId} processedFiles=0 totalDelete={session.FileSyncState?.TotalDeleteSize ?? 0} totalDownload={session.FileSyncState?.TotalDownloadSize ?? 0} totalBackup={session.FileSyncState?.TotalBackupSize ?? 0} outcome=OK durationMs={(long)stopwatch.Elapsed.TotalMilliseconds}");
        await NamedPipeFraming.WriteAsync(pipeServer, responseEnvelope, CancellationToken.None);
    }

    private async Task HandleFileSyncProgressRequest(
        NamedPipeServerStream pipeServer,
        NamedPipeEnvelope<JsonElement> envelope)
    {
        var requestId = Guid.NewGuid().ToString("N");
        var stopwatch = Stopwatch.StartNew();
        if (!TryGetAuthorizedSession(pipeServer, envelope.SessionId!, out var session, out var errorCode, out var errorMessage))
        {
            Logger.Info(
                $"FILE_SYNC_PROGRESS request rejected requestId={requestId} sessionId={envelope.SessionId ?? "<null>"} syncId=<null> error={errorCode ?? "<null>"} reason={(errorMessage ?? "<null>")}");
            await SendErrorResponse(pipeServer, envelope, errorCode!, errorMessage!);
            return;
        }

        using var requestScope = session!.EnterRequestScope();
        var payload = DeserializePayload<FileSyncProgressRequestPayload>(envelope.Payload);
        if (payload == null || string.IsNullOrEmpty(payload.SyncId))
        {
            Logger.Info(
                $"FILE_SYNC_PROGRESS request rejected requestId={requestId} session={session.SessionId} syncId=<null> error=INVALID_PAYLOAD reason=FileSync payload missing.");
            await SendErrorResponse(pipeServer, envelope, "INVALID_PAYLOAD", "FileSync payload missing.");
            return;
        }

        FileSyncProgress? progress = null;
        try
        {
            // When a download queue exists, the progress read waits its turn at User priority.
            // Without a queue, it runs inline.
            if (_downloadQueue != null)
            {
                progress = await _downloadQueue.EnqueueAsync(
                    DownloadPriority.User,
                    _ => GetFileSyncProgress(session, payload.SyncId!),
                    "File sync");
            }
            else
            {
                progress = GetFileSyncProgress(session, payload.SyncId!);
            }
        }
        catch (OutOfMemoryException exception)
        {
            var message = HandleOutOfMemory("synchronizaci souborů", exception);
            progress = new FileSyncProgress
            {
                SyncId = payload.SyncId,
                IsCompleted = true,
                ErrorMessage = message
            };
        }
        catch (Exception exception)
        {
            progress = new FileSyncProgress
            {
                SyncId = payload.SyncId,
                IsCompleted = true,
                ErrorMessage = exception.Message
            };
        }
        var responsePayload = new FileSyncProgressResponsePayload
        {
            SyncId = progress?.SyncId,
            FileName = progress?.FileName,
            TotalDownloaded = progress?.TotalDownloaded ?? 0,
            IsCompleted = progress?.IsCompleted ?? true,
            ErrorMessage = progress?.ErrorMessage
        };
        session.Touch();
        var responseEnvelope = CreateResponseEnvelope(envelope, "FILE_SYNC_PROGRESS_RESPONSE", responsePayload);
        Logger.Info(
            $"FILE_SYNC_PROGRESS request finished requestId={requestId} session={session.SessionId} syncId={(progress?.SyncId ?? payload.SyncId ?? "<null>")} processedFiles=0 totalDelete={session.FileSyncState?.TotalDeleteSize ?? 0} totalDownload={session.FileSyncState?.TotalDownloadSize ?? 0} totalBackup={session.FileSyncState?.TotalBackupSize ?? 0} outcome=OK durationMs={(long)stopwatch.Elapsed.TotalMilliseconds}");
        await NamedPipeFraming.WriteAsync(pipeServer, responseEnvelope, CancellationToken.None);
    }

    private async Task HandleDisconnect(
        NamedPipeServerStream pipeServer,
        NamedPipeEnvelope<JsonElement> envelope)
    {
        var payload = DeserializePayload<DisconnectPayload>(envelope.Payload);
        OptionalProcessLog.WriteCommunicationService(
            $"pipe disconnect session={envelope.SessionId ?? string.Empty} reason={payload?.Reason ?? string.Empty}");
        // A disconnect without a session id is simply acknowledged. With an id, the caller must
        // own the session before it is removed.
        if (!string.IsNullOrEmpty(envelope.SessionId))
        {
            if (!TryGetAuthorizedSession(pipeServer, envelope.SessionId!, out var session, out var errorCode, out var errorMessage))
            {
                await SendErrorResponse(pipeServer, envelope, errorCode!, errorMessage!);
                return;
            }
            // TryRemove makes the teardown run once, even if two disconnects race for the same
            // session.
            if (_sessions.TryRemove(session!.SessionId, out var removedSession))
            {
                // Usage is marked inactive only when no other live session shares the same usage
                // record.
                if (!HasAnyActiveSessionForUsage(removedSession, session.SessionId))
                {
                    MarkUsageInactive(removedSession);
                }
                MarkVendorUsageInactive(removedSession, session.SessionId);
                removedSession.Close(notifyServer: true);
            }
        }
        var responseEnvelope = CreateResponseEnvelope(envelope, "DISCONNECT", new DisconnectPayload());
        await NamedPipeFraming.WriteAsync(pipeServer, responseEnvelope, CancellationToken.None);
    }

    private async Task HandleHeartbeat(
        NamedPipeServerStream pipeServer,
        NamedPipeEnvelope<JsonElement> envelope)
    {
        if (!TryGetAuthorizedSession(pipeServer, envelope.SessionId!, out var session, out var errorCode, out var errorMessage))
        {
            await SendErrorResponse(pipeServer, envelope, errorCode!, errorMessage!);
            return;
        }

        using var requestScope = session!.EnterRequestScope();
        session.Touch();
        TouchUsageOnHeartbeat(session);
        var payload = new HeartbeatPayload { Status = "OK" };
        var responseEnvelope = CreateResponseEnvelope(envelope, "HEARTBEAT", payload);
        await NamedPipeFraming.WriteAsync(pipeServer, responseEnvelope, CancellationToken.None);
    }

    private async Task SendErrorResponse(
        NamedPipeServerStream pipeServer,
        NamedPipeEnvelope<JsonElement> envelope,
        string errorCode,
        string message)
    {
        // Error replies echo the request's message type with an empty DisconnectPayload body. The
        // client must tell them apart by the Error field.
        var errorEnvelope = CreateResponseEnvelope(envelope, envelope.MessageType, new DisconnectPayload());
        errorEnvelope.Error = new NamedPipeError
        {
            ErrorCode = errorCode,
            Message = message
        };
        await NamedPipeFraming.WriteAsync(pipeServer, errorEnvelope, CancellationToken.None);
    }

    /// <summary>
    /// Shows the user a warning, at most once per five-minute key "OutOfMemory", writes the message
    /// with the exception to the Windows log as event 1207, and returns the same text for the
    /// client.
    /// </summary>
    private static string HandleOutOfMemory(string context, OutOfMemoryException exception)
    {
        var message = $"Nedostatek paměti při {context}. Zavřete některé aplikace a zkuste to znovu.";
        UserNotification.TryShowWarning(
            "DalroTec",
            message,
            "OutOfMemory",
            TimeSpan.FromMinutes(5));
        WindowsLog.WriteLoaderWindowsApplicationLog(
            message + "\r\n\r\n" + exception,
            WindowsLog.LogType.LoaderError,
            1207);
        return message;
    }

    private static string BuildStartNonvisualErrorMessage(
        string? message,
        string[]? args,
        string? requestedRuntimeLabel,
        string? effectiveRuntimeLabel,
        ServerAddress? serverAddress,
        StartNonvisualResult? result,
        string? errorCode = null)
    {
        var baseMessage = string.IsNullOrWhiteSpace(message) ? "Loader startup failed." : message.Trim();
        // A message that already carries a startup context is returned unchanged, so the context
        // is not appended twice.
        if (baseMessage.IndexOf("Startup context:", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return baseMessage;
        }

        List<string> contextParts = new();
        var serverDescription = DescribeServer(serverAddress);
        // The resolved server is preferred. The hint taken from the arguments is used only when no
        // server description exists.
        if (!string.IsNullOrWhiteSpace(serverDescription))
        {
            contextParts.Add("server=" + serverDescription);
        }
        else
        {
            var requestedServerHint = TryExtractRequestedServerHint(args);
            if (!string.IsNullOrWhiteSpace(requestedServerHint))
            {
                contextParts.Add("requested server=" + requestedServerHint);
            }
        }

        // Both runtimes are listed only when they differ. Otherwise one runtime is shown,
        // preferring the effective one.
        if (!string.IsNullOrWhiteSpace(requestedRuntimeLabel) &&
            !string.IsNullOrWhiteSpace(effectiveRuntimeLabel) &&
            !string.Equals(requestedRuntimeLabel, effectiveRuntimeLabel, StringComparison.OrdinalIgnoreCase))
        {
            contextParts.Add("requested runtime=" + requestedRuntimeLabel);
            contextParts.Add("server runtime=" + effectiveRuntimeLabel);
        }
        else if (!string.IsNullOrWhiteSpace(effectiveRuntimeLabel))
        {
            contextParts.Add("runtime=" + effectiveRuntimeLabel);
        }
        else if (!string.IsNullOrWhiteSpace(requestedRuntimeLabel))
        {
            contextParts.Add("runtime=" + requestedRuntimeLabel);
        }

        if (!string.IsNullOrWhiteSpace(result?.CommLoaderVersion))
        {
            contextParts.Add("communication core=" + result!.CommLoaderVersion);
        }

        if (!string.IsNullOrWhiteSpace(result?.ClientInfoResponse?.ClientVersion))
        {
            contextParts.Add("client=" + result!.ClientInfoResponse!.ClientVersion);
        }

        if (!string.IsNullOrWhiteSpace(errorCode))
        {
            contextParts.Add("service error=" + errorCode);
        }

        if (contextParts.Count == 0)
        {
            return baseMessage;
        }

        return $"{baseMessage}\r\n\r\nStartup context: {string.Join(", ", contextParts)}.";
    }

    private static string? TryExtractRequestedServerHint(string[]? args)
    {
        if (args == null || args.Length == 0)
        {
            return null;
        }

        var remainingArgs = string.Join(" ", args.Where(arg => !string.IsNullOrWhiteSpace(arg)));
        if (string.IsNullOrWhiteSpace(remainingArgs))
        {
            return null;
        }

        // The SA directive wins over APP_SERVER_FILTER. The filter is shown with its key, so a
        // reader can tell which source was used.
        var requestedServer = NormalizeRequestedServerHint(
            ClientHelper.GetDirective(remainingArgs, "SA", StringComparison.Ordinal));
        if (!string.IsNullOrWhiteSpace(requestedServer))
        {
            return requestedServer;
        }

        var appServerFilter = ClientHelper.PBTrim(
            ClientHelper.GetDirective(remainingArgs, "APP_SERVER_FILTER", StringComparison.Ordinal));
        return string.IsNullOrWhiteSpace(appServerFilter)
            ? null
            : "APP_SERVER_FILTER=" + appServerFilter;
    }

    private static string? NormalizeRequestedServerHint(string? requestedServer)
    {
        var normalized = ClientHelper.PBTrim(requestedServer);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return null;
        }

        // Only "KRC:" values are decrypted. Any failure, including an empty result, falls back to
        // the raw value rather than hiding the hint.
        if (!normalized.StartsWith("KRC:", StringComparison.OrdinalIgnoreCase))
        {
            return normalized;
        }

        try
        {
            var decrypted = ClientHelper.TryKrcDecript(normalized);
            return string.IsNullOrWhiteSpace(decrypted)
                ? normalized
                : decrypted;
        }
        catch (FormatException)
        {
            return normalized;
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            return normalized;
        }
    }

    /// <summary>
    /// Copies the protocol version, request id and session id from the request, so the client can
    /// match the reply. The timestamp is fresh, in round-trip "o" format.
    /// </summary>
    private static NamedPipeEnvelope<TPayload> CreateResponseEnvelope<TPayload>(
        NamedPipeEnvelope<JsonElement> request,
        string messageType,
        TPayload payload)
    {
        return new NamedPipeEnvelope<TPayload>
        {
            ProtocolVersion = request.ProtocolVersion,
            MessageType = messageType,
            RequestId = request.RequestId,
            SessionId = request.SessionId,
            TimestampUtc = DateTime.UtcNow.ToString("o"),
            Payload = payload
        };
    }

    private bool TryGetSession(string sessionId, out ServiceSession session)
    {
        session = null!;
        // A null or empty id fails here, before the dictionary lookup.
        if (string.IsNullOrEmpty(sessionId))
        {
            return false;
        }
        return _sessions.TryGetValue(sessionId, out session!);
    }

    /// <summary>
    /// Every handler gates on this. On success, session is set and both error outputs stay null. On
    /// failure, session is null and errorCode and errorMessage are both set, which lets callers
    /// pass them on with the null-forgiving operator.
    /// </summary>
    private bool TryGetAuthorizedSession(
        NamedPipeServerStream pipeServer,
        string sessionId,
        out ServiceSession? session,
        out string? errorCode,
        out string? errorMessage)
    {
        session = null;
        errorCode = null;
        errorMessage = null;

        if (!TryGetSession(sessionId, out var candidate))
        {
            errorCode = "INVALID_SESSION";
            errorMessage = "Session not found.";
            return false;
        }

        // Session lookup runs before the identity check, so an unknown id reports INVALID_SESSION
        // even when the caller cannot be identified.
        var callerSid = TryGetPipeClientUserSid(pipeServer);
        if (string.IsNullOrWhiteSpace(callerSid))
        {
            errorCode = "UNAUTHORIZED_CALLER";
            errorMessage = "Unable to resolve caller identity.";
            return false;
        }

        // A session answers only to the Windows user who owns it. Any other caller is refused and
        // the mismatch is logged with both SIDs.
        if (!CommunicationServiceSecurityGuards.IsSessionOwner(candidate.OwnerUserSid, callerSid))
        {
            errorCode = "SESSION_ACCESS_DENIED";
            errorMessage = "Session belongs to a different Windows user.";
            TaltatiaTcpShared.Fail("Session access denied: session={0} ownerSid={1} callerSid={2}",
                candidate.SessionId,
                candidate.OwnerUserSid,
                callerSid);
            return false;
        }

        session = candidate;
        return true;
    }

    private static string? TryGetPipeClientUserSid(NamedPipeServerStream pipeServer)
    {
        if (pipeServer == null || !pipeServer.IsConnected)
        {
            return null;
        }

        string? callerSid = null;
        try
        {
            // The SID is read while impersonating the pipe client, so it names the connected
            // caller, not the service account. It stays null if impersonation throws.
            pipeServer.RunAsClient(new PipeStreamImpersonationWorker(() =>
            {
                callerSid = CommunicationServiceSecurityGuards.TryGetCurrentUserSid();
            }));
        }
        catch (Exception exception)
        {
            TaltatiaTcpShared.Fail("Failed to resolve named-pipe caller SID: {0}", exception);
        }

        return callerSid;
    }

    private bool TryValidateDownloadRequestPaths(
        ServiceSession session,
        DownloadFileRequestPayload payload,
        out string? error)
    {
        error = null;
        if (session == null || payload == null)
        {
            error = "Invalid download session state.";
            return false;
        }

        var allowedRoots = BuildAllowedDownloadRoots(session);
        if (CommunicationServiceSecurityGuards.AreDownloadPathsAllowed(
                payload.FilePath,
                payload.FilePathName,
                allowedRoots))
        {
            return true;
        }

        error = $"Download destination is outside allowed roots. FilePath='{payload.FilePath}', FilePathName='{payload.FilePathName}'.";
        return false;
    }

    private List<string> BuildAllowedDownloadRoots(ServiceSession session)
    {
        // The set compares case-insensitively, so the same folder returned by two getters with
        // different casing is kept only once.
        var roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        AddSecurityRoot(roots, ClientHelper.GetClientBinaryRootFolderPath());
        AddSecurityRoot(roots, ClientHelper.GetSharedFolderPathClient(false));
        AddSecurityRoot(roots, ClientHelper.GetSharedFolderPathVendors(false));
        AddSecurityRoot(roots, ClientHelper.GetSharedFolderPathVisLoader(false));
        AddSecurityRoot(roots, ClientHelper.GetSharedFolderPathCommunication(false));
        AddSecurityRoot(roots, ClientHelper.GetSharedFolderPathCommunicationService(false));
        AddSecurityRoot(roots, ClientHelper.GetCommonFolderPath(false));
        return roots.ToList();
    }

    private static void AddSecurityRoot(ISet<string> roots, string? path)
    {
        if (roots == null || string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        try
        {
            // Resolves the root to an absolute path and drops any trailing separator, so "C:\x\"
            // and "C:\x" count as one entry in the case-insensitive set.
            var fullPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (!string.IsNullOrWhiteSpace(fullPath))
            {
                roots.Add(fullPath);
            }
        }
        catch
        {
            // Invalid roots simply cannot be used for the path guard.
        }
    }

    private static void UpdateProxyInfo(ServiceSession session, LoaderCommData? responseData)
    {
        if (session == null)
        {
            return;
        }

        var proxyInfo = responseData?.ProxyInfo;
        // An invalid or missing proxy never overwrites proxy info already stored on the session.
        if (proxyInfo == null || !proxyInfo.IsValid)
        {
            return;
        }
        session.ProxyInfo = proxyInfo;
    }

    /// <summary>
    /// Builds a single argument of the form "host:port@alias". A port of zero or less is omitted,
    /// and either part may be missing. For example, host "srv", port 5000 and alias "A" give
    /// "srv:5000@A". Returns an empty array if both parts are blank.
    /// </summary>
    private string[] BuildPeriodicUpdateArgs(UsageRecord? record)
    {
        if (record == null)
        {
            return Array.Empty<string>();
        }

        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(record.Host))
        {
            var serverValue = record.Host;
            if (record.Port > 0)
            {
                serverValue = $"{record.Host}:{record.Port}";
            }
            parts.Add(serverValue);
        }
        if (!string.IsNullOrWhiteSpace(record.Alias))
        {
            parts.Add(record.Alias);
        }

        if (parts.Count == 0)
        {
            return Array.Empty<string>();
        }

        var server = string.Join("@", parts);
        return new[] { server };
    }

    private bool TrySelfUpdate(CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            return false;
        }

        // Updating is skipped while any client work or session is alive. The loop below checks
        // sessions again between servers, because a client may connect during a download.
        if (HasActiveClientWork() || HasActiveSessions())
        {
            return false;
        }

        // Works as a try-lock. Exchange returns the old value, so only the caller that moves the
        // flag from 0 to 1 goes on. The finally block always resets it to 0, whichever way the
        // method exits.
        if (Interlocked.Exchange(ref _selfUpdateInProgress, 1) == 1)
        {
            return false;
        }

        try
        {
            if (ShouldSkipSelfUpdate())
            {
                return false;
            }

            // Postpones the update while a helper from an earlier switch may still be running, so
            // two switches never overlap.
            if (IsServiceUpdateHelperPossiblyRunning())
            {
                TaltatiaTcpShared.Info("Self-update postponed, helper of the previous switch may still run.");
                return false;
            }

            if (!TryGetCurrentServiceInfo(out var currentVersion, out _, out var installRootPath, out var runtimeFolder))
                return false;

            var failedServiceVersions = LoadFailedServiceVersions();
            // A newer version already present locally is preferred. When the switch succeeds,
            // nothing is downloaded.
            if (TrySwitchToHighestLocalServiceVersion(currentVersion, failedServiceVersions, runtimeFolder))
                return true;

            if (!EnsureDiskSpaceForPeriodicUpdate())
                return false;

            IReadOnlyList<UsageRecord> records = _usageStore.LoadAll();
            List<UsageRecord> periodicUpdateCandidates = GetServersForPeriodicUpdate(records);
            if (periodicUpdateCandidates.Count == 0)
                return false;

            List<string> installedServiceVersions = GetInstalledServiceVersionStrings(currentVersion);
            System.Version? highestDownloadedServiceVersion = null;
            // Every candidate server is tried and the highest successful download is kept. A
            // failed server does not stop the loop.
            foreach (UsageRecord record in periodicUpdateCandidates)
            {
                if (cancellationToken.IsCancellationRequested || HasActiveSessions())
                {
                    return false;
                }

                if (TryDownloadServiceUpdateFromServer(
                        record,
                        installedServiceVersions,
                        installRootPath,
                        failedServiceVersions,
                        out var downloadedServiceVersion))
                {
                    if (downloadedServiceVersion != null &&
                        (highestDownloadedServiceVersion == null || downloadedServiceVersion > highestDownloadedServiceVersion))
                    {
                        highestDownloadedServiceVersion = downloadedServiceVersion;
                    }
                }
            }

            // The switch happens only if some server gave a version strictly newer than the
            // running one. For example, with current 2.3 and downloads 2.1 and 2.4, the switch
            // goes to 2.4. With only 2.3, nothing happens.
            if (highestDownloadedServiceVersion == null || highestDownloadedServiceVersion <= currentVersion)
            {
                return false;
            }

            var targetRuntimeFolder = GetServiceVersionFolder(highestDownloadedServiceVersion);
            return TrySwitchToServiceVersion(highestDownloadedServiceVersion, targetRuntimeFolder, runtimeFolder);
        }
        catch (Exception exception)
        {
            TaltatiaTcpShared.Fail("Self-update failed: {0}", exception);
            WindowsLog.WriteLoaderWindowsApplicationLog(
                "CommunicationService self-update failed.\r\n\r\n" + exception,
                WindowsLog.LogType.LoaderError,
                1205);
            return false;
        }
        finally
        {
            Interlocked.Exchange(ref _selfUpdateInProgress, 0);
        }
    }

    private bool TrySwitchToPreparedLocalServiceVersion(CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            return false;
        }

        if (HasActiveClientWork() || HasActiveSessions())
        {
            return false;
        }

        // This method shares the same flag as TrySelfUpdate, so a local switch and a remote update
        // can never overlap.
        if (Interlocked.Exchange(ref _selfUpdateInProgress, 1) == 1)
        {
            return false;
        }

        try
        {
            if (ShouldSkipSelfUpdate())
            {
                return false;
            }

            if (IsServiceUpdateHelperPossiblyRunning())
            {
                TaltatiaTcpShared.Info("Prepared local self-update postponed, helper of the previous switch may still run.");
                return false;
            }

            if (!TryGetCurrentServiceInfo(out var currentVersion, out _, out _, out var runtimeFolder))
            {
                return false;
            }

            HashSet<string> failedServiceVersions = LoadFailedServiceVersions();
            return TrySwitchToHighestLocalServiceVersion(currentVersion, failedServiceVersions, runtimeFolder);
        }
        catch (Exception exception)
        {
            TaltatiaTcpShared.Fail("Prepared local self-update check failed: {0}", exception);
            WindowsLog.WriteLoaderWindowsApplicationLog(
                "CommunicationService prepared local self-update check failed.\r\n\r\n" + exception,
                WindowsLog.LogType.LoaderError,
                1205);
            return false;
        }
        finally
        {
            Interlocked.Exchange(ref _selfUpdateInProgress, 0);
        }
    }

    private bool HasActiveSessions()
    {
        return !_sessions.IsEmpty;
    }

    private bool ShouldSkipSelfUpdate()
    {
        // Interactive runs, such as from a console, never self-update.
        if (Environment.UserInteractive)
        {
            TaltatiaTcpShared.Info("Self-update skipped in interactive mode.");
            return true;
        }

        return false;
    }
}
