namespace PmsCollector.Core.Recipes;

/// <summary>
/// One member of a dataset's chain, after the planner has looked at it.
///
/// The planner NEVER drops a member — it keeps every one that appears in a chain,
/// including the blocked ones, so the status page can still say "OFFICE channel, machine
/// has no Office" rather than the export quietly vanishing. It also re-orders the chain:
/// trial members go ahead of the others; within each group the declared order is kept.
/// </summary>
public sealed record PlannedMember(
    ReportRecipe Recipe,
    MemberVerdict Verdict,
    /// <summary>
    /// Why this verdict, when it is not <see cref="MemberVerdict.Eligible"/>.
    /// </summary>
    string? Reason)
{
    public string Key => Recipe.Key;
    public string Channel => Recipe.Channel;
    public bool Eligible => Verdict == MemberVerdict.Eligible;

    /// <summary>
    /// What the status page prints. NoHost cannot be known until launch time — it depends
    /// on where the user is standing in MARG — so a planned chain never says it.
    /// </summary>
    public string VerdictStatus => Verdict switch
    {
        MemberVerdict.Eligible => "skipped", // eligible, just not run yet
        MemberVerdict.Blocked => "blocked",
        MemberVerdict.RequiresOffice => "requires-office",
        _ => "skipped",
    };
}

/// <summary>
/// One dataset's chain, in run order, with each member's verdict.
/// </summary>
public sealed record PlannedDataset(DatasetDef Dataset, IReadOnlyList<PlannedMember> Chain)
{
    public string Key => Dataset.Key;
    public string Label => Dataset.Label;
}

/// <summary>
/// The working set for one burst.
/// </summary>
/// <remarks>
/// Datasets keep the order they were given in, each with its chain re-ordered (see
/// <see cref="PlannedMember"/>); the recipes the plan was built from are carried alongside.
/// </remarks>
public sealed record BurstPlan(
    /// <summary>Datasets, each with its chain ordered for the run.</summary>
    IReadOnlyList<PlannedDataset> Datasets,
    /// <summary>Every recipe the plan was built from.</summary>
    IReadOnlyList<ReportRecipe> Registry);

/// <summary>
/// Orders the recipes for a burst and decides, member by member, what will run and what
/// will be reported as skipped — without running anything. Pure: no MARG, no disk, no
/// network — a caller that asks is told "eligible", not "connected".
/// </summary>
public static class BurstPlanner
{
    /// <summary>
    /// Each report's pending crops are looked up by its exact key; duplicate report keys throw
    /// here.
    /// </summary>
    public static BurstPlan Plan(RecipeSet set, bool officePresent)
        => Plan(set.Datasets, set.Reports, officePresent, set.Pack.Profile,
            set.Reports.ToDictionary(r => r.Key, r => set.PendingCropsFor(r), StringComparer.Ordinal));

    public static BurstPlan Plan(
        IReadOnlyList<DatasetDef> datasets,
        IReadOnlyList<ReportRecipe> recipes,
        bool officePresent,
        string profile = "",
        IReadOnlyDictionary<string, IReadOnlyList<string>>? pendingCrops = null)
    {
        // Ordinal case-SENSITIVE — chain members must name their recipe exactly.
        var byKey = recipes.ToDictionary(r => r.Key, StringComparer.Ordinal);

        var planned = new List<PlannedDataset>(datasets.Count);
        foreach (var d in datasets)
        {
            // Trial members first, stable: within each group the declared order is kept.
            var ordered = d.Channels
                .Select((key, index) => (key, index))
                .OrderBy(x => byKey.TryGetValue(x.key, out var r) && r.Trial ? 0 : 1)
                .ThenBy(x => x.index)
                .Select(x => x.key)
                .ToList();

            var chain = new List<PlannedMember>(ordered.Count);
            foreach (var channelKey in ordered)
            {
                // Every member is kept whatever its verdict; only a key that names no recipe stops
                // planning.
                if (!byKey.TryGetValue(channelKey, out var recipe))
                {
                    // A chain naming a missing recipe cannot run at all.
                    throw new InvalidDataException(
                        $"dataset '{d.Key}' names chain member '{channelKey}', which is not a recipe");
                }
                // Reports absent from the crop map, or no map at all, count as having no pending
                // crops.
                var (verdict, reason) = Judge(recipe, officePresent, profile, pendingCrops != null && pendingCrops.TryGetValue(channelKey, out var p) ? p : null);
                chain.Add(new PlannedMember(recipe, verdict, reason));
            }
            planned.Add(new PlannedDataset(d, chain));
        }
        // The registry is the full recipe list given, including recipes no dataset names.
        return new BurstPlan(planned, recipes);
    }

    /// <summary>
    /// The verdict for one member, and the reason for it (null if eligible).
    ///
    /// "Eligible" is the planner's answer and nothing more — it does NOT mean the member
    /// ran, and must not be read to mean it. It means: not blocked, doesn't ask Office for
    /// something Office isn't there for, and is switched on and validated. NoHost is the
    /// one thing this cannot know — it depends on where the user is standing in MARG.
    /// </summary>
    public static (MemberVerdict Verdict, string? Reason) Judge(
        ReportRecipe recipe, bool officePresent, string profile = "",
        IReadOnlyList<string>? pendingCrops = null)
    {
        // Checks run in a fixed order and the first hit wins: blocked, then Office, then crops,
        // then profile, then enabled/validated.
        if (recipe.Blocked)
            return (MemberVerdict.Blocked, recipe.BlockedReason ?? "this recipe is blocked from running");
        if (recipe.RequiresOffice && !officePresent)
            return (MemberVerdict.RequiresOffice, "this export uses MARG's Excel (OLE) channel and Microsoft Office is not installed on this PC");
        // A crop it depends on has not been captured yet — say so rather than click into an
        // unconfirmed screen.
        if (pendingCrops is { Count: > 0 })
            return (MemberVerdict.Skipped, $"a screen crop this export needs has not been captured yet ({string.Join(", ", pendingCrops)}) — without it nothing can confirm which MARG screen is in front of the click");
        // An empty profile skips the calibration check entirely.
        if (!recipe.IsCalibratedFor(profile) && profile.Length > 0)
            return (MemberVerdict.Skipped, $"this export has only been measured on the '{string.Join("/", recipe.CalibratedFor)}' screen profile, and this PC renders as '{profile}'");
        // Trial members may run unvalidated, but a disabled one is skipped even on trial.
        if (!recipe.Enabled || (!recipe.Validated && !recipe.Trial))
            return (MemberVerdict.Skipped, !recipe.Enabled ? "recipe is switched off (enabled:false)" : "recipe not yet validated on a real MARG install");
        return (MemberVerdict.Eligible, null);
    }
}
