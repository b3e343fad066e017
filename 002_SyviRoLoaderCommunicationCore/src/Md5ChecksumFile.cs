/*
 * Keeps a manifest of MD5 hashes, one per relative file path, read from a stream when constructed,
 * edited in memory and written back on Dispose only when something changed and the instance is not
 * read-only. Each manifest line is 32 hash characters, a space, an asterisk and the path, stored
 * in code page 1250. Path keys are lowercased on every lookup and load, and hashes are uppercased
 * when set through UpdateHash. Opening by path retries for up to ten minutes while the file cannot
 * be opened, logging a warning on the first failure and an error when giving up.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace SyviRo.Loader.CommunicationCore
{
    /// <summary>Package md5 manifest in one file (ALL or ONLINE group).</summary>
    public sealed class Md5ChecksumFile : IDisposable
    {
        /// <summary>
        /// Bounds the total time OpenStream keeps retrying, not any single attempt.
        /// </summary>
        private const int TimeoutMilliseconds = 600000; // 10 min
        private readonly string checksumFilePath;
        private readonly bool readOnly;
        /// <summary>
        /// The sorted order with the invariant-culture comparer is the order in which Persist
        /// writes lines, so output is stable regardless of update order.
        /// </summary>
        private readonly SortedDictionary<string, string> hashes = new SortedDictionary<string, string>(StringComparer.InvariantCulture);
        private Stream stream;
        /// <summary>
        /// Set by real edits in UpdateHash; cleared by Load, Persist and Dispose, and only when
        /// true does Dispose write anything.
        /// </summary>
        private bool changed;

        public bool IsEmpty => hashes.Count == 0;

        public Md5ChecksumFile(string checksumFilePath, bool onClient, bool readOnly)
            : this(OpenStream(checksumFilePath, onClient, readOnly), checksumFilePath, readOnly)
        {
        }

        /// <summary>
        /// Loading happens here, so the stream must be readable and positioned data is read from
        /// offset zero regardless of its current position.
        /// </summary>
        public Md5ChecksumFile(Stream stream, string checksumFilePath, bool readOnly)
        {
            this.stream = stream ?? throw new ArgumentNullException("stream");
            this.checksumFilePath = checksumFilePath ?? throw new ArgumentNullException("checksumFilePath");
            this.readOnly = readOnly;
            Load();
        }

        public string GetHash(string relativeFileName)
        {
            // A missing path yields null; a null name is looked up as the empty-string key.
            hashes.TryGetValue(NormalizeKey(relativeFileName), out string hash);
            return hash;
        }

        public bool TryGetHash(string relativeFileName, out string hash) =>
            hashes.TryGetValue(NormalizeKey(relativeFileName), out hash);

        /// <summary>
        /// Returns a copied list, so later updates do not alter what the caller holds.
        /// </summary>
        public IReadOnlyCollection<string> EnumerateRelativePaths() => hashes.Keys.ToList();

        /// <summary>
        /// Returns true only when the stored content really changed; a null hash means removal,
        /// which RemoveHash relies on.
        /// </summary>
        public bool UpdateHash(string relativeFileName, string newHash)
        {
            var key = NormalizeKey(relativeFileName);
            // Uppercasing makes a hash that differs only in case count as unchanged, e.g. stored
            // "AB…" and new "ab…" return false without marking the file changed.
            var normalized = newHash?.ToUpperInvariant();

            hashes.TryGetValue(key, out var old);

            // Removing a path that is not present is a no-op and reports false.
            if (old == null && normalized == null)
            {
                return false;
            }

            if (normalized == null)
            {
                if (!hashes.Remove(key))
                {
                    return false;
                }

                changed = true;
                return true;
            }

            if (string.Equals(old, normalized, StringComparison.Ordinal))
            {
                return false;
            }

            hashes[key] = normalized;
            changed = true;
            return true;
        }

        public bool RemoveHash(string relativeFileName) => UpdateHash(relativeFileName, null);

        public void Dispose()
        {
            // A second Dispose finds the stream null and returns, so disposal runs once.
            if (this.stream == null)
            {
                return;
            }

            Exception error = null;
            var stream = this.stream;

            // A Persist failure is held until after the stream is closed and state is cleared,
            // then rethrown, so the handle is released either way.
            try
            {
                if (changed && !readOnly)
                {
                    Persist();
                }
            }
            catch (Exception ex)
            {
                error = ex;
            }
            finally
            {
                try
                {
                    stream.Close();
                    stream.Dispose();
                }
                finally
                {
                    this.stream = null;
                    hashes.Clear();
                    changed = false;
                }
            }

            if (error != null)
            {
                throw error;
            }
        }

        private void Load()
        {
            if (!stream.CanRead)
            {
                throw new ApplicationException("Checksum stream is not readable");
            }

            hashes.Clear();
            changed = false;

            stream.Position = 0L;
            // The whole stream is read in one call; a short read is treated as a corrupt manifest
            // rather than parsed partially.
            var len = (int)stream.Length;
            var bytes = new byte[len];
            if (stream.Read(bytes, 0, len) != len)
            {
                throw new ApplicationException("Checksum stream is invalid");
            }

            // On .NET Core, code page 1250 is only available after registering this provider;
            // Persist registers it too because either may run first.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

            // Splitting on both CR and LF and dropping empties accepts CRLF, LF or CR line endings
            // and skips blank lines.
            foreach (var line in Encoding.GetEncoding(1250).GetString(bytes).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Lines shorter than 35 characters cannot hold a hash, the " *" separator and at
                // least one path character, so they are silently skipped.
                if (line.Length < 35 || line[32] != ' ' || line[33] != '*')
                {
                    continue;
                }

                var key = line.Substring(0, 32);
                // For example, a 32-character hash followed by " *Bin\App.dll" is stored under
                // "bin\app.dll"; the hash text is kept as read, without uppercasing.
                var relativeFileName = line.Substring(34).ToLowerInvariant();
                hashes[relativeFileName] = key;
            }
        }

        private void Persist()
        {
            var sb = new StringBuilder();
            foreach (var item in hashes)
            {
                sb.Append(item.Value);
                sb.Append(" *");
                sb.AppendLine(item.Key);
            }

            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            var payload = Encoding.GetEncoding(1250).GetBytes(sb.ToString());

            stream.Position = 0L;
            // Truncating before writing keeps a shorter manifest from leaving old bytes at the end
            // of the file.
            stream.SetLength(0L);
            stream.Write(payload, 0, payload.Length);
            stream.Flush();

            changed = false;
        }

        private static Stream OpenStream(string checksumFilePath, bool onClient, bool readOnly)
        {
            var watch = Stopwatch.StartNew();
            var firstTry = true;
            Stream stream;

            while (true)
            {
                try
                {
                    // A missing file in read-only mode yields an empty in-memory manifest, so
                    // nothing is created on disk and Dispose never writes.
                    if (readOnly && !File.Exists(checksumFilePath))
                    {
                        stream = new MemoryStream(Array.Empty<byte>());
                        break;
                    }

                    if (readOnly)
                    {
                        // FileShare.ReadWrite lets a reader open the file while a writer holds it.
                        stream = new FileStream(checksumFilePath, FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite);
                        break;
                    }

                    var dir = Path.GetDirectoryName(checksumFilePath);
                    if (!string.IsNullOrWhiteSpace(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }

                    // Sharing only Read lets readers in but makes a second writer fail and wait in
                    // the retry loop.
                    stream = new FileStream(checksumFilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
                    break;
                }
                catch (Exception ex)
                {
                    // Any exception is retried, polling every 100 ms; once 600000 ms have elapsed
                    // the last exception is wrapped and thrown.
                    if (watch.ElapsedMilliseconds > TimeoutMilliseconds)
                    {
                        watch.Stop();
                        WriteLockLog(checksumFilePath, onClient, isError: true);
                        throw new ApplicationException($"File '{checksumFilePath}' is locked more then 10 minutes", ex);
                    }

                    // Only the first failure is logged as a warning, so a long wait produces one
                    // warning and at most one error.
                    if (firstTry)
                    {
                        WriteLockLog(checksumFilePath, onClient, isError: false);
                        firstTry = false;
                    }

                    Thread.Sleep(100);
                }
            }

            return stream;
        }

        private static void WriteLockLog(string checksumFilePath, bool onClient, bool isError)
        {
            // The onClient flag selects the client or server event-log writer, each with its own
            // source name and event id.
            if (onClient)
            {
                WindowsLog.WriteClientWindowsApplicationLog(
                    $"File '{checksumFilePath}' is locked{(isError ? " more then 10 minutes" : string.Empty)}",
                    isError ? WindowsLog.LogType.Error : WindowsLog.LogType.Warning,
                    2010,
                    "TALTATIA Client",
                    "Application");
            }
            else
            {
                WindowsLog.WriteServerWindowsApplicationLog(
                    $"File '{checksumFilePath}' is locked{(isError ? " more then 10 minutes" : string.Empty)}",
                    isError ? WindowsLog.LogType.Error : WindowsLog.LogType.Warning,
                    1005,
                    "TALTATIA Server",
                    "Application");
            }
        }

        private static string NormalizeKey(string relativeFileName) =>
            (relativeFileName ?? string.Empty).ToLowerInvariant();
    }
}
