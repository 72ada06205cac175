using PmsCollector.Core.Vision;
using PmsCollector.Editions;
using Brand = PmsCollector.Editions.Brand;

namespace PmsCollector.Ui;

/// <summary>
/// Renders a payload as a QR code sized to the smaller side of the control and centred in it.
/// </summary>
internal sealed class QrPanel : BrandCanvas
{
    private Bitmap? _bitmap;

    /// <summary>
    /// The text to encode. Changing it re-encodes and redraws; setting the same text again is a
    /// no-op, so the host can bind this to whatever it polls without flicker.
    /// </summary>
    internal string? Payload
    {
        get => _payload;
        set
        {
            // Same text means no re-encode, so repeated setting does not flicker.
            if (_payload == value) return;
            _payload = value;
            Rebuild();
        }
    }

    private string? _payload;

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // The QR is drawn at the control's exact size, so any resize must re-render it.
        Rebuild();
    }

    private void Rebuild()
    {
        _bitmap?.Dispose();
        _bitmap = null;

        var side = Math.Min(Width, Height);
        // Below 32 pixels on the shorter side nothing is drawn, and the stale bitmap is already
        // released.
        if (_payload is null || side < 32)
        {
            Invalidate();
            return;
        }

        var qr = QrRaster.Render(_payload, side, Rgb(Brand.Frame), Rgb(Brand.Card));
        _bitmap = ToBitmap(qr);
        Invalidate();
    }

    private static (byte R, byte G, byte B) Rgb(Color c) => (c.R, c.G, c.B);

    private static Bitmap ToBitmap(QrImage image)
    {
        // 32-bit ARGB: a 24-bit bitmap draws blank through Mono's double buffer.
        var bitmap = new Bitmap(image.Width, image.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        var data = bitmap.LockBits(new Rectangle(0, 0, image.Width, image.Height),
            System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        try
        {
            for (var y = 0; y < image.Height; y++)
            {
                // Copied row by row because Stride can be wider than Width × 4; one bulk copy
                // would skew every row after the first.
                var row = new byte[image.Width * 4];
                var src = y * image.Width * 3;
                for (var x = 0; x < image.Width; x++)
                {
                    // Bitmap stores BGRA, while the renderer works in plain RGB.
                    row[x * 4] = image.Rgb[src + x * 3 + 2];
                    row[x * 4 + 1] = image.Rgb[src + x * 3 + 1];
                    row[x * 4 + 2] = image.Rgb[src + x * 3];
                    row[x * 4 + 3] = 255;
                }
                System.Runtime.InteropServices.Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, row.Length);
            }
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
        return bitmap;
    }

    // Nearest-neighbour and no smoothing keep the module edges crisp for a phone's decode.
    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
        // Half offset lines pixel centres up so unscaled module edges do not shift by half a
        // pixel.
        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;

        using (var paper = new SolidBrush(Brand.Card))
            g.FillRectangle(paper, ClientRectangle);

        if (_bitmap is null) return;
        // Centred on the longer axis; for example a 300×200 control with a 200 px QR draws it at x
        // = 50.
        g.DrawImageUnscaled(_bitmap, (Width - _bitmap.Width) / 2, (Height - _bitmap.Height) / 2);
    }

    protected override void Dispose(bool disposing)
    {
        // The bitmap is unmanaged GDI memory, so it is released here instead of waiting for
        // finalisation.
        if (disposing) _bitmap?.Dispose();
        base.Dispose(disposing);
    }
}
