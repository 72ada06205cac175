namespace PmsCollector.Core.Upload;

/// <summary>How one report's export ended, as the heartbeat and manifest carry it.</summary>
public sealed record ReportOutcome(string Key, string Status, int? Rows, long? DurationMs, string? Message);
