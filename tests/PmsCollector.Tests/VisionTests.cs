using PmsCollector.Core.Vision;
using Xunit;

namespace PmsCollector.Tests;

public class VisionTests
{
    /// <summary>A made-up screen: seeded noise, so every patch of it is distinct.</summary>
    private static byte[] Noise(int w, int h, int seed)
    {
        var pixels = new byte[w * h];
        new Random(seed).NextBytes(pixels);
        return pixels;
    }

    /// <summary>A made-up desktop: flat panels and buttons of different greys, like a form.</summary>
    private static byte[] Panels(int w, int h, int seed)
    {
        var rnd = new Random(seed);
        var pixels = new byte[w * h];
        for (var k = 0; k < 400; k++)
        {
            int x0 = rnd.Next(w), y0 = rnd.Next(h), pw = rnd.Next(8, 160), ph = rnd.Next(6, 60);
            var shade = (byte)rnd.Next(256);
            for (var y = y0; y < Math.Min(h, y0 + ph); y++)
                for (var x = x0; x < Math.Min(w, x0 + pw); x++)
                    pixels[y * w + x] = shade;
        }
        return pixels;
    }

    private static byte[] Crop(byte[] src, int srcW, int x0, int y0, int w, int h)
    {
        var crop = new byte[w * h];
        for (var y = 0; y < h; y++)
            Array.Copy(src, (y0 + y) * srcW + x0, crop, y * w, w);
        return crop;
    }

    [Fact]
    public void Within_FindsATemplateCutFromTheScreen()
    {
        var screen = Noise(200, 150, 1);
        var tmpl = Crop(screen, 200, 77, 41, 24, 14);

        var hit = GrayMatch.Within(screen, 200, 150, tmpl, 24, 14, new PixelRect(0, 0, 200, 150), 0, 0.75);

        Assert.NotNull(hit);
        Assert.Equal((77, 41), (hit!.X, hit.Y));
        Assert.True(hit.Score > 0.999);
    }

    [Fact]
    public void Within_MatchesThroughABrightnessShift()
    {
        var screen = Noise(120, 90, 2);
        var tmpl = Crop(screen, 120, 30, 50, 20, 12);
        var brighter = screen.Select(p => (byte)(p / 2 + 60)).ToArray();

        var hit = GrayMatch.Within(brighter, 120, 90, tmpl, 20, 12, new PixelRect(0, 0, 120, 90), 0, 0.75);

        Assert.Equal((30, 50), (hit!.X, hit.Y));
    }

    [Fact]
    public void Within_AnswersNull_WhenNothingScoresMinScore()
    {
        var screen = Noise(120, 90, 3);
        var elsewhere = Noise(20, 12, 4);

        Assert.Null(GrayMatch.Within(screen, 120, 90, elsewhere, 20, 12, new PixelRect(0, 0, 120, 90), 0, 0.75));
    }

    [Fact]
    public void Within_OnlyLooksInsideTheAreaGrownBySlack()
    {
        var screen = Noise(160, 120, 5);
        var tmpl = Crop(screen, 160, 100, 60, 20, 12);
        // The area ends 5 pixels short of the template's right edge.
        var area = new PixelRect(90, 50, 25, 30);

        Assert.Null(GrayMatch.Within(screen, 160, 120, tmpl, 20, 12, area, 4, 0.75));
        Assert.Equal(100, GrayMatch.Within(screen, 160, 120, tmpl, 20, 12, area, 5, 0.75)!.X);
    }

    [Fact]
    public void Within_AWholeScreenSearch_FindsATemplateOffTheCoarseGrid()
    {
        var screen = Panels(1600, 900, 6);
        var tmpl = Crop(screen, 1600, 733, 411, 120, 40);

        var hit = GrayMatch.Within(screen, 1600, 900, tmpl, 120, 40, new PixelRect(0, 0, 1600, 900), 0, 0.75);

        Assert.Equal((733, 411), (hit!.X, hit.Y));
    }

    /// <summary>A BGRA image with every pixel the given grey and a padded stride.</summary>
    private static byte[] Bgra(byte[] greys, int w, int h, int stride)
    {
        var bgra = new byte[stride * h];
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
            {
                var o = y * stride + x * 4;
                bgra[o] = bgra[o + 1] = bgra[o + 2] = greys[y * w + x];
                bgra[o + 3] = 255;
            }
        return bgra;
    }

    [Fact]
    public void Downsample_AveragesEachCellsPixels_PastTheStridePadding()
    {
        byte[] greys =
        [
            0, 100, 200, 255,
            50, 150, 200, 255,
        ];
        // Padding bytes of 255 must not leak into a cell.
        var bgra = Bgra(greys, 4, 2, 20);
        for (var y = 0; y < 2; y++)
            for (var i = 16; i < 20; i++) bgra[y * 20 + i] = 255;

        var grid = FrameData.Downsample(bgra, 4, 2, 20, 2, 1);

        Assert.Equal(new byte[] { 75, 227 }, grid);
    }

    [Fact]
    public void Diff_IsMeanChangeOverTheKeptRows()
    {
        // 10x10: the top row turns white (a clock), and the bottom half of the rest turns white.
        var a = new byte[100];
        var b = new byte[100];
        for (var x = 0; x < 10; x++) b[x] = 255;
        for (var i = 60; i < 100; i++) b[i] = 255;

        Assert.Equal(0.5, FrameData.Diff(a, b, 10, 10, 0, 0));
        Assert.Equal(40.0 / 90, FrameData.Diff(a, b, 10, 10, 0.1, 0), 9);
        Assert.Equal(0, FrameData.Diff(a, b, 10, 10, 0.6, 0.4));
    }

    [Fact]
    public void MaxTileDiff_ShowsAChangeConfinedToOneTileAtFullStrength()
    {
        var a = new byte[64];
        var b = new byte[64];
        // One 2x2 tile of an 8x8 grid cut 4x4 goes fully white.
        b[5 * 8 + 6] = b[5 * 8 + 7] = b[4 * 8 + 6] = b[4 * 8 + 7] = 255;

        Assert.Equal(1.0, FrameData.MaxTileDiff(a, b, 8, 8, 4, 4, 0, 0));
        Assert.Equal(4.0 / 64, FrameData.Diff(a, b, 8, 8, 0, 0));
    }

    [Fact]
    public void Diff_RefusesFramesOfAnotherGrid()
    {
        Assert.Throws<ArgumentException>(() => FrameData.Diff(new byte[64], new byte[48], 8, 8, 0, 0));
    }
}
