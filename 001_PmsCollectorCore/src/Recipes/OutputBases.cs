namespace PmsCollector.Core.Recipes;

/// <summary>
/// The folders an export may write to, named after the machine's own layout — a recipe never
/// writes a raw drive letter.
/// </summary>
public static class OutputBases
{
    /// <summary>The export directory, <c>MargDir\exportFolder\</c>.</summary>
    public const string ExportFolder = "exportFolder";

    /// <summary>The install directory itself (<c>MargDir\</c>). Where Marg writes the reports it
    /// generates itself — <c>HSN_2X.xls</c>, <c>expdata1.mdb</c>, <c>bs.mdb</c>.</summary>
    public const string MargDir = "margDir";

    /// <summary>Marg's public reports folder,
    /// <c>%PUBLIC%\Marg\…\Reports\Export\</c> — where the DTU path writes its exports.</summary>
    public const string PublicMargReports = "publicMargReports";

    /// <summary>True when <paramref name="value"/> is one of the bases in
    /// <see cref="All"/>.</summary>
    public static bool IsKnown(string value)
        => All.Contains(value, StringComparer.Ordinal);

    /// <summary>Every known output base's name.</summary>
    public static readonly IReadOnlyList<string> All = new[]
    {
        ExportFolder, MargDir, PublicMargReports,
    };
}
