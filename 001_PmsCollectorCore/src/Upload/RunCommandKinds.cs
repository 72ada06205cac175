namespace PmsCollector.Core.Upload;

/// <summary>
/// The RunCommand kinds the server speaks (RunCommand.Kind). Of these only "continue" and
/// "stop" exist today; "retry" is consumed already and simply never fires.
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
