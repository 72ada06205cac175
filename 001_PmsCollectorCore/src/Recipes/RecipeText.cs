namespace PmsCollector.Core.Recipes;

/// <summary>
/// The values a recipe's `textFrom` may name, resolved the same way on every PC.
///
/// <para>
/// Nothing here asks MARG anything: these are the day's own clock, the name the desk picked, and Pia's own
/// folder. The formatting lives in one place (<c>dd-MM-yyyy</c>, <c>dd/MM/yyyy</c>) and never in a recipe.
/// </para>
/// </summary>
public static class RecipeText
{
    /// <summary>
    /// The Fiscal Year containing <paramref name="asOf"/>: 01-Apr .. 31-Mar.
    /// </summary>
    public static DateTime FyStart(DateTime asOf) =>
        new DateTime(asOf.Month >= 4 ? asOf.Year : asOf.Year - 1, 4, 1);

    /// <summary>
    /// The last day before the next 1-Apr, so always 31-Mar; for 15-Jan-2026 the year runs
    /// 01-Apr-2025 to 31-Mar-2026.
    /// </summary>
    public static DateTime FyEnd(DateTime asOf) => FyStart(asOf).AddYears(1).AddDays(-1);

    /// <summary>
    /// True for the member-key sources that aren't meaningful outside a period loop: without a period,
    /// <see cref="Resolve"/> refuses them.
    /// </summary>
    public static bool IsPeriodSource(string key) => key is "periodFromSlash" or "periodToSlash";

    /// <summary>
    /// Must list every key Resolve handles other than the period keys, which fall through to
    /// IsPeriodSource; a key added to Resolve but not here reads as unknown to callers of this
    /// check.
    /// </summary>
    public static bool IsKnownSource(string key) => key switch
    {
        "fileName" or "fullPath" or "today" or "fyEnd"
        or "todayDigits" or "fyStart" or "fyStartSlash" or "todaySlash"
        or "todayCellHead" or "todayCellTail" or "fyEndCellHead" or "fyEndCellTail"
        or "sentinelCellHead" or "sentinelCellTail" or "fyStartCellHead" or "fyStartCellTail"
        or "fySentinelCellHead" or "fySentinelCellTail" or "fyEndSentinelCellHead" or "fyEndSentinelCellTail"
            => true,
        _ => IsPeriodSource(key),
    };

    /// <summary>dd/MM/yyyy, the form a MARG date box takes.</summary>
    private static string Slash(DateTime d) => d.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);

    /// <param name="fileName">The already-bounded token file name this run owns (see <c>FileNaming.TokenFileName</c>).</param>
    /// <param name="exportFolder">The desk's <c>export_folder</c>, exactly as written.</param>
    /// <param name="period">The month being written this call. Only the period keys need it; every other
    /// source ignores it, so a recipe with no <c>periodLoop</c> never names a period key at all.</param>
    public static string Resolve(string key, string fileName, string exportFolder, DateTime asOf, ReportPeriod? period = null) => key switch
    {
        // The dd/MM/yyyy form of the bounds each row below formats as dd-MM-yyyy.
        "fyStartSlash" => Slash(FyStart(asOf)),
        "todaySlash" => Slash(asOf),

        // A period loop sets these two for each of its months.
        "periodFromSlash" => Slash(period?.From ?? throw PeriodMissing(key)),
        "periodToSlash" => Slash(period?.To ?? throw PeriodMissing(key)),

        "fileName" => fileName,
        "fullPath" => Path.Combine(exportFolder, fileName),
        "today" => asOf.ToString("dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture),
        "fyStart" => FyStart(asOf).ToString("dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture),
        "fyEnd" => FyEnd(asOf).ToString("dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture),

        // The head/tail split a MARG date cell is written in. These pairs expand to one string at run
        // time, like every other textFrom, so nothing is special-cased anywhere downstream.
        "todayCellHead" => DateSentinel.Of(asOf).Head,
        "todayCellTail" => DateSentinel.Of(asOf).Tail,

        // The sentinel pair for the same day.
        "sentinelCellHead" => DateSentinel.SentinelFor(asOf).Head,
        "sentinelCellTail" => DateSentinel.SentinelFor(asOf).Tail,

        // The same pairs for the Fiscal Year boundaries.
        "fyStartCellHead" => DateSentinel.Of(FyStart(asOf)).Head,
        "fyStartCellTail" => DateSentinel.Of(FyStart(asOf)).Tail,
        "fySentinelCellHead" => DateSentinel.SentinelFor(FyStart(asOf)).Head,
        "fySentinelCellTail" => DateSentinel.SentinelFor(FyStart(asOf)).Tail,
        "fyEndCellHead" => DateSentinel.Of(FyEnd(asOf)).Head,
        "fyEndCellTail" => DateSentinel.Of(FyEnd(asOf)).Tail,
        "fyEndSentinelCellHead" => DateSentinel.SentinelFor(FyEnd(asOf)).Head,
        "fyEndSentinelCellTail" => DateSentinel.SentinelFor(FyEnd(asOf)).Tail,
        "todayDigits" => asOf.ToString("ddMMyyyy", System.Globalization.CultureInfo.InvariantCulture),

        _ => throw new System.ArgumentException($"unknown textFrom '{key}'"),
    };

    /// <summary>
    /// A period source outside a period loop. Named, not left to a NullReference
    /// (see <see cref="IsPeriodSource"/>).
    /// </summary>
    private static InvalidOperationException PeriodMissing(string key) =>
        new($"textFrom '{key}' only resolves inside a period loop, and no period is set");
}
