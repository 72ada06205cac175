namespace PmsCollector.Core.Recipes;

using System.Text.Json;

using PmsCollector.Core;
using PmsCollector.Core.Marg;

/// <summary>
/// A candidate promotion — a route that produced a verified, recognised artifact on this screen.
/// The record is the evidence the Promote tool reads; it never promotes on its own.
/// </summary>
public static class PromotionCandidate
{
    public const string FileName = "promotion-candidates.json";

    /// <summary>Built from a dataset the run actually verified — an empty or unrecognised header is not a candidate.</summary>
    public static PromotionRecord? For(ReportRecipe recipe, PmsCollector.Core.Upload.DatasetOutcome outcome,
        string resolution, string profile, string collectorVersion, string margTitle,
        string company, string runId, DateTimeOffset at, string exportFolder)
    {
        // Only a successful outcome with at least one file can become a candidate.
        if (outcome.Status != "ok" || outcome.Files.Count == 0) return null;
        // The outcome must belong to this exact recipe key, compared ordinally.
        if (!string.Equals(outcome.RecipeKey, recipe.Key, StringComparison.Ordinal)) return null;

        // Only the first file is inspected; its header is the evidence recorded. The outcome names
        // files as they lie in the export folder.
        var file = outcome.Files[0];
        var header = Upload.HeaderReader.Read(Path.Combine(exportFolder, file));
        // A file whose header cannot be read or is empty is no evidence of a working route.
        if (header == null || header.Count == 0) return null;

        return new PromotionRecord
        {
            Recipe = recipe.Key,
            Resolution = resolution,
            Profile = profile,
            CollectorVersion = collectorVersion,
            MargBuild = MargTitle.BuildOf(margTitle) ?? "",
            Install = MargTitle.InstallOf(margTitle) ?? "",
            Company = company ?? "",
            RunId = runId,
            At = at.ToString("o"),
            Dataset = outcome.Key,
            File = Path.GetFileName(file),
            Rows = outcome.Rows ?? 0,
            Header = header.ToList(),
            // A trial is itself the evidence that this route was unproven when the run started —
            // recording that here saves the Promote tool from having to refuse it to learn it.
            Note = recipe.Trial
                ? "Produced under a TRIAL on this PC — the route was unproven when the run started, which is what a trial is for."
                : null,
        };
    }

    /// <summary>Writes next to the ledger once at least one route went green. Never touches the corpus.</summary>
    public static string? Write(string outFolder, IReadOnlyList<PromotionRecord> candidates, Action<string>? log = null)
    {
        // With no candidates nothing is written and any earlier file is left in place.
        if (candidates.Count == 0) return null;

        try
        {
            // The file is overwritten on every call with this run's candidates only.
            Directory.CreateDirectory(outFolder);
            var path = Path.Combine(outFolder, FileName);

            File.WriteAllText(path, JsonSerializer.Serialize(
                new PromotionsFile { Promotions = candidates.ToList() },
                new JsonSerializerOptions { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase }));

            log?.Invoke($"promotion candidates written to {path} — {candidates.Count} route(s) produced a verified file "
                + "on this screen. Nothing is promoted by writing this: paste the entries into recipes/promotions.json and commit them, and those routes become enabled.");

            return path;
        }
        catch (Exception ex)
        {
            log?.Invoke($"promotion candidates could not be written ({ex.GetType().Name} {ex.Message}) — the run is unaffected");
            return null;
        }
    }
}
