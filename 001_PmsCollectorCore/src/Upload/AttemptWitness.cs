namespace PmsCollector.Core.Upload;

/// <summary>One attempt at a report by one channel in one pass, kept so the cascade can name the
/// winner and summarise the losers.</summary>
public sealed record AttemptWitness(
    string RecipeKey, string Channel, string Pass, int Attempt, string Status, string? Message, long DurationMs);
