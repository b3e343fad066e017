/*
 * Wraps the svn command-line client: each operation builds one argument string, runs the
 * executable through SvnRunAndWait, then either checks the exit code and reads the "Committed
 * revision" line or parses the --xml output into the small structs declared here. Repository paths
 * are given relative to the fixed modules URL, with backslashes turned into slashes, while
 * working-copy paths are passed on as they are. Any error text longer than two characters makes
 * SvnRunAndWait throw, so the callers' five-try loops only repeat runs whose standard output came
 * back empty. SvnSyncStatus, SvnBranch and SvnMakeDir build on the other methods, chaining status,
 * add, delete, list and mkdir calls.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;

namespace SyviRo.Utils
{
    public static class TaltatiaSvn
    {
        /// <summary>
        /// Outcome of one svn run: ExitCode is the process exit code and Details the whole standard
        /// output, rebuilt line by line with AppendLine.
        /// </summary>
        public struct SvnResult
        {
            public int ExitCode;
            public string Details;
        }

        /// <summary>
        /// SvnChangeInfo only produces the first three values, from the log letters A, M and D;
        /// SvnStatus produces all five from working-copy item states.
        /// </summary>
        public enum SvnChangeType
        {
            Added,
            Modified,
            Deleted,
            Unversioned,
            Missing
        }

        /// <summary>
        /// One changed item; Name is a repository path when built by SvnChangeInfo and a local path
        /// when built by SvnStatus.
        /// </summary>
        public struct SvnChange
        {
            public bool IsFile;
            public string Name;
            public SvnChangeType ChangeType;
        }

        /// <summary>
        /// One row of svn list --xml; Revision, Author and Ts describe the last commit that touched
        /// the item, Ts already converted to local time, and Size stays 0 for directories.
        /// </summary>
        public struct SvnEntry
        {
            public bool IsFile;
            public string Name;
            public int Size;
            public int Revision;
            public string Author;
            public DateTime Ts;
        }

        /// <summary>
        /// One log entry as read by SvnChangeList, with Ts in local time.
        /// </summary>
        public struct SvnMessage
        {
            public string Message;
            public int Revision;
            public string Author;
            public DateTime Ts;
        }

        /// <summary>
        /// Changes is null in a default instance; SvnChangeInfo either fills it with a list or
        /// throws.
        /// </summary>
        public struct SvnRevisionInfo
        {
            public string Message;
            public int Revision;
            public string Author;
            public DateTime Ts;
            public List<SvnChange> Changes;
        }

        /// <summary>
        /// One entry per line of svn blame --xml; Revision, Author and Ts belong to the commit that
        /// last changed that line.
        /// </summary>
        public struct SvnBlameLine
        {
            public int LineNumber;
            public int Revision;
            public string Author;
            public DateTime Ts;
        }

        /// <summary>
        /// The " (x86)" suffix is trimmed from Program Files, so a 32-bit process, which is given
        /// the (x86) folder, still looks in the 64-bit folder for the client.
        /// </summary>
        [TaltatiaStaticConstantOK] public static readonly string SvnTortoiseExeDir =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles).RemoveFromEnd(" (x86)", true), @"TortoiseSVN\bin");
        [TaltatiaStaticConstantOK] public static readonly string SvnTortoiseExePath =
            Path.Combine(SvnTortoiseExeDir, "svn.exe");
        /// <summary>
        /// Root URL to which every relative repository path in this class is appended after a
        /// slash.
        /// </summary>
        public const string SvnTaltatiaModulesUrl = @"https://svn.vendor.example:8443/svn/repo/SyviRo.Modules";
        public const string SvnTaltatiaModules = @"/SyviRo.Modules/";

        /// <summary>
        /// Runs svn hidden with the given arguments and blocks until the process and both
        /// redirected streams have finished. svnTreePath only serves to turn two not-found errors
        /// into warning exceptions; callers pass the repository path they are working on.
        /// </summary>
        public static SvnResult SvnRunAndWait(string commandArgs, string? svnTreePath = null)
        {
            using (Process process = new Process())
            {
                // Set process properties
                process.StartInfo.FileName = SvnTortoiseExePath;
                // Arguments go as one string, so every path inside it is quoted by the callers.
                process.StartInfo.Arguments = commandArgs;
                // Shell execution must be off for standard output and error to be redirected.
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.RedirectStandardError = true;
                // Output is decoded as UTF-8 so that non-ASCII names and messages in the XML and
                // in cat output come through intact.
                process.StartInfo.StandardOutputEncoding = Encoding.UTF8;
                process.StartInfo.StandardErrorEncoding = Encoding.UTF8;
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;

                // Collect output and errors
                var sbOutput = new StringBuilder();
                var sbError = new StringBuilder();
                // Each event is set when its stream delivers the null line that marks end of
                // stream; waiting on them guarantees the builders are complete before they are
                // read.
                var exitedOutput = new ManualResetEvent(false);
                var exitedErrors = new ManualResetEvent(false);

                process.OutputDataReceived += (sender, e) =>
                {
                    // The handlers run on thread-pool threads, so each builder is locked here and
                    // again where it is read below.
                    lock (sbOutput)
                    {
                        if (e.Data == null)
                            exitedOutput.Set();
                        else
                            sbOutput.AppendLine(e.Data);
                    }
                };

                process.ErrorDataReceived += (sender, e) =>
                {
                    lock (sbError)
                    {
                        if (e.Data == null)
                            exitedErrors.Set();
                        else
                            sbError.AppendLine(e.Data);
                    }
                };

                // The Exited event is raised only when EnableRaisingEvents is true.
                process.EnableRaisingEvents = true;
                var exitedProcess = new ManualResetEvent(false);
                process.Exited += (sender, e) => exitedProcess.Set();

                // Start the process and wait for it to complete
                for (int attempt = 0; ; attempt++)
                {
                    // Start is retried only on the commitment-limit and out-of-memory errors:
                    // attempts 0 to 3 collect garbage and sleep 2, 4, 6 and 8 seconds, and a fifth
                    // failure, or any other error, propagates.
                    try
                    {
                        process.Start();
                        break;
                    }
                    catch (Win32Exception ex) when (attempt < 4 && (ex.NativeErrorCode == 1455 /* ERROR_COMMITMENT_LIMIT */ || ex.NativeErrorCode == 8 /* ERROR_NOT_ENOUGH_MEMORY */))
                    {
                        TaltatiaGC.Collect();
                        Thread.Sleep(2000 * (attempt + 1));
                    }
                }
                // Asynchronous reading can begin only after Start; draining both pipes keeps svn
                // from blocking on a full buffer.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                // WaitForExit with a timeout does not wait for the asynchronous readers, so the
                // Exited event and both end-of-stream events are awaited too, each in 200 ms steps
                // until signalled.
                while (!process.WaitForExit(200)) { }
                while (!exitedProcess.WaitOne(200)) { }
                while (!exitedOutput.WaitOne(200)) { }
                while (!exitedErrors.WaitOne(200)) { }

                // ExitCode is read before Close, because Close releases the process resources and
                // the code is no longer available afterwards.
                int exitCode = process.ExitCode;
                process.Close();

                lock (sbError)
                {
                    // AppendLine adds two characters per line, so a single empty error line
                    // (length 2) is ignored and any longer error text throws whatever the exit
                    // code. With svnTreePath given, E200009 and E160013 become short not-found
                    // messages flagged as warnings, whose ToString shows only the message.
                    if (sbError.Length > 2)
                    {
                        var ex = sbError.ToString();
                        var msg = $"SVN failed - Command:\r\n\"{SvnTortoiseExePath}\" {commandArgs}\r\n\r\n{ex}";
                        var isWarn = false;
                        if (!string.IsNullOrEmpty(svnTreePath))
                        {
                            if (ex.Contains("svn: E200009:"))
                            {
                                msg = $"SVN Path [{svnTreePath}] not found";
                                isWarn = true;
                            }
                            else if (ex.Contains("svn: E160013:"))
                            {
                                msg = $"SVN File [{svnTreePath}] not found";
                                isWarn = true;
                            }
                        }
                        throw new TaltatiaSvnException(msg, SvnTortoiseExePath, commandArgs, svnTreePath, ex, isWarn);
                    }
                }

                var r = new SvnResult() { ExitCode = exitCode };
                lock (sbOutput) r.Details = sbOutput.ToString();

                return r;
            }
        }

        /// <summary>
        /// Checks out a repository path into targetDir; a revision of 0 or below means HEAD. A
        /// trailing backslash is trimmed because, right before the closing quote, it would escape
        /// that quote under Windows argument parsing.
        /// </summary>
        public static void SvnCheckout(string sourceRelativeSvnPath, string targetDir, int revision = 0)
        {
            var url = SvnTaltatiaModulesUrl + "/" + sourceRelativeSvnPath.Replace('\\', '/');
            var commandArgs = $"checkout \"{url}\" \"{targetDir.RemoveFromEnd(@"\")}\" --revision {(revision <= 0 ? "HEAD" : revision.ToString())} --depth infinity --non-interactive";
            var r = SvnRunAndWait(commandArgs, sourceRelativeSvnPath);
        }

        /// <summary>
        /// Commits the whole working copy under dir and returns the new revision. An empty message
        /// throws; pipe, angle brackets, double quote, tab, CR and LF are replaced by spaces so the
        /// text stays one quoted argument.
        /// </summary>
        public static int SvnCommit(string dir, string message)
        {
            if (string.IsNullOrEmpty(message)) throw new TaltatiaSvnException("Commit message is empty.");

            message = message.ReplaceChars("|<>\"\t\r\n", " ");

            var commandArgs = $"commit \"{dir.RemoveFromEnd(@"\")}\" -m \"{message}\" --depth infinity --non-interactive";
            var r = SvnRunAndWait(commandArgs);

            if (r.ExitCode != 0) throw new TaltatiaSvnException($"SVN Commit failed exitCode={r.ExitCode}\r\n{r.Details}");

            // Output such as "Committed revision 123." yields 123.
            var revision = r.Details.TextAfterText("Committed revision ").TextBeforeText(".", StringComparison.Ordinal).PBToInt();
            return revision;
        }

        /// <summary>
        /// Cleanup runs first, clearing working-copy locks left by an interrupted command; update
        /// then uses --force so unversioned files lying where incoming ones go don't stop it.
        /// </summary>
        public static void SvnUpdate(string dir)
        {
            var command = $"cleanup \"{dir.RemoveFromEnd(@"\")}\" --non-interactive";
            var r = SvnRunAndWait(command);
            command = $"update \"{dir.RemoveFromEnd(@"\")}\" --force --non-interactive";
            r = SvnRunAndWait(command);
        }

        /// <summary>
        /// Lists a repository path at revisionNumber (0 or below means HEAD), recursively or one
        /// level deep. The run is repeated up to five times while standard output is empty; if it
        /// stays empty, the XML document stays empty and an empty list is returned.
        /// </summary>
        public static List<SvnEntry> SvnFileList(string relativeSvnPath, bool recursive, int revisionNumber = 0)
        {
            var url = SvnTaltatiaModulesUrl + "/" + relativeSvnPath.Replace('\\', '/');
            var command = $"list \"{url}\" --xml --revision {(revisionNumber <= 0 ? "HEAD" : revisionNumber.ToString())} --depth {(recursive ? "infinity" : "immediates")} --non-interactive";
            SvnResult r = default;
            for (int i = 0; i < 5; i++)
            {
                r = SvnRunAndWait(command, relativeSvnPath);
                if (!string.IsNullOrEmpty(r.Details)) break;
            }
            var doc = new XmlDocument();
            if (!string.IsNullOrEmpty(r.Details)) doc.LoadXml(r.Details);
            var result = new List<SvnEntry>();
            var xnList = doc.SelectNodes("/lists/list/entry");
            if (xnList != null)
            {
                foreach (var node in xnList)
                {
                    if (node is XmlElement e)
                    {
                        var kind = e.AttributeData("kind", "none");
                        // Only the file and dir kinds are accepted; any other kind, or a missing
                        // attribute read as "none", throws.
                        if (kind != "file" && kind != "dir") throw new TaltatiaSvnException("Invalid entry kind " + kind);
                        var name = e.SubElement("name").InnerText;
                        var rev = e.SubElement("commit").AttributeData("revision").PBToInt();
                        var auth = e.SubElement("commit").SubElement("author").InnerText;
                        var ts = toLocalDateTime(e.SubElement("commit").SubElement("date").InnerText);
                        // Only file entries carry a size element; directories get 0.
                        var size = kind == "file" ? e.SubElement("size").InnerText.PBToInt() : 0;
                        var ie = new SvnEntry() { IsFile = kind == "file", Name = name, Size = size, Revision = rev, Author = auth, Ts = ts };
                        result.Add(ie);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Reads log entries for a path, newest first, at most limit of them (0 or below drops
        /// --limit). A revision range is added only when both fromRev and toRev are positive; for
        /// example, fromRev 120 and toRev 1 asks for revisions 120 back to 1.
        /// </summary>
        public static List<SvnMessage> SvnChangeList(string relativeSvnPath, int limit = 100, int fromRev = 0, int toRev = 0)
        {
            var url = SvnTaltatiaModulesUrl + "/" + relativeSvnPath.Replace('\\', '/');
            var command = $"log \"{url}\" --xml{(limit > 0 ? " --limit " + limit : "")}{(fromRev <= 0 || toRev <= 0 ? "" : " --revision " + fromRev + ":" + toRev)} --non-interactive";
            SvnResult r = default;
            for (int i = 0; i < 5; i++)
            {
                r = SvnRunAndWait(command, relativeSvnPath);
                if (!string.IsNullOrEmpty(r.Details)) break;
            }
            var doc = new XmlDocument();
            if (!string.IsNullOrEmpty(r.Details)) doc.LoadXml(r.Details);
            var result = new List<SvnMessage>();
            var xnList = doc.SelectNodes("/log/logentry");
            if (xnList != null)
            {
                foreach (var node in xnList)
                {
                    if (node is XmlElement e)
                    {
                        var rev = e.AttributeData("revision").PBToInt();
                        var msg = e.SubElement("msg").InnerText;
                        var auth = e.SubElement("author").InnerText;
                        var ts = toLocalDateTime(e.SubElement("date").InnerText);
                        var ie = new SvnMessage() { Message = msg, Revision = rev, Author = auth, Ts = ts };
                        result.Add(ie);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Blames a path given as is, typically a working-copy file; without svnTreePath, errors
        /// keep the full failure text rather than the not-found warning.
        /// </summary>
        public static List<SvnBlameLine> SvnBlame(string filePath)
        {
            var command = $"blame \"{filePath}\" --xml --non-interactive";
            SvnResult r = default;
            for (int i = 0; i < 5; i++)
            {
                r = SvnRunAndWait(command);
                if (!string.IsNullOrEmpty(r.Details)) break;
            }
            var doc = new XmlDocument();
            if (!string.IsNullOrEmpty(r.Details)) doc.LoadXml(r.Details);
            var result = new List<SvnBlameLine>();
            var xnList = doc.SelectNodes("/blame/target/entry");
            if (xnList != null)
            {
                foreach (var node in xnList)
                {
                    if (node is XmlElement e)
                    {
                        var lineNumber = e.AttributeData("line-number").PBToInt();
                        var rev = e.SubElement("commit").AttributeData("revision").PBToInt();
                        var auth = e.SubElement("commit").SubElement("author").InnerText;
                        var ts = toLocalDateTime(e.SubElement("commit").SubElement("date").InnerText);
                        var ie = new SvnBlameLine() { LineNumber = lineNumber, Revision = rev, Author = auth, Ts = ts };
                        result.Add(ie);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Blames a repository file at revisionNumber (0 or below means HEAD), parsing the same XML
        /// shape as the working-copy overload.
        /// </summary>
        public static List<SvnBlameLine> SvnBlame(string relativeSvnPath, int revisionNumber)
        {
            var url = SvnTaltatiaModulesUrl + "/" + relativeSvnPath.Replace('\\', '/');
            var command = $"blame \"{url}\" --xml --revision {(revisionNumber <= 0 ? "HEAD" : revisionNumber.ToString())} --non-interactive";
            SvnResult r = default;
            for (int i = 0; i < 5; i++)
            {
                r = SvnRunAndWait(command, relativeSvnPath);
                if (!string.IsNullOrEmpty(r.Details)) break;
            }
            var doc = new XmlDocument();
            if (!string.IsNullOrEmpty(r.Details)) doc.LoadXml(r.Details);
            var result = new List<SvnBlameLine>();
            var xnList = doc.SelectNodes("/blame/target/entry");
            if (xnList != null)
            {
                foreach (var node in xnList)
                {
                    if (node is XmlElement e)
                    {
                        var lineNumber = e.AttributeData("line-number").PBToInt();
                        var rev = e.SubElement("commit").AttributeData("revision").PBToInt();
                        var auth = e.SubElement("commit").SubElement("author").InnerText;
                        var ts = toLocalDateTime(e.SubElement("commit").SubElement("date").InnerText);
                        var ie = new SvnBlameLine() { LineNumber = lineNumber, Revision = rev, Author = auth, Ts = ts };
                        result.Add(ie);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Copies source to target on the server from HEAD in one commit and returns the new
        /// revision. With testExist, the target's parent is first ensured through SvnMakeDir; for
        /// example, target "branches/v2/Core" ensures "branches/v2", which may commit a revision of
        /// its own with the same message.
        /// </summary>
        public static int SvnBranch(string sourceRelativeSvnPath, string targetRelativeSvnPath, string message, bool testExist = true)
        {
            if (string.IsNullOrEmpty(message)) throw new TaltatiaSvnException("Commit message is empty.");

            message = message.ReplaceChars("|<>\"\t\r\n", " ");

            var sourceUrl = SvnTaltatiaModulesUrl + "/" + sourceRelativeSvnPath.Replace('\\', '/');
            var targetUrl = SvnTaltatiaModulesUrl + "/" + targetRelativeSvnPath.Replace('\\', '/');

            if (testExist)
            {
                var targetUp = targetRelativeSvnPath.Replace('\\', '/').RemoveFromEnd(@"/");
                var pos = targetUp.PBRightPos(@"/");
                // A target with no slash, or only a leading one, has the repository root as its
                // parent, so no folder is created.
                if (pos > 1)
                {
                    targetUp = targetUp.PBLeft(pos - 1);
                    SvnMakeDir(targetUp, message, true);
                }
            }

            var commandArgs = $"copy \"{sourceUrl}\" \"{targetUrl}\" --revision HEAD -m \"{message}\" --non-interactive";
            var r = SvnRunAndWait(commandArgs, sourceRelativeSvnPath);

            if (r.ExitCode != 0) throw new TaltatiaSvnException($"SVN Copy failed exitCode={r.ExitCode}\r\n{r.Details}");

            var revision = r.Details.TextAfterText("Committed revision ").TextBeforeText(".", StringComparison.Ordinal).PBToInt();
            return revision;
        }

        /// <summary>
        /// Reads one revision of the whole repository with --verbose so that each changed path is
        /// listed; throws when no logentry comes back.
        /// </summary>
        public static SvnRevisionInfo SvnChangeInfo(int revisionNumber)
        {
            var url = SvnTaltatiaModulesUrl;
            var command = $"log \"{url}\" --xml --revision {revisionNumber} --verbose --non-interactive";
            SvnResult r = default;
            for (int i = 0; i < 5; i++)
            {
                r = SvnRunAndWait(command);
                if (!string.IsNullOrEmpty(r.Details)) break;
            }
            var doc = new XmlDocument();
            if (!string.IsNullOrEmpty(r.Details)) doc.LoadXml(r.Details);
            var result = new SvnRevisionInfo();
            if (doc.SelectSingleNode("/log/logentry") is XmlElement e)
            {
                var rev = e.AttributeData("revision").PBToInt();
                var msg = e.SubElement("msg").InnerText;
                var auth = e.SubElement("author").InnerText;
                var ts = toLocalDateTime(e.SubElement("date").InnerText);
                result = new SvnRevisionInfo() { Message = msg, Revision = rev, Author = auth, Ts = ts, Changes = new List<SvnChange>() };
                var pathNodes = e.SelectNodes("paths/path");
                if (pathNodes != null) foreach (var pathNode in pathNodes)
                    {
                        if (pathNode is XmlElement p)
                        {
                            var action = p.AttributeData("action");
                            // Only the A, M and D actions are mapped; any other action letter
                            // throws.
                            if (action != "A" && action != "M" && action != "D") throw new TaltatiaSvnException("Invalid entry action " + action);
                            var kind = p.AttributeData("kind");
                            if (kind != "file" && kind != "dir") throw new TaltatiaSvnException("Invalid entry kind " + kind);
                            // The path text is taken as svn logs it, relative to the repository
                            // root.
                            var name = p.InnerText;
                            var e2 = new SvnChange() { IsFile = kind == "file", Name = name, ChangeType = action == "A" ? SvnChangeType.Added : action == "M" ? SvnChangeType.Modified : SvnChangeType.Deleted };
                            result.Changes.Add(e2);
                        }
                    }
                return result;
            }
            else throw new TaltatiaSvnException("Revision not found");
        }

        /// <summary>
        /// Lists local changes under dir at full depth, with the same five-try retry on empty
        /// output as the other XML readers.
        /// </summary>
        public static List<SvnChange> SvnStatus(string dir)
        {
            var command = $"status \"{dir.RemoveFromEnd(@"\")}\" --xml --depth infinity --non-interactive";
            SvnResult r = default;
            for (int i = 0; i < 5; i++)
            {
                r = SvnRunAndWait(command);
                if (!string.IsNullOrEmpty(r.Details)) break;
            }
            var doc = new XmlDocument();
            if (!string.IsNullOrEmpty(r.Details)) doc.LoadXml(r.Details);
            var result = new List<SvnChange>();
            var xnList = doc.SelectNodes("/status/target/entry");
            if (xnList != null)
                foreach (var node in xnList)
                {
                    if (node is XmlElement e)
                    {
                        var path = e.AttributeData("path");
                        // IsFile is decided from the local disk: any path that is not an existing
                        // directory, including a missing or deleted directory, counts as a file.
                        var isFile = !Directory.Exists(path);
                        var itemStatus = e.SubElement("wc-status").AttributeData("item");
                        // Any item status other than the five handled ones throws.
                        if (itemStatus != "added" && itemStatus != "modified" && itemStatus != "deleted" && itemStatus != "unversioned" && itemStatus != "missing") throw new TaltatiaSvnException("Invalid entry itemStatus " + itemStatus);
                        var result2 = new SvnChange() { IsFile = isFile, Name = path, ChangeType = itemStatus == "added" ? SvnChangeType.Added : itemStatus == "modified" ? SvnChangeType.Modified : itemStatus == "deleted" ? SvnChangeType.Deleted : itemStatus == "unversioned" ? SvnChangeType.Unversioned : SvnChangeType.Missing };
                        result.Add(result2);
                    }
                }
            return result;
        }
        /// <summary>
        /// Schedules dir for addition with its immediate children only; deeper items show up as
        /// unversioned in the next status, which is what SvnSyncStatus loops on.
        /// </summary>
        public static void SvnAdd(string dir)
        {
            var command = $"add \"{dir.RemoveFromEnd(@"\")}\" --depth immediates --non-interactive";
            var r = SvnRunAndWait(command);
        }

        /// <summary>
        /// Schedules a local item for deletion; the change is committed later with SvnCommit.
        /// </summary>
        public static void SvnDelete(string dir)
        {
            var command = $"del \"{dir.RemoveFromEnd(@"\")}\" --non-interactive";
            var r = SvnRunAndWait(command);
        }

        /// <summary>
        /// Deletes a repository path directly on the server as its own commit and returns the new
        /// revision; the message is checked and sanitized as in SvnCommit.
        /// </summary>
        public static int SvnDelete(string relativeSvnPath, string message)
        {
            if (string.IsNullOrEmpty(message)) throw new TaltatiaSvnException("Commit message is empty.");

            message = message.ReplaceChars("|<>\"\t\r\n", " ");

            var url = SvnTaltatiaModulesUrl + "/" + relativeSvnPath.Replace('\\', '/');
            var commandArgs = $"del \"{url}\" -m \"{message}\" --non-interactive";
            var r = SvnRunAndWait(commandArgs, relativeSvnPath);

            if (r.ExitCode != 0) throw new TaltatiaSvnException($"SVN Delete failed exitCode={r.ExitCode}\r\n{r.Details}");

            var revision = r.Details.TextAfterText("Committed revision ").TextBeforeText(".", StringComparison.Ordinal).PBToInt();
            return revision;
        }

        /// <summary>
        /// Creates a repository folder with --parents and returns the commit revision. With
        /// testExist, the path is walked one segment at a time from the root with non-recursive
        /// listings and case-insensitive names; if every segment exists, no commit is made and the
        /// revision of the last found item is returned.
        /// </summary>
        public static int SvnMakeDir(string relativeSvnPath, string message, bool testExist = true)
        {
            if (string.IsNullOrEmpty(message)) throw new TaltatiaSvnException("Commit message is empty.");

            message = message.ReplaceChars("|<>\"\t\r\n", " ");

            if (testExist)
            {
                var curDir = "";
                var dir = relativeSvnPath.Replace('\\', '/').RemoveFromEnd(@"/");
                for (; ; )
                {
                    // For "a/b", the root is listed and "a" searched, curDir becomes "/a" and dir
                    // becomes "b"; next "/a" is listed and "b" searched. The first segment not
                    // found ends the walk and falls through to mkdir.
                    var l = SvnFileList(curDir, false);
                    var curPath = dir.TextBeforeText("/", dir, StringComparison.Ordinal);
                    var fe = l.FirstOrDefault(item => item.Name.EqualsIgnoreCase(curPath));
                    curDir += "/" + curPath;
                    dir = dir.TextAfterText("/", "");
                    if (fe.Name == null) break;
                    if (string.IsNullOrEmpty(dir)) return fe.Revision;
                }
            }

            var url = SvnTaltatiaModulesUrl + "/" + relativeSvnPath.Replace('\\', '/');
            var commandArgs = $"mkdir \"{url}\" -m \"{message}\" --parents --non-interactive";
            var r = SvnRunAndWait(commandArgs, relativeSvnPath);

            if (r.ExitCode != 0) throw new TaltatiaSvnException($"SVN MkDir failed exitCode={r.ExitCode}\r\n{r.Details}");

            var revision = r.Details.TextAfterText("Committed revision ").TextBeforeText(".", StringComparison.Ordinal).PBToInt();
            return revision;
        }

        /// <summary>
        /// Exports one file to a temporary path and returns its bytes, deleting the file
        /// afterwards. The temp name is the time as HHmmssfff plus the last URL segment without any
        /// @ suffix; for example, "lib/x.dll@120" exported at 14:30:05.123 becomes
        /// "143005123_x.dll".
        /// </summary>
        public static byte[] SvnExport(string sourceRelativeSvnPath, int revision = 0)
        {
            var url = SvnTaltatiaModulesUrl + "/" + sourceRelativeSvnPath.Replace('\\', '/');
            var pos = url.PBRightPos(@"/");
            var nm = url.PBMid(pos + 1);
            nm = nm.TextBeforeText("@", nm, StringComparison.Ordinal);
            var file = TaltatiaDirectories.GetTempDirectory(TaltatiaLayer.Application, @".") + DateTime.Now.ToString("HHmmssfff") + "_" + nm;
            var commandArgs = $"export \"{url}\" \"{file}\" --revision {(revision <= 0 ? "HEAD" : revision.ToString())} --non-interactive";
            var r = SvnRunAndWait(commandArgs, sourceRelativeSvnPath);

            if (r.ExitCode != 0) throw new TaltatiaSvnException($"SVN Export failed exitCode={r.ExitCode}\r\n{r.Details}");

            var data = File.ReadAllBytes(file);
            File.Delete(file);
            return data;
        }

        /// <summary>
        /// Returns file content as text. Lines are rebuilt by AppendLine, so line endings become
        /// the platform newline and one follows the last line; SvnExport keeps the exact bytes.
        /// </summary>
        public static string SvnCat(string sourceRelativeSvnPath, int revision = 0)
        {
            var url = SvnTaltatiaModulesUrl + "/" + sourceRelativeSvnPath.Replace('\\', '/');
            var commandArgs = $"cat \"{url}\" --revision {(revision <= 0 ? "HEAD" : revision.ToString())} --non-interactive";
            var r = SvnRunAndWait(commandArgs, sourceRelativeSvnPath);

            if (r.ExitCode != 0) throw new TaltatiaSvnException($"SVN Cat failed exitCode={r.ExitCode}\r\n{r.Details}");

            return r.Details;
        }

        /// <summary>
        /// Brings a working copy in line with the disk: unversioned items are added and missing
        /// ones deleted, repeating until a pass neither adds a directory nor deletes anything.
        /// </summary>
        public static void SvnSyncStatus(string dir)
        {
            for (; ; )
            {
                var haveDirAdd = false;

                // Each pass re-reads status, so children of a directory added with immediates
                // depth, and entries changed by a delete, are seen fresh.
                var l = SvnStatus(dir);
                foreach (var ch in l)
                {
                    if (ch.ChangeType == SvnChangeType.Unversioned)
                    {
                        SvnAdd(ch.Name);
                        if (!ch.IsFile) { haveDirAdd = true; }
                    }
                    else if (ch.ChangeType == SvnChangeType.Missing)
                    {
                        // After one delete the loop breaks and rescans, since deleting a directory
                        // also changes the status of the items below it.
                        SvnDelete(ch.Name);
                        haveDirAdd = true;
                        break;
                    }
                }
                if (!haveDirAdd) break;
            }
        }

        /// <summary>
        /// Returns the revision before the given one in which source changed: the log from revision
        /// down to 1, limited to two entries, gives for example [120, 97] for revision 120, and 97
        /// is returned. With fewer than two entries the result is -1.
        /// </summary>
        public static int GetPrevRevision(string source, int revision)
        {
            var l = SvnChangeList(source, 2, revision, 1);
            if (l.Count > 1)
            {
                return l[1].Revision;
            }
            return -1; // error
        }

        /// <summary>
        /// svn XML dates are UTC in ISO form with T and Z; removing those lets ToDateTime parse
        /// them, and the result is marked UTC before conversion to local time.
        /// </summary>
        private static DateTime toLocalDateTime(string dtStr)
        {
            var dtUtc = dtStr.ReplaceAll("T", " ").ReplaceAll("Z", "").ToDateTime();
            var utc = DateTime.SpecifyKind(dtUtc, DateTimeKind.Utc);
            var local = utc.ToLocalTime();
            return local;
        }
    }
}
