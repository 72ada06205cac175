using System;
using System.Collections.Generic;
using System.Linq;
using PmsCollector.Core.Upload;

namespace PmsCollector.Core.Recipes;

/// <summary>
/// Plain-language wording of dataset outcomes for the reading screen and the summary.
/// </summary>
public static class FieldPhrases
{
    /// <summary>One finished dataset, for the reading screen and the summary.</summary>
    public static string Line(DatasetOutcome dataset) => dataset.Status switch
    {
        "ok" => dataset.Label + " ✓",
        "no-data" => dataset.Label + " — nothing to bring over (MARG has no records)",
        _ => dataset.Label + " — " + Reason(dataset),
    };

    /// <summary>A dataset's reading line while its recipe runs.</summary>
    public static string InProgress(string label, bool retrying) =>
        retrying ? label + " — trying another way…" : "Reading " + label + "…";

    /// <summary>
    /// True when every attempt at the dataset was skipped, so it should not be spoken about at all.
    /// </summary>
    public static bool IsNotYetOffered(DatasetOutcome dataset) =>
        dataset.Status != "ok" && dataset.Status != "no-data"
        && dataset.Attempts.Count > 0 && dataset.Attempts.All(a => a.Status == "skipped");

    /// <summary>
    /// The whole outcome list as one readable sentence, grouping datasets that share a reason.
    /// </summary>
    public static string Compose(IEnumerable<DatasetOutcome> datasets)
    {
        // A dataset whose every attempt was skipped is dropped from the list entirely, so it is
        // neither praised nor blamed.
        var attempted = datasets.Where(d => !IsNotYetOffered(d)).ToList();
        if (attempted.Count == 0)  // nothing was actually tried — say so rather than calling it a failure
            return "nothing to bring over yet";

        var parts = new List<string>();

        var okLabels = attempted.Where(d => d.Status == "ok").Select(d => d.Label).ToList();
        if (okLabels.Count > 0) parts.Add(string.Join(", ", okLabels) + " ✓");

        // Datasets that fail for the same reason share one phrase, for example "A, B — not
        // available on this PC"; grouping keeps the order in which each reason first appears.
        foreach (var bad in attempted.Where(d => d.Status != "ok")
                                     .GroupBy(d => d.Status == "no-data"
                                         ? "nothing to bring over (MARG has no records)"
                                         : Reason(d)))
            parts.Add(string.Join(", ", bad.Select(d => d.Label)) + " — " + bad.Key);

        return string.Join(" · ", parts);
    }

    /// <summary>One reason a dataset could not be read, ready to follow a dash.</summary>
    static string Reason(DatasetOutcome dataset)
    {
        // A budget message is checked before any attempt status, so running out of time wins over
        // whatever the attempts reported.
        if (dataset.Message is not null && dataset.Message.StartsWith("budget", StringComparison.Ordinal))
            return "ran out of time on this PC — run it again to continue";

        var statuses = dataset.Attempts.Select(a => a.Status).ToList();
        // The checks run from most specific to most general, and the first status present decides
        // the wording; "failed" beats "blocked".
        if (statuses.Contains("requires-c2r-addon")) return "MARG's export add-on isn't licensed on this PC";
        if (statuses.Contains("requires-registration")) return "MARG asks for online registration before it will export";
        if (statuses.Contains("requires-gstin")) return "this company has no GSTIN in MARG";
        if (statuses.Contains("requires-gst-module")) return "MARG's GST files package isn't installed on this PC";
        if (statuses.Contains("requires-office")) return "not available on this PC (Excel can't be used for MARG's export here)";
        if (statuses.Contains("failed")) return "couldn't be read on this PC";
        if (statuses.Contains("blocked")) return "not available on this PC";
        return "not available yet";
    }

    /// <summary>A plain account of one report's way, for the summary.</summary>
    public static string Summarise(IReadOnlyList<AttemptWitness> attempts)
    {
        if (attempts.Count == 0) return "no chain member could be attempted";
        var parts = new List<string>();
        foreach (var group in attempts.GroupBy(a => a.RecipeKey))
        {
            // Witnesses with attempt 0 are not tries; only real attempts are counted.
            var tried = group.Where(a => a.Attempt > 0).ToList();
            var last = group.Last();
            // The displayed count is the sum of Attempt values rather than the number of
            // witnesses, so two witnesses with Attempt 2 and 1 show as ×3.
            var tries = tried.Sum(a => a.Attempt);
            var retried = tries > 1 ? $" ×{tries}" : "";
            // The "last: " prefix appears only when at least one real attempt happened; a message
            // from an attempt-0 witness alone is shown bare.
            var note = last.Message is null ? "" : " (" + (tried.Count > 0 ? "last: " : "") + last.Message + ")";
            parts.Add($"{group.Key}: {last.Status}{retried}{note}");
        }

        return string.Join(" · ", parts);
    }

    /// <summary>Joins a list of spoken fragments with commas and a final "and".</summary>
    public static string Join(IEnumerable<string> parts)
    {
        // Blank fragments are removed before counting, so the word "and" never sits next to an
        // empty fragment.
        var list = parts.Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
        return list.Count switch
        {
            0 => "",
            1 => list[0],
            2 => list[0] + " and " + list[1],
            _ => string.Join(", ", list.Take(list.Count - 1)) + " and " + list[^1],
        };
    }
}
