using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PmsCollector.Core.RunState;
using PmsCollector.Core.Upload;
using Xunit;

namespace PmsCollector.Tests;

/// <summary>
/// The upload engine against a loopback ingest API: redeem, presign, PUT, manifest, and what a resumed
/// run skips. Presigned URLs point at a second port, a foreign origin, except the first file's.
/// </summary>
public sealed class UploadPlannerTests : IDisposable
{
    private sealed record Seen(string Method, string Path, int Port, string? Authorization, string? ContentType, byte[] Body)
    {
        public JsonElement Json => JsonDocument.Parse(Body).RootElement;
    }

    private static readonly CollectorInfo Collector = new("1.0.0", "Linux", "1920x1080", "9.2", @"C:\MARG");
    private static readonly RunCredential Code = new RunCredential.Typed("PIA-ABCD-1234");

    private readonly LoopbackService _service;
    private readonly int _api = LoopbackService.FreePort(), _bucket = LoopbackService.FreePort();
    private readonly List<Seen> _seen = [];
    private readonly string _root = Path.Combine(Path.GetTempPath(), "upl-" + Guid.NewGuid().ToString("N"));
    private readonly CancellationTokenSource _timeout = new(TimeSpan.FromSeconds(60));
    private Func<Seen, (int Status, string Json)?> _override = _ => null;

    public UploadPlannerTests()
    {
        Directory.CreateDirectory(_root);
        _service = new(Serve, _api, _bucket);
    }

    public void Dispose()
    {
        _service.Dispose();
        _timeout.Dispose();
        Directory.Delete(_root, recursive: true);
    }

    private (int, string) Serve(HttpListenerRequest request, byte[] body)
    {
        var seen = new Seen(request.HttpMethod, request.Url!.AbsolutePath, request.Url.Port,
            request.Headers["Authorization"], request.ContentType, body);
        lock (_seen) _seen.Add(seen);
        return _override(seen) ?? Answer(seen);
    }

    /// <summary>The service as it behaves when all is well.</summary>
    private (int, string) Answer(Seen request)
    {
        switch (request.Path)
        {
            case "/api/collector/redeem":
                return (200, JsonSerializer.Serialize(new { runId = "run-1", sessionToken = "tok-1", expiresAt = DateTimeOffset.UtcNow.AddHours(1).ToString("o"), uploadMode = "presigned" }));
            case "/api/collector/presign":
                var uploads = request.Json.GetProperty("files").EnumerateArray().Select(f =>
                {
                    var name = f.GetProperty("name").GetString()!;
                    var url = name.EndsWith(".csv") ? "put/" + name : $"http://127.0.0.1:{_bucket}/bucket/{name}";
                    return new { name, url, contentType = f.GetProperty("contentType").GetString() };
                });
                return (200, JsonSerializer.Serialize(new { uploads }));
            case "/api/collector/manifest":
                return (200, """{"ok":true,"runId":"run-1","status":"received","files":2,"totalBytes":0}""");
            default:
                return (request.Method == "PUT" ? 200 : 404, "");
        }
    }

    private List<Seen> Requests(Func<Seen, bool>? where = null)
    {
        lock (_seen) return _seen.Where(where ?? (_ => true)).ToList();
    }

    private (string Csv, string Dbf) Files()
    {
        var csv = Path.Combine(_root, "sales.csv");
        var dbf = Path.Combine(_root, "b2b.dbf");
        File.WriteAllText(csv, "Bill,Amount\r\nS1,1180\r\n");
        File.WriteAllBytes(dbf, Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray());
        return (csv, dbf);
    }

    private UploadPlanner Planner() => new(new PmsClient($"http://127.0.0.1:{_api}/api"), new ResumeStore(Path.Combine(_root, "runs")));

    private Task<ManifestResponse> UploadAsync(UploadPlanner planner, ResumeState state, params string[] files) =>
        planner.UploadAndFinalizeAsync(state, files, Collector, [], [], new Dictionary<string, long>(), ct: _timeout.Token);

    private static string Sha256Hex(string path)
    {
        using var sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(path))).Replace("-", "").ToLowerInvariant();
    }

    private static void AssertManifestVouchesFor(Seen manifest, params string[] files)
    {
        Assert.Equal("Bearer tok-1", manifest.Authorization);
        var listed = manifest.Json.GetProperty("files").EnumerateArray()
            .Select(f => (f.GetProperty("name").GetString(), f.GetProperty("bytes").GetInt64(), f.GetProperty("sha256").GetString()));
        Assert.Equal(files.Select(f => (Path.GetFileName(f), new FileInfo(f).Length, Sha256Hex(f))), listed);
    }

    [Fact]
    public async Task A_run_redeems_its_code_puts_each_file_and_vouches_for_them_in_the_manifest()
    {
        var (csv, dbf) = Files();
        var planner = Planner();

        var state = await planner.BeginAsync(Code, Collector, _timeout.Token);
        var response = await UploadAsync(planner, state, csv, dbf);

        Assert.True(response.Ok);
        Assert.Equal(new[] { "POST /api/collector/redeem", "POST /api/collector/presign", "PUT /api/put/sales.csv", "PUT /bucket/b2b.dbf", "POST /api/collector/manifest" },
            Requests().Select(r => r.Method + " " + r.Path));
        Assert.Null(Requests()[0].Authorization);

        var puts = Requests(r => r.Method == "PUT");
        Assert.Equal(File.ReadAllBytes(csv), puts[0].Body);
        Assert.Equal("text/csv", puts[0].ContentType);
        Assert.Equal("Bearer tok-1", puts[0].Authorization);
        Assert.Equal(File.ReadAllBytes(dbf), puts[1].Body);
        Assert.Equal(_bucket, puts[1].Port);
        Assert.Null(puts[1].Authorization); // the session never leaves the API's origin

        AssertManifestVouchesFor(Requests().Last(), csv, dbf);
        var saved = new ResumeStore(Path.Combine(_root, "runs")).Load(Code.ResumeKey);
        Assert.NotNull(saved);
        Assert.Equal("run-1", saved.RunId);
        Assert.True(saved.ManifestSubmitted);
    }

    [Fact]
    public async Task A_restarted_run_reuses_its_session_and_sends_only_the_files_not_yet_landed()
    {
        var (csv, dbf) = Files();
        // The first presign answer names only the csv, so the run stops after that one file.
        _override = r => r.Path == "/api/collector/presign" && Requests(s => s.Path == r.Path).Count == 1
            ? (200, JsonSerializer.Serialize(new { uploads = new[] { new { name = "sales.csv", url = "put/sales.csv", contentType = "text/csv" } } }))
            : null;
        var first = Planner();
        var state = await first.BeginAsync(Code, Collector, _timeout.Token);
        await Assert.ThrowsAsync<KeyNotFoundException>(() => UploadAsync(first, state, csv, dbf));
        var before = Requests().Count;

        var again = Planner();
        var resumed = await again.BeginAsync(Code, Collector, _timeout.Token);
        await UploadAsync(again, resumed, csv, dbf);

        var after = Requests().Skip(before).ToList();
        Assert.Equal(new[] { "POST /api/collector/presign", "PUT /bucket/b2b.dbf", "POST /api/collector/manifest" }, after.Select(r => r.Method + " " + r.Path));
        Assert.Equal(new[] { "b2b.dbf" }, after[0].Json.GetProperty("files").EnumerateArray().Select(f => f.GetProperty("name").GetString()));
        Assert.Equal("Bearer tok-1", after[0].Authorization);
        AssertManifestVouchesFor(after[2], csv, dbf);
    }

    [Fact]
    public async Task A_refused_manifest_tells_the_owner_why_and_a_resend_sends_only_the_manifest()
    {
        var (csv, dbf) = Files();
        _override = r => r.Path == "/api/collector/manifest" && Requests(s => s.Path == r.Path).Count == 1
            ? (422, """{"error":"size does not match","name":"b2b.dbf"}""")
            : null;
        var planner = Planner();
        var state = await planner.BeginAsync(Code, Collector, _timeout.Token);

        var ex = await Assert.ThrowsAsync<PmsApiException>(() => UploadAsync(planner, state, csv, dbf));

        Assert.Equal("Pia read MARG but couldn't send it: Pia refused the files (size does not match: b2b.dbf). " +
                     "What was read is kept on this PC — press Send again.", SendFailure.Sentence(ex));
        Assert.False(state.ManifestSubmitted);
        Assert.True(state.UploadedFiles["sales.csv"] && state.UploadedFiles["b2b.dbf"]);

        var before = Requests().Count;
        await UploadAsync(planner, state, csv, dbf);

        Assert.Equal(new[] { "POST /api/collector/manifest" }, Requests().Skip(before).Select(r => r.Method + " " + r.Path));
        Assert.True(state.ManifestSubmitted);
    }
}
