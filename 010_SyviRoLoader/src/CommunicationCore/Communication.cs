using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
#if WINDOWS
using System.Windows;
using System.Windows.Threading;
#endif
using SyviRo.Loader.CommunicationCore;
using SyviRo.Loader.CommunicationCore.LoaderCore;
using SyviRo.Loader.CommunicationCore.Tcp.Shared;
using SyviRo.Loader.CommunicationCore.Utils;

namespace SyviRo.Loader.CommunicationCore
{
    public class Communication : MarshalByRefObject
    {
        [TaltatiaStaticConstantOK]
        public static Func<IReadOnlyCollection<string>> ProtectedClientVersionsProvider;

        private const int NumberOfClientFolders = 5;
        private const int NumberOfLoaderFolders = 5;

        private System.Threading.Timer stackTimer;

        static Communication()
        {
            LoaderSharedHelpers.ClassStartStopwatch.Init();
        }

        /// <summary>
        /// Vstupní bod pro Windows "thin" loader.
        ///   - pouze CommunicationCore (server init + TCP handshake),
        ///   - žádné EXE / WPF proxy / UserControl,
        ///   - žádný Loader.Visual UI a žádný Process.Start,
        ///   - vrací VisualLoaderPath, CommLoaderVersion, serverAddress
        ///     a ClientInfoRequest/ClientInfoResponse.
        /// </summary>
        public LoaderCore.StartNonvisualResult StartNonvisualForWin(string[] args,
                                                                    string clientType,
                                                                    string userFolderPathOverride,
                                                                    string runtimeLabel,
                                                                    out LoaderCommunicationTcpClient tcpLoaderClient,
                                                                    out LoaderCore.ServerAddress serverAddress)
        {
            tcpLoaderClient = null;
            serverAddress = null;

            LoaderCore.StartNonvisualResult result = new LoaderCore.StartNonvisualResult
            {
                Status = "ERROR",
                Message = "",
            };

            bool isService = string.Equals(clientType, "service", StringComparison.OrdinalIgnoreCase);
            // Service mode writes to CommonApplicationData;
            // user mode keeps writing to LocalApplicationData.
            string userFolderPathClient = isService
                ? ClientHelper.GetProgramDataFolderPath(true)
                : (string.IsNullOrEmpty(userFolderPathOverride)
                    ? ClientHelper.GetLocalUserFolderPath(true)
                    : userFolderPathOverride);
            CommunicationService.CommunicationServiceManager.TryDeleteLegacyLocalClientRoot();

            if (args == null || args.Length == 0)
            {
                args = new string[] { "" };
            }

            // sestaveni vsech argumentu do jednoho retezce, nektere jsou i s parametru, jiny bez
            string inputArguments = "";
            foreach (string arg in args)
            {
                if (!string.IsNullOrEmpty(inputArguments))
                {
                    inputArguments = inputArguments + " ";
                }
                inputArguments = inputArguments + arg;
            }

            if (inputArguments.IndexOf("#STACK_TRACE;", StringComparison.OrdinalIgnoreCase) > -1)
            {
                // create stacktrace logger
                string fPath = System.IO.Path.Combine(userFolderPathClient, "ClientStackTrace.txt");
                StartStackTraceLogTimer(fPath);
            }

            try
            {
                WindowsLog.WriteClientWindowsApplicationLog("Loader is starting", WindowsLog.LogType.Informaton, 2016, "TALTATIA Client", "Application");

                // pokud existuje soubor LetItBe.log, program ceka, dokud ten soubor neexistuje
                while (System.IO.File.Exists(System.IO.Path.Combine(userFolderPathClient, "LetItBe.log")))
                {
                    System.Threading.Thread.Sleep(100);
                }

                // config aplikacnich serveru -> path je v user nebo programdata
                string xmlFilePath = isService
                    ? CommunicationService.LoaderXmlCoordinator.ResolveCommonLoaderXmlPath()
                    : CommunicationService.LoaderXmlCoordinator.ResolveUserLoaderXmlPath(userFolderPathClient);
                LoaderCore.TaltatiaClientConnectionsConfiguration taltatiaClientConnectionsConfiguration = new LoaderCore.TaltatiaClientConnectionsConfiguration(xmlFilePath);

                // sestaveni seznamu serveru, na ktere se muze klient pripojit
                List<LoaderCore.ServerAddress> serverAddresses = new List<LoaderCore.ServerAddress>();
                if (!string.IsNullOrEmpty(inputArguments))
                {
                    LoaderCore.ServerAddress.GetServers(inputArguments, taltatiaClientConnectionsConfiguration, serverAddresses);
                }
                if (serverAddresses.Count == 0)
                {
                    // prvni spusteni klienta - seznam serveru je prazdny
                    LoaderCore.ServerAddress.GetDefaultServers(taltatiaClientConnectionsConfiguration, serverAddresses);
                }

                if (!NonvisualLoaderHelper.ConnectServerNoSplash(serverAddresses,
                                                                 inputArguments,
                                                                 xmlFilePath,
                                                                 out serverAddress,
                                                                 out tcpLoaderClient))
                {
                    result.Status = "ERROR";
                    result.Message = "Server is not specified or no connection is available.";
                    return result;
                }

                string userFolderPathLoader = ClientHelper.GetVisLoaderBinaryRootFolderPath();

                List<string> userFolderLoader = NonvisualLoaderHelper.GetVisLoaderVersions(userFolderPathLoader);

                string startResult = ProxyProcessLoader(tcpLoaderClient,
                                                        serverAddress,
                                                        userFolderLoader,
                                                        userFolderPathLoader,
                                                        false,
                                                        args,
                                                        false,
                                                        delegate (string newVisualLoader,
                                                                  string commLoaderVersion,
                                                                  LoaderCommData clientInfoRequest,
                                                                  LoaderCommData clientInfoResponse)
                                                        {
                                                            result.VisualLoaderPath = newVisualLoader;
                                                            result.CommLoaderVersion = commLoaderVersion;
                                                            result.ClientInfoRequest = clientInfoRequest;
                                                            result.ClientInfoResponse = clientInfoResponse;
                                                        },
                                                        runtimeLabel);

                result.ServerAddress = serverAddress;
                ParseStartNonvisualMessage(startResult, result);
                return result;
            }
            catch (Exception ex)
            {
                string message = ex.Message;
                TaltatiaTcpShared.Fail("Communication.StartNonvisualForWin {0}", ex);

                WindowsLog.WriteClientWindowsApplicationLog("StartNonvisualForWin EXCEPTION: " + ex.ToString(),
                                                             WindowsLog.LogType.Error,
                                                             2001,
                                                             "TALTATIA Client",
                                                             "Application");

                result.Status = "ERROR";
                result.Message = message;
                return result;
            }
        }

        private static void ParseStartNonvisualMessage(string message,
                                                       LoaderCore.StartNonvisualResult result)
        {
            if (string.IsNullOrEmpty(message))
            {
                result.Status = "OK";
                return;
            }

            // Build the user-facing Message by stripping the markers ourselves;
            // otherwise "...\r\n\r\n[:ERROR]" leaks into the visible dialog.
            string stripped = message.Replace("[:CONTINUE]", "")
                                     .Replace("[:RESTART]", "")
                                     .Replace("[:ERROR]", "")
                                     .Trim();

            if (message.IndexOf("[:RESTART]", StringComparison.OrdinalIgnoreCase) > -1)
            {
                result.Status = "RESTART";
            }
            else
            {
                result.Status = "ERROR";
            }
            result.Message = stripped;
        }

        private static string BuildMissingCommunicationCoreMessage(string communicationCorePath)
        {
            string versionFromPath = null;
            try
            {
                versionFromPath = System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(communicationCorePath));
            }
            catch
            {
            }

            if (!string.IsNullOrWhiteSpace(versionFromPath))
            {
                return string.Format("Instalace služby TALTATIA nebo sdílená cache CommunicationCore není připravena pro verzi {0}. [:ERROR]",
                                     versionFromPath);
            }

            return "Instalace služby TALTATIA nebo sdílená cache CommunicationCore není připravena. [:ERROR]";
        }

        // creates stacktrace logger
        private void StartStackTraceLogTimer(string fPath)
        {
            try
            {
                System.IO.File.Delete(fPath);
                if (!System.IO.File.Exists(fPath))
                {
                    System.IO.File.Create(fPath).Close();
                }
            }
            catch { }
            
            if (stackTimer != null)
            {
                stackTimer.Dispose();
                stackTimer = null;
            }

            AutoResetEvent autoEvent = new AutoResetEvent(false);
            TimerCallback tmCallback = new TimerCallback(createStackTrace);
            stackTimer = new System.Threading.Timer(tmCallback, autoEvent, 100, 500);
        }

        private void createStackTrace(object stateInfo)
        {
            string fPath = System.IO.Path.Combine(ClientHelper.GetLocalUserFolderPath(true), "ClientStackTrace.txt");
#if WINDOWS
            Application currentApp = Application.Current;
            string stackTrace = currentApp != null ? TaltatiaStackTrace.GetStackTraceString(currentApp.Dispatcher.Thread) : null;
#else
            // Without WPF there is no dispatcher thread to trace.
            string stackTrace = null;
#endif
            AutoResetEvent autoEvent = (AutoResetEvent)stateInfo;
            if (System.IO.File.Exists(fPath) && !string.IsNullOrEmpty(stackTrace))
            {
                try
                {
                    System.IO.FileStream fs = System.IO.File.Open(fPath, System.IO.FileMode.Append, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite);
                    string separator = "*******************************************************************************\r\n";
                    string line = "****** NextTrace DateTime:" + DateTime.Now.ToString("yyyy.MM.dd hh:mm:ss.fff") + "\r\n";
                    Byte[] title = (new UTF8Encoding(true)).GetBytes(separator);
                    fs.Write(title, 0, title.Length);
                    title = (new UTF8Encoding(true)).GetBytes(line);
                    fs.Write(title, 0, title.Length);
                    title = (new UTF8Encoding(true)).GetBytes(stackTrace);
                    fs.Write(title, 0, title.Length);                    
                    fs.Close();
                }
                catch { }
            }
            autoEvent.Set();
        }

        public static void DeleteOldFolders(LoaderCommData dataFromClient, LoaderCommData dataFromServer, string userFolderPathClient, string clientVersionDir, List<string> clientFolders)
        {
            try
            {
                // zapis aktualniho casu do souboru LastUsage v ClientVersionDir
                string fileLastUsage = System.IO.Path.Combine(clientVersionDir, "LastUsage.txt");
                System.IO.File.WriteAllText(fileLastUsage, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), Encoding.UTF8);

                HashSet<string> protectedClientVersions = GetProtectedClientVersions();

                // seznam slozek v lokalnim uzivatelskem adresari s verzi klienta
                clientFolders = clientFolders.Select(clientFolder => System.IO.Path.Combine(userFolderPathClient, clientFolder))
                    .Where(clientFolder => !clientFolder.Equals(clientVersionDir))
                    .Where(clientFolder => !IsProtectedClientFolder(clientFolder, protectedClientVersions))
                    .OrderBy(clientFolder => ClientHelper.GetLastUsage(clientFolder))
                    .ToList();

                // ponecha do poctu NumberOfClientFolders verzi a ostatni smaze
                foreach (string oldClientFolder in clientFolders.Take(clientFolders.Count - NumberOfClientFolders))
                {
                    if (System.IO.Directory.Exists(oldClientFolder))
                    {
                        System.IO.Directory.Delete(oldClientFolder, true);
                    }
                }

                string userFolderPathLoader = ClientHelper.GetVisLoaderBinaryRootFolderPath();

                // zapis aktualniho casu do souboru LastUsage v LoaderVersionDir
                string loaderVersion = dataFromServer.ClientInfo.VersionVisLoader[0];
                string loaderVersionDir = System.IO.Path.Combine(userFolderPathLoader, loaderVersion);
                if (!IsPathUnderRoot(loaderVersionDir, userFolderPathLoader))
                {
                    return;
                }
                if (!System.IO.Directory.Exists(loaderVersionDir))
                {
                    System.IO.Directory.CreateDirectory(loaderVersionDir);
                }
                fileLastUsage = System.IO.Path.Combine(loaderVersionDir, "LastUsage.txt");
                System.IO.File.WriteAllText(fileLastUsage, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), Encoding.UTF8);

                // seznam slozek v lokalnim uzivatelskem adresari s verzi nonvízu
                clientFolders = dataFromClient.ClientInfo.VersionVisLoader.Select(clientFolder => System.IO.Path.Combine(userFolderPathLoader, clientFolder))
                    .Where(clientFolder => !clientFolder.Equals(loaderVersionDir))
                    .OrderBy(clientFolder => ClientHelper.GetLastUsage(clientFolder))
                    .ToList();

                // ponecha do poctu NumberOfLoaderFolders verzi a ostatni smaze
                foreach (string oldClientFolder in clientFolders.Take(clientFolders.Count - NumberOfLoaderFolders))
                {
                    if (System.IO.Directory.Exists(oldClientFolder))
                    {
                        System.IO.Directory.Delete(oldClientFolder, true);
                    }
                }
            }
            catch { }
        }

        private static HashSet<string> GetProtectedClientVersions()
        {
            IReadOnlyCollection<string> providerResult = ProtectedClientVersionsProvider?.Invoke();
            if (providerResult == null || providerResult.Count == 0)
            {
                return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }

            return new HashSet<string>(
                providerResult.Where(version => !string.IsNullOrWhiteSpace(version)),
                StringComparer.OrdinalIgnoreCase);
        }

        private static bool IsProtectedClientFolder(string folderPath, HashSet<string> protectedVersions)
        {
            if (string.IsNullOrWhiteSpace(folderPath) ||
                protectedVersions == null ||
                protectedVersions.Count == 0)
            {
                return false;
            }

            string folderName = System.IO.Path.GetFileName(folderPath);
            if (string.IsNullOrWhiteSpace(folderName))
            {
                return false;
            }

            return protectedVersions.Contains(folderName) ||
                   protectedVersions.Contains(folderPath);
        }

        public static string ProxyProcessLoader(LoaderCommunicationTcpClient tcpLoaderClient,
                                                LoaderCore.ServerAddress serverAddress,
                                                List<string> loaderVersions,
                                                string userFolderPathLoader,
                                                bool isWeb,
                                                string[] args,
                                                bool startVisual,
                                                Action<string, string, LoaderCommData, LoaderCommData> startAction,
                                                string runtimeLabel = null)
        {
            var result = string.Empty;

            try
            {
                var loaderData = new LoaderCommData()
                {
                    MessageType = "LoaderClientInfo",
                    MessageInfo = GetLoaderClientHandshakeMessageInfo(runtimeLabel),
                    ClientInfo = new ClientLoaderInfo()
                };
                loaderData.ClientInfo.SetClientValues();
                loaderData.ClientInfo.VersionVisLoader = loaderVersions;

                var dataFromServer = tcpLoaderClient.ProcessDataWithResponse(loaderData);

                switch (dataFromServer.MessageType)
                {
                    case "ClientInfoAccepted":
                        if (!LoaderClientHandshakeSecurity.TryValidateServerResponse(
                                loaderData.MessageInfo,
                                dataFromServer.MessageInfo,
                                out _,
                                out string handshakeFailure,
                                out bool runtimeHandshakeVerified))
                        {
                            throw new ApplicationException(handshakeFailure);
                        }

                        if (runtimeHandshakeVerified)
                        {
                            TaltatiaTcpShared.Info("ProxyProcessLoader runtime handshake proof verified for server response.");
                        }
                        if (string.IsNullOrEmpty(dataFromServer.ClientVersion))
                        {
                            throw
                                new System.ApplicationException(
                                    string.Format(
                                        "Directory \"Client\"  not found in the working directory of the application server {0}",
                                        serverAddress.Host));
                        }
                        if (dataFromServer.ClientInfo == null)
                        {
                            throw
                                new System.ApplicationException(
                                    string.Format(
                                        "Assembly \"SyviRo.Loader.Visual.dll\" not found in the working directory of application server {0}",
                                        serverAddress.Host));
                        }

                        string newVisualLoader = "";
                        string commLoaderPath = "";
                        string serverLoaderVersion = "";
                        if (dataFromServer.LoaderByteContent != null)
                        {
                            // vrati se obsah nonvíz, protože na klientovi neni
                            if (dataFromServer.ClientInfo.VersionVisLoader.Count == 1)
                            {
                                string visLoaderVersion = dataFromServer.ClientInfo.VersionVisLoader[0];
                                serverLoaderVersion = visLoaderVersion;

                                // create new folder for version of loader
                                string visLoaderVersionDir = System.IO.Path.Combine(userFolderPathLoader, visLoaderVersion);
                                if (!IsPathUnderRoot(visLoaderVersionDir, userFolderPathLoader))
                                {
                                    throw
                                        new System.ApplicationException(
                                                string.Format(
                                                "Invalid loader version \"{0}\" received from application server {1}",
                                                visLoaderVersion,
                                                serverAddress.Host));
                                }
                                if (!System.IO.Directory.Exists(visLoaderVersionDir))
                                {
                                    System.IO.Directory.CreateDirectory(visLoaderVersionDir);
                                }
                                // write visual loader
                                newVisualLoader = System.IO.Path.Combine(visLoaderVersionDir, "SyviRo.Loader.Visual.dll");
                                if (!System.IO.File.Exists(newVisualLoader))
                                {
                                    ClientHelper.DecompressGzipBytesWithRetry(dataFromServer.LoaderByteContent, newVisualLoader);
                                }
                            }
                            else if (dataFromServer.ClientInfo.VersionVisLoader.Count > 1)
                            {
                                throw
                                    new System.ApplicationException(
                                            string.Format(
                                            "Assembly \"SyviRo.Loader.Visual.dll\" was found in the working directory of application server {0}, but client recieve many versions",
                                            serverAddress.Host));
                            }
                            else
                            {
                                throw
                                    new System.ApplicationException(
                                            string.Format(
                                            "Assembly \"SyviRo.Loader.Visual.dll\" was found in the working directory of application server {0}, but client did not recieve it's version",
                                            serverAddress.Host));
                            }
                        }
                        else
                        {
                            string visLoaderVersion = "";
                            if (dataFromServer.ClientInfo.VersionVisLoader.Count == 1)
                            {
                                visLoaderVersion = dataFromServer.ClientInfo.VersionVisLoader[0];
                                serverLoaderVersion = visLoaderVersion;
                            }
                            else if (dataFromServer.ClientInfo.VersionVisLoader.Count > 1)
                            {
                                throw
                                    new System.ApplicationException(
                                            string.Format(
                                            "Client recieve many versions from application server {0}",
                                            serverAddress.Host));
                            }
                            else
                            {
                                throw
                                    new System.ApplicationException(
                                            string.Format(
                                            "Client did not recieve version from application server {0}",
                                            serverAddress.Host));
                            }

                            if (string.IsNullOrEmpty(visLoaderVersion))
                            {
                                throw
                                    new System.ApplicationException(
                                            string.Format(
                                                "Assembly \"SyviRo.Loader.Visual.dll\" not found in the working directory of application server {0} and on the client",
                                                serverAddress.Host));
                            }

                            newVisualLoader = System.IO.Path.Combine(System.IO.Path.Combine(userFolderPathLoader,
                                visLoaderVersion),
                                "SyviRo.Loader.Visual.dll");
                        }

                        #region Commun DLL

                        var commLoaderInfo = new LoaderCommData();
                        commLoaderInfo.MessageType = "CommunicationClientInfo";
                        commLoaderInfo.MessageInfo = "2|";
                        commLoaderInfo.ClientInfo = new ClientLoaderInfo();
                        commLoaderInfo.ClientInfo.SetClientValues();
                        string commLoaderDir = getClientCommDir();

                        commLoaderInfo.ClientInfo.VersionVisLoader.Add(ResolveCachedClientCommunicationCoreVersion());

                        var dataFromServerCommLoader = tcpLoaderClient.ProcessDataWithResponse(commLoaderInfo);
                        string serverCommLoaderVersion = "";

                        if (dataFromServerCommLoader.MessageType == "CommInfoAccepted")
                        {
                            if (dataFromServerCommLoader.LoaderByteContent != null)
                            {
                                // vrati se obsah CommunicationCore, protože na klientovi neni
                                serverCommLoaderVersion = dataFromServerCommLoader.ClientInfo.VersionVisLoader[0];

                                // create new folder for version of loader
                                string commLoaderVersionDir = System.IO.Path.Combine(commLoaderDir, serverCommLoaderVersion);
                                if (!IsPathUnderRoot(commLoaderVersionDir, commLoaderDir))
                                {
                                    throw
                                        new System.ApplicationException(
                                                string.Format(
                                                "Invalid CommunicationCore version \"{0}\" received from application server {1}",
                                                serverCommLoaderVersion,
                                                serverAddress.Host));
                                }
                                if (!System.IO.Directory.Exists(commLoaderVersionDir))
                                {
                                    System.IO.Directory.CreateDirectory(commLoaderVersionDir);
                                }
                                // write commun dll syviroloadercommunicationcore
                                commLoaderPath = System.IO.Path.Combine(commLoaderVersionDir, "SyviRo.Loader.CommunicationCore.dll");
                                if (!System.IO.File.Exists(commLoaderPath))
                                {
                                    ClientHelper.DecompressGzipBytesWithRetry(dataFromServerCommLoader.LoaderByteContent, commLoaderPath);
                                }
                            }
                            else
                            {
                                serverCommLoaderVersion = dataFromServerCommLoader.ClientInfo.VersionVisLoader[0];
                                commLoaderPath = System.IO.Path.Combine(System.IO.Path.Combine(commLoaderDir, serverCommLoaderVersion),
                                    "SyviRo.Loader.CommunicationCore.dll");
                            }
                        }

                        // Exit condition: Visual and Core versions are incompatible.
                        if (!string.IsNullOrWhiteSpace(serverLoaderVersion) &&
                            !string.IsNullOrWhiteSpace(serverCommLoaderVersion) &&
                            !string.Equals(serverLoaderVersion, serverCommLoaderVersion, StringComparison.OrdinalIgnoreCase))
                        {
                            string mismatchMessage = string.Format(
                                "Version mismatch: Visual={0}, CommunicationCore={1} [:ERROR]",
                                serverLoaderVersion,
                                serverCommLoaderVersion);
                            if (startVisual)
                            {
                                throw new ApplicationException(mismatchMessage);
                            }
                            result = mismatchMessage;
                            return result;
                        }

                        if (!System.IO.File.Exists(newVisualLoader))
                        {
                            string fileNotFound = string.Format(
                                "File not found {0} [:ERROR]",
                                newVisualLoader);
                            if (startVisual)
                            {
                                throw new ApplicationException(fileNotFound);
                            }
                            result = fileNotFound;
                            return result;
                        }

                        // A missing CommunicationCore file ends the start with an actionable message.
                        if (!string.IsNullOrEmpty(commLoaderPath) && !System.IO.File.Exists(commLoaderPath))
                        {
                            string commOnly = BuildMissingCommunicationCoreMessage(commLoaderPath);
                            TaltatiaTcpShared.Fail("CommunicationCore shared cache missing during StartNonvisual. path={0}",
                                                commLoaderPath);

                            if (startVisual)
                            {
                                throw new ApplicationException(commOnly);
                            }
                            result = commOnly;
                            return result;
                        }

                        if (!string.IsNullOrEmpty(commLoaderPath))
                        {
                            TryEnsureCommunicationCoreHardLinkForVisual(newVisualLoader, commLoaderPath);
                        }

                        if (startAction != null)
                        {
                            startAction.Invoke(newVisualLoader, serverCommLoaderVersion, commLoaderInfo, dataFromServer);
                        }
                        #endregion
                        break;
                    case "LoaderNotFound":
                        WindowsLog.WriteClientWindowsApplicationLog("Loader not found",
                                                                    WindowsLog.LogType.Error,
                                                                    2005,
                                                                    "TALTATIA Client",
                                                                    "Application");
                        throw
                            new ApplicationException(
                                string.Format(
                                    "Assembly \"SyviRo.Loader.Visual.dll\" not found on the working directory of application server {0}\r\n{1}",  
                                    serverAddress.Host, 
                                    dataFromServer.MessageInfo));
                    case "ClientNotFound":
                        WindowsLog.WriteClientWindowsApplicationLog("Client not found",
                                                                    WindowsLog.LogType.Error,
                                                                    2006,
                                                                    "TALTATIA Client",
                                                                    "Application");
                        throw 
                            new ApplicationException(
                                string.Format(
                                    "Assembly \"Client\"  not found on the working directory of the application server {0}\r\n{1}",
                                    serverAddress.Host,
                                    dataFromServer.MessageInfo));
                    case "LostConnection":
                        var clientException = "";
                        if (dataFromServer.MsgException != null)
                        {
                            clientException = dataFromServer.MsgException.Message;
                        }
                        WindowsLog.WriteClientWindowsApplicationLog("Connection Lost" + "\r\n\r\n" + clientException,
                                                                    WindowsLog.LogType.Error,
                                                                    2001,
                                                                    "TALTATIA Client",
                                                                    "Application");
                        throw 
                            new ApplicationException(
                                string.Format(
                                    "Connection with application server {0} has been lost.\r\n{1}",
                                    serverAddress.Host,
                                    clientException));
                    case "Message":
                        WindowsLog.WriteClientWindowsApplicationLog(dataFromServer.MessageInfo,
                                                                    WindowsLog.LogType.Informaton,
                                                                    2003,
                                                                    "TALTATIA Client",
                                                                    "Application");
                        if (startVisual)
                        {
#if WINDOWS
                            MessageBox.Show(dataFromServer.MessageInfo, "Information", MessageBoxButton.OK, MessageBoxImage.Information);
#endif
                            result = dataFromServer.MessageInfo;
                            return result;
                        }
                        else
                        {
                            throw
                                new ApplicationException(dataFromServer.MessageInfo);
                        }
                    case "ServerException":
                    case "Exception":
                        WindowsLog.WriteClientWindowsApplicationLog(dataFromServer.MsgException.Message + "\r\n\r\n" + dataFromServer.MsgException.ExceptionString,
                                                                    WindowsLog.LogType.Error,
                                                                    2002,
                                                                    "TALTATIA Client",
                                                                    "Application");
                        throw
                            new ApplicationException(dataFromServer.MsgException.Message, new Exception(dataFromServer.MsgException.ExceptionString));
                    default:
                        throw 
                            new ApplicationException(dataFromServer.MessageType);
                }
            }
            catch (Exception e)
            {
                // logovani do Windows logu muze byt i nekolikrat
                if (e.Message.IndexOf("[:RESTART]") == -1 && e.Message.IndexOf("[:CONTINUE]") == -1)
                {
                    WindowsLog.WriteClientWindowsApplicationLog("ProxyProcessLoader: " + e.Message + "\r\n\r\n" + e.ToString(),
                                                                WindowsLog.LogType.Error,
                                                                2001,
                                                                "TALTATIA Client",
                                                                "Application");
                }
                string errorMessage;
                if (e.Message.IndexOf("[:RESTART]") == -1)
                {
                    errorMessage =
                        string.Format(
                            "{0}[:CONTINUE]",
                            e.Message);
                }
                else
                {
                    errorMessage =
                        string.Format(
                            "{0}[:ERROR]",
                            e.Message);
                }

                if (startVisual)
                {
                    throw
                        new ApplicationException(errorMessage);
                }
                result = errorMessage;
            }
            return result;
        }

        internal static string ResolveCachedClientCommunicationCoreVersion(string communicationRootPath = null)
        {
            // Default to the user-scoped Client\Communication cache only when
            // the caller did not pin an explicit root.
            bool useUserRoot = string.IsNullOrWhiteSpace(communicationRootPath);
            string highestVersionDir = ClientHelper.GetHighestVersionPath(
                useUserRoot ? getClientCommDir() : communicationRootPath,
                "SyviRo.Loader.CommunicationCore.dll");
            string version = highestVersionDir != null
                ? System.IO.Path.GetFileName(highestVersionDir)
                : null;

            if (useUserRoot && string.IsNullOrWhiteSpace(version))
            {
                version = ClientHelper.GetHighestCommunicationCoreVersion();
            }

            if (!string.IsNullOrWhiteSpace(version))
            {
                TaltatiaTcpShared.Info("Client CommunicationCore highest available payload version={0}", version);
                return version;
            }

            return string.Empty;
        }

        private static void TryEnsureCommunicationCoreHardLinkForVisual(string visualLoaderPath, string communicationCorePath)
        {
            if (string.IsNullOrWhiteSpace(visualLoaderPath) || string.IsNullOrWhiteSpace(communicationCorePath))
            {
                return;
            }

            if (!System.IO.File.Exists(communicationCorePath))
            {
                return;
            }

            string loaderDir = System.IO.Path.GetDirectoryName(visualLoaderPath);
            if (string.IsNullOrEmpty(loaderDir) || !System.IO.Directory.Exists(loaderDir))
            {
                return;
            }

            string loaderRoot = ClientHelper.GetVisLoaderBinaryRootFolderPath();
            if (!IsPathUnderRoot(loaderDir, loaderRoot))
            {
                return;
            }

            string targetPath = System.IO.Path.Combine(loaderDir, "SyviRo.Loader.CommunicationCore.dll");
            bool isHardLink;
            if (!HardLinkHelper.CreateHardLinkOrCopy(targetPath, communicationCorePath, out isHardLink))
            {
                TaltatiaTcpShared.Fail("Failed to link CommunicationCore for Visual. source={0} target={1}",
                                    communicationCorePath,
                                    targetPath);
                return;
            }

            TaltatiaTcpShared.Info("Visual CommunicationCore link created (hardLink={0}) source={1} target={2}",
                                isHardLink,
                                communicationCorePath,
                                targetPath);
        }

        private static bool IsPathUnderRoot(string path, string root)
        {
            if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(root))
            {
                return false;
            }

            var normalizedPath = System.IO.Path.GetFullPath(path).TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
            var normalizedRoot = System.IO.Path.GetFullPath(root).TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;

            return normalizedPath.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase);
        }

        private static string getClientCommDir()
        {
            string commDir = ClientHelper.GetCommunicationBinaryRootFolderPath();
            if (!System.IO.Directory.Exists(commDir))
            {
                System.IO.Directory.CreateDirectory(commDir);
            }
            return commDir;
        }

        private static string GetLoaderClientHandshakeMessageInfo(string runtimeLabel)
        {
            string normalizedRuntimeLabel = runtimeLabel;
            if (string.IsNullOrWhiteSpace(normalizedRuntimeLabel))
            {
                normalizedRuntimeLabel = RuntimeVersionHelper.GetRuntimeLabel();
            }

            normalizedRuntimeLabel = normalizedRuntimeLabel?.Trim() ?? string.Empty;
            if (normalizedRuntimeLabel.EndsWith("-windows", StringComparison.OrdinalIgnoreCase))
            {
                normalizedRuntimeLabel = normalizedRuntimeLabel.Substring(0, normalizedRuntimeLabel.Length - "-windows".Length);
            }
            if (string.IsNullOrWhiteSpace(normalizedRuntimeLabel))
            {
                normalizedRuntimeLabel = "net48";
            }

            return LoaderClientHandshakeSecurity.BuildSignedClientMessageInfo(
                normalizedRuntimeLabel,
                Environment.MachineName);
        }

        public static bool TryFindInPrevVersion(string userFolderPathClient, Dictionary<string, ChecksumFile> checksumFiles, string clientVersion, string fileRelativePath, string crc)
        {
            return TryFindInPrevVersion(userFolderPathClient, checksumFiles, clientVersion, fileRelativePath, crc, null);
        }

        public static bool TryFindInPrevVersion(string userFolderPathClient, Dictionary<string, ChecksumFile> checksumFiles, string clientVersion, string fileRelativePath, string crc, string vendorFolder)
        {
            try
            {
                if (fileRelativePath.StartsWith("Client"))
                {
                    fileRelativePath = VendorDetection.RemoveFirstPathPart(fileRelativePath);
                }

                string fileName = System.IO.Path.GetFileName(fileRelativePath);
                string vendorName = VendorDetection.GetVendorName(fileName);

                if (string.IsNullOrEmpty(vendorFolder))
                {
                    vendorFolder = VendorDetection.GetVendorFolder(fileName, null);
                }

                // Cesta pro novy format: vendor-specific struktura (vendorFolder je relativni cesta podslozky, napr. "ver.58.52/Csn")
                string filePathNew;
                if (!string.IsNullOrEmpty(vendorFolder) && vendorFolder.Contains(System.IO.Path.DirectorySeparatorChar))
                {
                    // vendorFolder je relativni cesta podslozky - pouzij ji primo
                    filePathNew = System.IO.Path.Combine(userFolderPathClient, vendorFolder, fileName);
                }
                else
                {
                    // vendorFolder je nazev slozky klienta (stary format) nebo prazdne
                    string clientFolder = string.IsNullOrEmpty(vendorFolder) ? clientVersion : vendorFolder;
                    filePathNew = System.IO.Path.Combine(userFolderPathClient, clientFolder, fileRelativePath);
                }

                var currentVersion = new Version(clientVersion);
                var isNewFormatVersion = currentVersion.Major > 26 ||
                                        (currentVersion.Major == 26 && currentVersion.Minor > 1);

                if (isNewFormatVersion)
                {
                    // Novy format (26.2+) - verze < 26.2 nemaji novy format split,
                    // takze nesmime zkoumat kandidaty ve vendor-specific strukture
                    // (jejich soubory jsou v rootu verzni slozky a route by vedla k false positive).
                    return TryFindInPrevVersionWithVendorStructure(userFolderPathClient, checksumFiles, clientVersion, fileRelativePath, crc, vendorFolder, fileName, vendorName);
                }
                else
                {
                    // Stary format (26.1 a starsi) - hardlinky v root slozce verze
                    return TryFindInPrevVersionWithOldStructure(userFolderPathClient, checksumFiles, clientVersion, fileRelativePath, crc, filePathNew);
                }
            }
            catch { }

            return false;
        }

        private static bool TryFindInPrevVersionWithVendorStructure(string userFolderPathClient, Dictionary<string, ChecksumFile> checksumFiles,
                                                                     string clientVersion, string fileRelativePath, string crc,
                                                                     string vendorFolder, string fileName, string vendorName)
        {
            // TALTATIA soubory se hledaji primo ve verzni slozce klienta
            if (VendorRegistry.SyviRo(vendorName))
            {
                string destPath = System.IO.Path.Combine(userFolderPathClient, clientVersion, fileRelativePath);
                foreach (string crcVersion in checksumFiles.Keys)
                {
                    if (crcVersion.Equals(clientVersion, StringComparison.OrdinalIgnoreCase))
                        continue;

                    if (checksumFiles[crcVersion].CheckFileCrc(fileRelativePath, crc, false))
                    {
                        string prevVersionPath = System.IO.Path.Combine(userFolderPathClient, crcVersion, fileRelativePath);

                        if (!System.IO.File.Exists(prevVersionPath))
                        {
                            continue;
                        }

                        string destDir = System.IO.Path.GetDirectoryName(destPath);
                        if (!string.IsNullOrEmpty(destDir) && !System.IO.Directory.Exists(destDir))
                        {
                            System.IO.Directory.CreateDirectory(destDir);
                        }

                        if (HardLinkHelper.CreateHardLinkOrCopy(destPath, prevVersionPath, out _))
                        {
                            if (checksumFiles.TryGetValue(clientVersion, out _))
                            {
                                return checksumFiles[clientVersion].CheckFileCrc(fileRelativePath, crc, true);
                            }
                            return true;
                        }
                    }
                }
                return false;
            }

            // Pokud existuje cilova vendor slozka, zkontroluj hardlink
            string vendorDirPath = System.IO.Path.Combine(userFolderPathClient, vendorFolder, fileName);
            string destFilePath = System.IO.Path.Combine(userFolderPathClient, clientVersion, fileRelativePath);

            if (System.IO.File.Exists(vendorDirPath))
            {
                // Kontrola spravnosti CRC v existujicim hardlinku
                if (ClientHelper.TryGetFilesMD5Hash(vendorDirPath, out string existingMd5) &&
                    string.Equals(existingMd5, crc, StringComparison.OrdinalIgnoreCase))
                {
                    // Hardlink je spravny - vytvor hardlink ve verzni slozce klienta
                    string clientDirPath = System.IO.Path.GetDirectoryName(destFilePath);
                    if (!string.IsNullOrEmpty(clientDirPath) && !System.IO.Directory.Exists(clientDirPath))
                    {
                        System.IO.Directory.CreateDirectory(clientDirPath);
                    }
                    bool isHardLink;
                    if (!HardLinkHelper.CreateHardLinkOrCopy(destFilePath, vendorDirPath, out isHardLink))
                    {
                        return false;
                    }
                    return !checksumFiles.TryGetValue(clientVersion, out var mainChecksumFile) || mainChecksumFile.CheckFileCrc(fileRelativePath, crc, true);
                }

                // Hardlink je spatny (jiny CRC) - smaz ho
                TryDeleteFile(vendorDirPath);
            }

            // Cilova slozka neexistuje nebo je prazdna - zkus najit funkcni hardlink v predchozich verzich
            foreach (string crcVersion in checksumFiles.Keys)
            {
                if (crcVersion.Equals(clientVersion, StringComparison.OrdinalIgnoreCase))
                    continue;

                if (checksumFiles[crcVersion].CheckFileCrc(fileRelativePath, crc, false))
                {
                    string prevVersionPath = System.IO.Path.Combine(userFolderPathClient, crcVersion, fileRelativePath);

                    if (!System.IO.File.Exists(prevVersionPath))
                    {
                        continue;
                    }

                    // Vytvor vendor slozku {vendorFolder}
                    string newVendorDir = System.IO.Path.GetDirectoryName(vendorDirPath);
                    if (!string.IsNullOrEmpty(newVendorDir) && !System.IO.Directory.Exists(newVendorDir))
                    {
                        System.IO.Directory.CreateDirectory(newVendorDir);
                    }

                    // Vytvor hardlink ve vendor slozce (pro dalsi klienty)
                    if (HardLinkHelper.CreateHardLinkOrCopy(vendorDirPath, prevVersionPath, out _))
                    {
                        string clientDirPath2 = System.IO.Path.GetDirectoryName(destFilePath);
                        if (!string.IsNullOrEmpty(clientDirPath2) && !System.IO.Directory.Exists(clientDirPath2))
                        {
                            System.IO.Directory.CreateDirectory(clientDirPath2);
                        }

                        // Vytvor hardlink ve verzni slozce klienta
                        HardLinkHelper.CreateHardLinkOrCopy(destFilePath, vendorDirPath, out _);

                        if (checksumFiles.TryGetValue(clientVersion, out _))
                        {
                            return checksumFiles[clientVersion].CheckFileCrc(fileRelativePath, crc, true);
                        }
                        return true;
                    }
                }
            }

            return false;
        }

        private static bool TryFindInPrevVersionWithOldStructure(string userFolderPathClient, Dictionary<string, ChecksumFile> checksumFiles,
                                                                  string clientVersion, string fileRelativePath, string crc, string filePathName)
        {
            foreach (string crcVersion in checksumFiles.Keys)
            {
                if (crcVersion.Equals(clientVersion, StringComparison.OrdinalIgnoreCase))
                    continue;

                string fileItem = System.IO.Path.Combine(userFolderPathClient, crcVersion, fileRelativePath);

                if (checksumFiles[crcVersion].CheckFileCrc(fileRelativePath, crc, false) && System.IO.File.Exists(fileItem))
                {
                    string filePathDir = System.IO.Path.GetDirectoryName(filePathName);
                    if (!string.IsNullOrEmpty(filePathDir) && !System.IO.Directory.Exists(filePathDir))
                    {
                        System.IO.Directory.CreateDirectory(filePathDir);
                    }
                    if (HardLinkHelper.CreateHardLinkOrCopy(filePathName, fileItem, out _))
                    {
                        if (checksumFiles.TryGetValue(clientVersion, out var clientChecksum))
                        {
                            return clientChecksum.CheckFileCrc(fileRelativePath, crc, true);
                        }
                        return true;
                    }
                }
            }
            return false;
        }

        private static void TryDeleteFile(string filePath)
        {
            try
            {
                if (System.IO.File.Exists(filePath))
                {
                    System.IO.File.Delete(filePath);
                }
            }
            catch { }
        }
    }
}
