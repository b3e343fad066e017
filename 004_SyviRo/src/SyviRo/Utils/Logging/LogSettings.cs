/*
 * Holds the logging configuration: client and server message levels, queue use, the Before/After
 * counts and an on/off switch for each LogMessageType. It moves this configuration between three
 * forms. ReadSettings and WriteSettings load and save an XML file of
 * /configuration/logSettings/add key/value elements, and ReadSettings also copies what it loaded
 * into the Default* fields. GetData and SetData turn the same values into a directive string and
 * back, and Clone is a round trip through that string. SetAsDefault fills in built-in values. File
 * errors go to the Windows application event log instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

namespace SyviRo.Utils.Logging
{
    public class LogSettings : ICloneable
    {
        /// <summary>
        /// The current client message level is None until ReadSettings, SetData or SetAsDefault
        /// sets it. DefaultWriteLevel is assigned only by ReadSettings, from the level it has just
        /// parsed.
        /// </summary>
        public LogMessageLevel WriteLevel = LogMessageLevel.None;
        public LogMessageLevel DefaultWriteLevel = LogMessageLevel.None;
        /// <summary>
        /// The server level starts as Info. Info is also the fallback when parsing fails, and
        /// GetData leaves the value out when it is Info.
        /// </summary>
        public LogMessageLevel WriteServerLevel = LogMessageLevel.Info;
        public LogMessageLevel DefaultWriteServerLevel = LogMessageLevel.Info;
        public bool LogUseQueue = true;
        /// <summary>
        /// These counts are read from the Before and After keys in the XML file, but from the
        /// BEFORE and AFTER directives in GetData/SetData. An unparsable value becomes 0, because
        /// int.TryParse sets its out argument to 0 on failure.
        /// </summary>
        public int UpgradeDebugBeforeError = 0;
        public int UpgradeDebugAfterError = 0;
        /// <summary>
        /// Holds the switch for each message type. The dictionary is also the lock object for every
        /// rebuild and walk of it in this class. DefaultWriteType is never locked.
        /// </summary>
        public Dictionary<LogMessageType, bool> WriteType = new Dictionary<LogMessageType, bool>();
        public Dictionary<LogMessageType, bool> DefaultWriteType = new Dictionary<LogMessageType, bool>();

        /// <summary>
        /// Načte hodnotu z konfigurace nebo vrátí výchozí hodnotu, pokud klíč neexistuje.
        /// </summary>
        private static string getConfigValue(Dictionary<string, string> cfg, string key, string defaultValue)
        {
            if (cfg.TryGetValue(key, out var value))
                return value;
            return defaultValue;
        }

        /// <summary>
        /// Načtení konfigurace ze souboru xml
        /// </summary>
        public void ReadSettings(string fileName)
        {
            // A missing file only logs a warning and returns, leaving every field as it was.
            try
            {
                if (File.Exists(fileName) == false)
                {
                    LogManager.WriteWindowsApplicationLog(string.Format(@"LogSettings - File [{0}] not found.",
                        fileName), EventLogEntryType.Warning, 5003, "IS TALTATIA", "Application");
                    return;
                }

                XmlDocument doc = new XmlDocument();

                // The file is opened read-only with FileShare.ReadWrite, so it can be read while
                // another process holds it open for writing.
                using (Stream stream = File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    doc.Load(stream);
                }

                // Načtení všech konfigurací do dictionary
                Dictionary<string, string> cfg = new Dictionary<string, string>();
                XmlNodeList configNodes = doc.SelectNodes("/configuration/logSettings/add");

                if (configNodes != null)
                {
                    // Elements with an empty key are skipped, and a later duplicate of a key
                    // overwrites the earlier one in cfg.
                    foreach (XmlElement node in configNodes.OfType<XmlElement>())
                    {
                        string key = node.GetAttribute("key");
                        string val = node.GetAttribute("value");

                        if (!string.IsNullOrEmpty(key) && val != null)
                            cfg[key] = val;
                    }
                }

                doc = null;

                // Log settings
                string conf = getConfigValue(cfg, "LogUseQueue", "true");
                // A missing key defaults to "true". Any value other than true, in any letter case,
                // turns the queue off.
                LogUseQueue = StringExtensions.EqualsIgnoreCase(conf, "True");

                string levelStr = getConfigValue(cfg, "Level", "ERROR");
                // A missing Level falls back to "ERROR", but a value that is not a LogMessageLevel
                // name yields None, not Error.
                if (!StringExtensions.TryParseEnum(levelStr, true, out WriteLevel))
                {
                    WriteLevel = LogMessageLevel.None;
                }
                DefaultWriteLevel = WriteLevel;

                string serverLevelStr = getConfigValue(cfg, "ServerLevel", "INFO");
                // Same pattern for the server level, except that a failed parse falls back to
                // Info.
                if (!StringExtensions.TryParseEnum(serverLevelStr, true, out WriteServerLevel))
                {
                    WriteServerLevel = LogMessageLevel.Info;
                }
                DefaultWriteServerLevel = WriteServerLevel;

                string before = getConfigValue(cfg, "Before", "0");
                string after = getConfigValue(cfg, "After", "0");
                // The return values are ignored, so for example Before="abc" leaves
                // UpgradeDebugBeforeError at 0.
                int.TryParse(before, out UpgradeDebugBeforeError);
                int.TryParse(after, out UpgradeDebugAfterError);

                lock (WriteType)
                {
                    WriteType.Clear();

                    // Because Clear ran first under the same lock, each enum name is added exactly
                    // once, so WriteType covers the whole enum after reading. A name absent from
                    // the file reads as false, and a present value is trimmed and then compared
                    // with true, ignoring case.
                    foreach (string name in Enum.GetNames(typeof(LogMessageType)))
                    {
                        StringExtensions.TryParseEnum(name, false, out LogMessageType logType);

                        string stringVal = getConfigValue(cfg, name, "false");
                        bool boolVal = StringExtensions.PBTrim(stringVal).Equals("true", StringComparison.OrdinalIgnoreCase);

                        WriteType.Add(logType, boolVal);
                    }
                }

                // Kopie pro default
                DefaultWriteType = WriteType.Clone();
            }
            catch (System.Threading.ThreadAbortException)
            {
                // Thread abortován → znovu vyhodit, aby se korektně ukončil
                throw;
            }
            catch (Exception e)
            {
                // Any other failure, such as malformed XML, is logged with the exception text and
                // swallowed. Fields assigned before the failure keep their new values.
                LogManager.WriteWindowsApplicationLog(
                    string.Format("LogSettings - File [{0}] read error.\r\n\r\n{1}", fileName, e),
                    EventLogEntryType.Warning, 5004, "IS TALTATIA", "Application");
            }
        }

        /// <summary>
        /// Zápis konfigurace do souboru xml
        /// </summary>
        public void WriteSettings(string fileName)
        {
            // If StringExtensions.IsEmpty reports the name empty, the method returns without
            // writing anything.
            if (StringExtensions.IsEmpty(fileName)) return;

            try
            {
                // Creating the parent directory is best effort. A failure here is ignored, and
                // Save would then fail and be logged below.
                string path = Path.GetDirectoryName(fileName);
                if (!string.IsNullOrEmpty(path) && !Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
            }
            catch
            {
            }

            try
            {
                XmlDocument doc = new XmlDocument();
                XmlDeclaration xmldecl = doc.CreateXmlDeclaration("1.0", "utf-8", null);
                XmlElement root = (XmlElement) doc.AppendChild(doc.CreateElement("configuration"));
                // The root is appended first and the declaration is then inserted before it, so
                // the saved file starts with the utf-8 XML declaration.
                doc.InsertBefore(xmldecl, doc.DocumentElement);

                XmlElement logSettingsElement = (XmlElement) root.AppendChild(doc.CreateElement("logSettings"));

                XmlElement child;

                // Message level
                child = (XmlElement) logSettingsElement.AppendChild(doc.CreateElement("add"));
                child.SetAttribute("key", "Level");
                child.SetAttribute("value", this.WriteLevel.ToString());

                // Server level
                child = (XmlElement) logSettingsElement.AppendChild(doc.CreateElement("add"));
                child.SetAttribute("key", "ServerLevel");
                child.SetAttribute("value", this.WriteServerLevel.ToString());

                // Log use queue
                child = (XmlElement) logSettingsElement.AppendChild(doc.CreateElement("add"));
                child.SetAttribute("key", "LogUseQueue");
                // bool.ToString gives "True" or "False", which ReadSettings compares without
                // regard to case.
                child.SetAttribute("value", this.LogUseQueue.ToString());

                child = (XmlElement) logSettingsElement.AppendChild(doc.CreateElement("add"));
                child.SetAttribute("key", "Before");
                child.SetAttribute("value", this.UpgradeDebugBeforeError.ToString());
                child = (XmlElement) logSettingsElement.AppendChild(doc.CreateElement("add"));
                child.SetAttribute("key", "After");
                child.SetAttribute("value", this.UpgradeDebugAfterError.ToString());

                // Message types
                foreach (string name in Enum.GetNames(typeof(LogMessageType)))
                {
                    // Every enum name gets an element. A type missing from WriteType is written as
                    // false, so the file always lists the full enum.
                    LogMessageType logMessageType = (LogMessageType)Enum.Parse(typeof(LogMessageType), name);

                    child = (XmlElement) logSettingsElement.AppendChild(doc.CreateElement("add"));
                    child.SetAttribute("key", name);

                    // The lock is taken anew for each element and covers only the dictionary
                    // lookup.
                    lock (WriteType)
                    {
                        if (WriteType.TryGetValue(logMessageType, out bool writeable))
                        {
                            if (writeable)
                                child.SetAttribute("value", "true");
                            else
                                child.SetAttribute("value", "false");
                        }
                        else
                        {
                            child.SetAttribute("value", "false");
                        }
                    }
                }

                // Write the XML document to a file.
                doc.Save(fileName);
            }
            catch (System.Threading.ThreadAbortException)
            {
                // Thread abortován → znovu vyhodit, aby se korektně ukončil
                throw;
            }
            catch (Exception f)
            {
                LogManager.WriteWindowsApplicationLog(
                    string.Format("LogSettings - File [{0}] write error.\r\n\r\n{1}", fileName, f),
                    EventLogEntryType.Warning, 5004, "IS TALTATIA", "Application");
            }
        }

        /// <summary>
        /// Builds a directive string that holds only values differing from the fallbacks SetData
        /// applies. The queue appears only when on, the levels only when not None and not Info, the
        /// counts only when positive, and types only when enabled. For example, queue on, level
        /// Error, server Info, counts 0 and only General enabled yield a LogUseQueue, a WriteLevel
        /// and a General directive.
        /// </summary>
        internal string GetData()
        {
            StringBuilder result = new StringBuilder();

            // LogUseQueue
            if (LogUseQueue) result.Append("true".ToDirective("LogUseQueue"));

            // WriteLevel
            if (WriteLevel != LogMessageLevel.None) result.Append(WriteLevel.ToString().ToDirective("WriteLevel"));

            // WriteServerLevel
            if (WriteServerLevel != LogMessageLevel.Info) result.Append(WriteServerLevel.ToString().ToDirective("WriteServerLevel"));

            // UpgradeDebugBeforeError
            if (UpgradeDebugBeforeError > 0) result.Append(UpgradeDebugBeforeError.ToString().ToDirective("BEFORE"));

            // UpgradeDebugAfterError
            if (UpgradeDebugAfterError > 0) result.Append(UpgradeDebugAfterError.ToString().ToDirective("AFTER"));

            lock (WriteType)
            {
                foreach (var @object in WriteType)
                {
                    if (@object.Value) result.Append("true".ToDirective(@object.Key.ToString()));
                }
            }

            return result.ToString();
        }

        /// <summary>
        /// Reverses GetData. An absent LogUseQueue directive means off, unparsable levels fall back
        /// to None and Info, and absent or invalid counts become 0. A negative count, which GetData
        /// omits, therefore comes back as 0.
        /// </summary>
        internal void SetData(string data)
        {
            // LogUseQueue
            LogUseQueue =
                string.Equals(data.GetDirective("LogUseQueue", StringComparison.Ordinal), "True", StringComparison.OrdinalIgnoreCase);

            // WriteLevel
            if (!StringExtensions.TryParseEnum(data.GetDirective("WriteLevel", StringComparison.Ordinal), true, out WriteLevel))
            {
                WriteLevel = LogMessageLevel.None;
            }

            // WriteServerLevel
            if (!StringExtensions.TryParseEnum(data.GetDirective("WriteServerLevel", StringComparison.Ordinal), true, out WriteServerLevel))
            {
                WriteServerLevel = LogMessageLevel.Info;
            }

            // UpgradeDebugBeforeError
            int.TryParse(data.GetDirective("BEFORE", StringComparison.Ordinal), out UpgradeDebugBeforeError);

            // UpgradeDebugAfterError
            int.TryParse(data.GetDirective("AFTER", StringComparison.Ordinal), out UpgradeDebugAfterError);

            // WriteType is rebuilt with one entry for each LogMessageType name, read from the
            // directive of the same name.
            lock (WriteType)
            {
                WriteType.Clear();

                foreach (string name in Enum.GetNames(typeof(LogMessageType)))
                {
                    StringExtensions.TryParseEnum(name, false, out LogMessageType logMessageType);

                    WriteType.Add(logMessageType,
                        data.GetDirective(name, StringComparison.Ordinal).Equals("true", StringComparison.OrdinalIgnoreCase));
                }
            }
        }

        /// <summary>
        /// Nastavení konfigurace na základní hodnoty
        /// </summary>
        public void SetAsDefault(bool isStandalone)
        {
            // Unlike ReadSettings, this leaves the Default* fields untouched.
            LogUseQueue = true;
            UpgradeDebugBeforeError = 10;
            UpgradeDebugAfterError = 10;
            // Standalone uses Debug for both levels. Otherwise the client uses Error and the
            // server uses Info.
            WriteLevel = isStandalone ? LogMessageLevel.Debug : LogMessageLevel.Error;
            WriteServerLevel = isStandalone ? LogMessageLevel.Debug : LogMessageLevel.Info;

            lock (WriteType)
            {
                // Adds thirteen fixed entries instead of walking the enum, so any LogMessageType
                // not listed here gets no entry.
                WriteType.Clear();

                WriteType.Add(LogMessageType.General, true);
                WriteType.Add(LogMessageType.App, true);
                WriteType.Add(LogMessageType.Ascii, false);
                WriteType.Add(LogMessageType.File, false);
                WriteType.Add(LogMessageType.Db, false);
                WriteType.Add(LogMessageType.Plugin, false);
                WriteType.Add(LogMessageType.Request, true);
                WriteType.Add(LogMessageType.Error, true);
                WriteType.Add(LogMessageType.Exception, true);
                WriteType.Add(LogMessageType.Import, false);
                WriteType.Add(LogMessageType.Http, true);
                WriteType.Add(LogMessageType.Mail, true);
                WriteType.Add(LogMessageType.Config, true);
            }
        }

        /// <summary>
        /// Returns the same directive string as GetData.
        /// </summary>
        public override string ToString()
        {
            return GetData();
        }

        /// <summary>
        /// Copies the settings through GetData and SetData. The clone gets the current values but
        /// keeps its constructor values for the Default* fields.
        /// </summary>
        public object Clone()
        {
            LogSettings clone = new LogSettings();
            clone.SetData(this.GetData());
            return clone;
        }
    }
}
