/*
 * Runs the client side of loader startup. It finds a Loader.xml configuration, picks server
 * addresses from the command line or the configuration defaults, and connects over TCP. It then
 * agrees with the server which loader and communication assemblies to use, unpacking
 * gzip-compressed copies into versioned local folders. StartNonVisual hands the connection to
 * NonvisualLoaderHelper, while proxyStart runs the handshake through ProxyProcessLoader, whose
 * callback proxyPostRun mirrors the client files into a version folder, reusing matches from older
 * folders and fetching the rest in chunks with DownloadFile. Results travel as strings whose
 * [:CONTINUE], [:RESTART] or [:ERROR] markers tell the caller how to proceed. proxyStart stores
 * the target folder in a field that proxyPostRun reads, checkInside confines composed paths to
 * their base folder, and DeleteOldFolders trims old version folders by their LastUsage stamp.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Runtime.InteropServices;
using System.Diagnostics;
using SyviRo.Loader.CommunicationCore.Tcp.Shared;
using Microsoft.Win32;
using System.Linq;
using System.Threading;

using Timer = System.Threading.Timer;
using SyviRo.Loader.CommunicationCore.LoaderCore;


namespace SyviRo.Loader.CommunicationCore {

    /// <summary>
    /// Instance state is limited to the stack-trace timer, the client version last reported by the
    /// server and the folder proxyStart was told to fill; the remaining logic is in static helpers.
    /// </summary>
    public class Communication : MarshalByRefObject {
        /// <summary>
        /// Static instance of the nested stopwatch holder; the stopwatch itself lives in a static
        /// field of the nested type, not in this object.
        /// </summary>
        public static ClassStartStopwatch classStartStopwatch = new ClassStartStopwatch();
        /// <summary>
        /// Set by proxyPostRun from the server's reply and used there as the name of the version
        /// folder that files are placed in.
        /// </summary>
        private string clientVersion = null;
        /// <summary>
        /// Target root for proxyPostRun, taken from proxyStart's shareToFolder; when null or empty
        /// the common folder is used instead.
        /// </summary>
        private string clientFolderPath;
        /// <summary>
        /// How many client version folders DeleteOldFolders keeps besides the current one; older
        /// ones, ranked by LastUsage, are deleted.
        /// </summary>
        private const int NumberOfClientFolders = 5;
        /// <summary>
        /// How many loader version folders DeleteOldFolders keeps besides the current loader
        /// version; older ones, ranked by LastUsage, are deleted.
        /// </summary>
        private const int NumberOfLoaderFolders = 5;
        /// <summary>
        /// Held so the periodic stack-trace timer stays referenced and can be disposed when
        /// StartStackTraceLogTimer is called again.
        /// </summary>
        private Timer stackTimer;


        /// <summary>
        /// Joins the arguments, rewrites any URL directive, then connects and hands off to
        /// NonvisualLoaderHelper.ProcessVisualLoader. Returns an empty string on success, a line
        /// break plus [:CONTINUE] when no server accepts a connection, and an error text ending in
        /// a marker when anything throws. The splash objects are only passed through to
        /// ConnectServer.
        /// </summary>
        public string StartNonVisual(string[] args, string clientType, string lastErrors, object loaderSplashWindow, object loaderSplashPage) {

            // A null or empty array becomes one empty argument, so the join loop below still
            // produces a (blank) command line.
            if (args == null || args.Length == 0) {
                args = new string[] { "" };
            }
            string line = "";
            // A space is added only once something has been collected, so leading empty arguments
            // add nothing: {"", "a", "b"} gives "a b".
            foreach (string a in args) {
                if (!String.IsNullOrEmpty(line)) {
                    line += " ";
                }
                line += a;
            }
            // processUrl may replace the URL directive with equivalent F, U, P, SA and URL_PATH
            // directives, so everything below sees the rewritten line.
            processUrl(ref line);
            // From here on the whole command line is carried as a single argument, which
            // ProcessVisualLoader receives.
            args = new string[] { line };

            // The #STACK_TRACE; directive, matched without regard to case, starts periodic stack
            // dumps into ClientStackTrace.txt in the user folder.
            if (args[0].IndexOf("#STACK_TRACE;", StringComparison.OrdinalIgnoreCase) > -1) {
                string fPath = Path.Combine(ClientHelper.GetUserFolderPath(), "ClientStackTrace.txt");
                StartStackTraceLogTimer(fPath);
            }

            string retValue = "";
            try {
                // Logged to the Windows Application event log before any file work, so a start is
                // recorded even if the steps below fail.
                WindowsLog.WriteClientWindowsApplicationLog("Loader is starting", new object(), (int)WindowsEventId.ClientStart, @"TALTATIA Client", @"Application");

                // Polls every 100 ms and keeps waiting for as long as LetItBe.log exists in the
                // user folder; there is no time limit.
                while (File.Exists(Path.Combine(ClientHelper.GetUserFolderPath(), "LetItBe.log"))) {
                    Thread.Sleep(100);
                }

                // A fixed version subfolder of Communication under the user folder is removed with
                // all its content on every start.
                string communicationDir = Path.Combine(ClientHelper.GetUserFolderPath(), "Communication", "11.2.0.85");
                if (Directory.Exists(communicationDir)) {
                    Directory.Delete(communicationDir, true);
                }

                  // Loader.xml is looked up per user first. When it is absent it is copied from
                  // the common folder, or failing that from SourceDirPath in the current user's
                  // registry key, in which case the common folder also receives a copy.
                  string loaderXmlPath = Path.Combine(ClientHelper.GetUserFolderPath(), "Loader.xml");

                if (!File.Exists(loaderXmlPath)) {
                    var commonLoaderXmlPath = Path.Combine(ClientHelper.GetCommonFolderPath(), "Loader.xml");
                    if (File.Exists(commonLoaderXmlPath)) {
                        File.Copy(commonLoaderXmlPath, loaderXmlPath);
                    } else {
                        // copy from Source
                        RegistryKey regCommunication = Registry.CurrentUser.OpenSubKey(@"Software\TALTATIA Software\TALTATIA Client", false);
                        if (regCommunication != null) {
                            // GetValue returns null when the value is missing; the ToString call
                            // then throws into the catch below, which turns it into a [:CONTINUE]
                            // result.
                            string SourceDirPath = Path.Combine(regCommunication.GetValue("SourceDirPath").ToString(), "Loader.xml");
                            if (File.Exists(SourceDirPath)) {
                                File.Copy(SourceDirPath, loaderXmlPath);
                                File.Copy(SourceDirPath, commonLoaderXmlPath);
                            }
                        }
                    }
                }

                TaltatiaClientConnectionsConfiguration clientConfiguration = new TaltatiaClientConnectionsConfiguration(loaderXmlPath);
                List<ServerAddress> servers = new List<ServerAddress>();
                SyviRo.Loader.CommunicationCore.LoaderCore.ServerAddress serverAddress;
                LoaderCommunicationTcpClient tcpLoaderClient;

                // Servers named on the command line take priority; the configuration's default
                // servers are used only when the line yields none.
                if (!string.IsNullOrEmpty(line)) {
                    SyviRo.Loader.CommunicationCore.LoaderCore.ServerAddress.GetServers(line, clientConfiguration, servers);
                }
                if (servers.Count == 0) {
                    SyviRo.Loader.CommunicationCore.LoaderCore.ServerAddress.GetDefaultServers(clientConfiguration, servers);
                }
                // The Web client type, compared without case, is passed as a flag both to the
                // connection attempt and to the loader processing.
                if (NonvisualLoaderHelper.ConnectServer(servers, line, loaderXmlPath, out serverAddress, out tcpLoaderClient, (string.Compare(clientType, "Web", StringComparison.OrdinalIgnoreCase) == 0), loaderSplashWindow, loaderSplashPage)) {
                    string userFolderPathLoader = ClientHelper.GetUserFolderPathVisLoader();
                    // Look at loaderfolder on client, delete all subfolders except NumberOfLoaderFolders last folders
                    List<string> localLoaderVersions = NonvisualLoaderHelper.GetVisLoaderVersions(userFolderPathLoader);
                    // The loader versions found under the user's VisLoader folder are offered to
                    // the server together with the single joined argument.
                    NonvisualLoaderHelper.ProcessVisualLoader(tcpLoaderClient, serverAddress, localLoaderVersions, userFolderPathLoader, (string.Compare(clientType, "Web", StringComparison.OrdinalIgnoreCase) == 0), args);
                } else {
                    // An unreachable server list is not treated as an exception; the caller gets a
                    // line break followed by the continue marker.
                    retValue = string.Format("{0}[:CONTINUE]", "\r\n");
                }
            } catch (Exception e) {
                // Messages that already contain [:CONTINUE] or [:RESTART] are kept as they are;
                // others get [:CONTINUE] appended, e.g. "Timeout" becomes "Timeout[:CONTINUE]".
                string retS = e.Message;
                TaltatiaTcpShared.Fail("Communication.StartNonVisual {0}", e);
                // A server response length error is always downgraded from restart to continue
                // before the marker check below.
                if (retS.IndexOf("Invalid server response length") > -1) {
                    retS = retS.Replace("[:RESTART]", "[:CONTINUE]");
                }
                if (retS.IndexOf("[:CONTINUE]") > -1 || retS.IndexOf("[:RESTART]") > -1) {
                    retValue = retS;
                } else {
                    retValue = string.Format("{0}[:CONTINUE]", retS);
                }
                lastErrors = retValue;
                // Only messages carrying [:ERROR] and neither of the other two markers are written
                // to the event log, with the full exception text.
                if (e.Message.IndexOf("[:RESTART]") == -1 && e.Message.IndexOf("[:CONTINUE]") == -1 && e.Message.IndexOf("[:ERROR]") > -1) {
                    WindowsLog.WriteClientWindowsApplicationLog(e.Message + "\r\n\r\n" + e.ToString(), new object(), (int)WindowsEventId.ClientError, @"TALTATIA Client", @"Application");
                }
            }
            // Every outcome, including the empty success string, is logged through the shared info
            // channel before returning.
            TaltatiaTcpShared.Info("Communication.StartNonVisual {0}", retValue);
            return retValue;
        }

        /// <summary>
        /// Turns a URL directive into separate directives placed in front of the command line,
        /// after removing the URL directive itself. The scheme prefix and a leading // are stripped
        /// first. A line without a URL directive is left unchanged.
        /// </summary>
        private void processUrl(ref string commandLine) {
            string urlOpt = ClientHelper.PBTrim(ClientHelper.GetDirective(commandLine, "URL", StringComparison.Ordinal));
            if (!String.IsNullOrEmpty(urlOpt)) {
                urlOpt = ClientHelper.RemoveFromBegin(urlOpt, "taltatia:");
                urlOpt = ClientHelper.RemoveFromBegin(urlOpt, "//");
                // A value starting with mnid/ gets a leading slash, so the first slash sits at the
                // very start and nothing comes before it.
                if (urlOpt.StartsWith("mnid/")) {
                    urlOpt = "/" + urlOpt;
                }

                // A non-positive position is replaced by length plus one, which points just past
                // the end of the text before the left and mid parts are cut.
                int pos = ClientHelper.PBPos(urlOpt, "/", StringComparison.Ordinal);
                if (pos <= 0) {
                    pos = ClientHelper.PBLen(urlOpt) + 1;
                }
                // The text before the slash is the connection part and the rest is the path. The
                // connection part is divided at @: the part before feeds file path, domain and
                // password, and the part after becomes the SA value.
                string authInfo = ClientHelper.PBLeft(urlOpt, pos - 1);
                string url_path = ClientHelper.PBMid(urlOpt, pos + 1);
                pos = ClientHelper.PBPos(authInfo, "@", StringComparison.Ordinal);
                string server = ClientHelper.PBLeft(authInfo, pos - 1);
                string login = ClientHelper.PBMid(authInfo, pos + 1);
                // The part before @ is split at a colon into the F value and a remainder, and the
                // remainder at its next colon into domain and password.
                pos = ClientHelper.PBPos(server, ":", StringComparison.Ordinal);
                if (pos <= 0) {
                    pos = ClientHelper.PBLen(server) + 1;
                }
                string filePath = ClientHelper.PBLeft(server, pos - 1);
                string domain = ClientHelper.PBMid(server, pos + 1);
                pos = ClientHelper.PBPos(domain, ":", StringComparison.Ordinal);
                if (pos <= 0) {
                    pos = ClientHelper.PBLen(domain) + 1;
                }
                string password = ClientHelper.PBMid(domain, pos + 1);
                domain = ClientHelper.PBLeft(domain, pos - 1);
                string newCommandLine = "";
                // The file path is written with a leading ! inside the F directive.
                if (!String.IsNullOrEmpty(filePath)) {
                    newCommandLine += ClientHelper.ToDirective("!" + filePath, "F");
                }
                // nologin suppresses every login directive. integrated requests an integrated
                // login attempt instead of a U directive, and any other non-empty domain becomes a
                // U directive. In every case but nologin, #DO_LOGIN; follows, even for an empty
                // domain.
                if (!String.Equals(domain, "nologin", StringComparison.OrdinalIgnoreCase)) {
                    if (String.Equals(domain, "integrated", StringComparison.OrdinalIgnoreCase)) {
                        newCommandLine += "#DO_INTEGRATED_LOGIN=TRY;";
                    } else if (!String.IsNullOrEmpty(domain)) {
                        newCommandLine += ClientHelper.ToDirective(domain, "U");
                    }
                    newCommandLine += "#DO_LOGIN;";
                }
                if (!String.IsNullOrEmpty(password)) {
                    newCommandLine += ClientHelper.ToDirective(password, "P");
                }
                if (!String.IsNullOrEmpty(login)) {
                    newCommandLine += ClientHelper.ToDirective(login, "SA");
                }
                if (!String.IsNullOrEmpty(url_path)) {
                    newCommandLine += ClientHelper.ToDirective(url_path, "URL_PATH");
                }
                // Generated directives go first, followed by the original line minus its URL
                // directive.
                commandLine = newCommandLine + ClientHelper.RemoveDirective(commandLine, "URL");
            }
        }

        /// <summary>
        /// Overload without splash objects; passes null for both.
        /// </summary>
        public string StartNonVisual(string[] args, string clientType, string lastErrors) {
            return StartNonVisual(args, clientType, lastErrors, null, null);
        }

        /// <summary>
        /// Starts periodic stack trace logging
        /// </summary>
        /// <param name="fPath">Path of the stack trace log file</param>
        private void StartStackTraceLogTimer(string fPath) {
            // Any existing log is deleted and an empty file created, so each traced run starts
            // fresh. Errors here are ignored, and createStackTrace writes only while the file
            // exists.
            try {
                File.Delete(fPath);
                if (!File.Exists(fPath)) {
                    File.Create(fPath).Close();
                }
            } catch {
            }

            // A timer from an earlier call is disposed first, so only one timer writes to the
            // file.
            if (stackTimer != null) {
                stackTimer.Dispose();
                stackTimer = null;
            }
            //Create an AutoResetEvent to signal the timeout threshold in the timer callback has been reached.
            AutoResetEvent autoEvent = new AutoResetEvent(false);
            TimerCallback callback = createStackTrace;
            // First tick after 100 ms, then every 500 ms until the timer is disposed; the
            // AutoResetEvent is handed to each callback as its state.
            stackTimer = new Timer(callback, autoEvent, 100, 500);
        }

        /// <summary>
        /// Appends one trace per tick: a separator line, a timestamp line and the trace text, all
        /// UTF-8. The trace is of Thread.CurrentThread, which for a System.Threading.Timer callback
        /// is the pool thread running the callback.
        /// </summary>
        private void createStackTrace(object stateInfo) {
            string fPath = Path.Combine(ClientHelper.GetUserFolderPath(), "ClientStackTrace.txt");
            string st = TaltatiaStackTrace.GetStackTraceString(System.Threading.Thread.CurrentThread);
            AutoResetEvent autoEvent = (AutoResetEvent)stateInfo;
            // Nothing is written when the file is missing, for example when it could not be
            // created, or when the trace is empty.
            if (File.Exists(fPath) && !String.IsNullOrEmpty(st)) {
                // open file for write
                try {
                    // Opened per tick in append mode with read/write sharing, so readers and the
                    // next tick can open it; I/O errors are swallowed so they cannot escape the
                    // timer callback.
                    FileStream fs = File.Open(fPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                    string separator = "*******************************************************************************\r\n";
                    string nextTime = "****** NextTrace DateTime:" + DateTime.Now.ToString("yyyy.MM.dd hh:mm:ss.fff") + "\r\n";
                    // GetBytes emits no byte-order mark even with the BOM flag set, so the
                    // appended chunks form continuous text.
                    byte[] bytes = new UTF8Encoding(true).GetBytes(separator);
                    fs.Write(bytes, 0, bytes.Length);
                    bytes = new UTF8Encoding(true).GetBytes(nextTime);
                    fs.Write(bytes, 0, bytes.Length);
                    bytes = new UTF8Encoding(true).GetBytes(st);
                    fs.Write(bytes, 0, bytes.Length);
                    fs.Close();
                } catch {
                }
            }
            // The event is set after every tick, whether or not anything was written.
            autoEvent.Set();
        }
        /// <summary>
        /// Performs the connection step of StartNonVisual without URL rewriting or folder cleanup.
        /// Returns the connected client, or null when no server accepts, and rethrows any failure
        /// as an ApplicationException with the same message. The Web flag is always false here.
        /// </summary>
        private LoaderCommunicationTcpClient connect(string[] args, string clientType, string lastErrors, object loaderSplashWindow, object loaderSplashPage, out SyviRo.Loader.CommunicationCore.LoaderCore.ServerAddress serverAddress) {
            try {
                while (File.Exists(Path.Combine(ClientHelper.GetUserFolderPath(), "LetItBe.log"))) {
                    Thread.Sleep(100);
                }

                string loaderXmlPath = Path.Combine(ClientHelper.GetUserFolderPath(), "Loader.xml");

                if (!File.Exists(loaderXmlPath)) {
                    var commonLoaderXmlPath = Path.Combine(ClientHelper.GetCommonFolderPath(), "Loader.xml");
                    if (File.Exists(commonLoaderXmlPath)) {
                        File.Copy(commonLoaderXmlPath, loaderXmlPath);
                    } else {
                        // copy from Source
                        RegistryKey regCommunication = Registry.CurrentUser.OpenSubKey(@"Software\TALTATIA Software\TALTATIA Client", false);
                        if (regCommunication != null) {
                            string SourceDirPath = Path.Combine(regCommunication.GetValue("SourceDirPath").ToString(), "Loader.xml");
                            if (File.Exists(SourceDirPath)) {
                                File.Copy(SourceDirPath, loaderXmlPath);
                                File.Copy(SourceDirPath, commonLoaderXmlPath);
                            }
                        }
                    }
                }

                TaltatiaClientConnectionsConfiguration clientConfiguration = new TaltatiaClientConnectionsConfiguration(loaderXmlPath);
                List<SyviRo.Loader.CommunicationCore.LoaderCore.ServerAddress> servers = new List<SyviRo.Loader.CommunicationCore.LoaderCore.ServerAddress>();
                string cmdLine = null;
                // Arguments are concatenated with no separator, so {"a", "b"} becomes "ab"; with
                // an empty array cmdLine stays null and the default servers are used.
                if (args.Length != 0) {
                    foreach (string arg in args) {
                        cmdLine += arg;
                    }
                }
                if (!string.IsNullOrEmpty(cmdLine)) {
                    SyviRo.Loader.CommunicationCore.LoaderCore.ServerAddress.GetServers(cmdLine, clientConfiguration, servers);
                }
                if (servers.Count == 0) {
                    SyviRo.Loader.CommunicationCore.LoaderCore.ServerAddress.GetDefaultServers(clientConfiguration, servers);
                }
                LoaderCommunicationTcpClient tcpLoaderClient;
                if (NonvisualLoaderHelper.ConnectServer(servers, cmdLine, loaderXmlPath, out serverAddress, out tcpLoaderClient, false, loaderSplashWindow, loaderSplashPage)) {
                    return tcpLoaderClient;
                }
                return null;
            } catch (Exception exception) {
                throw new ApplicationException(exception.Message, exception);
            }
        }
        /// <summary>
        /// Runs the loader handshake against the default servers from the common Loader.xml, then,
        /// through the start callback, syncs the client files into shareToFolder or the common
        /// folder. Returns the string ProxyProcessLoader produces, an empty string when no server
        /// connects, or a marked message when something throws inside the try.
        /// </summary>
        public string proxyStart(string[] args, string clientType, string lastErrors, string shareToFolder) {
            LoaderCommunicationTcpClient tcpLoaderClient;
            SyviRo.Loader.CommunicationCore.LoaderCore.ServerAddress serverAddress;
            string retValue = "";
            // Read later by proxyPostRun, so it must be set before the handshake runs.
            clientFolderPath = shareToFolder;

            string loaderXmlPath = Path.Combine(ClientHelper.GetCommonFolderPath(), "Loader.xml");

            // Only on Windows, a missing common Loader.xml is copied from SourceDirPath under the
            // default user profile's registry key; no per-user file is involved here.
            if (!File.Exists(loaderXmlPath) && RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) {
                RegistryKey regDefault = Registry.Users.OpenSubKey(@".DEFAULT\Software\TALTATIA Software\TALTATIA Client", false);
                if (regDefault != null) {
                    string SourceDirPath = Path.Combine(regDefault.GetValue("SourceDirPath")?.ToString(), "Loader.xml");
                    if (File.Exists(SourceDirPath)) {
                        File.Copy(SourceDirPath, loaderXmlPath);
                    }
                }
            }

            TaltatiaClientConnectionsConfiguration clientConfiguration = new TaltatiaClientConnectionsConfiguration(loaderXmlPath);
            List<SyviRo.Loader.CommunicationCore.LoaderCore.ServerAddress> servers = new List<SyviRo.Loader.CommunicationCore.LoaderCore.ServerAddress>();

            // The list is always empty at this point, so only the configuration's default servers
            // are tried and the command-line arguments are not consulted.
            if (servers.Count == 0) {
                SyviRo.Loader.CommunicationCore.LoaderCore.ServerAddress.GetDefaultServers(clientConfiguration, servers);
            }

            try {
                if (proxyConnectServer(servers, null, loaderXmlPath, out serverAddress, out tcpLoaderClient)) {
                    // Loader versions are kept in VisLoader under the common folder, created on
                    // demand, rather than in the per-user loader folder.
                    string userFolderPathLoader = Path.Combine(ClientHelper.GetCommonFolderPath(), "VisLoader");
                    if (!Directory.Exists(userFolderPathLoader)) {
                        Directory.CreateDirectory(userFolderPathLoader);
                    }

                    // Look at loader folder on client, delete all subfolders except NumberOfLoaderFolders last folders
                    List<string> localLoaderVersions = NonvisualLoaderHelper.GetVisLoaderVersions(userFolderPathLoader);
                    // With startVisual false, ProxyProcessLoader reports problems as returned
                    // strings. The callback runs proxyPostRun only after both assemblies were
                    // checked and no restart is needed.
                    string s = ProxyProcessLoader(tcpLoaderClient, serverAddress, localLoaderVersions, userFolderPathLoader,
                                                    false, null, false, (newVisualLoader, commLoaderVersion, clientInfoRequest, clientInfoResponse) => {
                                                        proxyPostRun(tcpLoaderClient, serverAddress, clientInfoRequest, clientInfoResponse, false, null);
                                                    });
                    // The contract is closed after the download work of the callback has finished.
                    tcpLoaderClient.DisconnectContract();
                    retValue = s;
                }
            } catch (Exception exception) {
                // Same rule as StartNonVisual without the response-length special case: marked
                // messages pass through and others gain [:CONTINUE].
                if (exception.Message.IndexOf("[:CONTINUE]") > -1 || exception.Message.IndexOf("[:RESTART]") > -1) {
                    retValue = exception.Message;
                } else {
                    retValue = String.Format("{0}[:CONTINUE]", exception.Message);
                }
            }
            return retValue;
        }
        /// <summary>
        /// Succeeds when proxyTryConnect picked a server; any exception counts as failure, leaving
        /// both outputs null.
        /// </summary>
        private bool proxyConnectServer(List<SyviRo.Loader.CommunicationCore.LoaderCore.ServerAddress> servers, string addresses, string loaderXmlPath, out SyviRo.Loader.CommunicationCore.LoaderCore.ServerAddress serverAddress, out LoaderCommunicationTcpClient tcpLoaderClient) {

            tcpLoaderClient = null;
            serverAddress = null;
            try {
                string addressInfo;
                int addressCount;
                proxyTryConnect(servers, out tcpLoaderClient, out serverAddress, out addressInfo, out addressCount);
                if (serverAddress == null) {
                    return false;
                }
                return true;
            } catch {
                return false;
            }
        }
        /// <summary>
        /// Tries the servers in list order and keeps the first that connects; each failure is
        /// logged and its message appended after that server's line in AddressInfo. addressCount
        /// includes the successful server: with three servers where the first fails and the second
        /// connects, it ends at 2 and AddressInfo holds two server lines, the first with its error.
        /// </summary>
        public void proxyTryConnect(List<SyviRo.Loader.CommunicationCore.LoaderCore.ServerAddress> servers, out LoaderCommunicationTcpClient tcpLoaderClient, out SyviRo.Loader.CommunicationCore.LoaderCore.ServerAddress ServerAddress, out string AddressInfo, out int addressCount) {
            tcpLoaderClient = null;
            ServerAddress = null;
            AddressInfo = "\r\n";
            addressCount = 0;
            try {
                foreach (SyviRo.Loader.CommunicationCore.LoaderCore.ServerAddress serverAddress in servers) {
                    AddressInfo += "\r\n" + serverAddress.ToString();
                    addressCount++;
                    try {
                        // When ConnectTcpServer throws, tcpLoaderClient is not assigned for that
                        // server, so on total failure both outputs remain null.
                        tcpLoaderClient = NonvisualLoaderHelper.ConnectTcpServer(serverAddress);
                        ServerAddress = serverAddress;
                        break;
                    } catch (Exception e2) {
                        TaltatiaTcpShared.Fail("Communication.proxyTryConnect {0}", e2);
                        AddressInfo += " (" + e2.Message + ")";
                    }
                }
            } catch (Exception) {
            }
        }

        /// <summary>
        /// Callback body used by proxyStart. Asks the server for the client file list and makes
        /// sure each file is present under the client version folder by checksum, copying it from
        /// other version folders or downloading it, then trims old folders. Failures are logged and
        /// rethrown with [:CONTINUE] appended, unless the message already holds [:RESTART].
        /// </summary>
        private void proxyPostRun(LoaderCommunicationTcpClient tcpLoaderClient, SyviRo.Loader.CommunicationCore.LoaderCore.ServerAddress serverAddress, LoaderCommData dataFromClient, LoaderCommData dataFromServer, bool isWeb, string[] args) {
            try {
                // Without a client the method returns quietly and no download happens.
                if (tcpLoaderClient == null) {
                    string m = String.Format("Application server communication error.\r\n Server {0}", serverAddress);
                    return;
                }
                // The version from the first handshake response names the target folder and is
                // also stored on the instance.
                clientVersion = dataFromServer.ClientVersion;
                string userFolderPathClient = string.IsNullOrEmpty(clientFolderPath) ? ClientHelper.GetCommonFolderPath() : clientFolderPath;

                // Get client's list of files
                LoaderCommData request = new LoaderCommData() {
                    MessageType = "GetDownloadInfo",
                };
                LoaderCommData response = tcpLoaderClient.ProcessLoaderCommunicationWithResponse(request);

                // Any reply other than DownloadInfo aborts the sync.
                if (response.MessageType != "DownloadInfo") {
                    throw new ApplicationException("Unexpected response " + response.MessageType);
                }
                List<ClientFileInfo> filesClient = response.ClientDownloadInfo.FilesToClient;
                // checkInside rejects a server version string that would lead outside the root,
                // for example one containing .. segments.
                string clientVersionDir = checkInside(userFolderPathClient, Path.Combine(userFolderPathClient, clientVersion));
                try {
                    // A failure to create the folder is only logged and the sync continues.
                    if (!Directory.Exists(clientVersionDir)) {
                        Directory.CreateDirectory(clientVersionDir);
                    }
                } catch (Exception e) {
                    TaltatiaTcpShared.Fail("proxyPostRun CreateDirectory {0} - {1}", clientVersionDir, e);
                }
                // Listed after the version folder is created, so the current version normally gets
                // its own ChecksumFile; the dictionary keys are the lowercased folder names.
                List<string> clientFolders = ClientHelper.GetSubFolders(userFolderPathClient);
                Dictionary<string, ChecksumFile> checksumFiles = clientFolders.ToDictionary(f => f.ToLowerInvariant(), f => new ChecksumFile(Path.Combine(userFolderPathClient, f), null, true, false, ""));
                try {
                    //download needed files
                    List<ClientFileInfo> filesToDownload = new List<ClientFileInfo>();
                    long totalSizeToDownload = 0;
                    // The first pass decides what to fetch. A file whose checksum already matches
                    // in the current folder stays. Otherwise any stale copy is deleted and an
                    // identical file from another version folder is copied in. Only what remains
                    // is queued, with its size added to the total.
                    foreach (ClientFileInfo cFile in filesClient) {
                        var fileRelativeName = Path.Combine(cFile.ContentFolder, cFile.FileName);
                        string filePathName = checkInside(clientVersionDir, Path.Combine(clientVersionDir, fileRelativeName));
                        bool fileExists = checksumFiles.TryGetValue(clientVersion, out var checksumFile) && checksumFile.CheckFileCrc(fileRelativeName, cFile.FileTag, true);
                        try {
                            if (!fileExists && File.Exists(filePathName)) {
                                File.Delete(filePathName);
                            }
                        } catch {
                        }
                        if (!fileExists) {
                            // search file in older folders
                            fileExists = TryFindInPrevVersion(userFolderPathClient, checksumFiles, clientVersion, fileRelativeName, cFile.FileTag);
                        }
                        if (!fileExists) {
                            filesToDownload.Add(cFile);
                            totalSizeToDownload += cFile.FileSize;
                        }
                    }

                    // The second pass downloads the queued files in order; loadedFiles accumulates
                    // the bytes of files already done for progress, and no redraw callback is
                    // supplied here.
                    long loadedFiles = 0;
                    foreach (ClientFileInfo cfi in filesToDownload) {
                        var fileRelativeName = Path.Combine(cfi.ContentFolder, cfi.FileName);
                        string filePathName = checkInside(clientVersionDir, Path.Combine(clientVersionDir, fileRelativeName));
                        string filePath = checkInside(clientVersionDir, Path.Combine(clientVersionDir, cfi.ContentFolder));
                        // The current version must have a checksum record for downloaded files to
                        // be registered in; without it the sync fails.
                        if (!checksumFiles.TryGetValue(clientVersion, out var checksumFile)) {
                            throw new ApplicationException(String.Format("Missing checksumFile {0}", clientVersion));
                        }

                        // нет - качаем с сервера
                        DownloadFile(tcpLoaderClient, filePath, filePathName, checksumFile, fileRelativeName, cfi, loadedFiles, totalSizeToDownload, null);
                        loadedFiles += cfi.FileSize;
                    }
                } finally {
                    // Every checksum object is disposed, even when a download fails.
                    foreach (ChecksumFile checksumFile in checksumFiles.Values) {
                        checksumFile.Dispose();
                    }
                }
                // Old-folder cleanup runs only after all files are in place.
                DeleteOldFolders(dataFromClient, dataFromServer, userFolderPathClient, clientVersionDir, clientFolders);
            } catch (Exception e) {
                WindowsLog.WriteClientWindowsApplicationLog("proxyPostRun: " + e.Message + "\r\n\r\n" + e.ToString(), new object(), (int)WindowsEventId.ClientException, @"TALTATIA Client", @"Application");
                // A restart request keeps its message as is; anything else gains the continue
                // marker.
                if (e.Message.IndexOf("[:RESTART]") == -1) {
                    throw new ApplicationException(String.Format("{0}[:CONTINUE]", e.Message));
                } else {
                    throw new ApplicationException(e.Message);
                }
            }
        }

        /// <summary>
        /// Stamps the current client version folder and the server's loader version folder with a
        /// LastUsage time, then deletes the least recently used folders beyond the kept counts.
        /// With eight other client folders, Take(8 - 5) deletes three and five stay besides the
        /// current one; with five or fewer the count is zero or negative and nothing is deleted.
        /// Every error is swallowed, so cleanup never fails the caller.
        /// </summary>
        public static void DeleteOldFolders(LoaderCommData dataFromClient, LoaderCommData dataFromServer, string userFolderPathClient, string clientVersionDir, List<string> clientFolders) {
            try {
                string lastUsageClientFile = Path.Combine(clientVersionDir, "LastUsage.txt");
                File.WriteAllText(lastUsageClientFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), Encoding.UTF8);
                // Folders are compared as full paths, excluding the current one, and sorted
                // ascending by ClientHelper.GetLastUsage, so Take removes those with the lowest
                // values.
                clientFolders = clientFolders
                    .Select(clientFolder => Path.Combine(userFolderPathClient, clientFolder))
                    .Where(clientFolder => !clientFolder.Equals(clientVersionDir))
                    .OrderBy(clientFolder => ClientHelper.GetLastUsage(clientFolder))
                    .ToList();
                foreach (var clientFolderName in clientFolders.Take(clientFolders.Count - NumberOfClientFolders)) {
                    if (Directory.Exists(clientFolderName)) {
                        Directory.Delete(clientFolderName, true);
                    }
                }
                string userFolderPathLoader = ClientHelper.GetUserFolderPathVisLoader();
                // The loader version is the first entry the server returned; its folder is created
                // if needed so the stamp can be written.
                var loaderVersion = dataFromServer.ClientInfo.VersionVisLoader[0];
                var loaderVersionDir = checkInside(userFolderPathLoader, Path.Combine(userFolderPathLoader, loaderVersion));
                if (!Directory.Exists(loaderVersionDir)) {
                    Directory.CreateDirectory(loaderVersionDir);
                }
                string lastUsageLoaderFile = Path.Combine(loaderVersionDir, "LastUsage.txt");
                File.WriteAllText(lastUsageLoaderFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), Encoding.UTF8);
                // Candidates are the loader versions listed in the client's request data, not the
                // folders on disk. Called from proxyStart, this is the second handshake request,
                // whose list had getCommVersion() added to it.
                var loaderFolders = dataFromClient.ClientInfo.VersionVisLoader
                                                 .Select(clientFolder => Path.Combine(userFolderPathLoader, clientFolder))
                                                 .Where(clientFolder => !clientFolder.Equals(loaderVersionDir))
                                                 .OrderBy(clientFolder => ClientHelper.GetLastUsage(clientFolder)).ToList();

                foreach (var clientFolderName in loaderFolders.Take(loaderFolders.Count - NumberOfLoaderFolders)) {
                    if (Directory.Exists(clientFolderName)) {
                        Directory.Delete(clientFolderName, true);
                    }
                }
            } catch {
                // do nothing
            }
        }

        #region visual loader
        /// <summary>
        /// Runs a two-step handshake on an open connection. The first step sends the local loader
        /// versions and expects one version back, unpacking the visual loader assembly into that
        /// version's folder when the server includes its bytes. The second reports this assembly's
        /// own version and unpacks a communication assembly when one is sent. If both files exist
        /// and no switch happened, startAction gets the loader path, communication version, second
        /// request and first response. With startVisual false, failures come back as marked
        /// strings; with it true they are thrown, except the Message case.
        /// </summary>
        public static string ProxyProcessLoader(LoaderCommunicationTcpClient tcpLoaderClient, SyviRo.Loader.CommunicationCore.LoaderCore.ServerAddress serverAddress, List<string> loaderVersions, string userFolderPathLoader, bool isWeb, string[] args, bool startVisual, Action<string, string, LoaderCommData, LoaderCommData> startAction) {

            try {
                LoaderCommData clientInfoRequest = new LoaderCommData {
                    MessageType = "LoaderClientInfo",
                    MessageInfo = "1|",
                    ClientInfo = new ClientLoaderInfo()
                };

                clientInfoRequest.ClientInfo.SetClientValues();
                // For web clients only the first argument is appended to the reported command line
                // here, whereas the second request appends every argument.
                if (isWeb && args != null && args.Length > 0 && !string.IsNullOrEmpty(args[0])) {
                    clientInfoRequest.ClientInfo.CommandLine += " " + args[0];
                }
                //Loader version
                clientInfoRequest.ClientInfo.VersionVisLoader = loaderVersions;

                // The first reply's MessageType selects the branch; unknown types are thrown with
                // the type as message.
                LoaderCommData clientInfoResponse = tcpLoaderClient.ProcessDataWithResponse(clientInfoRequest);
                string localVisLibraryFileName;
                string localCommLibraryFileName;
                string commLoaderVersion;
                bool isSwitched;
                string newVisualLoader;

                switch (clientInfoResponse.MessageType) {
                    case "ClientInfoAccepted": {
                        // Check Loader version
                        if (string.IsNullOrEmpty(clientInfoResponse.ClientVersion)) {
                            // An empty client version is reported as a missing client directory on
                            // the server.
                            throw new ApplicationException(String.Format("Directory \"Client\"  not found in the working directory of the application server {0}", serverAddress.Host));
                        }
                        if (clientInfoResponse.ClientInfo == null) {
                            throw new ApplicationException(String.Format("Assembly \"SyviRo.Loader.Visual.dll\" not found in the working directory of application server {0}", serverAddress.Host));
                        }
                        localCommLibraryFileName = "";
                        isSwitched = false;
                        newVisualLoader = "";
                        // When the server sends loader bytes it must name exactly one version. The
                        // assembly is unpacked into that version's folder, and an existing file is
                        // kept rather than overwritten.
                        if (clientInfoResponse.LoaderByteContent != null) {
                            if (clientInfoResponse.ClientInfo.VersionVisLoader.Count == 1) {
                                string version = clientInfoResponse.ClientInfo.VersionVisLoader[0];

                                string vFile = checkInside(userFolderPathLoader, Path.Combine(userFolderPathLoader, version));
                                if (!Directory.Exists(vFile)) {
                                    Directory.CreateDirectory(vFile);
                                }
                                localVisLibraryFileName = Path.Combine(vFile, "SyviRo.Loader.Visual.dll");
                                if (!File.Exists(localVisLibraryFileName)) {
                                    ClientHelper.DecompressGzipBytes(clientInfoResponse.LoaderByteContent, localVisLibraryFileName);
                                }
                            } else if (clientInfoResponse.ClientInfo.VersionVisLoader.Count > 1) {
                                throw new ApplicationException(String.Format("Assembly \"SyviRo.Loader.Visual.dll\" was found in the working directory of application server {0}, but client recieve many versions", serverAddress.Host));
                            } else {
                                throw new ApplicationException(String.Format("Assembly \"SyviRo.Loader.Visual.dll\" was found in the working directory of application server {0}, but client did not recieve it's version", serverAddress.Host));
                            }
                        } else { // Если модуль загрузился, то он определяет версию
                            // Without bytes, the local copy is expected under the single version
                            // the server named; zero, several or an empty version abort.
                            string version = "";
                            if (clientInfoResponse.ClientInfo.VersionVisLoader.Count == 1) {
                                version = clientInfoResponse.ClientInfo.VersionVisLoader[0];
                            } else if (clientInfoResponse.ClientInfo.VersionVisLoader.Count > 1) {
                                throw new ApplicationException(String.Format("Client recieve many versions from application server {0}", serverAddress.Host));
                            } else {
                                throw new ApplicationException(String.Format("Client did not recieve version from application server {0}", serverAddress.Host));
                            }
                            if (string.IsNullOrEmpty(version)) {
                                throw new ApplicationException(String.Format("Assembly \"SyviRo.Loader.Visual.dll\" not found in the working directory of application server {0} and on the client", serverAddress.Host));
                            }
                            localVisLibraryFileName = Path.Combine(checkInside(userFolderPathLoader, Path.Combine(userFolderPathLoader, version)), "SyviRo.Loader.Visual.dll");
                        }
                        // The second request reuses the variable, so the callback later receives
                        // this CommunicationClientInfo request rather than the first one.
                        clientInfoRequest = new LoaderCommData();
                        clientInfoRequest.MessageType = "CommunicationClientInfo";
                        clientInfoRequest.MessageInfo = "2|";
                        clientInfoRequest.ClientInfo = new ClientLoaderInfo();
                        clientInfoRequest.ClientInfo.SetClientValues();
                        if (isWeb && args != null && args.Length > 0 && !string.IsNullOrEmpty(args[0])) {
                            foreach (string arg in args) {
                                clientInfoRequest.ClientInfo.CommandLine += " " + arg;
                            }
                        }
                        // The running assembly's own version, read from its folder name, tells the
                        // server which communication assembly is present; it is empty when that
                        // folder name is not a version.
                        clientInfoRequest.ClientInfo.VersionVisLoader.Add(getCommVersion());
                        LoaderCommData clientInfoCommLoaderResponse = tcpLoaderClient.ProcessDataWithResponse(clientInfoRequest);
                        commLoaderVersion = "";

                        // Any other reply type leaves localCommLibraryFileName and
                        // commLoaderVersion empty, so the communication file check below is
                        // skipped.
                        if (clientInfoCommLoaderResponse.MessageType == "CommInfoAccepted") {
                            // New communication bytes are unpacked into Communication/<version>
                            // under the user folder and mark a switch; otherwise the path of the
                            // version already present is only computed.
                            if (clientInfoCommLoaderResponse.LoaderByteContent != null) {
                                commLoaderVersion = clientInfoCommLoaderResponse.ClientInfo.VersionVisLoader[0];
                                newVisualLoader = commLoaderVersion;
                                string commDir = getClientCommDir();
                                string vFile = checkInside(commDir, Path.Combine(commDir, commLoaderVersion));
                                if (!Directory.Exists(vFile)) {
                                    Directory.CreateDirectory(vFile);
                                }
                                localCommLibraryFileName = Path.Combine(vFile, "SyviRo.Loader.CommunicationCore.dll");
                                if (!File.Exists(localCommLibraryFileName)) {
                                    ClientHelper.DecompressGzipBytes(clientInfoCommLoaderResponse.LoaderByteContent, localCommLibraryFileName);
                                }
                                isSwitched = true;
                            } else {
                                commLoaderVersion = clientInfoCommLoaderResponse.ClientInfo.VersionVisLoader[0];
                                string commDir = getClientCommDir();
                                localCommLibraryFileName = Path.Combine(Path.Combine(new string[] { checkInside(commDir, Path.Combine(commDir, commLoaderVersion)) }), "SyviRo.Loader.CommunicationCore.dll");
                            }
                        }

                        #region ПРОВЕРКИ
                        // A missing file ends the run with an [:ERROR] marker: thrown when
                        // startVisual is set, otherwise returned directly, which bypasses the
                        // catch block.
                        if (!File.Exists(localVisLibraryFileName)) {
                            string err = String.Format("File not found {0} [:ERROR]", localVisLibraryFileName);
                            if (startVisual) {
                                throw new ApplicationException(err);
                            }
                            return err;
                        }

                        if (!string.IsNullOrEmpty(localCommLibraryFileName) && !File.Exists(localCommLibraryFileName)) {
                            string err = String.Format("File not found {0} [:ERROR]", localCommLibraryFileName);
                            if (startVisual) {
                                throw new ApplicationException(err);
                            }
                            return err;
                        }
                        // If comm DLL has been downloaded - restart client for swith visual loader
                        if (isSwitched && !string.IsNullOrEmpty(getCommVersion())) {
                            // A switch forces a restart only when the running assembly sits in a
                            // version-named folder; the message is the new version followed by
                            // [:RESTART], e.g. "V[:RESTART]".
                            string m = String.Format("{0}[:RESTART]", newVisualLoader);
                            if (startVisual) {
                                throw new ApplicationException(m);
                            }
                            return m;
                        }
                        #endregion

                        // Start Loader Visual
                        if (startAction != null) {
                            // The callback runs inside the try, so its exceptions go through the
                            // same catch and marker handling.
                            startAction(localVisLibraryFileName, commLoaderVersion, clientInfoRequest, clientInfoResponse);
                        }
                        return "";
                    }
                    // These server replies are logged under their own event ids and turned into
                    // exceptions that reach the catch below.
                    case "LoaderNotFound":
                        WindowsLog.WriteClientWindowsApplicationLog("Loader not found", new object(), (int)WindowsEventId.ClientLoaderNotFound, @"TALTATIA Client", @"Application");
                        throw new ApplicationException(string.Format("Assembly \"SyviRo.Loader.Visual.dll\" not found on the working directory of application server {0}\r\n{1}", serverAddress.Host, clientInfoResponse.MessageInfo));
                    case "ClientNotFound":
                        WindowsLog.WriteClientWindowsApplicationLog("Client not found", new object(), (int)WindowsEventId.ClientNotFound, @"TALTATIA Client", @"Application");
                        throw new ApplicationException(string.Format("Assembly \"Client\"  not found on the working directory of the application server {0}\r\n{1}", serverAddress.Host, clientInfoResponse.MessageInfo));
                    case "LostConnection": {
                        string exText = "";
                        if (clientInfoResponse.MsgException != null) {
                            exText = clientInfoResponse.MsgException.Message;
                        }
                        WindowsLog.WriteClientWindowsApplicationLog("Connection Lost\r\n\r\n" + exText, new object(), (int)WindowsEventId.ClientException, @"TALTATIA Client", @"Application");
                        throw new ApplicationException(string.Format("Connection with application server {0} has been lost.\r\n{1}", serverAddress.Host, exText));
                    }
                    // A plain server message is returned as the result when startVisual is set;
                    // otherwise it becomes an exception and, through the catch, a continue-marked
                    // string.
                    case "Message":
                        WindowsLog.WriteClientWindowsApplicationLog(clientInfoResponse.MessageInfo, new object(), (int)WindowsEventId.ClientMessage, @"TALTATIA Client", @"Application");
                        if (startVisual) {
                            return clientInfoResponse.MessageInfo;
                        }
                        throw new ApplicationException(clientInfoResponse.MessageInfo);
                    case "Exception":
                    case "ServerException":
                        // Both exception reply types expect MsgException to be filled and keep the
                        // server's exception text as the inner exception.
                        WindowsLog.WriteClientWindowsApplicationLog(clientInfoResponse.MsgException.Message + "\r\n\r\n" + clientInfoResponse.MsgException.ExceptionString, new object(), (int)WindowsEventId.ServerException, @"TALTATIA Client", @"Application");
                        throw new ApplicationException(clientInfoResponse.MsgException.Message, new Exception(clientInfoResponse.MsgException.ExceptionString));

                    default:
                        throw new ApplicationException(clientInfoResponse.MessageType);
                }
            } catch (Exception e) {
                /*types for !startVisual
                 * Communication Version Mismatch
                 * 
                 * Restart client - вызываем restart
                 * (info version) Для загрузки нового визуального загрузчика
                 * и
                 * Continue without dll - вызываем Continue
                */
                if (e.Message.IndexOf("[:RESTART]") == -1 && e.Message.IndexOf("[:CONTINUE]") == -1) {
                    // Messages that already carry a restart or continue marker count as expected
                    // outcomes and are not logged.
                    WindowsLog.WriteClientWindowsApplicationLog("ProxyProcessLoader: " + e.Message + "\r\n\r\n" + e.ToString(), new object(), (int)WindowsEventId.ClientException, @"TALTATIA Client", @"Application");
                }
                string ret;
                // A message without [:RESTART] gets [:CONTINUE] appended; one with it gets "
                // [:ERROR]" appended, so "V[:RESTART]" thrown above becomes "V[:RESTART]
                // [:ERROR]".
                if (e.Message.IndexOf("[:RESTART]") == -1) {
                    ret = String.Format("{0}[:CONTINUE]", e.Message);
                } else {
                    ret = String.Format("{0} [:ERROR]", e.Message);
                }
                // The final text is thrown for visual starts and returned otherwise.
                if (startVisual) {
                    throw new ApplicationException(ret);
                }
                return ret;
            }
        }

        private static string getCommVersion() {
            Version commVersion = strDirNameToVersion((Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "").Replace("file:\\", ""));
            return commVersion != null ? commVersion.ToString() : "";
        }
        /// <summary>
        /// Takes the last path segment, or the whole string when there is no separator, and parses
        /// it; Version.TryParse leaves the result null on failure.
        /// </summary>
        private static Version strDirNameToVersion(string dirName) {
            dirName = dirName.Substring(dirName.LastIndexOf(Path.DirectorySeparatorChar) + 1);
            Version.TryParse(dirName, out Version r);
            return r;
        }

        /// <summary>
        /// Returns the per-user Communication folder, creating it on first use.
        /// </summary>
        private static string getClientCommDir() {
            string clientCommunicationDir = Path.Combine(ClientHelper.GetUserFolderPath(), "Communication");
            if (!Directory.Exists(clientCommunicationDir)) {
                Directory.CreateDirectory(clientCommunicationDir);
            }
            return clientCommunicationDir;
        }

        /// <summary>
        /// Confines a composed path to baseDir. Both are made absolute, and the path must equal the
        /// base or start with the base plus a separator, compared without case. The separator
        /// rejects siblings: base C:\a accepts C:\a\x but not C:\ab, and C:\a\..\b resolves to C:\b
        /// and throws. The path is returned unchanged, not normalized, and empty inputs stand for
        /// the current directory.
        /// </summary>
        private static string checkInside(string baseDir, string path) {
            string fullBase = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
            string fullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(string.IsNullOrEmpty(path) ? "." : path));
            string prefix = Path.EndsInDirectorySeparator(fullBase) ? fullBase : fullBase + Path.DirectorySeparatorChar;
            if (!fullPath.Equals(Path.TrimEndingDirectorySeparator(fullBase), StringComparison.OrdinalIgnoreCase)
                && !fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) {
                throw new ApplicationException(String.Format("Path [{0}] is outside of folder [{1}]", path, baseDir));
            }
            return path;
        }
        #endregion
        #region visual download
        /// <summary>
        /// Looks for another version folder whose checksum record matches crc and where the file
        /// exists. It copies that file over the current version's copy and returns whether the
        /// current folder's record then verifies it. The first matching folder decides the result,
        /// and any exception, including a missing record for the current version, yields false.
        /// </summary>
        public static bool TryFindInPrevVersion(string userFolderPathClient, Dictionary<string, ChecksumFile> checksumFiles, string clientVersion, string fileRelativePath, string crc) {
            try {
                foreach (string folder in checksumFiles.Keys) {
                    // Folder keys are lowercased, so this comparison ignores case.
                    if (!folder.Equals(clientVersion, StringComparison.OrdinalIgnoreCase)) {
                        string prevFilePath = Path.Combine(userFolderPathClient, folder, fileRelativePath);
                        string curFilePath = Path.Combine(userFolderPathClient, clientVersion, fileRelativePath);
                        if (checksumFiles[folder].CheckFileCrc(fileRelativePath, crc, false) && File.Exists(prevFilePath)) {
                            File.Copy(prevFilePath, curFilePath, true);
                            return checksumFiles[clientVersion].CheckFileCrc(fileRelativePath, crc, true);
                        }
                    }
                }
            } catch {
            }
            return false;
        }

        /// <summary>
        /// Fetches one gzip-compressed file in chunks of at most 512 KiB and assembles it in
        /// memory. It unpacks the result to filePathName and records it only if the unpacked
        /// checksum matches both the server's echoed file info and the requested one. The first
        /// reply's MessageInfo gives the total size. For 1,200,000 bytes with a first chunk of
        /// 524,288, the next requests ask for 524,288 and 151,424, ending after three round trips.
        /// </summary>
        public static void DownloadFile(LoaderCommunicationTcpClient tcpLoaderClient, string filePath, string filePathName, ChecksumFile checksumFile, string fileRelativePath, ClientFileInfo cfi, long totalFileSizes, long downloadFileSizes, Action<long, long, string> redrawAction) {
            bool isContentEmtpy = true;
            byte[] dataContent = null;
            int offset = 0;
            // Int32.MaxValue marks the size as unknown until the first reply; the cap below turns
            // the first request into a 512 KiB one.
            int size = Int32.MaxValue;

            LoaderCommData request = new LoaderCommData();
            ClientFileInfo reqCfi;
            do {
                int readed = size;
                if (readed > (1024 * 512)) {
                    readed = 1024 * 512;
                }
                request.MessageType = "GetDownloadFile";
                // Each request carries offset and length as "offset|length|", starting with
                // "0|524288|".
                request.MessageInfo = offset.ToString() + "|" + readed.ToString() + "|";
                request.ClientFileInfo = cfi;

                LoaderCommData response = tcpLoaderClient.ProcessLoaderCommunicationWithResponse(request);

                if (response.MessageType == "FileNotFound") {
                    throw new ApplicationException(String.Format("Requested file [{0}] not found on server.", cfi.ToString()));
                }
                if (response.MessageType == "LostConnection") {
                    throw new ApplicationException("Connection lost" + "\r\n" + response.MsgException.Message, new Exception(response.MsgException.ExceptionString));
                }
                if (response.MessageType != "DownloadFile") {
                    throw new ApplicationException("Unexpected response " + response.MessageType);
                }

                if (response.LoaderByteContent == null) {
                    throw new ApplicationException("Unexpected response - empty content");
                }
                reqCfi = response.ClientFileInfo;
                // Every chunk must describe the same file that was requested, judged by
                // ClientHelper.CompareTo.
                if (ClientHelper.CompareTo(cfi, reqCfi) != 0) {
                    throw new ApplicationException(String.Format("Unexpected FileInfo\r\n[{0}]\r\n[{1}]", cfi, reqCfi));
                }

                // Only the first reply sets up the buffer and the total; its actual length, not
                // the requested one, becomes the first step.
                if (isContentEmtpy) {
                    isContentEmtpy = false;
                    int totalSize = Int32.Parse(response.MessageInfo);
                    dataContent = new byte[totalSize];
                    readed = response.LoaderByteContent.Length;
                    size = totalSize;
                }
                // Chunks are copied at the running offset; a chunk that would pass the end of the
                // buffer makes BlockCopy throw.
                Buffer.BlockCopy(response.LoaderByteContent, 0, dataContent, offset, response.LoaderByteContent.Length);
                offset += readed;
                size -= readed;
                // Progress is reported as bytes received so far, starting from the caller's count
                // for earlier files.
                totalFileSizes += readed;
                if (redrawAction != null) {
                    redrawAction(totalFileSizes, downloadFileSizes, reqCfi.FileName);
                }
            } while (size > 0);
            if (!Directory.Exists(filePath)) {
                Directory.CreateDirectory(filePath);
            }
            // DecompressGzipBytes writes the file and returns its tag; the write time is set to
            // the server's value before the tags are compared.
            string tag = ClientHelper.DecompressGzipBytes(dataContent, filePathName);
            File.SetLastWriteTimeUtc(filePathName, reqCfi.FileTime);
            if (!String.Equals(tag, reqCfi.FileTag, StringComparison.OrdinalIgnoreCase)) {
                throw new ApplicationException(String.Format("Unexpected File [{0}] checksum\r\n[{1}]\r\n[{2}]", fileRelativePath, tag, reqCfi.FileTag));
            }
            if (!String.Equals(tag, cfi.FileTag, StringComparison.OrdinalIgnoreCase)) {
                throw new ApplicationException(String.Format("Unexpected File [{0}] checksum\r\n[{1}]\r\n[{2}]", fileRelativePath, tag, cfi.FileTag));
            }
            // Only verified files are recorded in the checksum file, which is what the
            // current-folder check in proxyPostRun consults.
            checksumFile.SetFileCrc(fileRelativePath, tag);
        }
        #endregion
        /// <summary>
        /// Holds a process-wide stopwatch that starts when the nested type's static fields are
        /// initialized, which the runtime does no later than the first read of StartStopwatch.
        /// </summary>
        public class ClassStartStopwatch {
            public static Stopwatch StartStopwatch = System.Diagnostics.Stopwatch.StartNew();
        }
    }
}
