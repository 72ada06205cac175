namespace PmsCollector.Core.Upload;

/// <summary>데이터셋(시트) 하나의 수집 결과. heartbeat 에 실려 포탈로 보고된다.</summary>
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
