namespace PmsCollector.Core.Upload;

/// <summary>
/// The POST /collector/manifest body.
/// </summary>
public sealed record ManifestRequest(
    List<ManifestFile> Files,
    CollectorInfo Collector,
    List<ReportOutcome> Reports,
    List<DatasetOutcome> Datasets,
    Dictionary<string, long> Timings,
    CompanyInfo? Company = null,
    RunEnding? Ending = null);
