using System.Runtime.CompilerServices;
using PmsCollector.Core.Recipes;
using PmsCollector.Core.Vision;
using PmsCollector.Interop;

namespace PmsCollector.Vision;

/// <summary>
/// Loads recipe anchors and turns Bitmaps into gray frames that the tolerance logic
/// in Core.Vision.FrameData can compare. Everything decision-relevant lives in
/// Core.Vision.FrameData; the pixel work here is a thin adapter over it.
/// </summary>
public static class AnchorImage
{
    /// <summary>
    /// Loads a per-anchor background template from the active recipe folder.
    /// Null when the anchor has none.
    /// </summary>
    public static Bitmap? Load(RecipeSet recipes, string name)
    {
        // A null result means the anchor has no template, and it is passed through as null rather
        // than an error.
        byte[]? data = recipes.ReadAnchor(name);
        if (data == null) return null;
        using var ms = new MemoryStream(data);
        using var image = Image.FromStream(ms);
        // The copy is taken before the stream and image are disposed, because a GDI+ image loaded
        // from a stream needs that stream to stay open.
        return new Bitmap(image);
    }
}

/// <summary>A screen capture downsampled to a small gray grid.</summary>
public sealed class Frame
{
    public const int GridWidth = 192;
    /// <summary>
    /// At 192x120 the grid holds 23,040 gray cells.
    /// </summary>
    public const int GridHeight = 120;   // keeps the 16:10 proportion of a typical capture

    private readonly byte[] _gray;

    public int Width { get; }
    public int Height { get; }

    private Frame(byte[] gray, int width, int height)
    {
        _gray = gray;
        Width = width;
        Height = height;
    }

    public static unsafe Frame FromBitmap(Bitmap bmp, int gridWidth = GridWidth, int gridHeight = GridHeight)
    {
        var rect = new Rectangle(0, 0, bmp.Width, bmp.Height);
        // Locking as premultiplied 32bpp gives four bytes per pixel whatever the source format, so
        // the downsampler can assume one fixed layout.
        var data = bmp.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly,
            System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        try
        {
            // Stride can be negative for bottom-up bitmaps, so its absolute value is used for both
            // the buffer length and the row step.
            int len = Math.Abs(data.Stride) * bmp.Height;
            var span = new ReadOnlySpan<byte>((void*)data.Scan0, len);
            var gray = FrameData.Downsample(span, bmp.Width, bmp.Height, Math.Abs(data.Stride),
                gridWidth, gridHeight);
            // The frame records the grid size that was requested, not the bitmap's size, so diffs
            // are only meaningful between frames built with the same grid.
            return new Frame(gray, gridWidth, gridHeight);
        }
        finally { bmp.UnlockBits(data); }
    }

    /// <summary>Mean absolute gray difference against another frame, 0-1.</summary>
    public double DiffTo(Frame other, double topIgnoreFrac = 0, double bottomIgnoreFrac = 0) =>
        FrameData.Diff(_gray, other._gray, Width, Height, topIgnoreFrac, bottomIgnoreFrac);

    /// <summary>Largest per-cell mean change across a fixed grid of cells ("did it move
    /// anywhere").</summary>
    public double MaxTileDiff(Frame other, int tilesX, int tilesY,
        double topIgnoreFrac = 0, double bottomIgnoreFrac = 0) =>
        FrameData.MaxTileDiff(_gray, other._gray, Width, Height, tilesX, tilesY,
            topIgnoreFrac, bottomIgnoreFrac);
}
