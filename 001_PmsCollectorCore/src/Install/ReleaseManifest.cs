using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

namespace PmsCollector.Core.Install;

/// <summary>
/// The service's latest.json: which build is newest, and the size and hash its download must
/// have. Parsing refuses anything the updater could not act on safely.
/// </summary>
public sealed record ReleaseManifest(string Version, string Sha256, long Bytes)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static bool TryParse(string json, [NotNullWhen(true)] out ReleaseManifest? manifest, out string reason)
    {
        manifest = null;
        ReleaseManifest? parsed;
        try { parsed = JsonSerializer.Deserialize<ReleaseManifest>(json, Json); }
        catch (JsonException ex) { reason = "manifest is not valid JSON: " + ex.Message; return false; }

        if (parsed is null || string.IsNullOrWhiteSpace(parsed.Version)) { reason = "manifest names no version"; return false; }
        // The hash is compared as lowercase hex, so anything else could never match.
        if (parsed.Sha256 is null || parsed.Sha256.Length != 64 || !parsed.Sha256.All(Uri.IsHexDigit))
        {
            reason = "manifest sha256 is not 64 hex characters";
            return false;
        }
        if (parsed.Bytes <= 0) { reason = "manifest bytes must be positive"; return false; }

        manifest = parsed with { Sha256 = parsed.Sha256.ToLowerInvariant() };
        reason = "";
        return true;
    }

    /// <summary>
    /// The version becomes a folder of the release URL, so it may not climb or split the path.
    /// Build metadata (<c>+</c>) is allowed.
    /// </summary>
    public static bool IsSafeVersionSegment(string? version) =>
        !string.IsNullOrEmpty(version) && version != "." && version != ".."
        && !version!.Any(c => c == '/' || c == '\\' || char.IsWhiteSpace(c));
}
