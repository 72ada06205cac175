namespace PmsCollector.Core.Recipes;

/// <summary>
/// A coordinate pack: named points and regions for one screen resolution and profile.
/// </summary>
public sealed class CoordinatePack
{
    /// <summary>"1600x900".</summary>
    public string Resolution { get; set; } = "";

    /// <summary>
    /// The named profile this pack belongs to.
    /// </summary>
    public string Profile { get; set; } = "standard";

    /// <summary>
    /// A pack counts as calibrated unless the JSON says otherwise.
    /// </summary>
    public bool Calibrated { get; set; } = true;

    public Dictionary<string, PackPoint> Points { get; set; } = new();

    public Dictionary<string, PackRegion> Regions { get; set; } = new();

    /// <summary>
    /// Expects "WIDTHxHEIGHT" with lowercase x, e.g. "1600x900" gives (1600, 900); any other form
    /// throws.
    /// </summary>
    public (int Width, int Height) ParseResolution()
    {
        var parts = Resolution.Split('x');
        return (int.Parse(parts[0]), int.Parse(parts[1]));
    }
}

public sealed class PackPoint
{
    public int X { get; set; }

    public int Y { get; set; }
}

/// <summary>
/// What a pack selector reads to reach a run.
/// </summary>
public sealed record PackDescriptor(string Resolution, int Width, int Height, bool Calibrated, string Profile);
