using PmsCollector.Core;
using PmsCollector.Core.Print;

namespace PmsCollector.Print;

/// <summary>
/// Pia's local print agent: enrolls this PC with the platform, then runs the agent loop
/// that reports the local printers and prints the jobs it receives.
/// </summary>
sealed class PrintAgentModule : IDisposable
{
    readonly string _platformBaseUrl;
    readonly Action<string> _status;
    PrintAgentClient? _client;
    CancellationTokenSource? _cts;
    Task? _loopTask;

    public PrintAgentModule(string platformBaseUrl, Action<string> status)
    {
        _platformBaseUrl = platformBaseUrl;
        _status = status;
    }

    readonly AgentCredentialStore _store = new();

    /// <summary>
    /// Reads the store on each call, so it reflects a credential cleared by the loop.
    /// </summary>
    public bool IsEnrolled => _store.Load() is not null;
    public bool IsRunning => _loopTask is { IsCompleted: false };

    /// <summary>Exchanges the enrollment code for an agent credential and stores it.</summary>
    public async Task EnrollAsync(string code, CancellationToken ct)
    {
        using var bootstrap = new PrintAgentClient(_platformBaseUrl);
        // The code is trimmed so pasted whitespace does not fail enrollment.
        var result = await bootstrap.EnrollAsync(code.Trim(), Environment.MachineName, BuildInfo.Version, ct);
        // The base URL is stored with the credential, and Start connects to that stored URL rather
        // than the one passed to this instance.
        _store.Save(new AgentCredential(result.AgentId, result.AgentSecret,
            result.LocationId, result.TenantId, _platformBaseUrl));
        _status($"Connected as {Environment.MachineName}.");
    }

    /// <summary>No-op when already running; only reports status when not enrolled.</summary>
    public void Start()
    {
        if (IsRunning) return;
        var credential = _store.Load();
        if (credential is null)
        {
            _status("Shop printing is off — connect this PC from Pia's Print Settings.");
            return;
        }

        _client = new PrintAgentClient(credential.BaseUrl);
        _client.UseCredential(credential);
        // The previous source was cancelled by Stop, or its loop has ended.
        _cts?.Dispose();
        _cts = new CancellationTokenSource();
        // The loop keeps its own client and token, so a Start soon after a Stop cannot hand the
        // old loop the new ones.
        var (client, token) = (_client, _cts.Token);
        var loop = new PrintAgentLoop(client, new WindowsPrintExecutor(),
            new WindowsPrinterEnumerator(), BuildInfo.Version,
            (_, message) => _status(message));
        _status("Shop printing is on — watching for print jobs.");
        // Runs off the caller's thread; every exception is turned into a status message, so the
        // task always completes without a fault.
        _loopTask = Task.Run(async () =>
        {
            try { await loop.RunAsync(token); }
            catch (OperationCanceledException) { _status("Shop printing stopped."); }
            // A revoked agent's credential is discarded.
            catch (PrintAgentRevokedException) { _store.Clear(); _status("This PC was disconnected in Pia. Enter a new code to reconnect."); }
            catch (Exception ex) { _status("Shop printing hit a problem: " + ex.Message); }
            // Its client goes with the loop, even when a later Start has replaced it.
            finally { client.Dispose(); }
        });
    }

    public void Stop()
    {
        // Cancelling does not wait for the loop to end; a Start right after may run alongside a
        // loop that is still finishing.
        _cts?.Cancel();
        _loopTask = null;
    }

    public void Dispose()
    {
        Stop();
        _client?.Dispose();
    }
}
