namespace PmsCollector.Core.Recipes;

/// <summary>
/// Whether the ERP home toolbar is on screen closely enough for an automated click to land.
/// </summary>
public enum HomeReadiness
{
    /// <summary>The home toolbar is not on screen at all.</summary>
    NotOnScreen,

    /// <summary>On screen, but its text row pitch matches no known text size.</summary>
    UnknownSize,

    /// <summary>On screen, at a text size one of the render profiles knows.</summary>
    Ready
}
