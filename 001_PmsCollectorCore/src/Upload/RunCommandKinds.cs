namespace PmsCollector.Core.Upload;

/// <summary>
/// The RunCommand kinds the server speaks (RunCommandResponse.Kind). Of these only "continue" and
/// "stop" exist today; "retry" is consumed already and simply never fires
/// (Login-Flow-Lessons C1.5, Milestone4-Contract.md §traceability record).
/// </summary>
public static class RunCommandKinds
{
    /// <summary>
    /// Compare with these exact lowercase strings; a misspelt kind matches nothing.
    /// </summary>
    public const string Continue = "continue";
    public const string Stop = "stop";
    /// <summary>
    /// Kept so a retry kind is still recognised if the server ever sends one.
    /// </summary>
    public const string Retry = "retry";
}
