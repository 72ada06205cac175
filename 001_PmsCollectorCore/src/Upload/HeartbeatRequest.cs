namespace PmsCollector.Core.Upload;

/// <summary>A row of the portal's <c>POST collector/heartbeat</c> (<c>collector_heartbeat</c>). The
/// company is identified by key and MAC.</summary>
public sealed record HeartbeatRequest(
    string Pass,
    string Dataset,
    List<ReportOutcome> Reports,
    List<DatasetOutcome> Datasets,
    string At,
    CompanyInfo? Company = null,
    string? Message = null,
    List<string>? AckCommandIds = null);
