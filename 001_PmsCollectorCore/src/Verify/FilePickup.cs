using PmsCollector.Core.Recipes;
using PmsCollector.Core.Upload;

namespace PmsCollector.Core.Verify;

/// <summary>
/// Picks up what MARG wrote under a recipe's <c>outputBase</c> and turns it into the
/// bundle files the portal stages. Which base the export writes to is a MARG
/// preference or programme path, not something ported code can influence, so the
/// verifier's whole job here is to find it and notice when it did nothing.
/// </summary>
public static class FilePickup
{
    /// <param name="exportFolder">The bundle's <c>export\</c> folder, one base the recipe's output location may name; the files are copied to <paramref name="outFolder"/>.</param>
    /// <param name="since">Only a file written after the attempt started counts, so an older MARG-Reports dump cannot be mistaken for this run's output.</param>
    public static PickupResult Collect(
        ReportRecipe recipe, string? margDirectory, string? exportFolder,
        string outFolder, DateTime since, string? publicRootOverride = null)
    {
        if (recipe.OutputGlob is null)
        {
            return PickupResult.Fail("recipe names an outputBase but no outputGlob — the verifier cannot know which file MARG wrote");
        }

        var dir = OutputLocation.Resolve(recipe, margDirectory, exportFolder, out var failure, publicRootOverride);
        if (dir is null)
        {
            return PickupResult.Fail(failure!);
        }
        if (!Directory.Exists(dir))
        {
            return PickupResult.Fail($"'{dir}' does not exist — MARG did not create its output folder");
        }

        // MARG's output folder is a general area (MARG-Reports), so the glob alone
        // over-matches. The recipe names the sheets it exports; where it names none,
        // everything matching the glob counts.
        var sheetNames = recipe.OutputFiles.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Sheet names match case-blind, so a file named in another case still counts as the named
        // sheet.
        var candidates = Directory.GetFiles(dir, recipe.OutputGlob)
            .Select(f => new FileInfo(f))
            .Where(f => sheetNames.Count == 0 || sheetNames.Contains(f.Name))
            .ToList();

        // A file of length zero is treated like a stale one: it does not count as fresh output.
        var fresh = candidates
            .Where(f => f.LastWriteTime >= since && f.Length > 0)
            // MARG's file names come out case-differing; a case-blind order is the stable one.
            .OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (fresh.Count == 0)
        {
            return PickupResult.Fail(candidates.Count > 0
                ? $"every '{recipe.OutputGlob}' under {dir} predates this attempt — MARG wrote nothing new. " +
                  "On the Excel channel that usually means the OLE toast appeared and the export never ran"
                : $"no file matching '{recipe.OutputGlob}' was written under {dir}");
        }

        Directory.CreateDirectory(outFolder);
        var kept = new List<string>();
        var names = new List<string>();
        var skipped = new List<string>();
        int? rows = null;
        foreach (var file in fresh)
        {
            // A recipe naming sheets keeps each under its own name. Where no names are
            // given, the first file takes the plain stem and each further one an ordinal.
            var tag = sheetNames.Count > 0
                ? "-" + Path.GetFileNameWithoutExtension(file.Name).ToLowerInvariant()
                : kept.Count == 0 ? "" : $"-{kept.Count + 1}";
            var outPath = Path.Combine(outFolder, recipe.FileName + tag + file.Extension);
            File.Copy(file.FullName, outPath, overwrite: true);

            // An export MARG interrupts part-way still writes a file, so each one is read
            // back and left out when it does not hold up.
            if (file.Extension.Equals(".xls", StringComparison.OrdinalIgnoreCase))
            {
                var read = XlsFile.Read(outPath, out var reason);
                if (read is null)
                {
                    skipped.Add($"{file.Name}: {reason}");
                    // The rejected copy is deleted so a file that failed its check is never staged
                    // for upload.
                    File.Delete(outPath);
                    continue;
                }
                // Across several files the largest count is the one reported.
                rows = Math.Max(rows ?? 0, read.DataRows);
            }
            else if (file.Extension.Equals(".dbf", StringComparison.OrdinalIgnoreCase))
            {
                // Same check as the .xls branch: the header's declared record count has
                // to match what the file holds.
                if (!DbfFile.VerifyDeclaredCardinality(outPath, file.Length, out var declared, out var dbfReason))
                {
                    skipped.Add($"{file.Name}: {dbfReason}");
                    File.Delete(outPath);
                    continue;
                }
                if (declared is { } count)
                {
                    rows = Math.Max(rows ?? 0, count);
                }
            }
            kept.Add(outPath);
            names.Add(file.Name);
        }

        if (kept.Count == 0)
        {
            return PickupResult.Fail("every file MARG wrote failed its check — " + string.Join("; ", skipped));
        }

        // A multi-sheet export can come out SHORT without being empty.
        if (recipe.OutputFiles.Count > 0)
        {
            // The check uses every fresh file, even ones that failed their read-back. A sheet that
            // appeared but was left out counts as landed, and its failure is reported only in the
            // detail text.
            var landed = fresh.Select(f => f.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var missing = recipe.OutputFiles.Where(n => !landed.Contains(n)).ToList();
            if (missing.Count > 0)
            {
                return PickupResult.Fail(
                    $"{missing.Count} of the {recipe.OutputFiles.Count} sheets this export must produce did not appear " +
                    $"({string.Join(", ", missing)}) — the run is short, not merely empty");
            }
        }

        var detail = "collected from " + dir + (kept.Count > 1 ? $" ({kept.Count} files — MARG writes this export more than once)" : "") +
                     (skipped.Count > 0 ? $"; {skipped.Count} left out: {string.Join("; ", skipped)}" : "");
        return new PickupResult(Ok: true, Files: kept, Rows: rows, Note: detail, Sources: names);
    }
}
