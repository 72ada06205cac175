using PmsCollector.Core.Print;

namespace PmsCollector.Print;

/// <summary>
/// Prints a claimed job on this machine's own spooler and maps the result onto a print
/// outcome. Writing is synchronous: "sent" means the printer took the bytes.
/// </summary>
internal sealed class WindowsPrintExecutor : IPrintExecutor
{
    public Task<PrintOutcome> ExecuteAsync(ClaimedFabricJob claimed, byte[] payload, CancellationToken ct)
        => Task.Run(() =>
        {
            // Falls back to the printer label when the job has no agent-side Windows name.
            var windowsName = claimed.Printer.Reach.Agent?.WinName ?? claimed.Printer.Label;
            var document = $"Pia · {claimed.Job.DocType}";
            bool anyByteWritten = false;

            try
            {
                switch (claimed.Job.PayloadKind)
                {
                    case "escpos":
                    case "escp":
                        RawPrinter.Send(windowsName, payload, document, out anyByteWritten);
                        // Raw command payloads go straight to the spooler; PDFs are rendered page
                        // by page.
                        return PrintOutcome.Sent;
                    case "pdf":
                        // The page spec is not checked for null here; ApplyPageSpec handles a null
                        // spec by picking A4 portrait.
                        PdfiumPrinter.Print(payload, windowsName, claimed.Job.PageSpec!, document,
                            out anyByteWritten);
                        return PrintOutcome.Sent;
                    default:
                        return PrintOutcome.Failed("dispatch_failed",
                            $"This PC cannot print \"{claimed.Job.PayloadKind}\" payloads.");
                }
            }
            catch (Exception ex)
            {
                // Once any byte reached the spooler, the outcome is uncertain rather than failed.
                return anyByteWritten
                    ? PrintOutcome.Uncertain("Printing was interrupted: " + ex.Message)
                    : PrintOutcome.Failed("connect_failed", ex.Message);
            }
        }, ct);
}
