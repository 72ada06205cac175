using System.Collections.Generic;

namespace PmsCollector.Core.Recipes;

/// <summary>
/// The read side of <see cref="HomeScreenReadiness"/>: finds MARG's report-name list in a
/// greyscale capture and measures its row pitch inside a fixed band at the left of the screen.
/// </summary>
public static class HomeScreenProbe
{
    public const int BandLeft = 18;
    public const int BandRight = 200;
    public const int BandTop = 45;
    public const int BandBottom = 260;

    private const int InkLuma = 110;   // report names are dark text on a light panel
    private const int MinInkPixels = 3;
    private const int MinRowHeight = 6;
    private const int MaxRowHeight = 20;
    private const int MinGap = 8;
    private const int MaxGap = 40;
    private const int MinRows = 5;     // a real list screen has names scattered across the band
    private const int MinGaps = 4;

    /// <summary>
    /// Measures <paramref name="luma"/>, a row-major 8-bit greyscale plane of
    /// <paramref name="width"/> x <paramref name="height"/>.
    ///
    /// The row pitch is the MEDIAN of the gaps between neighbouring text rows that fall within
    /// <see cref="MinGap"/>..<see cref="MaxGap"/>.
    /// </summary>
    public static RenderMetric Measure(byte[] luma, int width, int height)
    {
        // The size is checked first, so that reading the fixed band below can never index past the
        // plane.
        if (width < BandRight || height < BandBottom)
            return RenderMetric.Unmeasurable(0,
                $"the screen is {width}x{height}, too small to contain MARG's report list");
        // A plane shorter than width*height would cause out-of-range reads in TextRows, so the
        // measurement stops here.
        if (luma.Length < width * height)
            return RenderMetric.Unmeasurable(0,
                $"the capture is {luma.Length} bytes, short of the {width * height} its size claims");

        var rows = TextRows(luma, width);
        if (rows.Count < MinRows)
            return RenderMetric.Unmeasurable(rows.Count,
                $"only {rows.Count} lines of text were found down the left of the screen " +
                $"(at least {MinRows} are needed)");

        var pitches = new List<double>();
        for (int i = 1; i < rows.Count; i++)
        {
            // Gaps are measured between row centres, so a row that is a pixel taller or shorter
            // shifts its centre by only half a pixel.
            var gap = rows[i].Center - rows[i - 1].Center;
            if (gap >= MinGap && gap <= MaxGap)
                pitches.Add(gap);
        }

        if (pitches.Count < MinGaps)
            return RenderMetric.Unmeasurable(rows.Count,
                $"the {rows.Count} lines found are not evenly spaced enough to measure a row height");

        pitches.Sort();
        // For an even count the two middle gaps are averaged; gaps of 14, 15, 16 and 30 give a
        // pitch of 15.5, and the single outlier does not move it.
        var pitch = pitches.Count % 2 == 1
            ? pitches[pitches.Count / 2]
            : (pitches[pitches.Count / 2 - 1] + pitches[pitches.Count / 2]) / 2.0;
        if (pitch is < RenderProfileRegistry.MinSanePitch or > RenderProfileRegistry.MaxSanePitch)
            return RenderMetric.Unmeasurable(rows.Count,
                $"the measured row height ({pitch:0.00}px) is not a plausible line of text");

        return new RenderMetric(pitch, rows.Count, null);
    }

    /// <summary>
    /// Row bands of dark scanlines inside the band; a scanline counts as text when it has more than
    /// <see cref="MinInkPixels"/> ink pixels. The band is half-open (top inclusive, bottom exclusive).
    /// </summary>
    static List<TextRow> TextRows(byte[] luma, int width)
    {
        var rows = new List<TextRow>();
        int runTop = -1;

        for (int y = BandTop; y < BandBottom; y++)
        {
            var ink = 0;
            var offset = y * width;
            // Counting stops once a scanline already has MinInkPixels+1 ink pixels, since the
            // scanline only needs to be judged as text or not.
            for (var x = BandLeft; x < BandRight && ink <= MinInkPixels; x++)
                if (luma[offset + x] < InkLuma)
                    ink++;

            var textRow = ink > MinInkPixels;

            if (textRow && runTop < 0)
                runTop = y;

            if (!textRow && runTop >= 0)
            {
                AddRow(rows, runTop, y - 1);
                runTop = -1;
            }
        }

        // A text run still open at the bottom of the band is closed at the band's last scanline,
        // so a row touching the bottom edge is not lost.
        if (runTop >= 0)
            AddRow(rows, runTop, BandBottom - 1);

        return rows;
    }

    static void AddRow(List<TextRow> rows, int top, int bottom)
    {
        var height = bottom - top + 1;
        // Runs outside 6 to 20 pixels tall are discarded as noise or as merged blocks, and they
        // never contribute gaps.
        if (height >= MinRowHeight && height <= MaxRowHeight)
            rows.Add(new TextRow(top, bottom));
    }

    readonly record struct TextRow(int Top, int Bottom)
    {
        public double Center => (Top + Bottom) / 2.0;
    }
}
