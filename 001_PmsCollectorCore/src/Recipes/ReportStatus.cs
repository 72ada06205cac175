namespace PmsCollector.Core.Recipes;

/// <summary>
/// Outcome vocabulary for one report within an install's burst. These are spelled the same as
/// the recipe result's Status, because a report and the recipe that carried it are read as one
/// fact; the constants are ALSO the wire and rendered vocabulary of the report sent on. Do not
/// invent a synonym for any of them.
///
/// Two terminal states exist on top of the recipe's own: <see cref="Skipped"/> (the recipe did not
/// run, or an earlier chain link already settled the dataset) and <see cref="Exhausted"/> (nothing
/// in the whole plan could settle it). Neither is a recipe emission — they are cascade outcomes.
/// </summary>
public static class ReportStatus
{
    public const string Ok = "ok";
    public const string NoData = "no-data";
    public const string Failed = "failed";

    /// <summary>The recipe did not run in this burst — not eligible, not reached, or its dataset was
    /// already settled by another chain link.</summary>
    public const string Skipped = "skipped";

    /// <summary>Its own satisfier already gave this exact answer this install, and repeating it
    /// cannot produce a different one.</summary>
    public const string Blocked = "blocked";

    // Refusals: the report cannot come from this machine until the named prerequisite is met.
    public const string RequiresOffice = "requires-office";
    /// <summary>
    /// IsRecognizedRefusal goes by the "requires-" prefix, so any new refusal must keep that prefix
    /// or the cascade will retry it in the grind.
    /// </summary>
    public const string RequiresC2rAddon = "requires-c2r-addon";
    public const string RequiresRegistration = "requires-registration";
    public const string RequiresGstin = "requires-gstin";
    public const string RequiresGstModule = "requires-gst-module";

    /// <summary>This dataset stayed unproduced — the whole chain was attempted, or the time budget
    /// ran out, and nothing settled it.</summary>
    public const string Exhausted = "exhausted";

    /// <summary>Every status value of this vocabulary.</summary>
    public static readonly IReadOnlyList<string> All = new[]
    {
        Ok, NoData, Failed, Skipped, Blocked,
        RequiresOffice, RequiresC2rAddon, RequiresRegistration, RequiresGstin, RequiresGstModule,
        Exhausted,
    };

    /// <summary>
    /// The refusals that name a prerequisite the PMS install lacks. Refusable omits RequiresOffice,
    /// while IsRecognizedRefusal still treats RequiresOffice as a refusal.
    /// </summary>
    public static readonly IReadOnlyList<string> Refusable = new[]
    {
        RequiresC2rAddon,
        RequiresRegistration,
        RequiresGstin,
        RequiresGstModule,
    };

    /// <summary>Whether the operator should be told "that report WILL NOT COME from this machine,
    /// exactly this way" rather than "it failed". True for every <c>requires-</c> status.</summary>
    public static bool IsRecognizedRefusal(string status)
        => status.StartsWith("requires-", StringComparison.Ordinal);

    /// <summary>True when <paramref name="status"/> is one of the vocabulary values in
    /// <see cref="All"/>.</summary>
    public static bool IsKnown(string status)
        => All.Contains(status, StringComparer.Ordinal);
}
