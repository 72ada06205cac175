using System.Drawing;
using System.IO;
using System.Runtime.Versioning;

namespace PmsCollector.Interop;

/// <summary>
/// Whole-screen capture.
/// </summary>
[SupportedOSPlatform("windows6.1")]
public static class ScreenCapture
{
    /// <summary>
    /// The whole virtual desktop as one bitmap — on a two-monitor setup the MARG window
    /// does not always sit on the primary screen.
    /// </summary>
    public static Bitmap CaptureVirtualScreen()
    {
        var bounds = System.Windows.Forms.SystemInformation.VirtualScreen;
        // The virtual screen can start at negative coordinates when a monitor sits left of or
        // above the primary one; its origin is copied to point 0,0 of the bitmap.
        var bmp = new Bitmap(bounds.Width, bounds.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        try
        {
            using var graphics = Graphics.FromImage(bmp);
            // CopyFromScreen throws when the session has no desktop to copy from, which
            // TryProbeSession reports as a reason.
            graphics.CopyFromScreen(bounds.Location, System.Drawing.Point.Empty, bounds.Size);
        }
        catch
        {
            bmp.Dispose();
            throw;
        }
        // The caller owns the bitmap and must dispose it.
        return bmp;
    }

    public static string SavePng(Bitmap bmp, string path)
    {
        var dir = Path.GetDirectoryName(path);
        // A bare file name has no directory part, so nothing is created and the file is saved
        // relative to the current directory.
        if (!string.IsNullOrEmpty(dir))
        {
            _ = Directory.CreateDirectory(dir);
        }
        bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        return path;
    }

    /// <summary>
    /// Whether the live screen is capturable at all.
    /// <para>
    /// A disconnected or locked Remote Desktop session has no foreground window, and a
    /// disconnected one captures as a blank screen. Both are checked; any failure to capture
    /// is reported as a reason rather than thrown.
    /// </para>
    /// </summary>
    public static bool TryProbeSession(out string reason)
    {
        // No foreground window is treated as an unusable session before any capture is tried.
        if (Win32.GetForegroundWindow() == IntPtr.Zero)
        {
            reason = "no window currently has focus, which is what a disconnected or locked " +
                     "Remote Desktop session looks like";
            return false;
        }

        // Cheapest live check first.
        try
        {
            using var cap = CaptureVirtualScreen();
            if (IsBlank(cap))
            {
                reason = "the screen captures as entirely blank, which is what a disconnected " +
                         "Remote Desktop session returns";
                return false;
            }
        }
        catch (Exception ex)
        {
            reason = "the screen could not be captured (" + ex.Message + ")";
            return false;
        }

        reason = null;
        return true;
    }

    /// <summary>
    /// Whether every sampled pixel is (near-)black.
    /// <para>
    /// Checks the <b>whole</b> screen, not MARG's form: a black window on a non-black
    /// desktop is still a readable capture.
    /// </para>
    /// </summary>
    private static bool IsBlank(Bitmap bmp)
    {
        // Only every 64th pixel in each direction is sampled, so on a 1920x1080 screen 30 x 17 =
        // 510 pixels are read instead of about two million.
        for (var y = 0; y < bmp.Height; y += 64)
        {
            for (var x = 0; x < bmp.Width; x += 64)
            {
                var c = bmp.GetPixel(x, y);
                // Channels up to 8 count as black, so near-black noise still reads as blank.
                if (c.R > 8 || c.G > 8 || c.B > 8) return false;
            }
        }
        return true;
    }

    /// <summary>
    /// The primary monitor's dimensions, falling back to the virtual screen when no primary
    /// screen is reported.
    /// </summary>
    public static (int Width, int Height) PrimaryScreenSize()
    {
        // Only width and height are kept; the offset of the fallback virtual screen is dropped.
        var bounds = System.Windows.Forms.Screen.PrimaryScreen?.Bounds
                     ?? System.Windows.Forms.SystemInformation.VirtualScreen;
        return (bounds.Width, bounds.Height);
    }
}
