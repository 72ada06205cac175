using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using PmsCollector.Core;
using PmsCollector.Core.Diagnostics;
using PmsCollector.Install;
using PmsCollector.Interop;
using PmsCollector.Ui;

namespace PmsCollector.Editions;

/// <summary>
/// One start path for all three ways this program is launched: a window, the background updater, and uninstalling.
/// </summary>
/// <remarks>
/// The host is profiled and a breadcrumb written before anything else, and every unhandled failure ends in a crash report.
/// </remarks>
internal static class Startup
{
    /// <summary>What a launch is for.</summary>
    private enum Mode { Window, Background, Uninstall }

    /// <summary>
    /// Background takes precedence over Uninstall when both flags are passed; any other argument
    /// launches a window.
    /// </summary>
    private static Mode ModeOf(string[] args)
    {
        if (args.Contains("--background", StringComparer.OrdinalIgnoreCase)) return Mode.Background;
        if (args.Contains("--uninstall", StringComparer.OrdinalIgnoreCase)) return Mode.Uninstall;
        return Mode.Window;
    }

    /// <summary>
    /// Serialises breadcrumb writes from the UI thread and background failure handlers.
    /// </summary>
    private static readonly object Lock = new();
    /// <summary>
    /// Set to 1 by the first failure reported; never reset, so one report per process.
    /// </summary>
    private static int _reported;
    internal static SystemProfile? Profile { get; private set; }

    /// <summary>Where the last failure's report landed.</summary>
    internal static string? CrashReportPath { get; private set; }

    /// <summary>
    /// <paramref name="shell"/> builds the main form once settings are loaded.
    /// </summary>
    internal static int Run(string[] args, Func<Form> shell)
    {
        // Profiled before anything else so the first breadcrumb and any crash report carry it.
        Profile = CollectProfile();
        var mode = ModeOf(args);
        Breadcrumb($"start pid={Environment.ProcessId} v{Profile.CollectorVersion} " +
                   $"edition={Profile.Edition} env={ObtafenEnvironment.Current.Name} mode={mode} " +
                   $"host={Profile.HostStartupMs}ms " +
                   $"screen={Profile.Displays.FirstOrDefault()?.ToString() ?? "none"}");

        var windowed = mode == Mode.Window;
        // Routes UI-thread exceptions to ThreadException rather than the default dialog.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => Fail(e.Exception, "ui-thread", showWindow: windowed);
        // A thrown non-Exception object is wrapped so the report still has a type and message.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Fail(e.ExceptionObject as Exception ?? new Exception(e.ExceptionObject?.ToString()), "background", showWindow: windowed);

        // A late fire-and-forget task must never take the window down.
        TaskScheduler.UnobservedTaskException += (_, e) => e.SetObserved();

        try
        {
            switch (mode)
            {
                // The background and uninstall paths skip forwarding and open no window; their
                // failures are reported without one.
                case Mode.Background:
                    return UpdateAgent.Run(CollectorSettings.Load());

                case Mode.Uninstall:
                    return Uninstaller.Run();

                default:
                    // A launch handed to an already running instance ends here with 0 and builds
                    // no window.
                    if (Launcher.TryForward(args))
                    {
                        Breadcrumb("exit forwarded");
                        return 0;
                    }
                    var settings = CollectorSettings.Load();
                    Breadcrumb($"settings source={settings.Source} pms={settings.BaseHost}");
                    // A left-behind placeholder is put back before the window opens.
                    ExcelGate.RestoreLeftover(Breadcrumb);
                    var form = shell();
                    Breadcrumb("shell-constructed");
                    Application.Run(form);
                    Breadcrumb("exit ok");
                    return 0;
            }
        }
        catch (Exception ex)
        {
            // A window launch labels its failure "startup"; other modes use their lower-cased
            // name.
            Fail(ex, mode == Mode.Window ? "startup" : mode.ToString().ToLowerInvariant(), showWindow: windowed);
            return 1;
        }
    }

    /// <summary>
    /// The host's profile, with its displays. A display enumeration that fails is recorded rather than fatal.
    /// </summary>
    private static SystemProfile CollectProfile()
    {
        // Left empty when enumeration fails, so the profile records no displays rather than
        // aborting startup.
        List<DisplayProfile> displays;
        try
        {
            displays = Screen.AllScreens
                .Select(s => new DisplayProfile { Width = s.Bounds.Width, Height = s.Bounds.Height, Dpi = DpiFor(s), Primary = s.Primary })
                .ToList();
            // The primary entry's size is replaced with the capture module's own measurement of
            // the primary screen.
            var (width, height) = ScreenCapture.PrimaryScreenSize();
            var primary = displays.FindIndex(d => d.Primary);
            if (primary >= 0)
                displays[primary] = displays[primary] with { Width = width, Height = height };
            else
                displays.Insert(0, new DisplayProfile { Width = width, Height = height, Dpi = 96, Primary = true });
        }
        catch (Exception ex)
        {
            Breadcrumb($"display-enumeration-failed {ex.GetType().Name}: {ex.Message}");
            displays = new List<DisplayProfile>();
        }
        return SystemProfile.Collect(Edition.Current.ToString(), displays, HostStartupMs(), null);
    }

    /// <summary>
    /// Reads the desktop's DPI rather than the given screen's, so every display reports the same
    /// value.
    /// </summary>
    private static int DpiFor(Screen screen)
    {
        try
        {
            using var graphics = Graphics.FromHwnd(IntPtr.Zero);
            return (int)Math.Round(graphics.DpiX);
        }
        catch (Exception) { return 96; }
    }

    /// <summary>Whole milliseconds since this process started.</summary>
    private static long HostStartupMs()
    {
        try
        {
            using var self = Process.GetCurrentProcess();
            // Example: started 1.5 s ago gives 1500; zero or over ten minutes reads as 0.
            var ms = (DateTime.Now - self.StartTime).TotalMilliseconds;
            return ms > 0 && ms < 600_000 ? (long)ms : 0;   // a sane process, not a clock that moved
        }
        catch (Exception) { return 0; }
    }

    /// <summary>Append one timestamped line to <see cref="CollectorPaths.LaunchLog"/>, trimming it after writing.</summary>
    internal static void Breadcrumb(string line)
    {
        try
        {
            lock (Lock)
            {
                // The root directory is ensured on every write, since a breadcrumb can come before
                // anything else has made it.
                CollectorPaths.EnsureRoot();
                File.AppendAllText(CollectorPaths.LaunchLog, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {line}{Environment.NewLine}");
                Trim(CollectorPaths.LaunchLog);
            }
        }
        catch (Exception)
        {
            // Diagnostics that throw would mask the startup failure being diagnosed.
        }
    }

    /// <summary>
    /// Rewrite <paramref name="path"/> keeping only the trailing 200 lines, and only once the file has outgrown 64 KiB.
    /// </summary>
    private static void Trim(string path)
    {
        var info = new FileInfo(path);
        // Below 64 KiB nothing is trimmed, so the log can hold far more than 200 lines.
        if (info.Length < 65_536) return;                                // small enough to ignore
        // The whole file is read line by line to keep the last 200; the lock in Breadcrumb keeps
        // writers out meanwhile.
        var lines = File.ReadLines(path).TakeLast(200).ToList();
        File.WriteAllLines(path, lines);
    }

    /// <summary>
    /// Reached from the UI thread, other threads, and the startup catch, possibly concurrently.
    /// </summary>
    private static void Fail(Exception ex, string origin, bool showWindow = true)
    {
        // One report even when a failure arrives on two paths — a second identical modal is worse than none.
        if (System.Threading.Interlocked.Exchange(ref _reported, 1) == 1) return;

        Breadcrumb($"crash origin={origin} {ex.GetType().Name}: {ex.Message}");
        var report = WriteReport(ex, origin);
        CrashReportPath = report;
        // Without a window the report file and the breadcrumb are the only trace.
        if (!showWindow) return;
        try
        {
            CrashForm.Show(ex, report);
        }
        catch (Exception) { /* diagnostics must never throw; the report file is the fallback */ }
    }

    private static string? WriteReport(Exception ex, string origin)
    {
        try
        {
            Directory.CreateDirectory(CollectorPaths.Diagnostics);
            // Named to the second, so two reports in one second would overwrite; the single-report
            // guard prevents that within a process.
            var dest = Path.Combine(CollectorPaths.Diagnostics, $"crash-{DateTime.Now:yyyyMMdd_HHmmss}.log");

            var b = new StringBuilder()
                .AppendLine("Obtafen collector crash report")
                .AppendLine($"when     {DateTime.Now:yyyy-MM-dd HH:mm:ss zzz}")
                .AppendLine($"origin   {origin}")
                .AppendLine()
                .AppendLine("── machine ──────────────────────────────────────────")
                .AppendLine(Profile?.ToJson() ?? "(profile not collected)")
                .AppendLine()
                .AppendLine("── failure ──────────────────────────────────────────");

            // Walks the inner exceptions outermost first, each with its own stack.
            for (Exception? e = ex; e != null; e = e.InnerException)
            {
                b.AppendLine($"{e.GetType().FullName}: {e.Message}");
                b.AppendLine(e.StackTrace ?? "(no stack)");
                if (e.InnerException != null) b.AppendLine("caused by ->");
            }

            File.WriteAllText(dest, b.ToString());
            return dest;
        }
        catch (Exception)
        {
            // Null when the report cannot be written; CrashReportPath is then null too.
            return null;
        }
    }
}
