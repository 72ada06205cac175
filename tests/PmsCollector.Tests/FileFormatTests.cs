using System.Text;
using PmsCollector.Core.Recipes;
using PmsCollector.Core.Upload;
using PmsCollector.Core.Verify;
using Xunit;

namespace PmsCollector.Tests;

/// <summary>The .xls (OLE2/BIFF8 and bare BIFF2) and .dbf files MARG writes, as the verifier reads them back.</summary>
public sealed class FileFormatTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "fmt-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Because this is static, one cutoff serves every test in the class. Files written during a
    /// test are newer than it, and the back-dated one is older.
    /// </summary>
    private static readonly DateTime Since = DateTime.Now.AddMinutes(-1);

    public FileFormatTests() => Directory.CreateDirectory(_root);

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private string Write(string relative, byte[] bytes)
    {
        var path = Path.Combine(_root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    // ---- BIFF ---------------------------------------------------------------------------------

    private static byte[] Cat(params byte[][] parts) => parts.SelectMany(p => p).ToArray();
    /// <summary>
    /// BitConverter writes in the machine's byte order, and these layouts must be little-endian, so
    /// they hold only on a little-endian host.
    /// </summary>
    private static byte[] U16(int v) => BitConverter.GetBytes((ushort)v);
    private static byte[] U32(uint v) => BitConverter.GetBytes(v);
    /// <summary>
    /// A BIFF record is a 16-bit id, a 16-bit body length, then the body.
    /// </summary>
    private static byte[] Rec(int id, params byte[][] body) => Cat(U16(id), U16(body.Sum(b => b.Length)), Cat(body));
    /// <summary>
    /// The cell head is row, column, then format index 0.
    /// </summary>
    private static byte[] Cell(int row, int col) => Cat(U16(row), U16(col), U16(0));
    private static byte[] LabelSst(int row, int col, uint index) => Rec(0x00FD, Cell(row, col), U32(index));
    /// <summary>
    /// An RK keeps a 30-bit integer above two flag bits: bit 1 marks an integer, bit 0 divides by
    /// 100. RkInt(123400, true) reads as 1234. The value must fit in 30 bits, or the shift drops
    /// its top bits.
    /// </summary>
    private static uint RkInt(int value, bool div100 = false) => (uint)(value << 2) | 0x02u | (div100 ? 1u : 0u);

    /// <summary>
    /// A BIFF8 string is a 16-bit character count, an option byte (1 for UTF-16LE, 0 for one byte
    /// per character), then the characters.
    /// </summary>
    private static byte[] Str(string s, bool wide) =>
        Cat(U16(s.Length), [(byte)(wide ? 1 : 0)], wide ? Encoding.Unicode.GetBytes(s) : Encoding.ASCII.GetBytes(s));

    /// <summary>BIFF8 workbook stream: BOF, an SST (one wide entry), the given cells, EOF.</summary>
    private static byte[] Biff8(params byte[][] cells) =>
        Biff8([("Stock as on 31-07-2025", false), ("Item", true), ("Qty", false), ("Paracetamol 500", false), ("Cetirizine", false)], cells);

    /// <summary>
    /// The same with an SST of <paramref name="strings"/>, cut as Excel cuts it into records of at
    /// most 8224 bytes: a string's 3-byte head never splits, and a string whose characters run over
    /// carries on in a CONTINUE that opens with its own option byte — here always the other width.
    /// </summary>
    private static byte[] Biff8((string Text, bool Wide)[] strings, params byte[][] cells)
    {
        var sst = new List<byte[]>();
        // The SST body opens with the total count and the unique count, both the number of strings
        // here.
        var body = new List<byte>(Cat(U32((uint)strings.Length), U32((uint)strings.Length)));
        // The first record is the SST, and each record after it is a CONTINUE.
        void Flush() { sst.Add(Rec(sst.Count == 0 ? 0x00FC : 0x003C, body.ToArray())); body.Clear(); }
        foreach (var (text, wideAtStart) in strings)
        {
            var wide = wideAtStart;
            // The 3-byte head and at least one character must fit, or the record is closed first,
            // so a head never splits.
            if (body.Count + 3 + (wide ? 2 : 1) > 8224) Flush();
            body.AddRange(Str(text, wide).Take(3));
            for (var at = 0; ; wide = !wide)
            {
                // This is the number of characters that still fit; a wide character takes 2 of the
                // bytes left.
                var take = Math.Min(text.Length - at, (8224 - body.Count) / (wide ? 2 : 1));
                body.AddRange(Str(text.Substring(at, take), wide).Skip(3));
                if ((at += take) == text.Length) break;
                Flush();
                // The option byte names the width of the next part, the opposite of the part just
                // written.
                body.Add((byte)(wide ? 0 : 1));
            }
        }
        Flush();
        // A BOF with version 0x0600 and type 0x0005 opens BIFF8 workbook globals, and the empty
        // 0x000A record is the EOF.
        return Cat(Rec(0x0809, U16(0x0600), U16(0x0005), new byte[12]), Cat(sst.ToArray()), Cat(cells), Rec(0x000A));
    }

    /// <summary>A title line, then the header Item/Qty, then three item rows.</summary>
    private static byte[] StockSheet() => Biff8(
        LabelSst(0, 0, 0),
        LabelSst(1, 0, 1), LabelSst(1, 1, 2),
        LabelSst(2, 0, 3), Rec(0x0203, Cell(2, 1), BitConverter.GetBytes(12.0)),
        LabelSst(3, 0, 4), Rec(0x0203, Cell(3, 1), BitConverter.GetBytes(2.5)),
        LabelSst(5, 0, 3), Rec(0x0203, Cell(5, 1), BitConverter.GetBytes(7.0)));

    /// <summary>A bare BIFF2 stream: BOF, LABEL/INTEGER/NUMBER cells, EOF.</summary>
    private static byte[] Biff2Sheet()
    {
        // In BIFF2, a cell is row, column, then 3 attribute bytes.
        static byte[] Attr(int row, int col) => Cat(U16(row), U16(col), new byte[3]);
        static byte[] Label(int row, int col, string text) => Rec(0x0004, Attr(row, col), [(byte)text.Length], Encoding.ASCII.GetBytes(text));
        // After a BIFF2 BOF come LABEL (0x0004, one-byte length), INTEGER (0x0002) and NUMBER
        // (0x0003) cells.
        return Cat(
            Rec(0x0009, U16(0x0002), U16(0x0010)),
            Label(0, 0, "Code"), Label(0, 1, "Name"), Label(0, 2, "Stock"),
            Rec(0x0002, Attr(1, 0), U16(101)), Label(1, 1, "Dolo 650"), Rec(0x0003, Attr(1, 2), BitConverter.GetBytes(40.5)),
            Rec(0x0002, Attr(2, 0), U16(102)), Label(2, 1, "Zincovit"), Rec(0x0003, Attr(2, 2), BitConverter.GetBytes(12.0)),
            Rec(0x000A));
    }

    // ---- OLE2 compound file (version 3, 512-byte sectors; or version 4, 4096-byte sectors) -------

    private const uint End = 0xFFFFFFFE, Free = 0xFFFFFFFF;

    /// <summary>
    /// One FAT sector, one directory sector, then the stream: in regular sectors when it reaches
    /// the 4096-byte cutoff, otherwise in the root's mini-stream behind a mini-FAT sector. Sectors
    /// are 2^<paramref name="shift"/> bytes; shift 12 makes a version-4 file, whose header fills
    /// the whole first sector.
    /// </summary>
    private static byte[] Ole2(byte[] stream, string name = "Workbook", int shift = 9)
    {
        var size = 1 << shift;
        // A stream below the header's 4096-byte cutoff belongs in the mini-stream.
        var mini = stream.Length < 4096;
        // The stream is padded to whole 64-byte mini sectors.
        var data = mini ? Cat(stream, new byte[(64 - stream.Length % 64) % 64]) : stream;
        // Sector 0 is the FAT, sector 1 the directory, sector 2 the mini-FAT when there is one;
        // data follows.
        var dataStart = mini ? 3u : 2u;
        var dataSectors = (data.Length + size - 1) / size;

        // One FAT sector holds size/4 entries, so the data must fit in the sectors left, for
        // example 126 sectors of 512 bytes with no mini-FAT.
        var fat = Enumerable.Repeat(Free, size / 4).ToArray();
        // 0xFFFFFFFD marks the sector that holds the FAT itself.
        fat[0] = 0xFFFFFFFD;
        fat[1] = End;
        if (mini) fat[2] = End;
        // Each data sector chains to the next, and the last one ends the chain.
        for (var i = 0; i < dataSectors; i++) fat[dataStart + i] = i == dataSectors - 1 ? End : dataStart + (uint)i + 1;

        var miniFat = Enumerable.Repeat(Free, size / 4).ToArray();
        var miniSectors = data.Length / 64;
        for (var i = 0; mini && i < miniSectors; i++) miniFat[i] = i == miniSectors - 1 ? End : (uint)i + 1;

        // A directory entry is 128 bytes: the UTF-16 name, the name's byte length with its
        // terminator at 64, the type at 66, no siblings at 68 and 72, the child at 76, the start
        // sector at 116 and the size at 120.
        static byte[] Entry(string entryName, byte type, uint child, uint start, uint size)
        {
            var e = new byte[128];
            Encoding.Unicode.GetBytes(entryName).CopyTo(e, 0);
            U16((entryName.Length + 1) * 2).CopyTo(e, 64);
            e[66] = type;
            U32(Free).CopyTo(e, 68);
            U32(Free).CopyTo(e, 72);
            U32(child).CopyTo(e, 76);
            U32(start).CopyTo(e, 116);
            U32(size).CopyTo(e, 120);
            return e;
        }
        // The root (type 5) has the stream as its child and owns the mini-stream. The stream (type
        // 2) starts at mini sector 0 or at the first data sector.
        var directory = Cat(
            Entry("Root Entry", 5, 1, mini ? dataStart : End, mini ? (uint)data.Length : 0),
            Entry(name, 2, Free, mini ? 0 : dataStart, (uint)stream.Length),
            new byte[size - 256]);

        var header = new byte[size];
        new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 }.CopyTo(header, 0);
        // Minor version 0x3E, major version 3 or 4, byte-order mark 0xFFFE, the sector shift, then
        // a mini sector shift of 6 (64 bytes).
        U16(0x003E).CopyTo(header, 24);
        U16(shift == 12 ? 4 : 3).CopyTo(header, 26);
        U16(0xFFFE).CopyTo(header, 28);
        U16(shift).CopyTo(header, 30);
        U16(6).CopyTo(header, 32);
        U32(1).CopyTo(header, 44);          // FAT sectors
        U32(1).CopyTo(header, 48);          // directory start
        U32(4096).CopyTo(header, 56);       // mini-stream cutoff
        // These are the mini-FAT's first sector and its sector count; a file with no mini-stream
        // has neither.
        U32(mini ? 2 : End).CopyTo(header, 60);
        U32(mini ? 1u : 0u).CopyTo(header, 64);
        U32(End).CopyTo(header, 68);        // no DIFAT sectors
        // The first DIFAT slot in the header names sector 0 as the one FAT sector.
        for (var i = 0; i < 109; i++) U32(i == 0 ? 0 : Free).CopyTo(header, 76 + i * 4);

        // The last data sector is padded out to full size.
        return Cat(
            header,
            fat.SelectMany(U32).ToArray(),
            directory,
            mini ? miniFat.SelectMany(U32).ToArray() : [],
            data, new byte[dataSectors * size - data.Length]);
    }

    // ---- DBF (dBASE III) ----------------------------------------------------------------------

    /// <summary>Fields GSTIN C(15) and TAXVAL N(12); <paramref name="declared"/> in the header, <paramref name="present"/> written.</summary>
    private static byte[] Dbf(int declared, int present, bool eof = true, int? headerSize = null)
    {
        static byte[] Field(string name, char type, byte length)
        {
            var f = new byte[32];
            Encoding.ASCII.GetBytes(name).CopyTo(f, 0);
            f[11] = (byte)type;
            f[16] = length;
            return f;
        }
        var head = new byte[32];
        // Version byte 0x03 heads a DBF with no memo file.
        head[0] = 0x03;
        U32((uint)declared).CopyTo(head, 4);
        // The header is 32 bytes, plus 32 per field and one terminator: 97 by default.
        U16(headerSize ?? 32 + 2 * 32 + 1).CopyTo(head, 8);
        // A record is the deletion flag plus both fields: 1 + 15 + 12 = 28 bytes.
        U16(1 + 15 + 12).CopyTo(head, 10);
        // A leading space marks a live record, and the value is right-aligned in 12 characters:
        // 100.50, 201.00 and so on.
        var records = Enumerable.Range(0, present)
            .SelectMany(i => Encoding.ASCII.GetBytes(" 27AAPFU0939F1ZV" + (100.5 * (i + 1)).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture).PadLeft(12)))
            .ToArray();
        // 0x0D ends the field list, and 0x1A marks the end of the file.
        return Cat(head, Field("GSTIN", 'C', 15), Field("TAXVAL", 'N', 12), [0x0D], records, eof ? [0x1A] : []);
    }

    // ---- the jobs ------------------------------------------------------------------------------

    [Fact]
    public void File_pickup_keeps_the_workbooks_that_read_and_leaves_out_a_torn_one()
    {
        var good = Ole2(StockSheet());
        Write("marg/reports/stock.xls", good);
        // 600 bytes keep the 512-byte header but tear the FAT sector that follows it.
        Write("marg/reports/stock2.xls", good.Take(600).ToArray());
        // It is back-dated past the cutoff, so it is not picked up at all, not even as left out.
        File.SetLastWriteTime(Write("marg/reports/older.xls", good), DateTime.Now.AddDays(-2));
        var recipe = new ReportRecipe { Key = "stock", FileName = "stock", OutputBase = "margDir", OutputDir = "reports", OutputGlob = "*.xls" };
        var outFolder = Path.Combine(_root, "out");

        var result = FilePickup.Collect(recipe, Path.Combine(_root, "marg"), outFolder, outFolder, Since);

        Assert.True(result.Ok, result.Failure);
        Assert.Equal(new[] { Path.Combine(outFolder, "stock.xls") }, result.Files);
        Assert.Equal(good, File.ReadAllBytes(result.Files[0]));
        // These are the three item rows; the title and header lines do not count.
        Assert.Equal(3, result.Rows);
        Assert.Equal(new[] { "stock.xls" }, result.Sources);
        Assert.Contains("1 left out: stock2.xls: OLE2 file has no readable FAT", result.Note);
        Assert.Equal(result.Files, Directory.GetFiles(outFolder)); // the torn copy is not left to be staged

        // A recipe on the export folder (its default base), with no export folder given: refused with the reason.
        recipe.OutputBase = null;
        var unplaced = FilePickup.Collect(recipe, Path.Combine(_root, "marg"), null, outFolder, Since);
        Assert.False(unplaced.Ok);
        Assert.Contains("export folder is not set", unplaced.Failure);
    }

    [Fact]
    public void Dtu_pickup_counts_declared_rows_and_leaves_out_a_torn_dbf()
    {
        Write("marg/gstr2b/b2b.dbf", Dbf(declared: 3, present: 3));
        // This declares 5 records but carries 2: 97 + 2×28 + 1 = 154 bytes, against the 238 its
        // header calls for.
        Write("marg/gstr2b/cdnr.dbf", Dbf(declared: 5, present: 2));
        var recipe = new ReportRecipe { Key = "gstr2b", FileName = "gstr2b", Channel = "dtu", OutputDir = "gstr2b", OutputGlob = "*.dbf" };
        var outFolder = Path.Combine(_root, "out");

        var result = DtuPickup.Collect(recipe, Path.Combine(_root, "marg"), outFolder, Since);

        Assert.True(result.Ok, result.Failure);
        Assert.Equal(new[] { Path.Combine(outFolder, "b2b.dbf") }, result.Files);
        // Rows are counted from the kept file alone.
        Assert.Equal(3, result.Rows);
        Assert.Contains("cdnr.dbf: dbf declares 5 records of 28B after a 97B header", result.Note);
        Assert.False(File.Exists(Path.Combine(outFolder, "cdnr.dbf")));
    }

    // ---- the readers ---------------------------------------------------------------------------

    [Fact]
    public void A_workbook_in_regular_sectors_decodes_every_cell_record_kind_in_its_header()
    {
        var sheet = Biff8(
            Rec(0x00EB, new byte[4200]),   // an unknown record, large enough to leave the mini-stream
            LabelSst(0, 0, 0),
            LabelSst(1, 0, 1),
            Rec(0x0204, Cell(1, 1), Str("Batch", false)),
            Rec(0x0203, Cell(1, 2), BitConverter.GetBytes(2024.0)),
            Rec(0x027E, Cell(1, 3), U32(RkInt(123400, div100: true))),
            Rec(0x00BD, U16(1), U16(4), U16(0), U32(RkInt(7)), U16(0), U32(0x40000000), U16(5)), // 7, then 2.0 as a float RK
            Rec(0x0006, Cell(1, 6), BitConverter.GetBytes(99.0), new byte[8]),
            Rec(0x0006, Cell(2, 6), [0, 0, 0, 0, 0, 0, 0xFF, 0xFF], new byte[8]),                // a string result: no value
            LabelSst(2, 0, 3), LabelSst(3, 0, 4));
        // At 4096 bytes or more the workbook goes to regular sectors, which is the path under
        // test.
        Assert.True(sheet.Length >= 4096);

        var read = XlsFile.Read(Ole2(sheet), out var failure);

        Assert.True(read is not null, failure);
        Assert.Equal(XlsContainer.Ole2Biff8, read.Container);
        // Row 0 is the title, so row 1 is the header, with one column from each record kind.
        Assert.Equal(new[] { "Item", "Batch", "2024", "1234", "7", "2", "99" }, read.Header);
        Assert.Equal(2, read.DataRows);
        Assert.Equal(7, read.Columns);
    }

    [Fact]
    public void Shared_strings_that_run_into_continue_records_read_in_full()
    {
        // 900 strings of 8 characters, every fifth wide: the SST fills its 8224 bytes four
        // characters into "Item 651", whose other four follow in a CONTINUE as wide characters.
        var strings = Enumerable.Range(0, 900).Select(i => (Text: $"Item {i:D3}", Wide: i % 5 == 0)).ToArray();
        var header = Enumerable.Range(0, 900).Select(c => LabelSst(0, c, (uint)c)).ToArray();
        var sheet = Biff8(strings, [.. header,
            LabelSst(1, 0, 651), Rec(0x0203, Cell(1, 1), BitConverter.GetBytes(12.0)),
            LabelSst(2, 0, 899), Rec(0x0203, Cell(2, 1), BitConverter.GetBytes(7.0))]);

        var read = XlsFile.Read(Ole2(sheet), out var failure);

        Assert.True(read is not null, failure);
        Assert.Equal(strings.Select(s => s.Text), read.Header);
        Assert.Equal(2, read.DataRows);
    }

    [Fact]
    public void A_version_4_compound_file_with_4096_byte_sectors_reads()
    {
        // The sectors are 4096 bytes here, but the stream is still under the cutoff and goes to
        // the mini-stream.
        var read = XlsFile.Read(Ole2(StockSheet(), shift: 12), out var failure);

        Assert.True(read is not null, failure);
        Assert.Equal(new[] { "Item", "Qty" }, read.Header);
        Assert.Equal(3, read.DataRows);
    }

    [Fact]
    public void A_bare_biff2_stream_reads_without_an_ole2_wrapper()
    {
        var read = XlsFile.Read(Biff2Sheet(), out var failure);

        Assert.True(read is not null, failure);
        Assert.Equal(XlsContainer.BareBiff2, read.Container);
        Assert.Equal(new[] { "Code", "Name", "Stock" }, read.Header);
        Assert.Equal(2, read.DataRows);
    }

    [Theory]
    [InlineData("short", "file is too short to be a workbook")]
    [InlineData("zip", "not a workbook: neither an OLE2 compound file nor a BIFF stream (first bytes 50-4B-03-04")]
    [InlineData("ole2-header", "OLE2 file is shorter than its own header")]
    [InlineData("no-workbook", "OLE2 file holds no 'Workbook' stream")]
    [InlineData("no-cells", "the workbook holds no cells")]
    public void A_file_that_is_not_a_readable_workbook_is_refused_with_its_reason(string shape, string reason)
    {
        // The cases are: 10 bytes; a ZIP signature, reported by its first bytes; 300 bytes, short
        // of the 512-byte header; and a compound file whose stream is not named Workbook.
        var bytes = shape switch
        {
            "short" => new byte[10],
            "zip" => Cat([0x50, 0x4B, 0x03, 0x04], new byte[60]),
            "ole2-header" => Ole2(StockSheet()).Take(300).ToArray(),
            "no-workbook" => Ole2(StockSheet(), name: "Contents"),
            _ => Ole2(Biff8()),
        };

        Assert.Null(XlsFile.Read(bytes, out var failure));
        Assert.StartsWith(reason, failure);
    }

    [Theory]
    [InlineData("no-eof", null)]
    [InlineData("short", "dbf too short to carry a header")]
    [InlineData("header", "dbf header is implausible (headerSize 32, recordLength 28)")]
    [InlineData("extra", "dbf declares 3 records of 28B after a 97B header (= 181B, +1 for EOF) but the file is 184B")]
    public void A_dbf_must_hold_exactly_the_records_it_declares(string shape, string? reason)
    {
        // Without the trailing 0x1A the file is still exact. A header size of 32 leaves no room
        // for the fields. 97 + 3×28 + 1 = 182, and the two extra bytes make 184.
        var path = Write("t.dbf", shape switch
        {
            "no-eof" => Dbf(3, 3, eof: false),
            "short" => new byte[11],
            "header" => Dbf(3, 3, headerSize: 32),
            _ => Cat(Dbf(3, 3), [0x1A, 0x1A]),
        });

        var ok = DbfFile.VerifyDeclaredCardinality(path, new FileInfo(path).Length, out var rows, out var failure);

        Assert.Equal(reason is null, ok);
        Assert.Equal(reason is null ? 3 : (int?)null, rows);
        if (reason is not null) Assert.StartsWith(reason, failure);
    }

    [Fact]
    public void The_header_reader_names_the_columns_each_kind_of_file_carries()
    {
        Assert.Equal(new[] { "Item", "Qty" }, HeaderReader.Read(Write("h/stock.xls", Ole2(StockSheet()))));
        Assert.Equal(new[] { "GSTIN", "TAXVAL" }, HeaderReader.Read(Write("h/b2b.dbf", Dbf(1, 1))));
        // Quotes and the spaces around each CSV header name are trimmed.
        Assert.Equal(new[] { "Bill No", "Date", "Amount" }, HeaderReader.Read(Write("h/sales.csv", Encoding.ASCII.GetBytes("\"Bill No\", Date ,Amount\r\n1,2,3\r\n"))));
        // Anything that does not read as its kind reads as the wrong kind of file.
        Assert.Null(HeaderReader.Read(Write("h/torn.xls", new byte[40])));
        Assert.Null(HeaderReader.Read(Write("h/torn.dbf", Dbf(1, 1).Take(40).ToArray())));
        // A .txt file is not read, even when its text looks like a header.
        Assert.Null(HeaderReader.Read(Write("h/notes.txt", Encoding.ASCII.GetBytes("Item,Qty"))));
    }
}
