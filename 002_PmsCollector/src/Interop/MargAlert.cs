using System;
using System.Text;

namespace PmsCollector.Interop;

/// <summary>
/// Reading a visible MARG MessageBox, shared by the places that need to know
/// one is on screen: <see cref="MargWindow"/>'s save-prompt dismissal and
/// <see cref="BurstProcess"/>'s pre-burst clean. Both ask "is a dialog present
/// NOW".
/// </summary>
internal static class MargAlert
{
    /// <summary>
    /// The rendered text of a visible <c>#32770</c> on the process that
    /// <paramref name="matches"/> accepts, or null if none is showing. Every
    /// <c>#32770</c> of the process counts.
    /// </summary>
    public static string? Showing(int processId, Func<string, bool> matches)
    {
        string? found = null;
        try
        {
            Win32.EnumWindows((hwnd, _) =>
            {
                Win32.GetWindowThreadProcessId(hwnd, out var owner);
                // Only visible standard dialog-class windows of the given process are examined.
                if ((int)owner != processId ||
                    !Win32.IsWindowVisible(hwnd) ||
                    Win32.ClassNameOf(hwnd) != "#32770")
                    return true;
                var text = new StringBuilder();
                Win32.EnumChildWindows(hwnd, (child, _) =>
                {
                    if (Win32.ClassNameOf(child) == "Static")
                    {
                        var piece = Win32.ControlTextOf(child);
                        if (piece is { Length: > 0 }) text.Append(piece).Append(' ');
                    }
                    return true;
                }, nint.Zero);
                // Splitting on whitespace and rejoining collapses line breaks and runs of spaces,
                // so matches sees one space-separated line.
                var shown = string.Join(' ', text.ToString()
                    .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
                if (shown.Length == 0 || !matches(shown)) return true;
                found = shown;
                // Returning false stops enumeration at the first matching dialog.
                return false;
            }, nint.Zero);
        }
        catch (Exception)
        {
        }
        return found;
    }
}
