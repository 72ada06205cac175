namespace PmsCollector.Core.Recipes;

/// <summary>
/// The sources a report can be taken from. An install's burst tries them cheapest-first.
/// </summary>
public static class Channels
{
    /// <summary>C2R back-office reporting (<c>.rprx</c>) — the first channel tried.</summary>
    public const string C2r = "c2r";

    /// <summary>Marg's own GST filing exports.</summary>
    public const string Gst = "gst";

    /// <summary>The DTU interface — for an installation that has it.</summary>
    public const string Dtu = "dtu";

    /// <summary>Export through Excel — the last channel tried.</summary>
    public const string Excel = "excel";

    /// <summary>
    /// Every channel a record's <c>source</c> label may name, cheapest first.
    /// </summary>
    public static readonly IReadOnlyList<string> All = new[] { C2r, Gst, Dtu, Excel };
}
