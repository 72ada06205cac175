using System.Collections.Generic;

namespace PmsCollector.Core.Recipes;

/// <summary>
/// How one run of a recipe ended.
/// </summary>
public sealed record RecipeRunResult(
    string Status,
    int? Rows,
    long DurationMs,
    string? Message,
    IReadOnlyList<string> Files,
    int AttemptsMade,
    bool Definitive);
