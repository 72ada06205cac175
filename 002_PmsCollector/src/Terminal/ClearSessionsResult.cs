namespace PmsCollector.Terminal;

/// <summary>
/// Result of clearing the saved set: how many sessions were removed.
/// </summary>
/// <param name="Cleared">Count of sessions removed.</param>
internal sealed record ClearSessionsResult(int Cleared);
