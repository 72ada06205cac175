using System.Collections.Generic;

namespace PmsCollector.Core.Recipes;

/// <summary>The measured home-screen list, and what it means before the item is pressed.</summary>
public sealed record HomeVerdict(HomeReadiness Readiness, ProfileVerdict Profile, string Detail);

/// <summary>
/// Reads a home-screen measurement and decides whether the report list on screen has a row
/// height that a known profile registers, before the recipe presses Enter on it.
/// </summary>
public static class HomeScreenReadiness
{
    public static HomeVerdict Judge(RenderMetric metric, IReadOnlyList<RenderProfileDef> profiles)
    {
        // The profile is classified even for a bad metric, so the verdict always carries a
        // profile.
        var verdict = RenderProfileRegistry.Classify(metric, profiles);
        // Any problem text takes precedence, and a metric without a pitch is treated as not on
        // screen, never as an unknown size.
        if (metric.Problem is not null || metric.Pitch is not { } pitch)
            return new HomeVerdict(HomeReadiness.NotOnScreen, verdict,
                metric.Problem ?? "no row pitch could be measured");

        return verdict.Name is null
            ? new HomeVerdict(HomeReadiness.UnknownSize, verdict,
                $"row pitch {pitch:0.00}px matches no known text size")
            : new HomeVerdict(HomeReadiness.Ready, verdict,
                $"row pitch {pitch:0.00}px over {metric.TextRows} rows → {verdict.Name}");
    }
}
