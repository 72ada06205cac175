namespace PmsCollector.Core.Upload;

/// <summary>포탈 <c>POST /api/pc/heartbeat</c> 행 (<c>collector_heartbeat</c>). 회사 식별은 열쇠+MAC.</summary>
public sealed record HeartbeatRequest(
    string Pass,
    string Dataset,
    List<ReportOutcome> Reports,
    List<DatasetOutcome> Datasets,
    string At,
    CompanyInfo? Company = null,
    string? Message = null,
    List<string>? AckCommandIds = null);
