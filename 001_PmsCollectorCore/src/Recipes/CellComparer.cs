namespace PmsCollector.Core.Recipes;

/// <summary>
/// Reads what a single on-screen cell contains, for the case where the window always looks the
/// SAME no matter what is in it — Tally's “Display Closing Balance” check box, above all.
/// Nothing read from the window can tell “now checked” from “already checked”, so the ground
/// truth is the exported content, compared against what was there before.
///
/// No imaging dependency sits in this assembly, so the caller decodes its PNGs to raw grey bytes
/// and hands those here. Kept free of <c>System.Drawing</c> so it stays unit-testable.
/// </summary>
public static class CellComparer
{
    /// <summary>Mean absolute difference per slot of two same-sized greyscale crops, as a fraction
    /// of full scale (0 = identical, 1 = every pixel saturated). The crop is split into
    /// <paramref name="slots"/> equal vertical bands, so a value that is present here and absent
    /// there — one balance column among three — is measured on its own band and is not averaged
    /// into a mostly-empty row's total.</summary>
    public static double[] SlotDeltas(byte[] before, byte[] after, int width, int height, int slots)
    {
        // Both crops must be exactly width×height, one byte per pixel, row-major.
        if (before.Length != width * height || after.Length != width * height)
            throw new ArgumentException($"crops are not {width}x{height}");
        // At least one pixel column per slot, so every band is non-empty and n is never zero in
        // practice.
        if (slots < 1 || width < slots)
            throw new ArgumentException($"{width}px cannot be split into {slots} slots");
        var deltas = new double[slots];
        for (var s = 0; s < slots; s++)
        {
            // Integer band edges spread the remainder across bands. Example: width 10 with 3 slots
            // gives edges 0, 3, 6, 10, so the last band is 4 px wide.
            var x0 = s * width / slots;
            var x1 = (s + 1) * width / slots;
            long sum = 0;
            var n = 0;
            for (var y = 0; y < height; y++)
            {
                var row = y * width;
                for (var x = x0; x < x1; x++)
                {
                    // Differences are taken in int before Math.Abs, so bytes never wrap around.
                    // The sum is a long, so a large crop cannot overflow it.
                    sum += Math.Abs(before[row + x] - after[row + x]);
                    n++;
                }
            }
            // Example: a 4-pixel band whose pixels each differ by 51 gives 204/(255·4) = 0.2.
            deltas[s] = n == 0 ? 0d : sum / (255d * n);
        }
        return deltas;
    }

    /// <summary>The slot indices a recipe named as expected to CHANGE, whose measured difference
    /// falls below its floor — i.e. the content the export was supposed to put in them is, by
    /// this measure, still the content that was already there. Empty means the export did what
    /// its catalog entry says it does; non-empty means it ran and produced a file lacking the
    /// very data it was asked for.</summary>
    public static IReadOnlyList<int> StaleSlots(double[] deltas, CellVerifySpec spec)
        => spec.Changed.Where(slot => deltas[slot] < spec.MinDelta).ToList();

    /// <summary>How <see cref="SlotDeltas"/> rendered to three places, for error text and the
    /// detail file — a number the operator can read against the floor its recipe declares.</summary>
    public static string Describe(double[] deltas)
        => "[" + string.Join(" ", deltas.Select(d => d.ToString("0.000"))) + "]";
}
