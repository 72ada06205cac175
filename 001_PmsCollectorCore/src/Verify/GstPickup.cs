using PmsCollector.Core.Gst;
using PmsCollector.Core.Recipes;

namespace PmsCollector.Core.Verify;

/// <summary>
/// Pulls MARG's GST return JSON off disk rather than asking for a screen grab: the
/// JSON is MARG's own data, so a capture of it would only add a way to be wrong.
/// </summary>
/// <remarks>
/// <para>
/// <b>GSTR-1 and GSTR-3B are two records in one folder.</b> The GSTR-3B a GSTR-1 is
/// cross-checked against is <c>gstr3b.json</c> in the output folder; a GSTR-3B is
/// paired with the GSTR-1 of the return month <i>inside the file</i>, so a July return
/// is never handed an August record.
/// </para>
/// <para>
/// A return file that was not written during this attempt is an error: an absent file
/// is indistinguishable from an export that did not run.
/// </para>
/// <para>
/// With a period loop, one result carries every month the run exported, each copied
/// under its own period key. Invoice rows across all months are summed.
/// </para>
/// </remarks>
public static class GstPickup
{
    public const string Gstr1 = "gstr1";
    public const string Gstr3b = "gstr3b";

    /// <summary>
    /// Collects one GST return, or with a period loop every exported month. Returns a failure
    /// rather than throwing for a missing recipe field, folder or file; Refuse is kept apart so a
    /// missing company GSTIN is not reported as a bad export.
    /// </summary>
    public static PickupResult Collect(
        ReportRecipe recipe, string? margDirectory, string outFolder, DateTime since,
        IReadOnlyList<ReportPeriod>? periods = null,
        IReadOnlyList<ReportPeriod>? emptyPeriods = null)
    {
        if (recipe.OutputDir is null || recipe.OutputGlob is null)
        {
            return PickupResult.Fail("recipe names no outputDir/outputGlob — the verifier cannot know where MARG wrote the return");
        }
        if (margDirectory is null)
        {
            return PickupResult.Fail("MARG's install folder is unknown on this PC, so its return folder cannot be read");
        }

        var gstr1 = recipe.Yields.Contains(Gstr1, StringComparer.Ordinal);
        var gstr3b = recipe.Yields.Contains(Gstr3b, StringComparer.Ordinal);
        // Both true and both false are rejected: the reader has to be told which of the two
        // returns the file is, and the cross-check sibling is chosen from it.
        if (gstr1 == gstr3b)
        {
            return PickupResult.Fail("a gst recipe must yield exactly one of gstr1 / gstr3b so the reader knows which return it holds");
        }

        var dir = Path.Combine(margDirectory, recipe.OutputDir);
        if (!Directory.Exists(dir))
        {
            return PickupResult.Fail($"'{dir}' does not exist — MARG did not create its return folder (Ask-Path may be ON, or the gstfiles module is missing)");
        }

        var candidates = Directory.GetFiles(dir, recipe.OutputGlob).Select(f => new FileInfo(f)).ToList();

        // The period-loop check comes after the folder check, so a missing return folder fails the
        // same way with or without a loop.
        if (recipe.PeriodLoop is not null)
        {
            if (!gstr1)
            {
                return PickupResult.Fail("a period loop is collected per GSTR-1 month; this recipe yields no gstr1");
            }
            return CollectMonths(recipe, candidates, dir, outFolder, since, periods ?? [], emptyPeriods ?? []);
        }

        // Only the newest file written at or after the attempt's start counts; an older file in
        // the same folder would otherwise be taken for this run's return.
        var written = candidates.Where(f => f.LastWriteTime >= since).OrderByDescending(f => f.LastWriteTime).FirstOrDefault();
        if (written is null)
        {
            return PickupResult.Fail(candidates.Count > 0
                ? $"the newest '{recipe.OutputGlob}' under {dir} predates this attempt — MARG did not write a new return (an empty month is a SILENT no-op on this build)"
                : $"no file matching '{recipe.OutputGlob}' was written under {dir}");
        }
        if (written.Length == 0)
        {
            return PickupResult.Fail($"{written.Name} is empty");
        }

        Directory.CreateDirectory(outFolder);
        var outPath = Path.Combine(outFolder, recipe.FileName + written.Extension);
        File.Copy(written.FullName, outPath, overwrite: true);
        // The JSON is read from the copy, so the checks run on the same bytes that go out for
        // upload.
        var json = File.ReadAllText(outPath);
        // A GSTR-1 looks for gstr3b.json in the output folder; a GSTR-3B looks for the GSTR-1 of
        // the month written inside its own JSON.
        var sibling = gstr1
            ? Path.Combine(outFolder, Gstr3b + written.Extension)
            : Gstr1SiblingFor(json, outFolder, written.Extension);
        // A missing sibling leaves other null, and the return is then checked alone with no
        // cross-check note.
        var other = sibling is not null && File.Exists(sibling) ? File.ReadAllText(sibling) : null;
        var verdict = GstReturnReader.Read(gstr1 ? json : other, gstr3b ? json : other).For(gstr1 ? GstReturn.Gstr1 : GstReturn.Gstr3b);

        if (verdict.NeedsCompanyGstin)
        {
            return PickupResult.Refuse("requires-gstin", verdict.Summarise());
        }
        if (!verdict.Ok)
        {
            return PickupResult.Fail(verdict.Summarise());
        }

        // Rows are counted only for a GSTR-1 that has an outward section; a GSTR-3B always reports
        // null.
        var rows = gstr1 ? verdict.Outward is { } o ? OutwardRows(o) : (int?)null : null;
        var notes = new List<string>();
        if (other is not null)
        {
            notes.Add($"cross-checked against {Path.GetFileName(sibling)}");
        }
        if (verdict.Findings.Count > 0)
        {
            // Findings do not refuse.
            notes.Add(verdict.Summarise());
        }

        return new PickupResult(
            Ok: true,
            Files: [outPath],
            Rows: rows,
            Note: notes.Count == 0 ? null : string.Join(" · ", notes));
    }

    /// <summary>Invoice rows across every recipient block and the B2CS summary.</summary>
    private static int OutwardRows(Gstr1 outward) =>
        (outward.B2b?.Sum(p => p.Inv?.Count ?? 0) ?? 0) + (outward.B2cs?.Count ?? 0);

    /// <summary>
    /// The GSTR-1 a GSTR-3B file sits next to, named by the GSTR-3B's own month so a
    /// July return is never handed an August record. Falls back to the unsuffixed
    /// name a month-less export writes.
    /// </summary>
    private static string? Gstr1SiblingFor(string gstr3bJson, string outFolder, string extension)
    {
        var gstr3b = GstReturnReader.Read(null, gstr3bJson);
        var period = gstr3b.Summary?.RetPeriod;
        // RetPeriod is read as MMYYYY: "072024" gives month 7 and year 2024, and the paired name
        // is gstr1-2024-07 plus the extension. Anything else falls back to the unsuffixed name.
        if (period is not { Length: 6 }
            || !int.TryParse(period[..2], out var month)
            || !int.TryParse(period[2..], out var year)
            || month is < 1 or > 12)
        {
            return Path.Combine(outFolder, Gstr1 + extension);
        }

        var paired = Path.Combine(outFolder, $"{Gstr1}-{year:D4}-{month:D2}{extension}");
        // A month-less export writes only the unsuffixed name, so that is tried when the paired
        // file is absent.
        return File.Exists(paired) ? paired : Path.Combine(outFolder, Gstr1 + extension);
    }

    /// <summary>
    /// Every month the run exported must have a GSTR-1. A month with no return is an
    /// error, and so is a return for a period the run did not export.
    /// </summary>
    private static PickupResult CollectMonths(
        ReportRecipe recipe, List<FileInfo> candidates, string dir, string outFolder, DateTime since,
        IReadOnlyList<ReportPeriod> periods, IReadOnlyList<ReportPeriod> emptyPeriods)
    {
        if (periods.Count == 0)
        {
            return PickupResult.Fail("the period loop exported no month, so there is no return to collect");
        }

        var byPeriod = new Dictionary<string, FileInfo>(StringComparer.Ordinal);
        var unreadable = new List<string>();
        // Files are taken oldest first, so when two files report the same period the later write
        // wins in the dictionary.
        foreach (var f in candidates.Where(f => f.LastWriteTime >= since && f.Length > 0).OrderBy(f => f.LastWriteTime))
        {
            // Each file is keyed by the fp period written inside it, not by its file name. A file
            // with no fp is listed as unreadable rather than guessed at.
            var fp = GstReturnReader.Read(File.ReadAllText(f.FullName), null).Outward?.Fp;
            if (string.IsNullOrEmpty(fp))
            {
                unreadable.Add(f.Name);
                continue;
            }
            byPeriod[fp] = f; // a re-run within the window supersedes the earlier one
        }

        var wanted = periods.ToDictionary(p => p.GstnPeriod, StringComparer.Ordinal);
        // Missing months are checked before stray ones, so when both happen the missing month is
        // the failure reported.
        var missing = periods.Where(p => !byPeriod.ContainsKey(p.GstnPeriod)).ToList();
        if (missing.Count > 0)
        {
            return PickupResult.Fail($"GSTR-1 was exported for {periods.Count} month(s) and no return came back for {string.Join(", ", missing)} under {dir}{(unreadable.Count > 0 ? $" ({unreadable.Count} unreadable: {string.Join(", ", unreadable)})" : "")}");
        }

        var stray = byPeriod.Keys.Where(fp => !wanted.ContainsKey(fp)).OrderBy(fp => fp, StringComparer.Ordinal).ToList();
        if (stray.Count > 0)
        {
            return PickupResult.Fail(
                $"MARG wrote a GSTR-1 for {string.Join(", ", stray)}, which this run did not export — " +
                "if that is a month the summary read as EMPTY, the empty reading cannot be trusted for the other months it skipped either");
        }

        Directory.CreateDirectory(outFolder);
        // Only one GSTR-3B sits in the folder, so only the month whose GstnPeriod equals its
        // RetPeriod is cross-checked.
        var gstr3bPath = Path.Combine(outFolder, "gstr3b.json");
        var gstr3b = File.Exists(gstr3bPath) ? File.ReadAllText(gstr3bPath) : null;
        var gstr3bPeriod = gstr3b is null ? null : GstReturnReader.Read(null, gstr3b).Summary?.RetPeriod;

        var files = new List<string>();
        var notes = new List<string>();
        var totalRows = 0;
        string? crossChecked = null;
        // Files are written in the run's period order. The first month that needs a GSTIN or fails
        // stops the whole result, and files already copied stay on disk.
        foreach (var period in periods)
        {
            var source = byPeriod[period.GstnPeriod];
            // Each month gets its own period-key suffix, so months never overwrite one another in
            // the output folder.
            var dest = Path.Combine(outFolder, recipe.FileName + "-" + period.Key + source.Extension);
            File.Copy(source.FullName, dest, overwrite: true);
            var json = File.ReadAllText(dest);

            var cross = gstr3bPeriod == period.GstnPeriod ? gstr3b : null;
            var verdict = GstReturnReader.Read(json, cross).For(GstReturn.Gstr1);
            if (verdict.NeedsCompanyGstin)
            {
                return PickupResult.Refuse("requires-gstin", $"{period}: {verdict.Summarise()}");
            }
            if (!verdict.Ok)
            {
                return PickupResult.Fail($"{period}: {verdict.Summarise()}");
            }
            if (cross is not null)
            {
                // At most one month can match the GSTR-3B's period, so one note is enough.
                crossChecked = $"{period} cross-checked against {Gstr3b}.json";
            }
            if (verdict.Findings.Count > 0)
            {
                notes.Add($"{period}: {verdict.Summarise()}"); // findings do not refuse
            }
            totalRows += verdict.Outward is { } o ? OutwardRows(o) : 0;
            files.Add(dest);
        }

        var notesOut = new List<string> { $"{periods.Count} month(s) with invoices: {string.Join(", ", periods)}" };
        if (emptyPeriods.Count > 0)
        {
            notesOut.Add($"no invoices (nothing to file): {string.Join(", ", emptyPeriods)}");
        }
        if (crossChecked is not null)
        {
            notesOut.Add(crossChecked);
        }
        notesOut.AddRange(notes);
        return new PickupResult(Ok: true, Files: files, Rows: totalRows, Note: string.Join(" · ", notesOut));
    }
}
