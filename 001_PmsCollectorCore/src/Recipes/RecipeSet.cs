using System.Text.Json;

namespace PmsCollector.Core.Recipes;

/// <summary>
/// The recipe corpus loaded for one screen: the coordinate pack that fits its resolution and
/// render profile, with the reports, datasets, export tail and frames every pack shares.
/// <para>
/// Built by <see cref="LoadFor"/>, which refuses a corpus naming an action, key, text source,
/// output base, status or format the engine cannot carry out — found at load, not at the first
/// keypress in MARG.
/// </para>
/// </summary>
public sealed class RecipeSet
{
    /// <summary>The one point every pack must have: recovery and every attempt start by clicking it.</summary>
    private const string NeutralFocus = "neutralFocus";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly IRecipeSource _source;
    private readonly IReadOnlyList<PendingAnchor> _pending;

    private RecipeSet(IRecipeSource source, CoordinatePack pack, IReadOnlyList<ReportRecipe> reports,
        DatasetsFile datasets, ExportTailFile tail, IReadOnlyDictionary<string, FrameDef> frames,
        IReadOnlyList<PendingAnchor> pending)
    {
        _source = source;
        _pending = pending;
        Pack = pack;
        Reports = reports;
        Datasets = datasets.Datasets;
        Requirements = datasets.Requirements;
        Tail = tail;
        Frames = frames;
    }

    /// <summary>The coordinate pack for this screen's resolution and profile.</summary>
    public CoordinatePack Pack { get; }

    /// <summary><c>reports.json</c>, with promotions and this PC's trials applied.</summary>
    public IReadOnlyList<ReportRecipe> Reports { get; }

    public IReadOnlyList<DatasetDef> Datasets { get; }

    public IReadOnlyList<RequirementDef> Requirements { get; }

    public ExportTailFile Tail { get; }

    /// <summary><c>frames.json</c>: the movable windows a <c>point@frame</c> reference shifts with.</summary>
    public IReadOnlyDictionary<string, FrameDef> Frames { get; }

    /// <summary>A named point of the pack; an unknown name throws rather than clicking somewhere.</summary>
    public PackPoint Resolve(string point) =>
        Pack.Points.TryGetValue(point, out var found)
            ? found
            : throw new KeyNotFoundException($"pack {Pack.Resolution} ({Pack.Profile}) has no point '{point}'");

    /// <summary>A named region of the pack; an unknown name throws.</summary>
    public PackRegion ResolveRegion(string region) =>
        Pack.Regions.TryGetValue(region, out var found)
            ? found
            : throw new KeyNotFoundException($"pack {Pack.Resolution} ({Pack.Profile}) has no region '{region}'");

    /// <summary>An anchor template's PNG bytes for this pack's profile; null when the corpus does not ship it.</summary>
    public byte[]? ReadAnchor(string name) => _source.ReadAnchor(Pack.Profile, name);

    public bool HasAnchor(string name) => ReadAnchor(name) != null;

    /// <summary>
    /// Templates <c>pending-anchors.json</c> says <paramref name="report"/> is owed and the corpus
    /// still does not ship. Once the crop lands the entry stops counting, even before it is removed.
    /// </summary>
    public IReadOnlyList<string> PendingCropsFor(ReportRecipe report) =>
        _pending
            .Where(p => p.OwedBy == report.Key && !HasAnchor(p.Template))
            .Select(p => p.Template)
            .ToList();

    /// <summary>
    /// The statuses of <paramref name="report"/>'s <c>then:"refuse"</c> outcomes whose crop is not
    /// shipped: MARG's refusal cannot be recognised, so it would read as a plain failure. The
    /// route itself still runs.
    /// </summary>
    public IReadOnlyList<string> DegradedRefusalsFor(ReportRecipe report) =>
        report.AllSteps()
            .SelectMany(s => s.CropOutcomes())
            .Where(o => o.Then == "refuse" && o.Status != null && !HasAnchor(o.Anchor))
            .Select(o => o.Status!)
            .Distinct(StringComparer.Ordinal)
            .ToList();

    /// <summary>Every pack in the corpus, for choosing a display size before any pack is loaded.</summary>
    public static IReadOnlyList<PackDescriptor> ListPacks(IRecipeSource source) =>
        source.ListPackFiles().Select(path => ReadPack(source, path).Descriptor).ToList();

    /// <summary><c>profiles.json</c>, held to <see cref="RenderProfileRegistry.Validate"/> before anything classifies against it.</summary>
    public static IReadOnlyList<RenderProfileDef> LoadProfiles(IRecipeSource source)
    {
        var profiles = Read<RenderProfilesFile>(source, "profiles.json").Profiles;
        RenderProfileRegistry.Validate(profiles);

        return profiles;
    }

    /// <summary>
    /// The corpus for a <paramref name="width"/>x<paramref name="height"/> screen drawn in
    /// <paramref name="profile"/>, or null when no pack fits. Throws <see cref="InvalidDataException"/>
    /// naming the file and item for a corpus the engine could not carry out.
    /// </summary>
    /// <param name="trialRecipes">Report keys this PC may run before they are validated.</param>
    public static RecipeSet? LoadFor(IRecipeSource source, int width, int height, string profile,
        IReadOnlyCollection<string>? trialRecipes)
    {
        var (path, pack) = source.ListPackFiles()
            .Select(p => (Path: p, Read: ReadPack(source, p)))
            .Where(p => p.Read.Descriptor.Width == width && p.Read.Descriptor.Height == height
                && string.Equals(p.Read.Descriptor.Profile, profile, StringComparison.OrdinalIgnoreCase))
            .Select(p => (p.Path, p.Read.Pack))
            .FirstOrDefault();
        if (pack == null) return null;
        if (!pack.Points.ContainsKey(NeutralFocus))
            throw new InvalidDataException($"{path}: no point '{NeutralFocus}', which every attempt and every recovery clicks");

        var reports = Read<RecipeSetFile>(source, "reports.json").Reports;
        var tail = Read<ExportTailFile>(source, "export-tail.json");
        var frames = Read<FramesFile>(source, "frames.json").Frames;
        var datasets = Read<DatasetsFile>(source, "datasets.json");
        var pending = ReadOptional<PendingAnchorsFile>(source, "pending-anchors.json")?.Pending ?? [];
        var promotions = ReadOptional<PromotionsFile>(source, "promotions.json")?.Promotions ?? [];

        Validate(reports, tail);

        // A promotion is evidence from one resolution and profile; it proves nothing for another pack.
        foreach (var promotion in promotions.Where(p => p.Resolution == pack.Resolution
                     && string.Equals(p.Profile, pack.Profile, StringComparison.OrdinalIgnoreCase)))
            foreach (var report in reports.Where(r => r.Key == promotion.Recipe))
            {
                report.Enabled = true;
                report.Validated = true;
            }

        foreach (var report in reports)
            report.Trial = trialRecipes != null && trialRecipes.Contains(report.Key, StringComparer.Ordinal);

        return new RecipeSet(source, pack, reports, datasets, tail, frames, pending);
    }

    /// <summary>
    /// <c>"point@frame"</c> → (point, frame); a reference without <c>@</c> names no frame. Point
    /// names carry dots, so only <c>@</c> separates.
    /// </summary>
    public static (string Name, string? Frame) SplitFrameRef(string reference)
    {
        var at = reference.IndexOf('@');

        return at < 0 ? (reference, null) : (reference[..at], reference[(at + 1)..]);
    }

    private static (CoordinatePack Pack, PackDescriptor Descriptor) ReadPack(IRecipeSource source, string path)
    {
        var pack = Read<CoordinatePack>(source, path);
        int width, height;
        try
        {
            (width, height) = pack.ParseResolution();
        }
        catch (Exception ex) when (ex is FormatException or OverflowException or IndexOutOfRangeException)
        {
            throw new InvalidDataException($"{path}: resolution '{pack.Resolution}' is not WIDTHxHEIGHT", ex);
        }

        return (pack, new PackDescriptor(pack.Resolution, width, height, pack.Calibrated, pack.Profile));
    }

    /// <summary>
    /// The checks nothing else makes before run time: each would otherwise surface as a throw or a
    /// "recipe error" in the middle of driving MARG.
    /// </summary>
    private static void Validate(IReadOnlyList<ReportRecipe> reports, ExportTailFile tail)
    {
        var formats = tail.Formats.Select(f => f.Key).ToHashSet(StringComparer.Ordinal);
        foreach (var report in reports)
        {
            var where = $"reports.json: report '{report.Key}'";
            if (report.OutputBase != null && !OutputBases.IsKnown(report.OutputBase))
                throw new InvalidDataException($"{where}: unknown outputBase '{report.OutputBase}'");
            foreach (var format in report.Formats ?? [])
                if (!formats.Contains(format))
                    throw new InvalidDataException($"{where}: format '{format}' is not declared in export-tail.json");
            ValidateSteps(report.Steps, where + " step");
            if (report.PeriodLoop != null) ValidateSteps(report.PeriodLoop.Between, where + " periodLoop step");
        }

        ValidateSteps(tail.Steps, "export-tail.json: step");
        ValidateSteps(tail.BetweenFormats, "export-tail.json: betweenFormats step");
    }

    private static void ValidateSteps(IReadOnlyList<RecipeStep> steps, string where)
    {
        for (var i = 0; i < steps.Count; i++)
        {
            // Numbered from 1, as the engine's log numbers steps.
            var step = steps[i];
            var at = $"{where} {i + 1}";
            if (!RecipeActions.IsKnown(step.Action))
                throw new InvalidDataException($"{at}: unknown action '{step.Action}'");
            // A missing sequence reads as "(empty)" here: it would throw at run time just the same.
            if (step.Action is RecipeActions.Keys or RecipeActions.KeysHere
                && RecipeKeys.FirstUnknownToken(step.Sequence ?? "") is { } key)
                throw new InvalidDataException($"{at}: unknown key '{key}' in sequence '{step.Sequence}'");
            if (step.TextFrom != null && !RecipeText.IsKnownSource(step.TextFrom))
                throw new InvalidDataException($"{at}: unknown textFrom '{step.TextFrom}'");
            foreach (var outcome in step.Outcomes)
            {
                if (outcome.Status != null && !ReportStatus.IsKnown(outcome.Status))
                    throw new InvalidDataException($"{at}: outcome '{outcome.Describe()}' has unknown status '{outcome.Status}'");
                // An alert's answer is pressed as keys, so it is held to the same vocabulary.
                if (outcome.AlertText != null && RecipeKeys.FirstUnknownToken(outcome.Answer ?? "") is { } answer)
                    throw new InvalidDataException($"{at}: outcome '{outcome.Describe()}' answers with unknown key '{answer}'");
            }
        }
    }

    private static T Read<T>(IRecipeSource source, string path) where T : class =>
        ReadOptional<T>(source, path)
        ?? throw new InvalidDataException($"{path} is missing from the recipes in {source.Describe()}");

    /// <summary>Null when the document is absent; a document that does not parse throws naming it.</summary>
    private static T? ReadOptional<T>(IRecipeSource source, string path) where T : class
    {
        using Stream? stream = source.Open(path);
        if (stream == null) return null;
        try
        {
            return JsonSerializer.Deserialize<T>(stream, Json)
                ?? throw new InvalidDataException($"{path} holds null");
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException($"{path}: {ex.Message}", ex);
        }
    }
}
