/*
 * Builds the list of known application servers from a loader XML file. The constructor reads the
 * file through LoadLoaderXmlWithRetry, which retries failed reads and parses. fillAppServers then
 * turns each child element of every AppServerList into a ServerAddress carrying that list's alias
 * and default flag. GetServerAddresses and ServerAddress.GetServer/GetDefaultServers later select
 * entries from AppServers, which is exposed as the live list, so all callers share the same
 * instances.
 */
using System.Xml;

namespace SyviRo.Loader.CommunicationCore.LoaderCore
{
    /// <summary>
    /// Represents a set of AppServers.
    /// </summary>
    public class TaltatiaClientConnectionsConfiguration
    {
        /// <summary>
        /// Returns the live list, not a copy, so changes made through it affect every later lookup.
        /// </summary>
        public List<ServerAddress> AppServers { get { return appServers; } }
        private List<ServerAddress> appServers = new List<ServerAddress>();

        /// <summary>
        /// Loads AppServerList from specified xml file.
        /// </summary>
        /// <param name="loaderXmlPath"></param>
        public TaltatiaClientConnectionsConfiguration(string loaderXmlPath)
        {
            // A missing file leaves AppServers empty and throws nothing. Any failure while reading
            // or parsing an existing file is rethrown as an ApplicationException naming the path.
            if (File.Exists(loaderXmlPath))
            {
                try
                {
                    System.Xml.XmlDocument doc = LoadLoaderXmlWithRetry(loaderXmlPath);

                    fillAppServers(doc);
                }
                catch (Exception e)
                {
                    throw new ApplicationException(string.Format("Incorrect xml syntax of file {0} with exception \r\n{1}", loaderXmlPath, e.ToString()), e);
                }
            }
        }

        private static XmlDocument LoadLoaderXmlWithRetry(string loaderXmlPath)
        {
            Exception lastError = null;

            // Five attempts. A retryable failure on attempts 0 to 3 sleeps 100, 200, 300 and then
            // 400 ms, about one second in total. On the fifth attempt the filter is false, so its
            // exception propagates as is, as does a non-retryable one on any attempt.
            for (int attempt = 0; attempt < 5; attempt++)
            {
                try
                {
                    XmlDocument doc = new XmlDocument();
                    // Sharing read, write and delete lets the file open while another process
                    // holds it for writing or deleting.
                    using (FileStream stream = File.Open(
                        loaderXmlPath,
                        FileMode.Open,
                        FileAccess.Read,
                        FileShare.Read | FileShare.Write | FileShare.Delete))
                    {
                        doc.Load(stream);
                        return doc;
                    }
                }
                catch (Exception ex) when (attempt < 4 && IsRetryableLoaderXmlReadException(ex))
                {
                    lastError = ex;
                    Thread.Sleep(100 * (attempt + 1));
                }
            }

            throw lastError ?? new FileNotFoundException("Loader.xml was not found.", loaderXmlPath);
        }

        private static bool IsRetryableLoaderXmlReadException(Exception ex)
        {
            // XmlException is retried along with I/O and access errors, so a document that fails
            // to parse, for instance one read while partly written, is read again.
            return ex is IOException ||
                ex is UnauthorizedAccessException ||
                ex is XmlException;
        }

        private void fillAppServers(XmlDocument appConfigDocument)
        {
            if (appConfigDocument == null)
            {
                return;
            }

            // Finds AppServerList elements that are direct children of a configuration element
            // anywhere in the document; no match leaves the list empty.
            System.Xml.XmlNodeList appServerNodes = appConfigDocument.SelectNodes("//configuration/AppServerList");

            if (appServerNodes == null || appServerNodes.Count == 0)
            {
                return;
            }

            // <AppServerList>
            foreach (XmlElement config in appServerNodes.OfType<XmlElement>())
            {
                string alias = config.GetAttribute("alias") ?? "noname";
                // GetAttribute returns an empty string for a missing attribute, so the flag is
                // true only when the attribute reads "true" in any letter case.
                bool isdefault = (config.GetAttribute("default") ?? "false").Equals("true", StringComparison.OrdinalIgnoreCase);

                System.Xml.XmlNodeList serverNodes = config.ChildNodes;

                if (serverNodes != null)
                {
                    // <AppServer>
                    foreach (XmlElement appServer in serverNodes.OfType<XmlElement>())
                    {
                        // Each child element becomes one entry, whatever its name. An exception
                        // for one element is swallowed, and only that element is skipped.
                        try
                        {
                            string uri = appServer.GetAttribute("uri");
                            // An http or https uri that parses as absolute gives a URI-only entry
                            // and skips host and port; otherwise, including a malformed uri, the
                            // element is read as host and port.
                            if (!string.IsNullOrEmpty(uri))
                            {
                                if (uri.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                                    uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                                {
                                    if (Uri.TryCreate(uri, UriKind.Absolute, out var u))
                                    {
                                        var appServerAddress = new ServerAddress() { Host = string.Empty, Port = 0, Uri = u, Alias = alias, IsDefault = isdefault };
                                        appServers.Add(appServerAddress);
                                        continue;
                                    }
                                }
                            }

                            // A missing or non-numeric port becomes 0 and then DefaultPort below,
                            // e.g. host="" port="abc" gives localhost:4466; a negative port is
                            // replaced the same way.
                            if (!int.TryParse(appServer.GetAttribute("port"), out int port))
                            {
                                port = 0;
                            }

                            ServerAddress a = new ServerAddress()
                            {
                                Host = appServer.GetAttribute("host"),
                                Port = port,
                                Alias = alias,
                                IsDefault = isdefault,
                            };

                            if (string.IsNullOrEmpty(a.Host))
                            {
                                a.Host = ServerAddress.DefaultHost;
                            }
                            if (a.Port <= 0)
                            {
                                a.Port = ServerAddress.DefaultPort;
                            }
                            appServers.Add(a);
                        }
                        catch
                        {
                        }
                    }

                    // </AppServer>
                }
            }
            // </AppServerList>
        }

        /// <summary>
        /// Returns servers addresses
        /// </summary>
        /// <param name="appServerInfo"></param>
        /// <returns></returns>
        public IReadOnlyList<ServerAddress> GetServerAddresses(AppServerInfo appServerInfo)
        {
            // Returns a new list of the configuration's own instances, empty when no alias
            // matches.
            List<ServerAddress> res = new List<ServerAddress>();

            foreach (ServerAddress sa in appServers)
            {
                if (sa.Alias == appServerInfo.Alias)
                {
                    res.Add(sa);
                    continue;
                }
            }
            return res;
        }
    }
}
