namespace PmsCollector.Core.Upload;

/// <summary>
/// First line of a file, for the scan to check against what the package declares.
/// CSVs are first-line-as-columns; `.xls` reads as the column names its workbook carries,
/// so a workbook wearing a known name but carrying the wrong columns is caught client-side
/// like every other mismatch; `.dbf` carries its columns in its own header bytes; any other
/// extension has no header this reader knows and reads as <c>null</c>.
/// </summary>
public static class HeaderReader
{
    /// <summary>
    /// Headers that don't parse read as <b>the wrong kind of file</b> rather than
    /// unknown: every caller treats <c>null</c> as a mismatch, and “lodgings.xls” under a
    /// name the manifest wants is exactly what this exists to catch.
    /// </summary>
    public static IReadOnlyList<string>? Read(string path)
    {
        try
        {
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".csv":
                    // Only the first line is read lazily, so a large CSV is not loaded; an empty
                    // file yields null.
                    var line = File.ReadLines(path).FirstOrDefault();
                    // A plain comma split: a quoted column name containing a comma comes back as
                    // two names.
                    return line?.Split(',').Select(c => c.Trim().Trim('"')).ToList();
                case ".dbf":
                    return DbfFile.FieldNames(path);
                // The failure reason from the workbook reader is dropped here; only whether a
                // header came back matters to callers.
                case ".xls":
                {
                    // The OLE2 reader carries the columns the file's actual sheet carries.
                    var parsed = XlsFile.Read(path, out _);
                    return parsed?.Header;
                }
                default:
                    // Unknown extensions read as null, which every caller treats as the wrong kind
                    // of file.
                    return null;
            }
        }
        // A file some other process holds open (Excel will) reads as unavailable, and the same file
        // a few seconds later reads fine — a header must never be recorded from that.
        catch (Exception)
        {
            return null;
        }
    }
}
