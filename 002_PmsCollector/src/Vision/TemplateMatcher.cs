using PmsCollector.Core.Vision;

namespace PmsCollector.Vision;

/// <summary>
/// Finds an anchor crop on a screen capture: both bitmaps go through <see cref="Luma"/> to grey and
/// Core's <see cref="GrayMatch"/> does the search. Positions are the template's top-left pixel in
/// the capture's own coordinates.
/// </summary>
internal static class TemplateMatcher
{
    /// <summary>
    /// The best match whose top-left lies within ±<paramref name="searchX"/>, ±<paramref name="searchY"/>
    /// of <paramref name="expected"/>, or null when none scores <paramref name="minScore"/>.
    /// </summary>
    internal static TemplateMatch? FindNear(Bitmap screen, Bitmap tmpl, Point expected, int searchX, int searchY,
                                            double minScore = 0.75)
    {
        // GrayMatch keeps the whole template inside the area, so the area is the template's own
        // rectangle widened by the search band on each axis (the two bands can differ, one slack cannot).
        var area = new PixelRect(expected.X - searchX, expected.Y - searchY,
                                 tmpl.Width + 2 * searchX, tmpl.Height + 2 * searchY);
        return Search(screen, tmpl, area, minScore);
    }

    /// <summary>The best match anywhere on the screen, or null below <paramref name="minScore"/>.</summary>
    internal static TemplateMatch? FindBest(Bitmap screen, Bitmap tmpl, double minScore)
        => Search(screen, tmpl, new PixelRect(0, 0, screen.Width, screen.Height), minScore);

    /// <summary>
    /// The match with its top-left exactly at <paramref name="at"/>, or null when what is there
    /// scores under <paramref name="minScore"/>.
    /// </summary>
    internal static TemplateMatch? FindAt(Bitmap screen, Bitmap tmpl, Point at, double minScore)
        => Search(screen, tmpl, new PixelRect(at.X, at.Y, tmpl.Width, tmpl.Height), minScore);

    private static TemplateMatch? Search(Bitmap screen, Bitmap tmpl, PixelRect area, double minScore)
    {
        var s = Luma.FromBitmap(screen);
        var t = Luma.FromBitmap(tmpl);
        var hit = GrayMatch.Within(s.Pixels, s.Width, s.Height, t.Pixels, t.Width, t.Height, area, 0, minScore);
        return hit is null ? null : new TemplateMatch(hit.X, hit.Y, hit.Score);
    }
}
