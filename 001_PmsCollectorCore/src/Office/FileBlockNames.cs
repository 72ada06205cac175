namespace PmsCollector.Core.Office;

/// <summary>
/// The value names under FileBlock, with their absolute path for the Microsoft.Win32 registry
/// API (HKCU\Software\Microsoft\Office\16.0\Excel\Security\FileBlock).  Stable Microsoft
/// surface, not a guess.  No "T4Edit" name appears here, deliberately: the
/// render loop needs the binary to start at all and Excel never launches a .cnv file, so T4Edit
/// stays ClosedBlocked by design, exactly as on every other normal machine.  OpenInProtectedView
/// is deliberately not lifted either.
/// </summary>
public static class FileBlockNames
{
    /// <summary>
    /// These strings are registry value names and must match Office's spelling exactly, including
    /// the lowercase "and" in XL9597WorkbooksandTemplates.
    /// </summary>
    public const string XL2Worksheets = "XL2Worksheets";
    public const string XL3Worksheets = "XL3Worksheets";
    public const string XL4Worksheets = "XL4Worksheets";
    public const string XL4Workbooks = "XL4Workbooks";
    public const string XL95Workbooks = "XL95Workbooks";
    public const string XL9597WorkbooksAndTemplates = "XL9597WorkbooksandTemplates";
    public const string XL97Workbooks = "XL97Workbooks";
    public const string XL2Macros = "XL2Macros";
    public const string XL3Macros = "XL3Macros";
    public const string XL4Macros = "XL4Macros";
    public const string OpenInProtectedView = "OpenInProtectedView";

    /// <summary>
    /// A FileBlock value of 0 means no block, which is what a lift writes.
    /// </summary>
    public const int DoNotBlock = 0;

    /// <summary>
    /// Value 2: open, allow editing.
    /// </summary>
    public const int OpenAndAllowEditing = 2;
}
