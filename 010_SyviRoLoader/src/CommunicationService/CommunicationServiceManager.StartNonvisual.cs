/*
 * Handles one request read from a named pipe: it checks the protocol version, dispatches on
 * message type, and implements the start-nonvisual request end to end. That request resolves the
 * caller's SID and user folder while impersonating the pipe client, runs the communication core,
 * asks the server for its runtime and picks the Win loader runtime the client should use. On
 * success it registers a session in _sessions, and it answers with one framed reply. Two
 * background loops, session cleanup and periodic update, run until cancelled. Both the update and
 * the root link refresh back off while _activeClientRequests is above zero.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using SyviRo.Loader.CommunicationCore;
using SyviRo.Loader.CommunicationCore.LoaderCore;
using SyviRo.Loader.CommunicationCore.NamedPipes;
using SyviRo.Loader.CommunicationCore.Tcp.Shared;
using SyviRo.Loader.CommunicationCore.Utils;

namespace SyviRo.Loader.CommunicationService
{
    public partial class CommunicationServiceManager
    {
        /// <summary>
        /// Handles a single envelope per call. Nothing follows the switch, so the return in the
        /// DISCONNECT and HEARTBEAT cases has the same effect as break; any further reads on the
        /// pipe are up to the caller.
        /// </summary>
        private async Task ProcessClientRequestV2(NamedPipeServerStream pipeServer, NamedPipeEnvelope<JsonElement> firstEnvelope, CancellationToken cancellationToken)
        {
            // A null envelope, a dropped pipe or a cancelled token ends handling silently, with no
            // error response written.
            if (firstEnvelope == null || !pipeServer.IsConnected || cancellationToken.IsCancellationRequested)
            {
                return;
            }

            // The version is checked before the message type, so an unsupported client gets
            // UNSUPPORTED_PROTOCOL_VERSION even for an otherwise valid message; the rejection text
            // is both logged and sent back.
            if (!NamedPipeProtocolVersionPolicy.IsSupported(firstEnvelope.ProtocolVersion))
            {
                var rejectionMessage = NamedPipeProtocolVersionPolicy.GetRejectionMessage(firstEnvelope.ProtocolVersion);
                TaltatiaTcpShared.Fail("Named pipe protocol version rejected: client sent {0}, {1}", firstEnvelope.ProtocolVersion, rejectionMessage);
                await SendErrorResponse(pipeServer, firstEnvelope, "UNSUPPORTED_PROTOCOL_VERSION", rejectionMessage);
                return;
            }

            switch (firstEnvelope.MessageType)
            {
                // HELLO is only logged; this method writes no reply for it.
                case "HELLO":
                    TaltatiaTcpShared.Info("Named pipe HELLO received");
                    break;
                case "START_NONVISUAL_REQUEST":
                    await HandleStartNonvisualRequest(pipeServer, firstEnvelope);
                    break;
                case "COMM_REQUEST":
                    await HandleCommRequest(pipeServer, firstEnvelope);
                    break;
                case "DOWNLOAD_FILE_REQUEST":
                    await HandleDownloadFileRequest(pipeServer, firstEnvelope);
                    break;
                case "START_FILE_SYNC_REQUEST":
                    await HandleStartFileSyncRequest(pipeServer, firstEnvelope);
                    break;
                case "FILE_SYNC_PROGRESS_REQUEST":
                    await HandleFileSyncProgressRequest(pipeServer, firstEnvelope);
                    break;
                case "DISCONNECT":
                    await HandleDisconnect(pipeServer, firstEnvelope);
                    return;
                case "HEARTBEAT":
                    await HandleHeartbeat(pipeServer, firstEnvelope);
                    return;
                // Unrecognised types get an UNKNOWN_MESSAGE error that echoes the type that was
                // received.
                default:
                    await SendErrorResponse(pipeServer, firstEnvelope, "UNKNOWN_MESSAGE", "Unknown message type: " + firstEnvelope.MessageType);
                    break;
            }
        }

        /// <summary>
        /// Each return path writes exactly one reply: either an error via SendErrorResponse or a
        /// START_NONVISUAL_RESPONSE. The response carries a new session id even when the start
        /// itself failed and the status inside it is ERROR.
        /// </summary>
        private async Task HandleStartNonvisualRequest(NamedPipeServerStream pipeServer, NamedPipeEnvelope<JsonElement> envelope)
        {
            // A null payload is rejected as INVALID_PAYLOAD before any connection work is done, so
            // nothing needs to be disconnected.
            var payload = DeserializePayload<StartNonvisualRequestPayload>(envelope.Payload);
            if (payload == null)
            {
                await SendErrorResponse(pipeServer, envelope, "INVALID_PAYLOAD",
                    BuildStartNonvisualErrorMessage("StartNonvisual payload missing.", null, null, null, null, null, "INVALID_PAYLOAD"));
                return;
            }

            // These variables are declared outside the try because they are filled inside it or
            // through out parameters and read after it; result stays null if
            // ExecuteCommunicationCoreForWin is never reached.
            StartNonvisualResult? result = null;
            LoaderCommunicationTcpClient? tcpClient = null;
            ServerAddress? serverAddress = null;
            string? sessionUserSid = null;
            string? effectiveUserFolderPath = null;
            // The requested runtime is normalised once and reused as the label in error texts and
            // in every runtime decision below.
            string requestedRuntimeLabel = NormalizeRuntimeIdentityForUsage(payload.RuntimeVersion);
            try
            {
                // RunAsClient runs the delegate while impersonating the connected pipe client, so
                // the SID and the local user folder belong to the caller rather than to the
                // service account.
                pipeServer.RunAsClient(() =>
                {
                    sessionUserSid = CommunicationServiceSecurityGuards.TryGetCurrentUserSid();
                    effectiveUserFolderPath = ClientHelper.GetLocalUserFolderPath(false);
                    return;
                });
                // Without a user folder the core cannot run, and since nothing has been connected
                // yet, no disconnect is needed.
                if (string.IsNullOrWhiteSpace(effectiveUserFolderPath))
                {
                    await SendErrorResponse(pipeServer, envelope, "UNRESOLVED_USER_FOLDER",
                        BuildStartNonvisualErrorMessage("Unable to resolve client user folder.", payload.Args, requestedRuntimeLabel, null, null, null, "UNRESOLVED_USER_FOLDER"));
                    return;
                }
                // Runs the connection work for the caller's folder. tcpClient and serverAddress
                // come back through out parameters and are null-checked before every later use.
                result = ExecuteCommunicationCoreForWin(
                    payload.Args,
                    payload.ClientType,
                    effectiveUserFolderPath,
                    requestedRuntimeLabel,
                    out tcpClient,
                    out serverAddress);
            }
            catch (OutOfMemoryException ex)
            {
                // Only OutOfMemoryException is caught here; HandleOutOfMemory turns it into detail
                // text for an OUT_OF_MEMORY reply. Other exceptions leave this method.
                var detail = HandleOutOfMemory("spouštění loaderu", ex);
                await SendErrorResponse(pipeServer, envelope, "OUT_OF_MEMORY",
                    BuildStartNonvisualErrorMessage(detail, payload.Args, requestedRuntimeLabel, null, null, null, "OUT_OF_MEMORY"));
                return;
            }

            // The SID is passed into ServiceSession below, so a missing SID ends the request with
            // UNAUTHORIZED_CALLER.
            if (string.IsNullOrWhiteSpace(sessionUserSid))
            {
                await SendErrorResponse(pipeServer, envelope, "UNAUTHORIZED_CALLER",
                    BuildStartNonvisualErrorMessage("Unable to resolve client identity.", payload.Args, requestedRuntimeLabel, null, null, null, "UNAUTHORIZED_CALLER"));
                return;
            }
            // Queries the live connection for its runtime. legacyRuntimeFallbackUsed becomes true
            // only when the server answers NotFound.
            var serverRuntimeLabel = ResolveServerRuntimeLabel(tcpClient, out var legacyRuntimeFallbackUsed);
            // Gives the runtime recorded for usage. A legacy server gives net48 whatever was
            // requested; otherwise the server's valid label wins, and failing that the normalised
            // requested label is used.
            var effectiveRuntime = ResolveEffectiveServerRuntimeForUsage(requestedRuntimeLabel, serverRuntimeLabel, legacyRuntimeFallbackUsed);
            var normalizedRuntime = NormalizeRuntimeIdentityForUsage(effectiveRuntime);
            // Decides which Win loader runtime the client should end up on. The visual loader path
            // matters only for legacy servers, where a .NET Framework-only file steers the choice
            // to net48.
            var instructedWinLoaderRuntime = ResolveStartNonvisualWinLoaderRuntime(requestedRuntimeLabel, serverRuntimeLabel, legacyRuntimeFallbackUsed, result?.VisualLoaderPath);

            // A new id is generated on every call. It is returned in the response even on failure,
            // but stored in _sessions only when the status is OK.
            var sessionId = Guid.NewGuid().ToString("D");
            // A switch is needed when the instructed runtime differs from the requested one, or
            // when the requested one cannot be normalised.
            var requiresWinLoaderSwitch = ShouldSwitchWinLoader(requestedRuntimeLabel, instructedWinLoaderRuntime);

            // The loader for the instructed runtime is fetched over the connection only when the
            // core reported OK or RESTART, a connection and an address exist, and a switch is
            // needed; the fetch is queued at User priority.
            if (result != null
                && (string.Equals(result.Status, "OK", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(result.Status, "RESTART", StringComparison.OrdinalIgnoreCase))
                && tcpClient != null
                && serverAddress != null
                && requiresWinLoaderSwitch
                && !string.IsNullOrWhiteSpace(instructedWinLoaderRuntime))
            {
                await EnsureWinLoaderForRuntimeAsync(tcpClient, serverAddress, instructedWinLoaderRuntime, DownloadPriority.User, false);
            }

            // Looks for a loader already on disk for the instructed runtime. This covers the case
            // where the fetch above was skipped, and confirms the fetch produced a usable file.
            var winLoaderPath = requiresWinLoaderSwitch
                ? GetPreparedWinLoaderPath(instructedWinLoaderRuntime)
                : null;
            // If a switch is needed but no prepared loader exists, an OK or RESTART result is
            // turned into ERROR. The connection is dropped and the locals are cleared, so the
            // block below registers no session and the response reports no switch.
            if (requiresWinLoaderSwitch && string.IsNullOrWhiteSpace(winLoaderPath) && result != null)
            {
                if (string.Equals(result.Status, "OK", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(result.Status, "RESTART", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        // Disconnect failures are ignored so that the error reply is still sent.
                        tcpClient?.DisconnectContract();
                    }
                    catch
                    {
                    }

                    result.Status = "ERROR";
                    result.Message = BuildMissingWinLoaderMessage(instructedWinLoaderRuntime);
                    tcpClient = null;
                    serverAddress = null;
                    requiresWinLoaderSwitch = false;
                    winLoaderPath = null;
                }
            }

            // Only an OK status with a connection and an address registers a session; RESTART,
            // ERROR and a null result all fall to the else branch, which closes any connection.
            if (result != null
                && string.Equals(result.Status, "OK", StringComparison.OrdinalIgnoreCase)
                && tcpClient != null
                && serverAddress != null)
            {
                var session = new ServiceSession(
                    sessionId,
                    tcpClient,
                    serverAddress,
                    payload.Args,
                    result.ClientInfoRequest,
                    result.ClientInfoResponse,
                    effectiveUserFolderPath!,
                    normalizedRuntime,
                    sessionUserSid);
                // The indexer stores or replaces the entry for this id, making the session visible
                // to GetProtectedClientFolders.
                _sessions[sessionId] = session;
                TouchUsageOnStart(session);
            }
            else
            {
                try
                {
                    // RESTART, ERROR or a missing result leaves no session, so any connection the
                    // core opened is closed here; failures while closing are ignored.
                    tcpClient?.DisconnectContract();
                }
                catch
                {
                }
            }

            // Error text is enriched with the request args, the requested and effective runtimes,
            // the server address and the result. When a missing loader caused the error,
            // serverAddress is already null here.
            if (result != null && string.Equals(result.Status, "ERROR", StringComparison.OrdinalIgnoreCase))
            {
                result.Message = BuildStartNonvisualErrorMessage(result.Message, payload.Args, requestedRuntimeLabel, effectiveRuntime, serverAddress, result, null);
            }

            // Runtime fields are sent even on failure, while the fields taken from result,
            // including Status and Message, are null when the core produced no result.
            var responsePayload = new StartNonvisualResponsePayload
            {
                SessionId = sessionId,
                ServerAddress = result?.ServerAddress,
                VisualLoaderPath = result?.VisualLoaderPath,
                RequiresWinLoaderSwitch = requiresWinLoaderSwitch,
                WinLoaderPath = winLoaderPath,
                ClientInfoRequest = result?.ClientInfoRequest,
                ClientInfoResponse = result?.ClientInfoResponse,
                CommLoaderVersion = result?.CommLoaderVersion,
                ServerRuntime = effectiveRuntime,
                LegacyServerRuntimeFallback = legacyRuntimeFallbackUsed,
                Status = result?.Status,
                Message = result?.Message
            };

            // An oversized response is replaced by a PAYLOAD_TOO_LARGE error carrying the
            // validation text.
            if (!TryValidateNamedPipePayload(responsePayload, "START_NONVISUAL_RESPONSE.Payload", out var payloadValidationError))
            {
                await SendErrorResponse(pipeServer, envelope, "PAYLOAD_TOO_LARGE", payloadValidationError);
                return;
            }

            var responseEnvelope = CreateResponseEnvelope(
                envelope,
                "START_NONVISUAL_RESPONSE",
                responsePayload);
            // The session id is set on the envelope itself as well as inside the payload.
            responseEnvelope.SessionId = sessionId;

            // CancellationToken.None keeps the write from being cut short by any cancellation
            // token.
            await NamedPipeFraming.WriteAsync(pipeServer, responseEnvelope, CancellationToken.None);
        }

        /// <summary>
        /// Sends GetServerRuntime over the open connection and returns the normalised label. Only a
        /// NotFound reply sets the flag. An invalid label, an unexpected reply type, a null reply
        /// or an exception is logged as a failure and gives null with the flag false. For example,
        /// ServerRuntimeInfo with an unparseable MessageInfo gives null, with the flag false.
        /// </summary>
        private static string? ResolveServerRuntimeLabel(
            LoaderCommunicationTcpClient? tcpClient,
            out bool legacyRuntimeFallbackUsed)
        {
            // The flag is set first, so it has a defined value on every exit, including the
            // exception path.
            legacyRuntimeFallbackUsed = false;
            if (tcpClient == null)
            {
                return null;
            }

            try
            {
                var request = new LoaderCommData
                {
                    MessageType = "GetServerRuntime",
                };
                var response = tcpClient.ProcessLoaderCommunicationWithResponse(request);
                if (response != null &&
                    string.Equals(response.MessageType, "ServerRuntimeInfo", StringComparison.OrdinalIgnoreCase))
                {
                    if (TryNormalizeRuntimeIdentity(response.MessageInfo, out var normalizedRuntime))
                    {
                        return normalizedRuntime;
                    }

                    TaltatiaTcpShared.Fail("GetServerRuntime (V2): invalid runtime '{0}'.", response.MessageInfo);
                    return null;
                }

                if (response != null &&
                    string.Equals(response.MessageType, "NotFound", StringComparison.OrdinalIgnoreCase))
                {
                    // NotFound marks a server without the runtime query; the callers above map
                    // this to net48.
                    legacyRuntimeFallbackUsed = true;
                    TaltatiaTcpShared.Info("GetServerRuntime (V2): server does not support runtime API, leaving runtime unresolved.");
                    return null;
                }

                TaltatiaTcpShared.Fail("GetServerRuntime (V2): unexpected response '{0}'.", response?.MessageType);
                return null;
            }
            catch (Exception ex)
            {
                TaltatiaTcpShared.Fail("GetServerRuntime (V2) failed {0}", ex);
            }

            return null;
        }

        /// <summary>
        /// Chooses the target loader runtime. For a legacy server, a requested major above 4 gives
        /// net48; otherwise net48 is chosen when the visual loader is a Framework-only assembly,
        /// and the requested label when it is not. For a known server, a modern request against
        /// major 4 or lower gives net48, and anything else gives the server's label. Without a
        /// server label, the requested label is returned, which may be null.
        /// </summary>
        private static string? ResolveStartNonvisualWinLoaderRuntime(
            string? requestedRuntimeLabel,
            string? serverRuntimeLabel,
            bool legacyRuntimeFallbackUsed,
            string? visualLoaderPath)
        {
            // The boolean result is discarded; the out value is used as it stands in the checks
            // below.
            TryNormalizeRuntimeIdentity(requestedRuntimeLabel, out var normalizedRequestedRuntime);
            var hasNormalizedServerRuntime = TryNormalizeRuntimeIdentity(serverRuntimeLabel, out var normalizedServerRuntime);
            var visualLoaderIsNetFrameworkAssembly = IsNetFrameworkAssemblyWithoutNetCoreMarker(visualLoaderPath);

            if (legacyRuntimeFallbackUsed)
            {
                if (RuntimeVersionHelper.TryParseRuntimeLabel(normalizedRequestedRuntime, out var fallbackMajor)
                    && fallbackMajor > 4)
                {
                    return "net48";
                }

                // Reached when the requested major is 4 or lower or cannot be parsed; the visual
                // loader's target framework then decides.
                return visualLoaderIsNetFrameworkAssembly ? "net48" : normalizedRequestedRuntime;
            }

            // Example: requested major 8 against a server reporting major 4 gives net48, while
            // requested major 8 against server major 6 falls through and returns the server's
            // label.
            if (hasNormalizedServerRuntime
                && RuntimeVersionHelper.TryParseRuntimeLabel(normalizedServerRuntime, out var serverMajor)
                && RuntimeVersionHelper.TryParseRuntimeLabel(normalizedRequestedRuntime, out var requestedMajor)
                && requestedMajor > 4
                && serverMajor <= 4)
            {
                return "net48";
            }

            if (hasNormalizedServerRuntime)
            {
                return normalizedServerRuntime;
            }

            return normalizedRequestedRuntime;
        }

        /// <summary>
        /// Always returns a label: net48 for a legacy server, the normalised server label when
        /// valid, and otherwise the normalised fallback.
        /// </summary>
        private static string ResolveEffectiveServerRuntimeForUsage(
            string? fallbackRuntimeLabel,
            string? serverRuntimeLabel,
            bool legacyRuntimeFallbackUsed)
        {
            if (legacyRuntimeFallbackUsed)
            {
                return "net48";
            }

            if (TryNormalizeRuntimeIdentity(serverRuntimeLabel, out var normalizedServerRuntime))
            {
                return normalizedServerRuntime;
            }

            return NormalizeRuntimeIdentityForUsage(fallbackRuntimeLabel);
        }

        /// <summary>
        /// An empty instruction never switches. When an instruction exists, a request that cannot
        /// be normalised always switches; otherwise a case-insensitive inequality decides. The
        /// instructed label is compared as given, while the request is compared in normalised form.
        /// </summary>
        private static bool ShouldSwitchWinLoader(string? requestedRuntimeLabel, string? instructedWinLoaderRuntime)
        {
            if (string.IsNullOrWhiteSpace(instructedWinLoaderRuntime))
            {
                return false;
            }

            if (!TryNormalizeRuntimeIdentity(requestedRuntimeLabel, out var requestedRuntime))
            {
                return true;
            }

            return !string.Equals(requestedRuntime, instructedWinLoaderRuntime, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Scans subfolders of the Win loader root whose names parse as a Version, keeps those that
        /// match the runtime and hold a prepared executable, and returns the highest one. Example:
        /// with qualifying folders 1.2.0 and 1.10.0 it returns 1.10.0, because Version compares
        /// numerically. If none qualifies, it falls back to the per-runtime folder, and returns
        /// null when that has no prepared executable either.
        /// </summary>
        private static string? GetPreparedWinLoaderPath(string? runtimeLabel)
        {
            if (string.IsNullOrWhiteSpace(runtimeLabel))
            {
                return null;
            }

            Version? bestVersion = null;
            string? bestPath = null;
            var rootFolder = GetWinLoaderRootFolder();
            if (!string.IsNullOrWhiteSpace(rootFolder) && Directory.Exists(rootFolder))
            {
                foreach (var directory in Directory.GetDirectories(rootFolder))
                {
                    // Folder names that are not versions are skipped rather than treated as
                    // errors.
                    if (!Version.TryParse(Path.GetFileName(directory), out var version))
                    {
                        continue;
                    }

                    if (!MatchesLoaderVersionRuntime(version, runtimeLabel))
                    {
                        continue;
                    }

                    var loaderPath = Path.Combine(directory, WinLoaderExecutable);
                    if (!IsPreparedWinLoaderExecutable(loaderPath, runtimeLabel))
                    {
                        continue;
                    }

                    // Strict greater-than keeps the first folder seen when two names parse to
                    // equal versions.
                    if (bestVersion == null || version > bestVersion)
                    {
                        bestVersion = version;
                        bestPath = loaderPath;
                    }
                }
            }

            if (!string.IsNullOrWhiteSpace(bestPath))
            {
                return bestPath;
            }

            // The per-runtime folder layout is checked only when no versioned folder qualified.
            var legacyLoaderPath = Path.Combine(GetWinLoaderRuntimeFolder(runtimeLabel), WinLoaderExecutable);
            if (!IsPreparedWinLoaderExecutable(legacyLoaderPath, runtimeLabel))
            {
                return null;
            }

            return legacyLoaderPath;
        }

        /// <summary>
        /// When IsNetFrameworkUsageRuntime accepts the runtime, the expected net48 folder path and
        /// reinstall steps are appended to the base text; for any other runtime only the base text
        /// is returned.
        /// </summary>
        private static string BuildMissingWinLoaderMessage(string? runtimeLabel)
        {
            var baseMessage = $"Required Win loader for runtime {runtimeLabel} is not available in shared storage.";
            if (!IsNetFrameworkUsageRuntime(runtimeLabel))
            {
                return baseMessage;
            }

            var net48RuntimeFolder = GetWinLoaderRuntimeFolder("net48");
            return
                baseMessage +
                "\r\n\r\n" +
                "The original TALTATIA client for .NET Framework 4.8 (" + WinLoaderExecutable + ") was not found in the expected folder:\r\n\"" +
                net48RuntimeFolder + "\"." +
                "\r\n\r\n" +
                "Your TALTATIA application server still runs on .NET Framework 4.8, so the original client" +
                " is required. The new .NET client is only an add-on to it — both must stay installed side by side." +
                " Most likely the original client has been uninstalled." +
                "\r\n\r\n" +
                "To fix this, uninstall the new .NET client as well, then install both again:" +
                " first the original client (.NET Framework 4.8), then the new .NET client.";
        }

        /// <summary>
        /// Reads the whole file as ASCII and searches it for target-framework strings. Returns true
        /// only when a Framework v4 marker is present and no NETCoreApp marker is. A missing path,
        /// a missing file or any read error gives false.
        /// </summary>
        private static bool IsNetFrameworkAssemblyWithoutNetCoreMarker(string? assemblyPath)
        {
            if (string.IsNullOrWhiteSpace(assemblyPath) || !File.Exists(assemblyPath))
            {
                return false;
            }

            try
            {
                var bytes = File.ReadAllBytes(assemblyPath);
                var text = System.Text.Encoding.ASCII.GetString(bytes);
                var hasNetFramework = text.IndexOf(".NETFramework,Version=v4", StringComparison.OrdinalIgnoreCase) >= 0
                    || text.IndexOf("NETFramework,Version=v4", StringComparison.OrdinalIgnoreCase) >= 0;
                var hasNetCore = text.IndexOf(".NETCoreApp,Version=v", StringComparison.OrdinalIgnoreCase) >= 0
                    || text.IndexOf("NETCoreApp,Version=v", StringComparison.OrdinalIgnoreCase) >= 0;
                return hasNetFramework && !hasNetCore;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Each pass runs session expiry and the service image path self-heal in separate try
        /// blocks, so a failure in one neither skips the other nor stops the loop. The delay
        /// observes the token, so cancellation ends the loop during the wait instead of after a
        /// full interval.
        /// </summary>
        private async Task RunSessionCleanup(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    CleanupExpiredSessions();
                }
                catch (Exception ex)
                {
                    TaltatiaTcpShared.Fail("RunSessionCleanup error: {0}", ex);
                }

                try
                {
                    RunServiceImagePathSelfHeal();
                }
                catch (Exception ex)
                {
                    TaltatiaTcpShared.Fail("RunServiceImagePathSelfHeal error: {0}", ex);
                }

                try
                {
                    await Task.Delay(UsagePolicy.CleanupInterval, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Same loop shape as the cleanup loop: errors are logged, the next pass waits
        /// _periodicUpdateInterval, and cancellation during the wait exits.
        /// </summary>
        private async Task RunPeriodicUpdate(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    await PerformPeriodicUpdateAsync(cancellationToken);
                }
                catch (Exception ex)
                {
                    TaltatiaTcpShared.Fail("RunPeriodicUpdate error: {0}", ex);
                }

                try
                {
                    await Task.Delay(_periodicUpdateInterval, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Works in order. It stops while client work is active or disk space is short, then
        /// updates each selected server. It then stops if the prepared local version switch or the
        /// self-update returns true; otherwise it runs usage cleanup and refreshes the root loader
        /// links.
        /// </summary>
        private async Task PerformPeriodicUpdateAsync(CancellationToken cancellationToken)
        {
            if (HasActiveClientWork())
            {
                TaltatiaTcpShared.Info("Periodic update skipped due to active client requests.");
                return;
            }

            if (!EnsureDiskSpaceForPeriodicUpdate())
            {
                return;
            }

            var records = _usageStore.LoadAll();
            var servers = GetServersForPeriodicUpdate(records);
            if (servers.Count == 0)
            {
                return;
            }

            // Servers come newest first, so when a run is cut short, the most recently used
            // servers have been updated.
            foreach (var server in servers)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                // Active work is rechecked before each server, so a client request that arrives
                // mid-run stops the remaining servers.
                if (HasActiveClientWork())
                {
                    TaltatiaTcpShared.Info("Periodic update aborted due to active client requests.");
                    return;
                }

                // With a download queue, the server update is handed to it at Background priority;
                // without one, it runs inline on this task.
                if (_downloadQueue != null)
                {
                    await _downloadQueue.EnqueueAsync(
                        DownloadPriority.Background,
                        _ =>
                        {
                            RunPeriodicUpdateForServer(server);
                            return true;
                        },
                        "Periodic update");
                }
                else
                {
                    RunPeriodicUpdateForServer(server);
                }
                // One-second pause between servers; on cancellation it throws
                // OperationCanceledException, which RunPeriodicUpdate catches and logs before its
                // own delay exits.
                await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
            }

            // A successful version switch or self-update ends the pass before cleanup and the link
            // refresh.
            if (TrySwitchToPreparedLocalServiceVersion(cancellationToken))
            {
                return;
            }

            if (TrySelfUpdate(cancellationToken))
            {
                return;
            }

            RunUsageCleanup(false);
            TryRefreshRootWinLoaderLinks();
        }

        /// <summary>
        /// Reads _activeClientRequests without a lock; any positive count counts as client work in
        /// progress.
        /// </summary>
        private bool HasActiveClientWork()
        {
            return Volatile.Read(ref _activeClientRequests) > 0;
        }

        /// <summary>
        /// Points the shared root folder's loader files and runtime alias at the highest prepared
        /// modern loader. It skips while clients are busy or a root entry-point process is running,
        /// and returns early when both are already aligned. Any exception is logged, not thrown,
        /// and a later periodic pass retries.
        /// </summary>
        private void TryRefreshRootWinLoaderLinks()
        {
            try
            {
                if (HasActiveClientWork()
                    || IsAnyRootEntryPointProcessRunning())
                {
                    return;
                }

                if (!TryGetHighestPreparedModernWinLoader(out var highestWinLoaderVersion, out var sourceWinLoaderPath))
                {
                    return;
                }

                var rootFolder = ClientHelper.GetSharedFolderPath(true);
                if (string.IsNullOrWhiteSpace(rootFolder))
                {
                    return;
                }

                var sourceWinLoaderFolder = Path.GetDirectoryName(sourceWinLoaderPath);
                if (string.IsNullOrWhiteSpace(sourceWinLoaderFolder))
                {
                    return;
                }

                if (!TryResolveSharedRuntimeFolderForLoader(sourceWinLoaderFolder, out var desiredRuntimeFolder))
                {
                    TaltatiaTcpShared.Fail(
                        "Root Win loader refresh skipped: cannot resolve shared runtime for {0}.",
                        sourceWinLoaderFolder);
                    return;
                }

                // The refresh is skipped only when both the loader version and the alias target
                // already match.
                if (IsRootWinLoaderAligned(rootFolder, highestWinLoaderVersion)
                    && IsRootRuntimeAliasDirect(rootFolder, desiredRuntimeFolder))
                {
                    return;
                }

                // This first pass only checks the files; a missing source file aborts before any
                // root file is touched, so a partial source set never replaces root files.
                foreach (var fileName in RootWinLoaderFiles)
                {
                    var sourceFile = Path.Combine(sourceWinLoaderFolder, fileName);
                    if (!File.Exists(sourceFile))
                    {
                        TaltatiaTcpShared.Fail("Root Win loader refresh skipped: missing source file {0}.", sourceFile);
                        return;
                    }
                }

                var allSucceeded = true;
                // This second pass links or copies every file and keeps going after a failure; the
                // incomplete result is reported only after the alias step.
                foreach (var fileName in RootWinLoaderFiles)
                {
                    var sourceFile = Path.Combine(sourceWinLoaderFolder, fileName);
                    var rootFile = Path.Combine(rootFolder, fileName);
                    if (!HardLinkHelper.CreateHardLinkOrCopy(rootFile, sourceFile, out _))
                    {
                        TaltatiaTcpShared.Fail("Root Win loader refresh failed for file {0}.", rootFile);
                        allSucceeded = false;
                    }
                }

                var rootRuntimeAliasPath = Path.Combine(rootFolder, WinLoaderRuntimeAliasFolderName);
                // The alias junction is updated even when some files failed. An alias failure
                // returns without logging the incomplete-files message.
                if (!HardLinkHelper.CreateDirectoryJunctionOrCopy(rootRuntimeAliasPath, desiredRuntimeFolder, out _))
                {
                    TaltatiaTcpShared.Fail("Root Win loader refresh failed for runtime alias {0}.", rootRuntimeAliasPath);
                    return;
                }

                if (!allSucceeded)
                {
                    TaltatiaTcpShared.Fail(
                        "Root Win loader refresh to version {0} incomplete; retry scheduled for next cycle.",
                        highestWinLoaderVersion);
                    return;
                }

                TaltatiaTcpShared.Info(
                    "Root Win loader refreshed to version {0} (runtime {1}).",
                    highestWinLoaderVersion,
                    desiredRuntimeFolder);
            }
            catch (Exception ex)
            {
                TaltatiaTcpShared.Fail("Root Win loader refresh failed: {0}", ex);
            }
        }

        /// <summary>
        /// Repairs only the runtime alias junction, without the busy checks or the file linking of
        /// TryRefreshRootWinLoaderLinks. It does nothing when the alias already points directly at
        /// the desired runtime folder.
        /// </summary>
        private void TryRepairRootRuntimeAlias()
        {
            try
            {
                if (!TryGetHighestPreparedModernWinLoader(out _, out var sourceWinLoaderPath))
                {
                    return;
                }

                var rootFolder = ClientHelper.GetSharedFolderPath(true);
                var sourceWinLoaderFolder = Path.GetDirectoryName(sourceWinLoaderPath);
                if (string.IsNullOrWhiteSpace(rootFolder) || string.IsNullOrWhiteSpace(sourceWinLoaderFolder))
                {
                    return;
                }

                if (!TryResolveSharedRuntimeFolderForLoader(sourceWinLoaderFolder, out var desiredRuntimeFolder))
                {
                    return;
                }

                if (IsRootRuntimeAliasDirect(rootFolder, desiredRuntimeFolder))
                {
                    return;
                }

                var rootRuntimeAliasPath = Path.Combine(rootFolder, WinLoaderRuntimeAliasFolderName);
                if (HardLinkHelper.CreateDirectoryJunctionOrCopy(rootRuntimeAliasPath, desiredRuntimeFolder, out _))
                {
                    TaltatiaTcpShared.Info("Root runtime alias repaired to {0}.", desiredRuntimeFolder);
                }
                else
                {
                    TaltatiaTcpShared.Fail("Root runtime alias repair failed for {0}.", rootRuntimeAliasPath);
                }
            }
            catch (Exception ex)
            {
                TaltatiaTcpShared.Fail("Root runtime alias repair failed: {0}", ex);
            }
        }

        /// <summary>
        /// Collects the folder names in use by current sessions: each session's client version,
        /// plus every vendor version in its file sync state that VendorRegistry accepts. The set
        /// ignores case, so names differing only in case count once; null sessions and null fields
        /// are skipped.
        /// </summary>
        private IReadOnlyCollection<string> GetProtectedClientFolders()
        {
            var protectedFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kvp in _sessions)
            {
                var clientVersion = kvp.Value?.ClientInfoResponse?.ClientVersion;
                if (!string.IsNullOrWhiteSpace(clientVersion))
                {
                    protectedFolders.Add(clientVersion);
                }

                var fileSyncState = kvp.Value?.FileSyncState;
                if (fileSyncState?.VendorFolders != null)
                {
                    foreach (var vendorVersion in fileSyncState.VendorFolders.Values)
                    {
                        if (VendorRegistry.IsVendorVersionIdentifier(vendorVersion))
                        {
                            protectedFolders.Add(vendorVersion);
                        }
                    }
                }
            }

            return protectedFolders;
        }

        /// <summary>
        /// Keeps records that have a server key and are neither vendor nor Framework-runtime
        /// records. It takes the newest record per key, ignoring case, drops those that are neither
        /// active nor connected within RetentionDays, and orders the rest newest first. Example:
        /// records for SRV seen 40 days ago and srv seen 3 days ago merge into the 3-day one.
        /// </summary>
        private List<UsageRecord> GetServersForPeriodicUpdate(IEnumerable<UsageRecord>? records)
        {
            if (records == null)
            {
                return new List<UsageRecord>();
            }

            // The cutoff is computed in UTC to match LastConnectedUtc; an active server is kept
            // even when it is older than the cutoff.
            var retentionCutoff = DateTime.UtcNow.AddDays(-UsagePolicy.RetentionDays);
            return records
                .Where(record =>
                    record != null
                    && !string.IsNullOrWhiteSpace(record.ServerKey)
                    && !IsVendorUsageRecord(record)
                    && !IsNetFrameworkUsageRuntime(record.ServerRuntime))
                .GroupBy(record => record.ServerKey!, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.OrderByDescending(record => record.LastConnectedUtc).First())
                .Where(server => server.IsActive || server.LastConnectedUtc >= retentionCutoff)
                .OrderByDescending(server => server.LastConnectedUtc)
                .ToList();
        }
    }
}
