using PmsCollector.Core.Upload;

namespace PmsCollector.Core.Recipes;

/// <summary>
/// One heartbeat ping: the pass, the dataset, and the per-report and per-dataset outcomes.
/// </summary>
public sealed record HeartbeatPing(
    string Pass,
    string Dataset,
    IReadOnlyList<ReportOutcome> Reports,
    IReadOnlyList<DatasetOutcome> Datasets);

/// <summary>
/// The outcome of an upload cascade.
/// </summary>
/// <param name="Datasets">Per-dataset outcomes.</param>
/// <param name="Reports">Per-report outcomes.</param>
public sealed record CascadeResult(
    IReadOnlyList<DatasetOutcome> Datasets,
    IReadOnlyList<ReportOutcome> Reports,
    /// <summary>Paths uploaded, in order.</summary>
    IReadOnlyList<string> Files,
    /// <summary>How many uploads were attempted.</summary>
    int AttemptsMade,
    /// <summary>True when the attempt cap stopped the cascade while the server still had work.</summary>
    bool BudgetExhausted);
