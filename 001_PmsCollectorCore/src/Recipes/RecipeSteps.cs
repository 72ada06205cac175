namespace PmsCollector.Core.Recipes;

/// <summary>
/// <c>recipes/frames.json</c> — captured anchors.
/// </summary>
public sealed class FramesFile
{
    /// <summary>The anchor name a step may refer to.</summary>
    public Dictionary<string, FrameDef> Frames { get; set; } = [];
}

public sealed class FrameDef
{
    /// <summary>
    /// Template path relative to the pack folder.
    /// </summary>
    public string Template { get; set; } = "";

    /// <summary>
    /// Position of the anchor, given as a string whose format this class does not parse.
    /// </summary>
    public string At { get; set; } = "";

    /// <summary>
    /// Size of the search window around the anchor.
    /// </summary>
    public int SearchX { get; set; } = 220;

    public int SearchY { get; set; } = 220;

    public string? Note { get; set; }
}

/// <summary>
/// One recipe step.
/// </summary>
public sealed class RecipeStep
{
    public string? Point { get; set; }

    /// <summary>
    /// A step that names no action is a click.
    /// </summary>
    public string Action { get; set; } = RecipeActions.Click;

    public string? Sequence { get; set; }

    /// <summary>
    /// The point whose coordinates say where a <c>keys</c> step lands — the focused widget — while
    /// <see cref="Point"/> still names the semantic action.
    /// </summary>
    public string? FocusPoint { get; set; }

    /// <summary>Required and positive for <c>clickRepeat</c>.</summary>
    public int? Count { get; set; }

    /// <summary>
    /// <c>clickRepeat</c>: the repeat count comes from a spec value at run time.
    /// </summary>
    public string? CountFrom { get; set; }

    public string? Text { get; set; }

    /// <summary>
    /// For <c>typeHere</c>: the line's value comes from the spec at run time.
    /// </summary>
    public string? TextFrom { get; set; }

    /// <summary>
    /// Clear the field before typing.
    /// </summary>
    public bool ClearFirst { get; set; }

    /// <summary>
    /// Select the field's content before the key press.
    /// </summary>
    public bool SelectAll { get; set; }

    /// <summary>
    /// Read the field back after typing and fail unless it holds what was typed.
    /// </summary>
    public bool VerifyText { get; set; }

    public bool Overtype { get; set; }

    /// <summary>
    /// Capture an evidence frame after the step.
    /// </summary>
    public bool Evidence { get; set; }

    /// <summary>
    /// Press once more when the first key press was swallowed.
    /// </summary>
    public bool ReclickIfSwallowed { get; set; }

    public string? Anchor { get; set; }

    public string? AnchorAt { get; set; }

    /// <summary>Pixel cell-state verification for a repeat step.</summary>
    public CellVerifySpec? VerifyCell { get; set; }

    public string? Note { get; set; }

    /// <summary>
    /// Defaults give 120 ms between inputs.
    /// </summary>
    public int GapMs { get; set; } = 120;

    /// <summary>
    /// By default a step is expected to change the screen.
    /// </summary>
    public bool ExpectChange { get; set; } = true;

    /// <summary>
    /// Every step gets its own settle window, 250 to 4000 ms unless overridden.
    /// </summary>
    public SettleSpec Settle { get; set; } = new();

    /// <summary>
    /// Every outcome this step is judged against.
    /// </summary>
    public List<StepOutcomeSpec> Outcomes { get; set; } = [];

    /// <summary>
    /// The outcomes judged on a captured frame — alert watches have no frame anchor and are left out.
    /// </summary>
    public IEnumerable<StepOutcomeSpec> CropOutcomes() => Outcomes.Where(o => o.AlertText == null);
}

/// <summary>
/// One outcome of a step: either a template anchor (<see cref="Anchor"/>) or an alert watch
/// (<see cref="AlertText"/>).
/// </summary>
public sealed class StepOutcomeSpec
{
    /// <summary>
    /// A case-insensitive regex matched against an alert's title; null means this outcome is a
    /// template anchor.
    /// </summary>
    public string? AlertText { get; set; }

    /// <summary>
    /// The button to press when the alert appears. Ignored for anchor outcomes.
    /// </summary>
    public string? Answer { get; set; }

    public string Anchor { get; set; } = "";

    public string? At { get; set; }

    public int MinElapsedMs { get; set; }

    /// <summary>
    /// An anchor match below 0.75 does not count unless the outcome lowers it.
    /// </summary>
    public double MinScore { get; set; } = 0.75;

    public string? Status { get; set; }

    public string? ClickPoint { get; set; }

    /// <summary>
    /// After a match the run continues unless the outcome says otherwise.
    /// </summary>
    public string Then { get; set; } = "continue";

    public string? Message { get; set; }

    /// <summary>Whether <paramref name="text"/> is what this outcome was written to watch for.</summary>
    public bool AlertMatches(string text) =>
        AlertText != null
        && System.Text.RegularExpressions.Regex.IsMatch(
            text, AlertText,
            System.Text.RegularExpressions.RegexOptions.IgnoreCase
            | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// What this outcome looks like in a message: the anchor name, or <c>alert /text/</c>.
    /// </summary>
    public string Describe() => AlertText == null ? Anchor : "alert /" + AlertText + "/";
}

/// <summary>
/// How long a step waits for the screen to settle.
/// </summary>
public sealed class SettleSpec
{
    public int MinMs { get; set; } = 250;

    public int MaxMs { get; set; } = 4000;
}

/// <summary>
/// One named region of a pack, used for in-screen verification.
/// </summary>
public sealed class PackRegion
{
    public int X { get; set; }

    public int Y { get; set; }

    public int W { get; set; }

    public int H { get; set; }
}

/// <summary>
/// Pixel cell-state verification for a repeat step (<see cref="RecipeStep.VerifyCell"/>).
/// </summary>
public sealed class CellVerifySpec
{
    public string Region { get; set; } = "";

    /// <summary>
    /// Which region cells (0-based) are expected to change.
    /// </summary>
    public List<int> Changed { get; set; } = new();

    public int Slots { get; set; }

    /// <summary>
    /// A cell counts as changed only above this delta, 0.02 by default.
    /// </summary>
    public double MinDelta { get; set; } = 0.02;

    public string? Message { get; set; }
}
