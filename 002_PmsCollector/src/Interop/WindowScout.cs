using System.Text;

namespace PmsCollector.Interop;

/// <summary>
/// A text dump of one process's windows for the run log: after a failed attempt it shows
/// which dialog MARG really had up, with class names and rectangles to write a recipe against.
/// </summary>
internal static class WindowScout
{
    /// <summary>Past this many lines the dump is cut: a grid can hold thousands of cells.</summary>
    private const int MaxLines = 400;
    private const int MaxText = 80;

    /// <summary>
    /// Every top-level window of <paramref name="processId"/> (class, title, visibility,
    /// rectangle), each visible one followed by its descendants indented by depth (class, text,
    /// rectangle). Never throws: an enumeration that fails is reported in the dump itself.
    /// </summary>
    public static string Describe(int processId)
    {
        var lines = new List<string> { $"Window tree of process {processId}:" };
        try
        {
            var tops = new List<nint>();
            Win32.EnumWindows((hwnd, _) =>
            {
                Win32.GetWindowThreadProcessId(hwnd, out var owner);
                if ((int)owner == processId) tops.Add(hwnd);
                return true;
            }, nint.Zero);

            // Children are gathered outside the EnumWindows callback, so no window can be
            // enumerated twice by a nested walk.
            foreach (var top in tops)
            {
                if (lines.Count >= MaxLines) break;
                bool visible = Win32.IsWindowVisible(top);
                lines.Add($"  {Hex(top)} {Win32.ClassNameOf(top)} {Quote(Win32.WindowTitleOf(top))} " +
                          $"{(visible ? "visible" : "hidden")} {RectOf(top)}");
                if (visible) AddChildren(top, lines);
            }
            if (tops.Count == 0) lines.Add("  (no windows)");
        }
        catch (Exception ex)
        {
            lines.Add($"  (could not enumerate windows: {ex.GetType().Name}: {ex.Message})");
        }
        if (lines.Count >= MaxLines) lines.Add($"  … cut at {MaxLines} lines");
        return string.Join(Environment.NewLine, lines);
    }

    private static void AddChildren(nint top, List<string> lines)
    {
        Win32.EnumChildWindows(top, (child, _) =>
        {
            if (lines.Count >= MaxLines) return false;
            // EnumChildWindows walks all descendants depth-first; the parent chain gives the indent.
            int depth = 0;
            for (var p = Win32.GetAncestor(child, Win32.GA_PARENT); p != nint.Zero && p != top;
                 p = Win32.GetAncestor(p, Win32.GA_PARENT))
                depth++;
            var text = Win32.ControlTextOf(child);
            lines.Add(new string(' ', 4 + depth * 2) +
                      $"{Hex(child)} {Win32.ClassNameOf(child)} {(text is null ? "(no answer)" : Quote(text))} " +
                      $"{RectOf(child)}{(Win32.IsWindowVisible(child) ? "" : " hidden")}");
            return true;
        }, nint.Zero);
    }

    private static string Hex(nint hwnd) => "0x" + ((long)hwnd).ToString("X");

    private static string RectOf(nint hwnd) =>
        Win32.GetWindowRect(hwnd, out var r)
            ? $"({r.Left},{r.Top} {r.Right - r.Left}x{r.Bottom - r.Top})"
            : "(no rect)";

    /// <summary>One line per window: line breaks shown as \n, long texts shortened.</summary>
    private static string Quote(string text)
    {
        var flat = new StringBuilder(text.Length);
        foreach (var ch in text.Length > MaxText ? text[..MaxText] : text)
            flat.Append(ch switch { '\r' => "\\r", '\n' => "\\n", '\t' => "\\t", _ => ch.ToString() });
        return "\"" + flat + (text.Length > MaxText ? "…\"" : "\"");
    }
}
