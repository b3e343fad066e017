namespace SyviRo.Loader.CommunicationService;

/// <summary>
/// Outcome of parsing one usage.csv line.
/// </summary>
internal enum UsageRecordParseResult {
    Success,
    InvalidCsvSyntax,
    InvalidData,
}
