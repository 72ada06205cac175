namespace PmsCollector.Core.Upload;

/// <summary>Result of reading one .xls container: its kind, header and size.</summary>
public sealed record XlsRead(
    XlsContainer Container,
    IReadOnlyList<string> Header,
    int DataRows,
    int Columns);
