namespace PmsCollector.Core.Upload;

/// <summary>
/// RunEnding.Kind. "refused" is a 403 answer body rather than a sent ending; the others are
/// the five a body may carry and the server validates at parse.
/// </summary>
public static class RunEndingKinds
{
    /// <summary>
    /// All six words go on the wire; Refused is only read from a 403 answer body and is never sent
    /// as an ending.
    /// </summary>
    public const string Done = "done";
    public const string DoneEmpty = "done-empty";
    public const string Stopped = "stopped";
    public const string Failed = "failed";
    public const string Refused = "refused";
    public const string Superseded = "superseded";
}
