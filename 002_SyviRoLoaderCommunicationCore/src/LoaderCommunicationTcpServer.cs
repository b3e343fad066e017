/*
 * Answers loader and client update requests over the inherited TCP listener.
 * ProcessLoaderCommunicationWithResponse routes each request by its MessageType string to a
 * handler, which inspects published files on the server disk and returns a LoaderCommData reply;
 * any exception becomes an "Exception" reply. Info handlers compare server file versions with the
 * versions the client lists, then attach gzip content or build a manifest of files with MD5 tags.
 * File handlers then serve those files in byte ranges that the client names in MessageInfo. The
 * checkHashMsi flag, fixed in the constructor, switches between a plain client program folder and
 * a layout where files are checked against a checksum catalog and may also come from a data
 * folder. Compressed copies are cached as .gzip files in data folders, rebuilt whenever their
 * write time differs from the source, and built and read only under fileReadLock.
 */
using SyviRo.Loader.CommunicationCore.Utils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using SyviRo.Loader.CommunicationCore.Tcp.Server;
using SyviRo.Loader.CommunicationCore.Tcp.Client;
using SyviRo.Loader.CommunicationCore.Tcp.Shared;

namespace SyviRo.Loader.CommunicationCore
{
    /// <summary>
    /// Handlers are protected virtual so a derived server can replace path lookups, connection data
    /// and proxy resolution; in this class getAppServerConnection adds nothing and ResolveProxyInfo
    /// yields no proxy.
    /// </summary>
    public class LoaderCommunicationTcpServer : TaltatiaCommunicationTcpServer, IDalroTecTcpContract
    {
        /// <summary>
        /// Set once by the constructor and never changed. When true, client files are verified
        /// against the server checksum catalog, the walk starts one folder above the client folder,
        /// the data root is used for overlay files and download fallback, and client gzip caches go
        /// under the data folder. When false, GetPublishedClientDataRoot returns an empty string.
        /// </summary>
        protected bool checkHashMsi;

        /// <summary>
        /// One lock per server instance. Every check, rebuild and read of a .gzip cache file runs
        /// inside it, so concurrent requests on this instance never compress into the same cache
        /// file at the same time.
        /// </summary>
        protected object fileReadLock = new object();

        public LoaderCommunicationTcpServer()
        {
            // Only the presence of ClientChecksum.md5 in the server program folder is tested; its
            // contents are not read here.
            string clientCheckSumFilePath = Path.Combine(ServerHelper.GetServerFolderPathProgramm(), "ClientChecksum.md5");
            checkHashMsi = File.Exists(clientCheckSumFilePath);
        }

        /// <summary>
        /// Only stops listening; the flag and lock object hold nothing that needs releasing.
        /// </summary>
        public void Dispose()
        {
            StopListen();
        }
        
        /// <summary>
        /// Matching is exact and case-sensitive on MessageType, and unknown types get a "NotFound"
        /// reply. Checksum failures and other exceptions thrown by a handler are turned into an
        /// "Exception" reply instead of reaching the listener. A null request also ends here,
        /// through the NullReferenceException raised when MessageType is read.
        /// </summary>
        public virtual LoaderCommData ProcessLoaderCommunicationWithResponse(LoaderCommData request)
        {
            try
            {
                switch (request.MessageType)
                {
                    case "LoaderClientInfo":
                        return getLoaderClientInfo(request);

                    case "WinLoaderInfo":
                        return getWinLoaderInfo(request);

                    case "GetWinLoaderFile":
                        return getWinLoaderFile(request);

                    case "CommunicationClientInfo":
                        return getCommunicationClientInfo(request);

                    case "GetServerRuntime":
                        return getServerRuntime(request);

                    case "CommunicationServiceInfo":
                        return getCommunicationServiceInfo(request);

                    case "GetDownloadInfo":
                        return getDownloadInfo(request);

                    // Same handler path as "GetDownloadInfo", except that file tags also carry the
                    // assembly version of third-party files.
                    case "GetDownloadInfo2":
                        return getDownloadInfoV2(request);

                    case "GetDownloadFile":
                        return getDownloadFile(request);

                    default:
                        {
                            return getDefaultResponse(request);
                        }
                }
            }
            catch (Exception ex)
            {
                return getExceptionResponse(request, ex);
            }
        }

        protected override string getConfigType()
        {
            return "Loader";
        }

        /// <summary>
        /// The listener contract is built around this instance.
        /// </summary>
        protected override TaltatiaTcpListenerContract getTcpListenerContract()
        {
            return new TaltatiaTcpListenerContractLoader(this);
        }

        #region What(MessageType) in - Response
        /// <summary>
        /// The communication library is checked first through the two-argument overload. That
        /// overload never sets "CommInfoAccepted", so after it the type is either still empty, and
        /// work continues, or "CommunicationNotFound", which is returned at once.
        /// </summary>
        protected virtual LoaderCommData getCommunicationClientInfo(LoaderCommData request)
        {
            LoaderCommData response =new LoaderCommData(){
                            ClientInfo = new ClientLoaderInfo()
                        };
            // Fills response.ClientInfo.VersionVisLoader and possibly LoaderByteContent before the
            // client checks below. Those values stay on the reply even when a later step returns
            // "ClientNotFound".
            getCommunicationClientInfo(request, response);
            if (!string.IsNullOrEmpty(response.MessageType) && !response.MessageType.Equals("CommInfoAccepted", StringComparison.OrdinalIgnoreCase))
                return response;

            //ClienInfo
            string clientFilePathName = getClientFilePathName();
            // getClientFilePathName returns "" when SyviRo.Client.Window.dll is absent, so
            // MessageInfo is empty in this reply.
            if (string.IsNullOrEmpty(clientFilePathName))
            {
                response.MessageType = "ClientNotFound";
                response.MessageInfo = clientFilePathName;
                return response;
            }

            if (checkHashMsi)
            {
                // Uses the same arguments as CreateServerMsiVerificationChecksumFile, but the
                // catalog is built directly, so an override of that factory does not affect this
                // check.
                using (var cf = ChecksumFile.CreateServerMsiVerification(ServerHelper.GetServerFolderPathProgramm(), ServerHelper.GetServerFolderPathData(), false, ""))
                {
                    string fileName = Path.GetFileName(clientFilePathName)?? string.Empty;
                    string fileHashMd5Cf = cf.GetFileCrc(Path.Combine("Client", fileName));
                    if (string.IsNullOrEmpty(fileHashMd5Cf))
                    {
                        throw new ApplicationException("Empty file checksum: " + clientFilePathName);
                    }
                    // string.Equals is ordinal and case-sensitive, so the catalog and
                    // ClientHelper.GetFilesMD5Hash must write hex digits in the same case. A
                    // mismatch throws, and the dispatcher returns it as an "Exception" reply.
                    if (!string.Equals(fileHashMd5Cf, ClientHelper.GetFilesMD5Hash(clientFilePathName)))
                    {
                        throw new ApplicationException("Invalid file checksum: " + clientFilePathName);
                    }
                }
            }           

            // Reads the assembly version from file metadata; a file that is not a .NET assembly
            // makes this throw.
            response.ClientVersion = getClientFileVersion(clientFilePathName);
            // Called before AttachProxyInfo, so the proxy data is appended to whatever connection
            // tag this hook sets.
            getAppServerConnection(response);
            AttachProxyInfo(response, ResolveProxyInfo(request));
            response.MessageType = "CommInfoAccepted";
            
            return response;
        }
        /// <summary>
        /// Returns "" rather than null when the file is missing; callers test with
        /// string.IsNullOrEmpty.
        /// </summary>
        protected virtual string getVisLoaderFilePathName()
        {
            string path = Path.Combine(ServerHelper.GetServerFolderPathVisLoaderProgramm(), "SyviRo.Loader.Visual.dll");
            if (!File.Exists(path))
            {
                return "";
            }
            return path;
        }
        protected virtual string getVisLoaderFileVersion(string visLoaderFilePathName)
        {
            // AssemblyName.GetAssemblyName reads the version from metadata without loading the
            // assembly into the process.
            return System.Reflection.AssemblyName.GetAssemblyName(visLoaderFilePathName).Version.ToString();
        }

        /// <summary>
        /// Gives string.Empty for blank or unparsable labels. Otherwise it rebuilds the label from
        /// its major number alone, so any two labels with the same major number normalize to the
        /// same string.
        /// </summary>
        private static string NormalizeRuntimeLabel(string runtimeLabel)
        {
            if (string.IsNullOrWhiteSpace(runtimeLabel))
            {
                return string.Empty;
            }

            if (!RuntimeVersionHelper.TryParseRuntimeLabel(runtimeLabel, out int major))
            {
                return string.Empty;
            }

            return RuntimeVersionHelper.GetRuntimeLabelFromMajor(major);
        }

        /// <summary>
        /// Cuts an 8-character "-windows" suffix from the normalized label. For instance,
        /// "net8.0-windows" would become "net8.0"; labels without that suffix pass through
        /// unchanged.
        /// </summary>
        private static string GetCompactRuntimeLabel(string runtimeLabel)
        {
            string normalized = NormalizeRuntimeLabel(runtimeLabel);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return string.Empty;
            }

            if (normalized.EndsWith("-windows", StringComparison.OrdinalIgnoreCase))
            {
                return normalized.Substring(0, normalized.Length - "-windows".Length);
            }

            return normalized;
        }

        /// <summary>
        /// The path points to this machine's own TaltatiaClientInstall share. It is used only in
        /// the text of the "client too old" error.
        /// </summary>
        private static string GetNetCoreSetupUncPath()
        {
            return string.Format(
                @"\\{0}\TaltatiaClientInstall\Taltatia.Client.NetCore.Setup.exe",
                Environment.MachineName);
        }

        protected virtual string getWinLoaderFilePathName(string runtimeLabel)
        {
            string normalizedRuntimeLabel = NormalizeRuntimeLabel(runtimeLabel);
            if (string.IsNullOrWhiteSpace(normalizedRuntimeLabel) || string.Equals(normalizedRuntimeLabel, "net48", StringComparison.OrdinalIgnoreCase))
            {
                return "";
            }

            if (!TryReadBaseVersionValue("WinLoaderVersion", out string expectedVersion) ||
                !Version.TryParse(expectedVersion, out Version expectedVersionInfo) ||
                !RuntimeVersionHelper.TryParseRuntimeLabel(normalizedRuntimeLabel, out int runtimeMajor) ||
                expectedVersionInfo.Major != runtimeMajor)
            {
                return "";
            }

            // A single WinLoader folder serves every accepted label; the label only decides
            // whether it may be offered.
            string path = Path.Combine(Path.Combine(ServerHelper.GetServerFolderPathBaseProgram(), "WinLoader"), "SyviRo.Loader.Win.exe");
            if (!File.Exists(path))
            {
                return "";
            }
            return path;
        }

        protected virtual string getWinLoaderVersion(string winLoaderPathName)
        {
            if (TryReadBaseVersionValue("WinLoaderVersion", out string expectedVersion) && Version.TryParse(expectedVersion, out _))
            {
                return expectedVersion;
            }

            return System.Reflection.AssemblyName.GetAssemblyName(winLoaderPathName).Version.ToString();
        }

        protected virtual string getWinLoaderGzipFilePathName(string runtimeLabel, string filePathName)
        {
            string folderPath = ServerHelper.GetServerFolderPathLoaderData();
            string normalizedRuntimeLabel = NormalizeRuntimeLabel(runtimeLabel);
            if (!string.IsNullOrWhiteSpace(normalizedRuntimeLabel))
            {
                folderPath = Path.Combine(folderPath, normalizedRuntimeLabel);
            }

            if (!Directory.Exists(folderPath))
            {
                Directory.CreateDirectory(folderPath);
            }

            return Path.Combine(folderPath, Path.GetFileName(filePathName) + ".gzip");
        }

        /// <summary>
        /// Manifest caches sit under LoaderData[\&lt;normalized label&gt;]\ManifestCache and mirror
        /// the file's relative path, so equal file names in different subfolders get separate
        /// caches.
        /// </summary>
        protected virtual string getWinLoaderManifestGzipFilePathName(string runtimeLabel, string relativePath)
        {
            string folderPath = ServerHelper.GetServerFolderPathLoaderData();
            string normalizedRuntimeLabel = NormalizeRuntimeLabel(runtimeLabel);
            if (!string.IsNullOrWhiteSpace(normalizedRuntimeLabel))
            {
                folderPath = Path.Combine(folderPath, normalizedRuntimeLabel);
            }

            string manifestCacheRoot = Path.Combine(folderPath, "ManifestCache");
            // Leading backslashes are removed so that Path.Combine does not treat the relative
            // path as rooted and drop manifestCacheRoot. Forward slashes from the wire become
            // backslashes.
            string safeRelativePath = relativePath?.Replace('/', '\\').TrimStart('\\') ?? string.Empty;
            string gzipFilePathName = Path.Combine(manifestCacheRoot, safeRelativePath + ".gzip");
            string gzipDirectory = Path.GetDirectoryName(gzipFilePathName);
            // Creates every missing folder of a nested relative path, such as
            // ManifestCache\sub\deeper.
            if (!string.IsNullOrWhiteSpace(gzipDirectory) && !Directory.Exists(gzipDirectory))
            {
                Directory.CreateDirectory(gzipDirectory);
            }

            return gzipFilePathName;
        }

        protected virtual string getCommunicationPathName()
        {
            string path = Path.Combine(ServerHelper.GetServerFolderPathCommunicationProgramm(), "SyviRo.Loader.CommunicationCore.dll");
            if (!File.Exists(path))
            {
                return "";
            }
            return path;
        }
        /// <summary>
        /// Path of the service executable under BaseProgram\CommunicationService; "" when it is
        /// missing.
        /// </summary>
        protected virtual string getCommunicationServiceFilePathName()
        {
            string path = Path.Combine(Path.Combine(ServerHelper.GetServerFolderPathBaseProgram(), "CommunicationService"), "SyviRo.Loader.CommunicationService.exe");
            if (!File.Exists(path))
            {
                return "";
            }
            return path;
        }
        protected virtual string getCommunicationVersion(string communicationPathName)
        {
            return System.Reflection.AssemblyName.GetAssemblyName(communicationPathName).Version.ToString();
        }
        /// <summary>
        /// Like getWinLoaderVersion: the CommunicationServiceVersion text from LoaderVersions.xml
        /// wins when it parses, and the assembly version is read only as a fallback.
        /// </summary>
        protected virtual string getCommunicationServiceVersion(string communicationServicePathName)
        {
            if (TryReadBaseVersionValue("CommunicationServiceVersion", out string expectedVersion) && Version.TryParse(expectedVersion, out _))
            {
                return expectedVersion;
            }

            return System.Reflection.AssemblyName.GetAssemblyName(communicationServicePathName).Version.ToString();
        }

        /// <summary>
        /// Returns false when the file is absent, fails to load, has no node at the XPath, or the
        /// node text is blank after trimming. Load and XPath exceptions are swallowed, so a damaged
        /// file acts like a missing one.
        /// </summary>
        private static bool TryReadBaseXmlValue(string fileName, string xPath, out string? value)
        {
            value = null;
            string filePath = Path.Combine(ServerHelper.GetServerFolderPathBaseProgram(), fileName);
            if (!File.Exists(filePath))
            {
                return false;
            }

            try
            {
                System.Xml.XmlDocument xmlDocument = new System.Xml.XmlDocument();
                xmlDocument.Load(filePath);
                // Only the first matching node is read, and its text is trimmed before the blank
                // test.
                value = xmlDocument.SelectSingleNode(xPath)?.InnerText?.Trim();
                return !string.IsNullOrWhiteSpace(value);
            }
            catch
            {
                return false;
            }
        }

        private static bool TryReadBaseVersionValue(string nodeName, out string? value)
        {
            // The node name becomes a rooted XPath; for example, "WinLoaderVersion" selects
            // /Root/WinLoaderVersion in LoaderVersions.xml under the base program folder.
            return TryReadBaseXmlValue("LoaderVersions.xml", $"/Root/{nodeName}", out value);
        }

        /// <summary>
        /// Resolves the runtime version that ships with the WinLoader. Blank, unparsable and
        /// "net48" labels fail. NetRuntime.xml /Root/Version is used first when its major matches
        /// the label's. Otherwise the highest matching version folder under
        /// dotnet\shared\Microsoft.NETCore.App is taken.
        /// </summary>
        private static bool TryGetServerBaseRuntimeVersion(string runtimeLabel, out string? runtimeVersion)
        {
            runtimeVersion = null;
            string normalizedRuntimeLabel = NormalizeRuntimeLabel(runtimeLabel);
            if (string.IsNullOrWhiteSpace(normalizedRuntimeLabel) || string.Equals(normalizedRuntimeLabel, "net48", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // The XML value is returned as written, without the normalization that
            // Version.ToString would apply.
            if (TryReadBaseXmlValue("NetRuntime.xml", "/Root/Version", out string? metadataRuntimeVersion) &&
                Version.TryParse(metadataRuntimeVersion, out Version? metadataVersion) &&
                RuntimeVersionHelper.TryParseRuntimeLabel(normalizedRuntimeLabel, out int metadataMajor) &&
                metadataVersion.Major == metadataMajor)
            {
                runtimeVersion = metadataRuntimeVersion;
                return true;
            }

            string runtimeRoot = Path.Combine(ServerHelper.GetServerFolderPathBaseProgram(), "dotnet", "shared", "Microsoft.NETCore.App");
            if (!Directory.Exists(runtimeRoot) || !RuntimeVersionHelper.TryParseRuntimeLabel(normalizedRuntimeLabel, out int runtimeMajor))
            {
                return false;
            }

            Version? bestVersion = null;
            // Folders are compared as Version objects, not strings. With 8.0.4, 8.0.11 and 9.0.0
            // present and major 8 requested, 9.0.0 is skipped for its major and 8.0.11 beats
            // 8.0.4, because 11 > 4 numerically.
            foreach (string directory in Directory.GetDirectories(runtimeRoot))
            {
                // Folder names that are not versions are ignored.
                if (!Version.TryParse(Path.GetFileName(directory), out Version? directoryVersion) || directoryVersion.Major != runtimeMajor)
                {
                    continue;
                }

                if (bestVersion == null || directoryVersion > bestVersion)
                {
                    bestVersion = directoryVersion;
                }
            }

            // Fails when no folder has the requested major.
            if (bestVersion == null)
            {
                return false;
            }

            runtimeVersion = bestVersion.ToString();
            return true;
        }

        #endregion

        #region What(MessageType) in - Client in File Sstem - Response
        /// <summary>
        /// Returns "" when SyviRo.Client.Window.dll is missing. getDownloadInfoCore passes that to
        /// File.Exists, which is false for an empty path.
        /// </summary>
        protected virtual string? getClientFilePathName()
        {
            string path = Path.Combine(GetPublishedClientProgramRoot(), "SyviRo.Client.Window.dll");
            if (!File.Exists(path))
            {
                return "";
            }
            return path;
        }

        /// <summary>
        /// Throws for a file that is not a .NET assembly; the dispatcher turns that into an
        /// "Exception" reply.
        /// </summary>
        protected virtual string getClientFileVersion(string clientFilePathName)
        {
            return System.Reflection.AssemblyName.GetAssemblyName(clientFilePathName).Version.ToString();
        }

        protected virtual string GetPublishedClientProgramRoot()
        {
            return ServerHelper.GetServerFolderPathClientProgram();
        }

        /// <summary>
        /// The empty result outside checkHashMsi mode switches off the overlay list and the
        /// data-folder fallback for downloads.
        /// </summary>
        protected virtual string GetPublishedClientDataRoot()
        {
            if (!checkHashMsi)
            {
                return String.Empty;
            }

            return ServerHelper.GetServerFolderPathData();
        }

        /// <summary>
        /// Overlay files live in &lt;data root&gt;\Client, and the overlay catalog is client.md5
        /// inside it.
        /// </summary>
        protected virtual string GetPublishedClientOverlayRoot()
        {
            string dataRoot = GetPublishedClientDataRoot();
            return string.IsNullOrWhiteSpace(dataRoot)
                ? string.Empty
                : Path.Combine(dataRoot, "Client");
        }

        protected virtual string GetPublishedClientOverlayChecksumFilePath()
        {
            string overlayRoot = GetPublishedClientOverlayRoot();
            return string.IsNullOrWhiteSpace(overlayRoot)
                ? string.Empty
                : Path.Combine(overlayRoot, "client.md5");
        }

        /// <summary>
        /// Client.xml is read by TryPopulateClientUiDefaults for the default skin and color scheme.
        /// </summary>
        protected virtual string GetPublishedClientMetadataFilePath()
        {
            return Path.Combine(GetPublishedClientProgramRoot(), "Client.xml");
        }

        /// <summary>
        /// Factory for the server catalog used by VerifyPublishedFileChecksum; a derived server can
        /// supply another catalog here.
        /// </summary>
        protected virtual ChecksumFile CreateServerMsiVerificationChecksumFile()
        {
            return ChecksumFile.CreateServerMsiVerification(
                ServerHelper.GetServerFolderPathProgramm(),
                ServerHelper.GetServerFolderPathData(),
                false,
                "");
        }

        /// <summary>
        /// The program folder handed to the catalog is the parent of the client folder, so catalog
        /// keys start with the client folder name. This matches the relative paths that
        /// getClientFileList builds in checkHashMsi mode.
        /// </summary>
        protected virtual ChecksumFile CreatePublishedClientVerificationChecksumFile(string clientPathProgram, string clientPathData)
        {
            string programFolderPath = Path.GetDirectoryName(clientPathProgram) ?? clientPathProgram;
            return ChecksumFile.CreateServerMsiVerification(
                programFolderPath,
                clientPathData,
                false,
                "");
        }

        protected virtual string GetPublishedVisLoaderChecksumRelativePath(string visLoaderFilePathName)
        {
            string fileName = Path.GetFileName(visLoaderFilePathName) ?? string.Empty;
            return Path.Combine("VisLoader", fileName);
        }

        /// <summary>
        /// Does nothing outside checkHashMsi mode. Otherwise it throws when the catalog has no hash
        /// for the key or the file's MD5 differs, and the dispatcher reports that as an "Exception"
        /// reply.
        /// </summary>
        protected virtual void VerifyPublishedFileChecksum(string checksumRelativePath, string filePathName)
        {
            if (!checkHashMsi)
            {
                return;
            }

            // A fresh catalog is opened and disposed on each check.
            using var checksumFile = CreateServerMsiVerificationChecksumFile();
            string fileHashMd5Cf = checksumFile.GetFileCrc(checksumRelativePath);
            if (string.IsNullOrEmpty(fileHashMd5Cf))
            {
                throw new ApplicationException("Empty file checksum: " + filePathName);
            }

            // Ordinal, case-sensitive comparison of the two hex strings.
            if (!string.Equals(fileHashMd5Cf, ClientHelper.GetFilesMD5Hash(filePathName)))
            {
                throw new ApplicationException("Invalid file checksum: " + filePathName);
            }
        }

        protected virtual void VerifyPublishedVisLoaderChecksum(string visLoaderFilePathName)
        {
            VerifyPublishedFileChecksum(GetPublishedVisLoaderChecksumRelativePath(visLoaderFilePathName), visLoaderFilePathName);
        }

        /// <summary>
        /// Cache keyed by file name only, so two source files with the same name would share one
        /// cache file.
        /// </summary>
        protected virtual string getGzipFilePathName(string filePathName)
        {
            return Path.Combine(ServerHelper.GetServerFolderPathVisLoaderData(), Path.GetFileName(filePathName) + ".gzip");
        }

        protected virtual string getCommGzipFilePathName(string filePathName)
        {
            return Path.Combine(ServerHelper.GetServerFolderPathCommunicationData(), Path.GetFileName(filePathName) + ".gzip");
        }

        /// <summary>
        /// Reports the compact label of the runtime this server runs on, without any "-windows"
        /// suffix.
        /// </summary>
        protected virtual LoaderCommData getServerRuntime(LoaderCommData request)
        {
            return new LoaderCommData()
            {
                MessageType = "ServerRuntimeInfo",
                MessageInfo = GetCompactRuntimeLabel(RuntimeVersionHelper.GetRuntimeLabel())
            };
        }

        protected virtual string getCommunicationServiceGzipFilePathName(string filePathName)
        {
            return Path.Combine(ServerHelper.GetServerFolderPathCommunicationServiceData(), Path.GetFileName(filePathName) + ".gzip");
        }

        /// <summary>
        /// Unlike the loader caches, client caches keep the full relative path, so same-named files
        /// in different folders do not collide.
        /// </summary>
        protected virtual string getClientGzipFilePathName(string fileRelativePath)
        {
            return Path.Combine(ServerHelper.GetServerFolderPathClientData(), fileRelativePath + ".gzip");
        }

        protected virtual string getClientMsiGzipFilePathName(string fileRelativePath)
        {
            return Path.Combine(ServerHelper.GetServerFolderPathData(), fileRelativePath + ".gzip");
        }

        /// <summary>
        /// In checkHashMsi mode caches go under the general data folder, because fileRelativePath
        /// then already begins with the client folder name.
        /// </summary>
        protected virtual string GetPublishedClientGzipFilePathName(string fileRelativePath)
        {
            if (!checkHashMsi)
            {
                return getClientGzipFilePathName(fileRelativePath);
            }

            return getClientMsiGzipFilePathName(fileRelativePath);
        }

        /// <summary>
        /// Builds the full client manifest into fresh out values, and gives an empty list with zero
        /// size when SyviRo.Client.Window.dll is not in clientPathProgram. Directory filtering uses
        /// the catalog inside the client folder. File hashes are checked against the server catalog
        /// in checkHashMsi mode, or against a catalog over the program folder otherwise. Overlay
        /// files are appended last.
        /// </summary>
        protected virtual void getClientFileList(string clientPathProgram, string clientPathData, out List<ClientFileInfo> files, out long totalSize, string? clientVersion = null, bool includeVendorVersion = false)
        {
            files = new List<ClientFileInfo>();
            totalSize = 0;

            string clientFilePathName = Path.Combine(clientPathProgram, "SyviRo.Client.Window.dll");
            if (!File.Exists(clientFilePathName))
            {
                return;
            }

            // Comes from ClientChecksum.md5 inside the client folder. When that file is absent the
            // set is empty, and both catalog-based directory skips in ShouldSkipClientDirectory
            // stay off.
            HashSet<string> expectedRelativePaths = LoadExpectedRelativePaths(clientPathProgram);

            // The two branches differ in walk root and prefix: the parent folder with the client
            // folder name as prefix, or the client folder itself with an empty prefix.
            if (checkHashMsi)
            {                
                using var cf = CreatePublishedClientVerificationChecksumFile(clientPathProgram, clientPathData);

                string clientRoot = Path.GetDirectoryName(clientPathProgram) ?? clientPathProgram;
                string clientFolderName = Path.GetFileName(clientPathProgram);
                if (string.IsNullOrWhiteSpace(clientFolderName))
                {
                    // Path.GetFileName returns "" for a path that ends in a separator; "Client" is
                    // used then.
                    clientFolderName = "Client";
                }

                this.getClientFileList(clientRoot, clientFolderName, files, cf, ref totalSize, clientVersion, includeVendorVersion, expectedRelativePaths);
            }
            else
            {
                // The walk starts with an empty prefix, so keys looked up in this catalog are bare
                // file names or subpaths below the program folder.
                using var cf = new ChecksumFile(clientPathProgram, clientPathProgram, false, false, "");
                this.getClientFileList(clientPathProgram, "", files, cf, ref totalSize, clientVersion, includeVendorVersion, expectedRelativePaths);
            }

            // Overlay entries may repeat names already listed; getDownloadInfoCore removes such
            // duplicates afterwards.
            AppendPublishedClientOverlayFileList(files, ref totalSize, clientVersion, includeVendorVersion);
        }

        /// <summary>
        /// Adds files from &lt;data root&gt;\Client that client.md5 lists. It runs only in
        /// checkHashMsi mode, with a non-null list, an existing overlay folder and an existing
        /// catalog. Unlike the main walk, hashes are not checked against the catalog; the MD5 is
        /// computed from the file itself.
        /// </summary>
        protected virtual void AppendPublishedClientOverlayFileList(List<ClientFileInfo> files, ref long totalSize, string? clientVersion, bool includeVendorVersion)
        {
            if (!checkHashMsi || files == null)
            {
                return;
            }

            string overlayRoot = GetPublishedClientOverlayRoot();
            string overlayChecksumFilePath = GetPublishedClientOverlayChecksumFilePath();
            if (string.IsNullOrWhiteSpace(overlayRoot) ||
                string.IsNullOrWhiteSpace(overlayChecksumFilePath) ||
                !Directory.Exists(overlayRoot) ||
                !File.Exists(overlayChecksumFilePath))
            {
                return;
            }

            // Entries are read lazily from client.md5 in catalog order.
            foreach (string overlayRelativePathRaw in EnumerateChecksumCatalogRelativePaths(overlayChecksumFilePath))
            {
                string normalizedOverlayRelativePath = NormalizeClientRelativePath(overlayRelativePathRaw);
                if (string.IsNullOrWhiteSpace(normalizedOverlayRelativePath))
                {
                    continue;
                }

                // Applies the same version-folder rule as the directory walk: only the client's
                // own version at the top level.
                if (ShouldSkipOverlayRelativePath(normalizedOverlayRelativePath, clientVersion))
                {
                    continue;
                }

                string overlayFileName = Path.GetFileName(normalizedOverlayRelativePath) ?? string.Empty;
                // Names rejected by the transfer guard are skipped here, since getDownloadFile
                // would refuse to serve them anyway.
                if (!IsSafeDownloadRequestFileName(overlayFileName))
                {
                    continue;
                }

                // Checksum catalogs and loader binaries are never offered as client files, as in
                // the main walk.
                if (overlayFileName.Equals("ClientChecksum.md5", StringComparison.OrdinalIgnoreCase) ||
                    overlayFileName.Equals("client.md5", StringComparison.OrdinalIgnoreCase) ||
                    overlayFileName.StartsWith("SyviRo.Loader.", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                string overlayFilePath = Path.Combine(overlayRoot, normalizedOverlayRelativePath);
                if (!File.Exists(overlayFilePath))
                {
                    continue;
                }

                // Recorded under "Client\…", the same content folder form the checkHashMsi walk
                // produces.
                string clientRelativePath = Path.Combine("Client", normalizedOverlayRelativePath);
                // The result is not checked, so a file refused for size, count or total limit is
                // left out of the list without an error.
                TryAddPublishedClientManifestFile(
                    overlayFilePath,
                    clientRelativePath,
                    files,
                    ref totalSize,
                    includeVendorVersion);
            }
        }

        /// <summary>
        /// RootDirectory is set to the server's client program path. The request is not used in
        /// this class.
        /// </summary>
        protected virtual void BuildPublishedClientFileList(LoaderCommData request, LoaderCommData response, string? clientVersion, bool includeVendorVersion)
        {
            string clientRoot = GetPublishedClientProgramRoot();
            response.ClientDownloadInfo.RootDirectory = clientRoot;
            getClientFileList(
                clientRoot,
                GetPublishedClientDataRoot(),
                out response.ClientDownloadInfo.FilesToClient,
                out response.ClientDownloadInfo.TotalSize,
                clientVersion,
                includeVendorVersion
            );
        }

        /// <summary>
        /// Recursive walk of baseDirectory\fileRelativePath. For each file it adds size, checks its
        /// catalog hash and adds a ClientFileInfo; then it descends into subfolders that
        /// ShouldSkipClientDirectory keeps. A missing or wrong hash throws and aborts the whole
        /// manifest.
        /// </summary>
        protected virtual void getClientFileList(string baseDirectory, string fileRelativePath, List<ClientFileInfo> files, ChecksumFile checksumFile, ref long totalSize, string? clientVersion = null, bool includeVendorVersion = false, HashSet<string>? expectedRelativePaths = null)
        {
            TaltatiaTcpShared.Info("getClientFileList baseDirectory={0}, fileRelativePath={1}, totalSize={2}", baseDirectory, fileRelativePath, totalSize);
            string directory = Path.Combine(baseDirectory, fileRelativePath);
            // Only the current folder is listed; subfolders are handled by the recursive call
            // below.
            List<string> dirFiles = new List<string>(Directory.GetFiles(directory,"*.*", SearchOption.TopDirectoryOnly));
            // Sorting gives a stable file order across requests and servers.
            dirFiles.Sort(StringComparer.InvariantCulture);
            TaltatiaTcpShared.Info("getClientFileList dir={0}, dirFiles={1}", directory, dirFiles);

            foreach (string filePathName in dirFiles)
            {
                // Cached .gzip copies stored next to the files are never listed.
                string fileExtension = Path.GetExtension(filePathName) ?? string.Empty;
                if (fileExtension.Equals(".gzip", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                string fileName = Path.GetFileName(filePathName) ?? string.Empty;
                // Catalog files and anything starting with "SyviRo.Loader." are excluded from the
                // client manifest.
                if (fileName.Equals("ClientChecksum.md5", StringComparison.OrdinalIgnoreCase) ||
                    fileName.Equals("client.md5", StringComparison.OrdinalIgnoreCase) ||
                    fileName.StartsWith("SyviRo.Loader.", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                FileInfo fileInfo = new FileInfo(filePathName);
                // The size is added before the hash check; if the check throws, the whole manifest
                // is dropped anyway.
                totalSize += fileInfo.Length;
                // Files at the top of a walk without a prefix are reported under "Client".
                // TryResolvePublishedDownloadFile strips that name again outside checkHashMsi
                // mode.
                string contentFolder = string.IsNullOrEmpty(fileRelativePath) ? "Client" : fileRelativePath;

                // Key for the catalog lookup; with prefix "Client\de" and file "x.dll" it is
                // "Client\de\x.dll".
                string fielRelativePath = string.IsNullOrEmpty(fileRelativePath) ? fileName : Path.Combine(fileRelativePath, fileName);
                string fileHashMd5Cf = checksumFile.GetFileCrc(fielRelativePath);

                // An empty hash means the catalog does not list this file, and that is treated as
                // fatal.
                if (string.IsNullOrEmpty(fileHashMd5Cf))
                {
                    throw new ApplicationException("Empty file checksum: " + filePathName);
                }
                
                if (!string.Equals(fileHashMd5Cf, ClientHelper.GetFilesMD5Hash(filePathName)))
                {
                    throw new ApplicationException("Invalid file checksum: " + filePathName);
                }
                string fileTag;
                if (includeVendorVersion)
                {
                    string? vendorVer = GetVendorVersion(filePathName, fileName);
                    fileTag = string.IsNullOrEmpty(vendorVer) ? fileHashMd5Cf : fileHashMd5Cf + "|" + vendorVer;
                }
                else
                {
                    fileTag = fileHashMd5Cf;
                }
                var clientFileInfo = new ClientFileInfo()
                {
                    ContentFolder = contentFolder,
                    FileName = fileName,
                    FileSize = fileInfo.Length,
                    FileTime = fileInfo.LastWriteTimeUtc,
                    FileTag = fileTag
                };
                files.Add(clientFileInfo);
                TaltatiaTcpShared.Info("getClientFileList ContentFolder={0}, FileName={1}, FileSize={2} FileTime={3}, FileTag={4}",
                    clientFileInfo.ContentFolder, clientFileInfo.FileName, clientFileInfo.FileSize, clientFileInfo.FileTime, clientFileInfo.FileTag);
            }

            // Subfolders are handled after all files of this folder, so a folder's files come
            // before its children's files.
            List<string> subDirectories = new List<string>(Directory.GetDirectories(directory, "*.*", SearchOption.TopDirectoryOnly));
            // Default string sorting here, unlike the invariant-culture sort of the files.
            subDirectories.Sort();
            foreach (string dirPath in subDirectories)
            {
                string directoryName = Path.GetFileName(dirPath) ?? "unknown";

                // The skip rules need the parent path as the walk builds it, including the client
                // folder name prefix in checkHashMsi mode.
                if (ShouldSkipClientDirectory(fileRelativePath, directoryName, clientVersion, expectedRelativePaths))
                {
                    continue;
                }

                string subFileRelativePath = Path.Combine(fileRelativePath, directoryName);
                this.getClientFileList(baseDirectory, subFileRelativePath, files, checksumFile, ref totalSize, clientVersion, includeVendorVersion, expectedRelativePaths);
            }
        }

        /// <summary>
        /// Order matters here. First, top-level runtime folders not in the catalog are skipped.
        /// Next, a nested folder named like its parent is skipped when the catalog lists the parent
        /// but not the nested path. Then four-part version folders are kept at the top level (right
        /// under the listing root: "" without the marker, the program folder's name with it) only
        /// when they match clientVersion, or when no version is known, and are always skipped
        /// deeper down.
        /// </summary>
        private bool ShouldSkipClientDirectory(string parentRelativePath, string directoryName, string? clientVersion, HashSet<string>? expectedRelativePaths)
        {
            if (ShouldSkipChecksumMismatchedRuntimeDirectory(parentRelativePath, directoryName, expectedRelativePaths))
            {
                return true;
            }

            if (ShouldSkipChecksumMismatchedDuplicateDirectory(parentRelativePath, directoryName, expectedRelativePaths))
            {
                return true;
            }

            if (!LooksLikeClientVersion(directoryName))
            {
                return false;
            }

            if (string.IsNullOrEmpty(checkHashMsi ? Path.GetDirectoryName(parentRelativePath) : parentRelativePath))
            {
                if (string.IsNullOrWhiteSpace(clientVersion))
                {
                    return false;
                }

                return !directoryName.Equals(clientVersion, StringComparison.OrdinalIgnoreCase);
            }

            // Известный артефакт прошлой ошибки publish/build: Client\xx.xx.xxx\xx.xx.xxx\...
            return true;
        }

        /// <summary>
        /// Skips a folder that repeats its parent's name, such as "plugins\plugins", when the
        /// catalog lists the parent or something under it but nothing at or under the nested path.
        /// It never skips with an empty catalog. Paths compare in the form the walk builds them, so
        /// in checkHashMsi mode catalog entries must also start with the client folder name to
        /// match.
        /// </summary>
        private static bool ShouldSkipChecksumMismatchedDuplicateDirectory(string parentRelativePath, string directoryName, HashSet<string>? expectedRelativePaths)
        {
            if (!IsImmediateDuplicateNestedDirectory(parentRelativePath, directoryName))
            {
                return false;
            }

            if (expectedRelativePaths == null || expectedRelativePaths.Count == 0)
            {
                return false;
            }

            // Both paths are normalized before lookup so that slash style and leading separators
            // do not affect the match.
            string normalizedParent = NormalizeClientRelativePath(parentRelativePath);
            string normalizedNestedDirectory = NormalizeClientRelativePath(Path.Combine(normalizedParent, directoryName));
            if (ContainsExpectedRelativePath(expectedRelativePaths, normalizedNestedDirectory))
            {
                return false;
            }

            // Example: catalog has "plugins\a.dll" and nothing under "plugins\plugins". Parent
            // "plugins" with folder "plugins" is then skipped.
            return ContainsExpectedRelativePath(expectedRelativePaths, normalizedParent);
        }

        /// <summary>
        /// Applies only when the parent path is empty, which happens only in the walk outside
        /// checkHashMsi mode. A top-level folder whose name parses as a runtime label with a major
        /// above zero is skipped unless the catalog lists it or something under it.
        /// </summary>
        private static bool ShouldSkipChecksumMismatchedRuntimeDirectory(string parentRelativePath, string directoryName, HashSet<string>? expectedRelativePaths)
        {
            if (!string.IsNullOrWhiteSpace(parentRelativePath))
            {
                return false;
            }

            if (expectedRelativePaths == null || expectedRelativePaths.Count == 0)
            {
                return false;
            }

            // Folder names that are not runtime labels are left to the other rules.
            if (!RuntimeVersionHelper.TryParseRuntimeLabel(directoryName, out int runtimeMajor) || runtimeMajor <= 0)
            {
                return false;
            }

            return !ContainsExpectedRelativePath(expectedRelativePaths, directoryName);
        }

        /// <summary>
        /// True when directoryName equals, case-insensitively, the last segment of the parent path;
        /// for example, parent "Client\tools" with folder "Tools".
        /// </summary>
        private static bool IsImmediateDuplicateNestedDirectory(string parentRelativePath, string directoryName)
        {
            if (string.IsNullOrWhiteSpace(parentRelativePath) || string.IsNullOrWhiteSpace(directoryName))
            {
                return false;
            }

            // Normalizing and trimming both ends means "\tools\" and "tools" give the same last
            // segment.
            string normalizedParent = NormalizeClientRelativePath(parentRelativePath).Trim('\\');
            if (normalizedParent.Length == 0)
            {
                return false;
            }

            int separatorIndex = normalizedParent.LastIndexOf('\\');
            string parentDirectoryName = separatorIndex >= 0
                ? normalizedParent[(separatorIndex + 1)..]
                : normalizedParent;

            return parentDirectoryName.Equals(directoryName, StringComparison.OrdinalIgnoreCase);
        }

        private static bool LooksLikeClientVersion(string directoryName)
        {
            if (string.IsNullOrWhiteSpace(directoryName))
            {
                return false;
            }

            if (directoryName.Count(ch => ch == '.') != 3)
            {
                return false;
            }

            return Version.TryParse(directoryName, out _);
        }

        /// <summary>
        /// Returns a case-insensitive set of normalized relative paths from ClientChecksum.md5 in
        /// clientRoot. The set is empty when the folder is blank or the file is absent. Lines are
        /// read with the default UTF-8 decoding.
        /// </summary>
        private static HashSet<string> LoadExpectedRelativePaths(string clientRoot)
        {
            HashSet<string> result = new(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(clientRoot))
            {
                return result;
            }

            string clientChecksumPath = Path.Combine(clientRoot, "ClientChecksum.md5");
            if (!File.Exists(clientChecksumPath))
            {
                return result;
            }

            foreach (string line in File.ReadLines(clientChecksumPath))
            {
                // Expected line layout: a 32-character hash, a space, '*', then the path from
                // index 34. Shorter lines, or lines with anything else at those two positions, are
                // skipped.
                if (string.IsNullOrWhiteSpace(line) || line.Length < 35 || line[32] != ' ' || line[33] != '*')
                {
                    continue;
                }

                // A line "<32 hex> *sub/a.dll" yields "sub\a.dll".
                string relativePath = NormalizeClientRelativePath(line.Substring(34));
                if (!string.IsNullOrWhiteSpace(relativePath))
                {
                    result.Add(relativePath);
                }
            }

            return result;
        }

        /// <summary>
        /// Converts forward slashes to backslashes and removes leading backslashes only; trailing
        /// separators and letter case are kept. Blank input gives "".
        /// </summary>
        private static string NormalizeClientRelativePath(string? relativePath)
        {
            if (string.IsNullOrWhiteSpace(relativePath))
            {
                return string.Empty;
            }

            return relativePath.Replace('/', '\\').TrimStart('\\');
        }

        /// <summary>
        /// True when the path is listed itself or is a folder of some listed path. With
        /// "plugins\a.dll" listed, "plugins" matches; "plug" does not, because the prefix includes
        /// the trailing backslash.
        /// </summary>
        private static bool ContainsExpectedRelativePath(HashSet<string>? expectedRelativePaths, string relativePath)
        {
            if (expectedRelativePaths == null || expectedRelativePaths.Count == 0)
            {
                return false;
            }

            string normalizedRelativePath = NormalizeClientRelativePath(relativePath);
            if (string.IsNullOrWhiteSpace(normalizedRelativePath))
            {
                return false;
            }

            if (expectedRelativePaths.Contains(normalizedRelativePath))
            {
                return true;
            }

            // Prefix matches scan the whole set, so the cost grows with the catalog size.
            string normalizedPrefix = normalizedRelativePath + "\\";
            return expectedRelativePaths.Any(path => path.StartsWith(normalizedPrefix, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Lazy iterator: the file is opened only when enumeration starts, and stays open until
        /// enumeration ends or the enumerator is disposed. The line rules are the same as in
        /// LoadExpectedRelativePaths, but the text is decoded as code page 1250.
        /// </summary>
        private static IEnumerable<string> EnumerateChecksumCatalogRelativePaths(string checksumFilePath)
        {
            if (string.IsNullOrWhiteSpace(checksumFilePath) || !File.Exists(checksumFilePath))
            {
                yield break;
            }

            // Code page encodings such as 1250 are available on .NET Core only after this provider
            // is registered.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            using var reader = new StreamReader(checksumFilePath, Encoding.GetEncoding(1250));
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                if (string.IsNullOrWhiteSpace(line) || line.Length < 35 || line[32] != ' ' || line[33] != '*')
                {
                    continue;
                }

                string relativePath = NormalizeClientRelativePath(line.Substring(34));
                if (string.IsNullOrWhiteSpace(relativePath))
                {
                    continue;
                }

                yield return relativePath;
            }
        }

        private static bool ShouldSkipOverlayRelativePath(string relativePath, string? clientVersion)
        {
            // The incoming path is already normalized, but both separators are split in case it is
            // not.
            string[] segments = relativePath?.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries) ?? Array.Empty<string>();
            for (int i = 0; i < segments.Length; i++)
            {
                if (!LooksLikeClientVersion(segments[i]))
                {
                    continue;
                }

                if (i == 0)
                {
                    if (string.IsNullOrWhiteSpace(clientVersion))
                    {
                        return false;
                    }

                    return !segments[i].Equals(clientVersion, StringComparison.OrdinalIgnoreCase);
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Adds one file with a freshly computed MD5. It returns false, adding nothing, when the
        /// file is missing, its size fails the per-file guard, the list already has 10000 entries,
        /// the total would pass 10737418240 bytes (10 × 1024³), or no file name remains.
        /// </summary>
        protected virtual bool TryAddPublishedClientManifestFile(string filePathName, string clientRelativePath, List<ClientFileInfo> files, ref long totalSize, bool includeVendorVersion)
        {
            if (string.IsNullOrWhiteSpace(filePathName) || !File.Exists(filePathName))
            {
                return false;
            }

            FileInfo fileInfo = new FileInfo(filePathName);
            if (!LoaderTransferSecurityGuards.IsSingleFileSizeAllowed(fileInfo.Length))
            {
                return false;
            }

            if (files.Count >= 10000)
            {
                return false;
            }

            // Written as a subtraction so the sum cannot overflow a long. Example: total
            // 10737418000 with a 300-byte file: 10737418000 > 10737417940, so it is refused.
            if (totalSize > 10737418240L - fileInfo.Length)
            {
                return false;
            }

            string normalizedRelativePath = NormalizeClientRelativePath(clientRelativePath);
            // Split at the last backslash of the wire form (Path would not split it off Windows).
            int lastSeparator = normalizedRelativePath.LastIndexOf('\\');
            // "Client\sub\a.dll" splits into folder "Client\sub" and name "a.dll"; a path without
            // a backslash gives an empty folder.
            string contentFolder = lastSeparator < 0 ? string.Empty : normalizedRelativePath.Substring(0, lastSeparator);
            string fileName = normalizedRelativePath.Substring(lastSeparator + 1);
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return false;
            }

            // This MD5 is the file's own hash, not a catalog value.
            string fileHashMd5 = ClientHelper.GetFilesMD5Hash(filePathName);
            string fileTag;
            if (includeVendorVersion)
            {
                string? vendorVer = GetVendorVersion(filePathName, fileName);
                fileTag = string.IsNullOrEmpty(vendorVer) ? fileHashMd5 : fileHashMd5 + "|" + vendorVer;
            }
            else
            {
                fileTag = fileHashMd5;
            }

            files.Add(new ClientFileInfo()
            {
                ContentFolder = contentFolder,
                FileName = fileName,
                FileSize = fileInfo.Length,
                FileTime = fileInfo.LastWriteTimeUtc,
                FileTag = fileTag
            });
            totalSize += fileInfo.Length;
            return true;
        }

        /// <summary>
        /// Maps "Client\&lt;vendor folder&gt;\…" to plain "Client", and returns "Client" for an
        /// empty or separator-only folder. Any other folder, including "Client\&lt;non-vendor&gt;",
        /// comes back unchanged. Example: if VendorRegistry accepts "Foo", "Client\Foo\x" becomes
        /// "Client".
        /// </summary>
        protected virtual string NormalizeContentFolderForOldClient(string? contentFolder)
        {
            if (string.IsNullOrEmpty(contentFolder))
                return "Client";

            var normalized = contentFolder.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (normalized.Length == 0)
                return "Client";

            // Only the second segment is tested; deeper segments do not matter.
            if (normalized[0].Equals("Client", StringComparison.OrdinalIgnoreCase))
            {
                bool isKnownVersion = normalized.Length >= 2 && IsVendorFolder(normalized[1]);
                return isKnownVersion ? "Client" : contentFolder;
            }

            return contentFolder;
        }

        /// <summary>
        /// Delegates to VendorRegistry so a derived server can change which folder names count as
        /// vendor folders.
        /// </summary>
        protected virtual bool IsVendorFolder(string folderName)
        {
            return VendorRegistry.IsVendorFolder(folderName);
        }
        #endregion

        #region Responses
        #region Default Requests
        /// <summary>
        /// Reply for message types the dispatcher does not know.
        /// </summary>
        protected virtual LoaderCommData getDefaultResponse(LoaderCommData request)
        {
            return new LoaderCommData()
            {
                MessageType = "NotFound"
            };
        }
        /// <summary>
        /// Sent when a requested file cannot be resolved or fails the name and folder guards.
        /// </summary>
        protected virtual LoaderCommData getFileNotFoundResponse(LoaderCommData request)
        {
            return new LoaderCommData()
            {
                MessageType = "FileNotFound"
            };
        }
        /// <summary>
        /// The exception travels to the client inside MsgException.
        /// </summary>
        protected virtual LoaderCommData getExceptionResponse(LoaderCommData request, Exception ex)
        {
            return new LoaderCommData()
            {
                MessageType = "Exception",
                MsgException = new ResponseMessageException(ex)
            };
        }
        #endregion

        #region Wins Requests
        /// <summary>
        /// Loader handshake. Old protocols on a .NET 5+ server and failed handshake checks are
        /// refused. Then the VisLoader is located, checked and, if the client lacks its version,
        /// attached as gzip bytes. Next come the client version, connection data and handshake
        /// reply, and finally UI defaults and proxy data.
        /// </summary>
        protected virtual LoaderCommData getLoaderClientInfo(LoaderCommData request)
        {
            // The request is dereferenced here without a null check, so a null request or a
            // missing ClientInfo ends in an exception and an "Exception" reply.
            ClientLoaderInfo clientLoaderInfo = request.ClientInfo;

            // Environment.Version reports major 4 on .NET Framework and the real major on .NET 5
            // and later. Protocol version 1 or lower is therefore refused only when this server
            // runs on .NET 5+.
            if (LoaderClientHandshakeSecurity.GetProtocolVersion(request?.MessageInfo) <= 1 && Environment.Version.Major > 4)
            {
                string downloadPath = GetNetCoreSetupUncPath();
                return getExceptionResponse(request, new ApplicationException(
                    "Client is too old for this server. Install the current client from " + downloadPath));
            }

            // The handshake data travels in MessageInfo; hasProof only adds a log line further
            // down.
            if (!LoaderClientHandshakeSecurity.TryValidateClientRequest(
                    request?.MessageInfo,
                    out _,
                    out string? handshakeError,
                    out bool hasProof))
            {
                return getExceptionResponse(request, new ApplicationException(handshakeError));
            }

            LoaderCommData response = new LoaderCommData();

            string visLoaderFilePathName = getVisLoaderFilePathName();
            TaltatiaTcpShared.Info("getLoaderClientInfo visLoaderFilePathName={0}", visLoaderFilePathName);
            // A "LoaderNotFound" reply carries the empty path in MessageInfo.
            if (string.IsNullOrEmpty(visLoaderFilePathName) || !File.Exists(visLoaderFilePathName))
            {
                response.MessageType = "LoaderNotFound";
                response.MessageInfo = visLoaderFilePathName;
                return response;
            }
            // Captured before the checksum check; its write time later stamps the gzip cache.
            FileInfo checkLoaderFileInfo = new FileInfo(visLoaderFilePathName);

            // Throws in checkHashMsi mode when the VisLoader hash is missing or wrong.
            VerifyPublishedVisLoaderChecksum(visLoaderFilePathName);

            response.ClientInfo = new ClientLoaderInfo();

            string serverVisLoaderVersion = getVisLoaderFileVersion(visLoaderFilePathName);
            TaltatiaTcpShared.Info("getLoaderClientInfo serverVisLoaderVersion={0}", serverVisLoaderVersion);
            // Exact string match against every version the client lists.
            if (clientLoaderInfo.VersionVisLoader.Contains(serverVisLoaderVersion))
            {
                response.ClientInfo.VersionVisLoader.Add(serverVisLoaderVersion);
            }
            else
            {
                // The server version is added in both branches; the compressed file is attached
                // only when the client does not already have it.
                response.ClientInfo.VersionVisLoader.Add(serverVisLoaderVersion);
                lock (fileReadLock)
                {
                    string gzipFilePathName = getGzipFilePathName(visLoaderFilePathName);
                    // A cache is reused only while its write time equals the source's. Any change
                    // of the source time, even to an older time, causes recompression.
                    if (!File.Exists(gzipFilePathName) || File.GetLastWriteTimeUtc(gzipFilePathName) != checkLoaderFileInfo.LastWriteTimeUtc)
                    {
                        ClientHelper.CompressGzip(visLoaderFilePathName, gzipFilePathName);
                        // Stamping the cache with the source time is what lets the next request
                        // reuse it.
                        File.SetLastWriteTimeUtc(gzipFilePathName, checkLoaderFileInfo.LastWriteTimeUtc);
                    }
                    // The last two arguments are the offset and length that getDownloadFile fills
                    // from the request; both 0 here.
                    byte[] loaderByteContent = ClientHelper.ReadAllFileData(gzipFilePathName, 20, 200, 0, 0);
                    response.LoaderByteContent = loaderByteContent;
                }
            }

            string clientFilePathName = getClientFilePathName();
            TaltatiaTcpShared.Info("getLoaderClientInfo clientFilePathName={0}", clientFilePathName);
            // A "ClientNotFound" reply still carries the loader version and bytes set above.
            if (string.IsNullOrEmpty(clientFilePathName))
            {
                response.MessageType = "ClientNotFound";
                response.MessageInfo = clientFilePathName;
                return response;
            }

            // The client version read from SyviRo.Client.Window.dll metadata.
            response.ClientVersion = getClientFileVersion(clientFilePathName);

            // Must run before TryPopulateClientUiDefaults, which may replace the connection tag
            // this hook sets.
            getAppServerConnection(response);
            response.MessageType = "ClientInfoAccepted";
            // Replaces MessageInfo with the handshake reply, built from the server's compact
            // runtime label and the client's own handshake text.
            response.MessageInfo = LoaderClientHandshakeSecurity.BuildServerResponseMessageInfo(
                GetCompactRuntimeLabel(RuntimeVersionHelper.GetRuntimeLabel()),
                request?.MessageInfo);
            if (hasProof)
            {
                TaltatiaTcpShared.Info("getLoaderClientInfo runtime handshake proof verified for client request.");
            }

            // When Client.xml names a skin or color scheme, this overwrites
            // AppServerConnectionTag. The proxy is appended afterwards, so it lands on the final
            // tag.
            TryPopulateClientUiDefaults(response);
            AttachProxyInfo(response, ResolveProxyInfo(request));

            return response;
        }

        /// <summary>
        /// WinLoader check. MessageInfo carries the runtime label. Unless the client already lists
        /// the current WinLoader version, a full download manifest of the loader files and the
        /// matching runtime is built and validated. If the client already has that version,
        /// ClientDownloadInfo carries only Version.
        /// </summary>
        protected virtual LoaderCommData getWinLoaderInfo(LoaderCommData request)
        {
            LoaderCommData response = new LoaderCommData()
            {
                ClientInfo = new ClientLoaderInfo(),
                ClientDownloadInfo = new ClientDownloadInfo()
            };

            // The raw label is passed on; each helper normalizes it itself.
            string runtimeLabel = request?.MessageInfo;
            string winLoaderFilePathName = getWinLoaderFilePathName(runtimeLabel);
            TaltatiaTcpShared.Info("getWinLoaderInfo runtimeLabel={0} winLoaderFilePathName={1}", runtimeLabel, winLoaderFilePathName);
            if (string.IsNullOrEmpty(winLoaderFilePathName) || !File.Exists(winLoaderFilePathName))
            {
                response.MessageType = "WinLoaderNotFound";
                response.MessageInfo = winLoaderFilePathName;
                return response;
            }

            string serverWinLoaderVersion = getWinLoaderVersion(winLoaderFilePathName);
            // The version is reported both in the version list and as the manifest version.
            response.ClientInfo.VersionVisLoader.Add(serverWinLoaderVersion);
            response.ClientDownloadInfo.Version = serverWinLoaderVersion;
            // Null-safe: without a client list, the manifest is always built.
            bool clientAlreadyHasVersion = request?.ClientInfo?.VersionVisLoader != null &&
                                           request.ClientInfo.VersionVisLoader.Contains(serverWinLoaderVersion);
            if (!clientAlreadyHasVersion)
            {
                // Any failure while building, including a file refused by a limit, is reported as
                // "WinLoaderNotFound" with the label in MessageInfo.
                if (!this.TryBuildWinLoaderDownloadInfo(
                        runtimeLabel,
                        serverWinLoaderVersion,
                        winLoaderFilePathName,
                        out var downloadInfo))
                {
                    response.MessageType = "WinLoaderNotFound";
                    response.MessageInfo = runtimeLabel;
                    return response;
                }

                response.ClientDownloadInfo = downloadInfo;
                // Manifest validation failures become an "Exception" reply and not
                // "WinLoaderNotFound".
                if (!LoaderTransferSecurityGuards.TryValidateManifest(response.ClientDownloadInfo, out string? manifestValidationError))
                {
                    return getExceptionResponse(request, new ApplicationException(manifestValidationError));
                }
            }

            response.MessageType = "WinLoaderInfoAccepted";
            return response;
        }

        /// <summary>
        /// Serves one byte range of a gzip-compressed WinLoader manifest file. MessageInfo is
        /// "&lt;label&gt;|&lt;offset&gt;|&lt;length&gt;". The reply puts the total compressed size
        /// in MessageInfo and the slice in LoaderByteContent. Example: 1000 compressed bytes and
        /// request "x|800|500" give bytes 800–999 (200 bytes) and MessageInfo "1000".
        /// </summary>
        protected virtual LoaderCommData getWinLoaderFile(LoaderCommData request)
        {
            // A malformed request is answered with "FileNotFound", not with an exception.
            if (!TryParseWinLoaderFileRequest(request, out string? runtimeLabel, out int seekTo, out int returnLength))
            {
                return getFileNotFoundResponse(request);
            }

            // The result is either a file on disk or in-memory bytes for the generated
            // PrivateRuntimeInfo.xml.
            if (!TryResolveWinLoaderDownloadFile(
                    request,
                    runtimeLabel!,
                    out string? filePathName,
                    out string? fileRelativePath,
                    out byte[]? inlineBytes,
                    out DateTime inlineFileTimeUtc))
            {
                return getFileNotFoundResponse(request);
            }

            LoaderCommData response = new LoaderCommData()
            {
                MessageType = "WinLoaderFile",
                ClientFileInfo = new ClientFileInfo()
            };

            ClientFileInfo requestedFileInfo = request.ClientFileInfo;
            ClientFileInfo responseFileInfo = response.ClientFileInfo;
            // The folder and name are echoed as the client sent them, so it can match the reply to
            // its request.
            responseFileInfo.ContentFolder = requestedFileInfo.ContentFolder;
            responseFileInfo.FileName = requestedFileInfo.FileName;

            lock (fileReadLock)
            {
                // The generated file is compressed in memory on each request and never cached on
                // disk.
                if (inlineBytes != null)
                {
                    if (!LoaderTransferSecurityGuards.IsSingleFileSizeAllowed(inlineBytes.Length))
                    {
                        return getExceptionResponse(request, new ApplicationException("WinLoaderFile exceeds size limit."));
                    }

                    responseFileInfo.FileSize = inlineBytes.Length;
                    responseFileInfo.FileTime = inlineFileTimeUtc;
                    // The tag is the MD5 of the uncompressed bytes, the same value
                    // TryAddManifestBytes put in the manifest.
                    responseFileInfo.FileTag = GetBytesMd5Hash(inlineBytes);

                    byte[] gzipBytes = CompressGzipBytes(inlineBytes);
                    // Total compressed length, so the client knows how many chunks to request.
                    response.MessageInfo = gzipBytes.Length.ToString();
                    response.LoaderByteContent = SliceBytes(gzipBytes, seekTo, returnLength);
                }
                else
                {
                    // The size guard uses the uncompressed source length.
                    FileInfo sourceFileInfo = new FileInfo(filePathName!);
                    if (!LoaderTransferSecurityGuards.IsSingleFileSizeAllowed(sourceFileInfo.Length))
                    {
                        return getExceptionResponse(request, new ApplicationException("WinLoaderFile exceeds size limit."));
                    }

                    responseFileInfo.FileSize = sourceFileInfo.Length;
                    responseFileInfo.FileTime = sourceFileInfo.LastWriteTimeUtc;
                    responseFileInfo.FileTag = ClientHelper.GetFilesMD5Hash(filePathName!);

                    // The cache path mirrors the relative path under the label's ManifestCache
                    // folder.
                    string gzipFilePathName = getWinLoaderManifestGzipFilePathName(runtimeLabel!, fileRelativePath!);
                    // A cached .gzip is reused only while its time equals the source file's.
                    if (!File.Exists(gzipFilePathName) || File.GetLastWriteTimeUtc(gzipFilePathName) != sourceFileInfo.LastWriteTimeUtc)
                    {
                        ClientHelper.CompressGzip(filePathName!, gzipFilePathName);
                        File.SetLastWriteTimeUtc(gzipFilePathName, sourceFileInfo.LastWriteTimeUtc);
                    }

                    // The whole cache file is read, and the requested range is cut out in memory.
                    byte[] loaderByteContent = ClientHelper.ReadAllFileData(gzipFilePathName, 20, 200, 0, 0);
                    response.MessageInfo = loaderByteContent.Length.ToString();
                    response.LoaderByteContent = SliceBytes(loaderByteContent, seekTo, returnLength);
                }
            }

            return response;
        }

        /// <summary>
        /// Builds the WinLoader manifest. Every file below the WinLoader folder, except the Runtime
        /// folder, PrivateRuntimeInfo.xml and .pdb files, is listed as "Loader\&lt;version&gt;\…".
        /// A generated PrivateRuntimeInfo.xml follows, then every non-.pdb file under base\dotnet
        /// as "Vendors\Runtime\&lt;runtime version&gt;\…". Any single refused entry fails the whole
        /// build.
        /// </summary>
        protected virtual bool TryBuildWinLoaderDownloadInfo(string runtimeLabel, string serverLoaderVersion, string winLoaderFilePathName, out ClientDownloadInfo? downloadInfo)
        {
            downloadInfo = null;

            if (string.IsNullOrWhiteSpace(serverLoaderVersion) || string.IsNullOrWhiteSpace(winLoaderFilePathName))
            {
                return false;
            }

            // The loader root is the folder holding SyviRo.Loader.Win.exe.
            string? loaderRootDirectory = Path.GetDirectoryName(winLoaderFilePathName);
            if (string.IsNullOrWhiteSpace(loaderRootDirectory) || !Directory.Exists(loaderRootDirectory))
            {
                return false;
            }

            List<ClientFileInfo> filesToClient = new List<ClientFileInfo>();
            long totalSize = 0;
            // All subfolders are included.
            string[] loaderFiles = Directory.GetFiles(loaderRootDirectory, "*", SearchOption.AllDirectories);
            foreach (string filePathName in loaderFiles)
            {
                string relativePath = Path.GetRelativePath(loaderRootDirectory, filePathName);
                // Runtime files come from the base dotnet folder instead of any Runtime folder
                // inside the loader.
                if (IsRuntimeAliasRelativePath(relativePath))
                {
                    continue;
                }

                // A PrivateRuntimeInfo.xml on disk is replaced by the generated one.
                if (string.Equals(relativePath, "PrivateRuntimeInfo.xml", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (string.Equals(Path.GetExtension(filePathName), ".pdb", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (!TryAddManifestFile(
                        filePathName,
                        Path.Combine("Loader", serverLoaderVersion, relativePath),
                        filesToClient,
                        ref totalSize))
                {
                    return false;
                }
            }

            // The runtime version names the Vendors folder and is written into the generated XML.
            if (!TryGetServerBaseRuntimeVersion(runtimeLabel, out string? baseRuntimeVersion) || string.IsNullOrWhiteSpace(baseRuntimeVersion))
            {
                return false;
            }

            // Checked after the loader files, so an unresolvable runtime still costs a full folder
            // scan first.
            if (!TryBuildSyntheticPrivateRuntimeInfo(runtimeLabel, out byte[]? privateRuntimeInfoBytes, out DateTime privateRuntimeInfoTimeUtc))
            {
                return false;
            }

            if (!TryAddManifestBytes(
                    privateRuntimeInfoBytes!,
                    privateRuntimeInfoTimeUtc,
                    Path.Combine("Loader", serverLoaderVersion, "PrivateRuntimeInfo.xml"),
                    filesToClient,
                    ref totalSize))
            {
                return false;
            }

            // The whole base dotnet folder is shipped, not only Microsoft.NETCore.App.
            string baseRuntimeRootDirectory = Path.Combine(ServerHelper.GetServerFolderPathBaseProgram(), "dotnet");
            if (!Directory.Exists(baseRuntimeRootDirectory))
            {
                return false;
            }

            string[] runtimeFiles = Directory.GetFiles(baseRuntimeRootDirectory, "*", SearchOption.AllDirectories);
            foreach (string filePathName in runtimeFiles)
            {
                if (string.Equals(Path.GetExtension(filePathName), ".pdb", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Example: runtime "8.0.11" with "shared\Microsoft.NETCore.App\8.0.11\x.dll" gives
                // "Vendors\Runtime\8.0.11\shared\Microsoft.NETCore.App\8.0.11\x.dll".
                string relativePath = Path.GetRelativePath(baseRuntimeRootDirectory, filePathName);
                if (!TryAddManifestFile(
                        filePathName,
                        Path.Combine("Vendors", "Runtime", baseRuntimeVersion, relativePath),
                        filesToClient,
                        ref totalSize))
                {
                    return false;
                }
            }

            // RootDirectory is the fixed name "Taltatia Client", not a server path as in the
            // client manifest.
            downloadInfo = new ClientDownloadInfo
            {
                Version = serverLoaderVersion,
                RootDirectory = "Taltatia Client",
                TotalSize = totalSize,
                FilesToClient = filesToClient
            };

            // The generated XML is always added before this point, so a completed build has at
            // least one entry.
            return filesToClient.Count > 0;
        }

        /// <summary>
        /// Same limits as TryAddPublishedClientManifestFile: per-file size guard, 10000 entries,
        /// 10737418240 bytes in total. Here the relative path is checked before the file is
        /// measured.
        /// </summary>
        private static bool TryAddManifestFile(
            string sourceFilePathName,
            string clientRelativePath,
            List<ClientFileInfo> filesToClient,
            ref long totalSize)
        {
            if (string.IsNullOrWhiteSpace(sourceFilePathName) || !File.Exists(sourceFilePathName))
            {
                return false;
            }

            // Forward slashes become backslashes and leading ones are dropped, giving the wire
            // form of the path.
            string normalizedRelativePath = clientRelativePath?.Replace('/', '\\').TrimStart('\\') ?? string.Empty;
            // Split at the last backslash of the wire form (Path would not split it off Windows).
            int lastSeparator = normalizedRelativePath.LastIndexOf('\\');
            string contentFolder = lastSeparator < 0 ? string.Empty : normalizedRelativePath.Substring(0, lastSeparator);
            string fileName = normalizedRelativePath.Substring(lastSeparator + 1);
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return false;
            }

            FileInfo fileInfo = new FileInfo(sourceFilePathName);
            if (!LoaderTransferSecurityGuards.IsSingleFileSizeAllowed(fileInfo.Length))
            {
                return false;
            }

            // The count check comes before the total check; either failure leaves the list
            // unchanged.
            if (filesToClient.Count >= 10000)
            {
                return false;
            }

            // Overflow-free form of totalSize + length > limit.
            if (totalSize > 10737418240L - fileInfo.Length)
            {
                return false;
            }

            filesToClient.Add(new ClientFileInfo
            {
                ContentFolder = contentFolder,
                FileName = fileName,
                FileSize = fileInfo.Length,
                FileTime = fileInfo.LastWriteTimeUtc,
                FileTag = ClientHelper.GetFilesMD5Hash(sourceFilePathName)
            });
            totalSize += fileInfo.Length;
            return true;
        }

        /// <summary>
        /// In-memory version of TryAddManifestFile for generated content. Null or empty content is
        /// refused. The tag is the MD5 of the bytes, and the caller supplies the file time.
        /// </summary>
        private static bool TryAddManifestBytes(
            byte[] contentBytes,
            DateTime fileTimeUtc,
            string clientRelativePath,
            List<ClientFileInfo> filesToClient,
            ref long totalSize)
        {
            if (contentBytes == null || contentBytes.Length == 0)
            {
                return false;
            }

            string normalizedRelativePath = clientRelativePath?.Replace('/', '\\').TrimStart('\\') ?? string.Empty;
            // Split at the last backslash of the wire form (Path would not split it off Windows).
            int lastSeparator = normalizedRelativePath.LastIndexOf('\\');
            string contentFolder = lastSeparator < 0 ? string.Empty : normalizedRelativePath.Substring(0, lastSeparator);
            string fileName = normalizedRelativePath.Substring(lastSeparator + 1);
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return false;
            }

            if (!LoaderTransferSecurityGuards.IsSingleFileSizeAllowed(contentBytes.Length))
            {
                return false;
            }

            if (filesToClient.Count >= 10000)
            {
                return false;
            }

            if (totalSize > 10737418240L - contentBytes.Length)
            {
                return false;
            }

            filesToClient.Add(new ClientFileInfo
            {
                ContentFolder = contentFolder,
                FileName = fileName,
                FileSize = contentBytes.Length,
                FileTime = fileTimeUtc,
                FileTag = GetBytesMd5Hash(contentBytes)
            });
            totalSize += contentBytes.Length;
            return true;
        }

        /// <summary>
        /// True for "Runtime" itself and anything below it, case-insensitively; "RuntimeX\a.dll"
        /// does not match.
        /// </summary>
        private static bool IsRuntimeAliasRelativePath(string relativePath)
        {
            if (string.IsNullOrWhiteSpace(relativePath))
            {
                return false;
            }

            string normalized = relativePath.Replace('/', '\\').TrimStart('\\');
            return normalized.Equals("Runtime", StringComparison.OrdinalIgnoreCase)
                || normalized.StartsWith(@"Runtime\", StringComparison.OrdinalIgnoreCase);
        }

        private static bool TrySplitFirstPathSegment(string? path, out string? firstSegment, out string remaining)
        {
            firstSegment = null;
            remaining = string.Empty;

            string normalized = path?.Replace('/', '\\').Trim('\\') ?? string.Empty;
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return false;
            }

            int separatorIndex = normalized.IndexOf('\\');
            if (separatorIndex < 0)
            {
                firstSegment = normalized;
                return true;
            }

            // Range syntax cuts the segment before the separator.
            firstSegment = normalized[..separatorIndex];
            remaining = separatorIndex >= normalized.Length - 1
                ? string.Empty
                : normalized[(separatorIndex + 1)..];
            return true;
        }

        /// <summary>
        /// Needs at least three '|' parts and a non-blank label. Unparsable offset or length parts
        /// become 0, which SliceBytes reads as "from the start" and "to the end".
        /// </summary>
        private static bool TryParseWinLoaderFileRequest(LoaderCommData request, out string? runtimeLabel, out int seekTo, out int returnLength)
        {
            runtimeLabel = null;
            seekTo = 0;
            returnLength = 0;

            // Parts beyond the third are ignored.
            string[]? args = request?.MessageInfo?.Split('|');
            if (args == null || args.Length < 3)
            {
                return false;
            }

            runtimeLabel = args[0];
            int.TryParse(args[1], out seekTo);
            int.TryParse(args[2], out returnLength);
            return !string.IsNullOrWhiteSpace(runtimeLabel);
        }

        /// <summary>
        /// Maps a requested folder and name to a source. "Loader" or "Loader\&lt;version&gt;\…"
        /// must name the current WinLoader version exactly, case aside, and resolves under the
        /// WinLoader folder, with PrivateRuntimeInfo.xml at its root generated in memory.
        /// "Vendors\Runtime\&lt;runtime version&gt;\…" resolves under base\dotnet. Everything else
        /// fails.
        /// </summary>
        private bool TryResolveWinLoaderDownloadFile(
            LoaderCommData request,
            string runtimeLabel,
            out string? filePathName,
            out string? relativePath,
            out byte[]? inlineBytes,
            out DateTime inlineFileTimeUtc)
        {
            filePathName = null;
            relativePath = null;
            inlineBytes = null;
            inlineFileTimeUtc = DateTime.MinValue;

            ClientFileInfo? requestedFileInfo = request?.ClientFileInfo;
            // Names and folders pass the transfer guards before any path is combined.
            if (!IsSafeDownloadRequestFileName(requestedFileInfo?.FileName) ||
                !IsSafeDownloadRequestContentFolder(requestedFileInfo?.ContentFolder))
            {
                return false;
            }

            // Trimmed at both ends so the prefix tests below see "Loader\…" without leading or
            // trailing separators.
            string contentFolder = requestedFileInfo.ContentFolder?.Replace('/', '\\').Trim('\\') ?? string.Empty;
            string requestedFileName = requestedFileInfo.FileName!;
            // When the label is refused this path is empty, and the directory check below fails
            // the request.
            string winLoaderFilePathName = getWinLoaderFilePathName(runtimeLabel);
            string loaderRootDirectory = Path.GetDirectoryName(winLoaderFilePathName)!;
            if (string.IsNullOrWhiteSpace(loaderRootDirectory) || !Directory.Exists(loaderRootDirectory))
            {
                return false;
            }

            // Computed once and compared with the version segment of the request.
            string serverWinLoaderVersion = getWinLoaderVersion(winLoaderFilePathName);

            if (contentFolder.StartsWith(@"Loader\", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(contentFolder, "Loader", StringComparison.OrdinalIgnoreCase))
            {
                // A bare "Loader" folder yields no version segment, so the comparison below
                // rejects it.
                if (!TrySplitFirstPathSegment(contentFolder.Length == "Loader".Length ? string.Empty : contentFolder[("Loader\\".Length)..], out string? loaderVersionSegment, out string loaderSubPath))
                {
                    loaderSubPath = string.Empty;
                }

                // Files of an older loader version are no longer served once the published version
                // changes.
                if (!string.Equals(loaderVersionSegment, serverWinLoaderVersion, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                relativePath = string.IsNullOrWhiteSpace(loaderSubPath)
                    ? requestedFileName
                    : Path.Combine(loaderSubPath, requestedFileName);

                // Only a PrivateRuntimeInfo.xml at the loader root is generated; a file of that
                // name in a subfolder is served from disk.
                if (string.Equals(relativePath, "PrivateRuntimeInfo.xml", StringComparison.OrdinalIgnoreCase))
                {
                    if (!TryBuildSyntheticPrivateRuntimeInfo(runtimeLabel, out inlineBytes, out inlineFileTimeUtc))
                    {
                        return false;
                    }

                    filePathName = string.Empty;
                    return true;
                }

                filePathName = Path.Combine(loaderRootDirectory, relativePath);
                return File.Exists(filePathName);
            }

            // The runtime branch needs the resolved runtime version to rebuild the manifest
            // prefix.
            if (!TryGetServerBaseRuntimeVersion(runtimeLabel, out string? serverRuntimeVersion) || string.IsNullOrWhiteSpace(serverRuntimeVersion))
            {
                return false;
            }

            // Built with Path.Combine, as in TryBuildWinLoaderDownloadInfo, so the prefix matches
            // the manifest form.
            string runtimeManifestPrefix = Path.Combine("Vendors", "Runtime", serverRuntimeVersion);
            if (!contentFolder.StartsWith(runtimeManifestPrefix, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(contentFolder, runtimeManifestPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            string baseRuntimeRootDirectory = Path.Combine(ServerHelper.GetServerFolderPathBaseProgram(), "dotnet");
            if (!Directory.Exists(baseRuntimeRootDirectory))
            {
                return false;
            }

            // Strips the prefix and its separator. "Vendors\Runtime\8.0.11\shared\x" leaves
            // "shared\x", joined under base\dotnet.
            string relativeSubPath = contentFolder.Length == runtimeManifestPrefix.Length
                ? string.Empty
                : contentFolder[runtimeManifestPrefix.Length..].TrimStart('\\');
            relativePath = string.IsNullOrWhiteSpace(relativeSubPath)
                ? requestedFileName
                : Path.Combine(relativeSubPath, requestedFileName);

            filePathName = Path.Combine(baseRuntimeRootDirectory, relativePath);
            return File.Exists(filePathName);
        }

        /// <summary>
        /// Generates PrivateRuntimeInfo.xml naming the resolved runtime version, the relative
        /// runtime folder "Runtime" and the framework label of its major. The file time is the
        /// later of the NetRuntime.xml and WinLoader executable times, or the current time when
        /// neither exists. While those files and the version stay the same, the bytes and time stay
        /// the same too, so the manifest entry and the served file agree.
        /// </summary>
        private bool TryBuildSyntheticPrivateRuntimeInfo(string runtimeLabel, out byte[]? contentBytes, out DateTime fileTimeUtc)
        {
            contentBytes = null;
            fileTimeUtc = DateTime.MinValue;

            if (!TryGetServerBaseRuntimeVersion(runtimeLabel, out string? baseRuntimeVersion) ||
                !Version.TryParse(baseRuntimeVersion, out Version? baseRuntimeVersionInfo))
            {
                return false;
            }

            // The framework label is derived from the runtime's major, not from the requested
            // label.
            string targetFramework = RuntimeVersionHelper.GetRuntimeLabelFromMajor(baseRuntimeVersionInfo.Major);
            string xml =
                "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n" +
                "<PrivateRuntimeInfo>\r\n" +
                $"  <RuntimeVersion>{SecurityElement.Escape(baseRuntimeVersion)}</RuntimeVersion>\r\n" +
                "  <RuntimeRelativePath>Runtime</RuntimeRelativePath>\r\n" +
                $"  <TargetFramework>{SecurityElement.Escape(targetFramework)}</TargetFramework>\r\n" +
                "</PrivateRuntimeInfo>\r\n";
            // UTF8Encoding(false) writes no byte order mark, so the bytes are exactly the XML
            // text.
            contentBytes = new UTF8Encoding(false).GetBytes(xml);

            string baseMetadataFilePath = Path.Combine(ServerHelper.GetServerFolderPathBaseProgram(), "NetRuntime.xml");
            string winLoaderFilePathName = getWinLoaderFilePathName(runtimeLabel);
            // DateTime.MinValue stands for "file missing" so that the other time wins the
            // comparison below.
            DateTime baseMetadataTimeUtc = File.Exists(baseMetadataFilePath) ? File.GetLastWriteTimeUtc(baseMetadataFilePath) : DateTime.MinValue;
            DateTime loaderTimeUtc = File.Exists(winLoaderFilePathName) ? File.GetLastWriteTimeUtc(winLoaderFilePathName) : DateTime.MinValue;
            fileTimeUtc = baseMetadataTimeUtc > loaderTimeUtc ? baseMetadataTimeUtc : loaderTimeUtc;
            // Only when both files are missing does the time change on each call.
            if (fileTimeUtc == DateTime.MinValue)
            {
                fileTimeUtc = DateTime.UtcNow;
            }

            return true;
        }

        /// <summary>
        /// Uppercase hex MD5 of a byte array: 16 hash bytes give a 32-character string.
        /// </summary>
        private static string GetBytesMd5Hash(byte[] contentBytes)
        {
            using var md5 = MD5.Create();
            byte[] hashBytes = md5.ComputeHash(contentBytes);
            var sb = new StringBuilder(hashBytes.Length * 2);
            foreach (var b in hashBytes)
            {
                // "X2" gives two uppercase hex digits per byte.
                sb.AppendFormat("{0:X2}", b);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Gzip-compresses a byte array fully in memory.
        /// </summary>
        private static byte[] CompressGzipBytes(byte[] contentBytes)
        {
            using var output = new MemoryStream();
            // leaveOpen keeps the MemoryStream alive when the GZipStream is disposed; that dispose
            // writes the final block before ToArray reads the buffer.
            using (var gzip = new GZipStream(output, CompressionMode.Compress, leaveOpen: true))
            {
                gzip.Write(contentBytes, 0, contentBytes.Length);
            }

            return output.ToArray();
        }

        /// <summary>
        /// Returns a copy of sourceBytes from seekTo for returnLength bytes. A null source gives an
        /// empty array, a negative offset becomes 0, an offset at or past the end gives an empty
        /// array, and a length of zero or less, or one past the end, is cut to the remaining bytes.
        /// Example: 1000 bytes, offset 800, length 500 give 200 bytes.
        /// </summary>
        private static byte[] SliceBytes(byte[] sourceBytes, int seekTo, int returnLength)
        {
            if (sourceBytes == null)
            {
                return Array.Empty<byte>();
            }

            if (seekTo < 0)
            {
                seekTo = 0;
            }

            if (seekTo >= sourceBytes.Length)
            {
                return Array.Empty<byte>();
            }

            // The length test is written so that seekTo + returnLength cannot overflow.
            if (returnLength <= 0 || returnLength > sourceBytes.Length - seekTo)
            {
                returnLength = sourceBytes.Length - seekTo;
            }

            var result = new byte[returnLength];
            Buffer.BlockCopy(sourceBytes, seekTo, result, 0, returnLength);
            return result;
        }

        #endregion

        #region CommunicationInfo/Update --> LoaderCommData
        /// <summary>
        /// Compares the first version the client lists with the server's communication library
        /// version. On a mismatch it attaches the gzip-compressed library. It never sets
        /// MessageType on success, which the caller relies on.
        /// </summary>
        protected virtual void getCommunicationClientInfo(LoaderCommData request, LoaderCommData response)
        {
            ClientLoaderInfo clientLoaderInfo = request.ClientInfo;

            string commFilePathName = getCommunicationPathName();
            TaltatiaTcpShared.Info("getCommunicationClientInfo commFilePathName={0}", commFilePathName);
            if (string.IsNullOrEmpty(commFilePathName) || !File.Exists(commFilePathName))
            {
                response.MessageType = "CommunicationNotFound";
                // Appends to any existing MessageInfo; with a fresh response this is just the
                // (empty) path.
                response.MessageInfo += commFilePathName;
                return;
            }

            FileInfo checkLoaderFileInfo = new FileInfo(commFilePathName);
            string serverCommVersion = getCommunicationVersion(commFilePathName);
            TaltatiaTcpShared.Info("getCommunicationClientInfo serverCommVersion={0}", serverCommVersion);
            response.ClientInfo.VersionVisLoader.Add(serverCommVersion);
            // Only the first listed version counts. An empty client list throws here and ends as
            // an "Exception" reply. The comparison ignores case, unlike the Contains checks of the
            // other handlers.
            if (!string.Equals(clientLoaderInfo.VersionVisLoader[0], serverCommVersion, StringComparison.OrdinalIgnoreCase))
            {
                lock (fileReadLock)
                {
                    string gzipFilePathName = getCommGzipFilePathName(commFilePathName);
                    if (!File.Exists(gzipFilePathName) || File.GetLastWriteTimeUtc(gzipFilePathName) != checkLoaderFileInfo.LastWriteTimeUtc)
                    {
                        ClientHelper.CompressGzip(commFilePathName, gzipFilePathName);
                        File.SetLastWriteTimeUtc(gzipFilePathName, checkLoaderFileInfo.LastWriteTimeUtc);
                    }
                    byte[] loaderByteContent = ClientHelper.ReadAllFileData(gzipFilePathName, 20, 200, 0, 0);
                    response.LoaderByteContent = loaderByteContent;
                }
            }
        }
        /// <summary>
        /// Like the communication check, but for the service executable. When the client does not
        /// list the current version, the reply carries either a zip package of the service files or
        /// the gzip-compressed executable, depending on what the request's MessageInfo asks for.
        /// </summary>
        protected virtual LoaderCommData getCommunicationServiceInfo(LoaderCommData request)
        {
            LoaderCommData response = new LoaderCommData()
            {
                ClientInfo = new ClientLoaderInfo()
            };
            string serviceFilePathName = getCommunicationServiceFilePathName();
            TaltatiaTcpShared.Info("getCommunicationServiceInfo serviceFilePathName={0}", serviceFilePathName);
            if (string.IsNullOrEmpty(serviceFilePathName) || !File.Exists(serviceFilePathName))
            {
                response.MessageType = "CommunicationServiceNotFound";
                response.MessageInfo = serviceFilePathName;
                return response;
            }

            string serverServiceVersion = getCommunicationServiceVersion(serviceFilePathName);
            TaltatiaTcpShared.Info("getCommunicationServiceInfo serverServiceVersion={0}", serverServiceVersion);
            response.ClientInfo.VersionVisLoader.Add(serverServiceVersion);
            // Null-safe: a request without a version list always receives content.
            bool clientAlreadyHasVersion = request?.ClientInfo?.VersionVisLoader != null &&
                                           request.ClientInfo.VersionVisLoader.Contains(serverServiceVersion);
            // Decided from the client's MessageInfo by CommunicationServiceUpdatePackage.
            bool useCommunicationPackage = CommunicationServiceUpdatePackage.IsPackageRequested(request?.MessageInfo);
            if (!clientAlreadyHasVersion)
            {
                lock (fileReadLock)
                {
                    if (useCommunicationPackage)
                    {
                        // MessageInfo names the package format only in this branch; in the gzip
                        // branch it stays unset.
                        response.MessageInfo = "CommunicationServicePackageV1";
                        response.LoaderByteContent = CreateCommunicationServicePackageBytes(serviceFilePathName);
                    }
                    else
                    {
                        FileInfo checkServiceFileInfo = new FileInfo(serviceFilePathName);
                        string gzipFilePathName = getCommunicationServiceGzipFilePathName(serviceFilePathName);
                        if (!File.Exists(gzipFilePathName) || File.GetLastWriteTimeUtc(gzipFilePathName) != checkServiceFileInfo.LastWriteTimeUtc)
                        {
                            ClientHelper.CompressGzip(serviceFilePathName, gzipFilePathName);
                            File.SetLastWriteTimeUtc(gzipFilePathName, checkServiceFileInfo.LastWriteTimeUtc);
                        }
                        byte[] loaderByteContent = ClientHelper.ReadAllFileData(gzipFilePathName, 20, 200, 0, 0);
                        response.LoaderByteContent = loaderByteContent;
                    }
                }
            }

            response.MessageType = "CommunicationServiceInfoAccepted";
            return response;
        }

        /// <summary>
        /// Zips the service files named by CommunicationServiceUpdatePackage from the executable's
        /// folder. A missing required file throws, and a missing optional one is skipped. The
        /// package is rebuilt on each call with no disk cache, and its size must pass
        /// LoaderCommData's length check.
        /// </summary>
        private byte[] CreateCommunicationServicePackageBytes(string serviceFilePathName)
        {
            string? sourceDirectoryPath = Path.GetDirectoryName(serviceFilePathName);
            if (string.IsNullOrWhiteSpace(sourceDirectoryPath))
            {
                throw new ApplicationException("CommunicationService package source folder could not be resolved.");
            }

            using var output = new MemoryStream();
            using (var archive = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true))
            {
                // Entries are stored under their bare file names, in the order GetPackageFileNames
                // returns them.
                foreach (string fileName in CommunicationServiceUpdatePackage.GetPackageFileNames())
                {
                    string filePathName = Path.Combine(sourceDirectoryPath, fileName);
                    if (!File.Exists(filePathName))
                    {
                        // Throws FileNotFoundException, which reaches the client as an "Exception"
                        // reply.
                        if (CommunicationServiceUpdatePackage.IsRequiredFileName(fileName))
                        {
                            throw new FileNotFoundException("Required CommunicationService package file is missing.", filePathName);
                        }

                        continue;
                    }

                    FileInfo fileInfo = new FileInfo(filePathName);
                    ZipArchiveEntry entry = archive.CreateEntry(fileName, CompressionLevel.Optimal);
                    // The entry time comes from the file's local last-write time.
                    entry.LastWriteTime = new DateTimeOffset(fileInfo.LastWriteTime);
                    using Stream entryStream = entry.Open();
                    // The whole file is read into memory and written as one block.
                    byte[] fileContent = ClientHelper.ReadAllFileData(filePathName, 20, 200, 0, 0);
                    entryStream.Write(fileContent, 0, fileContent.Length);
                }
            }

            byte[] packageBytes = output.ToArray();
            // The check runs after the archive is closed, so it measures the finished package.
            string? packageLengthError = LoaderCommData.ValidateLoaderByteContentLength(
                packageBytes,
                "CommunicationServicePackageV1");
            if (packageLengthError != null)
            {
                throw new ApplicationException(packageLengthError);
            }

            return packageBytes;
        }

        /// <summary>
        /// Hook for connection data; does nothing in this class. It runs before the proxy is
        /// attached and, in getLoaderClientInfo, before the UI defaults.
        /// </summary>
        protected virtual void getAppServerConnection(LoaderCommData response)
        {
            
        }

        /// <summary>
        /// No proxy in this class, so AttachProxyInfo does nothing unless a derived server
        /// overrides this.
        /// </summary>
        protected virtual ProxyInfo? ResolveProxyInfo(LoaderCommData? request)
        {
            return null;
        }

        /// <summary>
        /// Only a valid proxy is attached. Its data is appended to the current connection tag
        /// through ProxyInfo.AppendToConnectionTag, so it must be called after every other step
        /// that sets that tag.
        /// </summary>
        private static void AttachProxyInfo(LoaderCommData response, ProxyInfo? proxyInfo)
        {
            if (response == null || proxyInfo == null || !proxyInfo.IsValid)
            {
                return;
            }

            response.ProxyInfo = proxyInfo;
            // Appends to the existing tag rather than replacing it.
            response.AppServerConnectionTag = ProxyInfo.AppendToConnectionTag(response.AppServerConnectionTag, proxyInfo);
        }

        /// <summary>
        /// Reads ClientDefaultWpfSkin and ClientDefaultWpfColorScheme from appSettings in
        /// Client.xml and builds "#SKIN=&lt;skin&gt;;#COLORSCHEME=&lt;scheme&gt;;" from whichever
        /// are present. For example, only skin "Dark" gives "#SKIN=Dark;".
        /// </summary>
        protected virtual void TryPopulateClientUiDefaults(LoaderCommData response)
        {
            string clientXmlFilePath = GetPublishedClientMetadataFilePath();

            TaltatiaTcpShared.Info("getLoaderClientInfo clientXml={0}", clientXmlFilePath);
            string? clientDefaultWpfSkin = null;
            string? clientDefaultWpfColorScheme = null;
            try
            {
                System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                // A missing or unreadable Client.xml is ignored, and the tag is left as it was.
                doc.Load(clientXmlFilePath);
                if (doc.SelectSingleNode("/configuration/appSettings/add[@key='ClientDefaultWpfSkin']/@value") is System.Xml.XmlAttribute skinAttr)
                    clientDefaultWpfSkin = skinAttr.Value;
                if (doc.SelectSingleNode("/configuration/appSettings/add[@key='ClientDefaultWpfColorScheme']/@value") is System.Xml.XmlAttribute colorAttr)
                    clientDefaultWpfColorScheme = colorAttr.Value;
            }
            catch { /* ignore */ }

            // Each part is added only when its value is non-empty, skin first.
            string skinTag = string.Empty;
            if (!string.IsNullOrEmpty(clientDefaultWpfSkin))
                skinTag += "#SKIN=" + clientDefaultWpfSkin + ";";
            if (!string.IsNullOrEmpty(clientDefaultWpfColorScheme))
                skinTag += "#COLORSCHEME=" + clientDefaultWpfColorScheme + ";";
            // When something was found, the tag replaces any connection tag set earlier instead of
            // being added to it.
            if (!string.IsNullOrEmpty(skinTag))
                response.AppServerConnectionTag = skinTag;
            TaltatiaTcpShared.Info("getLoaderClientInfo AppServerConnectionTag={0}", response.AppServerConnectionTag);
        }
        #endregion
        
        #region Download/Update --> LoaderCommData
        /// <summary>
        /// Tags are bare MD5 hashes.
        /// </summary>
        protected virtual LoaderCommData getDownloadInfo(LoaderCommData request)
        {
            return this.getDownloadInfoCore(request, "DownloadInfo", includeVendorVersion: false);
        }

        /// <summary>
        /// Tags may carry "|&lt;vendor version&gt;" for non-SyviRo assemblies.
        /// </summary>
        protected virtual LoaderCommData getDownloadInfoV2(LoaderCommData request)
        {
            return this.getDownloadInfoCore(request, "DownloadInfo2", includeVendorVersion: true);
        }

        /// <summary>
        /// Builds the client manifest. The proxy is attached first. The version read from the
        /// published client, or else the one the request sends, selects which version folders are
        /// included. The list is then deduplicated, its total recomputed when needed, and the whole
        /// manifest validated; validation failure becomes an "Exception" reply.
        /// </summary>
        private LoaderCommData getDownloadInfoCore(LoaderCommData request, string responseMessageType, bool includeVendorVersion)
        {
            LoaderCommData response = new LoaderCommData()
            {
                MessageType = responseMessageType,
                ClientDownloadInfo = new ClientDownloadInfo()
            };
            // Attached before the list is built, so the proxy is present even in a reply that
            // validation later replaces.
            AttachProxyInfo(response, ResolveProxyInfo(request));
            string clientFilePathName = getClientFilePathName();
            if (File.Exists(clientFilePathName))
            {
                response.ClientVersion = getClientFileVersion(clientFilePathName);
                response.ClientDownloadInfo.Version = response.ClientVersion;
            }

            string? effectiveClientVersion = !string.IsNullOrWhiteSpace(response.ClientVersion) ? response.ClientVersion : request?.ClientVersion;

            TaltatiaTcpShared.Info("getDownloadInfo clientFilePathName={0}, ClientVersion={1}, Version={2}, includeVendorVersion={3}", clientFilePathName, response.ClientVersion, response.ClientDownloadInfo.Version, includeVendorVersion);

            this.BuildPublishedClientFileList(
                request,
                response,
                effectiveClientVersion,
                includeVendorVersion
            );

            // Uses the same effective version to remove repeated version folders from the compare
            // keys.
            int removedDupes = DeduplicateClientFileList(
                response.ClientDownloadInfo.FilesToClient,
                effectiveClientVersion,
                out long deduplicatedTotal);
            // TotalSize is replaced only when entries were removed; otherwise the walk's sum
            // already matches.
            if (removedDupes > 0)
            {
                response.ClientDownloadInfo.TotalSize = deduplicatedTotal;
                TaltatiaTcpShared.Info(
                    "getDownloadInfo deduplicated duplicate entries={0}, deduplicatedTotalSize={1}",
                    removedDupes, deduplicatedTotal);
            }
            TaltatiaTcpShared.Info("getDownloadInfo Count={0}, TotalSize={1}", response.ClientDownloadInfo.FilesToClient.Count, response.ClientDownloadInfo.TotalSize);
            if (!LoaderTransferSecurityGuards.TryValidateManifest(response.ClientDownloadInfo, out string? manifestValidationError))
            {
                return getExceptionResponse(request, new ApplicationException(manifestValidationError));
            }

            return response;
        }

        /// <summary>
        /// Удаляет из списка файлов записи с одинаковой нормализованной папкой и именем (регистр игнорируется).
        /// Решает дублирование при расхождении слэшей и регистра в ContentFolder между версиями сервера.
        /// </summary>
        private static int DeduplicateClientFileList(List<ClientFileInfo> files, string? clientVersion, out long totalSize)
        {
            totalSize = 0;
            if (files == null || files.Count == 0)
                return 0;

            // Case-insensitive keys of the form "<normalized folder>|<name>". The first entry with
            // a given key is kept, and list order is preserved.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var deduped = new List<ClientFileInfo>(files.Count);
            int removed = 0;
            foreach (var f in files)
            {
                string normFolder = NormalizeClientContentFolderForDedup(f?.ContentFolder, clientVersion);
                string normName = f?.FileName ?? string.Empty;
                // Names are compared as given; only the folder is normalized.
                string key = normFolder + "|" + normName;
                // HashSet.Add returns false for a key already seen, which marks a duplicate.
                if (!seen.Add(key))
                {
                    removed++;
                    continue;
                }
                if (f != null)
                    totalSize += f.FileSize;
                deduped.Add(f);
            }
            // The caller's list is rewritten in place only when something was removed.
            if (removed > 0)
            {
                files.Clear();
                files.AddRange(deduped);
            }
            return removed;
        }

        private static string NormalizeClientContentFolderForDedup(string? contentFolder, string? clientVersion)
        {
            if (string.IsNullOrWhiteSpace(contentFolder))
                return string.Empty;
            // Only leading separators are removed; trailing ones remain part of the key.
            string norm = contentFolder.Replace('/', '\\').TrimStart('\\');
            if (norm.Equals("Client", StringComparison.OrdinalIgnoreCase))
                norm = string.Empty;
            else if (norm.StartsWith("Client\\", StringComparison.OrdinalIgnoreCase))
                norm = VendorDetection.RemoveFirstPathPart(norm);

            // Without a known version, version folders stay in the key.
            if (!string.IsNullOrWhiteSpace(clientVersion))
            {
                string verPrefix = clientVersion.Trim();
                while (norm.Equals(verPrefix, StringComparison.OrdinalIgnoreCase) ||
                       norm.StartsWith(verPrefix + "\\", StringComparison.OrdinalIgnoreCase))
                {
                    norm = norm.Length == verPrefix.Length
                        ? string.Empty
                        : norm.Substring(verPrefix.Length + 1);
                }
            }
            return norm;
        }

        /// <summary>
        /// Serves one byte range of the gzip-compressed client file. MessageInfo is
        /// "&lt;offset&gt;|&lt;length&gt;". The reply carries the uncompressed size, time and MD5,
        /// the total compressed length in MessageInfo, and the requested range in
        /// LoaderByteContent.
        /// </summary>
        protected virtual LoaderCommData getDownloadFile(LoaderCommData request)
        {
            // Resolution failures, including names or folders refused by the guards, answer
            // "FileNotFound".
            if (!TryResolvePublishedDownloadFile(request, out string? filePathName, out string? fileRelativePath))
            {
                return getFileNotFoundResponse(request);
            }

            FileInfo downloadFileInfo = new FileInfo(filePathName!);
            LoaderCommData response = new LoaderCommData()
            {
                MessageType = "DownloadFile",
                ClientFileInfo = new ClientFileInfo()
            };
            ClientFileInfo requestClientFileInfo = request.ClientFileInfo;
            ClientFileInfo responseClientFileInfo = response.ClientFileInfo;
            responseClientFileInfo.ContentFolder = requestClientFileInfo.ContentFolder;
            responseClientFileInfo.FileName = requestClientFileInfo.FileName;
            // The per-file limit applies to the uncompressed source size.
            if (!LoaderTransferSecurityGuards.IsSingleFileSizeAllowed(downloadFileInfo.Length))
            {
                return getExceptionResponse(request, new ApplicationException("DownloadFile exceeds size limit."));
            }
            responseClientFileInfo.FileSize = downloadFileInfo.Length;
            responseClientFileInfo.FileTime = downloadFileInfo.LastWriteTimeUtc;

            TaltatiaTcpShared.Info("getDownloadFile ContentFolder={0}, FileName={1}, FileSize={2}, FileTime={3}", 
                responseClientFileInfo.ContentFolder, responseClientFileInfo.FileName, responseClientFileInfo.FileSize, responseClientFileInfo.FileTime);
            lock (fileReadLock)
            {
                // The MD5 is recomputed on every chunk request.
                string fileHashMd5 = ClientHelper.GetFilesMD5Hash(filePathName!);
                responseClientFileInfo.FileTag = fileHashMd5;

                // The cache path comes from the relative path the resolver returned, so the
                // checkHashMsi and plain layouts use different cache folders.
                string gzipFilePathName = GetPublishedClientGzipFilePathName(fileRelativePath!);
                if (!File.Exists(gzipFilePathName) || File.GetLastWriteTimeUtc(gzipFilePathName) != downloadFileInfo.LastWriteTimeUtc)
                {
                    ClientHelper.CompressGzip(filePathName!, gzipFilePathName);
                    File.SetLastWriteTimeUtc(gzipFilePathName, downloadFileInfo.LastWriteTimeUtc);
                }

                TaltatiaTcpShared.Info("getDownloadFile FileTag={0}, fileRelativePath={1}, gzipFilePathName={2}", responseClientFileInfo.FileTag, fileRelativePath, gzipFilePathName);

                // Both range parts are optional: a missing or unparsable part stays 0.
                string[]? args = null;
                // Следом идут параметры с какого по какой двоичный номер читать файл
                if (request.MessageInfo != null)
                {
                    args = request.MessageInfo.Split('|');
                }

                int seekTo = 0;
                if (args != null && args.Length >= 1)
                {
                    _ = int.TryParse(args[0], out seekTo);
                }

                int returnLength = 0;
                if (args != null && args.Length >= 2)
                {
                    _ = int.TryParse(args[1], out returnLength);
                }

                // Unlike the loader handlers, only the requested range is read from the cache
                // file.
                byte[] loaderByteContent = ClientHelper.ReadAllFileData(gzipFilePathName, 20, 100, seekTo, returnLength);

                // Length of the whole cache file, so the client knows when to stop requesting
                // chunks.
                response.MessageInfo = new FileInfo(gzipFilePathName).Length.ToString();
                response.LoaderByteContent = loaderByteContent;

                TaltatiaTcpShared.Info("getDownloadFile MessageInfo={0}, seekTo={1}, returnLength={2}", response.MessageInfo, seekTo, returnLength);
            }
            return response;
        }

        /// <summary>
        /// Maps a requested folder and name to a published client file. Outside checkHashMsi mode a
        /// leading "Client" segment is removed and the file must exist under the client program
        /// folder. In checkHashMsi mode the folder is kept, for example "Client\de", and looked up
        /// first under the parent of the program folder, then under the data folder.
        /// </summary>
        protected virtual bool TryResolvePublishedDownloadFile(LoaderCommData? request, out string? filePathName, out string? fileRelativePath)
        {
            filePathName = null;
            fileRelativePath = null;

            ClientFileInfo? requestedFileInfo = request?.ClientFileInfo;
            if (requestedFileInfo == null || string.IsNullOrWhiteSpace(requestedFileInfo.FileName))
            {
                return false;
            }

            if (!IsSafeDownloadRequestFileName(requestedFileInfo.FileName) ||
                !IsSafeDownloadRequestContentFolder(requestedFileInfo.ContentFolder))
            {
                return false;
            }

            // Holds the folder exactly as the client sent it; it is not normalized here.
            string normalizedContentFolder = requestedFileInfo.ContentFolder ?? string.Empty;
            string contentFolder = normalizedContentFolder;
            // Example: folder "Client\de" with "x.dll" becomes "de", giving <program
            // root>\de\x.dll and relative path "de\x.dll".
            if (!checkHashMsi && !string.IsNullOrEmpty(normalizedContentFolder))
            {
                if (normalizedContentFolder.Equals("Client", StringComparison.OrdinalIgnoreCase) ||
                    normalizedContentFolder.StartsWith(@"Client\", StringComparison.OrdinalIgnoreCase) ||
                    normalizedContentFolder.StartsWith("Client/", StringComparison.OrdinalIgnoreCase))
                {
                    // The root files are listed under "Client" alone, which has no part to remove.
                    contentFolder = normalizedContentFolder.Equals("Client", StringComparison.OrdinalIgnoreCase) ? string.Empty : VendorDetection.RemoveFirstPathPart(normalizedContentFolder);
                }
            }

            string clientPathProgram = GetPublishedClientProgramRoot();
            string clientPathData = GetPublishedClientDataRoot();
            // In checkHashMsi mode the folder already starts with the client folder name, so it is
            // joined to the parent of the program folder.
            string contentFolderBase = !checkHashMsi
                ? clientPathProgram
                : Path.GetDirectoryName(clientPathProgram) ?? clientPathProgram;
            string contentFolderProgram = Path.Combine(contentFolderBase, contentFolder);
            string downloadFilePathName = Path.Combine(contentFolderProgram, requestedFileInfo.FileName);
            TaltatiaTcpShared.Info("TryResolvePublishedDownloadFile clientPathData={0}, clientPathProgram={1}, normalizedContentFolder={2}, contentFolderProgram={3}",
                clientPathData, clientPathProgram, contentFolder, contentFolderProgram);

            // Without checkHashMsi there is no data folder to fall back to.
            if (!checkHashMsi)
            {
                if (!File.Exists(downloadFilePathName))
                {
                    return false;
                }

                filePathName = downloadFilePathName;
                fileRelativePath = Path.Combine(contentFolder, requestedFileInfo.FileName);
                return true;
            }

            // Overlay files under <data root>\Client are found by this second lookup.
            if (!File.Exists(downloadFilePathName))
            {
                string contentFolderData = Path.Combine(clientPathData, contentFolder);
                downloadFilePathName = Path.Combine(contentFolderData, requestedFileInfo.FileName);
            }

            if (!File.Exists(downloadFilePathName))
            {
                return false;
            }

            filePathName = downloadFilePathName;
            // Keeps the unstripped folder, for example "Client\de\x.dll", which places the cache
            // under the data folder.
            fileRelativePath = Path.Combine(normalizedContentFolder, requestedFileInfo.FileName);
            return true;
        }

        /// <summary>
        /// Wrapper so every request path applies the same file name guard.
        /// </summary>
        private static bool IsSafeDownloadRequestFileName(string? fileName)
        {
            return LoaderTransferSecurityGuards.IsSafeFileName(fileName);
        }

        /// <summary>
        /// Folder guard from LoaderTransferSecurityGuards, used for both client and WinLoader
        /// requests.
        /// </summary>
        private static bool IsSafeDownloadRequestContentFolder(string? contentFolder)
        {
            return LoaderTransferSecurityGuards.IsSafeRelativeContentFolder(contentFolder, true);
        }

        /// <summary>
        /// Answers true for every version in this class.
        /// </summary>
        protected virtual bool ClientSupportsVendorVersion(string clientVersion)
        {
            return true;
        }

        //Minimal Client version for vendor version
        [TaltatiaStaticConstantOK]
        protected static readonly Version MinClientVersionForVendorVersion = new Version("25.2.401.83");

        /// <summary>
        /// Returns the assembly version text of a third-party file. It returns null for names
        /// starting with "SyviRo.", missing files, files that are not .NET assemblies (the
        /// exception is swallowed) and assemblies without a version.
        /// </summary>
        protected virtual string? GetVendorVersion(string filePath, string fileName)
        {
            try
            {
                // Own SyviRo assemblies never get a version part in their tag, so their tags stay
                // bare hashes.
                if (fileName.StartsWith("SyviRo.", StringComparison.OrdinalIgnoreCase))
                    return null;
                if (!File.Exists(filePath))
                    return null;
                return System.Reflection.AssemblyName.GetAssemblyName(filePath).Version?.ToString();
            }
            catch
            {
                return null;
            }
        }

        #endregion
        #endregion
    }
}
