/*
 * Reads the AppServer menu from Loader.xml, shows it in a modal picker and turns the user's choice
 * into a settings string. TryOpenServerSelection asks LoaderStoragePaths for an existing file
 * under the user folder and, if there is none, falls back to Loader.xml in the common folder. Each
 * matching AppServer element becomes an AppServerInfo, with its Firm elements as FirmInfo, and the
 * list goes to ServerSelectionWindow. A missing file or an empty match gives an empty string, and
 * a dismissed dialog shuts the application down.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Windows;
using SyviRo.Loader.Win.Utils;

namespace SyviRo.Loader.Win.ServerSelection
{
    /// <summary>
    /// Wraps one AppServer element: its alias and label attributes, plus every descendant Firm
    /// element as a FirmInfo, in document order.
    /// </summary>
    public class AppServerInfo
    {
        FirmInfo[] firmInfos;
        string alias;
        string label;

        public FirmInfo[] FirmInfos { get { return firmInfos; } }
        
        
        public string Alias { get{ return alias; } }
        public string Label { get{ return label; } }

        public AppServerInfo(XmlElement el)
        {
            alias=el.GetAttribute("alias") ?? "noname";
            label = el.GetAttribute("label") ?? Resource.notSpecified;

            XmlNodeList nodeList = el.GetElementsByTagName("Firm");
            List<FirmInfo> infos = new List<FirmInfo>();
            if (nodeList != null && nodeList.Count > 0)
            {
                foreach (XmlElement firmEl in nodeList)
                {
                    infos.Add(new FirmInfo(firmEl));
                }
            }
            firmInfos = infos.ToArray();
        }
    }
    public class FirmInfo
    {
        string label;
        string id;

        public string Label { get { return label; } }
        public string Id { get { return id; } }

        public FirmInfo(XmlElement el)
        {
            label = el.GetAttribute("label") ?? Resource.noLabel;
            id = el.GetAttribute("id") ?? Resource.noId;
        }
    }

    public class ServerSelection
    {
        public string TryOpenServerSelection(string appServerFilter, out bool wasShutDown)
        {
            wasShutDown=false;
            string result = string.Empty;
            var loaderXmlPath = LoaderStoragePaths.ResolveExistingLoaderXmlPath(UserFolderPath);
            if (string.IsNullOrWhiteSpace(loaderXmlPath))
            {
                loaderXmlPath = Path.Combine(CommonFolderPath, "Loader.xml");
            }

            if (File.Exists(loaderXmlPath))
            {
                XmlDocument xmlDoc = LoaderStoragePaths.LoadLoaderXmlWithRetry(loaderXmlPath);

                List<AppServerInfo> appServerInfos = new List<AppServerInfo>();
                XmlNodeList nodes;

                // With a filter, only AppServer elements whose filter attribute equals it are
                // taken. Apostrophes are removed first so the value stays inside the quoted XPath
                // literal; for example, o'k matches filter="ok".
                nodes =String.IsNullOrEmpty(appServerFilter)? 
                    xmlDoc.SelectNodes("//configuration/Menu/AppServer"):
                    xmlDoc.SelectNodes("//configuration/Menu/AppServer[@filter='" + appServerFilter.Replace("'","") + "']");

                if (nodes != null && nodes.Count > 0)
                {
                    foreach (XmlElement el in nodes)
                    {
                        appServerInfos.Add(new AppServerInfo(el));
                    }
                }
                if (appServerInfos.Count > 0)
                {
                    ServerSelectionWindow serverSelectionWindow = new ServerSelectionWindow();
                    serverSelectionWindow.Initialize(appServerInfos);
                    // Initialize shows the window modally, so by this point the user has already
                    // closed it.
                    if (serverSelectionWindow.DialogResult == true)
                    {
                        ConnectServerItem? selectedServerItem = serverSelectionWindow.SelectedItem;
                        if (selectedServerItem != null)
                        {
                            if (selectedServerItem.FirmInfo != null)
                            {
                                // A firm row puts the firm id before the server alias. For
                                // example, firm 12 on server main gives "#F=!12;#SA=main;", while
                                // a server row gives only "#SA=main;".
                                result = "#F=!" + selectedServerItem.FirmInfo.Id + ";";
                            }
                            result += "#SA=" + selectedServerItem.AppServerInfo.Alias + ";";
                        }
                    }
                    else
                    {
                        // Closing without confirming ends the application, and wasShutDown reports
                        // this to the caller.
                        wasShutDown=true;
                        System.Windows.Application.Current.Shutdown();
                    }
                }
            }
            return result;
        }
        public static string UserFolderPath 
        { 
            get
            {
                return LoaderStoragePaths.GetLocalUserFolderPath();
            }
        }
        public static string CommonFolderPath 
        { 
            get
            {
                return LoaderStoragePaths.GetProgramDataFolderPath();
            }
        }
    }
}
