using System.Diagnostics;
using System.IO;
using PmsCollector.Core.Vision;

namespace PmsCollector.Interop;

/// <summary>
/// Wraps the running MARGERP window, found by its process name.
/// </summary>
public sealed class MargWindow
{
    public const string ProcessName = "margwin";

    /// <summary>Default install locations.</summary>
    public static readonly string[] DefaultExePaths =
    [
        @"C:\MARGERP\margwin.exe",
        @"C:\margerp\margwin.exe",
        @"C:\MARG\margwin.exe",
    ];

    public IntPtr Handle { get; private set; }
    public int ProcessId { get; private set; }

    /// <summary>
    /// Processes without a main window, such as one still starting or one hidden, are passed over;
    /// the first one that has a window wins. The Process objects are disposed before it returns.
    /// </summary>
    public static MargWindow? FindRunning()
    {
        var processes = Process.GetProcessesByName(ProcessName);
        try
        {
            foreach (var process in processes)
            {
                if (process.MainWindowHandle != IntPtr.Zero)
                {
                    return new MargWindow { Handle = process.MainWindowHandle, ProcessId = process.Id };
                }
            }
            return null;
        }
        finally
        {
            foreach (var process in processes) process.Dispose();
        }
    }

    /// <summary>
    /// Whether MARG itself is in the foreground. Compared on process id, not handle, so a
    /// MARG whose main window briefly changed still counts.
    /// </summary>
    public bool IsForeground()
    {
        var hwnd = Win32.GetForegroundWindow();
        if (hwnd == IntPtr.Zero) return false;
        // GetWindowThreadProcessId reports 0 for a window that has gone away, so 0 never counts as
        // a match even if ProcessId was never set.
        _ = Win32.GetWindowThreadProcessId(hwnd, out var pid);
        return pid != 0 && (int)pid == ProcessId;
    }

    /// <summary>
    /// Raises MARG and confirms the OS actually granted it focus, retrying a few times.
    /// <para>
    /// Windows may refuse <c>SetForegroundWindow</c> from a background process, so a single
    /// call can leave MARG still sitting behind another window. Minimising or screenshotting
    /// while another window has focus would act on somebody else's desktop.
    /// </para>
    /// </summary>
    public bool EnsureForeground(int attempts = 3)
    {
        // With attempts = 3 the window can be raised up to three times, and focus is checked four
        // times in all, counting the final check.
        for (var i = 0; i < attempts; i++)
        {
            if (IsForeground()) return true;
            BringToForeground();
        }
        return IsForeground();
    }

    /// <summary>
    /// The full path of MARG's executable: from a running process, the default locations,
    /// shortcuts and registry entries, and finally a bounded drive scan
    /// (see <see cref="MargDiscovery"/>).
    /// </summary>
    public static string? FindInstalledExe() => MargDiscovery.Find()?.Path;

    /// <summary>Start MARG from its known install path and wait for its window to appear.</summary>
    public static async Task<MargWindow> LaunchAsync(string exePath, TimeSpan timeout, CancellationToken ct = default)
    {
        var psi = new ProcessStartInfo(exePath)
        {
            WorkingDirectory = Path.GetDirectoryName(exePath) ?? @"C:\",
            UseShellExecute = true,
        };
        Process.Start(psi)?.Dispose();

        // UTC is used so the deadline is not thrown off by a clock or daylight-saving change; the
        // window is polled every 500 ms.
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            ct.ThrowIfCancellationRequested();
            // Any margwin process with a window is accepted, including one that was already
            // running before this launch.
            if (FindRunning() is { } window) return window;
            await Task.Delay(500, ct);
        }
        throw new TimeoutException($"MARG did not open a window within {timeout.TotalSeconds:0}s of launching {exePath}");
    }

    /// <summary>
    /// Confirms the saved handle belongs to a MARG build, from the real window class behind
    /// it (<c>margwin90</c>/<c>margwin91</c>).
    /// </summary>
    public bool LooksLikeMarg() =>
        Win32.ClassNameOf(Handle).StartsWith("margwin9", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Raise the running MARG and give it keyboard focus — focus matters, because every
    /// key the collector sends is delivered to whichever window has it.
    /// </summary>
    public void BringToForeground()
    {
        if (Win32.IsIconic(Handle))
        {
            // A minimised window is restored first; SetForegroundWindow alone would leave it
            // iconic.
            _ = Win32.ShowWindow(Handle, Win32.SW_RESTORE);
        }
        _ = Win32.SetForegroundWindow(Handle);
        // The short pause gives the focus change time to take effect before the caller sends keys
        // or checks IsForeground.
        Thread.Sleep(150);
    }

    /// <summary>
    /// Maximises the MARG window and reports whether that actually took. A window that is
    /// not maximised makes every screen-relative click land in the wrong place without any error.
    /// </summary>
    public bool TryEnsureMaximized(out string detail) => TryEnsureMaximized(out detail, out _);

    /// <summary>
    /// Like <see cref="TryEnsureMaximized(out string)"/>, but reports whether a maximise *request*
    /// was attempted — i.e. whether MARG's window state was actually disturbed.
    /// </summary>
    public bool TryEnsureMaximized(out string detail, out bool changed)
    {
        changed = false;
        for (var attempt = 0; attempt < 3; attempt++)
        {
            if (Win32.IsZoomed(Handle))
            {
                // At attempt 0 the window was already maximised and nothing was changed.
                detail = attempt == 0 ? "maximized" : $"maximized after {attempt} attempt(s)";
                return true;
            }
            changed = true;
            _ = Win32.ShowWindow(Handle, Win32.SW_MAXIMIZE);
            // Give the maximise time to finish, and raise the window again so it repaints.
            _ = Win32.SetForegroundWindow(Handle);
            // The wait grows with each attempt: 300, 500 and then 700 ms.
            Thread.Sleep(300 + attempt * 200);
        }

        // The maximise can still be in flight when the loop above ends, so read IsZoomed once
        // more before declaring failure.
        if (Win32.IsZoomed(Handle))
        {
            detail = "maximized after 3 attempts";
            return true;
        }

        detail = "window refused SW_SHOWMAXIMIZED (IsZoomed still false after 3 attempts)";
        return false;
    }

    /// <summary>
    /// Force a full repaint of the whole window tree, and pause long enough for it to be
    /// drawn again.
    /// </summary>
    public void Repaint()
    {
        // The handle is looked up again on every call, so a main window that MARG has replaced
        // since this object was made still gets repainted.
        var main = FindRunning()?.Handle ?? Handle;
        Win32.RepaintWhole(main);
        Thread.Sleep(150);
    }

    /// <summary>
    /// Maximises MARG if it is not already, and reports whether the window is actually
    /// maximised now: a refused <see cref="Win32.SW_MAXIMIZE"/> would otherwise go unnoticed.
    /// </summary>
    public bool EnsureMaximized()
    {
        if (Win32.IsZoomed(Handle)) return true;
        _ = Win32.ShowWindow(Handle, Win32.SW_MAXIMIZE);
        // The 250 ms wait lets the maximise take effect before IsZoomed is read back.
        Thread.Sleep(250);
        return Win32.IsZoomed(Handle);
    }

    /// <summary>
    /// Minimise the MARG window when the collector has finished with it.
    /// <para>
    /// Hiding it once the import completes gives the screen back; the operator can still
    /// restore it from the taskbar. MARG keeps running — this hides the window, it does not
    /// close MARG.
    /// </para>
    /// </summary>
    public void Minimize() => _ = Win32.ShowWindow(Handle, Win32.SW_MINIMIZE);

    /// <summary>
    /// The main window's title, re-read now from the running process; empty when no MARG
    /// window is found.
    /// </summary>
    public static string CurrentTitle()
    {
        var hwnd = FindRunning()?.Handle ?? IntPtr.Zero;
        return hwnd == IntPtr.Zero ? "" : Win32.WindowTitleOf(hwnd);
    }

    /// <summary>
    /// Inventory the visible top-level windows owned by this MARG process: for each HWND a
    /// class name, title, and screen rectangle — without raising any of them.
    /// </summary>
    public IReadOnlyList<MargTopWindow> TopWindows()
    {
        var list = new List<MargTopWindow>();
        try
        {
            var target = FindRunning()?.Handle ?? Handle;
            Win32.EnumWindows((hwnd, _) =>
            {
                Win32.GetWindowThreadProcessId(hwnd, out var pid);
                // EnumWindows visits top-level windows only, so child controls of MARG never
                // appear in this list.
                if ((int)pid != ProcessId || !Win32.IsWindowVisible(hwnd))
                {
                    return true; // keep enumerating — another process owns this one, or it is hidden
                }
                if (!Win32.GetWindowRect(hwnd, out var rect))
                {
                    return true; // no rectangle; skip and continue
                }
                list.Add(new MargTopWindow(
                    Win32.ClassNameOf(hwnd),
                    Win32.WindowTitleOf(hwnd),
                    new PixelRect(rect.Left, rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top),
                    hwnd == target || hwnd == Handle));
                return true;
            }, IntPtr.Zero);
        }
        catch (Exception)
        {
            // Best-effort: callers treat "could not enumerate" and "does not exist" the same way.
        }
        return list;
    }
}
