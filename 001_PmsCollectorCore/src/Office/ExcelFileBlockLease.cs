namespace PmsCollector.Core.Office;

/// <summary>
/// Lifts Excel's FileBlock just far enough for MARG's export template to open, for one run, and
/// puts it back afterwards. The lift climbs a ladder of rungs, narrowest first, and stops at the
/// first rung after which the probe opens the template; nothing is touched when the template
/// already opens or when policy holds the values.
/// </summary>
public static class ExcelFileBlockLease
{
    /// <summary>
    /// Each rung adds names to those lifted below it. MARG's template is an old BIFF worksheet, so
    /// the worksheet formats come first, oldest first; the macro-sheet formats are the last resort.
    /// OpenInProtectedView is never a rung (see <see cref="FileBlockNames"/>).
    /// </summary>
    private static readonly string[][] Rungs =
    [
        [FileBlockNames.XL2Worksheets],
        [FileBlockNames.XL3Worksheets, FileBlockNames.XL4Worksheets, FileBlockNames.XL4Workbooks],
        [FileBlockNames.XL95Workbooks, FileBlockNames.XL9597WorkbooksAndTemplates, FileBlockNames.XL97Workbooks],
        [FileBlockNames.XL2Macros, FileBlockNames.XL3Macros, FileBlockNames.XL4Macros],
    ];

    /// <summary>
    /// Probes first, then refuses on policy, then journals and climbs the rungs, probing after each
    /// rung that wrote something. When no rung makes the template open, everything written is put
    /// back before answering <see cref="LiftOutcome.StillBlocked"/>. Exceptions from the values or
    /// the probe escape; once <paramref name="beforeFirstWrite"/> has run, the caller holds the
    /// journal to restore from.
    /// </summary>
    public static LiftResult Lift(IFileBlockValues values, string officeVersion, Func<bool> probe,
                                  Action<LeaseJournal> beforeFirstWrite, Action<string> log)
    {
        if (probe())
            return new LiftResult(LiftOutcome.AlreadyOpen,
                "the template opens as things are; FileBlock left untouched", 0, null);

        var names = Rungs.SelectMany(r => r).ToList();
        var managed = names.Where(values.IsPolicyManaged).ToList();
        // A policy key re-imposes its own value, so a partial lift would only pretend; the IT
        // department's setting is reported by name and never worked around.
        if (managed.Count > 0)
            return new LiftResult(LiftOutcome.PolicyManaged,
                $"FileBlock is set by policy ({string.Join(", ", managed)}); nothing written", 0, null);

        // Every name a rung might change is journalled up front, because the journal reaches
        // disk once, before the first write; a crash on any later rung must still be undone.
        var originals = new Dictionary<string, int?>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in names)
        {
            var value = values.Get(name);
            // An absent value is not "open": Office blocks the old formats by default.
            if (value != FileBlockNames.DoNotBlock) originals[name] = value;
        }
        if (originals.Count == 0)
            return new LiftResult(LiftOutcome.StillBlocked,
                "every FileBlock value is already 0 and the template still does not open; nothing written", 0, null);

        var journal = new LeaseJournal(officeVersion, DateTimeOffset.Now, originals);
        beforeFirstWrite(journal);

        for (var i = 0; i < Rungs.Length; i++)
        {
            var lifted = Rungs[i].Where(originals.ContainsKey).ToList();
            // A rung with nothing to write leaves Excel as the last probe saw it.
            if (lifted.Count == 0) continue;
            foreach (var name in lifted)
                values.Set(name, FileBlockNames.DoNotBlock);
            log($"excel: rung {i + 1} set {string.Join(", ", lifted)} to {FileBlockNames.DoNotBlock}");
            if (probe())
                return new LiftResult(LiftOutcome.Lifted,
                    $"the template opens after rung {i + 1} ({string.Join(", ", lifted)})", i + 1, journal);
        }

        Restore(values, journal, log);
        return new LiftResult(LiftOutcome.StillBlocked,
            $"the template does not open with any rung lifted; all {Rungs.Length} rungs put back", 0, null);
    }

    /// <summary>
    /// Puts every journalled name back: the original value, or no value when there was none. Every
    /// name is tried before the first failure is thrown, so one stuck value does not leave the
    /// others lifted; the caller keeps the journal for another try.
    /// </summary>
    public static void Restore(IFileBlockValues values, LeaseJournal journal, Action<string> log)
    {
        var failed = new List<string>();
        Exception? first = null;
        foreach (var (name, original) in journal.Originals)
        {
            try
            {
                if (original is int value) values.Set(name, value);
                else values.Delete(name);
            }
            catch (Exception ex)
            {
                failed.Add(name);
                first ??= ex;
            }
        }
        if (first is not null)
            throw new InvalidOperationException(
                $"FileBlock not put back for {string.Join(", ", failed)}: {first.Message}", first);
        log($"excel: FileBlock put back ({journal.Originals.Count} value(s) under Office {journal.OfficeVersion})");
    }
}
