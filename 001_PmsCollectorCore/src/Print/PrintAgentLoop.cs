namespace PmsCollector.Core.Print;

/// <summary>
/// The print agent at work: each round tells the service which printers this PC can reach,
/// claims the jobs queued on this agent's active printers, prints each one and reports how it
/// ended. Runs until cancelled; a revoked agent ends it with
/// <see cref="PrintAgentRevokedException"/>.
/// </summary>
public sealed class PrintAgentLoop
{
    // Polling while idle is cheap; after a failure the wait is longer so an outage is not hammered.
    private static readonly TimeSpan IdleDelay = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan FailureDelay = TimeSpan.FromSeconds(15);
    // Jobs are printed one after another under a two-minute lease, so a claim takes only a few.
    private const int ClaimMax = 5;

    private readonly PrintAgentClient _client;
    private readonly IPrintExecutor _executor;
    private readonly IPrinterSource _printers;
    private readonly string _version;
    private readonly Action<string, string> _status;
    private string? _lastLine;

    /// <param name="status">Receives (phase, message) status lines.</param>
    public PrintAgentLoop(PrintAgentClient client, IPrintExecutor executor, IPrinterSource printers,
        string version, Action<string, string> status)
    {
        _client = client;
        _executor = executor;
        _printers = printers;
        _version = version;
        _status = status;
    }

    public async Task RunAsync(CancellationToken ct)
    {
        var agentId = _client.AgentId
            ?? throw new InvalidOperationException("Print agent has no credential — enroll first.");
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            TimeSpan wait;
            try
            {
                // A round that printed goes straight on: more jobs may be queued behind it.
                wait = await RoundAsync(agentId, ct) > 0 ? TimeSpan.Zero : IdleDelay;
            }
            catch (Exception ex) when (IsTransient(ex, ct))
            {
                Report("offline", $"Printing paused: cannot reach Obtafen ({ex.Message}). Retrying…");
                wait = FailureDelay;
            }
            await Task.Delay(wait, ct);
        }
    }

    /// <summary>One heartbeat, claim and print pass; returns the number of jobs claimed.</summary>
    private async Task<int> RoundAsync(string agentId, CancellationToken ct)
    {
        AgentReportedPrinter[] local;
        try
        {
            local = _printers.Enumerate();
        }
        catch (Exception)
        {
            // A failed enumeration is not proof the printers are gone (IPrinterSource): report
            // none and keep printing to the printers the service already knows.
            local = [];
        }

        var beat = await _client.HeartbeatAsync(new AgentHeartbeatRequest(_version, local), ct);
        // The service's records decide where jobs go; only this agent's active ones are ours.
        var mine = beat.Printers
            .Where(p => p.IsActive && p.Reach?.Agent?.AgentId == agentId)
            .Select(p => p.Id)
            .ToArray();
        Report("printers", mine.Length switch
        {
            0 => "Printing: no printers set up for this PC yet",
            1 => "Printing: 1 printer",
            var n => $"Printing: {n} printers",
        });
        if (mine.Length == 0) return 0;

        var claim = await _client.ClaimAsync(new AgentClaimRequest(mine, ClaimMax), ct);
        foreach (var claimed in claim.Jobs)
            await PrintAsync(claimed, ct);
        return claim.Jobs.Length;
    }

    private async Task PrintAsync(ClaimedFabricJob claimed, CancellationToken ct)
    {
        var job = claimed.Job;
        try
        {
            var payload = await _client.DownloadPayloadAsync(claimed.PayloadUrl, ct);
            var outcome = await _executor.ExecuteAsync(claimed, payload, ct);
            var error = outcome.Code is { } code ? new FabricErrorInfo(code, outcome.Message ?? "") : null;
            // Once the executor has returned, its outcome is reported even when the loop is being
            // stopped: a dropped report leaves the job leased, and it would print again.
            await _client.TransitionAsync(job.Id, new FabricTransitionRequest(outcome.State, error), CancellationToken.None);
            Report("job", outcome.State == "sent"
                ? $"Printed job {job.Id} ({job.DocType}) on {claimed.Printer.Label}"
                : $"Job {job.Id} on {claimed.Printer.Label} {outcome.State}: {outcome.Message}");
        }
        catch (Exception ex) when (IsTransient(ex, ct))
        {
            // The other claimed jobs still go; this one's lease runs out and the service offers it
            // again.
            Report("job", $"Could not finish job {job.Id}: {ex.Message}");
        }
    }

    /// <summary>
    /// Failures a later round can get past. A timeout surfaces as a cancellation that is not
    /// ours.
    /// </summary>
    private static bool IsTransient(Exception ex, CancellationToken ct) =>
        ex is PrintAgentApiException or HttpRequestException or IOException
        || (ex is OperationCanceledException && !ct.IsCancellationRequested);

    /// <summary>Each line once: a quiet poll would otherwise repeat it every few seconds.</summary>
    private void Report(string phase, string line)
    {
        if (line == _lastLine) return;
        _lastLine = line;
        _status(phase, line);
    }
}
