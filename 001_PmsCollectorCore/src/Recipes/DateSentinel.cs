using System;
using System.Collections.Generic;

namespace PmsCollector.Core.Recipes;

/// <summary>
/// A day printed as <c>dd-MM-yyyy</c>, and a sentinel day that differs from a target day on every
/// typed digit, so that typing the sentinel and then the target visibly changes each digit.
/// </summary>
public static class DateSentinel
{
    /// <summary>
    /// The eight digit positions of <c>HEAD + TAIL</c> — every character except the two separators.
    /// </summary>
    public static readonly IReadOnlyList<int> DigitSlots = new[] { 0, 1, 3, 4, 6, 7, 8, 9 };

    /// <summary>The digit positions that fall in the head.</summary>
    public static readonly IReadOnlyList<int> HeadDigitSlots = new[] { 0, 1, 3, 4, 6, 7 };

    /// <summary>The two digit positions that fall in the tail.</summary>
    public static readonly IReadOnlyList<int> TailDigitSlots = new[] { 8, 9 };

    /// <summary>
    /// The two printed halves of a date cell: <c>HEAD + TAIL</c> is the cell <c>dd-MM-yyyy</c>.
    /// </summary>
    public readonly record struct DateCellText(string Head, string Tail)
    {
        public string Full => Head + Tail;
    }

    /// <summary><paramref name="date"/> printed as <c>dd-MM-yyyy</c>, split after its eighth character.</summary>
    public static DateCellText Of(DateTime date)
    {
        // With the format "dd-MM-yyyy", the characters at 2 and 5 are the dashes, so s[..8] is
        // "dd-MM-yy" and s[8..] holds the last two year digits; for 7 March 2024 that gives
        // "07-03-20" and "24".
        var s = date.ToString("dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture);
        return new DateCellText(s[..8], s[8..]);
    }

    /// <summary>
    /// A day that differs from <paramref name="target"/> on EVERY digit position, so that typing
    /// the sentinel and then the target changes each printed digit.
    /// </summary>
    public static DateCellText SentinelFor(DateTime target)
    {
        // The day and month are varied through the same digit-distinctness search as the year.
        int day = FirstDiffering(1, 28, "00", target.Day);
        // Capping the day at 28 keeps every candidate valid in any month, so the DateTime built
        // below cannot throw for a combination like the 31st of February.
        int month = FirstDiffering(1, 12, "00", target.Month);
        int year = FirstDifferingYear(target.Year);
        // Searching day, month and year separately works because each part occupies its own digit
        // slots in the printed cell.
        var sentinel = Of(new DateTime(year, month, day));

        var s = Of(target).Full;

        // Every digit must differ: an identical digit shows no change when the target is typed.
        foreach (var posn in DigitSlots)
        {
            // This re-check compares the assembled cells slot by slot and throws if a digit still
            // matches, instead of handing back a sentinel that shows no change.
            if (sentinel.Full[posn] == s[posn])
                throw new InvalidOperationException(
                    $"sentinel '{sentinel.Full}' matches target '{s}' at position {posn}");
        }

        return sentinel;
    }

    /// <summary>
    /// The first value in <paramref name="lo"/>..<paramref name="hi"/> whose printed form differs
    /// from <paramref name="target"/> on every digit.
    /// </summary>
    static int FirstDiffering(int lo, int hi, string format, int target)
    {
        // Padding both sides to two digits makes 7 print as "07", so the leading zero is compared
        // as well; for a target of 10 the first day found is 01.
        var tgt = target.ToString(format);
        for (int candidate = lo; candidate <= hi; candidate++)
            if (DigitsAllDiffer(candidate.ToString(format), tgt))
                return candidate;
        throw new InvalidOperationException(
            $"no value in {lo}..{hi} differs digit-wise from {tgt}");
    }

    /// <summary>
    /// The nearest year, scanning downward first, whose printed form differs from
    /// <paramref name="target"/> on EVERY digit.
    /// </summary>
    static int FirstDifferingYear(int target)
    {
        var tgt = target.ToString("0000");
        // The year scan stays between 1000 and 9999, so every candidate prints as exactly four
        // digits and lines up slot for slot with the target.
        for (int y = target - 1; y >= 1000; y--)
            if (DigitsAllDiffer(y.ToString("0000"), tgt)) return y;
        for (int y = target + 1; y <= 9999; y++)
            if (DigitsAllDiffer(y.ToString("0000"), tgt)) return y;
        throw new InvalidOperationException($"no year differs digit-wise from {tgt}");
    }

    /// <summary>True only if every digit slot of the two printed forms differs.</summary>
    static bool DigitsAllDiffer(string candidate, string target)
    {
        // This loop relies on both strings having the same length, which holds because every
        // caller prints both sides with the same fixed-width format.
        for (int i = 0; i < target.Length; i++)
            if (candidate[i] == target[i])
                return false;
        return true;
    }
}
