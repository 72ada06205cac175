using PmsCollector.Core.Upload;

namespace PmsCollector.Core.Recipes;

/// <summary>
/// Which required reports a run's datasets meet, which this PC cannot produce, and which requirements have
/// no validated recipe behind them at all.
/// </summary>
public static class RequirementVerdict
{
    /// <summary>A dataset status that meets a requirement: written, or legitimately written empty.</summary>
    public static bool Satisfies(string status) => status is "ok" or "no-data";

    /// <summary>The report is off this PC's screen, not failed on it: an attempt found no GST module to
    /// cover it.</summary>
    public static bool NotOnThisPc(DatasetOutcome dataset) =>
        !Satisfies(dataset.Status) && dataset.Attempts.Any(a => a.Status == "requires-gst-module");

    /// <summary>
    /// A requirement this PC will never meet: every run dataset its <see cref="RequirementDef"/> one-of names
    /// reads <see cref="NotOnThisPc"/>. Judged against the datasets actually run; a requirement naming none of
    /// them is not set aside.
    /// </summary>
    public static bool SetAside(RequirementDef requirement, IReadOnlyList<DatasetOutcome> datasets)
    {
        // Requirement keys absent from this run are ignored, so a requirement is set aside only on
        // datasets that actually ran.
        var named = datasets.Where(d => requirement.AnyOf.Contains(d.Key, StringComparer.Ordinal)).ToList();
        // An empty match is never set aside, because All would be vacuously true for it.
        return named.Count > 0 && named.All(NotOnThisPc);
    }

    /// <summary>
    /// Whether a one-of requirement can be met at all: some dataset it names has a channel that is a
    /// validated recipe. A requirement naming no known dataset is unarmed too — a Pia that cannot route it
    /// cannot run it.
    /// </summary>
    public static bool IsArmed(RequirementDef requirement, IReadOnlyList<DatasetDef> datasets, IReadOnlyList<ReportRecipe> recipes)
    {
        // Only recipes marked Validated count; a channel naming an unvalidated or unknown recipe
        // key leaves the dataset unable to serve the requirement.
        var validated = recipes.Where(r => r.Validated).Select(r => r.Key).ToHashSet(StringComparer.Ordinal);
        // Every dataset definition sharing a key is considered, and any one validated channel on
        // any of them arms the requirement.
        return requirement.AnyOf.Any(key =>
            datasets.Where(d => d.Key == key).Any(d => d.Channels.Any(validated.Contains)));
    }

    /// <summary>The unarmed subset of <paramref name="requirements"/> — see <see cref="IsArmed"/>.</summary>
    public static IReadOnlyList<RequirementDef> Unarmed(
        IReadOnlyList<RequirementDef> requirements, IReadOnlyList<DatasetDef> datasets, IReadOnlyList<ReportRecipe> recipes) =>
        requirements.Where(r => !IsArmed(r, datasets, recipes)).ToList();

    /// <summary>
    /// The requirements a run left unmet and not set aside: no dataset they name satisfies them, and
    /// <see cref="SetAside"/> does not hold.
    /// <para/>
    /// <paramref name="armed"/> limits the judgement to the requirement keys it holds; null judges every
    /// declared requirement.
    /// </summary>
    public static IReadOnlyList<RequirementDef> Unmet(
        IReadOnlyList<RequirementDef> requirements, IReadOnlyList<DatasetOutcome> datasets,
        ISet<string>? armed = null)
    {
        // If a key repeats in the run, the last outcome overwrites earlier ones, so only that last
        // outcome is checked for Satisfies.
        var byKey = new Dictionary<string, DatasetOutcome>(StringComparer.Ordinal);
        foreach (var d in datasets) { byKey[d.Key] = d; }

        // SetAside uses the full dataset list, not byKey, so an earlier failed duplicate still
        // bears on whether a requirement is set aside.
        return requirements
            .Where(req =>
                (armed == null || armed.Contains(req.Key)) &&
                !req.AnyOf.Any(key => byKey.TryGetValue(key, out var d) && Satisfies(d.Status)) &&
                !SetAside(req, datasets))
            .ToList();
    }
}
