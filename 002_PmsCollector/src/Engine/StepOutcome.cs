namespace PmsCollector.Engine;

/// <summary>
/// What a step run produced.
/// <list type="bullet">
/// <item><see cref="Ok"/> is the success flag.</item>
/// <item>On failure, <see cref="Verdict"/> says whether the chain stops,
/// refuses the run with an observed status, or continues.</item>
/// <item><see cref="SettleMs"/> is the declared per-step settle.</item>
/// <item><see cref="Message"/> is a line for the app's own log.</item>
/// <item><see cref="Detail"/> is written into the transcript.</item>
/// <item><see cref="RefusalStatus"/> is the operator-facing status a
/// refusal shows, worded by the recipe.</item>
/// </list>
/// </summary>
public sealed record StepOutcome(
    bool Ok,
    string? Failure,
    int SettleMs,
    StepVerdict Verdict = StepVerdict.Continue,
    string? Message = null,
    string? Detail = null,
    string? RefusalStatus = null);
