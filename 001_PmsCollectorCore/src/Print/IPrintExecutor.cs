namespace PmsCollector.Core.Print;

/// <summary>
/// Chooses a fabric job taker's print path from the claim's own two authority wires
/// (<c>promptOwnership</c>, <c>urlFormat</c>) rather than from any raw
/// <c>DownloadAuthorization.Method</c> string, and runs it through
/// <see cref="PrintExecution.RunAsync"/> with the umbrella's own three-attempt/2s/5s backoff.
/// The Win32 message pump (SetPrinter/DrainPrinterQueue) is supplied by the caller as
/// <see cref="PrintDevice"/> rather than imported directly: PmsCollector.Core carries no Win32
/// dependency of its own, so the same decision logic is runnable against a fake here and
/// against <c>PortablePages.Win32PrintDevice</c> in production.
/// </summary>
public interface IPrintExecutor
{
    /// <summary>
    /// The payload bytes are sent as given, and the token lets a caller abandon the retry backoff
    /// part way through.
    /// </summary>
    Task<PrintOutcome> ExecuteAsync(ClaimedFabricJob job, byte[] payload, CancellationToken ct);
}
