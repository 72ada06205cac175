using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using PmsCollector.Core.Recipes;
using PmsCollector.Core.Vision;

namespace PmsCollector.Interop;

/// <summary>
/// Clicks and keystrokes for the export macro phase.
/// </summary>
/// <remarks>
/// Three kinds of input — click, typed text and key sequences. Each refuses to
/// continue unless MARG is in front, maximized, and owns the point being
/// pressed.
/// </remarks>
public sealed class InputDriver
{
    private readonly MargWindow _marg;

    /// Where the macro parks the cursor.
    public const string NeutralFocusPointName = "neutralFocus";

    public InputDriver(MargWindow marg) => _marg = marg;

    public int MargProcessId => _marg.ProcessId;

    /// <summary>
    /// WM_GETTEXT of whatever control sits at a screen point. <paramref name="refusal"/>
    /// names why nothing was read when the control is not MARG's (another window,
    /// or the window itself rather than a text control); the caller decides
    /// whether that is fatal. The result is null when no text could be read.
    ///
    /// <paramref name="className"/> carries the raw window class
    /// (<see cref="Win32.ClassNameOf"/>, e.g. "TEdit").
    /// </summary>
    public string? ReadControlText(PackPoint point, out string className, out string? refusal)
    {
        className = "";
        refusal = null;
        var hwnd = Win32.WindowFromPoint(new Win32.POINT { X = point.X, Y = point.Y });
        if (hwnd == nint.Zero)
        {
            refusal = $"no window at ({point.X},{point.Y}) to read back";
            return null;
        }
        className = Win32.ClassNameOf(hwnd);
        // Same predicate as RequireHitTarget: a stranger's text is not the
        // result of our call whatever its class name says.
        if (!HitBelongsToMarg(point.X, point.Y, out var intruder))
        {
            refusal = $"the window at ({point.X},{point.Y}) is not MARG's ({intruder})";
            return null;
        }
        // GA_ROOT returning the window itself means the point hits the top-level frame, not a
        // child control.
        if (Win32.GetAncestor(hwnd, Win32.GA_ROOT) == hwnd)
        {
            // A top-level window answers WM_GETTEXT with its caption, which
            // cannot prove a text control exists at that point.
            refusal = $"({point.X},{point.Y}) is inside the window itself ({className}), not a text control — " +
                      "the field is drawn by the application and cannot be read back";
            return null;
        }
        var text = Win32.ControlTextOf(hwnd);
        if (text is null) refusal = $"the control at ({point.X},{point.Y}) ({className}) did not answer WM_GETTEXT";
        return text;
    }

    /// <summary>
    /// All top-level windows owned by the MARG process right now — enumerated
    /// fresh, so whichever window is the export file dialog is recognised by
    /// title/class after each click rather than by a remembered handle.
    /// </summary>
    public IReadOnlyList<MargTopWindow> MargTopWindows() => _marg.TopWindows();

    /// <summary>Require MARG to be active and maximized at a click's point in time.</summary>
    private void RequireForeground(string about)
    {
        if (!_marg.EnsureForeground(3))
            throw new ForegroundLostException(
                $"MARG is not the active window, so Pia stopped before {about}. Clicking at fixed positions " +
                "now would land in whatever app is in front. Please bring MARG back to the front and leave it " +
                "there while the export runs.");
        if (!_marg.EnsureMaximized())
            throw new ForegroundLostException(
                $"MARG's window is no longer maximized, so Pia stopped before {about}. The click positions " +
                "assume a maximized window. Please click the maximize button on MARG's title bar and leave it " +
                "maximized while the export runs.");
    }

    /// <summary>
    /// Refuse a click whose point is covered by a window MARG does not own.
    /// Called right before each click; uncertainty goes to "stop", never to
    /// "click anyway".
    /// </summary>
    private void RequireHitTarget(int x, int y, string about)
    {
        if (HitBelongsToMarg(x, y, out _)) return;
        _marg.BringToForeground();
        // Gives the window manager time to restack after the foreground request before judging
        // again.
        Thread.Sleep(250);
        // Re-judge after one recovery attempt, and name what is really there.
        if (HitBelongsToMarg(x, y, out var intruder)) return;
        throw new ForegroundLostException(
            $"Another program's window ({intruder}) is covering MARG at the exact spot Pia needs to press, " +
            $"so Pia stopped before {about}. Close or move that window — it may be a browser window MARG's " +
            "own promo just opened — then run the migration again. Your code is not wasted; the rerun resumes.");
    }

    /// <summary>
    /// Whether the window at a point belongs to the MARG process — judged by
    /// the owning process, not by window class.
    /// </summary>
    private bool HitBelongsToMarg(int x, int y, out string intruder)
    {
        intruder = "";
        var here = Win32.WindowFromPoint(new Win32.POINT { X = x, Y = y });
        // No window at the point is treated as MARG's, so a bare point never blocks a click.
        if (here == nint.Zero) return true;     // nothing covering it — not an intruder
        var root = Win32.GetAncestor(here, Win32.GA_ROOT);
        if (root == nint.Zero) root = here;
        Win32.GetWindowThreadProcessId(root, out var owner);
        // Owner 0 means the process id could not be read and is never taken as MARG's.
        if (owner != 0 && (int)owner == _marg.ProcessId) return true;
        var title = Win32.WindowTitleOf(root);
        var who = "unknown process";
        try { if (owner != 0) who = Process.GetProcessById((int)owner).ProcessName + ".exe"; }
        catch { /* the owner may already have exited — the title alone still identifies it */ }
        intruder = title.Length > 0 ? $"'{title}' — {who}" : who;
        return false;
    }

    public void Click(PackPoint point)
    {
        RequireForeground($"clicking ({point.X},{point.Y})");
        RequireHitTarget(point.X, point.Y, $"clicking ({point.X},{point.Y})");
        Win32.ClickXY(point.X, point.Y);
    }

    public void SendKeys(string sequence, PackPoint focusPoint, int gapMs = 100)
    {
        RequireForeground("sending keys '" + sequence + "'");
        RequireHitTarget(focusPoint.X, focusPoint.Y, "sending keys '" + sequence + "'");
        // The click is needed to give the target control focus; the hit check above guards it.
        Win32.ClickXY(focusPoint.X, focusPoint.Y);   // parks the cursor before the keystrokes
        Thread.Sleep(250);

        SendTokens(sequence, gapMs);
    }

    /// <summary>
    /// Keystrokes into whatever control already holds focus — no click that could
    /// move it. Refused outside MARG, like Click.
    /// </summary>
    public void SendKeysAtFocus(string sequence, int gapMs)
    {
        RequireForeground("sending keys '" + sequence + "' to the focused control");
        SendTokens(sequence, gapMs);
    }

    private static void SendTokens(string sequence, int gapMs)
    {
        // Format is comma-separated tokens with "+" joining modifiers and the final key, e.g.
        // "CTRL+S,ENTER"; the last part is the key, the rest are held.
        foreach (var raw in sequence.Split(','))
        {
            var parts = raw.Trim().Split('+');
            var key = ResolveVk(parts[^1]);
            if (parts.Length > 1)
                Win32.KeyChord(parts.Take(parts.Length - 1).Select(ResolveVk).ToArray(), key);
            else
                Win32.KeyVk(key);
            Thread.Sleep(gapMs);
        }
    }

    /// <summary>
    /// Types text into the control that already holds focus — no click, so it
    /// cannot move focus away from the lookup window.
    /// </summary>
    public void TypeTextAtFocus(string text, bool overtype = false)
    {
        RequireForeground("typing '" + text + "' at the focused control");
        if (overtype) Win32.KeyVk(VkInsert);
        // Upper-casing matters: TypeChar sends A–Z as virtual keys, which have no lower-case form,
        // and drops any character it cannot map.
        var normalized = text.ToUpperInvariant();
        for (var i = 0; i < normalized.Length; i++)
        {
            TypeChar(normalized[i]);
            Thread.Sleep(TypeGapMs);
        }
        if (overtype) Win32.KeyVk(VkInsert);
    }

    public void TypeText(PackPoint field, string text, bool clearFirst, bool overtype = false,
                         bool selectAll = false)
    {
        RequireForeground($"typing into ({field.X},{field.Y})");
        RequireHitTarget(field.X, field.Y, $"typing into ({field.X},{field.Y})");
        Win32.ClickXY(field.X, field.Y);
        Thread.Sleep(250);

        if (selectAll)
        {
            // Ctrl+A first, so typing replaces the field's text; the sweep below
            // remains for a click that did not land a selection.
            Win32.KeyChord(new byte[] { VkControl }, VkA);
            Thread.Sleep(60);
        }
        if (clearFirst)
        {
            Win32.KeyVk(VkHome);
            Thread.Sleep(60);
            // A fixed sweep of Delete keys, sent in chunks of 16 with a gap
            // between them so MARG's message queue keeps every keystroke.
            Win32.KeyRepeat(VkDelete, ClearSweepKeys, gapMs: ClearSweepChunkGapMs,
                            chunk: 16);
        }
        // MARG's fields upper-case as the user types.
        if (overtype) Win32.KeyVk(VkInsert);
        var normalized = text.ToUpperInvariant();
        for (var i = 0; i < normalized.Length; i++)
        {
            TypeChar(normalized[i]);
            Thread.Sleep(TypeGapMs);
        }
        if (overtype) Win32.KeyVk(VkInsert);
    }

    /// <summary>Pause between typed characters.</summary>
    private const int TypeGapMs = 25;
    private const int ClearSweepKeys = 96;
    private const int ClearSweepChunkGapMs = 12;
    private const byte VkHome = 0x24;
    private const byte VkDelete = 0x2E;
    private const byte VkInsert = 0x2D;
    private const byte VkControl = 0x11;
    private const byte VkA = 0x41;
    // Characters MARG's export dialog needs beyond letters and digits. VkKeyScanW
    // would not map these to the right unshifted keys on a non-US layout, so they
    // are spelled out as physical OEM keystrokes: (vk, shift).
    private static readonly Dictionary<char, (byte Vk, bool Shift)> PathChars = new()
    {
        [':']  = (0xBA, true),
        [';']  = (0xBA, false),
        ['\\'] = (0xDC, false),
        ['/']  = (0xBF, false),
        ['.']  = (0xBE, false),
        ['-']  = (0xBD, false),
        ['_']  = (0xBD, true),
        [' ']  = (0x20, false),
    };

    private static void TypeChar(char ch)
    {
        // For A–Z and 0–9 the character code equals the virtual-key code, so it is sent directly.
        if (ch is (>= 'A' and <= 'Z') or (>= '0' and <= '9'))
        {
            Win32.KeyVk((byte)ch);
            return;
        }
        // Characters outside letters, digits and this table are skipped silently.
        if (PathChars.TryGetValue(ch, out var k))
        {
            if (k.Shift) Win32.KeyChord(new byte[] { 0x10 }, k.Vk);   // VK_SHIFT
            else Win32.KeyVk(k.Vk);
        }
    }

    private static byte ResolveVk(string token) => RecipeKeys.Vk(token);
}
