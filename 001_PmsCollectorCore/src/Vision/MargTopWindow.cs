namespace PmsCollector.Core.Vision;

/// <summary>
/// A top-level window of the Marg process: its class, title, screen bounds and
/// whether it is the main form.
/// </summary>
public sealed record MargTopWindow(
    string ClassName,
    string Title,
    PixelRect Rect,
    bool IsMain);
