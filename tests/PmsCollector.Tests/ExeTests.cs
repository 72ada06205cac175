using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Text.RegularExpressions;
using PmsCollector.Core;
using PmsCollector.Core.RunState;
using PmsCollector.Core.Upload;
using PmsCollector.Editions;
using PmsCollector.Flow;
using Xunit;

namespace PmsCollector.Tests;

/// <summary>How a launch starts: the mode it runs in, the breadcrumb log, and where the terminal surface's files land.</summary>
public class StartupExeTests
{
    private static string ModeOf(params string[] args) =>
        typeof(Startup).GetMethod("ModeOf", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, [args])!.ToString();

    [Fact]
    public void ModeOf_BackgroundOutranksUninstall_FlagsIgnoreCase_AndAnythingElseOpensAWindow()
    {
        Assert.Equal("Background", ModeOf("--uninstall", "--background"));
        Assert.Equal("Uninstall", ModeOf("--UNINSTALL"));
        Assert.Equal("Background", ModeOf("x", "--Background"));
        Assert.Equal("Window", ModeOf());
        Assert.Equal("Window", ModeOf("--uninstall-later", "C:\\books\\a.xls"));
    }

    /// <summary>A settings file that is not JSON: the updater launch ends in the crash report, not in a type initialiser.</summary>
    [Fact]
    public void GarbledSettings_EndABackgroundLaunchWithItsCrashReport()
    {
        // Pia.exe and what it loads, beside a garbled settings file, keeping its data in a folder of its own.
        var dir = Path.Combine(Path.GetTempPath(), "garbled-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory)
                         .Where(f => f.EndsWith(".dll") || Path.GetFileName(f).StartsWith("Pia.exe")))
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            File.WriteAllText(Path.Combine(dir, "collector.settings.json"), """{ "baseUrl": "http://127.0.0.1:5080/" "allowUncalibratedPacks": true }""");
            var start = new ProcessStartInfo(Path.Combine(dir, "Pia.exe"), "--background") { UseShellExecute = false };
            start.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(dir, "data");

            using var pia = Process.Start(start)!;
            Assert.True(pia.WaitForExit(60_000));

            var root = Path.Combine(dir, "data", "Obtafen", "Collector");
            Assert.Equal(1, pia.ExitCode);
            Assert.Contains("crash origin=background JsonException", File.ReadAllText(Path.Combine(root, "launch.log")));
            Assert.Contains("JsonException", File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(root, "diagnostics"), "crash-*.log"))));
        }
        finally { Directory.Delete(dir, recursive: true); }
    }

    [Fact]
    public void Breadcrumb_AppendsAStampedLine_AndTrimsToTheLast200OnlyOnceTheLogPasses64KiB()
    {
        var log = CollectorPaths.LaunchLog;
        // The same lock the product takes, so in-process breadcrumbs (the launcher's) wait for the restore.
        var gate = typeof(Startup).GetField("Lock", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        lock (gate)
        {
            var original = File.Exists(log) ? File.ReadAllBytes(log) : [];
            var tag = Guid.NewGuid().ToString("N");
            try
            {
                CollectorPaths.EnsureRoot();

                // 250 short lines are well under 64 KiB: nothing is dropped, however many lines.
                File.WriteAllLines(log, Enumerable.Range(0, 250).Select(i => $"small {tag} {i}"));
                Startup.Breadcrumb("probe-small " + tag);
                var small = File.ReadAllLines(log);
                Assert.Equal(251, small.Length);
                Assert.Equal($"small {tag} 0", small[0]);
                Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} probe-small " + tag + "$", small[250]);

                // 300 lines of ~300 bytes pass the ceiling: the write that crosses it keeps the trailing 200.
                var pad = new string('x', 290);
                File.WriteAllLines(log, Enumerable.Range(0, 300).Select(i => $"big {i} {tag} {pad}"));
                Startup.Breadcrumb("probe-big " + tag);
                var big = File.ReadAllLines(log);
                Assert.Equal(200, big.Length);
                Assert.Equal($"big 101 {tag} {pad}", big[0]);
                Assert.EndsWith("probe-big " + tag, big[199]);
            }
            finally
            {
                // Back as it was, keeping what other processes (a running collector) appended meanwhile.
                var foreign = File.ReadAllLines(log).Where(l => !l.Contains(tag)).Select(l => l + Environment.NewLine);
                File.WriteAllBytes(log, [.. original, .. System.Text.Encoding.UTF8.GetBytes(string.Concat(foreign))]);
            }
        }
    }

    [Fact]
    public void RelativePathFor_MapsTheResourceNameAfterTheFirstMarker_WithOnlyTheLastDotAsTheExtension()
    {
        Assert.Equal("index.html", EmbeddedUi.RelativePathFor("PmsCollector.Editions.terminal_ui.index.html"));
        Assert.Equal("assets/terminal.js", EmbeddedUi.RelativePathFor("x.terminal_ui.assets.terminal.js"));
        // The second occurrence of the marker is part of the path.
        Assert.Equal("a/terminal_ui/b.css", EmbeddedUi.RelativePathFor("x.terminal_ui.a.terminal_ui.b.css"));

        // Outside the folder (the match is ordinal, case and all), or with no extension: not written out.
        Assert.Null(EmbeddedUi.RelativePathFor("PmsCollector.recipes.marg.json"));
        Assert.Null(EmbeddedUi.RelativePathFor("x.Terminal_UI.index.html"));
        Assert.Null(EmbeddedUi.RelativePathFor("x.terminal_ui.LICENSE"));
    }
}

/// <summary>What survives between beats and restarts: the server's orders and the resume record.</summary>
public sealed class RunStateExeTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "exetests-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_dir)) Directory.Delete(_dir, recursive: true);
    }

    private static RunCommand Stop(string id) => new(id, RunCommandKinds.Stop, "2025-01-01T00:00:00Z", "u1");
    private static RunCommand Continue(string id) => new(id, RunCommandKinds.Continue, "2025-01-01T00:00:00Z", "u1");

    [Fact]
    public async Task Inbox_WakesTheWaiterWithAnyCommand_AcksItAtOnce_AndTheRestOfTheBatchFindsNobodyWaiting()
    {
        var inbox = new CommandInbox();
        var wait = inbox.WaitForAsync(CancellationToken.None);
        Assert.False(wait.IsCompleted);

        inbox.Offer([Continue("c1"), Stop("s1")]);

        Assert.Same(await Task.WhenAny(wait, Task.Delay(5000)), wait);
        Assert.Equal("c1", (await wait).Id);
        Assert.Equal(["c1"], inbox.DrainAcks());
        // The stop came after the waiter was used up, so it is held, not lost.
        Assert.True(inbox.TryTakeStop());
        Assert.Equal(["s1"], inbox.DrainAcks());
        Assert.Empty(inbox.DrainAcks());
    }

    [Fact]
    public async Task Inbox_HoldsAStopUntilTaken_OnceEver_AndAcksOtherCommandsWhereTheyStand()
    {
        var inbox = new CommandInbox();
        inbox.Offer(null);
        inbox.Offer([Stop("s1")]);
        inbox.Offer([Stop("s1")]);               // the same poll answered again
        inbox.Offer([Stop("s9")]);               // a second stop while one is held
        Assert.Equal(["s9"], inbox.DrainAcks());
        Assert.True(inbox.TryTakeStop());
        Assert.False(inbox.TryTakeStop());
        Assert.Equal(["s1"], inbox.DrainAcks());

        // Once taken and acked, the same id never stops anything again.
        inbox.Offer([Stop("s1")]);
        Assert.False(inbox.TryTakeStop());
        Assert.Empty(inbox.DrainAcks());

        // A held stop is handed to the next wait at once.
        inbox.Offer([Stop("s2")]);
        var wait = inbox.WaitForAsync(CancellationToken.None);
        Assert.True(wait.IsCompleted);
        Assert.Equal("s2", (await wait).Id);
        Assert.Equal(["s2"], inbox.DrainAcks());

        // A continue with nobody waiting is acknowledged where it stands and never delivered later.
        inbox.Offer([Continue("c1")]);
        Assert.Equal(["c1"], inbox.DrainAcks());
        using var cts = new CancellationTokenSource();
        Assert.False(inbox.WaitForAsync(cts.Token).IsCompleted);
        cts.Cancel();
    }

    [Fact]
    public async Task Inbox_ACancelledWaitIsNobodyWaiting_AndCancellingAReplacedWaitLeavesTheNewerOne()
    {
        var inbox = new CommandInbox();
        using var older = new CancellationTokenSource();
        using var newer = new CancellationTokenSource();
        var first = inbox.WaitForAsync(older.Token);
        var second = inbox.WaitForAsync(newer.Token);

        older.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => first);
        inbox.Offer([Continue("c1")]);
        Assert.Same(await Task.WhenAny(second, Task.Delay(5000)), second);
        Assert.Equal("c1", (await second).Id);

        // With its only waiter cancelled, a stop is held for the next look instead of vanishing.
        using var gone = new CancellationTokenSource();
        var third = inbox.WaitForAsync(gone.Token);
        gone.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => third);
        inbox.Offer([Stop("s1")]);
        Assert.True(inbox.TryTakeStop());
        Assert.Equal(["c1", "s1"], inbox.DrainAcks());
    }

    [Fact]
    public void ResumeStore_SavesOneFilePerNormalisedKey_LoadsItBack_AndDeletesIt()
    {
        var store = new ResumeStore(_dir);
        var future = DateTimeOffset.UtcNow.AddHours(1).ToString("o");
        store.Save(new ResumeState
        {
            ResumeKey = "ab-12", SessionToken = "tok", SessionExpiresAt = future, RunId = "run_1",
            ManifestSubmitted = true, UploadMode = "presign",
            UploadedFiles = new() { ["Sales.xlsx"] = true, ["Stock.xlsx"] = false },
        });

        Assert.Equal(["AB12.json"], Directory.GetFiles(_dir).Select(Path.GetFileName));
        var loaded = store.Load("AB12")!;
        Assert.Equal(("tok", future, "run_1", true, "presign"),
            (loaded.SessionToken, loaded.SessionExpiresAt, loaded.RunId, loaded.ManifestSubmitted, loaded.UploadMode));
        Assert.Equal(new Dictionary<string, bool> { ["Sales.xlsx"] = true, ["Stock.xlsx"] = false }, loaded.UploadedFiles);

        // A fresh store over the same folder (a restarted collector) sees it too.
        Assert.NotNull(new ResumeStore(_dir).Load("Ab 12"));

        store.Delete("a.b.1.2");
        Assert.Null(store.Load("ab-12"));
        store.Delete("ab-12");                   // nothing left to delete
    }

    [Fact]
    public void ResumeStore_DropsAStateWhoseSessionHasExpired_ButKeepsOneWithNoReadableExpiry()
    {
        var store = new ResumeStore(_dir);
        store.Save(new ResumeState { ResumeKey = "old", SessionToken = "t", SessionExpiresAt = "2000-01-01T00:00:00Z" });
        store.Save(new ResumeState { ResumeKey = "unset", SessionToken = "t" });
        store.Save(new ResumeState { ResumeKey = "odd", SessionToken = "t", SessionExpiresAt = "soon" });

        Assert.Null(store.Load("old"));
        Assert.Equal("t", store.Load("unset")!.SessionToken);
        Assert.Equal("t", store.Load("odd")!.SessionToken);
    }
}

/// <summary>Where a flow's evidence and progress go: the diagnostic sinks and the reporters.</summary>
public sealed class FlowOutputExeTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "exetests-" + Guid.NewGuid().ToString("N"));
    private string Run => Path.Combine(_root, "20250101_120000");

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, recursive: true);
    }

    private static readonly Regex Stamped = new(@"^\d\d:\d\d:\d\d\.\d{3} ");

    /// <summary>Captures a 3x2 bitmap of one colour and disposes it straight away, as the flow does.</summary>
    private static void Capture(IDiagnosticSink sink, string file, int shade)
    {
        using var bitmap = new Bitmap(3, 2);
        using (var g = Graphics.FromImage(bitmap)) g.Clear(Color.FromArgb(255, shade, 0, 0));
        sink.Capture(file, bitmap);
    }

    private int ShadeOf(string file)
    {
        using var bitmap = new Bitmap(Path.Combine(Run, file));
        return bitmap.GetPixel(1, 1).R;
    }

    private sealed class Recorder(bool throws = false) : IProgress<FlowUpdate>
    {
        public readonly List<FlowUpdate> Seen = [];
        public void Report(FlowUpdate value)
        {
            Seen.Add(value);
            if (throws) throw new InvalidOperationException("window gone");
        }
    }

    [Fact]
    public void FullTraceSink_WritesEachCaptureAtOnce_AndTheStampedLogAtFinishWhetherOrNotItFailed()
    {
        var sink = new FullTraceSink(Run, wantsStepTraces: false);
        sink.Log("opened marg");
        Capture(sink, "step1.png", 10);
        Assert.Equal(10, ShadeOf("step1.png"));
        Assert.False(File.Exists(Path.Combine(Run, "collector.log")));

        sink.Log("failed here");
        sink.MarkFailure();
        Capture(sink, "step2.png", 20);
        sink.Finish();

        Assert.Equal(["collector.log", "step1.png", "step2.png"],
            Directory.GetFiles(Run).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal));
        var lines = File.ReadAllLines(Path.Combine(Run, "collector.log"));
        Assert.Equal(["opened marg", "failed here"], lines.Select(l => Stamped.Replace(l, "")));
        Assert.All(lines, l => Assert.Matches(Stamped, l));
    }

    [Fact]
    public void RingBufferSink_OnSuccessWritesNothingAtAll()
    {
        var sink = new RingBufferSink(Run);
        sink.Log("all fine");
        Capture(sink, "step1.png", 10);
        sink.Finish();
        Assert.False(Directory.Exists(Run));
    }

    [Fact]
    public void RingBufferSink_OnFailureWritesTheNewest40Held_ThenLaterCapturesDirectly_AndTheWholeLogAtFinish()
    {
        var sink = new RingBufferSink(Run);
        sink.Log("before");
        for (var i = 1; i <= 41; i++) Capture(sink, $"s{i:00}.png", i);
        Capture(sink, "s41.png", 99);            // a reused name: the later capture wins
        Assert.False(Directory.Exists(Run));

        sink.MarkFailure();
        var written = Directory.GetFiles(Run).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal).ToList();
        // 42 captures were held against a bound of 40: the two oldest went.
        Assert.Equal(Enumerable.Range(3, 39).Select(i => $"s{i:00}.png"), written);
        Assert.Equal(3, ShadeOf("s03.png"));
        Assert.Equal(99, ShadeOf("s41.png"));

        // After the failure, a capture goes straight to disk.
        Capture(sink, "after.png", 50);
        Assert.Equal(50, ShadeOf("after.png"));

        sink.Log("after");
        sink.Finish();
        var lines = File.ReadAllLines(Path.Combine(Run, "collector.log"));
        Assert.Equal(["before", "after"], lines.Select(l => Stamped.Replace(l, "")));
    }

    [Fact]
    public void Reporters_ShowAndLogEveryPhase_VerboseAlsoShowsDetails_QuietOnlyLogsThem()
    {
        var verboseWindow = new Recorder();
        var verboseLog = new List<string>();
        IReporter verbose = new VerboseReporter(verboseWindow, verboseLog.Add);
        var quietWindow = new Recorder();
        var quietLog = new List<string>();
        IReporter quiet = new QuietReporter(quietWindow, quietLog.Add);

        foreach (var reporter in new[] { verbose, quiet })
        {
            reporter.Phase("login", "Log in to MARG");
            reporter.Detail("title: MARG ERP 9+");
        }

        Assert.Equal(["[login] Log in to MARG", "title: MARG ERP 9+"], verboseLog);
        Assert.Equal(["[login] Log in to MARG", "title: MARG ERP 9+"], quietLog);
        Assert.Equal([new FlowUpdate("login", "Log in to MARG"), new FlowUpdate("detail", "title: MARG ERP 9+")], verboseWindow.Seen);
        Assert.Equal([new FlowUpdate("login", "Log in to MARG")], quietWindow.Seen);

        // The log line is kept even when the window's handler throws.
        var kept = new List<string>();
        var failing = new VerboseReporter(new Recorder(throws: true), kept.Add);
        Assert.Throws<InvalidOperationException>(() => failing.Detail("x"));
        Assert.Equal(["x"], kept);
    }
}
