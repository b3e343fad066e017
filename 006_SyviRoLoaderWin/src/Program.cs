/*
 * Starts a WPF application that stays alive until shut down explicitly, and on its Startup event
 * decides whether a server must be picked before the loader is launched. Command-line arguments
 * are reduced to a flag saying whether a server address was already given, plus an optional app
 * server filter. The chosen address, if any, is prefixed onto the first argument. A splash window
 * is then shown while the named-pipe launcher is called repeatedly until its reply carries no
 * continue marker or the retry budget runs out. Collected messages go to the Windows Application
 * event log, and a final error is shown in a dialog before the process exits.
 */
using SyviRo.Loader.Win.FastSplash;
using SyviRo.Loader.Win.ServerSelection;
using SyviRo.Loader.Win.Utils;
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Windows;

namespace SyviRo.Loader.Win
{
    /// <summary>
    /// Entry point procesu
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Holds the startup stopwatch in its own class so the stopwatch is created on first
        /// access, which Program's static constructor forces through Init.
        /// </summary>
        public static class ClassStartStopwatch
        {
            /// <summary>
            /// metoda pro pošťouchnutí kompilátoru pro správné pořadí statických inicializací
            /// </summary>
            public static void Init()
            {
                // Restart zeroes the elapsed time and starts counting again, so timing is measured
                // from Program's static initialization rather than from whenever the field
                // initializer happened to run.
                StartStopwatch.Restart();
            }

            /// <summary>
            ///     Stopky třídy Program
            /// </summary>
            [TaltatiaStaticConstantOK]
            public static readonly Stopwatch StartStopwatch = Stopwatch.StartNew();
        }

        /// <summary>
        /// Immutable result of ParseStartupArguments. A true IsServerAddressSpecified makes
        /// PostMain skip server selection. AppServerFilter is null when the directive is absent or
        /// has an empty value.
        /// </summary>
        private sealed class StartupArgumentInfo
        {
            public StartupArgumentInfo(bool isServerAddressSpecified, string appServerFilter)
            {
                IsServerAddressSpecified = isServerAddressSpecified;
                AppServerFilter = appServerFilter;
            }

            public bool IsServerAddressSpecified { get; }

            public string AppServerFilter { get; }
        }

        /// <summary>
        ///     Statický konstruktor je naplánován až tesně před vytvořením třídy.
        ///     Statické volání metody jen nahodí třídu, ale nevyvolá statický konstruktor čekající na inicializaci.
        ///     Proto je nejdříve třeba nahodit třídu pro správné pořadí statických inicializací.
        /// </summary>
        static Program()
        {
            // Touching the nested class here makes its stopwatch field initialize before any other
            // member of Program runs.
            ClassStartStopwatch.Init();
        }

        /// <summary>
        /// Used both as the maximum number of stacked error messages before giving up and as the
        /// sleep time in milliseconds between attempts.
        /// </summary>
        private const int ConnectAttempts = 100;

        /// <summary>
        /// Entry point
        /// </summary>
        /// <param name="args"></param>
        [STAThread]
        public static void Main(string[] args)
        {
            // Makes legacy code-page encodings available, since newer .NET runtimes do not include
            // them by default.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            LoaderRuntimeSupport.EnsureAssemblyResolveRegistered();
            WinOptionalProcessLog.Write("main start");

            try
            {
                App startApp = new App();
                startApp.Startup += a_Startup;
                // With explicit shutdown, closing the splash window does not end the application;
                // only Shutdown or Environment.Exit does.
                startApp.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                startApp.SessionEnding += a_SessionEnding;
                // Run blocks until shutdown; any exception escaping it is logged and reported in a
                // message box instead of ending the process unhandled.
                startApp.Run();
            }
            catch (Exception ex)
            {
                WinOptionalProcessLog.Write("main fatal exception: " + ex.Message);
                MessageBox.Show(ex.Message, Resource.appErrorTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        static void a_Startup(object sender, StartupEventArgs e)
        {
            // WPF startup arguments exclude the executable path, so PostMain sees only the
            // arguments the user supplied.
            PostMain(e.Args);
        }

        static void a_SessionEnding(object sender, SessionEndingCancelEventArgs e)
        {
            // Because shutdown mode is explicit, the session end has to request Shutdown itself or
            // the application would keep running.
            Application.Current.Shutdown();
        }

        /// <summary>
        /// operace začínající po startu
        /// </summary>
        /// <param name="args">argumenty</param>
        public static void PostMain(string[] args)
        {
            StartupArgumentInfo startupArgumentInfo = ParseStartupArguments(args);
            bool isSA = startupArgumentInfo.IsServerAddressSpecified;
            string appServerFilter = startupArgumentInfo.AppServerFilter;

            WinOptionalProcessLog.Write(string.Format("postmain start isSA={0} args={1}",
                isSA,
                args == null ? string.Empty : string.Join(" ", args)));

            // The server selection dialog opens only when no "#SA=" argument and no URL directive
            // naming a host were found.
            if (!isSA)
            {
                ClassStartStopwatch.StartStopwatch.Stop(); // stopovani prerusim aby se mereni jen jedne instance nemischalo s vytvarenim okna

                var serverSelection = new ServerSelection.ServerSelection();
                bool closeLoader;
                var selectedServerAddress =
                    serverSelection.TryOpenServerSelection(appServerFilter,
                        out closeLoader);
                // closeLoader set means the selection dialog asked to stop this instance, so
                // neither the splash nor any launch attempt happens.
                if (closeLoader)
                {
                    // Event žádá o zastavení běhu instance
                    return;
                }
                else if (!string.IsNullOrEmpty(selectedServerAddress))
                {
                    // set new Server Address
                    if (args == null || args.Length == 0)
                    {
                        // With no arguments a single empty one is created, so the selected address
                        // becomes the whole first argument.
                        args = new string[] { string.Empty };
                    }
                    // The address is prepended with no separator: address "srv" with first
                    // argument "-x" yields "srv-x".
                    args[0] = selectedServerAddress + args[0];
                }

                ClassStartStopwatch.StartStopwatch.Start(); // stopovani znovu spustim
            }

            var window = new LoaderFastSplashWindow();

            LoaderFastSplashControl splashControl = window.SplashControl;
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // Shown inactive and topmost, so the splash stays visible without taking focus from
            // other windows.
            window.ShowInactiveTopmost();
            splashControl.SetTextStatus(Resource.splashProgressText, null); // horni, prozatimni
            splashControl.DoRepaint();

            int i = 0;
            bool cont = true;
            var errors = new System.Collections.Generic.Stack<string>();
            splashControl.SetTextStatus(Resource.splashConnectService, null); // horni, prozatimni
            string errMessage = "";
            // Each pass runs one launch attempt; processMessage decides whether to retry, and an
            // exception ends the loop with its message kept as the final error.
            while (cont)
            {
                try
                {
                    errMessage = tryToStart(args, window, null);
                    cont = processMessage(ref errMessage);
                }
                catch (Exception exc)
                {
                    errMessage = exc.Message;
                    cont = false;
                }

                if (cont)
                {
                    // The current message is not yet pushed, so errors.Count + 1 is the number of
                    // the attempt just made whenever every earlier attempt left a message; after
                    // the first continuing reply it reads 1 / 100.
                    splashControl.SetTextStatus(Resource.splashConnectService + "\r\n" + Resource.attempt + " " + (errors.Count + 1).ToString() + " / " + ConnectAttempts.ToString(), null); // horni, prozatimni

                    // Once 100 messages are stacked, the next continuing reply stops the loop;
                    // errMessage is still non-empty, so it is treated as the final error below.
                    if (errors.Count >= ConnectAttempts)
                    {
                        splashControl.SetTextStatus(string.Format(System.Globalization.CultureInfo.CurrentUICulture, Resource.tooManyAttemptsFormat, errMessage), null);  // horni, prozatimni
                        cont = false;
                    }
                }

                // Every non-empty message is pushed, including the last one, so the stack also
                // contains the final error.
                if (!string.IsNullOrEmpty(errMessage))
                {
                    errors.Push(errMessage);
                }

                if (cont)
                {
                    // Waits ConnectAttempts milliseconds, i.e. 100 ms, on the UI thread before the
                    // next attempt.
                    Thread.Sleep(ConnectAttempts);
                }

                i++;
            }

            window.Close();

            var stringBuilder = new StringBuilder();
            // Popping the stack lists messages newest first, one per line.
            while (errors.Count > 0)
            {
                stringBuilder.Append(errors.Pop());
                stringBuilder.Append("\r\n");
            }

            var allErrors = stringBuilder.ToString();

            // Retry history is logged as Information even when a later attempt finally succeeded
            // and errMessage ended empty.
            if (!string.IsNullOrEmpty(allErrors))
            {
                WriteWindowsApplicationLog(allErrors, EventLogEntryType.Information);
                WinOptionalProcessLog.Write("postmain aggregated error: " + allErrors.Replace("\r", " ").Replace("\n", " | "));
            }

            // A non-empty errMessage after the loop means the last attempt failed, threw, or hit
            // the attempt limit.
            if (!string.IsNullOrEmpty(errMessage)) // error
            {
                WinOptionalProcessLog.Write("postmain final error: " + errMessage);
                WriteWindowsApplicationLog(errMessage + " lastError=" + allErrors, EventLogEntryType.Error);
                // errMessage was pushed onto the stack during the loop, so allErrors is non-empty
                // whenever this branch runs.
                if (!string.IsNullOrEmpty(allErrors))
                {
                     WriteWindowsApplicationLog(allErrors, EventLogEntryType.Information);
                    MessageBox.Show(GetStartupErrorDialogHeader(errMessage) + "\r\n\r\n" + errMessage, Resource.appErrorTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                }
                // Environment.Exit ends the process directly, bypassing the WPF message loop, and
                // reports exit code 0 even on failure.
                System.Environment.Exit(0);  // Exit application (works only with main thread) - https://social.msdn.microsoft.com/Forums/en-US/a36eb1cf-afcc-46dc-b318-c880a65bb913/what-is-the-way-to-close-winforms-application-from-another-thread?forum=winforms
            }
        }

        private static StartupArgumentInfo ParseStartupArguments(string[] args)
        {
            // Without arguments there is no server address and no filter, so server selection will
            // run unfiltered.
            if (args == null || args.Length == 0)
            {
                return new StartupArgumentInfo(false, null);
            }

            // isSA == IsServerAddressSpecified
            bool isServerAddressSpecified = false;
            // Argument scanning stops at the first argument containing "#SA=", so that argument
            // and every later one are left out of the directive text.
            string argumentText = BuildStartupArgumentText(args, ref isServerAddressSpecified);
            string urlDirective = GetDirectiveValueOrNull(argumentText, "URL");
            if (urlDirective != null)
            {
                // The compound OR lets a URL directive only set the flag, never clear a value
                // already set by "#SA=".
                isServerAddressSpecified |= IsServerAddressUrlDirective(urlDirective);
            }

            return new StartupArgumentInfo(isServerAddressSpecified, GetDirectiveValueOrNull(argumentText, "APP_SERVER_FILTER"));
        }

        /// <summary>
        /// Null arguments are skipped and each other one gets a leading space, so ["a", "b"]
        /// becomes " a b".
        /// </summary>
        private static string BuildStartupArgumentText(string[] args, ref bool isServerAddressSpecified)
        {
            StringBuilder argumentText = new StringBuilder();
            foreach (string arg in args)
            {
                if (arg == null)
                {
                    continue;
                }

                if (arg.Contains("#SA="))
                {
                    isServerAddressSpecified = true;
                    break;
                }

                argumentText.Append(' ');
                argumentText.Append(arg);
            }

            return argumentText.ToString();
        }

        /// <summary>
        /// Returns true only when a host remains after stripping the scheme prefix, "//" and
        /// credentials. A value like scheme-prefix + "//user:pw@srv:80/x" reduces to "srv:80" and
        /// returns true.
        /// </summary>
        private static bool IsServerAddressUrlDirective(string urlDirective)
        {
            // The appended "/" guarantees a separator, so "taltatia:host" still yields a part before
            // the first slash.
            string protocol = urlDirective + "/";
            if (protocol.StartsWith("taltatia:", StringComparison.Ordinal))
            {
                protocol = protocol.Substring("taltatia:".Length);
            }

            // trim "//"
            if (protocol.StartsWith("//", StringComparison.Ordinal))
            {
                protocol = protocol.Substring("//".Length);
            }

            // trim "/mnid"
            if (protocol.StartsWith("mnid/", StringComparison.Ordinal))
            {
                // The leading slash makes the separator index zero, so a value that begins with
                // "mnid/" after stripping never counts as naming a server.
                protocol = "/" + protocol;
            }

            int separatorIndex = protocol.IndexOf("/");
            // A separator at index 0 means nothing precedes the first slash; an empty directive,
            // which becomes "/", ends here as false.
            if (separatorIndex <= 0)
            {
                return false;
            }

            // all before "/" can be only http...:
            protocol = protocol.Substring(0, separatorIndex);
            int urlIndex = protocol.IndexOf("@");
            if (urlIndex > -1)
            {
                // trim "login:password@"
                protocol = protocol.Substring(urlIndex + 1);
            }

            // Input like "user@" leaves nothing after the credentials and so returns false.
            return !string.IsNullOrEmpty(protocol);
        }

        /// <summary>
        /// Folds empty input and empty directive values into null, so callers need only one null
        /// check.
        /// </summary>
        private static string GetDirectiveValueOrNull(string fullArg, string directiveName)
        {
            if (string.IsNullOrEmpty(fullArg))
            {
                return null;
            }

            string value = LoaderStoragePaths.GetDirective(fullArg, directiveName, StringComparison.Ordinal);
            return string.IsNullOrEmpty(value) ? null : value;
        }

        /// <summary>
        ///     Windows Application Log
        /// </summary>
        /// <param name="message">message</param>
        /// <param name="logType">log type</param>
        /// <param name="sourceName">source name</param>
        /// <param name="logName">log name</param>
        public static void WriteWindowsApplicationLog(string message, EventLogEntryType logType, string sourceName = "DalroTec", string logName = "Application")
        {
            try
            {
                // Checking or creating an event source can throw when the process lacks the
                // required rights; the catch below swallows that and any other failure, so logging
                // never interrupts startup.
                if (!EventLog.SourceExists(sourceName))
                {
                    EventLog.CreateEventSource(sourceName, logName);
                }

                if (string.IsNullOrEmpty(message))
                {
                    message = "Empty message";
                }

                // Caps the message at 900 characters plus "..." before the fixed footer is
                // appended, which keeps every entry bounded.
                if (message.Length > 900)
                {
                    message = message.Substring(0, 900) + "...";
                }

                message += "\r\n\r\nhttp://support.vendor.example/event/1111";
                EventLog.WriteEntry(sourceName, message, logType, CommunicationCore.WindowsLog.LoaderMessage);
            }
            catch (Exception)
            {
                // nothing we can do if fail
            }
        }

        /// <summary>
        /// A case-insensitive "[:CONTINUE]" marker requests another attempt, and both markers are
        /// stripped from the message passed back by ref. For example, "[:CONTINUE][:ERROR]timeout"
        /// becomes "timeout" and returns true. A message made only of markers ends up empty and
        /// returns false, which PostMain treats as success.
        /// </summary>
        static bool processMessage(ref string msg)
        {
            bool cont = false; // co dal - dale se i pokouset

            if (msg.IndexOf("[:CONTINUE]", StringComparison.OrdinalIgnoreCase) > -1)
            {
                msg = msg.Replace("[:CONTINUE]", "").Replace("[:ERROR]", "");
                cont = true;
                WinOptionalProcessLog.Write("processMessage continue");
            }

            if (string.IsNullOrEmpty(msg))
            {
                cont = false;
            }
            else
            {
                WinOptionalProcessLog.Write("processMessage msg=" + msg.Replace("\r", " ").Replace("\n", " | "));
            }

            return cont;
        }

        /// <summary>
        /// Each attempt creates a new named-pipe launcher and shares the startup stopwatch with it;
        /// the splash page argument is always null from PostMain.
        /// </summary>
        static string tryToStart(string[] args, LoaderFastSplashWindow loaderSplashWindow, LoaderFastSplashPage loaderSplashPage)
        {
            var npipe = new LoaderInNewProcessNamedPipes();
            return npipe.Start(args, "Win", loaderSplashWindow, loaderSplashPage, ClassStartStopwatch.StartStopwatch);
        }

        private static string GetStartupErrorDialogHeader(string errorMessage)
        {
            // Blank messages fall back to the generic startup-failure header.
            if (string.IsNullOrWhiteSpace(errorMessage))
            {
                return Resource.appStartupFailed;
            }

            return LooksLikeCommunicationServiceStartupError(errorMessage)
                ? Resource.serviceConnectFailed
                : Resource.appStartupFailed;
        }

        private static bool LooksLikeCommunicationServiceStartupError(string errorMessage)
        {
            if (string.IsNullOrWhiteSpace(errorMessage))
            {
                return false;
            }

            // Prefix checks compare against localized resource texts using the current culture,
            // while the substring checks ignore case and match messages that name communication or
            // service components.
            return errorMessage.StartsWith(Resource.communicationInvalidResponse, StringComparison.CurrentCulture)
                || errorMessage.StartsWith(Resource.communicationReportsError, StringComparison.CurrentCulture)
                || errorMessage.StartsWith(Resource.communicationTimeout, StringComparison.CurrentCulture)
                || errorMessage.StartsWith(Resource.communicationNotAvailable, StringComparison.CurrentCulture)
                || errorMessage.StartsWith(Resource.communicationGenericError, StringComparison.CurrentCulture)
                || errorMessage.StartsWith(Resource.communicationConnectionInterrupted, StringComparison.CurrentCulture)
                || errorMessage.StartsWith(Resource.communicationServiceUnavailableFallback, StringComparison.CurrentCulture)
                || errorMessage.StartsWith(Resource.startNonvisualResponseTimeout, StringComparison.CurrentCulture)
                || errorMessage.IndexOf("CommunicationService", StringComparison.OrdinalIgnoreCase) >= 0
                || errorMessage.IndexOf("CommunicationCore", StringComparison.OrdinalIgnoreCase) >= 0
                || errorMessage.IndexOf("TALTATIA Update Client", StringComparison.OrdinalIgnoreCase) >= 0
                || errorMessage.IndexOf("Instalace služby TALTATIA", StringComparison.OrdinalIgnoreCase) >= 0
                || errorMessage.IndexOf("Sdílená cache CommunicationCore", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
