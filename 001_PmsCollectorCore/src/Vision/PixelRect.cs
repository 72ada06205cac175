namespace PmsCollector.Core.Vision;

/// <summary>A rectangle of screen pixels: top-left corner and size.</summary>
public readonly record struct PixelRect(int X, int Y, int Width, int Height);
