using PmsCollector.Core.Recipes;
using Xunit;

namespace PmsCollector.Tests;

/// <summary>The recipe corpus: loading it for a screen, refusing what the engine cannot run, planning and running a burst over it.</summary>
public sealed class RecipeTests : IDisposable
{
    /// <summary>
    /// Temporary folders made by this test. xUnit builds a fresh instance per test, so Dispose
    /// removes exactly these.
    /// </summary>
    private readonly List<string> _temp = [];

    public void Dispose()
    {
        foreach (var dir in _temp) Directory.Delete(dir, recursive: true);
    }

    [Fact]
    public void ShippedCorpusLoadsForItsPackAndEveryStepPointResolves()
    {
        var source = Shipped();
        // The shipped corpus must hold exactly one profile and exactly one pack.
        var profile = Assert.Single(RecipeSet.LoadProfiles(source)).Name;
        var pack = Assert.Single(RecipeSet.ListPacks(source));

        var set = RecipeSet.LoadFor(source, pack.Width, pack.Height, profile, null);

        Assert.NotNull(set);
        // No assertion: the test passes only if Resolve returns for every point. OfType drops null
        // points and focus points.
        foreach (var step in set.Reports.SelectMany(r => r.AllSteps()).Concat(set.Tail.Steps))
            foreach (var point in new[] { step.Point, step.FocusPoint }.OfType<string>())
                set.Resolve(point);
    }

    [Fact]
    public void LoadForAnswersNullWhenNoPackFits() =>
        Assert.Null(RecipeSet.LoadFor(Shipped(), 1280, 720, "standard", null));

    [Fact]
    public void LoadForRefusesAnUnknownActionNamingTheReportAndStep()
    {
        var source = Corpus(("reports.json", """{ "reports": [ { "key": "a", "steps": [ { "point": "neutralFocus" }, { "action": "Click" } ] } ] }"""));

        var error = Assert.Throws<InvalidDataException>(() => RecipeSet.LoadFor(source, 1920, 1080, "standard", null));

        // Steps are numbered from 1, so the second step, with action 'Click', is step 2.
        Assert.Equal("reports.json: report 'a' step 2: unknown action 'Click'", error.Message);
    }

    [Fact]
    public void LoadForRefusesAnUnknownStatusInTheTail()
    {
        var source = Corpus(("export-tail.json",
            """{ "steps": [ { "point": "neutralFocus", "outcomes": [ { "anchor": "x", "then": "refuse", "status": "requires-excel" } ] } ] }"""));

        var error = Assert.Throws<InvalidDataException>(() => RecipeSet.LoadFor(source, 1920, 1080, "standard", null));

        Assert.Equal("export-tail.json: step 1: outcome 'x' has unknown status 'requires-excel'", error.Message);
    }

    [Fact]
    public void PromotionForThisPackEnablesAndValidatesItsRecipeOnly()
    {
        var source = Corpus(
            ("reports.json", """{ "reports": [ { "key": "a" }, { "key": "b" } ] }"""),
            ("promotions.json", """
                { "promotions": [
                    { "recipe": "a", "resolution": "1920x1080", "profile": "Standard" },
                    { "recipe": "b", "resolution": "1600x900", "profile": "standard" } ] }
                """));

        var reports = RecipeSet.LoadFor(source, 1920, 1080, "standard", null)!.Reports;

        Assert.True(reports[0].Enabled && reports[0].Validated);
        Assert.False(reports[1].Enabled || reports[1].Validated);
    }

    [Fact]
    public void SplitFrameRefSplitsAtTheAtSign()
    {
        // The cast gives both tuples the same element types for Assert.Equal.
        Assert.Equal(("tail.gridCloseX", (string?)"c2r"), RecipeSet.SplitFrameRef("tail.gridCloseX@c2r"));
        Assert.Equal(("tail.gridCloseX", (string?)null), RecipeSet.SplitFrameRef("tail.gridCloseX"));
    }

    [Fact]
    public void PlannerRunsAnUnvalidatedRecipeOnlyOnTrial()
    {
        var source = Corpus();

        var plain = BurstPlanner.Plan(RecipeSet.LoadFor(source, 1920, 1080, "standard", null)!, officePresent: false);
        // Naming "a" as on trial lets the unvalidated recipe run.
        var trial = BurstPlanner.Plan(RecipeSet.LoadFor(source, 1920, 1080, "standard", ["a"])!, officePresent: false);

        Assert.Equal(MemberVerdict.Skipped, plain.Datasets[0].Chain[0].Verdict);
        Assert.Equal(MemberVerdict.Eligible, trial.Datasets[0].Chain[0].Verdict);
    }

    [Fact]
    public void PlannerSkipsAReportUntilTheCropItIsOwedShips()
    {
        var source = Corpus(("pending-anchors.json", """{ "pending": [ { "template": "grid-title", "owedBy": "a" } ] }"""));
        var set = RecipeSet.LoadFor(source, 1920, 1080, "standard", ["a"])!;

        Assert.Equal(MemberVerdict.Skipped, BurstPlanner.Plan(set, officePresent: false).Datasets[0].Chain[0].Verdict);

        // The set was loaded before the crop existed. Planning again sees the crop, so it is
        // checked on each plan, not at load.
        Write(source, "anchors/standard/grid-title.png", "png");
        Assert.Equal(MemberVerdict.Eligible, BurstPlanner.Plan(set, officePresent: false).Datasets[0].Chain[0].Verdict);
    }

    [Fact]
    public void DegradedRefusalsAreTheRefusalsWhoseCropIsNotShipped()
    {
        var source = Corpus(
            ("reports.json", """
                { "reports": [ { "key": "a", "steps": [ { "point": "neutralFocus", "outcomes": [
                    { "anchor": "no-gstin", "then": "refuse", "status": "requires-gstin" },
                    { "anchor": "unregistered", "then": "refuse", "status": "requires-registration" } ] } ] } ] }
                """),
            ("anchors/unregistered.png", "png"));
        var set = RecipeSet.LoadFor(source, 1920, 1080, "standard", null)!;

        Assert.Equal(new[] { ReportStatus.RequiresGstin }, set.DegradedRefusalsFor(set.Reports[0]));
    }

    [Fact]
    public void CascadeSettlesTheDatasetOnTheFirstSuccess()
    {
        var executor = new ScriptedExecutor(ExportFolder(), ReportStatus.Ok);

        var result = new CascadeRunner(executor, () => 0, 60_000).Run(TrialPlan());

        // The run hands on the files where they lie; the outcomes name them.
        var dataset = Assert.Single(result.Datasets);
        Assert.Equal(ReportStatus.Ok, dataset.Status);
        Assert.Equal(new[] { "A.csv" }, dataset.Files);
        Assert.Equal(new[] { Path.Combine(executor.ExportFolder, "A.csv") }, result.Files);
        // A single sweep attempt: the first success settles the dataset before any grind.
        Assert.Equal(new[] { CascadeRunner.SweepAttempts }, executor.Attempts);
    }

    [Fact]
    public void CascadeRetriesInTheGrindWhatTheSweepFailed()
    {
        var executor = new ScriptedExecutor(ExportFolder(), ReportStatus.Failed, ReportStatus.Ok);

        var result = new CascadeRunner(executor, () => 0, 60_000).Run(TrialPlan());

        Assert.Equal(ReportStatus.Ok, Assert.Single(result.Datasets).Status);
        // One sweep attempt fails, then one grind attempt succeeds.
        Assert.Equal(new[] { CascadeRunner.SweepAttempts, CascadeRunner.GrindAttempts }, executor.Attempts);
    }

    [Fact]
    public void ACascadeWhoseReportExportedAFileYieldsAPromotionCandidate()
    {
        var exportFolder = ExportFolder();
        var plan = TrialPlan();
        var executor = new ScriptedExecutor(exportFolder, ReportStatus.Ok);

        var outcome = Assert.Single(new CascadeRunner(executor, () => 0, 60_000).Run(plan).Datasets);
        var recipe = plan.Registry.Single(r => r.Key == outcome.RecipeKey);
        var candidate = PromotionCandidate.For(recipe, outcome, "1920x1080", "standard", "1.0.0", "", "", "run-1", DateTimeOffset.Now, exportFolder);

        Assert.NotNull(candidate);
        // The header comes from the exported CSV's first line, "Item,Qty".
        Assert.Equal(new[] { "Item", "Qty" }, candidate.Header);
        Assert.Equal(Path.Combine(exportFolder, PromotionCandidate.FileName), PromotionCandidate.Write(exportFolder, [candidate]));
        Assert.Contains("\"A.csv\"", File.ReadAllText(Path.Combine(exportFolder, PromotionCandidate.FileName)));
    }

    /// <summary>
    /// Answers each run with the next scripted status; an ok run writes <c>FileName.csv</c> with a
    /// header line into the export folder and yields its full path, as the engine does.
    /// </summary>
    private sealed class ScriptedExecutor(string exportFolder, params string[] statuses) : IRecipeExecutor
    {
        private readonly Queue<string> _statuses = new(statuses);

        public List<int> Attempts { get; } = [];

        public string ExportFolder => exportFolder;

        public RecipeRunResult Run(ReportRecipe recipe, int attempts)
        {
            Attempts.Add(attempts);
            var status = _statuses.Dequeue();
            // The corpus file name "A" becomes A.csv.
            string[] files = status == ReportStatus.Ok ? [Path.Combine(exportFolder, recipe.FileName + ".csv")] : [];
            foreach (var file in files) File.WriteAllText(file, "Item,Qty\r\nDolo 650,40\r\n");

            return new RecipeRunResult(status, files.Length == 0 ? null : 3, 10, null, files, attempts, Definitive: false);
        }
    }

    private string ExportFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "pms-export-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        _temp.Add(folder);
        return folder;
    }

    private BurstPlan TrialPlan() =>
        BurstPlanner.Plan(RecipeSet.LoadFor(Corpus(), 1920, 1080, "standard", ["a"])!, officePresent: false);

    /// <summary>The corpus shipped beside the collector, found from the test's folder.</summary>
    internal static DiskRecipeSource Shipped()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "PmsCollector.sln"))) dir = dir.Parent!;

        return new DiskRecipeSource(Path.Combine(dir.FullName, "002_PmsCollector", "recipes"));
    }

    /// <summary>
    /// A temporary corpus: one 1920x1080 "standard" pack and one enabled, unvalidated report
    /// "a" (file A) yielding dataset "d", with <paramref name="files"/> written over it.
    /// </summary>
    private DiskRecipeSource Corpus(params (string Path, string Text)[] files)
    {
        var source = new DiskRecipeSource(Path.Combine(Path.GetTempPath(), "pms-recipes-" + Guid.NewGuid().ToString("N")));
        _temp.Add(source.Directory);
        // Defaults for a runnable corpus. Entries in files replace them by path or add new ones.
        var all = new Dictionary<string, string>
        {
            ["reports.json"] = """{ "reports": [ { "key": "a", "fileName": "A", "yields": ["d"], "enabled": true } ] }""",
            ["export-tail.json"] = """{ "steps": [] }""",
            ["frames.json"] = """{ "frames": {} }""",
            ["datasets.json"] = """{ "datasets": [ { "key": "d", "channels": ["a"] } ] }""",
            ["packs/standard.json"] = """{ "resolution": "1920x1080", "profile": "standard", "points": { "neutralFocus": { "x": 1, "y": 1 } } }""",
        };
        foreach (var (path, text) in files) all[path] = text;
        foreach (var file in all) Write(source, file.Key, file.Value);

        return source;
    }

    private static void Write(DiskRecipeSource source, string path, string text)
    {
        var full = Path.Combine(source.Directory, path);
        // Creates subfolders such as packs or anchors/standard as needed.
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllText(full, text);
    }
}
