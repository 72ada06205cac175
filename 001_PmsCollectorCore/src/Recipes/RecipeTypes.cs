namespace PmsCollector.Core.Recipes;

using System.Text.Json.Serialization;

/// <summary>
/// What a step does.
/// </summary>
public static class RecipeActions
{
    public const string Click = "click";
    public const string ClickRepeat = "clickRepeat";
    public const string Keys = "keys";
    public const string Type = "type";
    public const string TypeHere = "typeHere";
    public const string KeysHere = "keysHere";

    public static readonly IReadOnlyList<string> All =
        [Click, ClickRepeat, Keys, KeysHere, Type, TypeHere];

    /// <summary>
    /// Whether this action writes into the form.
    /// </summary>
    public static bool Mutates(string action) => action == Keys || action == KeysHere || action == Type || action == TypeHere;

    /// <summary>
    /// Action names are compared ordinally, so "Click" is not known.
    /// </summary>
    public static bool IsKnown(string action) => All.Contains(action, StringComparer.Ordinal);
}

/// <summary>
/// <c>recipes/reports.json</c>.
/// </summary>
public sealed class RecipeSetFile
{
    public List<ReportRecipe> Reports { get; set; } = [];
}

/// <summary>
/// One report's recipe.
/// </summary>
public sealed class ReportRecipe
{
    public string Key { get; set; } = "";

    public string FileName { get; set; } = "";

    public string Description { get; set; } = "";

    /// <summary>
    /// A recipe that omits the channel is read as "c2r".
    /// </summary>
    public string Channel { get; set; } = "c2r";

    /// <summary>The datasets this recipe can produce.</summary>
    public List<string> Yields { get; set; } = [];

    /// <summary>
    /// Recipes run the shared export tail unless they turn it off.
    /// </summary>
    public bool UseTail { get; set; } = true;

    public List<string> OutputFiles { get; set; } = [];

    /// <summary>Table name map for the channels that need one; empty otherwise.</summary>
    public Dictionary<string, string> DtuTableMap { get; set; } = new();

    /// <summary>Profiles this recipe was authored against. Empty means every profile.</summary>
    public List<string> CalibratedFor { get; set; } = [];

    public string? RouteOf { get; set; }

    public bool Validated { get; set; }

    /// <summary>
    /// Recipes start disabled unless the JSON enables them.
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>Set at run time only; never read from or written to JSON.</summary>
    [JsonIgnore]
    public bool Trial { get; set; }

    /// <summary>A blocked recipe is never run and the JSON says so.</summary>
    public bool Blocked { get; set; }

    public string? BlockedReason { get; set; }

    public List<RecipeStep> Steps { get; set; } = [];

    public List<string> Cautions { get; set; } = [];

    /// <summary>
    /// This report needs an office application to produce its output.
    /// </summary>
    public bool RequiresOffice { get; set; }

    /// <summary>
    /// Extension of the artifact the save dialog should write. Null means no dialog is involved.
    /// </summary>
    public string? OutputExtension { get; set; }

    /// <summary>
    /// Folder the artifact lands in. Null means the default output folder.
    /// </summary>
    public string? OutputDir { get; set; }

    /// <summary>
    /// What a dialog-less export writes, as a file glob. Null means the literal path is the artifact.
    /// </summary>
    public string? OutputGlob { get; set; }

    /// <summary>
    /// Dialog-default base name for a supplemental format's save dialog; null when the dataset writes no dialog.
    /// </summary>
    public string? OutputBase { get; set; }

    /// <summary>
    /// Every tail emission to produce, in order. Null means a single emission.
    /// </summary>
    public List<string>? Formats { get; set; }

    /// <summary>
    /// Step index the format loop starts from, when <see cref="Formats"/> repeats part of the recipe.
    /// </summary>
    public int? FormatLoopFromStep { get; set; }

    /// <summary>
    /// A per-period export's loop; null for a report run once.
    /// </summary>
    public PeriodLoopSpec? PeriodLoop { get; set; }

    /// <summary>
    /// True when the recipe names no profiles or names this one (case-insensitive).
    /// </summary>
    public bool IsCalibratedFor(string profile) =>
        CalibratedFor.Count == 0
        || CalibratedFor.Contains(profile, StringComparer.OrdinalIgnoreCase);

    /// <summary>Every step this recipe can perform, the optional period loop's included.</summary>
    public IEnumerable<RecipeStep> AllSteps() =>
        PeriodLoop != null ? Steps.Concat(PeriodLoop.Between) : Steps;
}

/// <summary>
/// A per-period export's period-valued controls.
/// </summary>
public sealed class PeriodLoopSpec
{
    /// <summary>Step index the period loop starts from.</summary>
    public int FromStep { get; set; }

    /// <summary>What one iteration covers: "month" or "year".</summary>
    public string Unit { get; set; } = "month";

    /// <summary>The steps run between periods.</summary>
    public List<RecipeStep> Between { get; set; } = [];
}

/// <summary>
/// One emitted format and the strip button that emits it.
/// </summary>
public sealed class TailFormat
{
    public string Key { get; set; } = "";

    public string ButtonPoint { get; set; } = "";

    public string Extension { get; set; } = "";
}

/// <summary>
/// <c>recipes/export-tail.json</c>.
/// </summary>
public sealed class ExportTailFile
{
    /// <summary>
    /// The tail steps every recipe shares.
    /// </summary>
    public List<RecipeStep> Steps { get; set; } = [];

    /// <summary>
    /// Scroll clicks applied when a step does not set its own.
    /// </summary>
    public int ScrollClicksDefault { get; set; } = 6;

    /// <summary>
    /// The extension the tail's save writes by default.
    /// </summary>
    public string OutputExtension { get; set; } = "csv";

    /// <summary>Per-emission formats the tail can produce.</summary>
    public List<TailFormat> Formats { get; set; } = [];

    /// <summary>Steps run between two format emissions.</summary>
    public List<RecipeStep> BetweenFormats { get; set; } = [];
}
