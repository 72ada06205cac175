namespace PmsCollector.Core.Vision;

/// <summary>
/// Finds a grey template in a grey screen (one byte a pixel, row after row) by normalised
/// cross-correlation, so a template still matches when the screen is a little brighter or darker
/// than when it was cropped. Scores run 0..1: 1 is the same picture, anti-correlation counts as 0.
/// </summary>
public static class GrayMatch
{
    // Pixel products a full-resolution search may cost (tens of milliseconds). A whole screen
    // against a toolbar crop costs billions, so such a search first runs on a coarser grid.
    private const long FullSearchBudget = 40_000_000;

    // A coarse template smaller than this carries too little picture to rank positions.
    private const int MinCoarseSide = 4;

    // Coarse positions refined at full resolution; more than one, because a template that sits
    // between coarse cells can rank a near miss first.
    private const int CoarseCandidates = 5;

    /// <summary>
    /// The best top-left position for the template lying wholly inside <paramref name="area"/>
    /// grown by <paramref name="slack"/> on every side (and inside the screen), or null when that
    /// room cannot hold the template or the best score is under <paramref name="minScore"/>.
    /// </summary>
    public static GrayHit? Within(byte[] screen, int screenW, int screenH,
                                  byte[] tmpl, int tmplW, int tmplH,
                                  PixelRect area, int slack, double minScore)
    {
        // The room of allowed top-left corners, last ones inclusive.
        int x0 = Math.Max(0, area.X - slack), y0 = Math.Max(0, area.Y - slack);
        int x1 = Math.Min(screenW, area.X + area.Width + slack) - tmplW;
        int y1 = Math.Min(screenH, area.Y + area.Height + slack) - tmplH;
        if (tmplW <= 0 || tmplH <= 0 || x1 < x0 || y1 < y0) return null;

        var t = new Template(tmpl, tmplW, tmplH);
        var cost = (long)(x1 - x0 + 1) * (y1 - y0 + 1) * tmplW * tmplH;
        var f = 1;
        // Halving the grid cuts the cost sixteen-fold per step (positions and template both shrink).
        while (cost / ((long)f * f * f * f) > FullSearchBudget
               && tmplW / (2 * f) >= MinCoarseSide && tmplH / (2 * f) >= MinCoarseSide)
            f *= 2;

        var best = f == 1
            ? Best(screen, screenW, t, x0, y0, x1, y1)
            : Coarse(screen, screenW, screenH, tmpl, t, f, x0, y0, x1, y1);
        return best is not null && best.Score >= minScore ? best : null;
    }

    /// <summary>
    /// Ranks positions on a grid shrunk by <paramref name="f"/>, then searches ±f full-resolution
    /// pixels around the best few coarse positions.
    /// </summary>
    private static GrayHit? Coarse(byte[] screen, int screenW, int screenH, byte[] tmpl, Template t,
                                   int f, int x0, int y0, int x1, int y1)
    {
        int sw = screenW / f, sh = screenH / f;
        var small = new Template(Shrink(tmpl, t.W, t.H, f), t.W / f, t.H / f);
        var shrunk = Shrink(screen, screenW, screenH, f);
        int cx0 = x0 / f, cy0 = y0 / f;
        int cx1 = Math.Min(x1 / f, sw - small.W), cy1 = Math.Min(y1 / f, sh - small.H);
        if (cx1 < cx0 || cy1 < cy0) return Best(screen, screenW, t, x0, y0, x1, y1);

        int cw = cx1 - cx0 + 1, ch = cy1 - cy0 + 1;
        var scores = new double[cw * ch];
        for (var y = 0; y < ch; y++)
            for (var x = 0; x < cw; x++)
                scores[y * cw + x] = small.Score(shrunk, sw, cx0 + x, cy0 + y);

        GrayHit? best = null;
        for (var k = 0; k < CoarseCandidates; k++)
        {
            var at = -1;
            for (var i = 0; i < scores.Length; i++)
                if (!double.IsNegativeInfinity(scores[i]) && (at < 0 || scores[i] > scores[at])) at = i;
            if (at < 0) break;
            int cx = at % cw, cy = at / cw;
            // Neighbours of a taken candidate are the same place seen again; refining covers them.
            for (var y = Math.Max(0, cy - 1); y <= Math.Min(ch - 1, cy + 1); y++)
                for (var x = Math.Max(0, cx - 1); x <= Math.Min(cw - 1, cx + 1); x++)
                    scores[y * cw + x] = double.NegativeInfinity;

            int fx = (cx0 + cx) * f, fy = (cy0 + cy) * f;
            var hit = Best(screen, screenW, t,
                Math.Max(x0, fx - f), Math.Max(y0, fy - f), Math.Min(x1, fx + f), Math.Min(y1, fy + f));
            if (hit is not null && (best is null || hit.Score > best.Score)) best = hit;
        }
        return best;
    }

    private static GrayHit? Best(byte[] screen, int screenW, Template t, int x0, int y0, int x1, int y1)
    {
        GrayHit? best = null;
        for (var y = y0; y <= y1; y++)
            for (var x = x0; x <= x1; x++)
            {
                var s = t.Score(screen, screenW, x, y);
                if (best is null || s > best.Score) best = new GrayHit(x, y, s);
            }
        return best;
    }

    /// <summary>Box-averages an image down by <paramref name="f"/> on each side, dropping ragged edges.</summary>
    private static byte[] Shrink(byte[] src, int w, int h, int f)
    {
        int sw = w / f, sh = h / f, n = f * f;
        var dst = new byte[sw * sh];
        for (var y = 0; y < sh; y++)
            for (var x = 0; x < sw; x++)
            {
                var sum = 0;
                for (var j = 0; j < f; j++)
                {
                    var row = (y * f + j) * w + x * f;
                    for (var i = 0; i < f; i++) sum += src[row + i];
                }
                dst[y * sw + x] = (byte)((sum + n / 2) / n);
            }
        return dst;
    }

    /// <summary>A template with its mean taken out, ready to correlate.</summary>
    private sealed class Template
    {
        public readonly int W, H;
        private readonly double[] _centred;
        private readonly double _mean, _energy;

        public Template(byte[] pixels, int w, int h)
        {
            W = w;
            H = h;
            var n = w * h;
            double sum = 0;
            for (var i = 0; i < n; i++) sum += pixels[i];
            _mean = sum / n;
            _centred = new double[n];
            for (var i = 0; i < n; i++)
            {
                _centred[i] = pixels[i] - _mean;
                _energy += _centred[i] * _centred[i];
            }
        }

        public double Score(byte[] screen, int screenW, int x, int y)
        {
            long sum = 0, sum2 = 0;
            double cross = 0;
            var k = 0;
            for (var j = 0; j < H; j++)
            {
                var row = (y + j) * screenW + x;
                for (var i = 0; i < W; i++)
                {
                    int v = screen[row + i];
                    sum += v;
                    sum2 += v * v;
                    cross += _centred[k++] * v;
                }
            }
            var n = W * H;
            var energy = sum2 - (double)sum * sum / n;
            // Correlation is undefined for a flat picture: a flat template matches a flat window
            // of the same shade, and nothing with texture matches a flat one.
            const double flat = 1e-6;
            if (_energy < flat || energy < flat)
                return _energy < flat && energy < flat ? 1 - Math.Abs(_mean - (double)sum / n) / 255 : 0;
            return Math.Max(0, Math.Min(1, cross / Math.Sqrt(_energy * energy)));
        }
    }
}
