namespace PmsCollector.Core.Recipes;

/// <summary>
/// Whether the ERP home toolbar is on screen closely enough for an automated click to land.
/// </summary>
public enum HomeReadiness
{
    /// <summary>The home toolbar is not on screen at all.</summary>
    NotOnScreen,

    /// <summary>On screen, and its bounds could not be read to check the resolution.</summary>
    UnknownSize,

    /// <summary>On screen, at the resolution the recipe's coordinates were taken at.</summary>
    Ready
}
