namespace PmsCollector.Core.Upload;

/// <summary>POST /collector/manifest response: run id + status snapshot.</summary>
public sealed record ManifestResponse(bool Ok, string RunId, string Status, int Files, long TotalBytes);
