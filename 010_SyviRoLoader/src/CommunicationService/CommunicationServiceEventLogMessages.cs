/*
 * Builds the English text of the communication service's event log messages: the planned removal
 * of a cached client version, a scheduled background download, and the start of a payload
 * download. For cleanup, BuildCleanupVersionContext first reduces the usage records to a
 * CleanupVersionContext, and BuildCleanupVersionPlannedMessage then turns that context into text.
 * Shared private helpers label servers, show UTC times as local time and print byte sizes.
 * Messages are formatted with the invariant culture, and blank inputs are replaced with
 * placeholder text. No state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SyviRo.Loader.CommunicationService
{
    internal static class CommunicationServiceEventLogMessages
    {
        /// <summary>
        /// Finds the least recently used record for the version and the newest version recorded for
        /// that record's server. The context comes back with HasUsageEvidence false when the input
        /// is missing or nothing matches.
        /// </summary>
        internal static CleanupVersionContext BuildCleanupVersionContext(string version, IEnumerable<UsageRecord> records)
        {
            CleanupVersionContext context = new CleanupVersionContext();
            // Version is set before any early return, so the message can still name the folder
            // when there is no usage evidence.
            context.Version = version ?? string.Empty;

            if (string.IsNullOrWhiteSpace(version)
                || records == null)
            {
                return context;
            }

            // Null entries and records flagged by VendorRegistry.IsVendorVersionIdentifier are
            // dropped here. They are then absent from both the version match and the later
            // same-server search.
            List<UsageRecord> candidateRecords = records.Where(
                    record => record != null
                        && !SyviRo.Loader.CommunicationCore.VendorRegistry.IsVendorVersionIdentifier(record.ClientVersion)).ToList();
            if (candidateRecords.Count == 0)
            {
                return context;
            }

            // The match is case-insensitive. The ascending sort puts the earliest LastUsedUtc
            // first and breaks ties by the earlier LastConnectedUtc, so records last used on day 3
            // and on day 1 yield the day-1 record.
            List<UsageRecord> matchingRecords = candidateRecords
                .Where(record => string.Equals(record.ClientVersion, version, StringComparison.OrdinalIgnoreCase))
                .OrderBy(record => record.LastUsedUtc)
                .ThenBy(record => record.LastConnectedUtc)
                .ToList();
            if (matchingRecords.Count == 0)
            {
                return context;
            }

            UsageRecord oldestRecord = matchingRecords[0];
            context.HasUsageEvidence = true;
            context.ServerLabel = DescribeServer(oldestRecord);
            context.RuntimeLabel = oldestRecord.ServerRuntime;
            context.LastUsedUtc = NormalizeUtcTimestamp(oldestRecord.LastUsedUtc);
            context.LastConnectedUtc = NormalizeUtcTimestamp(oldestRecord.LastConnectedUtc);

            // Without a server key there is nothing to group by, so the newest-version fields stay
            // null.
            if (string.IsNullOrWhiteSpace(oldestRecord.ServerKey))
            {
                return context;
            }

            // Searches all candidate records, not only the matching ones, for the same server key
            // (case-insensitive). It takes the most recently connected record with a non-blank
            // version, which may be the version being removed.
            UsageRecord latestKnownRecord = candidateRecords
                .Where(record => string.Equals(record.ServerKey, oldestRecord.ServerKey, StringComparison.OrdinalIgnoreCase))
                .Where(record => !string.IsNullOrWhiteSpace(record.ClientVersion))
                .OrderByDescending(record => record.LastConnectedUtc)
                .ThenByDescending(record => record.LastUsedUtc)
                .FirstOrDefault();
            if (latestKnownRecord == null)
            {
                return context;
            }

            context.LatestKnownVersion = latestKnownRecord.ClientVersion;
            context.LatestKnownLastConnectedUtc = NormalizeUtcTimestamp(latestKnownRecord.LastConnectedUtc);
            return context;
        }

        internal static string BuildCleanupVersionPlannedMessage(string cleanupMode, CleanupVersionContext context)
        {
            string normalizedCleanupMode = string.IsNullOrWhiteSpace(cleanupMode)
                ? "unspecified"
                : cleanupMode.Trim();
            // The null-conditional access covers a null context, which gives "(unknown)".
            string version = string.IsNullOrWhiteSpace(context?.Version)
                ? "(unknown)"
                : context.Version.Trim();

            // A null context or one without evidence gets the orphaned-cache wording, with no
            // timestamps or server details.
            if (context == null || !context.HasUsageEvidence)
            {
                return string.Format(
                    CultureInfo.InvariantCulture,
                    "CommunicationService cleanup will remove cached version {0}. Usage evidence for this version is no longer present, so the folder is treated as an orphaned cache entry. Cleanup mode={1}.",
                    version,
                    normalizedCleanupMode);
            }

            string serverLabel = string.IsNullOrWhiteSpace(context.ServerLabel)
                ? "(unknown server)"
                : context.ServerLabel;

            string runtimePart = string.IsNullOrWhiteSpace(context.RuntimeLabel)
                ? string.Empty
                : string.Format(CultureInfo.InvariantCulture, "; runtime={0}", context.RuntimeLabel);
            // The comparison uses the trimmed version and ignores case. If the newest known
            // version is "2.1" and the version being removed is "2.1", the "no newer version"
            // clause is used.
            string newerVersionPart =
                !string.IsNullOrWhiteSpace(context.LatestKnownVersion)
                && !string.Equals(context.LatestKnownVersion, version, StringComparison.OrdinalIgnoreCase)
                    ? string.Format(
                        CultureInfo.InvariantCulture,
                        "; newest version currently known for the same server={0} (last seen {1})",
                        context.LatestKnownVersion,
                        FormatLocalTimestamp(context.LatestKnownLastConnectedUtc))
                    : "; no newer version is currently recorded for the same server";

            return string.Format(
                CultureInfo.InvariantCulture,
                "CommunicationService cleanup will remove cached version {0}. Last used={1}; last connected={2}; server={3}{4}{5}; cleanup mode={6}.",
                version,
                FormatLocalTimestamp(context.LastUsedUtc),
                FormatLocalTimestamp(context.LastConnectedUtc),
                serverLabel,
                runtimePart,
                newerVersionPart,
                normalizedCleanupMode);
        }

        internal static string BuildPeriodicPrefetchScheduledMessage(
            string serverLabel,
            string clientVersion,
            string runtimeLabel,
            DateTime dueUtc)
        {
            string safeServerLabel = string.IsNullOrWhiteSpace(serverLabel)
                ? "(unknown server)"
                : serverLabel.Trim();
            string safeClientVersion = string.IsNullOrWhiteSpace(clientVersion)
                ? "(unknown version)"
                : clientVersion.Trim();
            string runtimePart = string.IsNullOrWhiteSpace(runtimeLabel)
                ? string.Empty
                : string.Format(CultureInfo.InvariantCulture, " (runtime {0})", runtimeLabel.Trim());

            return string.Format(
                CultureInfo.InvariantCulture,
                "CommunicationService detected that server {0} offers client version {1}{2}, which is not prepared locally. Background download is scheduled for {3}.",
                safeServerLabel,
                safeClientVersion,
                runtimePart,
                FormatLocalTimestamp(dueUtc));
        }

        internal static string BuildClientPayloadDownloadStartedMessage(
            string serverLabel,
            string clientVersion,
            string runtimeLabel,
            string syncId,
            int fileCount,
            long totalDownloadSize,
            bool isPeriodicPrefetch)
        {
            string safeServerLabel = string.IsNullOrWhiteSpace(serverLabel)
                ? "(unknown server)"
                : serverLabel.Trim();
            string safeClientVersion = string.IsNullOrWhiteSpace(clientVersion)
                ? "(unknown version)"
                : clientVersion.Trim();
            string safeSyncId = string.IsNullOrWhiteSpace(syncId)
                ? "(unknown sync)"
                : syncId.Trim();
            string runtimePart = string.IsNullOrWhiteSpace(runtimeLabel)
                ? string.Empty
                : string.Format(CultureInfo.InvariantCulture, " (runtime {0})", runtimeLabel.Trim());
            string downloadMode = isPeriodicPrefetch
                ? "background periodic prefetch"
                : "client file sync";

            // Negative file counts print as 0, and FormatByteCount also clamps a negative size to
            // 0.
            return string.Format(
                CultureInfo.InvariantCulture,
                "CommunicationService started {0} download from server {1} for client version {2}{3}. SyncId={4}; files={5}; total download size={6}.",
                downloadMode,
                safeServerLabel,
                safeClientVersion,
                runtimePart,
                safeSyncId,
                Math.Max(0, fileCount),
                FormatByteCount(totalDownloadSize));
        }

        /// <summary>
        /// Prefers the alias with host[:port] in parentheses, then host[:port], then the raw
        /// ServerKey. The port appears only when positive: alias "Main", host "srv" and port 8080
        /// give "Main (srv:8080)", and port 0 gives "Main (srv)".
        /// </summary>
        private static string DescribeServer(UsageRecord server)
        {
            if (server == null)
            {
                return string.Empty;
            }

            if (!string.IsNullOrWhiteSpace(server.Alias))
            {
                if (!string.IsNullOrWhiteSpace(server.Host))
                {
                    string hostAndPort = server.Port > 0
                        ? server.Host + ":" + server.Port
                        : server.Host;
                    return server.Alias + " (" + hostAndPort + ")";
                }

                return server.Alias;
            }

            if (!string.IsNullOrWhiteSpace(server.Host))
            {
                return server.Port > 0
                    ? server.Host + ":" + server.Port
                    : server.Host;
            }

            return server.ServerKey ?? string.Empty;
        }

        private static string FormatLocalTimestamp(DateTime? utcTimestamp)
        {
            if (!utcTimestamp.HasValue)
            {
                return "unknown";
            }

            // Local and Unspecified kinds are relabelled as UTC without conversion, so callers
            // must pass values that are already UTC.
            DateTime normalizedUtcTimestamp = utcTimestamp.Value.Kind == DateTimeKind.Utc
                ? utcTimestamp.Value
                : DateTime.SpecifyKind(utcTimestamp.Value, DateTimeKind.Utc);

            return normalizedUtcTimestamp.ToLocalTime().ToString(
                "yyyy-MM-dd HH:mm:ss 'local time'",
                CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Negative input counts as 0 bytes. 1572864 prints as "1572864 bytes (1.50 MiB)", and
        /// 1073741824 prints as "1073741824 bytes (1.00 GiB)".
        /// </summary>
        private static string FormatByteCount(long bytes)
        {
            long normalizedBytes = Math.Max(0L, bytes);
            double mebibytes = normalizedBytes / (1024d * 1024d);

            // At 1 GiB or more the GiB unit is used. Below that, MiB is used even for tiny sizes,
            // for example "512 bytes (0.00 MiB)".
            if (normalizedBytes >= 1024L * 1024L * 1024L)
            {
                double gibibytes = normalizedBytes / (1024d * 1024d * 1024d);
                return string.Format(
                    CultureInfo.InvariantCulture,
                    "{0} bytes ({1:F2} GiB)",
                    normalizedBytes,
                    gibibytes);
            }

            return string.Format(
                CultureInfo.InvariantCulture,
                "{0} bytes ({1:F2} MiB)",
                normalizedBytes,
                mebibytes);
        }

        /// <summary>
        /// Turns a stored timestamp into a nullable UTC value. Anything within one day of
        /// DateTime.MinValue counts as unset and becomes null, which FormatLocalTimestamp prints as
        /// "unknown".
        /// </summary>
        private static DateTime? NormalizeUtcTimestamp(DateTime value)
        {
            if (value <= DateTime.MinValue.AddDays(1))
            {
                return null;
            }

            if (value.Kind == DateTimeKind.Utc)
            {
                return value;
            }

            if (value.Kind == DateTimeKind.Local)
            {
                return value.ToUniversalTime();
            }

            // An Unspecified kind is assumed to already be UTC and is only relabelled; only a
            // Local kind is actually converted.
            return DateTime.SpecifyKind(value, DateTimeKind.Utc);
        }

        /// <summary>
        /// Carries the result of BuildCleanupVersionContext into BuildCleanupVersionPlannedMessage.
        /// A null timestamp means unknown, and the newest-version fields stay null when the server
        /// could not be identified.
        /// </summary>
        internal sealed class CleanupVersionContext
        {
            public string Version { get; set; }

            public bool HasUsageEvidence { get; set; }

            public string ServerLabel { get; set; }

            public string RuntimeLabel { get; set; }

            public DateTime? LastUsedUtc { get; set; }

            public DateTime? LastConnectedUtc { get; set; }

            public string LatestKnownVersion { get; set; }

            public DateTime? LatestKnownLastConnectedUtc { get; set; }
        }
    }
}
