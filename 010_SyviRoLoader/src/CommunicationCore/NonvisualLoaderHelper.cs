#if WINDOWS
using SyviRo.Loader.CommunicationCore.FastSplash;
#endif
using SyviRo.Loader.CommunicationCore.LoaderCore;
using SyviRo.Loader.CommunicationCore.Tcp.Shared;
using SyviRo.Loader.CommunicationCore.Utils;
using SyviRo.Loader.CommunicationService;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
#if WINDOWS
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
#endif

namespace SyviRo.Loader.CommunicationCore
{
    /// <summary>
    /// Connects the loader to a server, with or without a splash, lists the downloaded visual
    /// loader versions and runs the chosen one.
    /// </summary>
    public static class NonvisualLoaderHelper
    {
        private const int LocalhostPreferredPort = 4467;
        private const string NoConnectionErrorMessage = "Unable to connect to any of the servers.";
        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(int hWnd, int hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

        const int SW_SHOWNOACTIVATE = 4;
        const int HWND_TOPMOST = -1;
        const uint SWP_NOACTIVATE = 0x0010;

        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        private static int LocalhostConnectRetryCount => CommunicationServiceConfig.Current.LocalhostConnectRetryCount;

        private static TimeSpan LocalhostConnectRetryDelay => CommunicationServiceConfig.Current.LocalhostConnectRetryDelay;

        private static int TransientServerConnectRetryCount => CommunicationServiceConfig.Current.TransientServerConnectRetryCount;

        private static TimeSpan TransientServerConnectRetryDelay => CommunicationServiceConfig.Current.TransientServerConnectRetryDelay;

#if WINDOWS
        public static bool ConnectServer(IReadOnlyList<ServerAddress> servers, string addresses, string loaderXmlPath,
            out ServerAddress serverAddress, out LoaderCommunicationTcpClient tcpLoaderClient, bool isWeb, Window loaderSplashWindow, Page loaderSplashPage)
        {
            ManualResetEvent connectionWaitHandle = new ManualResetEvent(false);
            ManualResetEvent repaintWaitHandle = new ManualResetEvent(false);

            bool windowShown = false;

            UserControl loaderSplash = null;

            if (loaderSplashWindow == null)
            {
                LoaderFastSplashWindow loaderFastSplashWindow = new LoaderFastSplashWindow();
                loaderSplash = loaderFastSplashWindow.SplashControl;
                loaderSplashWindow = loaderFastSplashWindow;
            }
            else
                loaderSplash = ((dynamic)loaderSplashWindow).SplashControl;

            try
            {
                // Runs the server attempts on a background thread so this thread stays free to
                // repaint the splash.
                tcpConnectionStarter conStarter = new tcpConnectionStarter(connectionWaitHandle, repaintWaitHandle, loaderSplash, servers);

                TaltatiaThread thConnServ = new TaltatiaThread(new ThreadStart(conStarter.TryConnect), "TcpConnectionStarter", false) { IsBackground = true };
                thConnServ.Start();

                // If a connection finishes within 500 ms the splash is never shown, avoiding a
                // flash on fast starts.
                if (!connectionWaitHandle.WaitOne(500))
                {
                    try
                    {
                        // Shown without activation and topmost so the splash stays visible without
                        // taking focus; failures are ignored because the splash is only cosmetic.
                        ShowInactiveTopmost(loaderSplashWindow);

                        loaderSplashWindow.Show();
                    }
                    catch
                    { }
                    windowShown = true;

                    while (true)
                    {
                        // Index 0 means the connection thread is done; a repaint signal or the 50
                        // ms timeout pumps the dispatcher so the splash can redraw while this
                        // thread waits.
                        if (WaitHandle.WaitAny(new WaitHandle[] { connectionWaitHandle, repaintWaitHandle }, 50) == 0)
                            break;

                        // Reset before repainting so a status change arriving during the repaint
                        // sets the handle again and is not lost.
                        repaintWaitHandle.Reset();
                        if (loaderSplash is LoaderFastSplashControl)
                        {
                            LoaderFastSplashControl fastSplash = (LoaderFastSplashControl)loaderSplash;
                            fastSplash.DoRepaint();
                        }
                        else
                            ((dynamic)loaderSplash).DoRepaint();
                    }
                }

                tcpLoaderClient = conStarter.TcpLoaderClient;
                serverAddress = conStarter.ServerAddress;
                int addressCounter = conStarter.AddressCount;
                string addrInf = conStarter.AddressInfo;
                // The connection thread has finished by here because the loop only exits on the
                // connection handle, so these fields are complete.
                conStarter = null;

                if (serverAddress == null)
                {
                    if (windowShown)
                    {
                        try
                        {
                            // The splash is closed here and again in finally; the second Close is
                            // swallowed by its catch.
                            loaderSplashWindow.Close();
                        }
                        catch
                        { }
                    }

                    if (addressCounter == 0)
                    {
                        WindowsLog.WriteClientWindowsApplicationLog("Server is not specified", WindowsLog.LogType.Error, 2007);
                        MessageBox.Show(string.Format("Server is not specified. Check configuration file \"{0}\" for [{1}].", loaderXmlPath, addresses),
                            "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    else
                    {
                        // The exception is built after the splash is closed so the error is not
                        // hidden behind a topmost window.
                        throw CreateNoConnectionException(addrInf);
                    }

                    return false;
                }
                else
                    return true;
            }
            finally
            {
                if (windowShown)
                {
                    try
                    {
                        loaderSplashWindow.Close();
                    }
                    catch
                    { }
                }
            }
        }

        public static bool ConnectServer(IReadOnlyList<ServerAddress> servers, string addresses, string loaderXmlPath,
            out ServerAddress serverAddress, out LoaderCommunicationTcpClient tcpLoaderClient, bool isWeb)
            => ConnectServer(servers, addresses, loaderXmlPath, out serverAddress, out tcpLoaderClient, isWeb, null, null);

#endif
        /// <summary>
        /// Same outcome as ConnectServer but runs on the calling thread and logs a missing server
        /// without a message box.
        /// </summary>
        public static bool ConnectServerNoSplash(IReadOnlyList<ServerAddress> servers, string addresses, string loaderXmlPath,
            out ServerAddress serverAddress, out LoaderCommunicationTcpClient tcpLoaderClient)
        {
            ConnectionAttemptResult result = TryConnectServers(servers);
            tcpLoaderClient = result.TcpLoaderClient;
            serverAddress = result.ServerAddress;
            string addrInf = result.AddressInfo;
            int addressCounter = result.AddressCount;

            if (serverAddress == null)
            {
                if (addressCounter == 0)
                {
                    WindowsLog.WriteClientWindowsApplicationLog("Server is not specified", WindowsLog.LogType.Error, 2007);
                    return false;
                }
                else
                {
                    throw CreateNoConnectionException(addrInf);
                }
            }
            else
                return true;
        }

        /// <summary>
        /// Logs the full list of attempts with their failures but throws only the short message.
        /// </summary>
        private static ApplicationException CreateNoConnectionException(string addressInfo)
        {
            WindowsLog.WriteClientWindowsApplicationLog(BuildNoConnectionLogMessage(addressInfo), WindowsLog.LogType.Error, 2008);
            return new ApplicationException(NoConnectionErrorMessage);
        }

        private static string BuildNoConnectionLogMessage(string addressInfo)
        {
            StringBuilder logText = new StringBuilder(NoConnectionErrorMessage);
            string? normalizedAddressInfo = addressInfo?.Trim();

            if (!string.IsNullOrWhiteSpace(normalizedAddressInfo))
            {
                logText.Append("\r\n\r\nConnection attempts:");
                logText.Append("\r\n");
                logText.Append(normalizedAddressInfo);
            }

            return logText.ToString();
        }

        private static ConnectionAttemptResult TryConnectServers(IReadOnlyList<ServerAddress> servers, Action<ServerAddress>? beforeConnect = null)
        {
            // AddressInfo starts with a line break so the list of attempted servers begins on its
            // own line in the log.
            ConnectionAttemptResult result = new ConnectionAttemptResult { AddressInfo = "\r\n" };
            var logText = new StringBuilder(result.AddressInfo);

            // A null list behaves as empty: AddressCount stays 0, which callers report as "Server
            // is not specified".
            foreach (ServerAddress server in servers ?? Array.Empty<ServerAddress>())
            {
                // Null entries are still counted, so AddressCount can be nonzero although nothing
                // was tried; callers then throw instead of reporting a missing server.
                result.AddressCount++;
                logText.Append("\r\n").Append(server);
                beforeConnect?.Invoke(server);

                if (TryConnectCandidate(server, out LoaderCommunicationTcpClient tcpLoaderClient, out Exception lastException))
                {
                    result.TcpLoaderClient = tcpLoaderClient;
                    result.ServerAddress = server;
                    result.AddressInfo = logText.ToString();
                    return result;
                }

                if (lastException != null)
                {
                    TaltatiaTcpShared.Fail("NonvisualLoaderHelper.TryConnectServers {0}", lastException);
                    string normalizedFailure = SummarizeConnectionFailure(lastException);
                    if (!string.IsNullOrWhiteSpace(normalizedFailure))
                        logText.Append(" (").Append(normalizedFailure).Append(')');
                }
            }

            result.AddressInfo = logText.ToString();
            return result;
        }

        private static string SummarizeConnectionFailure(Exception exception)
        {
            string? message = exception?.Message;
            if (string.IsNullOrWhiteSpace(message))
            {
                // An empty message falls back to the exception type name so the log line still
                // says something.
                return exception?.GetType().Name ?? string.Empty;
            }

            // Keeps only the first line and strips leading asterisks, a leading "(" and a trailing
            // ")", "):" or ":", e.g. "** (Timed out):" becomes "Timed out".
            int newLineIndex = message.IndexOfAny(new[] { '\r', '\n' });
            if (newLineIndex >= 0)
            {
                message = message.Substring(0, newLineIndex);
            }

            message = message.Trim().TrimStart('*').Trim();
            if (message.StartsWith("(", StringComparison.Ordinal))
            {
                message = message.Substring(1).TrimStart();
            }

            if (message.EndsWith("):", StringComparison.Ordinal))
            {
                message = message.Substring(0, message.Length - 2);
            }
            else if (message.EndsWith(")", StringComparison.Ordinal))
            {
                message = message.Substring(0, message.Length - 1);
            }
            else if (message.EndsWith(":", StringComparison.Ordinal))
            {
                message = message.Substring(0, message.Length - 1);
            }

            return message.Trim();
        }

        private static bool TryConnectCandidate(ServerAddress candidate, out LoaderCommunicationTcpClient tcpLoaderClient, out Exception lastException)
        {
            tcpLoaderClient = null;
            lastException = null;

            if (candidate == null)
            {
                return false;
            }

            // Only loopback on port 4467 counts as local; other ports on loopback use the
            // transient-server retry count and delay.
            bool isLocalhostCandidate = IsLocalhostAddress(candidate) && (candidate.Port == LocalhostPreferredPort);
            // A count of zero or less skips the loop, so the method returns false with a null
            // lastException and no failure note is logged.
            int attemptCount = isLocalhostCandidate ? LocalhostConnectRetryCount : TransientServerConnectRetryCount;
            TimeSpan retryDelay = isLocalhostCandidate ? LocalhostConnectRetryDelay : TransientServerConnectRetryDelay;
            for (int attempt = 1; attempt <= attemptCount; attempt++)
            {
                try
                {
                    tcpLoaderClient = LoaderSharedHelpers.ConnectTcpServer(candidate);
                    return true;
                }
                catch (Exception ex)
                {
                    lastException = ex;
                    // No sleep after the last attempt, so a failing candidate costs (attemptCount
                    // - 1) delays, e.g. 3 attempts with 2 s delay wait 4 s.
                    if (attempt >= attemptCount)
                    {
                        break;
                    }
                    // Local candidates retry on any exception; other servers retry only on
                    // failures judged transient, otherwise the first failure ends the attempts.
                    if (!isLocalhostCandidate && !IsTransientConnectFailure(ex))
                    {
                        break;
                    }
                    Thread.Sleep(retryDelay);
                }
            }

            return false;
        }

        private static bool IsTransientConnectFailure(Exception exception)
        {
            Exception? current = exception;
            while (current != null)
            {
                if (current is TimeoutException)
                {
                    return true;
                }

                if (current is System.Net.Sockets.SocketException socketException && IsTransientSocketError(socketException.SocketErrorCode))
                {
                    return true;
                }

                string? message = current.Message;
                if (!string.IsNullOrWhiteSpace(message))
                {
                    // Message text is checked as well as types, so wrapped exceptions that only
                    // mention a timeout or "Not connected" still count as transient.
                    if (message.IndexOf("SocketError TimedOut", StringComparison.OrdinalIgnoreCase) >= 0
                        || message.IndexOf("timeout", StringComparison.OrdinalIgnoreCase) >= 0
                        || message.IndexOf("timed out", StringComparison.OrdinalIgnoreCase) >= 0
                        || message.IndexOf("Not connected", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                }

                // Walks the whole inner-exception chain; any transient link makes the failure
                // transient.
                current = current.InnerException;
            }

            return false;
        }

        private static bool IsTransientSocketError(System.Net.Sockets.SocketError socketError)
        {
            return socketError == System.Net.Sockets.SocketError.TimedOut
                || socketError == System.Net.Sockets.SocketError.ConnectionAborted
                || socketError == System.Net.Sockets.SocketError.ConnectionRefused
                || socketError == System.Net.Sockets.SocketError.ConnectionReset
                || socketError == System.Net.Sockets.SocketError.HostDown
                || socketError == System.Net.Sockets.SocketError.HostUnreachable
                || socketError == System.Net.Sockets.SocketError.NetworkDown
                || socketError == System.Net.Sockets.SocketError.NetworkUnreachable;
        }

        private static bool IsLocalhostAddress(ServerAddress? server)
        {
            return !string.IsNullOrWhiteSpace(server?.Host) && IsLoopbackHost(server!.Host);
        }

        private static bool IsLoopbackHost(string? host)
        {
            return string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
                || string.Equals(host, "127.0.0.1", StringComparison.OrdinalIgnoreCase)
                || string.Equals(host, "::1", StringComparison.OrdinalIgnoreCase);
        }

        public static LoaderCommunicationTcpClient ConnectTcpServer(ServerAddress serverAddress)
        {
            return LoaderSharedHelpers.ConnectTcpServer(serverAddress);
        }

        public enum ClientType
        {
            Web,
            Win,
            Proxy
        }

        /// <summary>
        /// Get Visual loader versions list
        /// </summary>
        /// <param name="userFolderPathLoader">Path to user folder path</param>
        public static List<string> GetVisLoaderVersions(string userFolderPathLoader)
        {
            var list = new List<string>();
            // Sorted by ordinal folder name, so a folder is listed only if it holds
            // SyviRo.Loader.Visual.dll.
            var folders = new List<string>(Directory.GetDirectories(userFolderPathLoader, "*", SearchOption.TopDirectoryOnly));
            folders.Sort();
            foreach (var folder in folders)
            {
                var folderName = Path.GetFileName(folder);
                if (!string.IsNullOrEmpty(folderName))
                {
                    var file = Path.Combine(folder, "SyviRo.Loader.Visual.dll");
                    if (File.Exists(file))
                        list.Add(folderName);
                }
            }

            return list;
        }

        /// <summary>
        /// Run Visual Loader
        /// </summary>
        /// <param name="tcpLoaderClient">Tcp client</param>
        /// <param name="serverAddress">Current server address</param>
        /// <param name="loaderVersions">Available loader versions</param>
        /// <param name="userFolderPathLoader">Path to user folder</param>
        /// <param name="isWeb">Run web mode flag</param>
        /// <param name="args">Loader args</param>
        public static bool ProcessVisualLoader(LoaderCommunicationTcpClient tcpLoaderClient, ServerAddress serverAddress, List<string> loaderVersions, string userFolderPathLoader, bool isWeb, string[] args)
        {
            return String.IsNullOrEmpty(
               Communication.ProxyProcessLoader(tcpLoaderClient, serverAddress, loaderVersions, userFolderPathLoader, false, args, true, (newVisualLoader, commLoaderVersion, clientInfoRequest, clientinfoResponse) =>
               {
                   // The handler is added on each run; it resolves dependencies from the shared
                   // visual loader folder, under a version subfolder when the request has a
                   // version.
                   TaltatiaAppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(ad_AssemblyResolve);

                   var asm = Assembly.LoadFile(newVisualLoader);
                   const string loaderObjectClassName = "SyviRo.Loader.Visual.TaltatiaVisualLoaderArgs";
                   var objectType = asm.GetType(loaderObjectClassName);
                   if (objectType == null)
                       throw new ApplicationException($"Object class [{loaderObjectClassName}] not found");

                   dynamic visLoaderObject = Activator.CreateInstance(objectType);
                   var communicationService = new ServerCommunicationManager(tcpLoaderClient, serverAddress, clientinfoResponse?.ClientVersion, clientinfoResponse?.ProxyInfo);

                   // WPF windows need an STA thread, so the visual loader runs on one, either the
                   // current thread or a new foreground thread that is joined.
                   RunVisualLoaderOnStaThread(() =>
                       visLoaderObject.Run(communicationService, serverAddress, clientInfoRequest, clientinfoResponse, false, args));
               })
           );
        }

        private static void RunVisualLoaderOnStaThread(Action action)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action));

            if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
            {
                action();
                return;
            }

            Exception? threadException = null;
            var staThread = new TaltatiaThread(() =>
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    threadException = ex;
                }
            }, "VisualLoaderStaThread", false) { IsBackground = false };

            staThread.SetApartmentState(ApartmentState.STA);
            staThread.Start();
            staThread.Join();

            // Rethrows on the caller's thread, wrapped, because an exception on the STA thread
            // would otherwise be lost.
            if (threadException != null)
                throw new ApplicationException(threadException.Message, threadException);
        }

        private static Assembly? ad_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            Assembly assembly = null;
            var name = new AssemblyName(args.Name);
            var dir = ClientHelper.GetSharedFolderPathVisLoader(false);

            // Strips a file URI prefix so the result can be used as a file system path.
            dir = dir.Replace("file:\\", "");
            var asmName = string.Format("{0}.dll", name.Name);

            if (name.Version != null)
                dir = Path.Combine(dir, name.Version.ToString());

            dir = Path.Combine(dir, asmName);
            if (File.Exists(dir))
            {
                try
                {
                    assembly = Assembly.LoadFrom(dir);
                }
                catch { }
            }


            return assembly;
        }

#if WINDOWS
        public static void ShowInactiveTopmost(Window win)
        {
            var interopHelper = new WindowInteropHelper(win);
            IntPtr windowHandle = interopHelper.Handle;
            ShowWindow(windowHandle, SW_SHOWNOACTIVATE);

            SetWindowPos(windowHandle.ToInt32(), HWND_TOPMOST, (int)win.Left, (int)win.Top, (int)win.Width, (int)win.Height, SWP_NOACTIVATE);
        }

        /// <summary>
        /// Connection work for the splash path; results are read only after connectionWaitHandle is
        /// set.
        /// </summary>
        private class tcpConnectionStarter
        {
            public LoaderCommunicationTcpClient TcpLoaderClient;
            public ServerAddress ServerAddress;
            public string AddressInfo = "";
            public int AddressCount = 0;

            private ManualResetEvent connectionWaitHandle;
            private ManualResetEvent repaintWaitHandle;
            private UserControl loaderSplash;
            private IReadOnlyList<ServerAddress> servers;

            public tcpConnectionStarter(ManualResetEvent connectionWaitHandle, ManualResetEvent repaintWaitHandle, UserControl loaderSplash, IReadOnlyList<ServerAddress> servers)
            {
                this.connectionWaitHandle = connectionWaitHandle;
                this.repaintWaitHandle = repaintWaitHandle;
                this.loaderSplash = loaderSplash;
                this.servers = servers;
            }
            public void TryConnect()
            {
                try
                {
                    var attemptResult = NonvisualLoaderHelper.TryConnectServers(servers, candidate =>
                    {
                        setTextStatus("Connecting to:   " + candidate);
                    });

                    TcpLoaderClient = attemptResult.TcpLoaderClient;
                    ServerAddress = attemptResult.ServerAddress;
                    AddressInfo = attemptResult.AddressInfo;
                    AddressCount = attemptResult.AddressCount;

                    if (ServerAddress != null)
                    {
                        setTextStatus("Connected to:   " + ServerAddress?.ToString());
                    }
                }
                finally
                {

                    // Signalled in finally so the waiting thread is released even if the attempts
                    // throw.
                    connectionWaitHandle.Set();
                }
            }

            private void setTextStatus(string message)
            {
                if (loaderSplash is LoaderFastSplashControl)
                {
                    LoaderFastSplashControl fastSplash = (LoaderFastSplashControl)loaderSplash;
                    fastSplash.SetTextStatus(message, repaintWaitHandle);
                }
                else
                    ((dynamic)loaderSplash).SetTextStatus(message, repaintWaitHandle);
            }

        }

#endif
        private sealed class ConnectionAttemptResult
        {
            public LoaderCommunicationTcpClient TcpLoaderClient { get; set; }
            public ServerAddress ServerAddress { get; set; }
            public string AddressInfo { get; set; }
            public int AddressCount { get; set; }
        }
    }
}
