using System;
using System.Drawing;
using PmsCollector.Core.Brand;

namespace PmsCollector.Editions;

/// <summary>The surfaces' colours and type, read from <see cref="Palette"/>.</summary>
/// <remarks>
/// Family is the first of the stack that resolves (Segoe UI Variable → Segoe UI → Tahoma).
/// </remarks>
internal static class Brand
{
    /// <summary>The desk outside the window.</summary>
    internal static Color Ground => Palette.Env.Ground;

    /// <summary>The written page.</summary>
    internal static Color Card => Palette.Env.Surface;

    /// <summary>
    /// A shade for recessed areas, below the page surface.
    /// </summary>
    internal static Color Sunken => Palette.Env.Sunken;

    /// <summary>A ruling.</summary>
    internal static Color Hairline => Palette.Env.Border;

    /// <summary>
    /// The window frame and its deeper shade, with the text colours that sit on them.
    /// </summary>
    internal static Color Frame => Palette.Env.Frame;
    internal static Color FrameDeep => Palette.Env.FrameDeep;
    internal static Color OnFrame => Palette.Env.FrameText;
    internal static Color OnFrameMuted => Palette.Env.FrameTextMuted;

    /// <summary>The ink of the page surface.</summary>
    internal static Color Ink => Palette.Voice.Primary;
    /// <summary>
    /// Lesser inks for secondary and muted text on the page.
    /// </summary>
    internal static Color InkSecondary => Palette.Voice.Secondary;
    internal static Color InkMuted => Palette.Voice.Muted;

    /// <summary>
    /// The accent for actions, its pressed state and a light tint of it.
    /// </summary>
    internal static Color Action => Palette.Accent.Default;
    internal static Color ActionPressed => Palette.Accent.Pressed;
    internal static Color ActionTint => Palette.Accent.Tint;
    /// <summary>
    /// Text on an action reuses the frame's text colour, so both must stay legible on their
    /// grounds.
    /// </summary>
    internal static Color OnAction => Palette.Env.FrameText;

    /// <summary>
    /// Status colours: success, failure and a light tint for caution.
    /// </summary>
    internal static Color Positive => Palette.Status.Positive;

    internal static Color Critical => Palette.Status.Critical;

    internal static Color CautionTint => Palette.Status.CautionTint;

    // -- type -------------------------------------------------------------------------------------------------------------------------------

    // One stack, in this preference order. The first that resolves on the box wins.
    private static readonly string[] Stack = ["Segoe UI Variable Display", "Segoe UI", "Tahoma"];

    /// <summary>
    /// Resolved once and cached; a race on first read only builds the same family twice.
    /// </summary>
    private static FontFamily? _resolved;
    private static FontFamily Family
    {
        get
        {
            // After the first resolution every font shares this family, so the stack is probed
            // once per process.
            if (_resolved is not null) return _resolved;
            foreach (var name in Stack)
            {
                // FontFamily throws ArgumentException for a name that is not installed, which is
                // what moves to the next entry.
                try { _resolved = new FontFamily(name); return _resolved; }
                catch (ArgumentException) { /* not installed: the next one */ }
            }
            // Cached as well, so a box with none of the three does not probe the stack again.
            _resolved = FontFamily.GenericSansSerif;   // bottoms out on whatever .NET has
            return _resolved;
        }
    }

    /// <summary>The product name.</summary>
    internal static Font Wordmark => new(Family, 19f, FontStyle.Bold, GraphicsUnit.Point);
    /// <summary>A step title, one step above <see cref="Body"/>.</summary>
    internal static Font Title => new(Family, 21f, FontStyle.Regular, GraphicsUnit.Point);
    /// <summary>
    /// Each getter builds a new Font on every read, so a caller owns and disposes what it takes.
    /// </summary>
    internal static Font Body => new(Family, 14.5f, FontStyle.Regular, GraphicsUnit.Point);
    internal static Font BodyStrong => new(Family, 14.5f, FontStyle.Bold, GraphicsUnit.Point);    // a label
    internal static Font Caption => new(Family, 12f, FontStyle.Regular, GraphicsUnit.Point);
    /// <summary>The data's hand: the generic monospace face, bold.</summary>
    internal static Font Mono => new(FontFamily.GenericMonospace, 17f, FontStyle.Bold, GraphicsUnit.Point);
}
