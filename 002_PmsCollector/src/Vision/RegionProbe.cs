namespace PmsCollector.Vision;

/// <summary>
/// Takes a luma buffer out of a rectangle in screen coordinates.
/// </summary>
public static class RegionProbe
{
    /// <summary>
    /// Null when the rectangle reaches past the screen at all, or has a negative coordinate;
    /// there is no partial cut.
    /// </summary>
    public static byte[]? Extract(Bitmap screen, Rectangle rect)
    {
        // Rectangle.Right and Bottom are exclusive, so a rectangle that ends exactly at the screen
        // edge is still accepted.
        if (rect.Left < 0 || rect.Top < 0 || rect.Right > screen.Width || rect.Bottom > screen.Height)
            return null;

        var pixels = new byte[rect.Width * rect.Height];
        for (int y = 0; y < rect.Height; y++)
        {
            for (int x = 0; x < rect.Width; x++)
            {
                // GetPixel is slow per call, so this is only suited to small regions.
                var c = screen.GetPixel(rect.X + x, rect.Y + y);
                // luma = 0.299 R + 0.587 G + 0.114 B (integer approximation, as in LumaFrame)
                pixels[y * rect.Width + x] = (byte)((c.R * 299 + c.G * 587 + c.B * 114) / 1000);
            }
        }
        return pixels;
    }
}
