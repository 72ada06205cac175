using System.Text.Json;
using System.Text.Json.Serialization;

namespace PmsCollector.Core;

/// <summary>
/// The collector's settings: <c>collector.settings.json</c> beside the exe (camelCase), or the
/// defaults below when there is no such file.
/// </summary>
public sealed class CollectorSettings
{
    private const string FileName = "collector.settings.json";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>The recipe corpus a dev build reads from disk, beside the exe.</summary>
    public static string RecipesDirectory => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "recipes");

    /// <summary>The file the values came from, or "defaults"; written to the launch breadcrumb.</summary>
    [JsonIgnore] public string Source { get; private set; } = "defaults";

    /// <summary>Root of the ingest API (PmsClient, PairingClient).</summary>
    public string BaseUrl { get; init; } = "http://127.0.0.1:5080/";

    /// <summary>Root the updater reads latest.json and releases/ from.</summary>
    public string MigrateBaseUrl { get; init; } = "http://127.0.0.1:5080/";

    /// <summary>Root of the print agent and terminal sign-in calls.</summary>
    public string PlatformBaseUrl { get; init; } = "http://127.0.0.1:5080/";

    public bool AllowUncalibratedPacks { get; init; }

    /// <summary>How long one burst of exports may hold this PC.</summary>
    public long BurstBudgetMs { get; init; } = 720000L;

    /// <summary>Recipes this PC runs unvalidated, marked as such in what it sends.</summary>
    public IReadOnlyList<string>? TrialRecipes { get; init; }

    /// <summary>The terminal page's folder, relative to the exe unless absolute.</summary>
    public string TerminalUiDirectory { get; init; } = "terminal_ui";

    [JsonIgnore] public string BaseHost => new Uri(BaseUrl).Host;

    [JsonIgnore]
    public string ResolvedTerminalUiDirectory =>
        Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, TerminalUiDirectory));

    /// <summary>Reads the settings file; a missing one gives the defaults.</summary>
    public static CollectorSettings Load()
    {
        var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FileName);
        if (!File.Exists(path)) return new CollectorSettings();
        var settings = JsonSerializer.Deserialize<CollectorSettings>(File.ReadAllText(path), Json) ?? new CollectorSettings();
        settings.Source = path;
        return settings;
    }
}
