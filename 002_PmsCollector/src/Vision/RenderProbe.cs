/*
 * Converts the screen's top-left band, sized by HomeScreenProbe.BandRight and BandBottom, into a
 * row-major luma buffer and passes it with its dimensions to HomeScreenProbe.Measure.
 */
using PmsCollector.Core.Recipes;

namespace PmsCollector.Vision;

/// <summary>
/// Turns the Bitmap's top-left region into a luma buffer and hands it to HomeScreenProbe.Measure.
/// </summary>
public static class RenderProbe
{
    public static RenderMetric Measure(Bitmap screen)
    {
        int sampleW = Math.Min(screen.Width, HomeScreenProbe.BandRight);
        int sampleH = Math.Min(screen.Height, HomeScreenProbe.BandBottom);
        // A screen narrower or shorter than the band gets an empty buffer with the full screen
        // size, never a partial sample.
        if (screen.Width < HomeScreenProbe.BandRight || screen.Height < HomeScreenProbe.BandBottom)
            return HomeScreenProbe.Measure([], screen.Width, screen.Height);

        var luma = new byte[sampleW * sampleH];
        for (int y = 0; y < sampleH; y++)
        {
            int row = y * sampleW;
            for (int x = 0; x < sampleW; x++)
            {
                var c = screen.GetPixel(x, y);
                // Integer weights over 1000 keep the result within 0-255; white gives 255000/1000
                // = 255.
                luma[row + x] = (byte)((c.R * 299 + c.G * 587 + c.B * 114) / 1000);
            }
        }
        return HomeScreenProbe.Measure(luma, sampleW, sampleH);
    }
}
