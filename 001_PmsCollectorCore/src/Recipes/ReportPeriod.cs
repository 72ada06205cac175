using System.Globalization;

namespace PmsCollector.Core.Recipes;

/// <summary>
/// One calendar month a month-axis report (GSTR-1, GSTR-2B) is written once per month for.
/// </summary>
public readonly record struct ReportPeriod(DateTime From, DateTime To)
{
    /// <summary>MMYYYY for GSTR-2B's <c>getr2b</c> call — February 2026 is <c>022026</c>.</summary>
    public string GstnPeriod => From.ToString("MMyyyy", CultureInfo.InvariantCulture);

    /// <summary>YYYY-MM, the file-name suffix and the ledger key.</summary>
    public string Key => From.ToString("yyyy-MM", CultureInfo.InvariantCulture);

    /// <summary>"Feb 2026" — for the operator's summary only, never a file name or a ledger key.</summary>
    public override string ToString() => From.ToString("MMM yyyy", CultureInfo.InvariantCulture);
}

/// <summary>
/// The worklist for a month-axis report: calendar months from 1-Apr of the Fiscal Year containing
/// <paramref name="asOf"/> up to and including the month of <paramref name="asOf"/>, the last one clamped to
/// the run date.
/// </summary>
public static class PeriodPlan
{
    public static IReadOnlyList<ReportPeriod> MonthsToDate(DateTime asOf)
    {
        // Time of day is dropped so a run late on the last day still counts that day as inside the
        // last month's bound.
        var day = asOf.Date;
        // The loop starts at 1-Apr, so a run on 10-Apr yields just one period, 01-Apr to 10-Apr,
        // and a run on 31-Mar yields all twelve months.
        var fy = RecipeText.FyStart(day);
        var months = new List<ReportPeriod>();
        // Every month value is the first of a month, so AddMonths never shifts the day; the loop
        // always runs at least once, since 1-Apr is never after the day it came from.
        for (var month = fy; month <= day; month = month.AddMonths(1))
        {
            // The month's last day, e.g. 28-Feb-2026 for a February 2026 start.
            var end = month.AddMonths(1).AddDays(-1);
            // Only the current month is clamped: a run on 17-Jun gives a June period of 01-Jun to
            // 17-Jun, while earlier months keep their full end date.
            months.Add(new ReportPeriod(month, end < day ? end : day));
        }
        return months;
    }
}
