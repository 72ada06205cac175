namespace PmsCollector.Core.Recipes;

/// <summary>A known-good MARG text renderer, described by the row pitch Pia measures off screen.
///
/// <para>A "profile" is a measured fact about how MARG draws text on a PC's screen, not a MARG release
/// label. A pack names which pitches it was calibrated at; <see cref="RenderProfileRegistry.Classify"/>
/// refuses any pitch not in the table, however plausible the value looks.
/// </para>
///
/// <para><see cref="RenderProfileRegistry.Validate"/> is the contract that makes the table safe to add a
/// row to.</para>
/// </summary>
public sealed class RenderProfileDef
{
    /// <summary>The name a pack's <c>renderProfiles</c> array carries, e.g. <c>ratio-0.875</c>.</summary>
    public string Name { get; set; } = "";

    /// <summary>The pitch band a measured value must fall inside (inclusive) to read as this profile.
    /// A band rather than a point, since a measurement need not land exactly on the band's centre.</summary>
    public double MinPitch { get; set; }

    /// <summary>
    /// Inclusive upper bound of the band; Validate requires it to be strictly greater than
    /// MinPitch.
    /// </summary>
    public double MaxPitch { get; set; }

    /// <summary>Whether the pitch is a live-checked fact rather than only a stated one; carried into the
    /// <see cref="ProfileVerdict"/>.</summary>
    public bool Calibrated { get; set; }

    /// <summary>Where this profile comes from — nothing parses it, it stays for the next operator to
    /// read in the file rather than in this code.</summary>
    public string? Note { get; set; }
}

/// <summary>The root of <c>profiles.json</c>.</summary>
public sealed class RenderProfilesFile
{
    /// <summary>
    /// An empty list here is the dead-pack case, which Validate rejects.
    /// </summary>
    public List<RenderProfileDef> Profiles { get; set; } = [];
}

/// <summary>
/// What measuring MARG's home screen yielded.
///
/// <para><paramref name="Pitch"/> is the row pitch in pixels, and is <c>null</c> when it could not be
/// measured — see <paramref name="Problem"/> — in which case it cannot be classified, only explained.</para>
/// </summary>
public sealed record RenderMetric(double? Pitch, int TextRows, string? Problem)
{
    /// <summary>The home screen could not be found on screen at all — MARG closed, another window in front,
    /// or its position could not be read. The pitch is undefined, not zero: a reader that treated it as a
    /// pitch would try to classify a measurement that was never taken.</summary>
    public static RenderMetric Unmeasurable(int rows, string problem) => new(null, rows, problem);
}

/// <summary>
/// The result of checking a pack against the desk's own MARG render, before anything is typed into MARG.
///
/// <para><see cref="Name"/> is the profile MARG's pitch falls inside (see
/// <see cref="RenderProfileDef.Calibrated"/> for whether that is a live-checked fact or only a stated
/// one); <see cref="Refusal"/> is set — and <see cref="Name"/> is not — when it falls outside the table
/// instead, or nothing could be measured at all. There is no in-between: a value either reads as a
/// profile the table explains or it is refused, however close it is.</para>
/// </summary>
public sealed record ProfileVerdict(
    string? Name,
    RenderMetric Metric,
    bool Calibrated,
    string? Refusal)
{
    /// <summary>
    /// Both conditions are checked, so a verdict carrying a name alongside a refusal still counts
    /// as not ok.
    /// </summary>
    public bool Ok => Name != null && Refusal == null;
}

/// <summary>
/// Classifies a <see cref="RenderMetric"/> against a version's known profile table. Pure — measuring the
/// pitch off the desk's screen happens elsewhere, so this and its boundary cases are tested without a screen.
/// </summary>
public static class RenderProfileRegistry
{
    /// <summary>
    /// Lower bound of the pitch range Validate accepts for any band edge, in pixels.
    /// </summary>
    public const double MinSanePitch = 5;

    /// <summary>
    /// Upper bound of the same range; a band reaching above it is rejected, not clamped.
    /// </summary>
    public const double MaxSanePitch = 60;

    /// <summary>Classifies <paramref name="metric"/> against <paramref name="profiles"/>, the pack's own
    /// table for the MARG version the desk declared.
    /// Pure; the table being empty is the dead-pack case, and <see cref="Validate"/> names it.</summary>
    public static ProfileVerdict Classify(RenderMetric metric, IReadOnlyList<RenderProfileDef> profiles)
    {
        // A stated problem wins even when a pitch is also present, so a half-failed measurement is
        // never classified.
        if (metric.Problem != null)
        {
            return new ProfileVerdict(
                null,
                metric,
                false,
                "Pia could not read MARG's home screen to check its text size — "
                + $"{metric.Problem}. Make sure MARG is open on the company home screen (the one with "
                + "the report list down the left) and that no other window covers it.");
        }

        // A null pitch with no problem text still refuses, only without a reason to give.
        if (metric.Pitch is not { } pitch)
        {
            return new ProfileVerdict(
                null,
                metric,
                false,
                "Pia could not read MARG's home screen to check its text size.");
        }

        // The first matching band wins; only Validate's no-overlap rule makes that the sole match,
        // since an unvalidated table could match more than one.
        var profile = profiles.FirstOrDefault(p => pitch >= p.MinPitch && pitch <= p.MaxPitch);
        if (profile == null)
        {
            // The refusal lists every known band, e.g. "ratio-0.875 12-13.5px", so the operator
            // can see how far off the reading was.
            var known = string.Join(", ", profiles.Select(p => $"{p.Name} {p.MinPitch:0.#}-{p.MaxPitch:0.#}px"));
            return new ProfileVerdict(
                null,
                metric,
                false,
                $"MARG is drawing its text at a size Pia has never seen (row pitch {pitch:0.00}px; " +
                $"known sizes: {known}).");
        }

        // Calibrated is copied from the matched profile; every refusal path sets it to false.
        return new ProfileVerdict(profile.Name, metric, profile.Calibrated, null);
    }

    /// <summary>A pack whose table is wrong can be refused for a good reason (MARG at a pitch nobody wrote
    /// down) or re-stamped for a bad one (a genuinely different size read as the same profile), so its
    /// table is held to these rules, not trusted on read:
    ///
    /// <list type="bullet">
    ///   <item>the table is not empty, and every profile has a name no other profile has — names are how a
    ///         refusal identifies a profile;</item>
    ///   <item>each band must be a real range, inside <see cref="MinSanePitch"/>-<see cref="MaxSanePitch"/>
    ///         (a text row pitch outside that is a measurement failure, not a size MARG was configured at);</item>
    ///   <item>bands must not overlap — an overlap means one profile claims a pitch belonging to another,
    ///         and <see cref="Classify"/> would be silently wrong about which one a given screen read as.</item>
    /// </list></summary>
    public static void Validate(IReadOnlyList<RenderProfileDef> profiles)
    {
        if (profiles.Count == 0)
        {
            throw new InvalidDataException("profiles.json declares no render profiles — every pack names one, so nothing could load");
        }

        // Names are compared case-insensitively, so "Ratio-0.875" and "ratio-0.875" count as
        // duplicates.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var profile in profiles)
        {
            if (string.IsNullOrWhiteSpace(profile.Name))
            {
                throw new InvalidDataException("a render profile has no name");
            }
            if (!names.Add(profile.Name))
            {
                throw new InvalidDataException($"render profile '{profile.Name}' is declared twice");
            }
            // An equal min and max is refused too, so a band can never be a single point.
            if (profile.MinPitch >= profile.MaxPitch)
            {
                throw new InvalidDataException(
                    $"render profile '{profile.Name}' has minPitch {profile.MinPitch} >= maxPitch {profile.MaxPitch}");
            }
            if (profile.MinPitch < MinSanePitch || profile.MaxPitch > MaxSanePitch)
            {
                throw new InvalidDataException(
                    $"render profile '{profile.Name}' band {profile.MinPitch}-{profile.MaxPitch}px is "
                    + $"outside the sane {MinSanePitch}-{MaxSanePitch}px range for a text row pitch");
            }
        }

        // Every ordered pair is checked, so each overlap is seen twice; the first one found
        // throws. Cost grows with the square of the table size.
        foreach (var a in profiles)
        {
            foreach (var b in profiles)
            {
                // Skips only the same object; two distinct profiles with identical bands still
                // count as overlapping.
                if (ReferenceEquals(a, b))
                {
                    continue;
                }
                // Bands are inclusive, so two bands that merely touch, such as 10-12 and 12-14,
                // count as overlapping, because a pitch of exactly 12 would match both.
                if (a.MinPitch <= b.MaxPitch && b.MinPitch <= a.MaxPitch)
                {
                    throw new InvalidDataException(
                        $"render profiles '{a.Name}' ({a.MinPitch}-{a.MaxPitch}) and '{b.Name}' "
                        + $"({b.MinPitch}-{b.MaxPitch}) overlap — one measured pitch must name exactly one profile");
                }
            }
        }
    }
}
