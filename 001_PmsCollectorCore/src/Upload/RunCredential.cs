namespace PmsCollector.Core.Upload;

/// <summary>
/// What lets a collection run start talking to Pia, in one of the two shapes the
/// server offers. A <b>typed</b> PIA-XXXX-XXXX code (owner-initiated run) and a
/// <b>paired</b> credential from the desktop's one-time pairing, which already
/// carries a short-lived session token. Keeping the pair here is what lets the
/// rest of the pipeline stop caring which one it has: either reduces to the same
/// resume key and the same recovered session.
/// </summary>
public abstract record RunCredential
{
    /// <summary>
    /// The private constructor means only the two nested records can derive, so the switch in
    /// BeginAsync covers every credential there is.
    /// </summary>
    private RunCredential() { }

    /// <summary>The key the resume record is saved under — a run id, or the code that asked for one.</summary>
    public abstract string ResumeKey { get; }

    /// <summary>A collection code that has not been redeemed yet.</summary>
    public sealed record Typed(string Code) : RunCredential
    {
        /// <summary>
        /// A typed code has no run id until it is redeemed, so the code itself keys the resume
        /// record.
        /// </summary>
        public override string ResumeKey => Code;
    }

    /// <summary>
    /// A pairing credential, which already carries its session — see
    /// <see cref="UploadPlanner.BeginAsync"/>.
    /// </summary>
    public sealed record Paired(
        string RunId,
        string SessionToken,
        string SessionExpiresAt,
        string UploadMode) : RunCredential
    {
        /// <summary>
        /// A paired credential already names its run, so the record is keyed by run id.
        /// </summary>
        public override string ResumeKey => RunId;
    }
}
