namespace PmsCollector.Core.Upload;

/// <summary>
/// Which container an .xls file wears. There are export paths that write bare BIFF2-BIFF8 with no
/// OLE2 wrapper, and the agent, which cannot parse the BIFF, cannot tell those
/// apart from anything else merely by reading the worksheet: only the stream signatures can.
/// </summary>
public enum XlsContainer
{
    /// <summary>OLE2 compound file, workbook stream typical: what Excel itself writes.</summary>
    Ole2Biff8 = 0,

    /// <summary>
    /// BIFF2-BIFF8 with no OLE2 wrapper, recognised by a BOF-shaped first record.
    /// </summary>
    BareBiff2 = 1
}
