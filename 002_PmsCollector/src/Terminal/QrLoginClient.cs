using System.Text.Json;
using PmsCollector.Core.Print;
using PmsCollector.Core.Terminal;

namespace PmsCollector.Terminal;

/// <summary>
/// One live QR sign-in. Owns ONE challenge and ONE claim loop: the renderer renders
/// <see cref="TerminalLoginChallengeResponse.QrPayload"/> as the QR and polls
/// <c>session.qrLogin.poll</c> (cheap — a snapshot of this object), and the loop exchanges the
/// challenge for the cloud session the moment a tick finds it approved.
///
/// The claim is the ONE-SHOT that never happens twice: the loop stops before it claims and the
/// snapshot flips to <c>approved</c> only AFTER its tokens are persisted and announced, so a poll
/// can never race a second claim (and 410 <c>LOGIN_CHALLENGE_CLAIMED</c>). Starting a new
/// challenge cancels the previous loop first.
/// </summary>
internal sealed class QrLoginClient : IDisposable
{
    /// <summary>
    /// The claim loop waits this long before each tick, so the first claim is sent two seconds
    /// after the mint, never immediately.
    /// </summary>
    private static readonly TimeSpan PollEvery = TimeSpan.FromSeconds(2);

    /// <summary>Tick slop past the cloud expiry before the loop gives the challenge up: the
    /// server's VERDICT (pending/not_found) is trusted, this is only the "server went silent"
    /// backstop so a dead terminal network cannot pin the loop for the challenge TTL.</summary>
    private static readonly TimeSpan ExpiryGrace = TimeSpan.FromSeconds(15);

    private readonly object _gate = new();
    private readonly Func<AgentCredential?> _credentialSource;
    private readonly TerminalSessionStore _sessions;
    private PrintAgentClient? _client;
    private string? _clientAgentId;
    private CancellationTokenSource? _cts;
    private string? _currentChallengeId;
    private QrLoginSnapshot? _current;

    public QrLoginClient(Func<AgentCredential?> credentialSource, TerminalSessionStore sessions)
    {
        _credentialSource = credentialSource;
        _sessions = sessions;
    }

    /// <summary>A challenge was approved and its session persisted — the bridge re-broadcasts it
    /// as a <c>login.completed</c> notify wherever the window is.</summary>
    public event Action<QrLoginSignedIn>? SignedIn;

    /// <summary>The loop ended without a session (expired, revoked, faulted) — surfaces as a
    /// <c>login.failed</c> notify.</summary>
    public event Action<QrLoginFailed>? Failed;

    /// <summary>
    /// Mint a challenge for this terminal and start the claim loop. Cancels any previous still
    /// running loop — one terminal has one QR on screen.
    /// </summary>
    /// <exception cref="TerminalNotEnrolledException">No credential, or the cloud rejected it.</exception>
    /// <exception cref="PrintAgentApiException">The mint failed upstream.</exception>
    public async Task<TerminalLoginChallengeResponse> StartAsync(string machineLabel, CancellationToken ct)
    {
        // The credential is read on every start, so a terminal re-enrolled under another agent id
        // gets a fresh client through ClientFor.
        var credential = _credentialSource() ?? throw new TerminalNotEnrolledException(
            "This PC is not connected to Obtafen yet — connect it from the Companion window first.");
        var client = ClientFor(credential);

        // The mint runs outside the gate; only once it succeeds does the previous loop get
        // cancelled, so a failed mint leaves the old QR and its loop untouched.
        TerminalLoginChallengeResponse? challenge = null;
        try { challenge = await client.MintTerminalLoginChallengeAsync(new TerminalLoginChallengeRequest(machineLabel), ct); }
        catch (PrintAgentRevokedException ex) { throw new TerminalNotEnrolledException(ex.Message); }
        // A client made for a new agent id goes with its failed mint; the old loop keeps its own.
        finally { lock (_gate) { if (challenge is null && client != _client) client.Dispose(); } }

        CancellationTokenSource cts;
        lock (_gate)
        {
            // Cancelling first means at most one loop can still write a snapshot for the current
            // challenge id; an older loop that finishes late is filtered out in Finish.
            _cts?.Cancel();
            // The client behind this challenge is the one later starts reuse; a replaced one goes
            // with the loop just cancelled.
            if (client != _client)
            {
                _client?.Dispose();
                _client = client;
                _clientAgentId = credential.AgentId;
            }
            cts = new CancellationTokenSource();
            _cts = cts;
            _currentChallengeId = challenge.ChallengeId;
            _current = new QrLoginSnapshot("pending", challenge.ExpiresAt, null, null);
        }
        // The loop gets its own token, not the caller's ct, so it outlives the bridge command that
        // started it and stops only on supersede or Dispose.
        _ = Task.Run(() => PollLoopAsync(client, challenge, cts.Token), CancellationToken.None);
        return challenge;
    }

    /// <summary>The current challenge's snapshot — <c>pending</c> until the loop resolves it;
    /// <c>null</c> for an unknown or superseded challenge id.</summary>
    public QrLoginSnapshot? Poll(string challengeId)
    {
        // An id that is not the current one yields null even if it was once valid, which the
        // bridge turns into not_found.
        lock (_gate) { return challengeId == _currentChallengeId ? _current : null; }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _cts?.Cancel();
            _cts = null;
            _client?.Dispose();
            _client = null;
            _clientAgentId = null;
        }
    }

    private PrintAgentClient ClientFor(AgentCredential credential)
    {
        lock (_gate)
        {
            // A client is reused while the agent id is unchanged; a different agent id gets a new
            // client, which StartAsync keeps only once its mint succeeds, so the running loop's
            // client is not disposed under it before then.
            if (_client == null || _clientAgentId != credential.AgentId)
            {
                var fresh = new PrintAgentClient(credential.BaseUrl);
                fresh.UseCredential(credential);
                return fresh;
            }
            return _client;
        }
    }

    private async Task PollLoopAsync(PrintAgentClient client, TerminalLoginChallengeResponse challenge, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(PollEvery, ct);
                TerminalLoginClaimResponse claim;
                try
                {
                    claim = await client.ClaimTerminalLoginAsync(challenge.ChallengeId, ct);
                }
                catch (PrintAgentRevokedException revoked)
                {
                    // Our OWN 410 revoked response: the credential is already dropped and the
                    // owner already learns of it from the watchdog's original 401 — nothing to de-auth.
                    Fail(challenge, "revoked", revoked.Message);
                    return;
                }
                catch (Exception) when (!ct.IsCancellationRequested)
                {
                    // A failed claim is retried until the cloud expiry plus ExpiryGrace; with a
                    // challenge expiring at 60 000 ms, errors keep retrying until 75 000 ms, then
                    // the challenge expires.
                    if (StillAlive(challenge)) continue; // transient — the next tick retries
                    Expire(challenge);
                    return;
                }

                switch (claim.State)
                {
                    case "approved":
                        // An approved state without a bundle falls through to the generic failure
                        // below rather than claiming again.
                        if (claim.Bundle != null) { Approve(challenge, claim.Bundle); return; }
                        break;
                    // Pending is trusted while within expiry plus grace; only past that does a
                    // pending verdict expire the challenge.
                    case "pending" when StillAlive(challenge):
                        continue;
                    case "pending" or "not_found":
                        Expire(challenge); // past the cloud expiry, or the cloud forgot it
                        return;
                }
                // Any state not handled above, including an approval with no bundle, ends the loop
                // as an error carrying the raw state.
                Fail(challenge, "error", $"The sign-in check answered '{claim.State}'.");
                return;
            }
        }
        catch (OperationCanceledException) { /* superseded by a newer challenge / Dispose */ }
        catch (ObjectDisposedException) { /* the client was disposed under a superseded loop */ }
    }

    /// <summary>
    /// ExpiresAt is compared as Unix milliseconds, the same unit as the UtcNow reading.
    /// </summary>
    private static bool StillAlive(TerminalLoginChallengeResponse challenge)
        => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() < challenge.ExpiresAt + (long)ExpiryGrace.TotalMilliseconds;

    private void Approve(TerminalLoginChallengeResponse challenge, TerminalSessionBundleWire bundle)
    {
        TerminalSessionRecord record;
        try
        {
            record = ToRecord(bundle);
            _sessions.Save(record);
        }
        catch (Exception ex)
        {
            // A bundle that cannot be turned into a record or saved ends as failed, so the
            // snapshot never reports approved without persisted tokens.
            Fail(challenge, "error", ex.Message);
            return;
        }
        // Persisted BEFORE the snapshot flips, so the renderer's very first "approved" poll can
        // already ship the tokens with `activate`.
        Finish(challenge.ChallengeId, new QrLoginSnapshot("approved", challenge.ExpiresAt, record, null));
        // SignedIn is raised after the snapshot is set and outside the gate, so handlers may call
        // Poll without deadlocking.
        SignedIn?.Invoke(new QrLoginSignedIn(challenge.ChallengeId, record));
    }

    private void Expire(TerminalLoginChallengeResponse challenge)
    {
        Finish(challenge.ChallengeId, new QrLoginSnapshot("expired", challenge.ExpiresAt, null, null));
        // Expired and failed outcomes both raise Failed; the reason field tells them apart.
        Failed?.Invoke(new QrLoginFailed(challenge.ChallengeId, "expired", null));
    }

    private void Fail(TerminalLoginChallengeResponse challenge, string reason, string message)
    {
        Finish(challenge.ChallengeId, new QrLoginSnapshot("failed", challenge.ExpiresAt, null, message));
        Failed?.Invoke(new QrLoginFailed(challenge.ChallengeId, reason, message));
    }

    private void Finish(string challengeId, QrLoginSnapshot snapshot)
    {
        lock (_gate)
        {
            // A superseded loop must not overwrite the snapshot of the challenge that replaced it.
            if (_currentChallengeId == challengeId) _current = snapshot;
        }
    }

    /// <summary>
    /// Build the persisted record from the sign-in bundle: identity from <c>user</c>; the
    /// tokens — expiry decoded from their JWT <c>exp</c>; the whole <c>select</c> payload kept
    /// verbatim, because the renderer's <c>activate</c> needs every one of its fields.
    /// </summary>
    private static TerminalSessionRecord ToRecord(TerminalSessionBundleWire bundle)
    {
        // A missing or non-string location_token rejects the whole bundle; the session is unusable
        // without it.
        if (!bundle.Select.TryGetProperty("location_token", out var locationTokenEl) || locationTokenEl.ValueKind != JsonValueKind.String)
            throw new InvalidOperationException("The sign-in bundle carried no location token.");
        var locationToken = locationTokenEl.GetString()!;

        // The shipped login flow's expiry: the sooner-dying of the two tokens (CoreSession.expiresAt).
        var expiresAt = Math.Min(
            JwtClaims.ExpiryUnixMs(bundle.AuthToken) ?? long.MaxValue,
            JwtClaims.ExpiryUnixMs(locationToken) ?? long.MaxValue);
        // Each missing exp counts as long.MaxValue so the other token's expiry wins; only when
        // both lack one does the bundle fail.
        if (expiresAt == long.MaxValue) throw new InvalidOperationException("The sign-in bundle tokens carried no expiry.");

        return new TerminalSessionRecord(
            UserId: bundle.User.Id,
            Email: bundle.User.Email,
            FullName: bundle.User.FullName,
            SessionId: bundle.SessionId,
            AuthToken: bundle.AuthToken,
            LocationToken: locationToken,
            SelectJson: bundle.Select.GetRawText(),
            SavedAt: DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            ExpiresAt: expiresAt);
    }
}
