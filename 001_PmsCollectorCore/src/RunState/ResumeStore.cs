using System.Text.Json;

namespace PmsCollector.Core.RunState;

/// <summary>
/// One JSON file per run in the collector's runs folder. Pure file IO, no MARG COM, no network.
/// </summary>
public sealed class ResumeStore
{
    private readonly string _dir;

    public ResumeStore(string? baseDir = null)
    {
        // Null falls back to the collector's runs folder; the folder is created here so Save never
        // fails on a missing directory.
        _dir = baseDir ?? CollectorPaths.Runs;
        Directory.CreateDirectory(_dir);
    }

    /// <summary>
    /// Keys are stripped to letters and digits and upper-cased, so "ab-12" and "AB12" share one
    /// file.
    /// </summary>
    private string PathFor(string key) => Path.Combine(_dir, Sanitize(key) + ".json");

    public ResumeState? Load(string key)
    {
        var path = PathFor(key);
        if (!File.Exists(path)) return null;
        var json = File.ReadAllText(path);
        var state = JsonSerializer.Deserialize<ResumeState>(json, JsonOpts);
        if (state is null) return null;
        // A session window already gone is dead state — discard it rather than hand back
        // keys the next request would bounce on.
        if (DateTimeOffset.TryParse(state.SessionExpiresAt, out var expiry) && expiry <= DateTimeOffset.UtcNow)
            return null;
        return state;
    }

    /// <summary>Writes the state to the run's file, replacing any earlier one.</summary>
    public void Save(ResumeState state)
    {
        var path = PathFor(state.ResumeKey);
        File.WriteAllText(path, JsonSerializer.Serialize(state, JsonOpts));
    }

    /// <summary>Removes the stored state for the key, if there is any.</summary>
    public void Delete(string key)
    {
        var path = PathFor(key);
        if (File.Exists(path)) File.Delete(path);
    }

    /// <summary>
    /// A key with no letters or digits maps to a file named just ".json", shared by all such keys.
    /// </summary>
    private static string Sanitize(string key) => new string(key.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

    // Web defaults: camelCase, case-insensitive.
    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };
}
