namespace PmsCollector.Core.Vision;

/// <summary>
/// Hunts an outcome template inside popup windows of the Marg screen.
///
/// <para>
/// A popup form is a SEPARATE top-level window, so a search that only looks
/// at the main window can miss what the popup shows.
/// </para>
///
/// <para>
/// So the outcome search widens: <see cref="Popups"/> picks the non-main
/// windows whose size could hold the template, and each of them is matched.
/// </para>
///
/// <para>
/// The main window is deliberately excluded.
/// </para>
/// </summary>
public static class OutcomeLocator
{
    /// <summary>
    /// Windows larger than this are not treated as popups.
    /// </summary>
    public const int MaxPopupWidth = 900;
    /// <summary>
    /// A window is dropped if either its width or its height exceeds these limits.
    /// </summary>
    public const int MaxPopupHeight = 700;

    /// <summary>
    /// How far a match may reach past a popup's bounds.
    /// </summary>
    public const int PopupSlack = 8;

    /// <summary>
    /// The popups that could plausibly hold an outcome, by size alone.
    /// </summary>
    public static IReadOnlyList<MargTopWindow> Popups(
        IEnumerable<MargTopWindow> windows, int templateWidth, int templateHeight)
    {
        // An empty window list gives an empty result.
        var hits = new List<MargTopWindow>();
        foreach (var w in windows)
        {
            if (w.IsMain)
            {
                continue;
            }
            var r = w.Rect;
            // Windows with a zero or negative size are skipped before any size test.
            if (r.Width <= 0 || r.Height <= 0)
            {
                continue;
            }
            if (r.Width > MaxPopupWidth || r.Height > MaxPopupHeight)
            {
                continue;
            }
            // The template may be larger than the popup by up to twice the slack. For example, a
            // 300 px wide popup still admits a 316 px wide template.
            if (r.Width + 2 * PopupSlack < templateWidth
                || r.Height + 2 * PopupSlack < templateHeight)
            {
                continue;
            }
            hits.Add(w);
        }
        return hits;
    }

    /// <summary>
    /// The first in-bounds match across the candidate popups, or null.
    /// </summary>
    public static (GrayHit Hit, MargTopWindow Window)? FindInPopups(
        byte[] screen, int screenWidth, int screenHeight,
        byte[] template, int templateWidth, int templateHeight,
        IEnumerable<MargTopWindow> windows, double minScore = 0.75)
    {
        // Popups are tried in the order the windows were given. The first match wins and later
        // popups are not searched.
        foreach (var popup in Popups(windows, templateWidth, templateHeight))
        {
            var hit = GrayMatch.Within(
                screen, screenWidth, screenHeight,
                template, templateWidth, templateHeight,
                popup.Rect, PopupSlack, minScore);
            if (hit is not null)
            {
                return (hit, popup);
            }
        }
        return null;
    }
}
