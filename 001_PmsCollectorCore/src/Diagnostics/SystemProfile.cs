/*
 * Models a snapshot of the running PC for a support bundle: DisplayProfile describes one monitor,
 * and SystemProfile holds OS, runtime, hardware, locale and display facts. Collect fills the
 * record from runtime APIs, adding the display list, startup time and render profile that the
 * caller passes in. ToJson writes it as indented JSON, while Headline and ShortOs are computed
 * views marked JsonIgnore for reading the profile back to someone.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PmsCollector.Core.Diagnostics;

/// <summary>
/// One monitor: its pixel size, its effective DPI and whether it is the primary one.
/// </summary>
public sealed record DisplayProfile
{
    public required int Width { get; init; }
    public required int Height { get; init; }
    public required int Dpi { get; init; }
    public required bool Primary { get; init; }

    public override string ToString() =>
        $"{Width}×{Height}{(Dpi == 96 ? "" : $" @{Dpi}dpi")}{(Primary ? " (primary)" : "")}";
}

/// <summary>
/// The PC's own configuration, for the support bundle.
/// </summary>
public sealed record SystemProfile
{
    public required string CollectorVersion { get; init; }
    public required string Edition { get; init; }
    public required string MachineName { get; init; }
    public required string OsDescription { get; init; }
    public required string OsArchitecture { get; init; }
    public required string RuntimeVersion { get; init; }
    public required int ProcessorCount { get; init; }
    /// <summary>
    /// Collect takes this from the GC's TotalAvailableMemoryBytes, which is the memory available to
    /// the GC and can be lower than installed RAM.
    /// </summary>
    public required long TotalMemoryBytes { get; init; }
    public required string TimeZone { get; init; }
    public required string Locale { get; init; }
    public required IReadOnlyList<DisplayProfile> Displays { get; init; }
    public string? RenderProfile { get; init; }
    public required long HostStartupMs { get; init; }

    /// <summary>One line for an operator to read back on a call: <c>OFFICE-PC · 2560×1440 · Windows 10</c>.</summary>
    [JsonIgnore]
    public string Headline
    {
        get
        {
            // This falls back to the first display when none is marked primary, and an empty list
            // gives "no display".
            var primary = Displays.FirstOrDefault(d => d.Primary) ?? Displays.FirstOrDefault();
            var screen = primary is null ? "no display" : primary.ToString();
            return $"{MachineName} · {screen} · {ShortOs}";
        }
    }

    [JsonIgnore]
    public string ShortOs
    {
        get
        {
            // Descriptions that don't mention Windows are passed through unchanged.
            if (!OsDescription.Contains("Windows", StringComparison.OrdinalIgnoreCase))
            {
                return OsDescription;
            }
            // .NET reports 11 as 10.x; the build number tells them apart.
            var segments = (OsDescription.Split(' ').LastOrDefault() ?? "").Split('.');
            var build = segments.Length >= 3 && int.TryParse(segments[2], out var b) ? b : 0;
            // Server builds are checked first because the thresholds alone would label 20348 as
            // Windows 10 and 25398 as Windows 11.
            if (ServerOnlyBuilds.TryGetValue(build, out var server))
            {
                return server;
            }
            return build switch { > 0 and < 22000 => "Windows 10", >= 22000 => "Windows 11", _ => "Windows" };
        }
    }

    private static readonly Dictionary<int, string> ServerOnlyBuilds = new()
    {
        [20348] = "Windows Server 2022",
        [25398] = "Windows Server 23H2",
    };

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    /// <summary>Snapshot the running machine; the display list comes from the host.</summary>
    public static SystemProfile Collect(string edition, IReadOnlyList<DisplayProfile> displays,
        long hostStartupMs, string? renderProfile = null) =>
        new()
        {
            CollectorVersion = BuildInfo.Version,
            Edition = edition,
            MachineName = SafeMachineName(),
            OsDescription = RuntimeInformation.OSDescription,
            OsArchitecture = RuntimeInformation.OSArchitecture.ToString(),
            RuntimeVersion = RuntimeInformation.FrameworkDescription,
            ProcessorCount = Environment.ProcessorCount,
            TotalMemoryBytes = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes,
            TimeZone = TimeZoneInfo.Local.Id,
            Locale = CultureInfo.CurrentCulture.Name,
            Displays = displays,
            RenderProfile = renderProfile,
            HostStartupMs = hostStartupMs,
        };

    private static string SafeMachineName()
    {
        // A "unknown-pc" placeholder replaces the name when reading it throws
        // InvalidOperationException, so Collect still completes.
        try { return Environment.MachineName; }
        catch (InvalidOperationException) { return "unknown-pc"; }
    }

    /// <summary>
    /// The web defaults give camelCase property names in the output of ToJson.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };
}
