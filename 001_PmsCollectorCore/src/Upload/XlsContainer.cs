namespace PmsCollector.Core.Upload;

/// <summary>
/// Kind of .xls container found when reading a file; see XlsRead.
/// </summary>
public enum XlsContainer
{
    Readable,
    HtmlTable,
    Unrecognised
}
