using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using PmsCollector.Core.Terminal;

namespace PmsCollector.Core.Print;

/// <summary>
/// HTTP client for the cloud print-agent API: enrollment, job claim, fabric
/// transitions, payload download. Agent-authenticated calls ride a short-lived
/// bearer token minted from the stored credential.
///
/// Not thread-safe (one instance per worker loop). The injectable
/// <see cref="HttpMessageHandler"/> is the offline-test seam.
/// </summary>
public sealed class PrintAgentClient : IDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly TimeSpan TokenSlack = TimeSpan.FromSeconds(60);

    private readonly HttpClient _http;
    private readonly Uri _baseUri;
    private AgentCredential? _credential;
    private string? _token;
    private long _tokenExpiresAt;

    public PrintAgentClient(string baseUrl, HttpMessageHandler? handler = null)
    {
        // The trailing slash is required so relative paths resolve under the base path rather than
        // replacing its last segment; any trailing slashes are trimmed first so exactly one
        // remains.
        _baseUri = new Uri(baseUrl.TrimEnd('/') + "/");
        _http = handler is null ? new HttpClient() : new HttpClient(handler);
        // Applies to every call, including payload downloads, so large files must finish within
        // two minutes.
        _http.Timeout = TimeSpan.FromMinutes(2);
    }

    public void UseCredential(AgentCredential credential) => _credential = credential;

    /// <summary>The enrolled agent, whose printers the loop serves.</summary>
    public string? AgentId => _credential?.AgentId;

    /// <summary>Exchange an enrollment code for a credential.</summary>
    public async Task<AgentEnrollExchangeResponse> EnrollAsync(
        string code, string machineName, string version, CancellationToken ct)
    {
        // Enrollment carries no bearer token, since there is no credential yet to mint one from.
        using var response = await _http.PostAsJsonAsync(
            new Uri(_baseUri, "print/agent/enroll"),
            new AgentEnrollExchangeRequest(code, machineName, version), Json, ct);
        await ThrowIfNotOk(response, "enroll");
        return (await response.Content.ReadFromJsonAsync<AgentEnrollExchangeResponse>(Json, ct))!;
    }

    /// <summary>Claims queued jobs for this agent.</summary>
    public Task<AgentClaimResponse> ClaimAsync(AgentClaimRequest request, CancellationToken ct) =>
        SendAsync<AgentClaimResponse>(HttpMethod.Post, "api/print/agent/claim", request, ct);

    /// <summary>Fabric transition; returns the job snapshot the state landed on.</summary>
    public Task<FabricTransitionResponse> TransitionAsync(
        string jobId, FabricTransitionRequest request, CancellationToken ct) =>
        SendAsync<FabricTransitionResponse>(
            HttpMethod.Post, $"api/print/agent/jobs/{jobId}/transition", request, ct);

    /// <summary>Heartbeat; the response carries the latest printer records.</summary>
    public Task<AgentHeartbeatResponse> HeartbeatAsync(
        AgentHeartbeatRequest request, CancellationToken ct) =>
        SendAsync<AgentHeartbeatResponse>(
            HttpMethod.Post, "api/print/agent/heartbeat", request, ct);

    /// <summary>Mints a fresh terminal login challenge for this agent.</summary>
    public Task<TerminalLoginChallengeResponse> MintTerminalLoginChallengeAsync(
        TerminalLoginChallengeRequest request, CancellationToken ct) =>
        SendAsync<TerminalLoginChallengeResponse>(
            HttpMethod.Post, "terminal/login-challenges", request, ct);

    /// <summary>
    /// Claims the terminal login named by <paramref name="challengeId"/>.
    /// A 404/403 means the challenge is not claimable, so this reports it as a
    /// result rather than throwing.
    /// </summary>
    public async Task<TerminalLoginClaimResponse> ClaimTerminalLoginAsync(
        string challengeId, CancellationToken ct)
    {
        using var response = await SendAuthorizedAsync(
            HttpMethod.Post, $"terminal/login-challenges/{challengeId}/claim", body: null, ct);
        // These two statuses are checked before ThrowIfNotOk so they become results instead of
        // exceptions.
        if (response.StatusCode == HttpStatusCode.NotFound)
            return new TerminalLoginClaimResponse("not_found", null);
        if (response.StatusCode == HttpStatusCode.Forbidden)
            return new TerminalLoginClaimResponse("forbidden", null);
        await ThrowIfNotOk(response, "terminal login claim");
        return (await response.Content.ReadFromJsonAsync<TerminalLoginClaimResponse>(Json, ct))!;
    }

    /// <summary>
    /// GET of a signed/relative payload URL, returning the raw bytes. The bearer
    /// token is attached only for our own origin.
    /// </summary>
    public async Task<byte[]> DownloadPayloadAsync(string url, CancellationToken ct)
    {
        // An absolute url replaces the base entirely, while a relative one resolves under the base
        // path.
        var target = new Uri(_baseUri, url);
        using var request = new HttpRequestMessage(HttpMethod.Get, target);
        // Only attach the bearer to our own origin — the same client downloads from
        // third-party hosts, and sending the agent token there leaks it into those
        // hosts' logs.
        if (SameOrigin(target, _baseUri))
            request.Headers.Authorization =
                new AuthenticationHeaderValue("Bearer", await TokenAsync(ct));
        using var response = await _http.SendAsync(request, ct);
        await ThrowIfNotOk(response, "payload download");
        return await response.Content.ReadAsByteArrayAsync(ct);
    }

    // ── Token handling ────────────────────────────────────────────────────

    /// <summary>
    /// A cached token is valid until its server-stated expiry minus
    /// <see cref="TokenSlack"/>. Refaults lazily, so the first call after a
    /// restart mints one.
    /// </summary>
    private async Task<string> TokenAsync(CancellationToken ct)
    {
        var credential = _credential
            ?? throw new InvalidOperationException("Print agent has no credential — enroll first.");
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // A token with 60 seconds or less left is treated as expired, e.g. expiry at 1,000,000 ms
        // and now at 940,000 ms leaves exactly 60,000 and forces a new mint.
        if (_token is not null && _tokenExpiresAt - now > TokenSlack.TotalMilliseconds)
            return _token;

        using var response = await _http.PostAsJsonAsync(
            new Uri(_baseUri, "print/agent/token"),
            new AgentTokenRequest(credential.AgentId, credential.AgentSecret), Json, ct);
        // A 401 here means the credential itself was rejected, which a retry cannot recover, so it
        // gets its own exception type.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
            throw new PrintAgentRevokedException("This shop PC has been disconnected in Obtafen.");
        await ThrowIfNotOk(response, "token refresh");
        var obtained = (await response.Content.ReadFromJsonAsync<AgentTokenResponse>(Json, ct))!;
        _token = obtained.Token;
        // ExpiresAt is compared against Unix milliseconds, so the server value must use that unit.
        _tokenExpiresAt = obtained.ExpiresAt;
        return _token;
    }

    private async Task<T> SendAsync<T>(
        HttpMethod method, string path, object? body, CancellationToken ct)
    {
        using var response = await SendAuthorizedAsync(method, path, body, ct);
        await ThrowIfNotOk(response, path);
        return (await response.Content.ReadFromJsonAsync<T>(Json, ct))!;
    }

    /// <summary>
    /// Sends an agent-authenticated request, silently reminting and retrying once on a
    /// rejected token (a server secret rotation lands as 401 and the fresh token mint
    /// recovers without operator action). Shared by every bearer-authenticated call.
    /// </summary>
    private async Task<HttpResponseMessage> SendAuthorizedAsync(
        HttpMethod method, string path, object? body, CancellationToken ct)
    {
        // The loop runs at most twice: the first 401 clears the token and retries, and a second
        // 401 is returned to the caller.
        for (var attempt = 0; ; attempt++)
        {
            // A request message cannot be sent twice, so each attempt builds a fresh one along
            // with its content.
            using var request = new HttpRequestMessage(method, new Uri(_baseUri, path));
            request.Headers.Authorization =
                new AuthenticationHeaderValue("Bearer", await TokenAsync(ct));
            if (body is not null)
                request.Content = JsonContent.Create(body, options: Json);
            var response = await _http.SendAsync(request, ct);
            if (response.StatusCode == HttpStatusCode.Unauthorized && attempt == 0)
            {
                // The rejected response is disposed here because the caller only ever receives the
                // final one.
                response.Dispose();
                // Clearing the token makes TokenAsync mint anew, and a revoked credential then
                // throws PrintAgentRevokedException instead of retrying.
                _token = null;
                continue;
            }
            return response;
        }
    }

    /// <summary>
    /// Uri.Host compares case-insensitively after normalisation, and the port includes the scheme
    /// default, so an explicit :443 still matches https.
    /// </summary>
    private static bool SameOrigin(Uri a, Uri b) =>
        a.Scheme == b.Scheme && a.Host == b.Host && a.Port == b.Port;

    private static async Task ThrowIfNotOk(HttpResponseMessage response, string what)
    {
        if (response.IsSuccessStatusCode) return;
        // The body is read without the cancellation token, so a stalled error body can delay the
        // throw.
        var detail = await response.Content.ReadAsStringAsync();
        // The detail is capped at 300 characters to keep large error pages out of exception
        // messages.
        if (detail.Length > 300) detail = detail[..300];
        throw new PrintAgentApiException(
            response.StatusCode, $"{what} failed ({(int)response.StatusCode}): {detail}");
    }

    public void Dispose() => _http.Dispose();
}

/// <summary>A non-2xx response from the print-agent API.</summary>
public sealed class PrintAgentApiException : Exception
{
    public PrintAgentApiException(HttpStatusCode status, string message) : base(message) =>
        Status = status;

    public HttpStatusCode Status { get; }
}

/// <summary>
/// The server rejected the agent secret when minting a token.
/// </summary>
public sealed class PrintAgentRevokedException : Exception
{
    public PrintAgentRevokedException(string message) : base(message) { }
}
