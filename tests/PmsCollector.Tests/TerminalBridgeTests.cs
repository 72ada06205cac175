using System.Text;
using System.Text.Json;
using PmsCollector.Core.Print;
using PmsCollector.Terminal;
using Xunit;

namespace PmsCollector.Tests;

/// <summary>
/// The terminal page's bridge commands: the handlers TerminalBridgeCommands hands out, their results
/// as the page receives them and the codes of their typed errors, wired as TerminalModule wires them,
/// with the print-agent API on a loopback listener.
/// </summary>
public sealed class TerminalBridgeTests : IDisposable
{
    private static readonly TimeSpan Bound = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Unix seconds, as a JWT exp is written. The location token dies an hour before the auth
    /// token, so the session's expiresAt follows the location token.
    /// </summary>
    private static readonly long LocationExp = DateTimeOffset.UtcNow.AddHours(8).ToUnixTimeSeconds();
    private static readonly long AuthExp = LocationExp + 3600;

    /// <summary>
    /// One folder per test instance, removed with everything in it by Dispose.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "term-bridge-" + Guid.NewGuid().ToString("N"));
    private readonly AgentCredentialStore _credentials;
    private readonly TerminalSessionStore _sessions;
    private readonly List<QrLoginClient> _owned = [];

    public TerminalBridgeTests()
    {
        _credentials = new AgentCredentialStore(Path.Combine(_root, "agent"));
        _sessions = new TerminalSessionStore(Path.Combine(_root, "sessions"));
    }

    public void Dispose()
    {
        // Clients are disposed before their store folder is deleted.
        foreach (var owned in _owned) owned.Dispose();
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public async Task ApprovedSignInIsSavedAndPollAnswersApprovedWithItsTokens()
    {
        var approved = false;
        string? label = null;
        using var service = new FakeService((path, body) =>
        {
            // Captures the machine_label that the start command sends with the challenge mint.
            if (path == "/terminal/login-challenges") label = JsonDocument.Parse(body).RootElement.GetProperty("machine_label").GetString();
            return path == "/terminal/login-challenges/chl_1/claim"
                ? (200, approved ? Approved("usr_1", withLocationToken: true) : """{"state":"pending"}""")
                : null;
        });
        var commands = Commands(service);
        var signedIn = new TaskCompletionSource<QrLoginSignedIn>(TaskCreationOptions.RunContinuationsAsynchronously);
        // _qrLogin is the client Commands just built, so subscribe only after calling it.
        _qrLogin!.SignedIn += s => signedIn.TrySetResult(s);

        var start = await Ok(commands, "session.qrLogin.start");
        Assert.Equal(("chl_1", "obtafen://login/chl_1", Environment.MachineName),
            (start.GetProperty("challengeId").GetString(), start.GetProperty("qrPayload").GetString(), label));
        var pending = await Ok(commands, "session.qrLogin.poll", """{"challengeId":"chl_1"}""");
        // The poll echoes the expires_at that the challenge mint returned.
        Assert.Equal(("pending", service.ChallengeExpiresAt), (pending.GetProperty("state").GetString(), pending.GetProperty("expiresAt").GetInt64()));

        approved = true;    // the phone scans and the service approves
        var poll = await PollUntilSettled(commands, "chl_1");

        Assert.Equal("approved", poll.GetProperty("state").GetString());
        var tokens = poll.GetProperty("session");
        Assert.Equal(("usr_1", Jwt(AuthExp), Jwt(LocationExp)),
            (tokens.GetProperty("userId").GetString(), tokens.GetProperty("authToken").GetString(), tokens.GetProperty("locationToken").GetString()));
        // exp is in seconds and expiresAt in milliseconds, so expiresAt is 1000 times the earlier
        // exp.
        Assert.Equal(LocationExp * 1000, tokens.GetProperty("expiresAt").GetInt64());    // the sooner-dying token's exp
        Assert.Contains("\"location_id\":\"loc_1\"", tokens.GetProperty("selectJson").GetString());
        var saved = _sessions.Load("usr_1");
        Assert.Equal(("tss_1", "ada@example.com", LocationExp * 1000), (saved?.SessionId, saved?.Email, saved?.ExpiresAt));
        var announced = await Within(signedIn.Task);
        Assert.Equal(("chl_1", "usr_1"), (announced.ChallengeId, announced.Session.UserId));
    }

    /// <summary>How the claim loop settles each answer the service can give.</summary>
    [Theory]
    [InlineData("claim_404", "expired", null)]
    [InlineData("claim_403", "failed", "forbidden")]
    [InlineData("revoked_mid_loop", "failed", "disconnected")]
    [InlineData("no_location_token", "failed", "location token")]
    [InlineData("transient_500_then_approved", "approved", null)]
    public async Task ClaimLoopSettlesEachServiceAnswer(string scenario, string state, string? message)
    {
        var claims = 0;
        var tokens = 0;
        using var service = new FakeService((path, _) =>
        {
            // In this scenario only the first mint succeeds, so start gets its token. Any later
            // mint is refused as a disconnected agent.
            if (path == "/print/agent/token" && scenario == "revoked_mid_loop" && Interlocked.Increment(ref tokens) > 1)
                return (401, """{"error":"This agent is unknown or has been disconnected"}""");
            if (path != "/terminal/login-challenges/chl_1/claim") return null;
            // Named scenarios match first, so the (_, 1) arm applies only to the transient case.
            // Its first claim gets 500 and later claims approve.
            return (scenario, Interlocked.Increment(ref claims)) switch
            {
                ("claim_404", _) => (404, """{"error":"No such sign-in, or it has expired"}"""),
                ("claim_403", _) => (403, """{"error":"This sign-in belongs to another terminal"}"""),
                ("revoked_mid_loop", _) => (401, """{"error":"token rejected"}"""),
                ("no_location_token", _) => (200, Approved("usr_1", withLocationToken: false)),
                (_, 1) => (500, "upstream hiccup"),
                _ => (200, Approved("usr_1", withLocationToken: true)),
            };
        });
        var commands = Commands(service);
        var failed = new TaskCompletionSource<QrLoginFailed>(TaskCreationOptions.RunContinuationsAsynchronously);
        _qrLogin!.Failed += f => failed.TrySetResult(f);
        await Ok(commands, "session.qrLogin.start");

        var poll = await PollUntilSettled(commands, "chl_1");

        Assert.Equal(state, poll.GetProperty("state").GetString());
        if (message is not null) Assert.Contains(message, poll.GetProperty("message").GetString());
        // Only an approval leaves a saved session.
        Assert.Equal(state == "approved" ? 1 : 0, _sessions.List().Count);
        if (state != "approved")
            Assert.Equal(state == "expired" ? "expired" : scenario == "revoked_mid_loop" ? "revoked" : "error",
                (await Within(failed.Task)).Reason);
    }

    [Fact]
    public async Task SavedSessionsAreListedActivatedAndCleared()
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // savedAt orders the listing newest first. The lapsed record's expiresAt is already past.
        _sessions.Save(Record("usr_old", savedAt: now - 2000, expiresAt: now + 3_600_000));
        _sessions.Save(Record("usr_new", savedAt: now - 1000, expiresAt: now + 3_600_000));
        _sessions.Save(Record("usr_lapsed", savedAt: now - 500, expiresAt: now - 1));
        // A file outside the sessions folder, to show that clearing cannot reach it.
        var outside = Path.Combine(_root, "outside.bin");
        File.WriteAllText(outside, "not a session");
        var commands = Commands(null);

        var listed = (await Ok(commands, "session.listBundles")).GetProperty("sessions").EnumerateArray().ToArray();
        // Newest first, and the lapsed session is left out.
        Assert.Equal(new[] { "usr_new", "usr_old" }, listed.Select(s => s.GetProperty("userId").GetString()).ToArray());
        Assert.All(listed, s => Assert.False(s.TryGetProperty("authToken", out _)));    // display only, no tokens

        var active = await Ok(commands, "session.activate", """{"userId":"usr_old"}""");
        Assert.Equal(("auth-usr_old", "loc-usr_old", """{"location_id":"loc_1"}"""),
            (active.GetProperty("authToken").GetString(), active.GetProperty("locationToken").GetString(), active.GetProperty("selectJson").GetString()));
        Assert.Equal("not_found", await ErrorCode(commands, "session.activate", """{"userId":"usr_lapsed"}"""));

        // An id that would be a path names no file, so nothing outside the store is touched.
        Assert.Equal(0, (await Ok(commands, "session.clear", """{"userId":"../outside"}""")).GetProperty("cleared").GetInt32());
        Assert.True(File.Exists(outside));
        Assert.Equal(1, (await Ok(commands, "session.clear", """{"userId":"usr_new"}""")).GetProperty("cleared").GetInt32());
        // With no userId, every remaining session is cleared.
        Assert.Equal(1, (await Ok(commands, "session.clear")).GetProperty("cleared").GetInt32());
        Assert.Empty((await Ok(commands, "session.listBundles")).GetProperty("sessions").EnumerateArray());
    }

    [Fact]
    public async Task BadCallsAnswerWithTheirErrorCodes()
    {
        var unenrolled = Commands(null);
        // The cancel command is not among the handlers handed out here.
        Assert.False(unenrolled.TryGetHandler("session.qrLogin.cancel", out _));
        // A numeric userId fails the payload check.
        Assert.Equal("invalid_payload", await ErrorCode(unenrolled, "session.activate", """{"userId":7}"""));
        Assert.Equal("not_enrolled", await ErrorCode(unenrolled, "session.qrLogin.start"));

        // A second start supersedes the first QR: its id is no longer known.
        using var service = new FakeService((path, _) => path.EndsWith("/claim") ? (200, """{"state":"pending"}""") : null);
        var commands = Commands(service);
        await Ok(commands, "session.qrLogin.start");
        // The fake's per-instance challenge counter gives the second start chl_2.
        Assert.Equal("chl_2", (await Ok(commands, "session.qrLogin.start")).GetProperty("challengeId").GetString());
        Assert.Equal("not_found", await ErrorCode(commands, "session.qrLogin.poll", """{"challengeId":"chl_1"}"""));
        Assert.Equal("pending", (await Ok(commands, "session.qrLogin.poll", """{"challengeId":"chl_2"}""")).GetProperty("state").GetString());
    }

    /// <summary>QrLoginClient.StartAsync documents TerminalNotEnrolledException for "no credential, or the cloud rejected it".</summary>
    [Fact]
    public async Task ACredentialTheCloudRejectsAnswersNotEnrolled()
    {
        using var service = new FakeService((path, _) => path == "/print/agent/token"
            ? (401, """{"error":"This agent is unknown or has been disconnected"}""")
            : null);
        Assert.Equal("not_enrolled", await ErrorCode(Commands(service), "session.qrLogin.start"));
    }

    // -- the module's wiring and the handlers' ends ----------------------------------------------

    private QrLoginClient? _qrLogin;

    /// <summary>As TerminalModule builds them; enrolled with the service when there is one.</summary>
    private TerminalBridgeCommands Commands(FakeService? service)
    {
        // The credential is saved before the client is built. The client gets the store's Load
        // method itself, not a loaded credential.
        if (service is not null) _credentials.Save(new AgentCredential("agt_me", "sec", "loc_1", "ten_1", service.BaseUrl));
        _qrLogin = new QrLoginClient(_credentials.Load, _sessions);
        _owned.Add(_qrLogin);
        return new TerminalBridgeCommands(_credentials, _sessions, _qrLogin, new NoPrinters());
    }

    private static async Task<T> Within<T>(Task<T> task)
    {
        Assert.Same(task, await Task.WhenAny(task, Task.Delay(Bound)));
        return await task;
    }

    /// <summary>The command's handler, run as TerminalBridgeHost runs it; its result as the page receives it.</summary>
    private static async Task<JsonElement> Ok(TerminalBridgeCommands commands, string cmd, string payload = "{}")
    {
        Assert.True(commands.TryGetHandler(cmd, out var handler), cmd);
        var result = await handler(JsonDocument.Parse(payload).RootElement, CancellationToken.None);
        // Round-tripped through BridgeJson.Options, so the property names are those the page sees.
        return JsonDocument.Parse(JsonSerializer.Serialize(result, BridgeJson.Options)).RootElement;
    }

    /// <summary>The code of the typed error the command's handler throws, which the host sends as the reply's error.</summary>
    private static async Task<string> ErrorCode(TerminalBridgeCommands commands, string cmd, string payload = "{}")
    {
        Assert.True(commands.TryGetHandler(cmd, out var handler), cmd);
        return (await Assert.ThrowsAsync<BridgeCommandException>(() => handler(JsonDocument.Parse(payload).RootElement, CancellationToken.None))).Code;
    }

    /// <summary>Polls as the page does until the challenge leaves pending.</summary>
    private static async Task<JsonElement> PollUntilSettled(TerminalBridgeCommands commands, string challengeId)
    {
        var deadline = DateTime.UtcNow + Bound;
        while (true)
        {
            var result = await Ok(commands, "session.qrLogin.poll", $$"""{"challengeId":"{{challengeId}}"}""");
            if (result.GetProperty("state").GetString() != "pending") return result;
            // Checked only after a pending answer, so a settled answer is returned even past the
            // deadline.
            Assert.True(DateTime.UtcNow < deadline, "the challenge never settled");
            await Task.Delay(100);
        }
    }

    private static string Jwt(long exp)
    {
        // Base64url without padding, as JWT segments are written.
        static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // exp is in seconds. The signature segment is fixed text.
        return B64("{\"alg\":\"HS256\"}") + "." + B64($"{{\"sub\":\"usr_1\",\"exp\":{exp}}}") + ".sig";
    }

    private static string Approved(string userId, bool withLocationToken) =>
        $$"""{"state":"approved","bundle":{"auth_token":"{{Jwt(AuthExp)}}","session_id":"tss_1","user":{"id":"{{userId}}","email":"ada@example.com","full_name":"Ada L"},"select":"""
        + (withLocationToken ? $$"""{"location_token":"{{Jwt(LocationExp)}}",""" : "{") + "\"location_id\":\"loc_1\"}}}";

    private static TerminalSessionRecord Record(string userId, long savedAt, long expiresAt) =>
        new(userId, userId + "@example.com", "User " + userId, "tss_" + userId, "auth-" + userId, "loc-" + userId,
            """{"location_id":"loc_1"}""", savedAt, expiresAt);

    private sealed class NoPrinters : IPrinterSource
    {
        public AgentReportedPrinter[] Enumerate() => [];
    }

    /// <summary>
    /// The print-agent API on a loopback HttpListener: <c>respond</c> answers each (path, body) first;
    /// where it gives null, the token mint and the challenge mint (chl_1, chl_2, …) answer. The
    /// terminal routes demand the minted bearer.
    /// </summary>
    private sealed class FakeService : IDisposable
    {
        private readonly LoopbackService _service;
        private readonly Func<string, string, (int, string)?> _respond;
        private int _minted;

        public FakeService(Func<string, string, (int, string)?> respond)
        {
            _respond = respond;
            _service = new((request, body) =>
                Answer(request.Url!.AbsolutePath, Encoding.UTF8.GetString(body), request.Headers["Authorization"]));
        }

        public string BaseUrl => _service.BaseUrl;

        /// <summary>
        /// Fixed once per fake, so the poll's expiresAt can be compared exactly.
        /// </summary>
        public long ChallengeExpiresAt { get; } = DateTimeOffset.UtcNow.AddMinutes(2).ToUnixTimeMilliseconds();

        private (int, string) Answer(string path, string body, string? bearer)
        {
            // Checked before respond, so every terminal route needs the bearer that the token mint
            // hands out, "tok".
            if (path.StartsWith("/terminal/") && bearer != "Bearer tok") return (401, """{"error":"no agent token"}""");
            if (_respond(path, body) is { } answer) return answer;
            if (path == "/print/agent/token")
                return (200, $$"""{"token":"tok","expiresAt":{{DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeMilliseconds()}}}""");
            if (path == "/terminal/login-challenges")
            {
                // Interlocked, as the listener may mint challenges on more than one thread.
                var id = $"chl_{Interlocked.Increment(ref _minted)}";
                return (200, $$"""{"challenge_id":"{{id}}","qr_payload":"obtafen://login/{{id}}","expires_at":{{ChallengeExpiresAt}}}""");
            }
            return (404, "no route");
        }

        public void Dispose() => _service.Dispose();
    }
}
