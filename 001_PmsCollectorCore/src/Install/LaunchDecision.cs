namespace PmsCollector.Core.Install;

/// <summary>
/// What the agent must do with the process it is starting, decided by comparing what IT is
/// against the installation directory.
/// </summary>
public enum LaunchDecision
{
    /// <summary>Same enlisted version, same directory: do nothing, run here.</summary>
    RunHere,
    /// <summary>A different version: hand the invocation to the installed one and end.</summary>
    Forward,
    /// <summary>
    /// A version that cannot make this decision: bring the installation to THIS version and forward
    /// to it, so the machine converges on a build that has it rather than shuttling between itself
    /// and one that lacks it.
    /// </summary>
    ReseedThenForward
}
