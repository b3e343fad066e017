/*
 * Reads the communication service's timing, limit and retry settings from one XML file under the
 * common application data folder and exposes them as read-only properties. Every load starts from
 * built-in defaults and, when asked, writes those defaults to a new file if none exists. It then
 * overrides each property whose value is found on the selected XML element and passes its range
 * check. Values may be given as attributes or child elements under several accepted names, with
 * intervals in seconds or milliseconds. Current loads the default file once, lazily, and keeps
 * that result, while Load builds a new instance on each call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security;
using System.Text;
using System.Xml;

namespace SyviRo.Loader.CommunicationCore.Utils
{
    public sealed class CommunicationServiceConfig
    {
        private const string ConfigFolderName = "CommunicationService";
        private const string ConfigFileName = "CommunicationService.xml";
        /// <summary>
        /// The XPaths are absolute from the document root. The ServiceJob ones match only when the
        /// root is ServiceJobList, and Settings only when the root is CommunicationServiceConfig,
        /// as in the file this class writes.
        /// </summary>
        private const string DefaultServiceJobXPath = "/ServiceJobList/ServiceJob[@default='true']";
        private const string FirstServiceJobXPath = "/ServiceJobList/ServiceJob";
        private const string SettingsXPath = "/CommunicationServiceConfig/Settings";

        /// <summary>
        /// ExecutionAndPublication makes concurrent first readers of Current wait for a single
        /// LoadCore run. Lazy also caches an exception thrown by its factory and rethrows it on
        /// later accesses.
        /// </summary>
        [TaltatiaStaticConstantOK]
        private static readonly Lazy<CommunicationServiceConfig> currentConfig = new Lazy<CommunicationServiceConfig>(LoadCore, System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);

        /// <summary>
        /// Instances come only from CreateDefaultConfig, and the private setters fix the values
        /// once a load has returned.
        /// </summary>
        private CommunicationServiceConfig()
        {
        }

        /// <summary>
        /// The file is read on first access only, so later edits to it are seen only through an
        /// explicit Load.
        /// </summary>
        public static CommunicationServiceConfig Current
        {
            get
            {
                return currentConfig.Value;
            }
        }

        /// <summary>
        /// Passes false so that reading the path never creates folders; the folder is made only
        /// when a default file is written.
        /// </summary>
        public static string ConfigFilePath
        {
            get
            {
                return Path.Combine(GetConfigRootPath(false), ConfigFileName);
            }
        }

        public TimeSpan BackgroundPollInterval { get; private set; }

        public TimeSpan ProxyBackgroundPollInterval { get; private set; }

        public TimeSpan HeartbeatInterval { get; private set; }

        public TimeSpan SessionTimeout { get; private set; }

        public TimeSpan CleanupInterval { get; private set; }

        public TimeSpan AggressiveCleanupCooldown { get; private set; }

        /// <summary>
        /// This is the only integer setting that accepts 0 when read from the file; the others need
        /// at least 1.
        /// </summary>
        public int DiskFreeThresholdGb { get; private set; }

        public int RetentionDays { get; private set; }

        public int MaxServerCount { get; private set; }

        public int MaxLoaderVersionsPerRuntime { get; private set; }

        public int AggressiveMaxServerCount { get; private set; }

        public int LocalhostConnectRetryCount { get; private set; }

        public TimeSpan LocalhostConnectRetryDelay { get; private set; }

        public int TransientServerConnectRetryCount { get; private set; }

        public TimeSpan TransientServerConnectRetryDelay { get; private set; }

        public string ShareToFolder { get; private set; }

        /// <summary>
        /// Unlike the string overload, this first writes a default file to the standard location if
        /// it is missing.
        /// </summary>
        public static CommunicationServiceConfig Load()
        {
            return LoadCore(ConfigFilePath, true);
        }

        public static CommunicationServiceConfig Load(string configFilePath)
        {
            // Tum se nevytvari nikde default config file na disku.
            return LoadCore(configFilePath, false);
        }

        /// <summary>
        /// Lets callers create the default file without loading any values.
        /// </summary>
        public static bool TryEnsureDefaultConfigFileExists()
        {
            return TryEnsureDefaultConfigFileExists(ConfigFilePath);
        }

        public static bool TryEnsureDefaultConfigFileExists(string configFilePath)
        {
            return TryEnsureDefaultConfigFileExists(configFilePath, CreateDefaultConfig());
        }

        /// <summary>
        /// Produces the same text that a newly created config file receives.
        /// </summary>
        public static string CreateDefaultConfigXml()
        {
            return CreateDefaultConfigXml(CreateDefaultConfig());
        }

        /// <summary>
        /// Parameterless so it can serve as the Lazy value factory for Current.
        /// </summary>
        private static CommunicationServiceConfig LoadCore()
        {
            return Load();
        }

        private static CommunicationServiceConfig LoadCore(string configFilePath, bool ensureDefaultConfigFile)
        {
            // Pokud soubor neexistuje nebo chybi nektere hodnoty, zustanou viditelne defaulty.
            CommunicationServiceConfig config = CreateDefaultConfig();

            // Writes the file before reading it, from the still untouched defaults, so the first
            // run leaves a file on disk that reads back to the same values.
            if (ensureDefaultConfigFile)
            {
                TryEnsureDefaultConfigFileExists(configFilePath, config);
            }

            // Null only when the path is blank, the file is missing or it fails to parse; the
            // defaults are returned unchanged then.
            XmlElement configElement = LoadConfigElement(configFilePath);
            if (configElement == null)
            {
                return config;
            }

            // Each setting falls back to its own current value, so one bad entry leaves the others
            // unaffected. Both poll intervals also accept jobInterval, which is read as
            // milliseconds.
            config.BackgroundPollInterval = ReadInterval(configElement, config.BackgroundPollInterval, new[] { "BackgroundPollIntervalSeconds" }, new[] { "BackgroundPollIntervalMilliseconds", "jobInterval" });
            config.ProxyBackgroundPollInterval = ReadInterval(configElement, config.ProxyBackgroundPollInterval, new[] { "ProxyBackgroundPollIntervalSeconds" }, new[] { "ProxyBackgroundPollIntervalMilliseconds", "jobInterval" });
            config.HeartbeatInterval = ReadInterval(configElement, config.HeartbeatInterval, new[] { "HeartbeatIntervalSeconds" }, new[] { "HeartbeatIntervalMilliseconds" });
            config.SessionTimeout = ReadInterval(configElement, config.SessionTimeout, new[] { "SessionTimeoutSeconds" }, new[] { "SessionTimeoutMilliseconds" });
            config.CleanupInterval = ReadInterval(configElement, config.CleanupInterval, new[] { "CleanupIntervalSeconds" }, new[] { "CleanupIntervalMilliseconds" });
            config.AggressiveCleanupCooldown = ReadInterval(configElement, config.AggressiveCleanupCooldown, new[] { "AggressiveCleanupCooldownSeconds" }, new[] { "AggressiveCleanupCooldownMilliseconds" });
            // The minimum is 0 here but 1 for the rest. A value that parses but is below its
            // minimum keeps the default.
            config.DiskFreeThresholdGb = ReadPositiveInt32(configElement, config.DiskFreeThresholdGb, 0, "DiskFreeThresholdGb");
            config.RetentionDays = ReadPositiveInt32(configElement, config.RetentionDays, 1, "RetentionDays");
            config.MaxServerCount = ReadPositiveInt32(configElement, config.MaxServerCount, 1, "MaxServerCount");
            // Example: MaxLoaderVersionsPerRuntime="0" with loaderFoldersCount="3" keeps the
            // default 2, because the first name that parses wins and its value then fails the
            // check. The alias is used only when the first name is absent or not an integer.
            config.MaxLoaderVersionsPerRuntime = ReadPositiveInt32(configElement, config.MaxLoaderVersionsPerRuntime, 1, "MaxLoaderVersionsPerRuntime", "loaderFoldersCount");
            config.AggressiveMaxServerCount = ReadPositiveInt32(configElement, config.AggressiveMaxServerCount, 1, "AggressiveMaxServerCount");
            config.LocalhostConnectRetryCount = ReadPositiveInt32(configElement, config.LocalhostConnectRetryCount, 1, "LocalhostConnectRetryCount");
            config.LocalhostConnectRetryDelay = ReadInterval(configElement, config.LocalhostConnectRetryDelay, new[] { "LocalhostConnectRetryDelaySeconds" }, new[] { "LocalhostConnectRetryDelayMilliseconds" });
            config.TransientServerConnectRetryCount = ReadPositiveInt32(configElement, config.TransientServerConnectRetryCount, 1, "TransientServerConnectRetryCount");
            config.TransientServerConnectRetryDelay = ReadInterval(configElement, config.TransientServerConnectRetryDelay, new[] { "TransientServerConnectRetryDelaySeconds" }, new[] { "TransientServerConnectRetryDelayMilliseconds" });
            // ReadString stops at the first matching name even if its text is empty, and returns
            // null only when no name matches, which becomes an empty string here.
            config.ShareToFolder = ReadString(configElement, "ShareToFolder", "shareToFolder") ?? string.Empty;

            return config;
        }

        /// <summary>
        /// These values serve both as the fallback for every setting and as the content of a newly
        /// written file.
        /// </summary>
        private static CommunicationServiceConfig CreateDefaultConfig()
        {
            return new CommunicationServiceConfig
            {
                BackgroundPollInterval = TimeSpan.FromMinutes(20),
                ProxyBackgroundPollInterval = TimeSpan.FromMinutes(10),
                HeartbeatInterval = TimeSpan.FromSeconds(30),
                SessionTimeout = TimeSpan.FromMinutes(5),
                CleanupInterval = TimeSpan.FromMinutes(1),
                AggressiveCleanupCooldown = TimeSpan.FromHours(6),
                DiskFreeThresholdGb = 1,
                RetentionDays = 30,
                MaxServerCount = 5,
                MaxLoaderVersionsPerRuntime = 2,
                AggressiveMaxServerCount = 2,
                LocalhostConnectRetryCount = 8,
                LocalhostConnectRetryDelay = TimeSpan.FromMilliseconds(750),
                TransientServerConnectRetryCount = 2,
                TransientServerConnectRetryDelay = TimeSpan.FromMilliseconds(500),
                ShareToFolder = string.Empty
            };
        }

        /// <summary>
        /// Leaves an existing file untouched. Returns true if the file exists or was written, and
        /// false for a blank path, a bare file name (its directory part is empty) or any exception.
        /// </summary>
        private static bool TryEnsureDefaultConfigFileExists(string configFilePath, CommunicationServiceConfig defaultConfig)
        {
            if (string.IsNullOrWhiteSpace(configFilePath))
            {
                return false;
            }

            try
            {
                string folderPath = Path.GetDirectoryName(configFilePath);
                if (string.IsNullOrWhiteSpace(folderPath))
                {
                    return false;
                }

                if (!Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                }

                if (File.Exists(configFilePath))
                {
                    return true;
                }

                // UTF8Encoding(false) writes no byte order mark; the text itself declares utf-8.
                File.WriteAllText(configFilePath, CreateDefaultConfigXml(defaultConfig), new UTF8Encoding(false));
                return true;
            }
            // Chyby pri zakladani config filu nesmi shodit Service, Client ani Loader.
            catch
            {
                return false;
            }
        }

        private static string GetConfigRootPath(bool ensureExists)
        {
            // CommonApplicationData is the machine-wide folder, so every user and service account
            // reads the same file.
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TALTATIA Software", "Taltatia Client", ConfigFolderName);
            if (ensureExists && !Directory.Exists(root))
            {
                Directory.CreateDirectory(root);
            }

            return root;
        }

        private static XmlElement LoadConfigElement(string configFilePath)
        {
            if (string.IsNullOrWhiteSpace(configFilePath) || !File.Exists(configFilePath))
            {
                return null;
            }

            XmlDocument document = new XmlDocument();
            // A null resolver keeps the load from fetching external DTDs or entities that the file
            // references.
            document.XmlResolver = null;
            // Chybný XML config nesmi shodit clienta ani service, jen se ticho použijí defaultní hodnoty.
            try
            {
                document.Load(configFilePath);
            }
            catch
            {
                return null;
            }

            return SelectConfigElement(document);
        }

        /// <summary>
        /// Prefers the ServiceJob marked default='true', then the first ServiceJob, then Settings,
        /// then the root itself, so a file with values directly on its root still works. The
        /// attribute match is exact, so default='True' is not picked.
        /// </summary>
        private static XmlElement SelectConfigElement(XmlDocument document)
        {
            if (document == null)
            {
                return null;
            }

            return document.SelectSingleNode(DefaultServiceJobXPath) as XmlElement
                ?? document.SelectSingleNode(FirstServiceJobXPath) as XmlElement
                ?? document.SelectSingleNode(SettingsXPath) as XmlElement
                ?? document.DocumentElement;
        }

        /// <summary>
        /// A null argument falls back to the built-in defaults. Intervals are written as whole
        /// seconds with any fraction cut off, except the two retry delays, which are written in
        /// milliseconds. Written in seconds, 750 ms would become 0, which ReadInterval rejects.
        /// </summary>
        private static string CreateDefaultConfigXml(CommunicationServiceConfig defaultConfig)
        {
            CommunicationServiceConfig values = defaultConfig ?? CreateDefaultConfig();
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            builder.AppendLine("<CommunicationServiceConfig>");
            builder.AppendLine("  <Settings>");
            AppendElement(builder, "BackgroundPollIntervalSeconds", (int)values.BackgroundPollInterval.TotalSeconds);
            AppendElement(builder, "ProxyBackgroundPollIntervalSeconds", (int)values.ProxyBackgroundPollInterval.TotalSeconds);
            AppendElement(builder, "HeartbeatIntervalSeconds", (int)values.HeartbeatInterval.TotalSeconds);
            AppendElement(builder, "SessionTimeoutSeconds", (int)values.SessionTimeout.TotalSeconds);
            AppendElement(builder, "CleanupIntervalSeconds", (int)values.CleanupInterval.TotalSeconds);
            AppendElement(builder, "AggressiveCleanupCooldownSeconds", (int)values.AggressiveCleanupCooldown.TotalSeconds);
            AppendElement(builder, "DiskFreeThresholdGb", values.DiskFreeThresholdGb);
            AppendElement(builder, "RetentionDays", values.RetentionDays);
            AppendElement(builder, "MaxServerCount", values.MaxServerCount);
            AppendElement(builder, "MaxLoaderVersionsPerRuntime", values.MaxLoaderVersionsPerRuntime);
            AppendElement(builder, "AggressiveMaxServerCount", values.AggressiveMaxServerCount);
            AppendElement(builder, "LocalhostConnectRetryCount", values.LocalhostConnectRetryCount);
            AppendElement(builder, "LocalhostConnectRetryDelayMilliseconds", (int)values.LocalhostConnectRetryDelay.TotalMilliseconds);
            AppendElement(builder, "TransientServerConnectRetryCount", values.TransientServerConnectRetryCount);
            AppendElement(builder, "TransientServerConnectRetryDelayMilliseconds", (int)values.TransientServerConnectRetryDelay.TotalMilliseconds);
            AppendElement(builder, "ShareToFolder", values.ShareToFolder);
            builder.AppendLine("  </Settings>");
            builder.AppendLine("</CommunicationServiceConfig>");
            return builder.ToString();
        }

        /// <summary>
        /// Values are formatted with the invariant culture and XML-escaped, so a ShareToFolder
        /// containing &amp; or &lt; still gives a well-formed element; a null value becomes an
        /// empty element.
        /// </summary>
        private static void AppendElement(StringBuilder builder, string elementName, object value)
        {
            if (builder == null || string.IsNullOrWhiteSpace(elementName))
            {
                return;
            }

            string escapedValue = SecurityElement.Escape(Convert.ToString(value, CultureInfo.InvariantCulture)) ?? string.Empty;
            builder.Append("    <");
            builder.Append(elementName);
            builder.Append(">");
            builder.Append(escapedValue);
            builder.Append("</");
            builder.Append(elementName);
            builder.AppendLine(">");
        }

        // Dej přednost sekundám, milisekundy pouzívej jen pokud sekundy nejsou zadany.
        private static TimeSpan ReadInterval(XmlElement configElement, TimeSpan defaultValue, string[] secondValueNames, string[] millisecondValueNames)
        {
            int secondsValue;
            // Only a positive seconds value counts; 0 or a negative one falls through to the
            // millisecond names as if absent. Example: BackgroundPollIntervalSeconds="0" with
            // jobInterval="60000" gives 60 seconds.
            if (TryReadInt32Value(configElement, secondValueNames, out secondsValue) && secondsValue > 0)
            {
                return TimeSpan.FromSeconds(secondsValue);
            }

            int millisecondsValue;
            if (TryReadInt32Value(configElement, millisecondValueNames, out millisecondsValue) && millisecondsValue > 0)
            {
                return TimeSpan.FromMilliseconds(millisecondsValue);
            }

            // Used when no value is found or none is positive: the caller's default stays.
            return defaultValue;
        }

        /// <summary>
        /// The lower bound is minimumValue, inclusive, so with 0 a zero value is accepted.
        /// </summary>
        private static int ReadPositiveInt32(XmlElement configElement, int defaultValue, int minimumValue, params string[] valueNames)
        {
            int value;
            if (TryReadInt32Value(configElement, valueNames, out value) && value >= minimumValue)
            {
                return value;
            }

            return defaultValue;
        }

        /// <summary>
        /// Tries the names in order and stops at the first one that exists and parses. A name that
        /// is present but not an integer is skipped, so a later alias can still supply the value.
        /// </summary>
        private static bool TryReadInt32Value(XmlElement configElement, IEnumerable<string> valueNames, out int value)
        {
            value = 0;
            if (configElement == null || valueNames == null)
            {
                return false;
            }

            foreach (string valueName in valueNames)
            {
                if (TryReadInt32Value(configElement, valueName, out value))
                {
                    return true;
                }
            }

            return false;
        }

        // Atribut ma prednost pred childem.
        private static bool TryReadInt32Value(XmlElement configElement, string valueName, out int value)
        {
            // NumberStyles.Integer allows surrounding whitespace and a leading sign but no group
            // separators or decimals, so "1,000" or "2.5" fails and the caller keeps its default.
            value = 0;
            string rawValue;
            return TryReadValue(configElement, valueName, out rawValue)
                && int.TryParse(rawValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);

        }

        /// <summary>
        /// Unlike the integer readers, an empty value still ends the search here.
        /// </summary>
        private static string ReadString(XmlElement configElement, params string[] valueNames)
        {
            if (configElement == null || valueNames == null)
            {
                return null;
            }

            foreach (string valueName in valueNames)
            {
                string value;
                if (TryReadValue(configElement, valueName, out value))
                {
                    return value;
                }
            }

            return null;
        }

        /// <summary>
        /// Names compare case-insensitively, so sharetofolder matches ShareToFolder. Only the
        /// element's own attributes and its direct children are searched, and a child's InnerText
        /// includes the text of any nested elements.
        /// </summary>
        private static bool TryReadValue(XmlElement configElement, string valueName, out string value)
        {
            value = null;
            if (configElement == null || string.IsNullOrWhiteSpace(valueName))
            {
                return false;
            }

            foreach (XmlAttribute attribute in configElement.Attributes)
            {
                if (string.Equals(attribute.Name, valueName, StringComparison.OrdinalIgnoreCase))
                {
                    value = attribute.Value;
                    return true;
                }
            }

            foreach (XmlNode child in configElement.ChildNodes)
            {
                XmlElement childElement = child as XmlElement;
                if (childElement != null && string.Equals(childElement.Name, valueName, StringComparison.OrdinalIgnoreCase))
                {
                    value = childElement.InnerText;
                    return true;
                }
            }

            return false;
        }

    }
}
