using PmsCollector.Core.Upload;

namespace PmsCollector.Engine;

/// <summary>
/// What one export run came to: its outcome and the files it wrote.
/// </summary>
public sealed record ExportResult(
    ReportOutcome Outcome,
    IReadOnlyList<string> OutputFiles,
    int AttemptsMade = 1,
    bool Definitive = false
)
{
    /// <summary>
    /// Declaring these explicitly replaces the generated positional properties; they remain
    /// init-only, so changes go through with-expressions.
    /// </summary>
    public ReportOutcome Outcome { get; init; } = Outcome;
    public IReadOnlyList<string> OutputFiles { get; init; } = OutputFiles;

    /// <summary>
    /// How many attempts the export made.
    /// </summary>
    public int AttemptsMade { get; init; } = AttemptsMade;

    /// <summary>
    /// Defaults to false when the caller does not pass it.
    /// </summary>
    public bool Definitive { get; init; } = Definitive;
}
