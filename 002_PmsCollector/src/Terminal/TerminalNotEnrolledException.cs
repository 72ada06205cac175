namespace PmsCollector.Terminal;

/// <summary>
/// Thrown when a query is submitted without a saved session.
/// </summary>
public sealed class TerminalNotEnrolledException : Exception
{
    /// <summary>Initializes a new instance of the <see cref="TerminalNotEnrolledException"/> class.</summary>
    /// <param name="message">Human-readable message describing what is unavailable and how to proceed.</param>
    public TerminalNotEnrolledException(string message)
        : base(message)
    {
    }
}
