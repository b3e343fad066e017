/*
 * Provides static helpers for a WPF loader: it installs or reuses the application's main window,
 * reads startup switches from command-line arguments, and reads and writes simple XML settings
 * files. Settings live as elements under a configuration root, each key's text held in a value
 * attribute; CreateDocument prepares that root before GetXmlString or WriteXmlString are used.
 * DeleteOldFolders stamps the current client and VisLoader folders with a usage file, then removes
 * older client, VisLoader and CommunicationCore folders beyond fixed keep counts. A folder is
 * deleted only after its marker assembly could be removed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using SyviRo.Loader.CommunicationCore;
using SyviRo.Loader.CommunicationCore.Tcp.Shared;
using SyviRo.Loader.CommunicationCore.Utils;
using Xml = System.Xml;

namespace SyviRo.Loader.Visual
{
    /// <summary>
    /// Sets up or reuses the main window, which must be a TaltatiaWindowControl, and hands it back as
    /// the main content host.
    /// </summary>
    public static class ClientHelperVisual
    {
        /// <summary>
        /// When a new window is needed it replaces the current main window; otherwise the existing
        /// one is reused and only its content is swapped. A null content leaves the window's
        /// current content in place.
        /// </summary>
        public static IMainContent GetMainContent(bool isWeb, FrameworkElement content, bool isTerminal = false, bool isMinToTray = false)
        {
            if (System.Windows.Application.Current.MainWindow == null || !(System.Windows.Application.Current.MainWindow is TaltatiaWindowControl))
            {
                var formerWindow = System.Windows.Application.Current.MainWindow;
                var taltatiaWindow = new TaltatiaWindowControl(isWeb: false, ClientHelper.GetLocalUserFolderPath(true), windowName: ClientHelper.MainWindowSettingsName, isTabBarVisible: false, isTerminal: isTerminal);
                if (content != null)
                    taltatiaWindow.Content = content;
                if (isMinToTray)
                    taltatiaWindow.Hide();
                else
                    taltatiaWindow.Show();
                // The new window becomes MainWindow before the old one closes, so under WPF's
                // OnMainWindowClose shutdown mode closing the former window does not end the
                // application.
                System.Windows.Application.Current.MainWindow = taltatiaWindow;
                formerWindow?.Close();
                return taltatiaWindow;
            }
            else
            {
                // This branch is reached only when MainWindow is already a TaltatiaWindowControl, so
                // the cast cannot yield null here.
                var taltatiaWindow = System.Windows.Application.Current.MainWindow as TaltatiaWindowControl;
                if (content != null)
                    taltatiaWindow.Content = content;
                return taltatiaWindow;
            }
        }

        /// <summary>
        /// True when any argument contains the exact, case-sensitive text "#SKIN=SkinTerminal;" or
        /// is just "t" in any case, e.g. "T".
        /// </summary>
        public static bool IsTerminal(string[] args)
        {
            return AnyArgumentMatches(args, arg => arg.Contains("#SKIN=SkinTerminal;", StringComparison.Ordinal) || string.Equals(arg, "t", StringComparison.OrdinalIgnoreCase));
        }
        public static bool IsMinToTray(string[] args)
        {
            return AnyArgumentMatches(args, arg => arg.Contains("#TRAY;", StringComparison.Ordinal));
        }

        /// <summary>
        /// Only checks that some argument contains "#SA="; the address itself is not read here.
        /// </summary>
        public static bool IsSAAddress(string[] args)
        {
            return AnyArgumentMatches(args, arg => arg.Contains("#SA=", StringComparison.Ordinal));
        }

        /// <summary>
        /// The first argument containing "#SKIN" wins, so "#SKIN=SkinTerminal;" would be picked
        /// before any later skin argument. A null directive value turns into an empty string.
        /// </summary>
        public static string GetSkinName(string[] args)
        {
            return FindArgumentDirectiveValue(args, arg => arg.Contains("#SKIN", StringComparison.Ordinal), arg => ClientHelper.GetDirective(arg, "SKIN", StringComparison.Ordinal));
        }

        /// <summary>
        /// No matching argument, or an empty value, gives IntPtr.Zero. Otherwise the text goes
        /// through Convert.ToInt32, so non-numeric text throws FormatException and values outside
        /// the int range throw OverflowException; the int is then widened to IntPtr.
        /// </summary>
        public static IntPtr GetRemoteHandler(string[] args)
        {
            string remoteHandlerStr = FindArgumentDirectiveValue(args, arg => arg.Contains("#REMOTE_HANDLE", StringComparison.Ordinal), arg => ClientHelper.GetDirective(arg, "REMOTE_HANDLE", StringComparison.Ordinal));
            if (string.IsNullOrEmpty(remoteHandlerStr))
            {
                return IntPtr.Zero;
            }

            return Convert.ToInt32(remoteHandlerStr);
        }

        public static string GetColorScheme(string[] args)
        {
            return FindArgumentDirectiveValue(args, arg => arg.Contains("#COLORSCHEME", StringComparison.Ordinal), arg => ClientHelper.GetDirective(arg, "COLORSCHEME", StringComparison.Ordinal));
        }

        /// <summary>
        /// A null argument array or predicate gives false. Null or empty entries are skipped, so
        /// the predicate never sees them.
        /// </summary>
        private static bool AnyArgumentMatches(string[] args, Func<string, bool> matchesArgument)
        {
            if (args == null || matchesArgument == null)
            {
                return false;
            }

            foreach (string arg in args)
            {
                if (!string.IsNullOrEmpty(arg) && matchesArgument(arg))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the value taken from the first argument the matcher accepts, never null. A null
        /// array or delegate, or no matching argument, yields string.Empty.
        /// </summary>
        private static string FindArgumentDirectiveValue(string[] args, Func<string, bool> matchesDirective, Func<string, string> getValue)
        {
            if (args == null || matchesDirective == null || getValue == null)
            {
                return string.Empty;
            }

            foreach (string arg in args)
            {
                if (!string.IsNullOrEmpty(arg) && matchesDirective(arg))
                {
                    return getValue(arg) ?? string.Empty;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Looks up configuration/section/key anywhere in the document and returns its value
        /// attribute, e.g. section "Window" and key "Left" read
        /// &lt;configuration&gt;&lt;Window&gt;&lt;Left
        /// value="10"/&gt;&lt;/Window&gt;&lt;/configuration&gt; as "10". A missing element or
        /// attribute returns defValue.
        /// </summary>
        public static string GetXmlString(Xml.XmlDocument winSettings, string section, string key, string defValue)
        {
            Xml.XmlNode node = winSettings.SelectSingleNode(string.Format("//configuration/{0}/{1}", section, key));
            if (node == null)
                return defValue;

            Xml.XmlAttribute attr = node.Attributes["value"];
            if (attr == null)
                return defValue;

            return attr.Value;
        }
        /// <summary>
        /// Returns a document that always has a configuration element, whether the file was loaded,
        /// copied from the common folder or started fresh. Nothing is saved here.
        /// </summary>
        public static Xml.XmlDocument CreateDocument(string filePath)
        {
            Xml.XmlDocument winSettings = new Xml.XmlDocument();
            if (!File.Exists(filePath))
            {
                // last user copmuter settings files may be copied from common folder if any
                string fileName = Path.GetFileName(filePath);
                string commonFilePath = Path.Combine(ClientHelper.GetCommonFolderPath(), fileName);
                if (File.Exists(commonFilePath))
                {
                    try
                    {
                        // overwrite: false keeps an existing file intact. A failed copy or load is
                        // reported through Fail and does not propagate, and the method goes on to
                        // add the configuration element.
                        File.Copy(commonFilePath, filePath, overwrite: false);
                        winSettings.Load(filePath);
                    }
                    catch (Exception ex)
                    {
                        TaltatiaTcpShared.Fail("ClientHelperVisual.CreateDocument copy/load failed for '{0}': {1}", filePath, ex);
                    }
                }
                else
                {
                    // With no file and no common copy, the document starts with only a UTF-8
                    // declaration. The configuration element added below then becomes its root.
                    Xml.XmlNode declaration = winSettings.CreateXmlDeclaration("1.0", "UTF-8", null);
                    winSettings.AppendChild(declaration);
                }
            }
            else
            {
                winSettings.Load(filePath);
            }

            Xml.XmlNode node = winSettings.SelectSingleNode("//configuration");
            if (node == null)
            {
                node = winSettings.CreateElement("configuration");
                winSettings.AppendChild(node);
            }
            return winSettings;
        }
        /// <summary>
        /// Creates the configuration, section and key elements in that order wherever they are
        /// missing, then sets the value attribute. Repeated calls with the same section and key
        /// update one element rather than adding duplicates.
        /// </summary>
        public static void WriteXmlString(ref Xml.XmlDocument doc, string section, string key, string value)
        {
            Xml.XmlNode node = doc.SelectSingleNode("//configuration");
            if (node == null)
            {
                node = doc.CreateElement("configuration");
                doc.AppendChild(node);
            }

            Xml.XmlNode sectionNode = doc.SelectSingleNode(string.Format("//configuration/{0}", section));
            if (sectionNode == null)
            {
                sectionNode = doc.CreateElement(section);
                node.AppendChild(sectionNode);
            }

            Xml.XmlElement parameter = doc.SelectSingleNode(string.Format("//configuration/{0}/{1}", section, key)) as Xml.XmlElement;
            if (parameter == null)
            {
                parameter = doc.CreateElement(key);
                sectionNode.AppendChild(parameter);
            }

            Xml.XmlAttribute attr = parameter.Attributes["value"];
            if (attr == null)  // crete attribute
                parameter.SetAttribute("value", value);
            else  // set attribute's value
                attr.Value = value;
        }

        /// <summary>
        /// Each cleanup group keeps this many folders: client version, Stimulsoft and DevExpress
        /// folders are counted separately.
        /// </summary>
        [TaltatiaStaticConstantOK]
        public static int NumberOfClientFolders = 2;
        [TaltatiaStaticConstantOK]
        public static int NumberOfLoaderFolders = 5;
        /// <summary>
        /// CommunicationCore folders keep the newest this many versions plus the oldest one.
        /// </summary>
        [TaltatiaStaticConstantOK]
        public static int NumberOfCommCoreFolders = 5;
        /// <summary>
        /// Runs three stages in order: client, VisLoader, CommunicationCore. Any exception,
        /// including one from Directory.Delete, is reported through Fail and skips every remaining
        /// stage.
        /// </summary>
        public static void DeleteOldFolders(LoaderCommData dataFromClient, LoaderCommData dataFromServer, string userFolderPathClient, string clientVersionDir, List<string> clientFolders)
        {
            try
            {
                string userFolderClient = Path.Combine(userFolderPathClient, "Client");

                WriteUsageMarker(clientVersionDir);
                DeleteFoldersByControlAssembly(
                    GetClientFoldersToDelete(clientFolders, userFolderClient, clientVersionDir, NumberOfClientFolders),
                    "SyviRo.Presentation.Core.dll");

                string userFolderVisLoader = Path.Combine(userFolderPathClient, "VisLoader");
                // The first entry of VersionVisLoader names the current VisLoader folder. The
                // folder is created if needed so the usage marker can be written.
                string v7VisLoaderFolder = dataFromServer.ClientInfo.VersionVisLoader[0];
                string loaderVersionDir = Path.Combine(userFolderVisLoader, v7VisLoaderFolder);
                if (!Directory.Exists(loaderVersionDir))
                    Directory.CreateDirectory(loaderVersionDir);
                WriteUsageMarker(loaderVersionDir);
                DeleteFoldersByControlAssembly(
                    TrimFoldersToDelete(
                        Directory.GetDirectories(userFolderVisLoader),
                        visFolder => !visFolder.Equals(loaderVersionDir, StringComparison.OrdinalIgnoreCase),
                        NumberOfLoaderFolders),
                    "SyviRo.Loader.Visual.dll");

                // Only subfolders whose names parse as System.Version take part; the list is
                // sorted from lowest to highest version.
                var cmVersionPaths = Directory.GetDirectories(ClientHelper.GetCommunicationBinaryRootFolderPath())
                    .Select(strDirNameToVersion)
                    .Where(dv => dv != null)
                    .OrderBy(v => v)
                    .ToList();

                // Take(count - NumberOfCommCoreFolders) then Skip(1) deletes everything except the
                // lowest version and the five highest. With eight versions 1.0 to 8.0, Take(3)
                // gives 1.0, 2.0, 3.0, and Skip(1) leaves 2.0 and 3.0 to delete. With five or
                // fewer, nothing is deleted.
                DeleteFoldersByControlAssembly(
                    cmVersionPaths
                        .Take(cmVersionPaths.Count - NumberOfCommCoreFolders)
                        .Skip(1)
                        .Select(v => Path.Combine(ClientHelper.GetCommunicationBinaryRootFolderPath(), v.ToString())),
                    "SyviRo.Loader.CommunicationCore.dll");
            }
            catch (Exception ex)
            {
                TaltatiaTcpShared.Fail("ClientHelperVisual.DeleteOldFolders failed: {0}", ex);
            }
        }

        /// <summary>
        /// Overwrites LastUsage.txt with the current local time to the millisecond, as UTF-8.
        /// </summary>
        private static void WriteUsageMarker(string folderPath)
        {
            File.WriteAllText(Path.Combine(folderPath, "LastUsage.txt"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), System.Text.Encoding.UTF8);
        }

        /// <summary>
        /// Builds full paths under the Client folder and trims three groups independently. Version
        /// folders start with a digit and exclude the current version folder (compared ignoring
        /// case). Stimulsoft and DevExpress folders are matched by name prefix, with no such
        /// exclusion. For example, five digit-named folders other than the current one, with
        /// keepCount 2, give three deletions.
        /// </summary>
        private static List<string> GetClientFoldersToDelete(IEnumerable<string> clientFolders, string userFolderClient, string clientVersionDir, int keepCount)
        {
            var allClientFolders = clientFolders?.Select(clientFolder => Path.Combine(userFolderClient, clientFolder)).ToList() ?? new List<string>();
            var versionFoldersToDelete = TrimFoldersToDelete(
                allClientFolders,
                clientFolder => !clientFolder.Equals(clientVersionDir, StringComparison.OrdinalIgnoreCase) && LastDirectoryStartsWithDigit(clientFolder),
                keepCount);
            var stimulsoftFoldersToDelete = TrimFoldersToDelete(
                allClientFolders,
                clientFolder => Path.GetFileName(clientFolder).StartsWith("Stimulsoft", StringComparison.OrdinalIgnoreCase),
                keepCount);
            var devExpressFoldersToDelete = TrimFoldersToDelete(
                allClientFolders,
                clientFolder => Path.GetFileName(clientFolder).StartsWith("DevExpress", StringComparison.OrdinalIgnoreCase),
                keepCount);

            return versionFoldersToDelete.Concat(stimulsoftFoldersToDelete).Concat(devExpressFoldersToDelete).ToList();
        }

        /// <summary>
        /// Keeps the matching folders that sort last by ClientHelper.GetLastUsage and returns the
        /// rest. Seven matches with keepCount 5 return the first two in that order; keepCount or
        /// fewer matches return an empty list. A null folder list gives an empty list.
        /// </summary>
        private static List<string> TrimFoldersToDelete(IEnumerable<string> folders, Func<string, bool> predicate, int keepCount)
        {
            var ordered = folders?.Where(folder => predicate(folder)).OrderBy(ClientHelper.GetLastUsage).ToList() ?? new List<string>();
            int toDeleteCount = Math.Max(0, ordered.Count - keepCount);
            return ordered.Take(toDeleteCount).ToList();
        }

        /// <summary>
        /// The control assembly is deleted before its folder. If that delete fails, for example
        /// because the file is in use, the error is reported and the folder is left alone. A folder
        /// that never had the assembly is deleted outright.
        /// </summary>
        private static void DeleteFoldersByControlAssembly(IEnumerable<string> folders, string controlAssemblyName)
        {
            foreach (string folder in folders ?? Enumerable.Empty<string>())
            {
                if (!Directory.Exists(folder))
                    continue;

                string controlPath = Path.Combine(folder, controlAssemblyName);

                if (File.Exists(controlPath))
                {
                    try
                    {
                        File.Delete(controlPath);
                    }
                    catch (Exception ex)
                    {
                        TaltatiaTcpShared.Fail("ClientHelperVisual.DeleteOldFolders failed to delete '{0}': {1}", controlPath, ex);
                    }
                }

                if (!File.Exists(controlPath))
                    Directory.Delete(folder, recursive: true);
            }
        }

        /// <summary>
        /// Trailing separators are trimmed first, so "...\Client\7.3\" still yields "7.3" and
        /// returns true, while "...\Client\DevExpress" returns false.
        /// </summary>
        private static bool LastDirectoryStartsWithDigit(string clientFolder)
        {
            string lastFolderName = clientFolder.TrimEnd(Path.DirectorySeparatorChar).Split(Path.DirectorySeparatorChar).Last();
            if (string.IsNullOrEmpty(lastFolderName))
                return false;

            return char.IsDigit(lastFolderName[0]);
        }

        /// <summary>
        /// Parses the last path segment, e.g. "...\3.2.1" becomes 3.2.1. Names that
        /// Version.TryParse rejects, such as "temp" or a bare "7", return null and are filtered out
        /// by the caller.
        /// </summary>
        private static Version strDirNameToVersion(string dirName)
        {
            dirName = dirName.Substring(dirName.LastIndexOf(Path.DirectorySeparatorChar) + 1);
            Version.TryParse(dirName, out var version);
            return version;
        }
    }
 
}
