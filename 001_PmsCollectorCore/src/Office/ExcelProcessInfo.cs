namespace PmsCollector.Core.Office;

/// <summary>
/// One EXCEL.EXE as the reaper reads it: its main window title, whether it has a main window at
/// all, and the titles of every visible workbook window it owns (COM only names the active one).
/// </summary>
public sealed record ExcelProcessInfo(
    int Pid,
    string MainWindowTitle,
    bool HasMainWindow,
    IReadOnlyList<string> WorkbookTitles);
