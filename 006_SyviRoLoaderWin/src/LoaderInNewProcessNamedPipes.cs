/*
 * Starts a client session by asking a local communication service over a named pipe, then runs the
 * visual loader the service names inside this process. Start sends one START_NONVISUAL_REQUEST,
 * and the reply decides what happens next. A runtime mismatch can launch a different Win loader
 * and end this process. OK loads the visual loader assembly by reflection and blocks in its entry
 * method. RESTART and errors come back as text. While the visual loader runs, a SessionHeartbeat
 * pings the service on fresh pipe connections, and the session id is shared with it through an
 * AppDomain data slot that the visual start sets and clears.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SyviRo.Loader.Win.FastSplash;
using SyviRo.Loader.Win.NamedPipes;
using System.Windows;
using SyviRo.Loader.CommunicationCore.LoaderCore;

namespace SyviRo.Loader.Win;

public class LoaderInNewProcessNamedPipes
{
    /// <summary>
    /// Every connection in this class uses this local pipe name: the start request, the disconnect
    /// and each heartbeat.
    /// </summary>
    private const string PipeName = "TaltatiaCommunicationPipe";
    /// <summary>
    /// Milliseconds passed to NamedPipeClientStream.Connect. A service that does not accept within
    /// this time raises TimeoutException, which startup reports as a timeout and the heartbeat
    /// reports as an unavailable service.
    /// </summary>
    private const int ConnectionTimeout = 1000;

    /// <summary>
    /// Milliseconds to wait for the start response after the request is written. A slower reply is
    /// reported as a timeout even if it arrives later.
    /// </summary>
    private const int ResponseTimeout = 10000;

    /// <summary>
    /// AppDomain data slot for the active session id. StartVisualFromResponse sets it before the
    /// heartbeat starts and clears it in finally. The heartbeat reads it on every ping, and a value
    /// found here takes priority over the heartbeat's constructor id.
    /// </summary>
    private const string CurrentSessionIdAppDomainKey = "TaltatiaCommunicationService.SessionId";

    /// <summary>
    /// Each access reloads and parses the config file, so the heartbeat loop picks up a changed
    /// interval on its next wait.
    /// </summary>
    private static TimeSpan HeartbeatInterval => ReadHeartbeatInterval();
    
    /// <summary>
    /// How long the heartbeat keeps probing after the service stops answering, before it gives up
    /// and notifies the user.
    /// </summary>
    private static readonly TimeSpan HeartbeatRecoveryGracePeriod = TimeSpan.FromSeconds(45);
    /// <summary>
    /// Pause between recovery probes. Each probe can also spend up to ConnectionTimeout in Connect,
    /// so one probe cycle lasts longer than this value.
    /// </summary>
    private static readonly TimeSpan HeartbeatRecoveryProbeDelay = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Set to 1 by the first runtime switch attempt in this process. Interlocked.Exchange limits
    /// the attempt to one, even across threads.
    /// </summary>
    private static int runtimeSwitchStarted;
    
    /// <summary>
    /// Falls back to 30 seconds when the file is missing, fails to load as XML, or holds no
    /// positive value. Example: &lt;ServiceJob default="true" HeartbeatIntervalSeconds="15"/&gt;
    /// yields 15 seconds.
    /// </summary>
    private static TimeSpan ReadHeartbeatInterval()
    {
        var configPath = Path.Combine(
            LoaderStoragePaths.GetProgramDataFolderPath(false),
            "CommunicationService",
            "CommunicationService.xml");

        if (!File.Exists(configPath))
            return TimeSpan.FromSeconds(30);

        var document = new System.Xml.XmlDocument();
        try
        {
            document.Load(configPath);
        }
        catch
        {
            return TimeSpan.FromSeconds(30);
        }

        // The first match wins: a ServiceJob marked default, then the first ServiceJob, then a
        // Settings element, then the document root itself.
        var selectedConfig =
            document.SelectSingleNode("/ServiceJobList/ServiceJob[@default='true']") as System.Xml.XmlElement ??
            document.SelectSingleNode("/ServiceJobList/ServiceJob") as System.Xml.XmlElement ??
            document.SelectSingleNode("/CommunicationServiceConfig/Settings") as System.Xml.XmlElement ??
            document.DocumentElement;

        // Seconds take precedence. Milliseconds are tried only when the seconds value is absent,
        // non-numeric or not above zero. Example: HeartbeatIntervalSeconds="0" together with
        // HeartbeatIntervalMilliseconds="500" yields half a second.
        if (TryReadPositiveTimeSpan(
            selectedConfig,
            "HeartbeatIntervalSeconds",
            seconds: true,
            out var heartbeatIntervalSeconds))
        {
            return heartbeatIntervalSeconds;
        }

        if (TryReadPositiveTimeSpan(
            selectedConfig,
            "HeartbeatIntervalMilliseconds",
            seconds: false,
            out var heartbeatIntervalMilliseconds))
        {
            return heartbeatIntervalMilliseconds;
        }

        return TimeSpan.FromSeconds(30);
    }

    /// <summary>
    /// Succeeds only for a whole number above zero, because int.TryParse rejects values such as
    /// "1.5" or "30s". On failure the interval stays Zero.
    /// </summary>
    private static bool TryReadPositiveTimeSpan(
        System.Xml.XmlElement? configElement,
        string valueName,
        bool seconds,
        out TimeSpan interval)
    {
        interval = TimeSpan.Zero;
        if (configElement == null || string.IsNullOrWhiteSpace(valueName))
            return false;

        // The assignment inside the condition stores the converted span. Since parsed is above
        // zero, the span is never Zero, so success depends only on finding and parsing the value.
        return TryReadValue(configElement, valueName, out var value) &&
               int.TryParse(value, out var parsed) &&
               parsed > 0 &&
               (interval = seconds ? TimeSpan.FromSeconds(parsed) : TimeSpan.FromMilliseconds(parsed)) != TimeSpan.Zero;
    }

    /// <summary>
    /// Searches attributes first, then direct child elements, comparing names without regard to
    /// case. The first match wins, so an attribute hides a child element of the same name. A child
    /// element yields its InnerText, which includes the text of any nested elements.
    /// </summary>
    private static bool TryReadValue(System.Xml.XmlElement? configElement, string valueName, out string? value)
    {
        value = null;

        if (configElement == null || string.IsNullOrWhiteSpace(valueName))
            return false;

        foreach (System.Xml.XmlAttribute attribute in configElement.Attributes)
        {
            if (!string.Equals(attribute.Name, valueName, StringComparison.OrdinalIgnoreCase))
                continue;

            value = attribute.Value;
            return true;
        }

        foreach (var node in configElement.ChildNodes)
        {
            if (node is not System.Xml.XmlElement child ||
                !string.Equals(child.Name, valueName, StringComparison.OrdinalIgnoreCase))
                continue;

            value = child.InnerText;
            return true;
        }

        return false;
    }

    public string Start(
        string[] args,
        string clientType,
        LoaderFastSplashWindow? loaderSplashWindow,
        LoaderFastSplashPage? loaderSplashPage,
        Stopwatch? stopwatch)
    {
        // Returns "" when the visual loader ran and returned. Otherwise it returns a message,
        // which may end in a "[:RESTART]" or "[:CONTINUE]" marker.
        TryStartV2(args, clientType, loaderSplashWindow, out var result);
        return result;
    }

    /// <summary>
    /// Runs one request/response round trip and fills result on every path, including each caught
    /// exception. Service and status errors get the startup context suffix from
    /// BuildContextualStartErrorMessage.
    /// </summary>
    private bool TryStartV2(
        string[] args,
        string clientType,
        LoaderFastSplashWindow? loaderSplashWindow,
        out string? result)
    {
        result = null;
        // The arguments are merged once, so the request and the visual loader both receive the
        // same single transformed string.
        var requestArgs = TransformUrlArgs(args);
        try
        {
            WinOptionalProcessLog.Write("pipe start request");
            // The pipe is disposed when the try block exits. On the OK path it therefore stays
            // connected until the visual loader returns.
            using var pipeClient = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            pipeClient.Connect(ConnectionTimeout);
            WinOptionalProcessLog.Write("pipe connected");

            var responseEnvelope = SendStartNonvisualRequest(pipeClient, requestArgs, clientType);
            var response = responseEnvelope?.Payload;

            // A service-side error takes precedence over any payload. The payload still supplies
            // context such as the server and the client version.
            if (responseEnvelope?.Error != null)
            {
                WinOptionalProcessLog.Write("pipe response error: " + responseEnvelope.Error.Message);
                result = BuildContextualStartErrorMessage(
                    responseEnvelope.Error.Message,
                    response,
                    requestArgs,
                    responseEnvelope.Error.ErrorCode);
                return true;
            }

            if (response == null)
            {
                WinOptionalProcessLog.Write("pipe response invalid: payload null");
                result = Resource.communicationInvalidResponse;
                return true;
            }

            // The runtime check runs before OK or RESTART is acted on. EnforceRuntimeMatch may
            // start another Win loader and end this process with Environment.Exit, and in that
            // case nothing below runs.
            if (string.Equals(response.Status, "OK", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(response.Status, "RESTART", StringComparison.OrdinalIgnoreCase))
            {
                EnforceRuntimeMatch(response, requestArgs);
            }

            if (string.Equals(response.Status, "OK", StringComparison.OrdinalIgnoreCase))
            {
                WinOptionalProcessLog.Write("pipe response status=OK");
                // The splash closes before the visual loader takes over. StartVisualFromResponse
                // blocks until the entry method returns, and only then is result set to empty.
                loaderSplashWindow?.Close();
                StartVisualFromResponse(response, requestArgs);
                result = "";
                return true;
            }

            if (string.Equals(response.Status, "RESTART", StringComparison.OrdinalIgnoreCase))
            {
                WinOptionalProcessLog.Write("pipe response status=RESTART");
                // RESTART reports the communication loader version, falling back to the message
                // text when the version field is empty. The marker suffix tells the caller this is
                // not an error message.
                var secondaryLoaderVersion = string.IsNullOrEmpty(response.CommLoaderVersion)
                    ? response.Message
                    : response.CommLoaderVersion;

                result = secondaryLoaderVersion + "[:RESTART]";
                return true;
            }

            // Any other status, including a null one, is treated as an error and given startup
            // context.
            WinOptionalProcessLog.Write("pipe response status=" + (response.Status ?? "(null)"));
            result = BuildContextualStartErrorMessage(
                response.Message ?? Resource.communicationReportsError,
                response,
                requestArgs);
            return true;
        }
        catch (TimeoutException)
        {
            // Raised either by Connect after ConnectionTimeout or by SendStartNonvisualRequest
            // after ResponseTimeout. The "[:CONTINUE]" marker sets this case apart from fatal
            // messages.
            WinOptionalProcessLog.Write("pipe timeout");
            result = Resource.communicationTimeout + "[:CONTINUE]";
            return true;
        }
        catch (IOException exception) when (!IsDiskFullIOException(exception) &&
                                            exception is not (FileNotFoundException or DirectoryNotFoundException or FileLoadException))
        {
            // The filter excludes disk-full errors and the file and load exceptions, which derive
            // from IOException. Those fall to the last catch, where GetFatalStartMessage gives
            // them specific messages. Other IO errors, such as no pipe server listening, are
            // reported as the service not being available.
            WinOptionalProcessLog.Write("pipe io unavailable: " + exception.Message);
            result = Resource.communicationNotAvailable + "[:CONTINUE]";
            return true;
        }
        catch (ApplicationException exception)
        {
            // Catches the messages thrown by StartVisualFromResponse and SetRequiredProperty,
            // falling back to generic text when the message is blank.
            WinOptionalProcessLog.Write("pipe application error: " + exception.Message);
            result = string.IsNullOrWhiteSpace(exception.Message)
                ? Resource.startupUnexpectedError
                : exception.Message;
            return true;
        }
        catch (Exception exception)
        {
            // Also receives TargetInvocationException from the visual loader entry, which
            // GetFatalStartMessage unwraps before choosing a message.
            WinOptionalProcessLog.Write("pipe fatal error: " + exception.Message);
            result = GetFatalStartMessage(exception);
            return true;
        }
    }

    /// <summary>
    /// Writes the request, then waits for the framed reply, blocking the calling thread on both
    /// steps. The request carries this process's runtime version along with the arguments and
    /// client type.
    /// </summary>
    private NamedPipeEnvelope<StartNonvisualResponsePayload>? SendStartNonvisualRequest(
        NamedPipeClientStream pipeClient,
        string[] args,
        string clientType)
    {
        var requestPayload = new StartNonvisualRequestPayload
        {
            Args = args,
            ClientType = clientType,
            RuntimeVersion = Environment.Version.ToString()
        };

        var requestEnvelope = NamedPipeEnvelope<StartNonvisualRequestPayload>.Create("START_NONVISUAL_REQUEST", null, requestPayload);
        NamedPipeFraming.WriteAsync(pipeClient, requestEnvelope, CancellationToken.None)
            .GetAwaiter()
            .GetResult();

        // The read races a plain delay. If the delay finishes first, a TimeoutException is thrown
        // and the read is left pending on a pipe the caller then disposes.
        var readTask = NamedPipeFraming.ReadAsync<StartNonvisualResponsePayload>(pipeClient, CancellationToken.None);
        var timeoutTask = Task.Delay(ResponseTimeout);
        var completedTask = Task.WhenAny(readTask, timeoutTask)
            .GetAwaiter()
            .GetResult();

        if (completedTask == timeoutTask)
            throw new TimeoutException(Resource.startNonvisualResponseTimeout);

        // readTask has completed here, so this returns its payload or rethrows its original
        // exception, such as an IOException from a broken pipe.
        return readTask.GetAwaiter().GetResult();
    }
    
    /// <summary>
    /// Returns null or empty input unchanged. Otherwise it joins the non-empty entries with single
    /// spaces, passes the string to WinLoaderUrlTransformer.ProcessUrl, which may rewrite it in
    /// place, and wraps the result in a one-element array. Example: ["x", "", "y z"] becomes "x y
    /// z" before transformation.
    /// </summary>
    private static string[] TransformUrlArgs(string[] args)
    {
        if (args == null || args.Length == 0)
            return args;

        var concatenatedArgs = string.Join(" ", args.Where(a => !string.IsNullOrEmpty(a)));

        WinLoaderUrlTransformer.ProcessUrl(ref concatenatedArgs);

        return new string[] { concatenatedArgs };
    }

    private void StartVisualFromResponse(StartNonvisualResponsePayload response, string[] args)
    {
        if (response == null || string.IsNullOrEmpty(response.VisualLoaderPath))
            throw new ApplicationException(Resource.visualLoaderPathMissing);

        // Stores the path as the service sent it, not normalized, under "VisualLoaderPath" so
        // other code in the process can read it.
        AppDomain.CurrentDomain.SetData("VisualLoaderPath", response.VisualLoaderPath);

        var visualLoaderFullPath = Path.GetFullPath(response.VisualLoaderPath);
        // Reuses an assembly already loaded from the same full path, compared without regard to
        // case, so repeated starts do not load it twice. Otherwise the assembly is loaded into the
        // default load context. Assemblies whose Location throws or is empty, such as dynamic
        // ones, are skipped.
        var visualAssembly =
            AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(currentAssembly =>
                {
                    string? assemblyLocation;
                    try
                    {
                        assemblyLocation = currentAssembly.Location;
                    }
                    catch
                    {
                        return false;
                    }

                    return !string.IsNullOrWhiteSpace(assemblyLocation) &&
                           string.Equals(Path.GetFullPath(assemblyLocation), visualLoaderFullPath, StringComparison.OrdinalIgnoreCase);
                })
            ?? System.Runtime.Loader.AssemblyLoadContext.Default.LoadFromAssemblyPath(visualLoaderFullPath);

        var argsType = visualAssembly.GetType("SyviRo.Loader.Visual.TaltatiaVisualLoaderArgs");
        // When the type is missing, builds a diagnostic message that lists up to 20 type names. If
        // some types fail to load, the partial list from ReflectionTypeLoadException.Types is used
        // with its null entries removed.
        if (argsType == null)
        {
            string[] availableTypes;
            try
            {
                availableTypes = visualAssembly.GetTypes().Select(t => t.FullName).ToArray();
            }
            catch (ReflectionTypeLoadException ex)
            {
                availableTypes = (ex.Types?.Where(t => t != null).Select(t => t.FullName).ToArray() ?? []);
            }

            var availableTypesText = availableTypes.Length > 0
                ? string.Join(", ", availableTypes.Take(20))
                : "(no types)";
            throw new ApplicationException(string.Format(
                Resource.visualLoaderClassNotFoundFormat,
                response.VisualLoaderPath,
                visualAssembly.FullName,
                availableTypesText,
                RuntimeInformation.FrameworkDescription));
        }

        // Activator.CreateInstance(Type) needs a public parameterless constructor on the args
        // type.
        var argsInstance = Activator.CreateInstance(argsType);
        var visualArgs = new VisualLoaderSessionStartRequest
        {
            SessionId = response.SessionId,
            Args = args ?? [],
            ServerAddressJson = response.ServerAddressJson,
            ClientInfoRequestJson = response.ClientInfoRequestJson,
            ClientInfoResponseJson = response.ClientInfoResponseJson
        };
        // Set before the heartbeat is created, because the heartbeat stops at once if it finds no
        // session id.
        AppDomain.CurrentDomain.SetData(CurrentSessionIdAppDomainKey, response.SessionId);

        try
        {
            // The heartbeat runs for as long as the entry method does. The using statement
            // disposes it at the end of the try block, before finally clears the session id.
            using var _heartbeat = new SessionHeartbeat(response.SessionId);
            // The entry is matched by name and a single parameter. The first public instance
            // method that fits is used.
            var entryMethod = argsType.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(method =>
                    string.Equals(method.Name, "RunFromCommunicationServiceSession", StringComparison.Ordinal) &&
                    method.GetParameters().Length == 1);

            if (entryMethod == null)
                throw new ApplicationException(Resource.visualLoaderEntrypointNotFound);

            var requestParameter = entryMethod.GetParameters()[0];
            if (requestParameter.ParameterType == null)
                throw new ApplicationException(Resource.visualLoaderEntrypointRequestTypeMissing);

            // The request object is created from the entry's own parameter type and filled
            // property by property by name. This loader's request type therefore does not need to
            // be the visual assembly's type.
            object requestInstance = Activator.CreateInstance(requestParameter.ParameterType)!;
            SetRequiredProperty(requestInstance, "SessionId", visualArgs.SessionId);
            SetRequiredProperty(requestInstance, "Args", visualArgs.Args);
            SetRequiredProperty(requestInstance, "ServerAddressJson", visualArgs.ServerAddressJson);
            SetRequiredProperty(requestInstance, "ClientInfoRequestJson", visualArgs.ClientInfoRequestJson);
            SetRequiredProperty(requestInstance, "ClientInfoResponseJson", visualArgs.ClientInfoResponseJson);
            try
            {
                // Blocks until the visual loader's run returns. Its exceptions arrive wrapped in
                // TargetInvocationException and propagate to TryStartV2.
                entryMethod.Invoke(argsInstance, [requestInstance]);
            }
            catch (TargetInvocationException)
            {
                throw;
            }
        }
        finally
        {
            // Clearing the slot means anything reading it afterwards sees no active session.
            AppDomain.CurrentDomain.SetData(CurrentSessionIdAppDomainKey, null);
        }
    }


    /// <summary>
    /// Sets a public instance property by name. It throws ApplicationException, whose message
    /// TryStartV2 shows, when the property is missing, read-only, or cannot take the value. Null is
    /// accepted for reference types and Nullable&lt;T&gt; but rejected for other value types.
    /// Non-null values must be assignable without conversion: a string[] fits a string[] or
    /// IEnumerable&lt;string&gt; property, but an int does not fit a long property.
    /// </summary>
    private static void SetRequiredProperty(object target, string propertyName, object value)
    {
        if (target == null)
            throw new ArgumentNullException(nameof(target));

        if (string.IsNullOrWhiteSpace(propertyName))
            throw new ArgumentException("Property name is required.", nameof(propertyName));

        var property = target.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance);
        if (property == null || !property.CanWrite)
            throw new ApplicationException($"Visual loader request type is missing writable property '{propertyName}'.");

        if (value == null)
        {
            if (property.PropertyType.IsValueType && Nullable.GetUnderlyingType(property.PropertyType) == null)
                throw new ApplicationException($"Visual loader request property '{propertyName}' does not accept null.");

            property.SetValue(target, null);
            return;
        }

        if (!property.PropertyType.IsAssignableFrom(value.GetType()))
            throw new ApplicationException($"Visual loader request property '{propertyName}' has incompatible type '{property.PropertyType.FullName}'.");

        property.SetValue(target, value);
    }

    /// <summary>
    /// Maps the innermost exception to a user message. The arms are tested in order, so the file
    /// and load exceptions, which derive from IOException, match their own arm before the disk-full
    /// check. Other IOExceptions, and ApplicationExceptions with blank messages, fall through to
    /// the generic text.
    /// </summary>
    private static string GetFatalStartMessage(Exception exception)
    {
        var normalizedException = UnwrapFatalException(exception);
        return normalizedException switch
        {
            OutOfMemoryException => Resource.startupOutOfMemory,
            UnauthorizedAccessException => Resource.startupAccessDenied,
            FileNotFoundException => Resource.startupClientFilesInvalid,
            DirectoryNotFoundException => Resource.startupClientFilesInvalid,
            FileLoadException => Resource.startupClientFilesInvalid,
            BadImageFormatException => Resource.startupClientFilesInvalid,
            ReflectionTypeLoadException => Resource.startupClientFilesInvalid,
            TypeLoadException => Resource.startupClientFilesInvalid,
            MissingMethodException => Resource.startupClientFilesInvalid,
            IOException ioException when IsDiskFullIOException(ioException) => Resource.startupDiskFull,
            ApplicationException applicationException when !string.IsNullOrWhiteSpace(applicationException.Message) => applicationException.Message,
            _ => Resource.startupUnexpectedError
        };
    }

    /// <summary>
    /// Peels off wrapper exceptions recursively. Example: a TargetInvocationException around a
    /// TypeInitializationException around a FileNotFoundException yields the FileNotFoundException,
    /// which is reported as invalid client files. For an AggregateException, only the first inner
    /// exception after flattening is followed. A wrapper with no inner exception is returned as it
    /// is.
    /// </summary>
    private static Exception UnwrapFatalException(Exception exception)
    {
        if (exception == null)
            return null;

        if (exception is TargetInvocationException targetInvocation && targetInvocation.InnerException != null)
            return UnwrapFatalException(targetInvocation.InnerException);

        if (exception is TypeInitializationException typeInitialization && typeInitialization.InnerException != null)
            return UnwrapFatalException(typeInitialization.InnerException);

        if (exception is AggregateException aggregate)
        {
            var innerException = aggregate.Flatten().InnerExceptions.FirstOrDefault();
            if (innerException != null)
                return UnwrapFatalException(innerException);
        }

        return exception;
    }

    private static bool IsDiskFullIOException(IOException exception)
    {
        if (exception == null)
            return false;

        // The low 16 bits of HResult hold the native error code behind the IOException. Only the
        // two codes listed count as disk full.
        var nativeErrorCode = exception.HResult & 0xFFFF;
        return nativeErrorCode == 112 || nativeErrorCode == 39;
    }

    /// <summary>
    /// Best effort: opens its own connection, sends DISCONNECT for the session and reads one framed
    /// reply. Every failure, including no service listening, is swallowed, because callers end the
    /// process right after this.
    /// </summary>
    private void TryDisconnectServiceSession(string sessionId)
    {
        if (string.IsNullOrWhiteSpace(sessionId))
            return;

        try
        {
            using var pipeClient = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            pipeClient.Connect(ConnectionTimeout);

            var disconnectPayload = new DisconnectPayload
            {
                Reason = "Session abandoned by Win runtime switch."
            };

            WinOptionalProcessLog.Write("pipe disconnect session=" + sessionId + " reason=" + disconnectPayload.Reason);
            var envelope = NamedPipeEnvelope<DisconnectPayload>.Create("DISCONNECT", sessionId, disconnectPayload);
            NamedPipeFraming.WriteAsync(pipeClient, envelope, CancellationToken.None)
                .GetAwaiter()
                .GetResult();
            NamedPipeFraming.ReadAsync<DisconnectPayload>(pipeClient, CancellationToken.None)
                .GetAwaiter()
                .GetResult();
        }
        catch (Exception)
        {
        }
    }
    
    /// <summary>
    /// Acts only when the service flags a Win loader switch. If the arguments carry the no-restart
    /// directive and the helper returns an exit code, the session is released and the process exits
    /// with that code instead of relaunching. Otherwise, if another Win loader starts, the session
    /// is released and the process exits with 0. When neither applies, the method returns and
    /// startup continues in this process.
    /// </summary>
    private void EnforceRuntimeMatch(StartNonvisualResponsePayload response, string[]? args)
    {
        if (response == null || !response.RequiresWinLoaderSwitch)
            return;

        if (WinLoaderRestartExitCodeHelper.HasLoaderNoRestartDirective(args) &&
            WinLoaderRestartExitCodeHelper.TryGetExitCode(
                response.ServerRuntime,
                response.WinLoaderPath,
                out int suppressedRuntimeSwitchExitCode))
        {
            WinOptionalProcessLog.Write("runtime switch suppressed by #LOADER_NO_RESTART; exitCode=" + suppressedRuntimeSwitchExitCode);
            // The disconnect must run before Environment.Exit, because nothing after the exit call
            // executes.
            NotifyServiceRuntimeMismatch(response);
            Environment.Exit(suppressedRuntimeSwitchExitCode);
        }

        if (TryStartServiceSelectedWinLoader(response, args))
        {
            NotifyServiceRuntimeMismatch(response);
            Environment.Exit(0);
        }
    }

    /// <summary>
    /// Refuses to launch the loader assembly that is already running, comparing full paths without
    /// regard to case, so this loader does not relaunch itself.
    /// </summary>
    private bool TryStartServiceSelectedWinLoader(StartNonvisualResponsePayload response, string[]? startArgs)
    {
        var targetWinLoaderPath = response?.WinLoaderPath;
        if (string.IsNullOrWhiteSpace(targetWinLoaderPath))
            return false;

        var currentAssemblyLocation = Assembly.GetExecutingAssembly().Location;
        if (!string.IsNullOrWhiteSpace(currentAssemblyLocation) &&
            string.Equals(
                Path.GetFullPath(currentAssemblyLocation),
                Path.GetFullPath(targetWinLoaderPath),
                StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return TryStartWinLoaderAtPath(targetWinLoaderPath, startArgs);
    }

    private bool TryStartWinLoaderAtPath(string loaderPath, string[]? startArgs)
    {
        // The flag is claimed before the path check. After one attempt, even one that fails
        // because the file is missing, later calls in this process return false.
        if (Interlocked.Exchange(ref runtimeSwitchStarted, 1) != 0)
            return false;

        if (string.IsNullOrWhiteSpace(loaderPath) || !File.Exists(loaderPath))
            return false;

        // Failures from Process.Start propagate up to TryStartV2 and are turned into a fatal
        // message there.
        Process.Start(LoaderRuntimeSupport.CreateWinLoaderProcessStartInfo(loaderPath, startArgs));
        return true;
    }

    private void NotifyServiceRuntimeMismatch(StartNonvisualResponsePayload response)
    {
        if (response == null || string.IsNullOrWhiteSpace(response.SessionId))
            return;

        TryDisconnectServiceSession(response.SessionId);
    }

    /// <summary>
    /// Appends a "Startup context:" line of comma-separated facts. A message that already contains
    /// the marker is returned unchanged, so context is never added twice. The server description
    /// from the response is preferred, and the requested-server hint from the arguments is used
    /// only when that description is missing. Example: message "Failed" with server "Main
    /// (srv:8443)" and error code "E1" gives "Failed\r\n\r\nStartup context: server=Main
    /// (srv:8443), …, service error=E1.".
    /// </summary>
    private static string BuildContextualStartErrorMessage(
        string message,
        StartNonvisualResponsePayload response,
        string[] args,
        string errorCode = null)
    {
        var normalizedMessage = NormalizeStartNonvisualMessage(message);
        if (normalizedMessage.IndexOf("Startup context:", StringComparison.OrdinalIgnoreCase) >= 0)
            return normalizedMessage;

        var contextParts = new List<string>();
        var serverDescription = TryDescribeServer(response);
        if (!string.IsNullOrWhiteSpace(serverDescription))
        {
            contextParts.Add("server=" + serverDescription);
        }
        else
        {
            var requestedServerHint = TryExtractRequestedServerHint(args);
            if (!string.IsNullOrWhiteSpace(requestedServerHint))
                contextParts.Add("requested server=" + requestedServerHint);
        }

        var serverRuntime = response?.ServerRuntime;
        if (!string.IsNullOrWhiteSpace(serverRuntime))
            contextParts.Add("server runtime=" + serverRuntime);

        var winLoaderVersion = Assembly.GetExecutingAssembly().GetName().Version;
        if (winLoaderVersion != null)
            contextParts.Add("win loader=" + winLoaderVersion);

        if (!string.IsNullOrWhiteSpace(response?.CommLoaderVersion))
            contextParts.Add("communication core=" + response.CommLoaderVersion);

        var clientVersion = TryExtractClientVersion(response);
        if (!string.IsNullOrWhiteSpace(clientVersion))
            contextParts.Add("client=" + clientVersion);

        var runtimeDescription = RuntimeInformation.FrameworkDescription;
        if (!string.IsNullOrWhiteSpace(runtimeDescription))
            contextParts.Add("runtime=" + runtimeDescription);

        if (!string.IsNullOrWhiteSpace(errorCode))
            contextParts.Add("service error=" + errorCode);

        if (contextParts.Count == 0)
            return normalizedMessage;

        return normalizedMessage + "\r\n\r\nStartup context: " + string.Join(", ", contextParts) + ".";
    }

    private static string NormalizeStartNonvisualMessage(string message)
    {
        // A blank message becomes the generic communication error. Otherwise the message is
        // trimmed, and a recognised connection failure text is then replaced.
        var normalizedMessage = string.IsNullOrWhiteSpace(message)
            ? Resource.communicationReportsError
            : message.Trim();

        return TrySanitizeAppServerConnectionFailure(normalizedMessage, out var sanitizedMessage)
            ? sanitizedMessage
            : normalizedMessage;
    }

    /// <summary>
    /// Splits at the context marker and tests only the part before it. Example: "Unable to connect
    /// to any of the servers. Details Startup context: server=A." becomes the appConnectFailed
    /// text, a blank line and "Startup context: server=A." The rest of the primary text is dropped.
    /// </summary>
    private static bool TrySanitizeAppServerConnectionFailure(string message, out string sanitizedMessage)
    {
        sanitizedMessage = null;
        if (string.IsNullOrWhiteSpace(message))
            return false;

        var contextIndex = message.IndexOf("Startup context:", StringComparison.OrdinalIgnoreCase);
        var primaryMessage = contextIndex >= 0
            ? message.Substring(0, contextIndex).Trim()
            : message.Trim();

        if (!primaryMessage.StartsWith("Unable to connect to any of the servers.", StringComparison.OrdinalIgnoreCase))
            return false;

        sanitizedMessage = Resource.appConnectFailed;
        if (contextIndex >= 0)
        {
            var contextMessage = message.Substring(contextIndex).Trim();
            if (!string.IsNullOrWhiteSpace(contextMessage))
                sanitizedMessage = sanitizedMessage + "\r\n\r\n" + contextMessage;
        }

        return true;
    }

    /// <summary>
    /// Builds "alias (host:port)" from the server JSON, dropping whichever parts are missing.
    /// Example: {"Alias":"Main","Host":"srv","Port":8443} gives "Main (srv:8443)", and
    /// {"Port":8443} gives "8443". A port of zero or a port given as a string is ignored. Malformed
    /// JSON or a root that is not an object ends in the catch and returns null.
    /// </summary>
    private static string TryDescribeServer(StartNonvisualResponsePayload response)
    {
        var serverAddressJson = response?.ServerAddressJson;
        if (string.IsNullOrWhiteSpace(serverAddressJson))
            return null;

        try
        {
            using var document = JsonDocument.Parse(serverAddressJson);
            var root = document.RootElement;
            var alias = TryGetJsonString(root, "Alias");
            var host = TryGetJsonString(root, "Host");
            var endpoint = host;
            if (root.TryGetProperty("Port", out var portElement) &&
                portElement.ValueKind == JsonValueKind.Number &&
                portElement.TryGetInt32(out var port) &&
                port > 0)
            {
                endpoint = string.IsNullOrWhiteSpace(host) ? port.ToString() : host + ":" + port;
            }

            if (!string.IsNullOrWhiteSpace(alias))
            {
                return string.IsNullOrWhiteSpace(endpoint)
                    ? alias
                    : alias + " (" + endpoint + ")";
            }

            return string.IsNullOrWhiteSpace(endpoint) ? null : endpoint;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the ClientVersion only when it is a JSON string. Parse errors return null.
    /// </summary>
    private static string TryExtractClientVersion(StartNonvisualResponsePayload response)
    {
        var clientInfoResponseJson = response?.ClientInfoResponseJson;
        if (string.IsNullOrWhiteSpace(clientInfoResponseJson))
            return null;

        try
        {
            using var document = JsonDocument.Parse(clientInfoResponseJson);
            return TryGetJsonString(document.RootElement, "ClientVersion");
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The SA directive is checked first and returned as it is. APP_SERVER_FILTER is used only when
    /// SA is absent, and it is returned with its name prefixed so it reads as a filter.
    /// </summary>
    private static string TryExtractRequestedServerHint(string[] args)
    {
        if (args == null || args.Length == 0)
            return null;

        var concatenatedArgs = string.Join(" ", args.Where(arg => !string.IsNullOrWhiteSpace(arg)));
        if (string.IsNullOrWhiteSpace(concatenatedArgs))
            return null;

        var operationAlias = LoaderStoragePaths.GetDirective(concatenatedArgs, "SA", StringComparison.Ordinal);
        if (!string.IsNullOrWhiteSpace(operationAlias))
            return operationAlias;

        var appServerFilter = LoaderStoragePaths.GetDirective(concatenatedArgs, "APP_SERVER_FILTER", StringComparison.Ordinal);
        if (!string.IsNullOrWhiteSpace(appServerFilter))
            return "APP_SERVER_FILTER=" + appServerFilter;

        return null;
    }

    /// <summary>
    /// Values that are not strings return null. TryGetProperty throws when the root is not an
    /// object, and the callers' catch blocks handle that case.
    /// </summary>
    private static string TryGetJsonString(JsonElement root, string propertyName)
    {
        if (!root.TryGetProperty(propertyName, out var element))
            return null;

        return element.ValueKind == JsonValueKind.String
            ? element.GetString()
            : null;
    }
    
    /// <summary>
    /// Pings the service for the session for as long as the instance lives. The constructor starts
    /// the loop on the thread pool, and Dispose stops it. Each ping uses a new pipe connection.
    /// </summary>
    private sealed class SessionHeartbeat : IDisposable
    {
        private readonly string? initialSessionId;
        private readonly CancellationTokenSource cancellationTokenSource;
        private readonly Task heartbeatTask;
        /// <summary>
        /// Stays 0 until the first notification. Interlocked.Exchange makes the user see at most
        /// one message per instance.
        /// </summary>
        private int notificationShown;

        public SessionHeartbeat(string? sessionId)
        {
            initialSessionId = sessionId;
            cancellationTokenSource = new CancellationTokenSource();
            // The loop starts immediately, so the first ping is sent before any interval has
            // passed.
            heartbeatTask = Task.Run(() => RunAsync(cancellationTokenSource.Token));
        }

        /// <summary>
        /// Sends a ping, then waits HeartbeatInterval, repeating until cancelled. A
        /// CommunicationServiceUnavailableException opens the recovery window: if a probe succeeds,
        /// the loop goes on to the next wait, and otherwise the user is notified and the loop ends.
        /// Any other exception notifies at once, with no recovery attempt. With no session id at
        /// the start, no ping is ever sent.
        /// </summary>
        private async Task RunAsync(CancellationToken cancellationToken)
        {
            if (string.IsNullOrEmpty(GetCurrentSessionId()))
                return;

            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    SendHeartbeat();
                }
                catch (CommunicationServiceUnavailableException exception)
                {
                    if (!await TryWaitForSessionRecoveryAsync(cancellationToken))
                    {
                        NotifyServiceUnavailable(exception);
                        return;
                    }
                }
                catch (Exception exception)
                {
                    NotifyServiceUnavailable(CommunicationServiceUnavailableException.CreateCommunicationError(
                        "sending heartbeat to CommunicationService",
                        exception));
                    return;
                }

                try
                {
                    // The token lets Dispose interrupt the wait. The synchronous pipe calls inside
                    // SendHeartbeat do not observe it.
                    await Task.Delay(HeartbeatInterval, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// A blank session id sends nothing and raises nothing. Pipe failures are turned into
        /// CommunicationServiceUnavailableException variants, which RunAsync treats as recoverable.
        /// </summary>
        private void SendHeartbeat()
        {
            var sessionId = GetCurrentSessionId();
            if (string.IsNullOrWhiteSpace(sessionId))
                return;

            using var pipeClient = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            try
            {
                pipeClient.Connect(ConnectionTimeout);
            }
            catch (TimeoutException exception)
            {
                // A connect timeout counts as a timeout, and other IO errors on connect, such as
                // no server listening, count as the service not running.
                throw CommunicationServiceUnavailableException.CreateTimeout("sending heartbeat to CommunicationService", exception);
            }
            catch (IOException exception)
            {
                throw CommunicationServiceUnavailableException.CreateNotRunning("sending heartbeat to CommunicationService", exception);
            }

            try
            {
                var heartbeatPayload = new HeartbeatPayload
                {
                    Status = "PING"
                };

                var envelope = NamedPipeEnvelope<HeartbeatPayload>.Create("HEARTBEAT", sessionId, heartbeatPayload);
                NamedPipeFraming.WriteAsync(pipeClient, envelope, CancellationToken.None)
                    .GetAwaiter()
                    .GetResult();

                var response = NamedPipeFraming.ReadAsync<HeartbeatPayload>(pipeClient, CancellationToken.None)
                    .GetAwaiter()
                    .GetResult();
                // An error envelope means the service answered but rejected the ping. It is
                // reported as a communication error and, like the others, triggers the recovery
                // window.
                if (response?.Error != null)
                {
                    throw CommunicationServiceUnavailableException.CreateCommunicationError(
                        "sending heartbeat to CommunicationService",
                        new ApplicationException(response.Error.Message));
                }
            }
            catch (EndOfStreamException exception)
            {
                // EndOfStreamException derives from IOException, so it has to be caught first. A
                // pipe that closes before the reply is reported as a disconnect.
                throw CommunicationServiceUnavailableException.CreateServiceDisconnected("sending heartbeat to CommunicationService", exception);
            }
            catch (IOException exception)
            {
                throw CommunicationServiceUnavailableException.CreateCommunicationError("sending heartbeat to CommunicationService", exception);
            }
        }

        /// <summary>
        /// Probes until one ping succeeds or the 45 second grace period ends. Any exception from a
        /// probe simply counts as a failed probe. Example: when each connect times out after 1
        /// second, a cycle takes about 3 seconds, giving roughly 15 probes.
        /// </summary>
        private async Task<bool> TryWaitForSessionRecoveryAsync(CancellationToken cancellationToken)
        {
            var deadlineUtc = DateTime.UtcNow + HeartbeatRecoveryGracePeriod;

            while (!cancellationToken.IsCancellationRequested && DateTime.UtcNow < deadlineUtc)
            {
                try
                {
                    SendHeartbeat();
                    return true;
                }
                catch (CommunicationServiceUnavailableException)
                {
                }
                catch (Exception)
                {
                }

                try
                {
                    await Task.Delay(HeartbeatRecoveryProbeDelay, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// The shared AppDomain slot wins when it holds a non-blank id. Otherwise the id given to
        /// the constructor is used.
        /// </summary>
        private string? GetCurrentSessionId()
        {
            var globalSessionId = AppDomain.CurrentDomain.GetData(CurrentSessionIdAppDomainKey) as string;
            if (!string.IsNullOrWhiteSpace(globalSessionId))
                return globalSessionId;

            return initialSessionId;
        }

        private void NotifyServiceUnavailable(CommunicationServiceUnavailableException exception)
        {
            if (Interlocked.Exchange(ref notificationShown, 1) != 0)
                return;

            var message = exception?.Message ?? Resource.communicationServiceUnavailableFallback;
            ShowServiceUnavailableMessage(message);
        }

        /// <summary>
        /// Writes the message to the Windows application event log first. With a WPF Application
        /// present, the dialog is queued on its dispatcher and the application shuts down after the
        /// user closes it. Without one, the box is shown on the heartbeat's own thread. Failures
        /// are swallowed because no caller is waiting on this background work.
        /// </summary>
        private void ShowServiceUnavailableMessage(string message)
        {
            try
            {
                var dialogMessage = Resource.serviceConnectFailed + "\r\n\r\n" + message;
                Program.WriteWindowsApplicationLog(dialogMessage, EventLogEntryType.Error, "DalroTec", "Application");
                
                if (Application.Current != null && Application.Current.Dispatcher != null)
                {
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        MessageBox.Show(dialogMessage, Resource.appErrorTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                        Application.Current?.Shutdown();
                    }));
                }
                else
                {
                    MessageBox.Show(dialogMessage, Resource.appErrorTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Cancels the loop, waits up to 5 seconds for it to end, then disposes the token source.
        /// The bounded wait keeps disposal from hanging the visual start when a ping is stuck in
        /// blocking pipe I/O.
        /// </summary>
        public void Dispose()
        {
            cancellationTokenSource.Cancel();

            try
            {
                heartbeatTask.Wait(TimeSpan.FromSeconds(5));
            }
            catch
            {
            }

            cancellationTokenSource.Dispose();
        }
    }
}
