/*
 * Holds one template-match result: an X, Y position and its score.
 */
using PmsCollector.Core.Vision;
using PmsCollector.Interop;

namespace PmsCollector.Vision;

public sealed record TemplateMatch(int X, int Y, double Score);
