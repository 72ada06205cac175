namespace PmsCollector.Core.Verify;

/// <summary>The collected export files plus what was said when the pickup
/// finished.</summary>
public sealed record PickupResult(
    bool Ok, IReadOnlyList<string> Files, int? Rows, string? Note, string? Failure = null,
    string? RefusalStatus = null, IReadOnlyList<string>? Sources = null)
{
    /// <summary>
    /// Fail leaves RefusalStatus null, which is what tells it apart from Refuse. Both report Ok
    /// false and no files.
    /// </summary>
    public static PickupResult Fail(string why) =>
        new(false, Array.Empty<string>(), null, null, why, null, null);

    /// <summary>A named refusal, with its status and the reason given.</summary>
    public static PickupResult Refuse(string status, string why) =>
        new(false, Array.Empty<string>(), null, null, why, status, null);
}
