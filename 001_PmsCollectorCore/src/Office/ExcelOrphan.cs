using System.Text.RegularExpressions;

namespace PmsCollector.Core.Office;

/// <summary>
/// Decides which EXCEL.EXE processes the reaper may close, from their window titles alone: one
/// that shows no workbook (an orphan an answered alert left running), or one that shows only this
/// run's own exports. Anything showing another workbook belongs to a person and is left alone.
/// Titles are read in the forms Excel uses: "stock.xls - Excel", "stock.xls [Compatibility Mode] -
/// Excel", "Microsoft Excel - stock.xls", and a bare "Excel" or "Microsoft Excel" with no workbook.
/// </summary>
public static class ExcelOrphan
{
    /// <summary>One process and whether the reaper may close it.</summary>
    public sealed record Verdict(ExcelProcessInfo Process, bool Kill);

    // The application's own part of a title: "Excel - " before the workbook, " - Excel" after it,
    // or the whole title. The dash is required, so a workbook named "Excel report" keeps its name.
    private static readonly Regex AppName = new(
        @"^\s*(microsoft\s+)?excel\s*-\s+|\s+-\s*(microsoft\s+)?excel\s*$|^\s*(microsoft\s+)?excel\s*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // Excel's state tags: [Compatibility Mode], [Read-Only], [Protected View], [Group]...
    private static readonly Regex Tags = new(@"\[[^\]]*\]", RegexOptions.CultureInvariant);

    // The alert text mentions Excel and either asks to close it or says it is open or running;
    // "unable to open Excel" is a different alert and must not be answered Yes/No.
    private static readonly Regex MentionsExcel = new(@"\bexcel\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex SaysOpen = new(
        @"\bclose\b|\b(is|are)\s+(already\s+)?(open|running)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // Extensions Excel hides or shows depending on Explorer's setting; only these are dropped, so
    // "stock.2024" (extension hidden) and "stock.2024.xls" reduce alike.
    private static readonly HashSet<string> WorkbookExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".xls", ".xlsx", ".xlsm", ".xlsb", ".xlt", ".xltx", ".xltm", ".csv", ".txt", ".prn", ".xml", ".dbf",
    };

    /// <summary>
    /// A verdict for each process, in order. A process is closed when it shows no workbook, or when
    /// every workbook it shows is in <paramref name="ourStems"/> (keys made by <see cref="Stem"/>);
    /// with no stems only the no-workbook case closes.
    /// </summary>
    public static IReadOnlyList<Verdict> Judge(IEnumerable<ExcelProcessInfo> processes, ISet<string>? ourStems) =>
        processes.Select(p => new Verdict(p, MayClose(p, ourStems))).ToList();

    /// <summary>How many of these processes a person holds: the ones <see cref="Judge"/> spares.</summary>
    public static int PeopleCount(IEnumerable<ExcelProcessInfo> processes, ISet<string>? ourStems) =>
        Judge(processes, ourStems).Count(v => !v.Kill);

    /// <summary>True when the title names no workbook: empty, or Excel's own name alone.</summary>
    public static bool IsOrphan(string title) => WorkbookIn(title) is null;

    /// <summary>
    /// The key a workbook is known by in titles: the file name without an Excel-openable extension,
    /// trimmed and lower-cased, since Excel may show the name with or without its extension.
    /// </summary>
    public static string Stem(string fileName)
    {
        var name = fileName.Trim();
        var ext = Path.GetExtension(name);
        if (ext.Length > 0 && WorkbookExtensions.Contains(ext)) name = name[..^ext.Length];
        return name.Trim().ToLowerInvariant();
    }

    /// <summary>Whether a MARG alert's text is its "Excel is open, close it?" question.</summary>
    public static bool IsExcelOpenAlert(string text) =>
        MentionsExcel.IsMatch(text) && SaysOpen.IsMatch(text);

    private static bool MayClose(ExcelProcessInfo p, ISet<string>? ourStems)
    {
        // The main title says nothing once there is no main window to carry it.
        var titles = p.HasMainWindow ? p.WorkbookTitles.Append(p.MainWindowTitle) : p.WorkbookTitles;
        var shown = titles.Select(WorkbookIn).OfType<string>().Select(Stem).ToList();
        if (shown.Count == 0) return true;
        return ourStems is not null && shown.All(ourStems.Contains);
    }

    /// <summary>The workbook name a title shows, or null when it shows none.</summary>
    private static string? WorkbookIn(string title)
    {
        var rest = Tags.Replace(AppName.Replace(title, ""), "").Trim();
        return rest.Length == 0 ? null : rest;
    }
}
