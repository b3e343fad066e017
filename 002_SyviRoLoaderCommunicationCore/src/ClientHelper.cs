using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SyviRo.Utils;

namespace SyviRo.Loader.CommunicationCore
{
    /// <summary>
    /// Helpers of the loaders and the service: the client folder layout, MD5 tags of files, gzip
    /// of transferred files, file reads with retry, and the directive / PB string functions (those
    /// hand on to SyviRo.Utils).
    /// <para>Layout: the machine-wide root (CommonApplicationData, used by the service) holds
    /// Loader.xml and the folders Client, VisLoader, Communication, CommunicationService and
    /// Shared (the shared store: Client, VisLoader, Communication, CommunicationService, Vendors,
    /// Runtime); the per-user root (LocalApplicationData) holds the user's settings and the
    /// legacy per-user copies. The vendor store of a client root is Shared/Vendors of the same
    /// root, and its runtime store is Runtime in that vendor store (Shared/Vendors/Runtime).</para>
    /// </summary>
    public static class ClientHelper
    {
        private const string CompanyFolderName = "TALTATIA Software";
        private const string ProductFolderName = "Taltatia Client";

        /// <summary> Settings name of the main window. </summary>
        public const string MainWindowSettingsName = "MainWindow";

        /// <summary> File that the loaders write into a version folder when they use it. </summary>
        public const string LastUsageFileName = "LastUsage.txt";

        #region Folders

        private static string folder(string path, bool ensureExists)
        {
            if (ensureExists && !Directory.Exists(path))
                Directory.CreateDirectory(path);
            return path;
        }

        /// <summary> Machine-wide root (CommonApplicationData), created when onClient. </summary>
        public static string GetProgramDataFolderPath(bool onClient = true) =>
            folder(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), CompanyFolderName, ProductFolderName), onClient);

        /// <summary> Per-user root (LocalApplicationData), created when onClient. </summary>
        public static string GetLocalUserFolderPath(bool onClient = true) =>
            folder(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), CompanyFolderName, ProductFolderName), onClient);

        /// <summary> The common (machine-wide) folder with Loader.xml and the binaries. </summary>
        public static string GetCommonFolderPath(bool ensureExists = true) => GetProgramDataFolderPath(ensureExists);

        public static string GetUserFolderPath() => GetLocalUserFolderPath(true);

        public static string GetUserFolderPathVisLoader() => folder(Path.Combine(GetUserFolderPath(), "VisLoader"), true);

        public static string GetClientBinaryRootFolderPath(bool ensureExists = true) => folder(Path.Combine(GetCommonFolderPath(ensureExists), "Client"), ensureExists);

        public static string GetVisLoaderBinaryRootFolderPath(bool ensureExists = true) => folder(Path.Combine(GetCommonFolderPath(ensureExists), "VisLoader"), ensureExists);

        public static string GetCommunicationBinaryRootFolderPath(bool ensureExists = true) => folder(Path.Combine(GetCommonFolderPath(ensureExists), "Communication"), ensureExists);

        public static string GetSharedFolderPath(bool ensureExists = true) => folder(Path.Combine(GetCommonFolderPath(ensureExists), "Shared"), ensureExists);

        public static string GetSharedFolderPathClient(bool ensureExists = true) => folder(Path.Combine(GetSharedFolderPath(ensureExists), "Client"), ensureExists);

        public static string GetSharedFolderPathVisLoader(bool ensureExists = true) => folder(Path.Combine(GetSharedFolderPath(ensureExists), "VisLoader"), ensureExists);

        public static string GetSharedFolderPathCommunication(bool ensureExists = true) => folder(Path.Combine(GetSharedFolderPath(ensureExists), "Communication"), ensureExists);

        public static string GetSharedFolderPathCommunicationService(bool ensureExists = true) => folder(Path.Combine(GetSharedFolderPath(ensureExists), "CommunicationService"), ensureExists);

        public static string GetSharedFolderPathVendors(bool ensureExists = true) => folder(Path.Combine(GetSharedFolderPath(ensureExists), "Vendors"), ensureExists);

        public static string GetSharedFolderPathRuntime(bool ensureExists = true) => folder(Path.Combine(GetSharedFolderPathVendors(ensureExists), "Runtime"), ensureExists);

        public static string GetVendorStorageRootForClientRoot(string clientRoot, bool ensureExists) =>
            clientRoot == null ? null : folder(Path.Combine(Path.GetDirectoryName(clientRoot), "Shared", "Vendors"), ensureExists);

        public static string GetRuntimeStorageRootForClientRoot(string clientRoot, bool ensureExists) =>
            clientRoot == null ? null : folder(Path.Combine(GetVendorStorageRootForClientRoot(clientRoot, ensureExists), "Runtime"), ensureExists);

        /// <summary> Per-user client folder of older loaders (not created here). </summary>
        public static string GetLegacyLocalFolderPathClient(bool loaderOnlyUpdated) => Path.Combine(GetLocalUserFolderPath(false), "Client");

        /// <summary> Per-user VisLoader folder of older loaders (not created here). </summary>
        public static string GetLegacyLocalFolderPathVisLoader(bool loaderOnlyUpdated) => Path.Combine(GetLocalUserFolderPath(false), "VisLoader");

        /// <summary> Names of the subfolders (empty when the folder is missing). </summary>
        public static List<string> GetSubFolders(string folderPath)
        {
            if (string.IsNullOrEmpty(folderPath) || !Directory.Exists(folderPath))
                return new List<string>();
            return Directory.GetDirectories(folderPath).Select(Path.GetFileName).ToList();
        }

        /// <summary> Time written in the folder's LastUsage.txt, else the folder's write time. </summary>
        public static DateTime GetLastUsage(string folderPath)
        {
            var usageFile = Path.Combine(folderPath, LastUsageFileName);
            if (File.Exists(usageFile) && DateTime.TryParse(File.ReadAllText(usageFile).Trim(), out var usage))
                return usage;
            return Directory.Exists(folderPath) ? Directory.GetLastWriteTime(folderPath) : DateTime.MinValue;
        }

        /// <summary> The version subfolder (highest version) of root that holds fileName, or null. </summary>
        public static string GetHighestVersionPath(string rootFolderPath, string fileName)
        {
            return GetSubFolders(rootFolderPath)
                .Where(f => Version.TryParse(f, out _) && File.Exists(Path.Combine(rootFolderPath, f, fileName)))
                .OrderByDescending(Version.Parse)
                .Select(f => Path.Combine(rootFolderPath, f))
                .FirstOrDefault();
        }

        /// <summary> Highest installed version of SyviRo.Loader.CommunicationCore.dll, or null. </summary>
        public static string GetHighestCommunicationCoreVersion()
        {
            var path = GetHighestVersionPath(GetCommunicationBinaryRootFolderPath(false), "SyviRo.Loader.CommunicationCore.dll");
            return path == null ? null : Path.GetFileName(path);
        }

        /// <summary> Loader.xml delivered beside the running program (the setup's copy), or null. </summary>
        public static string TryResolveSourceLoaderXmlPath()
        {
            var path = Path.Combine(AppContext.BaseDirectory, "Loader.xml");
            return File.Exists(path) ? path : null;
        }

        #endregion

        #region Files

        /// <summary> MD5 of a file as 32 uppercase hex characters. </summary>
        public static string GetFilesMD5Hash(string filePathName)
        {
            using var stream = new FileStream(filePathName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return stream.GetMd5String(false);
        }

        public static bool TryGetFilesMD5Hash(string filePathName, out string hash)
        {
            hash = null;
            try
            {
                if (!File.Exists(filePathName)) return false;
                hash = GetFilesMD5Hash(filePathName);
                return true;
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }

        public static int CompareTo(ClientFileInfo a, ClientFileInfo b)
        {
            if (a == null) return b == null ? 0 : -1;
            return a.CompareTo(b);
        }

        /// <summary> Gzip of a file into gzipFilePathName (folder created). </summary>
        public static void CompressGzip(string filePathName, string gzipFilePathName)
        {
            var dir = Path.GetDirectoryName(gzipFilePathName);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var tmp = gzipFilePathName + ".tmp";
            using (var input = new FileStream(filePathName, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var output = new FileStream(tmp, FileMode.Create, FileAccess.Write))
            using (var gzip = new GZipStream(output, CompressionLevel.Optimal))
                input.CopyTo(gzip);
            File.Move(tmp, gzipFilePathName, true);
        }

        /// <summary> Writes the unzipped content to filePathName and returns its MD5 tag. </summary>
        public static string DecompressGzipBytes(byte[] gzipBytes, string filePathName, DateTime? fileTimeUtc = null)
        {
            var dir = Path.GetDirectoryName(filePathName);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            using (var input = new GZipStream(new MemoryStream(gzipBytes), CompressionMode.Decompress))
            using (var output = new FileStream(filePathName, FileMode.Create, FileAccess.Write))
                input.CopyTo(output);
            if (fileTimeUtc.HasValue)
                File.SetLastWriteTimeUtc(filePathName, fileTimeUtc.Value);
            return GetFilesMD5Hash(filePathName);
        }

        /// <summary> As <see cref="DecompressGzipBytes" />, retried while the target is locked. </summary>
        public static string DecompressGzipBytesWithRetry(byte[] gzipBytes, string filePathName, DateTime? fileTimeUtc = null)
        {
            const int retries = 20;
            for (var i = 1; ; i++)
            {
                try
                {
                    return DecompressGzipBytes(gzipBytes, filePathName, fileTimeUtc);
                }
                catch (IOException) when (i < retries)
                {
                    Thread.Sleep(100 * i);
                }
                catch (UnauthorizedAccessException) when (i < retries)
                {
                    Thread.Sleep(100 * i);
                }
            }
        }

        /// <summary>
        /// Reads returnLength bytes from seekTo (0 = to the end), retrying a locked file retries
        /// times with sleepMs between.
        /// </summary>
        public static byte[] ReadAllFileData(string filePathName, int retries, int sleepMs, int seekTo, int returnLength)
        {
            for (var i = 1; ; i++)
            {
                try
                {
                    using var stream = new FileStream(filePathName, FileMode.Open, FileAccess.Read, FileShare.Read);
                    if (seekTo < 0) seekTo = 0;
                    if (seekTo >= stream.Length) return [];
                    var length = stream.Length - seekTo;
                    if (returnLength > 0 && returnLength < length) length = returnLength;
                    var result = new byte[length];
                    stream.Seek(seekTo, SeekOrigin.Begin);
                    stream.ReadExactly(result, 0, result.Length);
                    return result;
                }
                catch (IOException) when (i < retries && File.Exists(filePathName))
                {
                    Thread.Sleep(sleepMs);
                }
            }
        }

        /// <summary> True when a TCP connection to host:port opens within timeoutMs. </summary>
        public static bool ServerIsTcpPingable(string host, int port, int timeoutMs)
        {
            try
            {
                using var client = new TcpClient();
                return client.ConnectAsync(host, port).Wait(timeoutMs) && client.Connected;
            }
            catch
            {
                return false;
            }
        }

        /// <summary> .NET has no ngen; the assemblies are compiled at publish, so nothing is left to do. </summary>
        public static void CompileWithNgen(string assemblyPath)
        {
        }

        #endregion

        #region Strings (SyviRo.Utils)

        public static string GetDirective(string str, string dir, StringComparison comparisonType = StringComparison.Ordinal) => str.GetDirective(dir, comparisonType);

        public static string ToDirective(string str, string dir) => str.ToDirective(dir);

        public static string RemoveDirective(string str, string dir) => str.RemoveDirective(dir);

        public static string RemoveFromBegin(string str, string toRemove) => str.RemoveFromBegin(toRemove);

        public static int PBPos(string str, string what, StringComparison comparisonType) => str.PBPos(what, comparisonType);

        public static int PBLen(string str) => str.PBLen();

        public static string PBLeft(string str, int len) => str.PBLeft(len);

        public static string PBMid(string str, int from) => str.PBMid(from);

        public static string PBTrim(string str) => str.PBTrim();

        /// <summary>
        /// Server addresses and arguments may come encrypted (hidden). Their format is not part of
        /// this code, so the text is returned unchanged; callers then treat it as plain.
        /// </summary>
        public static string TryKrcDecript(string text) => text;

        /// <summary> Each line through <see cref="TryKrcDecript" />. </summary>
        public static string TryAllLineKrcDecript(string text) => text;

        #endregion
    }
}
