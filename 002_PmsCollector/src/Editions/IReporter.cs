namespace PmsCollector.Editions;

/// <summary>Where the flow's phases and details go: the window's trail, the diagnostics log, or both.</summary>
public interface IReporter
{
    /// <summary>
    /// A named stage of the flow with its message for the person watching.
    /// </summary>
    void Phase(string phase, string message);

    /// <summary>
    /// A finer line; whether it reaches the window depends on the implementation.
    /// </summary>
    void Detail(string line);
}
