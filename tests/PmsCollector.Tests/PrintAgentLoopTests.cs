using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using PmsCollector.Core.Print;
using Xunit;

namespace PmsCollector.Tests;

public class PrintAgentLoopTests
{
    /// <summary>
    /// Caps every wait, so a stalled loop fails the test instead of hanging the run.
    /// </summary>
    private static readonly TimeSpan Bound = TimeSpan.FromSeconds(10);

    private static async Task<T> Within<T>(Task<T> task)
    {
        // If the delay finishes first the assert fails. Awaiting the task then rethrows any
        // exception it ended with.
        Assert.Same(task, await Task.WhenAny(task, Task.Delay(Bound)));
        return await task;
    }

    private static string Token() =>
        $$"""{"token":"tok","expiresAt":{{DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeMilliseconds()}}}""";

    /// <summary>
    /// Three dollar signs let the JSON braces stand as written while {{{ }}} interpolates.
    /// </summary>
    private static string Printer(string id, string agentId, bool active) =>
        $$$"""{"id":"{{{id}}}","label":"Counter {{{id}}}","kind":"agent","payloads":["escpos"],"reach":{"agent":{"agentId":"{{{agentId}}}","winName":"EPSON {{{id}}}","mode":"raw"}},"isActive":{{{(active ? "true" : "false")}}}}""";

    /// <summary>
    /// The service with job_1 queued once on prn_1, this agent's one active printer; each claim and
    /// transition body is handed on.
    /// </summary>
    private static FakeService OneJobService(Action<string> claimed, Action<string> transitioned)
    {
        var claims = 0;
        return new FakeService((path, body) =>
        {
            switch (path)
            {
                case "/print/agent/token":
                    return (200, Token());
                case "/api/print/agent/heartbeat":
                    // prn_2 belongs to another agent and prn_3 is inactive, so only prn_1 may be
                    // claimed for. The first test checks that the claim body names prn_1 alone.
                    return (200, $$"""{"ok":true,"printers":[{{Printer("prn_1", "agt_me", true)}},{{Printer("prn_2", "agt_other", true)}},{{Printer("prn_3", "agt_me", false)}}]}""");
                case "/api/print/agent/claim":
                    // The job is handed out once; later rounds find the queue empty.
                    if (Interlocked.Increment(ref claims) > 1) return (200, """{"jobs":[]}""");
                    claimed(body);
                    // The relative payloadUrl must reach the payload route below.
                    return (200, $$"""{"jobs":[{"job":{"id":"job_1","printerId":"prn_1","docType":"receipt","payloadKind":"escpos"},"printer":{{Printer("prn_1", "agt_me", true)}},"payloadUrl":"api/print/agent/jobs/job_1/payload","leaseExpiresAt":1}]}""");
                case "/api/print/agent/jobs/job_1/payload":
                    return (200, "ESC@hello");
                case "/api/print/agent/jobs/job_1/transition":
                    transitioned(body);
                    return (200, """{"job":{"id":"job_1","state":"failed"}}""");
                default:
                    return (404, "no route");
            }
        });
    }

    [Fact]
    public async Task ClaimedJobIsDownloadedExecutedAndTransitionedWithTheOutcomesError()
    {
        // Continuations run asynchronously, so the awaiting test never resumes inline inside the
        // listener's handler.
        var transitioned = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        string? claimBody = null;
        using var service = OneJobService(body => claimBody = body, body => transitioned.TrySetResult(body));
        var executor = new RecordingExecutor(PrintOutcome.Failed("connect_failed", "The spooler is not there."));
        using var cts = new CancellationTokenSource(Bound);
        var run = new PrintAgentLoop(service.Client("agt_me"), executor, new Printers(null), "1.2.3",
            (_, _) => { }).RunAsync(cts.Token);

        var transition = JsonDocument.Parse(await Within(transitioned.Task)).RootElement;
        // Cancelling ends RunAsync with OperationCanceledException or a subclass such as
        // TaskCanceledException, which ThrowsAnyAsync accepts.
        cts.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);

        Assert.Equal(new[] { "prn_1" }, JsonDocument.Parse(claimBody!).RootElement.GetProperty("printerIds")
            .EnumerateArray().Select(e => e.GetString()).ToArray());
        Assert.Equal(("job_1", "ESC@hello"), executor.Executed.Single());
        Assert.Equal("failed", transition.GetProperty("to").GetString());
        Assert.Equal("connect_failed", transition.GetProperty("error").GetProperty("code").GetString());
        Assert.Equal("The spooler is not there.", transition.GetProperty("error").GetProperty("message").GetString());
    }

    /// <summary>Pausing while the spooler writes must not drop the report: the job would stay leased and print again.</summary>
    [Fact]
    public async Task LoopStoppedWhileTheExecutorRunsStillReportsTheOutcomeOnce()
    {
        var transitions = new ConcurrentQueue<string>();
        using var service = OneJobService(_ => { }, transitions.Enqueue);
        using var cts = new CancellationTokenSource(Bound);
        // The executor cancels the loop's token mid-job, before the outcome is reported.
        var executor = new RecordingExecutor(PrintOutcome.Sent, whileExecuting: cts.Cancel);

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            new PrintAgentLoop(service.Client("agt_me"), executor, new Printers(null), "1.2.3", (_, _) => { }).RunAsync(cts.Token));

        // Exactly one transition, carrying the executor's outcome.
        Assert.Equal("sent", JsonDocument.Parse(Assert.Single(transitions)).RootElement.GetProperty("to").GetString());
    }

    /// <summary>
    /// RAW kinds go to the spooler and PDF through pdfium; neither reaches a printer named
    /// "EPSON prn_1", so no byte is written and the job fails to connect. Any other kind is refused.
    /// </summary>
    [Theory]
    [InlineData("escpos", "connect_failed")]
    [InlineData("pdf", "connect_failed")]
    [InlineData("zpl", "dispatch_failed")]
    public async Task WindowsExecutorDispatchesByPayloadKind(string kind, string code)
    {
        // Web defaults read the camelCase names case-insensitively.
        var claimed = JsonSerializer.Deserialize<ClaimedFabricJob>(
            $$"""{"job":{"id":"job_1","docType":"receipt","payloadKind":"{{kind}}"},"printer":{{Printer("prn_1", "agt_me", true)}},"payloadUrl":"x","leaseExpiresAt":1}""",
            new JsonSerializerOptions(JsonSerializerDefaults.Web))!;

        var outcome = await new PmsCollector.Print.WindowsPrintExecutor().ExecuteAsync(claimed, [0x1B, 0x40], CancellationToken.None);

        Assert.Equal(("failed", code), (outcome.State, outcome.Code));
    }

    [Fact]
    public async Task FailedEnumerationStillHeartbeatsWithNoPrinters()
    {
        var heartbeat = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var service = new FakeService((path, body) =>
        {
            if (path == "/print/agent/token") return (200, Token());
            if (path != "/api/print/agent/heartbeat") return (404, "no route");
            heartbeat.TrySetResult(body);
            return (200, """{"ok":true,"printers":[]}""");
        });
        using var cts = new CancellationTokenSource(Bound);
        // Enumeration throws, yet the loop must still heartbeat, reporting zero printers.
        var run = new PrintAgentLoop(service.Client("agt_me"), new RecordingExecutor(PrintOutcome.Sent),
            new Printers(new InvalidOperationException("winspool.drv is missing")), "1.2.3", (_, _) => { })
            .RunAsync(cts.Token);

        var beat = JsonDocument.Parse(await Within(heartbeat.Task)).RootElement;
        cts.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);

        Assert.Equal("1.2.3", beat.GetProperty("version").GetString());
        Assert.Equal(0, beat.GetProperty("printers").GetArrayLength());
    }

    [Fact]
    public async Task UnauthorizedTokenMintEndsTheLoopAsRevoked()
    {
        // A 401 from the token mint must end the loop with PrintAgentRevokedException. Every other
        // route is 404.
        using var service = new FakeService((path, _) => path == "/print/agent/token"
            ? (401, """{"error":"This agent is unknown or has been disconnected"}""")
            : (404, "no route"));
        using var cts = new CancellationTokenSource(Bound);

        await Assert.ThrowsAsync<PrintAgentRevokedException>(() =>
            new PrintAgentLoop(service.Client("agt_me"), new RecordingExecutor(PrintOutcome.Sent),
                new Printers(null), "1.2.3", (_, _) => { }).RunAsync(cts.Token));
    }

    /// <summary>Records each job and answers <paramref name="outcome"/>, after <paramref name="whileExecuting"/> when given.</summary>
    private sealed class RecordingExecutor(PrintOutcome outcome, Action? whileExecuting = null) : IPrintExecutor
    {
        public ConcurrentQueue<(string, string)> Executed { get; } = new();

        public Task<PrintOutcome> ExecuteAsync(ClaimedFabricJob job, byte[] payload, CancellationToken ct)
        {
            // The payload is decoded as UTF-8 so tests compare it as text, e.g. "ESC@hello".
            Executed.Enqueue((job.Job.Id, Encoding.UTF8.GetString(payload)));
            whileExecuting?.Invoke();
            return Task.FromResult(outcome);
        }
    }

    /// <summary>One local printer, or the enumeration failing with the given exception.</summary>
    private sealed class Printers(Exception? failure) : IPrinterSource
    {
        /// <summary>
        /// Its window name matches the winName "EPSON prn_1" that the fake service gives the
        /// printer.
        /// </summary>
        public AgentReportedPrinter[] Enumerate() => failure is null
            ? [new AgentReportedPrinter("EPSON prn_1", "EPSON TM-T82", "USB001", true, "raw", "80mm")]
            : throw failure;
    }

    /// <summary>The print-agent API on a loopback HttpListener; answers each (path, body) from a function.</summary>
    private sealed class FakeService(Func<string, string, (int Status, string Body)> respond) : IDisposable
    {
        private readonly LoopbackService _service = new((request, body) => respond(request.Url!.AbsolutePath, Encoding.UTF8.GetString(body)));
        private readonly List<PrintAgentClient> _clients = [];

        public PrintAgentClient Client(string agentId)
        {
            var client = new PrintAgentClient(_service.BaseUrl);
            // The credential points at the same loopback base URL as the client.
            client.UseCredential(new AgentCredential(agentId, "sec", "loc", "ten", _service.BaseUrl));
            _clients.Add(client);
            return client;
        }

        public void Dispose()
        {
            // Clients are disposed before the listener they talk to.
            foreach (var client in _clients) client.Dispose();
            _service.Dispose();
        }
    }
}
