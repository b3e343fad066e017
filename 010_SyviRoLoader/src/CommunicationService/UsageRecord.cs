/*
 * Holds one server usage entry and converts it to and from one line of the usage CSV. ToCsvLine
 * writes the nine header columns in fixed order with invariant formatting. TryParseCsvLine reads
 * them back and also accepts eight-column lines without ServerRuntime. Parsing reports success, a
 * CSV syntax failure or a data failure with a reason, and the public overload reduces that to a
 * bool.
 */
using Microsoft.VisualBasic.FileIO;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;

namespace SyviRo.Loader.CommunicationService;

public sealed class UsageRecord {
    /// <summary>
    /// Column order here is the order ToCsvLine writes and TryParseCsvLine reads by index.
    /// </summary>
    public const string CsvHeader = "ServerKey,Alias,Host,Port,ClientVersion,LastUsedUtc,LastConnectedUtc,IsActive,ServerRuntime";

    public string ServerKey { get; set; }
    public string Alias { get; set; }
    public string Host { get; set; }
    public int Port { get; set; }
    public string ClientVersion { get; set; }
    public DateTime LastUsedUtc { get; set; }
    public DateTime LastConnectedUtc { get; set; }
    public bool IsActive { get; set; }
    public string ServerRuntime { get; set; }

    /// <summary>
    /// Text columns are escaped, the port and dates use the invariant culture, dates use the
    /// round-trip "O" format, and IsActive is written as 1 or 0. A null text value is written empty
    /// and reads back as an empty string.
    /// </summary>
    public string ToCsvLine() {
        return string.Join(",", [
            EscapeCsv(this.ServerKey),
            EscapeCsv(this.Alias),
            EscapeCsv(this.Host),
            this.Port.ToString(CultureInfo.InvariantCulture),
            EscapeCsv(this.ClientVersion),
            this.LastUsedUtc.ToString("O", CultureInfo.InvariantCulture),
            this.LastConnectedUtc.ToString("O", CultureInfo.InvariantCulture),
            this.IsActive ? "1" : "0",
            EscapeCsv(this.ServerRuntime)]);
    }

    public static bool TryParseCsvLine(string line, out UsageRecord record) {
        return TryParseCsvLine(line, out record, out _) == UsageRecordParseResult.Success;
    }

    /// <summary>
    /// Checks run in column order and stop at the first bad value, whose reason comes back in
    /// failureReason.
    /// </summary>
    internal static UsageRecordParseResult TryParseCsvLine(string line, out UsageRecord record, out string failureReason) {
        record = null;
        failureReason = null;

        if (string.IsNullOrWhiteSpace(line)) {
            failureReason = "Line is empty.";
            return UsageRecordParseResult.InvalidData;
        }

        // Malformed quoting makes TextFieldParser throw; only that case reports InvalidCsvSyntax.
        string[] parts;
        try {
            parts = ParseCsvFields(line);
        } catch (Exception exception) {
            failureReason = "CSV syntax error: " + exception.Message;
            return UsageRecordParseResult.InvalidCsvSyntax;
        }

        // Eight columns are required and a ninth, ServerRuntime, is optional, so lines written
        // without it still load with ServerRuntime null.
        if (parts.Length < 8) {
            failureReason = string.Format(CultureInfo.InvariantCulture, "Expected at least 8 columns, got {0}.", parts.Length);
            return UsageRecordParseResult.InvalidData;
        }

        if (!int.TryParse(parts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out var port)) {
            failureReason = string.Format(CultureInfo.InvariantCulture, "Invalid port value '{0}'.", parts[3]);
            return UsageRecordParseResult.InvalidData;
        }

        // Dates must match the round-trip pattern exactly; RoundtripKind keeps a trailing Z or
        // offset so that NormalizeUtc can act on the kind.
        if (!DateTime.TryParseExact(parts[5], "O", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var lastUsedUtc)) {
            failureReason = string.Format(CultureInfo.InvariantCulture, "Invalid LastUsedUtc value '{0}'.", parts[5]);
            return UsageRecordParseResult.InvalidData;
        }

        if (!DateTime.TryParseExact(parts[6], "O", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var lastConnectedUtc)) {
            failureReason = string.Format(CultureInfo.InvariantCulture, "Invalid LastConnectedUtc value '{0}'.", parts[6]);
            return UsageRecordParseResult.InvalidData;
        }

        // Accepts "1" or "true" in any case; anything else, "0" included, means inactive.
        var isActive = parts[7] == "1" || string.Equals(parts[7], "true", StringComparison.OrdinalIgnoreCase);
        var serverRuntimeValue = parts.Length > 8 ? parts[8] : null;

        record = new UsageRecord {
            ServerKey = parts[0],
            Alias = parts[1],
            Host = parts[2],
            Port = port,
            ClientVersion = parts[4],
            LastUsedUtc = NormalizeUtc(lastUsedUtc),
            LastConnectedUtc = NormalizeUtc(lastConnectedUtc),
            IsActive = isActive,
            ServerRuntime = serverRuntimeValue,
        };

        return UsageRecordParseResult.Success;
    }

    /// <summary>
    /// Quotes only when needed: a value with a comma, quote, CR or LF is wrapped in quotes with
    /// inner quotes doubled, e.g. say "hi" becomes "say ""hi""".
    /// </summary>
    private static string EscapeCsv(string value) {
        if (value == null) {
            return string.Empty;
        }

        if (value.IndexOfAny([',', '"', '\r', '\n']) < 0) {
            return value;
        }

        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// All members are strings or value types, so the copy can be changed without touching the
    /// original.
    /// </summary>
    public UsageRecord Clone() {
        return new UsageRecord {
            ServerKey = this.ServerKey,
            Alias = this.Alias,
            Host = this.Host,
            Port = this.Port,
            ClientVersion = this.ClientVersion,
            LastUsedUtc = this.LastUsedUtc,
            LastConnectedUtc = this.LastConnectedUtc,
            IsActive = this.IsActive,
            ServerRuntime = this.ServerRuntime,
        };
    }

    /// <summary>
    /// Reads one record from the line, with comma as delimiter and quoted fields allowed.
    /// </summary>
    private static string[] ParseCsvFields(string line) {
        using var textReader = new StringReader(line);
        using var parser = new TextFieldParser(textReader) {
            TextFieldType = FieldType.Delimited,
            HasFieldsEnclosedInQuotes = true,
        };

        parser.SetDelimiters(",");
        // ReadFields gives null when there is no data; the empty array then fails the column count
        // check.
        return parser.ReadFields() ?? [];
    }

    /// <summary>
    /// Utc values pass through, Local values are converted, and Unspecified values are relabeled as
    /// UTC without shifting the clock time.
    /// </summary>
    private static DateTime NormalizeUtc(DateTime value) {
        if (value.Kind == DateTimeKind.Utc) {
            return value;
        }

        if (value.Kind == DateTimeKind.Local) {
            return value.ToUniversalTime();
        }

        return DateTime.SpecifyKind(value, DateTimeKind.Utc);
    }

}
