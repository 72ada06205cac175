using System.Text;

namespace PmsCollector.Core.Upload;

/// <summary>
/// Reads an .xls workbook far enough to verify an extract: its header row and how many data rows it holds.
///
/// Two containers are understood: BIFF8 inside an OLE2 compound file, and a bare BIFF2 stream.
/// Only what verification needs is decoded: the workbook stream, the shared-string table and the
/// cells' values. A BIFF2 stream holds no SST, so a label cell carries its text in its own record.
/// An unsupported record is passed over; a workbook that yields no cells reads as a failure.
/// </summary>
public static class XlsFile
{
    private static readonly byte[] Ole2Signature =
        new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 };   // OLE2 compound file signature

    // BIFF record ids.
    private const ushort Bof = 0x0009;
    private const ushort SstRec = 0x00FC;
    private const ushort Continue = 0x003C;
    private const ushort LabelSst = 0x00FD;
    private const ushort Label8 = 0x0204;
    private const ushort Number8 = 0x0203;
    private const ushort Rk = 0x027E;
    private const ushort MulRk = 0x00BD;
    private const ushort Formula = 0x0006;
    private const ushort Label2 = 0x0004;
    private const ushort Number2 = 0x0003;
    private const ushort Integer2 = 0x0002;

    /// <summary>The workbook at <paramref name="path"/>, or null with <paramref name="failure"/> held.</summary>
    public static XlsRead? Read(string path, out string? failure)
    {
        try { return Read(File.ReadAllBytes(path), out failure); }
        catch (Exception e) { failure = $"could not read {Path.GetFileName(path)}: {e.GetType().Name} {e.Message}"; return null; }
    }

    /// <summary>A workbook read from <paramref name="bytes"/> — an OLE2 compound file or a bare BIFF stream.</summary>
    public static XlsRead? Read(byte[] bytes, out string? failure)
    {
        failure = null;
        try
        {
            if (bytes.Length < 16) { failure = "file is too short to be a workbook"; return null; }
            if (bytes.AsSpan(0, 8).SequenceEqual(Ole2Signature))
            {
                var stream = Ole2.WorkbookStream(bytes, out var ole2Failure);
                if (stream is null) { failure = ole2Failure; return null; }
                return ReadCells(stream, XlsContainer.Ole2Biff8, out failure);
            }
            // A bare BIFF2 stream opens with its 0x0009 BOF record.
            if (BitConverter.ToUInt16(bytes, 0) == Bof)
                return ReadCells(bytes, XlsContainer.BareBiff2, out failure);
            failure = "not a workbook: neither an OLE2 compound file nor a BIFF stream (first bytes "
                      + BitConverter.ToString(bytes, 0, Math.Min(8, bytes.Length)) + ")";
            return null;
        }
        catch (Exception e)
        {
            failure = "workbook is malformed: " + e.GetType().Name + " " + e.Message;
            return null;
        }
    }

    /// <summary>True when the workbook reads and carries at least <paramref name="atLeast"/> data rows.</summary>
    public static bool VerifyRows(string path, int atLeast, out int rows, out string? failure)
    {
        rows = 0;
        var read = Read(path, out failure);
        if (read is null) return false;
        rows = read.DataRows;
        if (read.DataRows < atLeast)
        {
            failure = $"{Path.GetFileName(path)} holds {read.DataRows} data row(s), fewer than the {atLeast} this export must produce — "
                      + "a short file is how a truncated export looks from outside";
            return false;
        }
        return true;
    }

    private static XlsRead? ReadCells(byte[] stream, XlsContainer container, out string? failure)
    {
        failure = null;
        // The record list is walked twice, once for the SST and once for cells, so the lazy
        // enumeration is materialised.
        var records = Records(stream).ToList();
        if (records.Count == 0) { failure = "the workbook stream holds no BIFF records"; return null; }
        // A bare BIFF2 stream has no SST, so every LabelSst lookup in it would miss; an empty list
        // keeps indexing harmless.
        var sst = container == XlsContainer.Ole2Biff8 ? SharedStrings(records) : new List<string>();

        var cells = new Dictionary<(int Row, int Col), string>();
        foreach (var (id, body) in records)
        {
            switch (id)
            {
                case LabelSst when container == XlsContainer.Ole2Biff8 && body.Length >= 10:
                    // The SST index follows row, column and XF, the three 16-bit fields at offsets
                    // 0, 2 and 4.
                    var idx = (int)BitConverter.ToUInt32(body, 6);
                    // An index outside the table still records the cell as empty text, so the row
                    // counts toward the data rows.
                    Put(cells, body, idx >= 0 && idx < sst.Count ? sst[idx] : "");
                    break;
                case Label8 when container == XlsContainer.Ole2Biff8 && body.Length >= 8:
                    Put(cells, body, UnicodeString(body, 6, out _));
                    break;
                case Number8 when container == XlsContainer.Ole2Biff8 && body.Length >= 14:
                    Put(cells, body, Num(BitConverter.ToDouble(body, 6)));
                    break;
                case Rk when container == XlsContainer.Ole2Biff8 && body.Length >= 10:
                    Put(cells, body, Num(RkValue(BitConverter.ToUInt32(body, 6))));
                    break;
                case MulRk when container == XlsContainer.Ole2Biff8 && body.Length >= 6:
                    var row = BitConverter.ToUInt16(body, 0);
                    var col = (int)BitConverter.ToUInt16(body, 2);
                    var end = 4;
                    // The last two bytes of a MULRK body hold the last column, not an entry, so
                    // each 6-byte XF-plus-RK entry must end before them.
                    while (end + 6 <= body.Length - 2)
                    {
                        // The loop writes the dictionary directly because Put would take the
                        // column from offset 2 every time.
                        cells[(row, col)] = Num(RkValue(BitConverter.ToUInt32(body, end + 2)));
                        end += 6;
                        col++;
                    }
                    break;
                // FORMULA — numeric results only; a result whose bytes 6-7 and 12-13 mark it as a
                // string, boolean or error carries no value this reader takes up.
                case Formula when container == XlsContainer.Ole2Biff8 && body.Length >= 22:
                    // Bytes 12-13 of 0xFFFF mark a non-numeric result; any other value means bytes
                    // 6-13 are the double itself.
                    if (body[12] != 0xFF || body[13] != 0xFF)
                        Put(cells, body, Num(BitConverter.ToDouble(body, 6)));
                    break;
                case Label2 when container == XlsContainer.BareBiff2 && body.Length >= 8:
                    // BIFF2 cell records carry a 3-byte attribute block after row and column, so
                    // the length byte sits at 7 and the text at 8.
                    var n = body[7];
                    // A length that runs past the body yields empty text instead of a partial
                    // read.
                    var text = n > 0 && 8 + n <= body.Length ? Encoding.Latin1.GetString(body, 8, n) : "";
                    Put(cells, body, text);
                    break;
                case Number2 when container == XlsContainer.BareBiff2 && body.Length >= 15:
                    Put(cells, body, Num(BitConverter.ToDouble(body, 7)));
                    break;
                case Integer2 when container == XlsContainer.BareBiff2 && body.Length >= 9:
                    // BIFF2 INTEGER holds an unsigned 16-bit value, so it is read without sign.
                    Put(cells, body, BitConverter.ToUInt16(body, 7).ToString());
                    break;
            }
        }
        // A stream of records with no recognised cells is treated as unreadable rather than as an
        // empty sheet.
        if (cells.Count == 0) { failure = "the workbook holds no cells"; return null; }

        var headerRow = HeaderRow(cells);
        // Width runs from column 0 to the rightmost filled column, so a sheet starting at column B
        // still counts column A as blank.
        var width = cells.Keys.Max(k => k.Col) + 1;
        var header = Enumerable.Range(0, width).Select(c => cells.TryGetValue((headerRow, c), out var s) ? s.Trim() : "").ToList();
        // Data rows are distinct row numbers below the header; blank rows between them are not
        // counted, and rows above the header are ignored.
        var data = cells.Keys.Where(k => k.Row > headerRow).Select(k => k.Row).Distinct().Count();
        return new XlsRead(container, header, data, width);
    }

    /// <summary>The header row — the first one whose cells are filled across the whole width.</summary>
    private static int HeaderRow(IReadOnlyDictionary<(int Row, int Col), string> cells)
    {
        var width = cells.Keys.Max(k => k.Col) + 1;
        var maxRow = cells.Keys.Max(k => k.Row);
        for (var row = 0; row <= maxRow; row++)
            if (Enumerable.Range(0, width).Count(c => cells.TryGetValue((row, c), out var s) && !string.IsNullOrWhiteSpace(s)) == width)
                return row;
        // Falling back to row 0 means every later row counts as data, even when no header was
        // found.
        return 0;   // no fully populated row anywhere; fall back to the first one
    }

    private static void Put(IDictionary<(int, int), string> cells, byte[] body, string value)
        => cells[(BitConverter.ToUInt16(body, 0), BitConverter.ToUInt16(body, 2))] = value;

    /// <summary>A number as text — whole numbers without a fractional part.</summary>
    private static string Num(double d) => d == Math.Floor(d) && Math.Abs(d) < 1e15
        ? ((long)d).ToString()
        : d.ToString("0.######");

    private static IEnumerable<(ushort Id, byte[] Body)> Records(byte[] stream)
    {
        var at = 0;
        while (at + 4 <= stream.Length)
        {
            var id = BitConverter.ToUInt16(stream, at);
            var len = BitConverter.ToUInt16(stream, at + 2);
            // A record whose declared length runs past the stream ends the walk; everything before
            // it is still returned.
            if (at + 4 + len > stream.Length) yield break;
            var body = new byte[len];
            Array.Copy(stream, at + 4, body, 0, len);
            yield return (id, body);
            at += 4 + len;
        }
    }

    /// <summary>The SST — its unique strings, in index order.</summary>
    private static List<string> SharedStrings(List<(ushort Id, byte[] Body)> records)
    {
        var list = new List<string>();
        var sstAt = records.FindIndex(r => r.Id == SstRec);
        if (sstAt < 0) return list;
        // SST then its CONTINUE records, read record by record: string runs cross record
        // boundaries, and a CONTINUE that carries on a string's characters starts with a fresh
        // option byte saying whether they are one or two bytes each.
        var bodies = new List<byte[]> { records[sstAt].Body };
        for (var i = sstAt + 1; i < records.Count && records[i].Id == Continue; i++) bodies.Add(records[i].Body);
        // The SST body needs its 4-byte total count and 4-byte unique count before any strings.
        if (bodies[0].Length < 8) return list;
        // The unique count at offset 4, not the total at 0, is the number of entries to read.
        var count = (int)BitConverter.ToUInt32(bodies[0], 4);
        int rec = 0, pos = 8;
        for (var i = 0; i < count; i++)
        {
            // A boundary between two strings carries no option byte.
            if (pos >= bodies[rec].Length && ++rec < bodies.Count) pos = 0;
            // A string with no room left for its header ends the table early, leaving later
            // indices out of range.
            if (rec >= bodies.Count || pos + 3 > bodies[rec].Length) break;
            var body = bodies[rec];
            var chars = BitConverter.ToUInt16(body, pos);
            var flags = body[pos + 2];
            pos += 3;
            var runs = (flags & 0x08) != 0 && pos + 2 <= body.Length ? BitConverter.ToUInt16(body, pos) : 0;
            if ((flags & 0x08) != 0) pos += 2;
            var ext = (flags & 0x04) != 0 && pos + 4 <= body.Length ? BitConverter.ToInt32(body, pos) : 0;
            if ((flags & 0x04) != 0) pos += 4;
            var wide = (flags & 0x01) != 0;
            var text = new StringBuilder(chars);
            while (text.Length < chars)
            {
                if (pos >= body.Length)
                {
                    if (++rec >= bodies.Count) break;
                    body = bodies[rec];
                    wide = body.Length > 0 && (body[0] & 0x01) != 0;
                    pos = 1;
                    continue;
                }
                var take = Math.Min(chars - text.Length, (body.Length - pos) / (wide ? 2 : 1));
                // An odd byte left at the end of a record cannot hold a wide character.
                if (take == 0) break;
                text.Append(wide ? Encoding.Unicode.GetString(body, pos, take * 2) : Encoding.Latin1.GetString(body, pos, take));
                pos += take * (wide ? 2 : 1);
            }
            list.Add(text.ToString());
            // Rich-text runs (4 bytes each) and the extended block follow the characters, across
            // record boundaries as they fall.
            pos += runs * 4 + ext;
            while (rec < bodies.Count && pos > bodies[rec].Length) pos -= bodies[rec++].Length;
        }
        return list;
    }

    /// <summary>A BIFF8 unicode string at <paramref name="offset"/> — 2-byte length, flags, then chars.</summary>
    private static string UnicodeString(byte[] bytes, int offset, out int consumed)
    {
        consumed = 0;
        if (offset + 3 > bytes.Length) return "";
        var charCount = BitConverter.ToUInt16(bytes, offset);
        var flags = bytes[offset + 2];
        var widePacked = (flags & 0x01) != 0;
        var pos = offset + 3;
        var byteLen = widePacked ? charCount * 2 : charCount;
        // A string cut short by the buffer keeps its available characters; an odd trailing byte of
        // a wide string is dropped.
        if (pos + byteLen > bytes.Length) { byteLen = Math.Max(0, bytes.Length - pos); charCount = (ushort)(widePacked ? byteLen / 2 : byteLen); }
        consumed = 3 + byteLen;
        if (!widePacked) return Encoding.Latin1.GetString(bytes, pos, charCount);
        return Encoding.Unicode.GetString(bytes, pos, charCount * 2);
    }

    /// <summary>An RK value — a 30-bit integer or a 64-bit float's high half, divided by 100 when its low bit says so.</summary>
    private static double RkValue(uint rk)
    {
        var div100 = (rk & 0x01) != 0;
        var isInt = (rk & 0x02) != 0;
        double value;
        // Example: rk 0x0000000A has bit 1 set and bit 0 clear, giving 10 >> 2 = 2.
        if (isInt) value = (int)rk >> 2;   // arithmetic shift restores the sign of the 30-bit value
        else value = BitConverter.Int64BitsToDouble((long)(rk & 0xFFFFFFFC) << 32);
        return div100 ? value / 100.0 : value;
    }
}
