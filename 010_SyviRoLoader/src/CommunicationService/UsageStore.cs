using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using SyviRo.Loader.CommunicationCore.Tcp.Shared;

namespace SyviRo.Loader.CommunicationService;

/// <summary>
/// usage.csv at UsagePolicy.UsageCsvPath: one row for each server and client version. Every call
/// holds one lock, so the threads of the service see whole files only. A row whose write failed
/// (for example while another process holds the file) stays pending, is part of every LoadAll, and
/// is written again by the next write or by FlushPendingWrites.
/// </summary>
public sealed class UsageStore {
    private readonly object _lock = new object();
    private readonly Dictionary<string, UsageRecord> _pendingWrites = new Dictionary<string, UsageRecord>(StringComparer.OrdinalIgnoreCase);
    private readonly string _csvPath;

    public UsageStore() : this(null) {
    }

    /// <summary>
    /// A null path means UsagePolicy.UsageCsvPath, read on each access.
    /// </summary>
    internal UsageStore(string csvPath) {
        _csvPath = csvPath;
    }

    private string CsvPath => _csvPath ?? UsagePolicy.UsageCsvPath;

    /// <summary>
    /// The header and lines that do not parse are skipped; a missing file gives an empty list.
    /// </summary>
    public IReadOnlyList<UsageRecord> LoadAll() {
        lock (_lock) {
            var records = ReadFile();
            foreach (var pending in _pendingWrites.Values) {
                UpsertInto(records, pending.Clone());
            }
            return records;
        }
    }

    public void SaveAll(IEnumerable<UsageRecord> records) {
        lock (_lock) {
            _pendingWrites.Clear();
            WriteFile((records ?? Enumerable.Empty<UsageRecord>()).Where(record => record != null).ToList());
        }
    }

    /// <summary>
    /// Replaces the row with the same server key and client version, or adds one.
    /// </summary>
    public void Upsert(UsageRecord record) {
        if (record == null) {
            return;
        }

        lock (_lock) {
            _pendingWrites[BuildKey(record)] = record.Clone();
            FlushPendingWritesCore();
        }
    }

    public void FlushPendingWrites() {
        lock (_lock) {
            FlushPendingWritesCore();
        }
    }

    private void FlushPendingWritesCore() {
        if (_pendingWrites.Count == 0) {
            return;
        }

        try {
            var records = ReadFile();
            foreach (var pending in _pendingWrites.Values) {
                UpsertInto(records, pending);
            }
            WriteFile(records);
            _pendingWrites.Clear();
        } catch (IOException exception) {
            TaltatiaTcpShared.Fail("UsageStore write postponed: {0}", exception.Message);
        } catch (UnauthorizedAccessException exception) {
            TaltatiaTcpShared.Fail("UsageStore write postponed: {0}", exception.Message);
        }
    }

    private static string BuildKey(UsageRecord record) {
        return (record.ServerKey ?? string.Empty) + "|" + (record.ClientVersion ?? string.Empty);
    }

    private static void UpsertInto(List<UsageRecord> records, UsageRecord record) {
        var key = BuildKey(record);
        var index = records.FindIndex(existing => string.Equals(BuildKey(existing), key, StringComparison.OrdinalIgnoreCase));
        if (index >= 0) {
            records[index] = record;
        } else {
            records.Add(record);
        }
    }

    private List<UsageRecord> ReadFile() {
        var records = new List<UsageRecord>();
        var path = CsvPath;
        if (!File.Exists(path)) {
            return records;
        }

        var lines = File.ReadAllLines(path, Encoding.UTF8);
        for (var i = 0; i < lines.Length; i++) {
            var line = lines[i];
            if (string.IsNullOrWhiteSpace(line) || line.StartsWith(UsageRecord.CsvHeader, StringComparison.OrdinalIgnoreCase)) {
                continue;
            }

            if (UsageRecord.TryParseCsvLine(line, out var record, out var failureReason) == UsageRecordParseResult.Success) {
                records.Add(record);
            } else {
                TaltatiaTcpShared.Fail("usage.csv line {0} skipped: {1}", i + 1, failureReason);
            }
        }

        return records;
    }

    /// <summary>
    /// Writes a temporary file beside the target and moves it over, so a reader never sees half a
    /// file.
    /// </summary>
    private void WriteFile(List<UsageRecord> records) {
        var path = CsvPath;
        if (_csvPath == null) {
            UsagePolicy.EnsureStorageDirectory();
        } else {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        }

        var builder = new StringBuilder();
        builder.AppendLine(UsageRecord.CsvHeader);
        foreach (var record in records) {
            builder.AppendLine(record.ToCsvLine());
        }

        var tempPath = path + ".tmp";
        File.WriteAllText(tempPath, builder.ToString(), new UTF8Encoding(false));
        File.Move(tempPath, path, true);
    }
}
