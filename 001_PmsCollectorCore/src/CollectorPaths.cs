namespace PmsCollector.Core;

/// <summary>
/// Where the collector keeps its own state on this PC: one per-user folder, so nothing needs
/// administrator rights and an uninstall removes it whole.
/// </summary>
public static class CollectorPaths
{
    /// <summary>Holds print-agent.json, the Excel lease journal and the folders below.</summary>
    public static string Root { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Obtafen", "Collector");

    /// <summary>Resume records of unfinished runs.</summary>
    public static string Runs => Path.Combine(Root, "runs");

    /// <summary>Crash reports and each run's trace folder.</summary>
    public static string Diagnostics => Path.Combine(Root, "diagnostics");

    /// <summary>The breadcrumb file every launch appends to.</summary>
    public static string LaunchLog => Path.Combine(Root, "launch.log");

    /// <summary>Where the field edition writes out its embedded terminal page.</summary>
    public static string TerminalUi => Path.Combine(Root, "terminal_ui");

    public static void EnsureRoot() => Directory.CreateDirectory(Root);
}
