namespace PmsCollector.Core.Vision;

/// <summary>
/// The arithmetic behind "has the screen changed" and "has it settled": a capture shrunk to a small
/// grey grid, and differences between two grids on a 0..1 scale (0 identical, 1 black against
/// white everywhere), which is the scale the stability thresholds are written in.
/// </summary>
public static class FrameData
{
    /// <summary>
    /// Shrinks a BGRA capture to a <paramref name="gridW"/> × <paramref name="gridH"/> grid, each
    /// cell the mean luma of the pixels it covers. Averaging rather than sampling keeps a caret
    /// blink or one-pixel jitter from moving a cell by more than its share.
    /// </summary>
    public static byte[] Downsample(ReadOnlySpan<byte> bgra, int width, int height, int stride,
                                    int gridW, int gridH)
    {
        var grid = new byte[gridW * gridH];
        var sums = new long[gridW];
        var counts = new int[gridW];
        for (var gy = 0; gy < gridH; gy++)
        {
            // A capture smaller than the grid still gives each cell at least one pixel.
            int y0 = gy * height / gridH, y1 = Math.Max(y0 + 1, (gy + 1) * height / gridH);
            Array.Clear(sums, 0, gridW);
            Array.Clear(counts, 0, gridW);
            for (var y = y0; y < y1; y++)
            {
                var row = bgra.Slice(y * stride);
                for (var gx = 0; gx < gridW; gx++)
                {
                    int x0 = gx * width / gridW, x1 = Math.Max(x0 + 1, (gx + 1) * width / gridW);
                    long sum = 0;
                    for (var x = x0; x < x1; x++)
                    {
                        var o = x * 4;
                        // The same integer luma weights as the full-size frames (0.299 R + 0.587 G + 0.114 B).
                        sum += (row[o + 2] * 299 + row[o + 1] * 587 + row[o] * 114) / 1000;
                    }
                    sums[gx] += sum;
                    counts[gx] += x1 - x0;
                }
            }
            for (var gx = 0; gx < gridW; gx++)
                grid[gy * gridW + gx] = (byte)(sums[gx] / counts[gx]);
        }
        return grid;
    }

    /// <summary>
    /// Mean absolute difference of two grids over the rows kept after dropping the top and bottom
    /// fractions (a clock or a status line there keeps changing on its own), divided by 255.
    /// </summary>
    public static double Diff(byte[] a, byte[] b, int w, int h, double topIgnoreFrac, double bottomIgnoreFrac) =>
        MaxTileDiff(a, b, w, h, 1, 1, topIgnoreFrac, bottomIgnoreFrac);

    /// <summary>
    /// The kept rows cut into <paramref name="tilesX"/> × <paramref name="tilesY"/> tiles, and the
    /// largest tile's mean difference on the same 0..1 scale: a change confined to one tile still
    /// shows at full strength instead of being averaged away over the screen.
    /// </summary>
    public static double MaxTileDiff(byte[] a, byte[] b, int w, int h, int tilesX, int tilesY,
                                     double topIgnoreFrac, double bottomIgnoreFrac)
    {
        if (a.Length != w * h || b.Length != w * h)
            throw new ArgumentException($"frames of {a.Length} and {b.Length} cells do not make a {w}x{h} grid");
        int top = (int)(h * topIgnoreFrac), bottom = h - (int)(h * bottomIgnoreFrac);
        // Nothing left to compare is no change.
        if (bottom <= top) return 0;

        var max = 0.0;
        for (var ty = 0; ty < tilesY; ty++)
        {
            int y0 = top + ty * (bottom - top) / tilesY, y1 = top + (ty + 1) * (bottom - top) / tilesY;
            for (var tx = 0; tx < tilesX; tx++)
            {
                int x0 = tx * w / tilesX, x1 = (tx + 1) * w / tilesX;
                // More tiles than cells leaves some tiles empty; they hold no change.
                if (y1 <= y0 || x1 <= x0) continue;
                long sum = 0;
                for (var y = y0; y < y1; y++)
                    for (var x = x0; x < x1; x++)
                        sum += Math.Abs(a[y * w + x] - b[y * w + x]);
                max = Math.Max(max, sum / (255.0 * (y1 - y0) * (x1 - x0)));
            }
        }
        return max;
    }
}
