/*
 * Reads zip archives in-process in two ways: one call lists a page of entry metadata, the other
 * returns one entry's bytes up to a byte cap. Each call opens its own read stream that still lets
 * others read, write or delete the file, and disposes the archive before returning. For that
 * reason PBZipEntryInfo and PBZipEntryContent hold values copied out of the entry rather than the
 * live ZipArchiveEntry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq; // ReSharper disable once CheckNamespace

namespace SyviRo.Utils
{
    public static class PBZip
    {
        // Native .NET-ZIP-Helper: liest Metadaten und
        // einzelne EntryContents in-process via System.IO.Compression.ZipArchive.
        public static List<PBZipEntryInfo> ListEntries(string zipFileName, int skip, int take, out int totalCount)
        {
            // Skip and take page through the entries; for example, skip 10 and take 5 on 30
            // entries returns entries 10 to 14 (zero-based) with totalCount 30.
            if (skip < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(skip));
            }
            if (take < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(take));
            }

            List<PBZipEntryInfo> result = new List<PBZipEntryInfo>();
            using (FileStream stream = OpenRead(zipFileName))
            using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Read))
            {
                // totalCount covers the whole archive whatever the paging, so take 0 still reports
                // it while returning an empty list.
                totalCount = archive.Entries.Count;
                int index = 0;
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    if (index < skip)
                    {
                        index++;
                        continue;
                    }
                    // Once the page is full, enumeration stops early instead of walking the
                    // remaining entries.
                    if (result.Count >= take)
                    {
                        break;
                    }
                    result.Add(new PBZipEntryInfo(entry));
                    index++;
                }
            }
            return result;
        }

        public static PBZipEntryContent ReadEntry(string zipFileName, string entryName, long maxBytes)
        {
            // maxBytes 0 is accepted; only negative values are rejected.
            if (maxBytes < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(maxBytes));
            }

            using (FileStream stream = OpenRead(zipFileName))
            using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Read))
            {
                ZipArchiveEntry entry = FindEntry(archive, entryName);
                // A name that finds no entry gives null rather than an exception.
                if (entry == null)
                {
                    return null;
                }
                PBZipEntryInfo info = new PBZipEntryInfo(entry);
                using (Stream entryStream = entry.Open())
                {
                    // The bytes and the truncated flag from ReadStreamCapped are passed on
                    // unchanged, together with the copied metadata.
                    byte[] bytes = PBFile.ReadStreamCapped(entryStream, maxBytes, out bool truncated);
                    return new PBZipEntryContent(info, bytes, truncated);
                }
            }
        }

        private static ZipArchiveEntry FindEntry(ZipArchive archive, string entryName)
        {
            // exact, case-sensitiv — normalisierte Backslashes → Forward-Slashes
            string normalized = (entryName ?? string.Empty).Replace('\\', '/');
            ZipArchiveEntry exact = archive.GetEntry(normalized);
            if (exact != null)
            {
                return exact;
            }
            // case-insensitiver Fallback für robusteren Aufruf
            List<ZipArchiveEntry> matches = archive.Entries
                                                   .Where(e => string.Equals(e.FullName, normalized, StringComparison.OrdinalIgnoreCase))
                                                   .ToList();
            // The fallback answers only when exactly one entry matches; if a.txt and A.TXT both
            // exist, asking for A.txt returns null instead of picking one.
            return matches.Count == 1 ? matches[0] : null;
        }

        // FileShare: Read | Write | Delete — parallele Zugriffe werden toleriert.
        private static FileStream OpenRead(string zipFileName)
        {
            return new FileStream(zipFileName, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        }
    }

    // ReSharper disable once CheckNamespace
    public sealed class PBZipEntryContent
    {
        internal PBZipEntryContent(PBZipEntryInfo info, byte[] bytes, bool truncated)
        {
            Info = info;
            Bytes = bytes;
            Truncated = truncated;
        }

        public PBZipEntryInfo Info { get; }

        public byte[] Bytes { get; }

        public bool Truncated { get; }
    }

    public sealed class PBZipEntryInfo
    {
        /// <summary>
        /// Metadata is copied at construction, so it stays readable after ReadEntry or ListEntries
        /// has disposed the archive.
        /// </summary>
        internal PBZipEntryInfo(ZipArchiveEntry entry)
        {
            FullName = entry.FullName;
            Name = entry.Name;
            Length = entry.Length;
            CompressedLength = entry.CompressedLength;
            // An empty Name means FullName ends in a slash, which is taken as a directory entry.
            IsDirectory = string.IsNullOrEmpty(entry.Name);
            // entry.LastWriteTime ist DateTimeOffset; ungültige Zeitstempel
            // werfen beim Read bereits im Getter.
            try
            {
                // DateTime keeps the clock value and drops the offset.
                LastWriteTime = entry.LastWriteTime.DateTime;
            }
            catch (ArgumentOutOfRangeException)
            {
                LastWriteTime = null;
            }
        }

        public string FullName { get; }

        public string Name { get; }

        public long Length { get; }

        public long CompressedLength { get; }

        public bool IsDirectory { get; }

        public DateTime? LastWriteTime { get; }
    }
}
