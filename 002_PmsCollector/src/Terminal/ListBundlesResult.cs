namespace PmsCollector.Terminal;

/// <summary>
/// Result of listing saved sessions: display summaries only, no token material.
/// </summary>
/// <param name="Sessions">Saved signed-in sessions.</param>
internal sealed record ListBundlesResult(TerminalSessionSummary[] Sessions);
