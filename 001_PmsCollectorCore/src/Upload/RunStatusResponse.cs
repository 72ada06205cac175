namespace PmsCollector.Core.Upload;

/// <summary>GET /collector/runs/{runId}/status response.</summary>
public sealed record RunStatusResponse(
    string RunId, string Status, int Files, long TotalBytes, string UpdatedAt);
