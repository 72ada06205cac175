using PmsCollector.Core.Office;
using Xunit;

namespace PmsCollector.Tests;

/// <summary>
/// Tests for lifting Excel's file-block values under a journal and putting them back, and for
/// judging which Excel processes may be closed.
/// </summary>
public class OfficeTests
{
    /// <summary>FileBlock values in memory, recording every write in order.</summary>
    private sealed class Values : IFileBlockValues
    {
        public readonly Dictionary<string, int> Store = new();
        public readonly HashSet<string> Policy = new();
        public readonly HashSet<string> Failing = new();
        /// <summary>
        /// Shared with the test, so journal callbacks and writes land in one list and their order
        /// can be asserted.
        /// </summary>
        public readonly List<string> Ops;

        public Values(List<string> ops) => Ops = ops;

        public int? Get(string name) => Store.TryGetValue(name, out var v) ? v : null;

        public void Set(string name, int value)
        {
            // Throws before recording or storing, so a failing name leaves no op and keeps its old
            // value.
            if (Failing.Contains(name)) throw new UnauthorizedAccessException("denied");
            Ops.Add($"set {name}={value}");
            Store[name] = value;
        }

        public void Delete(string name)
        {
            if (Failing.Contains(name)) throw new UnauthorizedAccessException("denied");
            Ops.Add($"delete {name}");
            Store.Remove(name);
        }

        public bool IsPolicyManaged(string name) => Policy.Contains(name);
    }

    private static readonly Action<string> NoLog = _ => { };

    [Fact]
    public void Lift_WritesNothing_WhenTheTemplateAlreadyOpens()
    {
        var ops = new List<string>();
        var values = new Values(ops);

        // The open probe answers true at once, so Lift must return before journalling or writing
        // anything.
        var result = ExcelFileBlockLease.Lift(values, "16.0", () => true, j => ops.Add("journal"), NoLog);

        Assert.Equal(LiftOutcome.AlreadyOpen, result.Outcome);
        Assert.Empty(ops);
        Assert.Null(result.Journal);
    }

    [Fact]
    public void Lift_RefusesWithoutWriting_WhenPolicyHoldsAValue()
    {
        var ops = new List<string>();
        var values = new Values(ops);
        values.Policy.Add(FileBlockNames.XL97Workbooks);

        var result = ExcelFileBlockLease.Lift(values, "16.0", () => false, j => ops.Add("journal"), NoLog);

        Assert.Equal(LiftOutcome.PolicyManaged, result.Outcome);
        Assert.Contains(FileBlockNames.XL97Workbooks, result.Detail);
        Assert.Empty(ops);
    }

    [Fact]
    public void Lift_JournalsFirst_AndStopsOnTheRungThatOpens()
    {
        var ops = new List<string>();
        var values = new Values(ops);
        // XL4Worksheets blocks, XL3Worksheets is already open and XL2Worksheets is absent from the
        // store.
        values.Store[FileBlockNames.XL4Worksheets] = 2;
        values.Store[FileBlockNames.XL3Worksheets] = 0;
        LeaseJournal? journalled = null;

        // Excel opens the template once XL4Worksheets stops blocking: the second rung.
        var result = ExcelFileBlockLease.Lift(values, "16.0",
            () => values.Get(FileBlockNames.XL4Worksheets) == 0,
            j => { ops.Add("journal"); journalled = j; }, NoLog);

        Assert.Equal(LiftOutcome.Lifted, result.Outcome);
        Assert.Equal(2, result.Rung);
        Assert.Equal("journal", ops[0]);
        Assert.Same(journalled, result.Journal);
        // Already-open values are neither journalled nor rewritten; the absent one is journalled
        // as absent; the third rung is never written.
        Assert.False(journalled!.Originals.ContainsKey(FileBlockNames.XL3Worksheets));
        // An absent value is journalled as null, which Restore turns back into a delete.
        Assert.Null(journalled.Originals[FileBlockNames.XL2Worksheets]);
        Assert.Equal(2, journalled.Originals[FileBlockNames.XL4Worksheets]);
        Assert.DoesNotContain(ops, o => o.Contains(FileBlockNames.XL3Worksheets) || o.Contains(FileBlockNames.XL97Workbooks));
    }

    [Fact]
    public void Lift_PutsEverythingBack_WhenNoRungOpens()
    {
        var values = new Values(new List<string>());
        values.Store[FileBlockNames.XL2Worksheets] = 2;
        // Snapshot of the store, compared after the failed lift to show each written value was put
        // back.
        var before = new Dictionary<string, int>(values.Store);
        var journals = 0;

        var result = ExcelFileBlockLease.Lift(values, "16.0", () => false, _ => journals++, NoLog);

        Assert.Equal(LiftOutcome.StillBlocked, result.Outcome);
        Assert.Null(result.Journal);
        // The journal is still written once before the rungs, though the result carries none.
        Assert.Equal(1, journals);
        Assert.Equal(before, values.Store);
    }

    [Fact]
    public void Restore_FromTheJournalOnDisk_PutsBackOriginalsAndDeletesAbsentOnes()
    {
        var values = new Values(new List<string>());
        values.Store[FileBlockNames.XL2Worksheets] = 0;
        values.Store[FileBlockNames.XL4Macros] = 0;
        var journal = new LeaseJournal("15.0", DateTimeOffset.Now, new Dictionary<string, int?>
        {
            [FileBlockNames.XL2Worksheets] = 2,
            [FileBlockNames.XL4Macros] = null,
        });

        // Round-trips through JSON, as a journal left on disk by an earlier run would be read.
        var leftover = LeaseJournal.FromJson(journal.ToJson());
        ExcelFileBlockLease.Restore(values, leftover!, NoLog);

        Assert.Equal("15.0", leftover!.OfficeVersion);
        Assert.Equal(2, values.Get(FileBlockNames.XL2Worksheets));
        Assert.Null(values.Get(FileBlockNames.XL4Macros));
    }

    [Fact]
    public void Restore_TriesEveryName_ThenThrowsForTheOnesItCouldNotPutBack()
    {
        var values = new Values(new List<string>());
        // The first name fails, yet the second must still be restored before Restore throws.
        values.Failing.Add(FileBlockNames.XL2Worksheets);
        var journal = new LeaseJournal("16.0", DateTimeOffset.Now, new Dictionary<string, int?>
        {
            [FileBlockNames.XL2Worksheets] = 2,
            [FileBlockNames.XL3Worksheets] = 1,
        });

        var ex = Assert.Throws<InvalidOperationException>(() => ExcelFileBlockLease.Restore(values, journal, NoLog));

        Assert.Contains(FileBlockNames.XL2Worksheets, ex.Message);
        Assert.Equal(1, values.Get(FileBlockNames.XL3Worksheets));
    }

    [Fact]
    public void FromJson_AnswersNull_ForAJournalThatCannotBeRestoredFrom()
    {
        // Truncated JSON and a journal missing its Office version both answer null rather than
        // throwing.
        Assert.Null(LeaseJournal.FromJson("{\"officeVersion\":\"16.0\",\"takenAt\":"));
        Assert.Null(LeaseJournal.FromJson("{\"takenAt\":\"2024-05-01T10:00:00+05:30\"}"));
    }

    private static ExcelProcessInfo Excel(int pid, string title, params string[] workbooks) =>
        new(pid, title, title.Length > 0, workbooks);

    [Fact]
    public void Judge_ClosesOrphansAndOurExports_AndSparesAPersonsWorkbook()
    {
        var ours = new HashSet<string> { ExcelOrphan.Stem("Stock Report.xls") };

        var verdicts = ExcelOrphan.Judge(new[]
        {
            Excel(1, ""),
            Excel(2, "Excel"),
            Excel(3, "Stock Report [Compatibility Mode] - Excel", "Stock Report [Compatibility Mode] - Excel"),
            Excel(4, "Stock Report.xls - Excel", "Stock Report.xls - Excel", "Budget.xlsx - Excel"),
            Excel(5, "Book1 - Excel", "Book1 - Excel"),
        }, ours);

        // Processes 1 and 2 show no workbook and 3 shows only our export, so all three are closed.
        // Process 4 also shows Budget.xlsx and process 5 a workbook not ours, so both are spared.
        // Verdicts keep the input order.
        Assert.Equal(new[] { true, true, true, false, false }, verdicts.Select(v => v.Kill));
        Assert.Equal(new[] { 1, 2, 3, 4, 5 }, verdicts.Select(v => v.Process.Pid));
    }

    [Fact]
    public void PeopleCount_WithoutOurWorkbooks_CountsEveryProcessShowingAWorkbook()
    {
        var count = ExcelOrphan.PeopleCount(new[]
        {
            Excel(1, "Microsoft Excel"),
            Excel(2, "Microsoft Excel - Stock Report.xls"),
            // The main title is gone, but a visible workbook window is still a person's.
            new ExcelProcessInfo(3, "", false, new[] { "Ledger.xls - Excel" }),
        }, null);

        Assert.Equal(2, count);
    }

    [Fact]
    public void IsOrphan_KeepsAWorkbookWhoseNameStartsWithExcel()
    {
        Assert.True(ExcelOrphan.IsOrphan("Microsoft Excel"));
        // A title that merely starts with "Excel" names a workbook and is not an orphan's bare
        // window title.
        Assert.False(ExcelOrphan.IsOrphan("Excel report.xlsx - Excel"));
    }

    [Fact]
    public void IsExcelOpenAlert_AnswersOnlyTheCloseExcelQuestion()
    {
        Assert.True(ExcelOrphan.IsExcelOpenAlert("EXCEL.EXE is open. Do you want to close it?"));
        Assert.False(ExcelOrphan.IsExcelOpenAlert("Unable to open Excel. Check the installation."));
    }
}
