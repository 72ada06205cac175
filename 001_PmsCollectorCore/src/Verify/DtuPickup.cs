using PmsCollector.Core.Recipes;
using PmsCollector.Core.Upload;

namespace PmsCollector.Core.Verify;

/// <summary>
/// Picks up the DBFs a direct MARG utility wrote — the GSTR-2B import. Where the
/// recipe names an <c>outputDir</c>, that is a folder under MARG's own programme
/// folder, not the bundle's export folder, so a bundle that only looked at its own
/// staging area would see nothing.
/// </summary>
public static class DtuPickup
{
    /// <summary>
    /// Only files written at or after <paramref name="since"/>, and not empty, count.
    /// </summary>
    public static PickupResult Collect(ReportRecipe recipe, string? margDirectory, string outFolder, DateTime since)
    {
        // When outputDir is absent the utility is expected to have written straight into the
        // output folder.
        string dir;
        if (recipe.OutputDir is not null)
        {
            // A sub-tree of MARG's install folder.
            if (margDirectory is null)
            {
                return PickupResult.Fail("MARG's install folder is unknown on this PC, so the utility's output folder cannot be read");
            }
            dir = Path.Combine(margDirectory, recipe.OutputDir);
        }
        else
        {
            dir = outFolder;
        }
        if (!Directory.Exists(dir))
        {
            return PickupResult.Fail($"'{dir}' does not exist — the utility wrote nothing there");
        }

        var glob = recipe.OutputGlob ?? "*";
        // case-blind name order, as in FilePickup
        var fresh = Directory.GetFiles(dir, glob)
            .Select(f => new FileInfo(f))
            .Where(f => f.LastWriteTime >= since && f.Length > 0)
            .OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (fresh.Count == 0)
        {
            return PickupResult.Fail($"no new file matching '{glob}' appeared under {dir} after the export started");
        }

        Directory.CreateDirectory(outFolder);
        var kept = new List<string>();
        var skipped = new List<string>();
        // The row count is the sum of the record counts the DBF headers declare.
        var rows = 0;
        var cardinalityKnown = false;
        foreach (var file in fresh)
        {
            int? declared = null;
            // A non-DBF file passes unchecked and adds nothing to the row count.
            if (file.Extension.Equals(".dbf", StringComparison.OrdinalIgnoreCase)
                && !DbfFile.VerifyDeclaredCardinality(file.FullName, file.Length, out declared, out var reason))
            {
                skipped.Add($"{file.Name}: {reason}");
                continue;
            }
            if (declared is { } count)
            {
                rows += count;
                cardinalityKnown = true;
            }
            // A file that already sits in the output folder is kept in place rather than
            // copied onto itself.
            var sameFile = string.Equals(
                Path.GetDirectoryName(file.FullName),
                Path.GetFullPath(outFolder).TrimEnd(Path.DirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase);
            var outPath = sameFile ? file.FullName : Path.Combine(outFolder, file.Name);
            // The copy is skipped for a file already in the output folder, since copying a file
            // onto itself would fail.
            if (outPath != file.FullName)
            {
                File.Copy(file.FullName, outPath, overwrite: true);
            }
            kept.Add(outPath);
        }

        if (kept.Count == 0)
        {
            return PickupResult.Fail("every new file failed its check — " + string.Join("; ", skipped));
        }

        return new PickupResult(
            Ok: true,
            Files: kept,
            Rows: cardinalityKnown ? rows : null,
            Note: skipped.Count > 0 ? $"{skipped.Count} file(s) failed the DBF check and were left out: {string.Join("; ", skipped)}" : null);
    }
}
