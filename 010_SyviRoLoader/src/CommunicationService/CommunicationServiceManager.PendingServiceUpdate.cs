/*
 * Supplies helpers for the service's file sync, self-update and named-pipe transport. The path
 * helpers split and strip runtime, vendor and client-version segments from content folders, and
 * the sync helpers cache checksum files per root and copy verified files out of the all-users
 * folder. The self-heal pass reads a key=value pending-update file, works out whether an update
 * helper may still be running, and then either confirms or deletes that state or rewrites the
 * service ImagePath. Self-heal relies on shared fields (start ticks, helper launch ticks,
 * in-progress and switch flags, missing-path counters) that are read and written through
 * Interlocked where they are 64-bit or act as guards. The pipe server loop accepts connections one
 * instance at a time, admits them through a semaphore, and hands each one to a background task
 * that reads a length-prefixed first envelope.
 */
using SyviRo.Loader.CommunicationCore;
using SyviRo.Loader.CommunicationCore.LoaderCore;
using SyviRo.Loader.CommunicationCore.NamedPipes;
using SyviRo.Loader.CommunicationCore.Tcp;
using SyviRo.Loader.CommunicationCore.Tcp.Shared;
using SyviRo.Loader.CommunicationCore.Utils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using static SyviRo.Loader.CommunicationCore.ClientHelper;
using static System.Runtime.InteropServices.RuntimeInformation;

namespace SyviRo.Loader.CommunicationService
{
    public partial class CommunicationServiceManager
    {
        /// <summary>
        /// Rozpozná runtime složku ve tvaru Runtime\{verze}, i když je content folder zapsaný s prefixem Vendors.
        /// </summary>
        static bool TryParseRuntimeStorageFolder(string? contentFolder, out string? runtimeFolder, out string runtimeRelativeFolder) {
            // Both outputs are set before any early return, so on false the caller always gets a
            // null runtime folder and an empty relative folder.
            runtimeFolder = null;
            runtimeRelativeFolder = string.Empty;
            string normalized = NormalizeContentFolder(contentFolder);
            // A blank result from NormalizeContentFolder means there is nothing to match, so the
            // folder is not treated as a runtime folder.
            if (string.IsNullOrWhiteSpace(normalized)) {
                return false;
            }
            // Only the backslash form of the prefix is stripped here, and only once; for example
            // "Vendors\<alias>\8.0.1\bin" becomes "<alias>\8.0.1\bin" before the segments are
            // split.
            if (normalized.StartsWith("Vendors\\", StringComparison.OrdinalIgnoreCase)) {
                normalized = normalized.Substring("Vendors\\".Length);
            }
            // The first segment must equal WinLoaderRuntimeAliasFolderName, ignoring case; any
            // other root, or a path with no segment at all, is rejected.
            if (!TrySplitFirstPathSegment(normalized, out string? runtimeRoot, out string rest) ||
                !runtimeRoot.Equals(WinLoaderRuntimeAliasFolderName, StringComparison.OrdinalIgnoreCase)) {
                return false;
            }
            // The second segment is the version, and everything after it becomes runtimeRest,
            // which is empty when the path ends at the version folder.
            if (!TrySplitFirstPathSegment(rest, out string? runtimeVersion, out string runtimeRest) ||
                string.IsNullOrWhiteSpace(runtimeVersion)) {
                return false;
            }
            // Version.TryParse needs two to four numeric components, so "8.0.1" passes while "8"
            // or "latest" make the whole folder a non-runtime path.
            if (!Version.TryParse(runtimeVersion, out _)) {
                return false;
            }
            // The result is rebuilt from the constant rather than the input text, so
            // "<alias>\8.0.1\bin\x.dll" yields runtimeFolder "<alias>\8.0.1" (with the constant's
            // casing) and relative folder "bin\x.dll".
            runtimeFolder = Path.Combine(WinLoaderRuntimeAliasFolderName, runtimeVersion);
            runtimeRelativeFolder = runtimeRest ?? string.Empty;
            return true;
        }

        static ChecksumFile GetOrAcquireAdditionalChecksumFile(FileSyncState state, string rootPath) {
            // A null state or blank root returns null despite the non-nullable return type, so
            // callers must check the result before use.
            if (state == null || string.IsNullOrWhiteSpace(rootPath)) {
                return null!;
            }
            // Reusing the cached instance means repeated calls for one root share a single
            // ChecksumFile; the dictionary this method creates compares keys ordinally ignoring
            // case, so "C:\A" and "c:\a" hit the same entry.
            if (state.AdditionalChecksumFiles != null &&
                state.AdditionalChecksumFiles.TryGetValue(rootPath, out ChecksumFile cachedChecksumFile)) {
                return cachedChecksumFile;
            }
            // Goes through the state's ChecksumFileManager when one is attached and otherwise
            // builds a ChecksumFile directly, passing the same arguments either way.
            ChecksumFile checksumFile = state.ChecksumFileManager != null
                ? state.ChecksumFileManager.Acquire(rootPath, null, true, false, "")
                : new ChecksumFile(rootPath, null, true, false, "");
            // The cache dictionary is created lazily on the first miss and the new instance is
            // stored, so the next call for this root returns it from the cache branch above.
            state.AdditionalChecksumFiles ??= new Dictionary<string, ChecksumFile>(StringComparer.OrdinalIgnoreCase);
            state.AdditionalChecksumFiles[rootPath] = checksumFile;
            return checksumFile;
        }

        /// <summary>
        /// Odstraní jeden nebo více runtime labelů na začátku relativní cesty.
        /// </summary>
        static string StripLeadingRuntimeLabels(string? relativePath) {
            // Null becomes an empty string, and an empty or blank path comes back unchanged
            // because the split below fails at once.
            string current = relativePath ?? string.Empty;
            // Removes leading segments for as long as each one parses as a runtime label with a
            // major above zero, and stops at the first segment that does not. If at least one
            // segment is stripped, the result is in backslash form; if none is, the input string
            // is returned as given.
            while (TrySplitFirstPathSegment(current, out string? firstSegment, out string rest) &&
                   RuntimeVersionHelper.TryParseRuntimeLabel(firstSegment, out int major) &&
                   major > 0) {
                current = rest;
            }
            return current;
        }

        /// <summary>
        /// Splits off the first path segment and is shared by the runtime-folder and runtime-label
        /// helpers; it returns false only when nothing is left after normalization.
        /// </summary>
        static bool TrySplitFirstPathSegment(string? path, out string? firstSegment, out string remaining) {
            firstSegment = null;
            remaining = string.Empty;
            if (string.IsNullOrWhiteSpace(path)) {
                return false;
            }
            // Forward slashes become backslashes and leading separators are dropped, so "/a/b" is
            // handled as "a\b".
            string normalized = path.Replace('/', '\\').TrimStart('\\');
            if (string.IsNullOrWhiteSpace(normalized)) {
                return false;
            }
            int separatorIndex = normalized.IndexOf('\\');
            // A path without a separator is a single segment, for example "bin" gives first "bin"
            // and remaining "".
            if (separatorIndex < 0) {
                firstSegment = normalized;
                return true;
            }
            firstSegment = normalized.Substring(0, separatorIndex);
            // A trailing separator leaves remaining empty ("a\" gives "a" and ""), while a doubled
            // separator keeps one ("a\\b" gives "a" and "\b", which the next call trims).
            remaining = separatorIndex + 1 < normalized.Length ? normalized.Substring(separatorIndex + 1) : string.Empty;
            return true;
        }

        /// <summary>
        /// True, pokud první segment cesty vypadá jako verze klienta a liší se od aktuální verze klienta.
        /// </summary>
        static bool StartsWithDifferentClientVersionFolder(string? contentFolder, string clientVersion) {
            // A blank folder or blank current version always counts as "not another version".
            if (string.IsNullOrWhiteSpace(contentFolder) || string.IsNullOrWhiteSpace(clientVersion)) {
                return false;
            }
            string normalized = contentFolder.Replace('/', '\\').TrimStart('\\');
            if (string.IsNullOrEmpty(normalized)) {
                return false;
            }
            int slashIndex = normalized.IndexOf('\\');
            // Only the first segment is examined; the rest of the path does not affect the result.
            string headSegment = slashIndex < 0 ? normalized : normalized.Substring(0, slashIndex);
            // Segments that do not have the four-part version shape, such as "bin" or "Runtime",
            // belong to the normal tree and return false.
            if (!LooksLikeClientVersion(headSegment)) {
                return false;
            }
            // Pokud je první segment stejný jako aktuální verze, jde o normální strom klienta.
            // Pokud je jiný a vypadá jako verze klienta, obsahuje cestu pro jinou verzi.
            return !headSegment.Equals(clientVersion, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True pokud segment vypadá jako verze klienta, např. 2.3.21.0.
        /// </summary>
        static bool LooksLikeClientVersion(string? folderName) {
            if (string.IsNullOrWhiteSpace(folderName)) {
                return false;
            }
            if (folderName.Count(ch => ch == '.') != 3) {
                return false;
            }
            // The parse rejects non-numeric parts, so "a.b.c.d" has the right dot count but still
            // returns false.
            return Version.TryParse(folderName, out Version? _);
        }

        /// <summary>
        /// Relativní cesta souboru složená z content folderu a názvu souboru.
        /// </summary>
        static string BuildRelativeFilePath(string? contentFolder, string? fileName) {
            // With a folder, the parts are joined using the platform separator, so ("bin",
            // "a.dll") gives "bin\a.dll" on Windows; a null file name adds nothing.
            if (!string.IsNullOrEmpty(contentFolder)) {
                return Path.Combine(contentFolder!, fileName ?? string.Empty);
            }
            // Without a folder, the bare file name is the relative path, and null becomes an empty
            // string.
            return fileName ?? string.Empty;
        }

        /// <summary>
        /// Odstraní prefix vendor folderu buď ve standardním relativním tvaru klienta nebo i ve tvaru
        /// Vendors\{Vendor}\{verze}\...
        /// </summary>
        static string StripVendorFolderPrefix(string? contentFolder, string? vendorFolder) {
            // When either argument is empty, the content folder is returned exactly as given,
            // without slash conversion or trimming; only null is turned into an empty string.
            if (string.IsNullOrEmpty(contentFolder) || string.IsNullOrEmpty(vendorFolder)) {
                return contentFolder ?? string.Empty;
            }
            // Both sides are brought to backslash form with separators trimmed at both ends, so
            // "/Acme/1.0/" and "Acme\1.0" compare equal in the checks below.
            string normalizedContentFolder = contentFolder.Replace('/', '\\').Trim('\\');
            string normalizedVendorFolder = vendorFolder.Replace('/', '\\').Trim('\\');
            if (normalizedContentFolder.Length == 0 || normalizedVendorFolder.Length == 0) {
                return normalizedContentFolder;
            }
            // A content folder that is the vendor folder itself has no remainder.
            if (normalizedContentFolder.Equals(normalizedVendorFolder, StringComparison.OrdinalIgnoreCase)) {
                return string.Empty;
            }
            // The prefix has to be followed by a separator, so vendor "V1" strips "V1\bin" to
            // "bin" but leaves "V12\bin" untouched.
            if (normalizedContentFolder.StartsWith(normalizedVendorFolder + "\\", StringComparison.OrdinalIgnoreCase)) {
                return normalizedContentFolder.Substring(normalizedVendorFolder.Length + 1);
            }
            // When the vendor folder parses as a vendor-version identifier, three more spellings
            // are tried in turn: FolderPrefix plus version, Name\version, and
            // Vendors\Name\version. The first one that matches wins.
            if (VendorRegistry.TryParseVendorVersionIdentifier(normalizedVendorFolder, out VendorInfo? vendor, out string versionPart)) {
                string visibleFolder = vendor.FolderPrefix + versionPart;
                if (normalizedContentFolder.Equals(visibleFolder, StringComparison.OrdinalIgnoreCase)) {
                    return string.Empty;
                }
                if (normalizedContentFolder.StartsWith(visibleFolder + "\\", StringComparison.OrdinalIgnoreCase)) {
                    return normalizedContentFolder.Substring(visibleFolder.Length + 1);
                }
                string visibleManifestPath = vendor.Name + "\\" + versionPart;
                if (normalizedContentFolder.Equals(visibleManifestPath, StringComparison.OrdinalIgnoreCase)) {
                    return string.Empty;
                }
                if (normalizedContentFolder.StartsWith(visibleManifestPath + "\\", StringComparison.OrdinalIgnoreCase)) {
                    return normalizedContentFolder.Substring(visibleManifestPath.Length + 1);
                }
                string prefixedVendorRelativePath = "Vendors\\" + visibleManifestPath;
                if (normalizedContentFolder.Equals(prefixedVendorRelativePath, StringComparison.OrdinalIgnoreCase)) {
                    return string.Empty;
                }
                if (normalizedContentFolder.StartsWith(prefixedVendorRelativePath + "\\", StringComparison.OrdinalIgnoreCase)) {
                    return normalizedContentFolder.Substring(prefixedVendorRelativePath.Length + 1);
                }
            }
            // If no form matches, the normalized content folder is returned, so the result is
            // always in backslash form with trimmed ends.
            return normalizedContentFolder;
        }

        /// <summary>Hledá soubor ve sdílené složce pro všechny uživatele a při shodě CRC ho zkopíruje do složky klienta.</summary>
        static bool TryFindInAllUsers(string userFolderPathClient, string sharedAllFolder, ChecksumFile sharedChecksumFile, ChecksumFile checksumFile, string clientVersion, string fileRelativePath, string crc, string? vendorName, string? vendorFolder) {
            // Any exception from the checks, the directory creation or the copy is swallowed, and
            // the method then returns false.
            try {
                string sourceFile = Path.Combine(sharedAllFolder, fileRelativePath);
                // The shared copy's checksum entry is verified first, so a file whose CRC does not
                // match in the all-users store is never copied.
                if (!sharedChecksumFile.CheckFileCrc(fileRelativePath, crc, false)) {
                    return false;
                }
                if (!File.Exists(sourceFile)) {
                    return false;
                }
                // Files for this branch are copied straight into the client's version tree,
                // overwriting any existing file.
                if (VendorRegistry.SyviRo(vendorName)) {
                    string destinationFile = Path.Combine(userFolderPathClient, clientVersion, fileRelativePath);
                    string destinationDir = Path.GetDirectoryName(destinationFile)!;
                    if (!string.IsNullOrEmpty(destinationDir) && !Directory.Exists(destinationDir)) {
                        Directory.CreateDirectory(destinationDir);
                    }
                    File.Copy(sourceFile, destinationFile, true);
                }
                else {
                    // Other vendors receive the file in their vendor storage root under
                    // vendorFolder, which this path assumes is non-null.
                    string vendorRoot = ClientHelper.GetVendorStorageRootForClientRoot(userFolderPathClient, true);
                    string vendorDestinationFile = Path.Combine(vendorRoot, vendorFolder!, fileRelativePath);
                    string vendorDestinationDir = Path.GetDirectoryName(vendorDestinationFile)!;
                    if (!string.IsNullOrEmpty(vendorDestinationDir) && !Directory.Exists(vendorDestinationDir)) {
                        Directory.CreateDirectory(vendorDestinationDir);
                    }
                    File.Copy(sourceFile, vendorDestinationFile, true);
                    string versionDestinationFile = Path.Combine(userFolderPathClient, clientVersion, fileRelativePath);
                    string versionDestinationDir = Path.GetDirectoryName(versionDestinationFile)!;
                    if (!string.IsNullOrEmpty(versionDestinationDir) && !Directory.Exists(versionDestinationDir)) {
                        Directory.CreateDirectory(versionDestinationDir);
                    }
                    // The version-tree path is then hard-linked to the vendor copy where possible,
                    // or else filled by a copy, so both locations end up with the same content.
                    HardLinkHelper.CreateHardLinkOrCopy(versionDestinationFile, vendorDestinationFile, out _);
                }
                // Success is decided by re-checking the CRC against the client's own checksum
                // file. A false result here can therefore follow a copy that already happened.
                return checksumFile.CheckFileCrc(fileRelativePath, crc, true);
            }
            catch {
            }
            return false;
        }

        /// <summary>
        /// Returns true as soon as any argument contains the marker substring; a null or empty
        /// array returns false.
        /// </summary>
        static bool IsSaAddress(string[] args) {
            if (args == null || args.Length == 0) {
                return false;
            }
            foreach (string arg in args) {
                if (arg.Contains("#SA=")) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Transport-only helper pro první envelope: přečte length-prefixed frame,
        /// případně dočte chunked payload, a vrací parsovanou obálku.
        /// </summary>
        static async Task<NamedPipeEnvelope<JsonElement>?> TryReadFirstEnvelopeAsync(NamedPipeServerStream pipeServer, CancellationToken cancellationToken) {
            // The first four bytes are the frame length, decoded by BitConverter in the machine's
            // byte order. If the pipe closes while this prefix is being read, the exception
            // propagates to the caller instead of producing null.
            int length = BitConverter.ToInt32(await ReadExactAsync(pipeServer, 4, cancellationToken), 0);
            // Zero, negative and oversized lengths are rejected before any buffer of that size is
            // allocated.
            if (length <= 0 || length > NamedPipeLimits.MaxPayloadBytes) {
                TaltatiaTcpShared.Fail("TryReadFirstEnvelopeAsync rejected unsupported legacy/invalid frame length: {0}", length);
                return null;
            }
            byte[] messageBytes = await ReadExactAsync(pipeServer, length, cancellationToken);
            try {
                // When the first frame marks a chunked payload, the remaining chunks are read from
                // the same pipe and the reassembled bytes replace messageBytes.
                if (NamedPipeFraming.IsChunkedPayload(messageBytes)) {
                    messageBytes = await NamedPipeFraming.ReadChunkedPayloadAsync(pipeServer, messageBytes, cancellationToken);
                }
                // Chunk-reading and JSON errors are both logged and turned into null, which
                // ProcessClientRequest takes as "no request".
                return NamedPipeFraming.DeserializeEnvelope<JsonElement>(messageBytes);
            }
            catch (Exception ex) {
                TaltatiaTcpShared.Fail("TryReadFirstEnvelopeAsync invalid JSON {0}", ex);
                return null;
            }
        }

        /// <summary>
        /// Returns exactly length bytes, or throws; a partial buffer is never returned.
        /// </summary>
        static async Task<byte[]> ReadExactAsync(Stream stream, int length, CancellationToken cancellationToken) {
            byte[] buffer = new byte[length];
            int offset = 0;
            while (offset < length) {
                // ReadAsync may return fewer bytes than asked for, so the loop keeps reading into
                // the remaining slice; for a length of 4, reads of 3 and then 1 fill the buffer.
                int read = await stream.ReadAsync(buffer.AsMemory(offset, length - offset), cancellationToken);
                // A zero-byte read means the other end has closed, which becomes an
                // EndOfStreamException instead of an endless loop.
                if (read == 0) {
                    throw new EndOfStreamException("Named pipe stream closed while reading.");
                }
                offset += read;
            }
            return buffer;
        }

        StartNonvisualResult ExecuteCommunicationCoreForWin(string[] args, string clientType, string userFolderPath, string runtimeLabel, out LoaderCommunicationTcpClient? tcpLoaderClient, out ServerAddress? serverAddress) {
            try {
                // The communication core must pass its readiness check before it is used; on
                // failure the readiness message is returned with an ERROR status.
                if (!TryEnsureCurrentServiceCommunicationCoreReady(out string message)) {
                    tcpLoaderClient = null;
                    serverAddress = null;
                    return new StartNonvisualResult {
                        Status = "ERROR",
                        Message = message
                    };
                }
                Communication communication = new Communication();
                // A new Communication instance is created for each call, and its outputs pass
                // straight to the caller.
                return communication.StartNonvisualForWin(args, clientType, userFolderPath, runtimeLabel, out tcpLoaderClient, out serverAddress);
            }
            catch (Exception ex) {
                TaltatiaTcpShared.Fail("ExecuteCommunicationCoreForWin error: {0}", ex);
                tcpLoaderClient = null;
                serverAddress = null;
                return new StartNonvisualResult {
                    Status = "ERROR",
                    Message = ex.Message
                };
            }
        }

        void InitializeServiceStartTicks() {
            // Environment.TickCount64 counts milliseconds since system start and is unaffected by
            // wall-clock changes, so uptime survives clock adjustments.
            _serviceStartTicks = Environment.TickCount64;
        }

        /// <summary>
        /// Doba běhu aktuální instance služby; nula, dokud start nebyl zaznamenán.
        /// </summary>
        TimeSpan GetServiceUptime() {
            // The 64-bit value is read with Interlocked so it cannot be torn against a concurrent
            // write, and zero means the start time was never recorded.
            long startTicks = Interlocked.Read(ref _serviceStartTicks);
            if (startTicks == 0) {
                return TimeSpan.Zero;
            }
            // For example, a start at 10000 and a current count of 70000 give 60 seconds; a
            // non-positive difference is clamped to zero.
            long elapsed = Environment.TickCount64 - startTicks;
            if (elapsed <= 0) {
                return TimeSpan.Zero;
            }
            return TimeSpan.FromMilliseconds(elapsed);
        }

        /// <summary>
        /// Returns null when the state file is missing, cannot be read, or names neither an old nor
        /// a new executable path.
        /// </summary>
        PendingServiceUpdate? ReadPendingServiceUpdate() {
            try {
                string statePath = GetServiceUpdateStatePath(PendingServiceUpdateFileName);
                if (!File.Exists(statePath)) {
                    return null;
                }
                PendingServiceUpdate pending = new PendingServiceUpdate();
                using FileStream stream = new FileStream(statePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                string? line;
                while ((line = reader.ReadLine()) != null) {
                    int separator = line.IndexOf('=');
                    // Lines without '=' or starting with '=' are skipped. Keys are matched
                    // ignoring case, and a later duplicate key overwrites an earlier one.
                    if (separator <= 0) {
                        continue;
                    }
                    string key = line.Substring(0, separator).Trim();
                    // The value is everything after the first '=', so "Version=1.2=3" gives the
                    // value "1.2=3".
                    string value = line.Substring(separator + 1).Trim();
                    if (string.Equals(key, "TimestampUtc", StringComparison.OrdinalIgnoreCase)) {
                        // RoundtripKind keeps the Kind carried by the text, such as UTC for a
                        // trailing "Z"; an unparsable timestamp is ignored.
                        if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime parsedTimestamp)) {
                            pending.TimestampUtc = parsedTimestamp;
                        }
                    }
                    else if (string.Equals(key, "Version", StringComparison.OrdinalIgnoreCase)) {
                        pending.Version = value;
                    }
                    else if (string.Equals(key, "OldImagePath", StringComparison.OrdinalIgnoreCase)) {
                        // The raw text is kept even when it cannot be parsed, while OldExePath is
                        // set only for an image path that parses.
                        pending.RawOldImagePath = value;
                        if (TryParseServiceImagePath(value, out string exePath, out _)) {
                            pending.OldExePath = exePath;
                        }
                    }
                    else if (string.Equals(key, "NewImagePath", StringComparison.OrdinalIgnoreCase)) {
                        if (TryParseServiceImagePath(value, out string exePath, out _)) {
                            pending.NewExePath = exePath;
                        }
                    }
                    else if (string.Equals(key, "HelperGeneration", StringComparison.OrdinalIgnoreCase) &&
                             int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int helperGeneration)) {
                        pending.HelperGeneration = helperGeneration;
                    }
                }
                // A plan with neither executable path is treated as if no pending update existed.
                if (string.IsNullOrWhiteSpace(pending.OldExePath) && string.IsNullOrWhiteSpace(pending.NewExePath)) {
                    return null;
                }
                if (pending.TimestampUtc == default) {
                    // Without a usable timestamp, the file's last write time in UTC is used, so
                    // expiry can still be measured.
                    pending.TimestampUtc = File.GetLastWriteTimeUtc(statePath);
                }
                return pending;
            }
            catch (Exception ex) {
                // Read errors are logged with the message only and reported as "no pending
                // update".
                TaltatiaTcpShared.Fail("Unable to read pending service update: {0}", ex.Message);
                return null;
            }
        }

        void DeletePendingServiceUpdate(string reason) {
            try {
                string statePath = GetServiceUpdateStatePath(PendingServiceUpdateFileName);
                // A missing file means there is nothing to delete and nothing to log.
                if (!File.Exists(statePath)) {
                    return;
                }
                File.Delete(statePath);
                // The reason is used only in the log entry; any failure to delete is logged and
                // never thrown.
                TaltatiaTcpShared.Info("Pending service update state removed ({0}).", reason);
            }
            catch (Exception ex) {
                TaltatiaTcpShared.Fail("Unable to remove pending service update state: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Práh životnosti helperu podle generace plánu — plán generace 2 a vyšší používá aktuální práh,
        /// starší plán bez generace původní práh.
        /// </summary>
        static TimeSpan GetHelperLifetimeThreshold(PendingServiceUpdate? pending) {
            // A missing plan, or a generation below 2 (including a plan with no generation line),
            // gets the legacy threshold, and generation 2 and above get the current one.
            if (pending == null || pending.HelperGeneration < 2) {
                return LegacyHelperLifetimeThreshold;
            }
            return CurrentHelperLifetimeThreshold;
        }

        static bool IsPendingServiceUpdateExpired(PendingServiceUpdate pending) {
            // A plan without a timestamp never expires here; ReadPendingServiceUpdate normally
            // fills the timestamp from the file time.
            if (pending == null || pending.TimestampUtc == default) {
                return false;
            }
            return DateTime.UtcNow - pending.TimestampUtc > PendingServiceUpdateMaxAge;
        }

        /// <summary>
        /// True only for a live, unexpired plan when either a helper was launched from this
        /// instance within the lifetime threshold or the service itself started within it.
        /// </summary>
        bool IsServiceUpdateHelperPossiblyRunning() {
            PendingServiceUpdate? pending = ReadPendingServiceUpdate();
            if (pending == null || IsPendingServiceUpdateExpired(pending)) {
                return false;
            }
            TimeSpan threshold = GetHelperLifetimeThreshold(pending);
            long helperTicks = Interlocked.Read(ref _lastHelperLaunchTicks);
            // For example, with a five-minute threshold and a launch two minutes ago, the helper
            // counts as possibly running whatever the uptime is.
            if (helperTicks != 0 && Environment.TickCount64 - helperTicks < (long)threshold.TotalMilliseconds) {
                return true;
            }
            // This fallback covers a helper that launched before this service instance started;
            // uptime is zero until InitializeServiceStartTicks has run.
            return GetServiceUptime() < threshold;
        }

        void MarkServiceUpdateHelperLaunched() {
            // The write is atomic, so IsServiceUpdateHelperPossiblyRunning always reads either the
            // old or the new value.
            Interlocked.Exchange(ref _lastHelperLaunchTicks, Environment.TickCount64);
        }

        bool TryGetServiceVersionFromExePath(string? exePath, out Version? version) {
            version = null;
            if (string.IsNullOrWhiteSpace(exePath)) {
                return false;
            }
            // The version comes from the folder that contains the executable, as interpreted by
            // TryGetVersionFromFolder.
            string? folderPath = Path.GetDirectoryName(exePath);
            return TryGetVersionFromFolder(folderPath, out version);
        }

        bool IsInsideCommunicationServiceVersionFolder(string? folderPath) {
            if (string.IsNullOrWhiteSpace(folderPath)) {
                return false;
            }
            // The folder must itself yield a version, and its parent must then match the shared
            // communication-service folder once both are passed through NormalizePath, ignoring
            // case.
            if (!TryGetVersionFromFolder(folderPath, out _)) {
                return false;
            }
            string? parentFolder = Path.GetDirectoryName(folderPath);
            string expectedParentFolder = ClientHelper.GetSharedFolderPathCommunicationService(false);
            if (string.IsNullOrWhiteSpace(parentFolder) || string.IsNullOrWhiteSpace(expectedParentFolder)) {
                return false;
            }
            return string.Equals(NormalizePath(parentFolder), NormalizePath(expectedParentFolder), StringComparison.OrdinalIgnoreCase);
        }

        string? GetRunningServiceExePath() {
            string? processPath = Environment.ProcessPath;
            // The process path is preferred when it names the service executable and exists on
            // disk.
            if (!string.IsNullOrWhiteSpace(processPath) &&
                processPath.EndsWith(CommunicationServiceExecutable, StringComparison.OrdinalIgnoreCase) &&
                File.Exists(processPath)) {
                return processPath;
            }
            // Otherwise the executable is looked for next to the executing assembly; an empty
            // assembly location gives no directory, and the method then returns null.
            string? assemblyFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (string.IsNullOrWhiteSpace(assemblyFolder)) {
                return null;
            }
            string candidate = Path.Combine(assemblyFolder, CommunicationServiceExecutable);
            if (!File.Exists(candidate)) {
                return null;
            }
            return candidate;
        }

        void RunServiceImagePathSelfHeal() {
            // Interactive execution is not a service self-update path.
            if (Environment.UserInteractive) {
                return;
            }
            // Služba už zahájila přepínání — ImagePath neměnit.
            if (_serviceSwitchInitiated) {
                return;
            }
            // CompareExchange returns the earlier value, so only the caller that moves the flag
            // from 0 to 1 runs the pass, and the others return at once.
            if (Interlocked.CompareExchange(ref _selfUpdateInProgress, 1, 0) != 0) {
                // Another self-heal pass is still running.
                return;
            }
            try {
                // The switch flag is checked again under the guard because it may have been set
                // between the first check and acquiring the guard.
                if (_serviceSwitchInitiated) {
                    return;
                }
                // Pending state is resolved first because it may delete the state file, which lets
                // the repair step's helper-running check pass during the same run.
                TryResolvePendingServiceUpdate();
                TryRepairMissingServiceImagePath();
            }
            catch (Exception ex) {
                TaltatiaTcpShared.Fail("Service ImagePath self-heal failed: {0}", ex);
            }
            finally {
                // The guard is released in finally, so an exception in either step cannot block
                // later passes.
                Interlocked.Exchange(ref _selfUpdateInProgress, 0);
            }
        }

        void TryResolvePendingServiceUpdate() {
            PendingServiceUpdate? pending = ReadPendingServiceUpdate();
            if (pending == null) {
                return;
            }
            // An expired plan is deleted, which stops it from blocking ImagePath repair.
            if (IsPendingServiceUpdateExpired(pending)) {
                DeletePendingServiceUpdate("stav je starší než " + PendingServiceUpdateMaxAge);
                return;
            }
            if (GetServiceUptime() < GetHelperLifetimeThreshold(pending)) {
                // Služba je krátce po startu — helper mohl právě spustit reálné přepnutí, ještě nezapsal výsledek.
                return;
            }
            // Without a version for the running executable there is nothing to compare, so the
            // plan is left as it is.
            string? runningExePath = GetRunningServiceExePath();
            if (!TryGetServiceVersionFromExePath(runningExePath, out Version? runningVersion)) {
                return;
            }
            // If the ImagePath cannot be read from the registry, the plan is left untouched for a
            // later pass.
            if (!TryGetServiceImagePath(out string? currentExePath,
                    out string? currentArguments,
                    out string? currentRawImagePath,
                    out RegistryValueKind valueKind)) {
                return;
            }
            // Return values are ignored on purpose: a failed lookup leaves the version null, and
            // every flag below that depends on it becomes false.
            TryGetServiceVersionFromExePath(currentExePath, out Version? currentImageVersion);
            TryGetServiceVersionFromExePath(pending.NewExePath, out Version? newVersion);
            TryGetServiceVersionFromExePath(pending.OldExePath, out Version? oldVersion);

            // The four flags compare the running executable and the registered executable against
            // the plan's old and new versions.
            bool runningIsNew = newVersion != null && newVersion.Equals(runningVersion);
            bool runningIsOld = oldVersion != null && oldVersion.Equals(runningVersion);
            bool imageIsNew = newVersion != null && currentImageVersion != null && newVersion.Equals(currentImageVersion);
            bool imageIsOld = oldVersion != null && currentImageVersion != null && oldVersion.Equals(currentImageVersion);

            if (runningIsNew && imageIsNew) {
                // Helper nestihl záznam uzavřít, ale služba běží na nové verzi a ImagePath na ni ukazuje.
                DeletePendingServiceUpdate("přepnutí na verzi " + runningVersion + " potvrzeno");
                return;
            }
            // Running and registered both on the old version means a rollback has settled, so the
            // plan can be removed.
            if (runningIsOld && imageIsOld) {
                DeletePendingServiceUpdate("rollback na verzi " + runningVersion + " dokončen");
                return;
            }
            // Srovnává se jen případ, kdy běží nová verze, ale ImagePath ukazuje na starou.
            if (!runningIsNew || !imageIsOld) {
                return;
            }
            // A correction is made only when the helper left a rollback trace, so a plan that is
            // merely unfinished is not overridden.
            if (!HasHelperRollbackFootprint(pending, currentRawImagePath)) {
                return;
            }
            // The new ImagePath points to the running executable, keeps the existing arguments,
            // and is written with the value kind read from the registry.
            string selfHealedImagePath = BuildImagePath(runningExePath, currentArguments);
            if (!TryUpdateServiceImagePath(selfHealedImagePath, valueKind)) {
                return;
            }
            TaltatiaTcpShared.Info("Service ImagePath confirmed to the running version {0} (was '{1}').",
                (object?)runningVersion, currentRawImagePath);
            // A warning also goes to the Windows Application log, with the same event id that the
            // missing-executable repair uses.
            WindowsLog.WriteLoaderWindowsApplicationLog(
                string.Format(
                    "Service ImagePath was pointing to version {0} while the service runs version {1}. " +
                    "The update helper reported a failed start even though the new version is running, so ImagePath was corrected to '{2}'.",
                    currentImageVersion, runningVersion, selfHealedImagePath),
                WindowsLog.LogType.Warning,
                1211,
                "DalroTec",
                "Application"
            );
            // The plan is deleted only after the registry write succeeded; a failed write returns
            // early and keeps the plan for the next pass.
            DeletePendingServiceUpdate("ImagePath srovnán na běžící verzi " + runningVersion);
        }

        /// <summary>
        /// Zda helper zanechal stopu rollbacku: verze plánu je mezi selhanými verzemi služby,
        /// nebo ImagePath není zapsaný v uvozovkách.
        /// </summary>
        bool HasHelperRollbackFootprint(PendingServiceUpdate pending, string? rawImagePath) {
            // Either signal is enough: the planned version appears in the failed-version set from
            // LoadFailedServiceVersions, or the ImagePath is unquoted.
            if (pending != null && !string.IsNullOrWhiteSpace(pending.Version) &&
                LoadFailedServiceVersions().Contains(pending.Version)) {
                // Helper already recorded the planned version as failed.
                return true;
            }
            // Leading whitespace is ignored before looking for the opening quote, and a blank
            // ImagePath counts as no trace.
            return !string.IsNullOrWhiteSpace(rawImagePath) && !rawImagePath!.TrimStart().StartsWith("\"", StringComparison.Ordinal);
        }

        bool TryRepairMissingServiceImagePath() {
            // Every early exit before counting resets the tracking, so a repair needs two
            // consecutive passes that both see the same missing executable.
            if (IsServiceUpdateHelperPossiblyRunning()) {
                ResetMissingServiceImagePathTracking();
                return false;
            }
            string sharedServiceFolder = ClientHelper.GetSharedFolderPathCommunicationService(false);
            if (string.IsNullOrWhiteSpace(sharedServiceFolder) || !Directory.Exists(sharedServiceFolder)) {
                ResetMissingServiceImagePathTracking();
                return false;
            }
            if (!TryGetServiceImagePath(out string? currentExePath,
                    out string? arguments,
                    out string? currentRawImagePath,
                    out RegistryValueKind valueKind)) {
                ResetMissingServiceImagePathTracking();
                return false;
            }
            // A blank path or an executable that exists counts as healthy, which clears any
            // earlier observation.
            if (string.IsNullOrWhiteSpace(currentExePath) || File.Exists(currentExePath)) {
                ResetMissingServiceImagePathTracking();
                return false;
            }
            // The count grows only while the same missing path is seen; a different path starts
            // again at 1.
            if (string.Equals(_missingImagePathExe, currentExePath, StringComparison.OrdinalIgnoreCase)) {
                _missingImagePathCount++;
            }
            else {
                _missingImagePathExe = currentExePath;
                _missingImagePathCount = 1;
            }
            // For example, the first pass counts 1 and only logs, and the second pass counts 2 and
            // goes on to the repair.
            if (_missingImagePathCount < 2) {
                // Single observation may be a transient state while the helper is still committing.
                TaltatiaTcpShared.Info("Service ImagePath target is missing ('{0}'), waiting for confirmation.", currentExePath);
                return false;
            }
            // Failures from here on keep the count, so the next pass tries the repair again
            // straight away.
            string? runningExePath = GetRunningServiceExePath();
            if (string.IsNullOrWhiteSpace(runningExePath)) {
                return false;
            }
            // The repair only targets a running executable that sits in a version folder directly
            // under the shared service folder.
            if (!IsInsideCommunicationServiceVersionFolder(Path.GetDirectoryName(runningExePath))) {
                return false;
            }
            string selfHealedImagePath = BuildImagePath(runningExePath, arguments);
            if (!TryUpdateServiceImagePath(selfHealedImagePath, valueKind)) {
                return false;
            }
            // Tracking is cleared only after a successful write.
            ResetMissingServiceImagePathTracking();
            TaltatiaTcpShared.Info("Service ImagePath repaired from '{0}' to '{1}'.", currentRawImagePath, selfHealedImagePath);
            WindowsLog.WriteLoaderWindowsApplicationLog(
                string.Format(
                    "Service ImagePath pointed to a missing executable ('{0}') and was repaired to '{1}'. " +
                    "Without the repair the service would not start after the next reboot.",
                    currentRawImagePath, selfHealedImagePath),
                WindowsLog.LogType.Warning,
                1211,
                "DalroTec",
                "Application"
            );
            return true;
        }

        void ResetMissingServiceImagePathTracking() {
            _missingImagePathExe = null;
            _missingImagePathCount = 0;
        }

        private async Task RunNamedPipeServer(CancellationToken cancellationToken) {
            // Each iteration creates one server instance and waits for a single client; once that
            // client is handed off, the loop creates the next instance, so clients can be served
            // concurrently.
            while (!cancellationToken.IsCancellationRequested) {
                PipeSecurity pipeSecurity;
                try {
                    // The pipe ACL exists only on Windows; elsewhere the pipe is created without one.
                    pipeSecurity = OperatingSystem.IsWindows() ? BuildPipeSecurity() : null;
                    NamedPipeServerStream pipeServer = pipeSecurity == null
                        ? new NamedPipeServerStream("TaltatiaCommunicationPipe", PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous)
                        : NamedPipeServerStreamAcl.Create(
                        "TaltatiaCommunicationPipe",
                        PipeDirection.InOut,
                        NamedPipeServerStream.MaxAllowedServerInstances,
                        PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous,
                        0,
                        0,
                        pipeSecurity);
                    TaltatiaTcpShared.Info("Waiting for client connection on pipe: {0}", "TaltatiaCommunicationPipe");
                    await pipeServer.WaitForConnectionAsync(cancellationToken);
                    TaltatiaTcpShared.Info("Client connected to pipe");
                    // When every slot is taken, the connected pipe is disposed at once, which the
                    // client sees as a disconnect, and the loop goes back to waiting.
                    if (!TryEnterNamedPipeRequestSlot()) {
                        using (pipeServer) {
                            TaltatiaTcpShared.Fail("Rejecting named pipe request because the concurrency limit ({0}) is already reached.",
                                MaxConcurrentNamedPipeRequests);
                            continue;
                        }
                    }
                    // The request runs without being awaited; the slot is released in finally
                    // before the pipe is disposed, so exceptions cannot leak slots.
                    _ = TaltatiaTask.Run(async () => {
                        using (pipeServer) {
                            try {
                                await ProcessClientRequest(pipeServer, cancellationToken);
                            }
                            finally {
                                ReleaseNamedPipeRequestSlot();
                            }
                        }
                    });
                }
                catch (OperationCanceledException) {
                    break;
                }
                catch (Exception ex) {
                    TaltatiaTcpShared.Fail("RunNamedPipeServer error: {0}", ex);
                    // Other errors are logged and followed by a one-second pause, so a persistent
                    // failure cannot spin the loop.
                    if (!cancellationToken.IsCancellationRequested) {
                        await Task.Delay(1000, cancellationToken);
                    }
                }
            }
        }

        private bool TryEnterNamedPipeRequestSlot() {
            // Wait(0) does not block; it returns false at once when no slot is free.
            return _namedPipeRequestLimiter.Wait(0);
        }

        private void ReleaseNamedPipeRequestSlot() {
            // Each successful TryEnterNamedPipeRequestSlot must be matched by exactly one release
            // here.
            _namedPipeRequestLimiter.Release();
        }

        private async Task ProcessClientRequest(
            NamedPipeServerStream pipeServer,
            CancellationToken cancellationToken
        ) {
            // The active-request counter is incremented before reading and decremented in finally,
            // so it counts every request in progress, including failed ones.
            Interlocked.Increment(ref _activeClientRequests);
            try {
                NamedPipeEnvelope<JsonElement>? request = await TryReadFirstEnvelopeAsync(pipeServer, cancellationToken);
                // A rejected or unreadable first frame ends the request quietly, without a reply.
                if (request is null) {
                    return;
                }

                await ProcessClientRequestV2(pipeServer, request, cancellationToken);
            }
            catch (Exception ex) {
                // Exceptions, including a pipe closing during the length read, are logged here and
                // not rethrown into the background task.
                TaltatiaTcpShared.Fail("ProcessClientRequest error: {0}", ex);
            }
            finally {
                Interlocked.Decrement(ref _activeClientRequests);
            }
        }

        static PipeSecurity BuildPipeSecurity() {
            PipeSecurity pipeSecurity = new PipeSecurity();
            // The ACL holds three allow rules: full control for LocalSystem and Administrators,
            // and read/write for the SID from CreateInteractivePipeClientSid. This method adds no
            // other entries.
            SecurityIdentifier interactiveClientSid = CommunicationServiceSecurityGuards.CreateInteractivePipeClientSid();
            SecurityIdentifier systemSid = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
            SecurityIdentifier administratorsSid = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            pipeSecurity.AddAccessRule(new PipeAccessRule(systemSid, PipeAccessRights.FullControl, AccessControlType.Allow));
            pipeSecurity.AddAccessRule(new PipeAccessRule(administratorsSid, PipeAccessRights.FullControl, AccessControlType.Allow));
            pipeSecurity.AddAccessRule(new PipeAccessRule(interactiveClientSid, PipeAccessRights.ReadWrite, AccessControlType.Allow));
            return pipeSecurity;
        }
    }
}
