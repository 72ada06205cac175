/*
 * Wraps an ingestion API as typed calls over one shared HttpClient. RedeemAsync trades a code for
 * a session token, or UseSession sets one directly, and every later call except UploadFileAsync
 * needs that token or NewRequest throws before any I/O. The JSON calls go through PostJsonAsync,
 * or NewRequest directly for GetStatusAsync, and their results come back through ReadAsync, which
 * turns failures into PmsApiException. Web serializer defaults give camelCase names and
 * case-insensitive reads.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace PmsCollector.Core.Upload;

/// <summary>Talks to the ingestion API. One request each.</summary>
public sealed class PmsClient : IDisposable
{
    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;
    private readonly Uri _baseUri;
    private string? _sessionToken;

    public PmsClient(string baseUrl)
    {
        _baseUri = new Uri(baseUrl.TrimEnd('/') + "/");
        // This timeout covers every request, including long file uploads.
        _http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
    }

    public string? SessionToken => _sessionToken;

    public void UseSession(string sessionToken) => _sessionToken = sessionToken;

    public async Task<RedeemResponse> RedeemAsync(
        string code, CollectorInfo collector, CancellationToken ct = default)
    {
        var response = await PostJsonAsync<RedeemResponse>(
            "collector/redeem", new RedeemRequest(code, collector), authenticated: false, ct);
        // The token is stored before returning, so authenticated calls made later carry it as a
        // Bearer header.
        _sessionToken = response.SessionToken;
        return response;
    }

    public Task PostProfileAsync(Diagnostics.SystemProfile profile, CancellationToken ct = default) =>
        PostJsonAsync<ProfileAck>(
            "collector/profile",
            new ProfileRequest(profile),
            authenticated: true,
            ct);

    public Task<PresignResponse> PresignAsync(
        IEnumerable<PresignFileRequest> files, CancellationToken ct = default) =>
        PostJsonAsync<PresignResponse>(
            "collector/presign", new PresignRequest(files.ToList()), authenticated: true, ct);

    public Task<ManifestResponse> SubmitManifestAsync(ManifestRequest manifest, CancellationToken ct = default) =>
        PostJsonAsync<ManifestResponse>("collector/manifest", manifest, authenticated: true, ct);

    public Task<HeartbeatAck> HeartbeatAsync(HeartbeatRequest ping, CancellationToken ct = default) =>
        PostJsonAsync<HeartbeatAck>("collector/heartbeat", ping, authenticated: true, ct);

    public async Task<RunStatusResponse> GetStatusAsync(string runId, CancellationToken ct = default)
    {
        // The run id is put into the path as given, without escaping.
        using var request = NewRequest(HttpMethod.Get, $"collector/runs/{runId}/status", true);
        using var response = await _http.SendAsync(request, ct);
        return await ReadAsync<RunStatusResponse>(response, ct);
    }

    /// <summary>PUT one bundle file to its presigned URL.</summary>
    public async Task UploadFileAsync(PresignUpload upload, string filePath, CancellationToken ct = default)
    {
        // An absolute upload URL is used unchanged, and a relative one resolves against the API
        // base.
        var target = new Uri(_baseUri, upload.Url);
        using var request = new HttpRequestMessage(HttpMethod.Put, target);

        // Only attach the session bearer on our own origin.
        if (SameOrigin(target, _baseUri) && _sessionToken is not null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _sessionToken);

        // The file stream stays open until SendAsync has finished, because it is disposed only
        // when the method exits.
        using var stream = File.OpenRead(filePath);
        request.Content = new StreamContent(stream);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue(upload.ContentType);

        using var response = await _http.SendAsync(request, ct);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(ct);
            throw new PmsApiException(response.StatusCode,
                $"upload of {upload.Name} failed: {Truncate(body)}");
        }
    }

    private static bool SameOrigin(Uri a, Uri b) =>
        string.Equals(a.Scheme, b.Scheme, StringComparison.OrdinalIgnoreCase)
        && string.Equals(a.Host, b.Host, StringComparison.OrdinalIgnoreCase)
        && a.Port == b.Port;

    private async Task<T> PostJsonAsync<T>(
        string path, object body, bool authenticated, CancellationToken ct)
    {
        using var request = NewRequest(HttpMethod.Post, path, authenticated);
        // The body is typed as object, so System.Text.Json serializes its runtime type.
        request.Content = JsonContent.Create(body, options: JsonOpts);
        using var response = await _http.SendAsync(request, ct);
        return await ReadAsync<T>(response, ct);
    }

    private HttpRequestMessage NewRequest(HttpMethod method, string path, bool authenticated)
    {
        var request = new HttpRequestMessage(method, new Uri(_baseUri, path));
        if (authenticated)
        {
            if (_sessionToken is null)
                throw new InvalidOperationException("no session — redeem a code first");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _sessionToken);
        }
        return request;
    }

    private static async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken ct)
    {
        // The body is read before the status check so error messages can include it.
        var body = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
            throw new PmsApiException(response.StatusCode, Truncate(body));
        // A literal "null" body deserializes to null and becomes an exception, while malformed
        // JSON throws JsonException instead.
        return JsonSerializer.Deserialize<T>(body, JsonOpts)
               ?? throw new PmsApiException(response.StatusCode, "empty response body");
    }

    /// <summary>
    /// Keeps only the first 300 characters, so error messages stay bounded.
    /// </summary>
    private static string Truncate(string s) => s.Length <= 300 ? s : s[..300];

    public void Dispose() => _http.Dispose();
}

/// <summary>Non-success API response.</summary>
public sealed class PmsApiException(HttpStatusCode status, string message) : Exception(message)
{
    /// <summary>
    /// The HTTP status from the failed response, so callers can branch on codes such as 401.
    /// </summary>
    public HttpStatusCode Status { get; } = status;
}
