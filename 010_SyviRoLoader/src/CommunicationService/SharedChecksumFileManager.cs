/*
 * Acquire and Release pair up around a map of per-path entries. A caller either joins an open
 * instance by raising its count, or it takes the entry's semaphore, re-reads the map under
 * syncRoot and creates the ChecksumFile there. All count changes happen under syncRoot, but the
 * semaphore wait happens outside it. When the count falls to zero the entry leaves the map, and
 * its ChecksumFile is disposed after the lock is released.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using SyviRo.Loader.CommunicationCore;
using SyviRo.Loader.CommunicationCore.Tcp.Shared;
using SyviRo.Loader.CommunicationCore.Utils;

namespace SyviRo.Loader.CommunicationService;

/// <summary>
/// Shares one ChecksumFile per checksum path among callers and keeps a reference count. A caller
/// holds the entry's semaphore only while it waits to open the file.
/// </summary>
internal sealed class SharedChecksumFileManager {
    /// <summary>
    /// Limit on the semaphore wait; exceeding it throws ChecksumFileLockTimeoutException with the
    /// key.
    /// </summary>
    [TaltatiaStaticConstantOK]
    private static readonly TimeSpan AcquireTimeout = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Keys are full checksum file paths compared case-insensitively, so
    /// "C:\App\ClientChecksum.md5" and "c:\app\clientchecksum.md5" share one entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, Entry> entries = new(StringComparer.OrdinalIgnoreCase);
    private readonly object syncRoot = new();

    /// <summary>
    /// Only the caller that creates the file decides altFileBaseDirectory, onClient and readOnly;
    /// later callers on the same path get the existing instance whatever they pass. Each successful
    /// call needs one matching Release.
    /// </summary>
    public ChecksumFile Acquire(string fileBaseDirectory, string altFileBaseDirectory = null, bool onClient = true, bool readOnly = false, string checkFileName = "") {
        var key = this.BuildKey(fileBaseDirectory, checkFileName);
        var entry = this.GetOrCreateEntry(key);
        var acquiredSemaphore = false;

        try {
            lock (this.syncRoot) {
                if (entry.ReferenceCount > 0) {
                    entry.ReferenceCount++;
                    return entry.ChecksumFile;
                }
            }

            // The wait runs outside syncRoot, so Acquire and Release on other paths keep running
            // meanwhile.
            acquiredSemaphore = entry.Semaphore.Wait(AcquireTimeout);

            if (!acquiredSemaphore) {
                throw new ChecksumFileLockTimeoutException(key, AcquireTimeout);
            }

            lock (this.syncRoot) {
                // Release may have removed this entry while this caller waited; the entry now in
                // the map, or a new one, is used then. The permit is given back at once, since the
                // file is created under the lock.
                var current = this.entries.GetOrAdd(key, _ => new Entry());
                entry.Semaphore.Release();
                acquiredSemaphore = false;
                entry = current;

                // Another caller may have created the file while this one waited; the shared
                // instance is then returned.
                if (entry.ReferenceCount > 0) {
                    entry.ReferenceCount++;
                    return entry.ChecksumFile;
                }

                var checksumFile = new ChecksumFile(fileBaseDirectory, altFileBaseDirectory, onClient, readOnly, checkFileName);
                entry.ChecksumFile = checksumFile;
                entry.ReferenceCount = 1;
                return checksumFile;
            }
        } catch {
            // The permit is still held only when the failure came before the second locked block
            // gave it back.
            if (acquiredSemaphore) {
                entry.Semaphore.Release();
            }

            throw;
        }
    }

    public void Release(string fileBaseDirectory, string checkFileName = "") {
        var key = this.BuildKey(fileBaseDirectory, checkFileName);
        Entry removedEntry = null;

        lock (this.syncRoot) {
            if (!this.entries.TryGetValue(key, out var entry)) {
                return;
            }

            // A count at or below zero removes the entry; an unknown path is ignored.
            entry.ReferenceCount--;
            if (entry.ReferenceCount <= 0) {
                this.entries.TryRemove(key, out _);
                removedEntry = entry;
            }
        }

        // Disposal runs outside syncRoot, so a slow Dispose does not block other callers.
        this.FinalizeEntry(key, removedEntry);
    }

    /// <summary>
    /// Finds the entry by instance identity with a linear scan; an instance not in the map is
    /// ignored.
    /// </summary>
    public void Release(ChecksumFile checksumFile) {
        if (checksumFile == null) {
            return;
        }

        string removedKey = null;
        Entry removedEntry = null;

        lock (this.syncRoot) {
            foreach (var item in this.entries) {
                if (!ReferenceEquals(item.Value.ChecksumFile, checksumFile)) {
                    continue;
                }

                item.Value.ReferenceCount--;
                if (item.Value.ReferenceCount > 0) {
                    break;
                }

                removedKey = item.Key;
                removedEntry = item.Value;
                break;
            }

            if (removedKey != null) {
                this.entries.TryRemove(removedKey, out _);
            }
        }

        this.FinalizeEntry(removedKey, removedEntry);
    }

    private Entry GetOrCreateEntry(string key) {
        return this.entries.GetOrAdd(key, _ => new Entry());
    }

    /// <summary>
    /// Dispose errors are swallowed, so Release does not throw for them.
    /// </summary>
    private void FinalizeEntry(string key, Entry entry) {
        if (entry == null) {
            return;
        }

        try {
            entry.ChecksumFile?.Dispose();
        } catch (Exception) {
        }
    }

    private string BuildKey(string fileBaseDirectory, string checkFileName) {
        // A null or empty name means ClientChecksum.md5, so Acquire(dir) and Acquire(dir,
        // "ClientChecksum.md5") share one entry.
        var checksumName = string.IsNullOrEmpty(checkFileName) ? "ClientChecksum.md5" : checkFileName;
        return Path.Combine(fileBaseDirectory, checksumName);
    }

    private sealed class Entry {
        public ChecksumFile ChecksumFile {
            get; set;
        }

        public int ReferenceCount {
            get; set;
        }

        public SemaphoreSlim Semaphore {
            get;
        } = new(1, 1);
    }
}
