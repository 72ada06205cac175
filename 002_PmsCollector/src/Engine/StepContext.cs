using PmsCollector.Core.Recipes;

namespace PmsCollector.Engine;

/// <summary>
/// Per-run memory shared by an ordered step chain. It holds the run's file
/// name, export folder, period and scroll count that step templates
/// substitute. It also holds the frames sighted while a step runs.
/// </summary>
public sealed class StepContext
{
    /// <summary>
    /// The name of the file the current report wants, for templates that
    /// carry <c>{file}</c>.
    /// </summary>
    public required string FileName { get; init; }

    /// <summary>
    /// The calibrated count of scroll clicks.
    /// <c>{scrollClicks}</c> in the steps substitutes this.
    /// </summary>
    public required int ScrollClicks { get; init; }

    /// <summary>
    /// The installation's export folder, for templates that carry
    /// <c>{exportFolder}</c>.
    /// </summary>
    public required string ExportFolder { get; init; }

    /// <summary>
    /// The report's own per-install target for its format-select button.
    /// It is null until that report verifies its target.
    /// </summary>
    public string? FormatButtonPoint { get; set; }

    /// <summary>
    /// The print period a report runs over. It is null outside a period
    /// run.
    /// </summary>
    public ReportPeriod? Period { get; set; }

    /// <summary>
    /// How many of the current progression's captured frames have been
    /// confirmed. <see cref="ResetFrames"/> zeroes it for each new
    /// progression.
    /// </summary>
    public int SightedMatches { get; private set; }

    /// <summary>
    /// The confirmed scroll-frame pixel movements of this step, keyed by
    /// frame name.
    /// </summary>
    public Dictionary<string, (int dx, int dy)> FrameDeltas { get; } = new();

    /// <summary>
    /// Records that a frame of the current progression was confirmed.
    /// </summary>
    public void RecordSighting() => SightedMatches++;

    /// <summary>
    /// Clears the frame deltas and the sighting count before each frame
    /// walk begins.
    /// </summary>
    public void ResetFrames()
    {
        // The deltas and the count are cleared together, so a new walk never sees sightings from
        // the one before.
        FrameDeltas.Clear();
        SightedMatches = 0;
    }

    /// <summary>
    /// The text a type step carries: its inline literal, else the declared
    /// resolver for this run's file, folder and period.
    /// </summary>
    public string ResolveText(RecipeStep step)
    {
        // An inline text wins over textFrom. A step with neither throws instead of typing an empty
        // string.
        return step.Text ?? RecipeText.Resolve(
            step.TextFrom ?? throw new InvalidDataException(
                "type step carries neither text nor textFrom"),
            FileName, ExportFolder, AsOf, Period);
    }

    /// <summary>
    /// The instant the run started. Every clock and period read in this run
    /// agrees on it.
    /// </summary>
    public required DateTime AsOf { get; init; }

    /// <summary>
    /// The repeat count a step declares. It is either the literal count
    /// (default 1) or, for <c>countFrom: "scrollClicks"</c>,
    /// <see cref="ScrollClicks"/>. An unknown countFrom throws.
    /// </summary>
    public int ResolveCount(RecipeStep step) => step.CountFrom switch
    {
        "scrollClicks" => ScrollClicks,
        null => step.Count ?? 1,
        _ => throw new ArgumentException(
            $"unknown countFrom '{step.CountFrom}'"),
    };
}
