namespace PmsCollector.Terminal;

/// <summary>
/// Thrown when this PC has no agent credential, or the cloud rejected it.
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
