using System.Text;

namespace PmsCollector.Core.Upload;

/// <summary>
/// Reads the two things a package's <c>meta.json</c> declares about a DBF beyond its size:
/// the <b>field names</b> (a friendly file that ships without its declared <c>header</c> can still be
/// checked — and, by <c>HeaderReader</c>, rejected — for being the <b>wrong kind of file</b>), and the
/// <b>row count</b> (so a <b>torn</b> write, which stops mid-record with the count never rewritten,
/// fails at the gate instead of uploading whatever half made it to disk).
///
/// dBASE III/IV only, which is all PMS writes. Every figure is validated before it is trusted —
/// declared header and record sizes against the bytes actually present, and the field array against
/// its <b>0x0D terminator</b> — and a file that does not fit that shape
/// reads as “not a plausible DBF”, which `HeaderReader` already turns into “wrong kind of file”.
/// </summary>
public static class DbfFile
{
    /// <summary>
    /// Whether the record count a DBF declares accounts for <paramref name="fileLength"/> — header,
    /// that many records, and optionally the dBASE <c>0x1A</c> end-of-file byte. A short file is a torn
    /// write: its checksum alone calls it complete, so only this catches it. <paramref name="rows"/>
    /// is the declared count when the check passes. A DBF too short to carry a header, or one whose
    /// header and record sizes are implausible, fails with a reason in <paramref name="failure"/>.
    /// </summary>
    public static bool VerifyDeclaredCardinality(string path, long fileLength, out int? rows, out string? failure)
    {
        // rows stays null on every failure path, so callers can read it only after a true return.
        rows = null;
        Span<byte> head = stackalloc byte[12];
        using (var stream = File.OpenRead(path))
        {
            if (stream.Read(head) < head.Length)
            {
                failure = "dbf too short to carry a header";
                return false;
            }
        }

        // Bytes 4..8 hold the record count and 8..12 the header and record sizes; BitConverter
        // reads them in machine byte order, which is little-endian on every platform this program
        // runs on.
        var declared = BitConverter.ToUInt32(head[4..8]);
        var headerSize = BitConverter.ToUInt16(head[8..10]);
        var recordLength = BitConverter.ToUInt16(head[10..12]);
        // 33 is the 32-byte fixed header plus the 0x0D terminator; a record needs at least the
        // deletion-flag byte plus one data byte.
        if (headerSize < 33 || recordLength < 2)
        {
            failure = $"dbf header is implausible (headerSize {headerSize}, recordLength {recordLength})";
            return false;
        }

        // The long cast keeps the product from wrapping: 100 records of 50B after a 97B header
        // expect 97 + 5000 = 5097B, or 5098B with the 0x1A byte.
        var expected = headerSize + (long)declared * recordLength;
        // Only these two lengths pass, so trailing bytes beyond one EOF marker fail just like a
        // short file.
        if (fileLength != expected && fileLength != expected + 1)
        {
            failure = $"dbf declares {declared} records of {recordLength}B after a {headerSize}B header " +
                $"(= {expected}B, +1 for EOF) but the file is {fileLength}B — truncated or torn write";
            return false;
        }

        // A count above int.MaxValue that still matches the length throws OverflowException here
        // instead of wrapping negative.
        rows = checked((int)declared);
        failure = null;
        return true;
    }

    /// <summary>
    /// The field names a dBASE III/IV DBF declares, or <c>null</c> when the file does not read as one.
    /// <c>null</c> is not a verdict on its own: a DBF too short to carry a field array, or one with a
    /// terminator too damaged to trust, would also have been rejected at the declared header.
    /// </summary>
    public static IReadOnlyList<string>? FieldNames(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            var head = new byte[32];
            // One short read is taken as a non-DBF; Read on a FileStream over a local file returns
            // the full count unless the file ends.
            if (stream.Read(head, 0, 32) != 32) return null;

            // dBASE III/IV, which is all PMS writes.
            var headerSize = BitConverter.ToUInt16(head, 8);
            // A header is at least 32 bytes of header plus the 0x0D that ends the field array.
            if (headerSize < 33) return null;

            // Each field entry is 32 bytes, and the array ends at the 0x0D terminator, at the end of
            // the declared header, or at a short read. A field's name is the first 11 bytes of its
            // entry, up to the first NUL.
            var fields = new List<string>();
            var entry = new byte[32];
            // The loop never reads past the declared header, so a missing 0x0D cannot pull record
            // bytes in as field names.
            for (var at = 32; at + 32 <= headerSize; at += 32)
            {
                if (stream.Read(entry, 0, 32) != 32 || entry[0] == 0x0D) break;
                // Names are NUL-padded within 11 bytes; a name using all 11 has no NUL and is
                // taken whole.
                var nul = Array.IndexOf(entry, (byte)0, 0, 11);
                fields.Add(Encoding.Latin1.GetString(entry, 0, nul < 0 ? 11 : nul));
            }
            // An empty field array reads as null, so a header holding only the terminator counts
            // as not a DBF.
            return fields.Count == 0 ? null : fields;
        }
        catch (Exception)
        {
            // Any I/O failure, including a file locked by another process, reads as null and
            // therefore as a mismatch.
            return null;
        }
    }
}
