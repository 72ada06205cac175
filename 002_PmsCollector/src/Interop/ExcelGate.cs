using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using PmsCollector.Core;
using PmsCollector.Core.Office;

namespace PmsCollector.Interop;

/// <summary>
/// Which Office version this machine's Excel writes to under HKCU, read from the
/// registry Excel itself uses — <c>HKCR\Excel.Application\CurVer</c> is
/// <c>Excel.Application.16</c>, so the lift belongs under <c>16.0</c>.
/// </summary>
public static class ExcelVersion
{
    // "<n>.<d>".
    private static readonly Regex VersionKey =
        new(@"^\d+\.\d$", RegexOptions.Compiled);

    /// <summary>
    /// Each step falls through to the next on any exception or missing value, so this never throws
    /// and always returns a "&lt;major&gt;.0" string.
    /// </summary>
    public static string Detect()
    {
        // 1. Excel's own class registration is authoritative.
        try
        {
            using var curVer = Microsoft.Win32.Registry.ClassesRoot
                .OpenSubKey(@"Excel.Application\CurVer");
            if (curVer?.GetValue(null) is string cls)
            {
                var dot = cls.LastIndexOf('.');
                // Takes the text after the last dot: "Excel.Application.16" gives 16 and so
                // "16.0"; a class name with no dot or a non-numeric tail falls to step 2.
                if (dot > 0 && int.TryParse(cls[(dot + 1)..], out var major))
                    return $"{major}.0";
            }
        }
        catch (Exception)
        {
        }

        // 2. Where Office has actually been configured for this user, preferring
        //    the newest version that has an Excel key at all.
        try
        {
            using var office = Microsoft.Win32.Registry.CurrentUser
                .OpenSubKey(@"Software\Microsoft\Office");
            // Only names like "16.0" pass the pattern, so double.Parse below cannot fail on them;
            // "15.0" and "16.0" with Excel keys yield "16.0" as the highest.
            var found = office?.GetSubKeyNames()
                .Where(n => VersionKey.IsMatch(n))
                .Where(n =>
                {
                    // OpenSubKey returns null when the Excel subkey is absent, which drops that
                    // version from the list.
                    using var k = office.OpenSubKey(n + @"\Excel");
                    return k != null;
                })
                .Select(n => (name: n,
                              ver: double.Parse(n, CultureInfo.InvariantCulture)))
                .OrderByDescending(v => v.ver)
                .Select(v => v.name)
                .FirstOrDefault();
            if (found != null) return found;
        }
        catch (Exception)
        {
        }

        // 3. Nothing found: assume the 16.0 hive.
        return "16.0";
    }
}

/// <summary>
/// The Excel file-block gate: what Pia did to Excel's insecure-format block on
/// this PC, and what that lets an export rung say. Lives for the whole run.
/// </summary>
public sealed class ExcelGate
{
    public string Outcome { get; }
    public int Rung { get; }
    public string Sentence { get; }
    /// <summary>
    /// "no-template" counts as usable: without a template there is nothing to check, so exports are
    /// allowed to try rather than being refused up front.
    /// </summary>
    public bool ChannelUsable => Outcome is "open" or "lifted" or "no-template";

    public const string JournalFileName = "excel-fileblock.lease.json";
    private static string JournalPath =>
        Path.Combine(CollectorPaths.Root, JournalFileName);

    private readonly string _officeVersion;
    private LeaseJournal? _journal;
    private readonly HashSet<string> _ourWorkbooks =
        new(StringComparer.OrdinalIgnoreCase);

    private ExcelGate(string outcome, int rung, string sentence,
                      string officeVersion, LeaseJournal? journal)
    {
        Outcome = outcome;
        Rung = rung;
        Sentence = sentence;
        _officeVersion = officeVersion;
        _journal = journal;
    }

    /// <summary>
    /// Order matters: reap leftovers, probe under the lease, and journal the original values before
    /// any registry write, so a crash at any point can be undone by RestoreLeftover.
    /// </summary>
    public static ExcelGate Run(string? margDir, Action<string> log)
    {
        var officeVersion = ExcelVersion.Detect();
        var template = ExcelTemplate.Find(margDir);
        if (template is null)
        {
            log($"excel: MARG's export template not found under {margDir ?? "(unknown MARG folder)"}\\Method — nothing to check before the burst");
            return new ExcelGate("no-template", 0,
                "Microsoft Excel found — Excel exports will try.", officeVersion, null);
        }
        log($"excel: template {template.Path} is {template.Format}; Office hive {officeVersion}");

        // Before the probe: the probe opens the template workbook, and a
        // leftover from the previous run is this run's business now.
        ExcelReaper.Reap(log, "before the template probe");
        // The reaper never kills a window a person put on screen, but MARG's own
        // export opens an untitled workbook there — and MARG does not watch its
        // launch, so it raises the "EXCEL.EXE is open" alert and waits for an
        // answer nobody is there to give. Saying so is the only defence left.
        var personWindows = ExcelReaper.WindowedCount();
        // Reported only; these windows are never closed, so the export may stall on MARG's prompt.
        if (personWindows > 0)
            log($"excel: {personWindows} Excel window(s) belong to a person and were left alone — " +
                "MARG will raise its \"EXCEL.EXE is open\" alert on the first export and wait for an answer");

        var values = new HkcuFileBlockValues(officeVersion);
        LeaseJournal? written = null;
        LiftResult result;
        try
        {
            result = ExcelFileBlockLease.Lift(values, officeVersion, () =>
            {
                // The probe reaps right after opening so its own workbook is not left running into
                // the burst.
                var opened = OfficeProbe.TryOpenWorkbook(template.Path, out var detail);
                log($"excel: open probe → {(opened ? "OPENS" : "blocked")} — {detail}");
                ExcelReaper.Reap(log, "after the template probe");
                return opened;
            },
            journal =>
            {
                // The promise: before any HKCU write.
                CollectorPaths.EnsureRoot();
                // The journal must be on disk before the lift writes HKCU, so a crash mid-lift
                // still leaves something to restore from on the next launch.
                File.WriteAllText(JournalPath, journal.ToJson());
                written = journal;
            },
            log);
        }
        catch (Exception ex)
        {
            log($"excel: lift FAILED: {ex.GetType().Name} {ex.Message}");
            // Only a lift that got as far as journalling can have changed HKCU, so restore runs
            // only then; otherwise there is nothing to put back.
            // The journal is deleted once the restore has put everything back, or when nothing was
            // journalled; a failed restore keeps it, so the next launch restores from it.
            if (written is not null)
            {
                try { ExcelFileBlockLease.Restore(values, written, log); TryDeleteJournal(log); }
                catch (Exception e2) { log($"excel: restore after failure also failed: {e2.Message}; the journal stays and the next launch restores it"); }
            }
            else TryDeleteJournal(log);
            return new ExcelGate("blocked", 0,
                "Excel refuses MARG's export file on this PC — exports that need Excel will say so.",
                officeVersion, null);
        }

        log($"excel: {result.Outcome} — {result.Detail}");
        switch (result.Outcome)
        {
            // No registry change was made, so no journal is kept and Release has nothing to
            // restore.
            case LiftOutcome.AlreadyOpen:
                return new ExcelGate("open", 0,
                    "Microsoft Excel found — Excel exports are available on this PC.", officeVersion, null);
            case LiftOutcome.Lifted:
                return new ExcelGate("lifted", result.Rung,
                    "Excel's file block was lifted for MARG's export; it goes back when this run ends.",
                    officeVersion, result.Journal);
            case LiftOutcome.PolicyManaged:
                return new ExcelGate("policy", 0,
                    "Excel is here, but its file settings are managed by your IT and block MARG's export — " +
                    "exports that need Excel will say so.", officeVersion, null);
            default:
                // Any other outcome holds no lease, so a journal written during the attempt is
                // discarded.
                TryDeleteJournal(log);
                return new ExcelGate("blocked", 0,
                    "Excel refuses MARG's export file on this PC — exports that need Excel will say so.",
                    officeVersion, null);
        }
    }

    public void NoteExport(IEnumerable<string> fileNames)
    {
        foreach (var name in fileNames)
            _ourWorkbooks.Add(ExcelOrphan.Stem(Path.GetFileName(name)));
    }

    public int ClearOurs(Action<string> log, string why) =>
        ExcelReaper.Reap(log, why, _ourWorkbooks);

    public void Release(Action<string> log)
    {
        // Closing this run's workbooks first keeps an open export from reading the restored block
        // state.
        ClearOurs(log, "burst over");     // before put-back
        if (_journal is null) return;
        try
        {
            ExcelFileBlockLease.Restore(new HkcuFileBlockValues(_officeVersion),
                                        _journal, log);
            TryDeleteJournal(log);
        }
        catch (Exception ex)
        {
            // The journal is deliberately kept on failure so RestoreLeftover retries the put-back
            // at the next start.
            log($"WARNING: Excel file block NOT put back ({ex.GetType().Name} {ex.Message}); the journal stays and the next launch restores it");
        }
        // Cleared either way so a second Release call never restores twice.
        _journal = null;
    }

    /// <summary>
    /// Put back any file-block lease a previous run died holding.
    /// </summary>
    public static void RestoreLeftover(Action<string> log)
    {
        try
        {
            if (!File.Exists(JournalPath)) return;
            // A null result means the file would not parse; it is removed so it cannot block every
            // later launch.
            var journal = LeaseJournal.FromJson(File.ReadAllText(JournalPath));
            if (journal is null)
            {
                log("excel: leftover file-block journal is unreadable; removed");
                TryDeleteJournal(log);
                return;
            }
            ExcelFileBlockLease.Restore(new HkcuFileBlockValues(journal.OfficeVersion),
                                        journal, log);
            TryDeleteJournal(log);
            log($"excel: a run from {journal.TakenAt:yyyy-MM-dd HH:mm} ended holding the file-block lease; put back now");
        }
        catch (Exception ex)
        {
            log($"excel: leftover restore failed: {ex.GetType().Name} {ex.Message}");
        }
    }

    private static void TryDeleteJournal(Action<string> log)
    {
        try { if (File.Exists(JournalPath)) File.Delete(JournalPath); }
        catch (Exception ex) { log($"excel: journal not removed: {ex.Message}"); }
    }
}
