/*
 * Maps each bridge command name to a handler that takes the raw JSON payload and a cancellation
 * token and returns a result object whose property names are the wire names. Sign-in commands go
 * through the QR login client: start mints a challenge and starts its claim loop, and poll reads
 * that client's snapshot. The list, activate and clear commands read and write the terminal
 * session store. Commands listed in the table but not built yet answer with a capability_disabled
 * error. Hello and identity load the agent credential again on each call, so they reflect the
 * current enrollment.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using PmsCollector.Core;
using PmsCollector.Core.Print;

namespace PmsCollector.Terminal;

/// <summary>
/// The terminal's slice of the shell's command set — handlers keyed by command
/// name with the shell's manifest-routing shape: <c>Task&lt;object?&gt;</c> result (property
/// names ARE the wire names), payload the raw JSON element (<c>{}</c> for payload-less commands),
/// <see cref="BridgeCommandException"/> for a typed error, anything else → <c>internal</c>.
/// </summary>
internal sealed class TerminalBridgeCommands
{
    // `session`: QR sign-in + signed-in session store.
    // `updater`: the terminal side of the reinstall blocked-state — the update protocol itself
    //            is the Inno installer the deep link launches.
    private static readonly string[] Capabilities = { "session", "updater" };

    private readonly AgentCredentialStore _credentials;
    private readonly TerminalSessionStore _sessions;
    private readonly QrLoginClient _qrLogin;
    private readonly IPrinterSource _printers;
    /// <summary>
    /// Built once in the constructor and only read after that; lookups use the default string
    /// comparer, so command names match exactly and case-sensitively.
    /// </summary>
    private readonly Dictionary<string, Func<JsonElement, CancellationToken, Task<object?>>> _handlers;

    public TerminalBridgeCommands(AgentCredentialStore credentials, TerminalSessionStore sessions,
        QrLoginClient qrLogin, IPrinterSource printers)
    {
        _credentials = credentials;
        _sessions = sessions;
        _qrLogin = qrLogin;
        _printers = printers;
        _handlers = new Dictionary<string, Func<JsonElement, CancellationToken, Task<object?>>>
        {
            ["bridge.hello"] = (_, _) => Task.FromResult<object?>(Hello()),
            ["device.identity"] = (_, _) => Task.FromResult<object?>(Identity()),

            ["print.listLocalPrinters"] = (_, ct) => ListPrintersAsync(ct),

            ["updater.status"] = (_, _) => Task.FromResult<object?>(
                new UpdaterStatusResult(BuildInfo.Version, "idle", null)),

            ["session.qrLogin.start"] = StartQrLoginAsync,
            ["session.qrLogin.poll"] = (p, _) => Task.FromResult<object?>(PollQrLogin(p)),
            ["session.listBundles"] = (_, ct) => ListBundlesAsync(ct),
            ["session.activate"] = ActivateAsync,
            ["session.clear"] = ClearAsync,

            // Declared for version-matrix symmetry and the renderer's compile-against-d.ts:
            // a console loop has no cashier to make the routing decision for print.submitLocal,
            // and no templates yet.
            ["print.submitLocal"] = NotYet("Local-ring printing lands with the counter loop (Phase 2.2)."),
            ["render.document"] = NotYet("The RenderService lands with the counter loop (Phase 2.2)."),
            ["migration.launch"] = NotYet("The migration flow runs from the Companion window for now."),
            ["migration.status"] = NotYet("The migration flow runs from the Companion window for now."),
        };
    }

    /// <summary>
    /// An unknown command gives false; NotNullWhen lets callers use the handler without a null
    /// check once this returns true.
    /// </summary>
    public bool TryGetHandler(string cmd,
        [NotNullWhen(true)] out Func<JsonElement, CancellationToken, Task<object?>>? handler)
        => _handlers.TryGetValue(cmd, out handler);

    /// <summary>
    /// The lambda throws as soon as it is invoked rather than returning a faulted Task, so a caller
    /// must catch around the call itself, not only around the await.
    /// </summary>
    private static Func<JsonElement, CancellationToken, Task<object?>> NotYet(string message)
        => (_, _) => throw new BridgeCommandException("capability_disabled", message);

    // -- bridge -------------------------------------------------------------------------------

    private BridgeHelloResult Hello()
    {
        var credential = _credentials.Load();
        // A PC with no stored credential reports an empty agent id rather than null.
        return new BridgeHelloResult(BuildInfo.Version, BridgeJson.ContractVersion, Capabilities, credential?.AgentId ?? "");
    }

    private MachineIdentityResult Identity()
    {
        var credential = _credentials.Load();
        // The enrolled flag comes only from whether a credential loaded, so an unenrolled PC
        // answers with an empty id and false.
        return new MachineIdentityResult(credential?.AgentId ?? "", credential != null, Environment.MachineName);
    }

    // -- print --------------------------------------------------------------------------------

    /// <summary>
    /// <c>print.listLocalPrinters</c> — the same Win32 provider the dispatch ring reports with, so the
    /// Setup picker and the agent's printer report agree.
    /// </summary>
    private async Task<object?> ListPrintersAsync(CancellationToken ct)
    {
        // Enumeration runs on a thread-pool thread; the token only stops it from starting and does
        // not interrupt a scan already running.
        var printers = await Task.Run(_printers.Enumerate, ct);
        // Raw mode is true only when the suggested mode is exactly "raw".
        return new ListLocalPrintersResult(printers
            .Select(p => new LocalPrinterInfo(p.WinName, p.DriverName, p.PortName, p.DefaultPaper, p.SuggestedMode == "raw", null))
            .ToArray());
    }

    // -- session: QR sign-in + signed-in session store ----------------------------------------

    private async Task<object?> StartQrLoginAsync(JsonElement payload, CancellationToken ct)
    {
        try
        {
            // StartAsync cancels any earlier loop, so after a second start, polling the first
            // challenge id answers not_found.
            var challenge = await _qrLogin.StartAsync(Environment.MachineName, ct);
            return new QrLoginStartResult(challenge.ChallengeId, challenge.QrPayload, challenge.ExpiresAt);
        }
        catch (TerminalNotEnrolledException ex)
        {
            // Only the not-enrolled case is translated here; an upstream mint failure passes
            // through and becomes an internal error.
            throw new BridgeCommandException("not_enrolled", ex.Message);
        }
    }

    private QrLoginPollResult PollQrLogin(JsonElement payload)
    {
        var challengeId = RequireString(payload, "challengeId");
        // Null means the id is not the current challenge: it was never issued or a later start
        // replaced it.
        var snapshot = _qrLogin.Poll(challengeId)
            ?? throw new BridgeCommandException("not_found", "Unknown or superseded challenge.");
        // Only pending carries the expiry and only approved carries tokens; any state outside the
        // named three becomes failed, with a default message when the snapshot has none.
        return snapshot.State switch
        {
            "pending" => new QrLoginPollResult("pending", snapshot.ExpiresAt, null, null),
            "approved" => new QrLoginPollResult("approved", null, TerminalSessionTokens.From(snapshot.Session!), null),
            "expired" => new QrLoginPollResult("expired", null, null, null),
            _ => new QrLoginPollResult("failed", null, null, snapshot.Message ?? "QR sign-in failed."),
        };
    }

    private async Task<object?> ListBundlesAsync(CancellationToken ct)
    {
        var sessions = await Task.Run(_sessions.List, ct);
        return new ListBundlesResult(sessions.Select(TerminalSessionSummary.From).ToArray());
    }

    private async Task<object?> ActivateAsync(JsonElement payload, CancellationToken ct)
    {
        var userId = RequireString(payload, "userId");
        // A missing record becomes not_found, which tells the user to scan again.
        var session = await Task.Run(() => _sessions.Load(userId), ct)
            ?? throw new BridgeCommandException("not_found", "No signed-in session for this user — scan the QR to sign in again.");
        return TerminalSessionTokens.From(session);
    }

    private async Task<object?> ClearAsync(JsonElement payload, CancellationToken ct)
    {
        var userId = OptionalString(payload, "userId");
        // With no userId, every session is cleared and the count is returned; with one, a single
        // delete reports 1 or 0.
        var cleared = await Task.Run(() => userId == null ? _sessions.Clear() : (_sessions.Delete(userId) ? 1 : 0), ct);
        return new ClearSessionsResult(cleared);
    }

    private static string RequireString(JsonElement payload, string name)
        => OptionalString(payload, name)
            ?? throw new BridgeCommandException("invalid_payload", $"'{name}' is required.");

    /// <summary>
    /// Gives null when the payload is not an object, the property is missing, or its value is not a
    /// string, so the {} that payload-less commands send yields null.
    /// </summary>
    private static string? OptionalString(JsonElement payload, string name)
        => payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String
            ? el.GetString()
            : null;
}
