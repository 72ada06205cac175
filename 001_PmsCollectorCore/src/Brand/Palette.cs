using System.Drawing;

namespace PmsCollector.Core.Brand;

/// <summary>
/// The colour system (tokens/colors.json)  -  environments, voice, reserved trust
/// colours, the desktop application's dark frame, plus the underlying scales needed for brass,
/// midnight  as <see cref="Color"/>s, to stay the system's own shade references (brass-600,
/// midnight-700...) rather than invented values.
///
/// The dark frame and the factual, never decorative Source-health colours are the two places this
/// palette carries meaning.  Studio and Correspondence share one brass voice colour and are told
/// apart structurally.
/// </summary>
public static class Palette
{
    /// <summary>Surface environments.</summary>
    public static class Env
    {
        /// <summary>The GST environment's understated warmth.</summary>
        public static readonly Color Ground = Color.FromArgb(255, 245, 241, 235);
        /// <summary>Active content surface.</summary>
        public static readonly Color Surface = Color.FromArgb(255, 255, 255, 255);
        /// <summary>Secondary content surface, idle lanes.</summary>
        public static readonly Color SurfaceSecondary = Color.FromArgb(255, 244, 242, 238);
        /// <summary>Inset surfaces  -  record rows, fields, in-window sections.</summary>
        public static readonly Color Sunken = Color.FromArgb(255, 232, 226, 216);
        /// <summary>
        /// Hairlines on the light environments; Border is the same value as Status.NeutralMuted, so
        /// a change here leaves that neutral out of step unless both move together.
        /// </summary>
        public static readonly Color Border = Color.FromArgb(255, 214, 207, 196);
        public static readonly Color BorderSubtle = Color.FromArgb(255, 232, 228, 220);

        /// <summary>The desktop application's dark frame  -  titlebar, sidebar, footer, the Work panel.</summary>
        public static readonly Color Frame = Color.FromArgb(255, 28, 27, 46); // midnight-900
        /// <summary>
        /// One step darker than Frame, equal to Midnight.Shade950, for the deepest parts of the
        /// frame.
        /// </summary>
        public static readonly Color FrameDeep = Color.FromArgb(255, 14, 13, 23); // midnight-950
        /// <summary>
        /// Equal to Midnight.Shade800; keep the two identical so the frame stays on the midnight
        /// scale.
        /// </summary>
        public static readonly Color FrameMuted = Color.FromArgb(255, 42, 41, 64); // midnight-800
        /// <summary>
        /// Same value as Env.Ground and Voice.Inverse, so text on the dark frame reads as the light
        /// ground colour.
        /// </summary>
        public static readonly Color FrameText = Color.FromArgb(255, 245, 241, 235);
        /// <summary>
        /// Matches Voice.InverseMuted and Midnight.Shade300; all three must change together.
        /// </summary>
        public static readonly Color FrameTextMuted = Color.FromArgb(255, 179, 177, 204); // midnight-300
        /// <summary>rgba(28,27,46,0.6)  -  the confirmation scrim.</summary>
        public static readonly Color Overlay = Color.FromArgb(153, 28, 27, 46);
    }

    /// <summary>Text hierarchy, and the shades copy is forbidden to exceed (tokens/colors.json textRules).</summary>
    public static class Voice
    {
        /// <summary>
        /// Primary copy colour; Emphasis is the only voice shade darker than this.
        /// </summary>
        public static readonly Color Primary = Color.FromArgb(255, 44, 62, 80); // slate-700
        public static readonly Color Secondary = Color.FromArgb(255, 90, 101, 119); // slate-500
        /// <summary>
        /// Shares its value with Status.Neutral, so tertiary text and the neutral status look the
        /// same.
        /// </summary>
        public static readonly Color Tertiary = Color.FromArgb(255, 138, 133, 128); // slate-300
        /// <summary>
        /// Too light to carry text that must be read; reserve it for ornament.
        /// </summary>
        public static readonly Color Muted = Color.FromArgb(255, 184, 180, 174); // decorative only
        public static readonly Color Emphasis = Color.FromArgb(255, 30, 30, 30); // near-black  -  structural
        public static readonly Color Inverse = Color.FromArgb(255, 245, 241, 235); // on the dark frame
        public static readonly Color InverseMuted = Color.FromArgb(255, 179, 177, 204); // midnight-300
    }

    /// <summary>The brass accent  -  "accent on the active instrument".  Never decorative.</summary>
    public static class Accent
    {
        /// <summary>
        /// The brass voice colour, equal to Brass.Shade600; Glow is this colour at alpha 89 (0.35 ×
        /// 255 ≈ 89).
        /// </summary>
        public static readonly Color Default = Color.FromArgb(255, 184, 151, 90); // brass-600
        public static readonly Color Pressed = Color.FromArgb(255, 160, 130, 74); // brass-700
        public static readonly Color Dark = Color.FromArgb(255, 107, 85, 48); // brass-900
        public static readonly Color Light = Color.FromArgb(255, 199, 170, 116); // brass-500
        /// <summary>rgba(184,151,90,0.35)</summary>
        public static readonly Color Glow = Color.FromArgb(89, 184, 151, 90);
        /// <summary>
        /// Equal to Brass.Shade100, and TintSubtle below equals Brass.Shade50.
        /// </summary>
        public static readonly Color Tint = Color.FromArgb(255, 245, 239, 224); // brass-100
        public static readonly Color TintSubtle = Color.FromArgb(255, 250, 247, 240); // brass-50
    }

    /// <summary>
    /// Reserved, high-contrast, factual.  Never used decoratively; always paired with an icon and a
    /// text word, so the meaning survives greyscale printing.
    /// </summary>
    public static class Status
    {
        /// <summary>
        /// Each status family pairs a strong colour with lighter tint and darker deep variants;
        /// keep each family distinct from the others so greyscale copy still relies on the icon and
        /// word.
        /// </summary>
        public static readonly Color Positive = Color.FromArgb(255, 45, 97, 71);
        public static readonly Color PositiveMuted = Color.FromArgb(255, 90, 150, 120); // "as of" figure
        public static readonly Color PositiveTint = Color.FromArgb(255, 240, 247, 243); // positive-200
        public static readonly Color PositiveDeep = Color.FromArgb(255, 28, 61, 46); // positive-900

        /// <summary>
        /// Caution and CautionMuted repeat LowConfidenceDeep and LowConfidence, so the amber and
        /// caution families share values.
        /// </summary>
        public static readonly Color Caution = Color.FromArgb(255, 180, 83, 9);
        public static readonly Color CautionMuted = Color.FromArgb(255, 245, 158, 11);
        public static readonly Color CautionTint = Color.FromArgb(255, 255, 251, 235); // caution-100

        /// <summary>
        /// Critical, the strongest alarm colour; CriticalTint is the fill behind it and
        /// CriticalDeep its darker text shade.
        /// </summary>
        public static readonly Color Critical = Color.FromArgb(255, 178, 34, 52);
        public static readonly Color CriticalMid = Color.FromArgb(255, 217, 79, 92);
        public static readonly Color CriticalTint = Color.FromArgb(255, 242, 232, 233); // critical-100
        public static readonly Color CriticalDeep = Color.FromArgb(255, 138, 22, 34); // critical-900

        public static readonly Color Neutral = Color.FromArgb(255, 138, 133, 128); // slate-300
        public static readonly Color NeutralTint = Color.FromArgb(255, 244, 242, 238); // neutral-200
        public static readonly Color NeutralMuted = Color.FromArgb(255, 214, 207, 196); // border

        /// <summary>
        /// Info is a separate blue family, kept apart from the brass accent.
        /// </summary>
        public static readonly Color Info = Color.FromArgb(255, 58, 110, 168); // the desktop connection link
        public static readonly Color InfoTint = Color.FromArgb(255, 234, 240, 247); // info-100
        public static readonly Color InfoMuted = Color.FromArgb(255, 194, 216, 237); // info-300

        /// <summary>
        /// The Source-health amber (low extraction confidence, turned tax re-check) has no
        /// non-badge fill or text scale in the system, so these are the colour basis's own
        /// definition: not a shade above, but this colour with its alpha forced to 255.
        /// </summary>
        public static readonly Color LowConfidence = Color.FromArgb(255, 245, 158, 11); // amber
        /// <summary>
        /// Amber-400 and amber-100 are listed here directly because, as noted above, no other scale
        /// defines them.
        /// </summary>
        public static readonly Color LowConfidenceMuted = Color.FromArgb(255, 251, 191, 36); // amber-400
        public static readonly Color LowConfidenceTint = Color.FromArgb(255, 254, 243, 199); // amber-100
        public static readonly Color LowConfidenceDeep = Color.FromArgb(255, 180, 83, 9); // caution-800
    }

    /// <summary>brass-50…900.</summary>
    public static class Brass
    {
        /// <summary>
        /// Brass shades run from lightest (50) to darkest (900); Accent values point into this
        /// scale and must stay identical to it.
        /// </summary>
        public static readonly Color Shade50 = Color.FromArgb(255, 250, 247, 240);
        public static readonly Color Shade100 = Color.FromArgb(255, 245, 239, 224);
        public static readonly Color Shade200 = Color.FromArgb(255, 237, 227, 203);
        public static readonly Color Shade300 = Color.FromArgb(255, 225, 210, 173);
        public static readonly Color Shade400 = Color.FromArgb(255, 212, 190, 144);
        public static readonly Color Shade500 = Color.FromArgb(255, 199, 170, 116);
        public static readonly Color Shade600 = Color.FromArgb(255, 184, 151, 90);
        public static readonly Color Shade700 = Color.FromArgb(255, 160, 130, 74);
        public static readonly Color Shade800 = Color.FromArgb(255, 138, 110, 61);
        public static readonly Color Shade900 = Color.FromArgb(255, 107, 85, 48);
    }

    /// <summary>midnight-50…950.</summary>
    public static class Midnight
    {
        /// <summary>
        /// Midnight shades run from lightest (50) to darkest (950); Env frame colours reuse 300,
        /// 800, 900 and 950.
        /// </summary>
        public static readonly Color Shade50 = Color.FromArgb(255, 245, 244, 248);
        public static readonly Color Shade100 = Color.FromArgb(255, 234, 234, 241);
        public static readonly Color Shade200 = Color.FromArgb(255, 213, 212, 227);
        public static readonly Color Shade300 = Color.FromArgb(255, 179, 177, 204);
        public static readonly Color Shade400 = Color.FromArgb(255, 142, 140, 176);
        public static readonly Color Shade500 = Color.FromArgb(255, 107, 105, 145);
        public static readonly Color Shade600 = Color.FromArgb(255, 80, 78, 114);
        public static readonly Color Shade700 = Color.FromArgb(255, 61, 59, 92);
        public static readonly Color Shade800 = Color.FromArgb(255, 42, 41, 64);
        public static readonly Color Shade900 = Color.FromArgb(255, 28, 27, 46);
        public static readonly Color Shade950 = Color.FromArgb(255, 14, 13, 23);
    }
}
