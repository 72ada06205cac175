using QRCoder;

namespace PmsCollector.Core.Vision;

/// <summary>
/// Renders the pairing payload into RGB pixels.
/// </summary>
public sealed record QrImage(
    byte[] Rgb,
    int Width,
    int Height,
    int ModulePx,
    int Modules);

public static class QrRaster
{
    /// <summary>
    /// Draws the payload as a square image of <paramref name="targetPx"/>
    /// pixels (or one a module, where the code has more modules): paper everywhere, ink for dark
    /// modules, the code centred.
    /// </summary>
    public static QrImage Render(
        string payload,
        int targetPx,
        (byte R, byte G, byte B) ink,
        (byte R, byte G, byte B) paper)
    {
        // Null and empty payloads are both rejected before any encoding is attempted.
        if (string.IsNullOrEmpty(payload))
        {
            throw new ArgumentException("payload is empty", nameof(payload));
        }
        if (targetPx < 32)
        {
            throw new ArgumentOutOfRangeException(nameof(targetPx),
                "a QR under 32px cannot be scanned");
        }

        var modules = Encode(payload);
        var n = modules.GetLength(0);
        // A code with more modules than pixels is drawn at one pixel a module, larger than asked.
        targetPx = Math.Max(targetPx, n);
        // Integer division gives each module a whole number of pixels. For example, 200 px with 33
        // modules gives 6 px per module, a drawn size of 198 and a 1 px offset.
        var module = Math.Max(1, targetPx / n);
        var rgb = new byte[targetPx * targetPx * 3];
        // Filling the whole buffer with paper first means the margin and the light modules never
        // need to be drawn.
        for (var q = 0; q < rgb.Length; q += 3)
        {
            rgb[q] = paper.R;
            rgb[q + 1] = paper.G;
            rgb[q + 2] = paper.B;
        }
        var drawn = module * n;
        // An odd leftover pixel falls on the right and bottom, because the integer halving drops
        // it there.
        var ox = (targetPx - drawn) / 2;
        var oy = (targetPx - drawn) / 2;
        for (var r = 0; r < n; r++)
        {
            for (var c = 0; c < n; c++)
            {
                if (!modules[r, c])
                {
                    continue;
                }
                for (var dy = 0; dy < module; dy++)
                {
                    // Pixels are stored row-major at 3 bytes each, so this is the first byte of
                    // this module's row segment.
                    var row = ((oy + r * module + dy) * targetPx + ox + c * module) * 3;
                    for (var dx = 0; dx < module; dx++)
                    {
                        rgb[row] = ink.R;
                        rgb[row + 1] = ink.G;
                        rgb[row + 2] = ink.B;
                        row += 3;
                    }
                }
            }
        }
        return new QrImage(rgb, targetPx, targetPx, module, n);
    }

    /// <summary>
    /// The module matrix for a payload, dark modules true, at M error
    /// correction.
    /// </summary>
    public static bool[,] Encode(string payload)
    {
        using var gen = new QRCodeGenerator();
        // Error correction level M is fixed here. Changing it changes the module count for the
        // same payload.
        using var data = gen.CreateQrCode(payload, QRCodeGenerator.ECCLevel.M);
        var n = data.ModuleMatrix.Count;
        var m = new bool[n, n];
        for (var r = 0; r < n; r++)
        {
            var row = data.ModuleMatrix[r];
            for (var c = 0; c < n; c++)
            {
                m[r, c] = row[c];
            }
        }
        return m;
    }
}
