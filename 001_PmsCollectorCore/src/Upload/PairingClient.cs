using System.Net;
using System.Net.Http.Json;

namespace PmsCollector.Core.Upload;

/// <summary>
/// <c>POST /migrate/pair</c> request: the connection code's full body. This is a logged-out
/// client, and no transfer happens until a session token exists server-side.
/// </summary>
public sealed record PairRequest(Diagnostics.SystemProfile Profile);

/// <summary>
/// <c>200 OK</c> from <c>POST /migrate/pair</c>.
/// </summary>
public sealed record PairResponse(string Nonce, string Url, string Headline, string ExpiresAt, int PollIntervalMs);

/// <summary>
/// <c>200 OK</c> body from <c>GET /migrate/pair/{nonce}</c> once the operator has claimed
/// this code (<c>204 No Content</c> is the “not yet” half, handled separately — see
/// <see cref="PairingClient.PollAsync"/>).
/// </summary>
public sealed record PairClaimed(string RunId, string SessionToken, string ExpiresAt, string LocationId, string LocationName, string UploadMode);

/// <summary>
/// Thrown when a pairing code has expired before anyone approved this device.
/// <see cref="PairingClient.AwaitClaimAsync"/> catches this internally and transparently retries
/// with a freshly minted nonce, so its callers never see it.
/// </summary>
public sealed class PairExpiredException : Exception
{
    public PairExpiredException() : base("This connection code has expired.") { }
}

/// <summary>
/// <c>POST /migrate/pair</c> then <c>GET /migrate/pair/{nonce}</c>, polling until the
/// code is claimed: logged out by design, the no-auth counterpart to
/// <see cref="PmsClient"/> that <see cref="PmsClient"/> itself can't serve (its
/// every call needs the session token this flow is how you get).
/// </summary>
public sealed class PairingClient : IDisposable
{
    private readonly HttpClient _http;

    public PairingClient(string baseUrl)
    {
        _http = new HttpClient
        {
            BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(30),
        };
    }

    public async Task<PairResponse> StartAsync(Diagnostics.SystemProfile profile, CancellationToken ct = default)
    {
        // Web defaults mean camelCase names and case-insensitive reading, which the response
        // records rely on.
        using var response = await _http.PostAsJsonAsync("migrate/pair", new PairRequest(profile), Json, ct);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(ct);
            throw new HttpRequestException($"Obtafen's servers refused to start a connection ({(int)response.StatusCode}). {body}");
        }
        return await response.Content.ReadFromJsonAsync<PairResponse>(Json, ct)
            ?? throw new HttpRequestException("Obtafen's servers returned an empty pairing response.");
    }

    /// <summary>
    /// One <c>GET /migrate/pair/{nonce}</c>: <c>null</c> on
    /// <c>204 No Content</c> (still unclaimed — keep polling), a <see cref="PairClaimed"/> on
    /// <c>200</c> (the operator approved this device — stop polling, go transfer), or throws
    /// <see cref="PairExpiredException"/> on <c>404 Not Found</c> (code expired unclaimed — the
    /// caller's recovery strategy for that, restart with a fresh nonce, is UX
    /// not wire, hence out of this method's scope).
    /// </summary>
    public async Task<PairClaimed?> PollAsync(string nonce, CancellationToken ct = default)
    {
        using var response = await _http.GetAsync("migrate/pair/" + nonce, ct);
        if (response.StatusCode == HttpStatusCode.NoContent) return null;
        // 404 means the code expired unclaimed; it is thrown as its own type so AwaitClaimAsync
        // can tell it apart from real failures.
        if (response.StatusCode == HttpStatusCode.NotFound) throw new PairExpiredException();
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"Obtafen's servers couldn't be reached while waiting for the scan ({(int)response.StatusCode}).");
        return await response.Content.ReadFromJsonAsync<PairClaimed>(Json, ct)
            ?? throw new HttpRequestException("Obtafen's servers returned an empty claim.");
    }

    /// <summary>
    /// Convenience: start a pairing (<see cref="StartAsync"/>) and poll (<see cref="PollAsync"/>)
    /// until claimed, transparently restarting on <see cref="PairExpiredException"/> with a fresh
    /// code. <paramref name="onCode"/> is called once per started pairing so the caller can show
    /// the operator the URL/code/headline — happens at least once, possibly more if a code
    /// expires and restarts. Throws on any other non-success status or a plain connectivity failure.
    /// </summary>
    public async Task<PairClaimed> AwaitClaimAsync(
        Diagnostics.SystemProfile profile,
        Action<PairResponse> onCode,
        CancellationToken ct = default)
    {
        while (true)
        {
            var pair = await StartAsync(profile, ct);
            onCode(pair);
            // The server's interval is clamped to 0.5 to 10 s: 0 polls every 500 ms, and 60000
            // polls every 10 s.
            var interval = TimeSpan.FromMilliseconds(Math.Clamp(pair.PollIntervalMs, 500, 10000));
            try
            {
                PairClaimed? claimed;
                do
                {
                    // The delay comes before the first poll, since a code is never claimed the
                    // moment it is shown.
                    await Task.Delay(interval, ct);
                    claimed = await PollAsync(pair.Nonce, ct);
                } while (claimed is null);
                return claimed;
            }
            catch (PairExpiredException)
            {
                // Only expiry restarts the loop; cancellation and HTTP errors propagate to the
                // caller.
                continue; // nonce expired unclaimed — fresh code
            }
        }
    }

    public void Dispose() => _http.Dispose();

    private static readonly System.Text.Json.JsonSerializerOptions Json = new(System.Text.Json.JsonSerializerDefaults.Web);
}
