using PmsCollector.Core.Recipes;

namespace PmsCollector.Core.Verify;

/// <summary>
/// Turns a recipe's <c>outputBase</c> into the directory MARG's output lands in.
/// Used by the file pickup.
/// </summary>
public static class OutputLocation
{
    /// <summary>MARG's all-users root; each licence keeps a <c>report\</c> folder under it.</summary>
    public const string PublicMargRoot = @"C:\Users\Public\MARG";
    private const string ReportLeaf = "report";

    /// <summary>
    /// The folder MARG's output lands in, or <c>null</c> with the reason.
    /// </summary>
    /// <param name="publicRootOverride">Tests only — production takes the hardcoded root.</param>
    public static string? Resolve(
        ReportRecipe recipe, string? margDirectory, string? exportFolder,
        out string? failure, string? publicRootOverride = null)
    {
        failure = null;
        var leaf = recipe.OutputDir ?? ".";
        // A recipe with no outputBase defaults to the bundle's export folder, and a missing
        // outputDir means the base folder itself.
        switch (recipe.OutputBase ?? "exportFolder")
        {
            case "exportFolder":
                if (exportFolder is null)
                {
                    failure = "the bundle's export folder is not set, so the output folder cannot be read";
                    return null;
                }
                return Path.GetFullPath(Path.Combine(exportFolder, leaf));

            case "margDir":
                if (margDirectory is null)
                {
                    failure = "MARG's install folder is unknown on this PC, so its output folder cannot be read";
                    return null;
                }
                return Path.GetFullPath(Path.Combine(margDirectory, leaf));

            case "publicMargReports":
                // No ini setting here: MARG writes its masters exports into
                // C:\Users\Public\MARG\<licence>\report\, so the recipe names the root
                // and this resolves the licence folder under it.
                var root = publicRootOverride ?? PublicMargRoot;
                if (!Directory.Exists(root))
                {
                    failure = $"'{root}' does not exist — this MARG has never written a masters export on this PC";
                    return null;
                }
                // A machine can hold folders from two licences; the one MARG wrote last is
                // the one running.
                var withReport = Directory.GetDirectories(root)
                    .Select(licence => Path.Combine(licence, ReportLeaf))
                    .Where(Directory.Exists)
                    .OrderByDescending(d => Directory.GetLastWriteTimeUtc(d))
                    .ToList();
                if (withReport.Count == 0)
                {
                    // The newest report folder by UTC write time is taken as the running licence;
                    // a licence folder with no report folder is ignored.
                    failure = $"no '<licence>\\{ReportLeaf}' folder under {root} — MARG writes one the first time an F10 or green-Excel export runs";
                    return null;
                }
                return Path.GetFullPath(Path.Combine(withReport[0], leaf));

            default:
                failure = $"unknown outputBase '{recipe.OutputBase}'";
                return null;
        }
    }
}
