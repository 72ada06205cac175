namespace PmsCollector.Core.Print;

/// <summary>
/// Prints a claimed fabric job's payload on this machine. The Windows printing is supplied by the
/// exe rather than imported directly: PmsCollector.Core carries no Win32 dependency of its own,
/// so the print loop is runnable against a fake here and against the spooler in production.
/// </summary>
public interface IPrintExecutor
{
    /// <summary>
    /// The payload bytes are sent as given, and the token lets a caller abandon the print part
    /// way through.
    /// </summary>
    Task<PrintOutcome> ExecuteAsync(ClaimedFabricJob job, byte[] payload, CancellationToken ct);
}
