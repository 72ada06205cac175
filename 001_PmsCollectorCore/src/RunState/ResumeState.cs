namespace PmsCollector.Core.RunState;

/// <summary>
/// The resume state — what a restarted collector reads to know a run is already underway.
/// </summary>
public sealed class ResumeState
{
    public string SessionToken { get; set; } = "";
    public string SessionExpiresAt { get; set; } = "";
    /// <summary>
    /// Empty strings mark fields not yet set, since the defaults are never null.
    /// </summary>
    public string ResumeKey { get; set; } = "";
    public bool ManifestSubmitted { get; set; }
    public string RunId { get; set; } = "";
    /// <summary>Per file, whether it has been uploaded.</summary>
    public Dictionary<string, bool> UploadedFiles { get; set; } = new();
    public string UploadMode { get; set; } = "";
}
