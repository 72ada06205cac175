using System.Text.Json;

namespace PmsCollector.Core.Office;

/// <summary>
/// What a FileBlock lease found before it wrote anything: the Office hive it wrote under, when, and
/// the original value of each FileBlock name the lease may change. It goes to disk before the first
/// registry write, so a run that dies holding the lease can still be put back at the next launch.
/// </summary>
/// <param name="Originals">
/// A null value means the name was absent, so putting it back deletes it rather than writing 0.
/// </param>
public sealed record LeaseJournal(
    string OfficeVersion,
    DateTimeOffset TakenAt,
    IReadOnlyDictionary<string, int?> Originals)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    /// <summary>
    /// Null for anything that cannot be restored from: bad JSON, or a journal missing its hive or
    /// its originals (a half-written file from a crash looks like that).
    /// </summary>
    public static LeaseJournal? FromJson(string json)
    {
        try
        {
            var journal = JsonSerializer.Deserialize<LeaseJournal>(json, Json);
            // Missing properties arrive as nulls through the constructor despite the annotations.
            return journal is { OfficeVersion.Length: > 0, Originals: not null } ? journal : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
