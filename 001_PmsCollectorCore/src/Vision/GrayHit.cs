namespace PmsCollector.Core.Vision;

/// <summary>Where a template matched in a grey screen (its top-left pixel) and how well, 0..1.</summary>
public sealed record GrayHit(int X, int Y, double Score);
