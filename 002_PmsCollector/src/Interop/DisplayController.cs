using System.Runtime.InteropServices;

namespace PmsCollector.Interop;

public sealed record DisplayMode(int Width, int Height, int Frequency, int BitsPerPel);

public static class DisplayController
{
    public static DisplayMode Current()
    {
        var dm = NewDevMode();
        if (!Win32.EnumDisplaySettings(null, Win32.EnumCurrentSettings, ref dm))
            throw new InvalidOperationException("Could not read the current display mode.");
        return FromDevMode(dm);
    }

    public static IReadOnlyList<DisplayMode> SupportedModes()
    {
        var modes = new List<DisplayMode>();
        var dm = NewDevMode();
        int i = 0;
        // Mode indexes run from 0 until EnumDisplaySettings returns false; the struct is reset
        // each time so no field carries over from the mode before.
        while (Win32.EnumDisplaySettings(null, i, ref dm))
        {
            modes.Add(FromDevMode(dm));
            dm = NewDevMode();
            i++;
        }
        return modes;
    }

    public static bool IsSupported(int width, int height) =>
        SupportedModes().Any(m => m.Width == width && m.Height == height);

    /// <summary>
    /// Switches the primary display to the given resolution (highest refresh and the
    /// current colour depth at that size). A temporary change, which the caller can
    /// restore explicitly. Returns false if Windows refuses the mode.
    /// </summary>
    public static bool TrySwitch(int width, int height)
    {
        int bpp = SafeCurrentBpp();
        var candidate = SupportedModes()
            .Where(m => m.Width == width && m.Height == height)
            .OrderByDescending(m => m.BitsPerPel == bpp)
            .ThenByDescending(m => m.Frequency)
            .FirstOrDefault();
        if (candidate is null) return false;
        return Apply(candidate);
    }

    public static bool Restore(DisplayMode mode) => Apply(mode);

    /// <summary>
    /// DPI scale (1.0 = 96 DPI) of the given window, or of the system.
    /// </summary>
    public static double PrimaryScale(nint windowForDpi)
    {
        // GetDpiForWindow when we have a window; fall back to the system DPI.
        uint dpi = windowForDpi != IntPtr.Zero ? Win32.GetDpiForWindow(windowForDpi) : 0;
        if (dpi == 0) dpi = Win32.GetDpiForSystem();
        // Rounded to two places, e.g. 144 DPI gives 1.5 and 120 DPI gives 1.25; a zero DPI from
        // both calls gives 1.0.
        return dpi > 0 ? Math.Round(dpi / 96.0, 2) : 1.0;
    }

    static int SafeCurrentBpp()
    {
        // Falls back to 32 bpp when the current mode cannot be read, so TrySwitch can still pick a
        // mode.
        try { return Current().BitsPerPel; }
        catch { return 32; }
    }

    static bool Apply(DisplayMode mode)
    {
        var dm = NewDevMode();
        dm.dmPelsWidth = (uint)mode.Width;
        dm.dmPelsHeight = (uint)mode.Height;
        dm.dmBitsPerPel = (uint)mode.BitsPerPel;
        dm.dmDisplayFrequency = (uint)mode.Frequency;
        dm.dmFields = Win32.DM_PELSWIDTH | Win32.DM_PELSHEIGHT | Win32.DM_BITSPERPEL | Win32.DM_DISPLAYFREQUENCY;

        // CDS_FULLSCREEN makes the change temporary, so it is not saved to the registry.
        int result = Win32.ChangeDisplaySettingsEx(null, ref dm, IntPtr.Zero, Win32.CDS_FULLSCREEN, IntPtr.Zero);
        // DISP_CHANGE_RESTART counts as success even though the new mode may only take effect
        // after a restart.
        return result is Win32.DISP_CHANGE_SUCCESSFUL or Win32.DISP_CHANGE_RESTART;
    }

    static Win32.DEVMODE NewDevMode() => new()
    {
        dmSize = (ushort)Marshal.SizeOf<Win32.DEVMODE>()
    };

    static DisplayMode FromDevMode(in Win32.DEVMODE dm) =>
        new((int)dm.dmPelsWidth, (int)dm.dmPelsHeight, (int)dm.dmDisplayFrequency, (int)dm.dmBitsPerPel);
}
