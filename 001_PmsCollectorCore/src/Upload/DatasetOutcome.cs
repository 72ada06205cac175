namespace PmsCollector.Core.Upload;

/// <summary>One dataset's (sheet's) collection result, reported to the portal in the heartbeat.</summary>
public sealed record DatasetOutcome(
    string Key,
    string Label,
    string Status,
    string? Channel,
    string? RecipeKey,
    int? Rows,
    List<string>? Files,
    List<AttemptWitness>? Attempts,
    string? Message);
