using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace PmsCollector.Vision;

/// <summary>A full-size luma buffer taken from a Bitmap (one byte a pixel).</summary>
public sealed record LumaFrame(byte[] Pixels, int Width, int Height);

/// <summary>Makes a <see cref="LumaFrame"/> from a Bitmap (a bulk copy a row, no GetPixel loop).</summary>
public static class Luma
{
    public static LumaFrame FromBitmap(Bitmap bitmap)
    {
        int w = bitmap.Width, h = bitmap.Height;
        var pixels = new byte[w * h];
        var rect = new Rectangle(0, 0, w, h);
        // Format32bppPArgb gives four bytes per pixel in BGRA order, which the x * 4 offset below
        // relies on.
        var data = bitmap.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
        try
        {
            int stride = data.Stride;
            // One row buffer is reused for every line; stride can include padding beyond w * 4
            // bytes.
            var row = new byte[stride];
            for (int y = 0; y < h; y++)
            {
                Marshal.Copy(data.Scan0 + y * stride, row, 0, stride);
                int dst = y * w;
                for (int x = 0; x < w; x++)
                {
                    int o = x * 4;                  // BGRA
                    // luma = 0.299 R + 0.587 G + 0.114 B (integer approximation)
                    pixels[dst + x] = (byte)((row[o + 2] * 299 + row[o + 1] * 587 + row[o] * 114) / 1000);
                }
            }
        }
        finally { bitmap.UnlockBits(data); }
        return new LumaFrame(pixels, w, h);
    }
}
