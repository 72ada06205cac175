using System.Text;

namespace PmsCollector.Core.Upload;

/// <summary>
/// The OLE2 compound-file workbook reader.
///
/// The legacy BIFF format PMS writes has to be walked by hand: a 512-byte header naming the
/// FAT's sectors, the FAT naming where the directory chain lives, a directory of named streams,
/// and then either sector reads (streams at least as large as the header's mini-stream cutoff)
/// or the two-level “mini” storage for shorter ones. A file that is not a plain .xls workbook
/// reads as <c>null</c> with one precise reason in its failure text.
/// </summary>
internal static class Ole2
{
    /// <summary>
    /// Chain markers: any sector number at or above EndOfChain ends a chain in the loops below.
    /// </summary>
    private const uint EndOfChain = 0xFFFFFFFE;
    private const uint FreeSector = 0xFFFFFFFF;

    /// <summary>
    /// The <c>Workbook</c> — or, on a BIFF5 file, <c>Book</c> — stream, with its true size
    /// applied so the sheet's own record length decides where it ends.
    /// </summary>
    internal static byte[]? WorkbookStream(byte[] data, out string? failure)
    {
        failure = null;
        if (data.Length < 512)
        {
            failure = "OLE2 file is shorter than its own header";
            return null;
        }

        // The header stores sizes as powers of two: 9 gives 512-byte sectors, 6 gives 64-byte mini
        // sectors.
        var sectorSize = 1 << BitConverter.ToUInt16(data, 30);
        var miniSize = 1 << BitConverter.ToUInt16(data, 32);
        var fatSectors = (int)BitConverter.ToUInt32(data, 44);
        var dirStart = BitConverter.ToUInt32(data, 48);
        var miniCutoff = BitConverter.ToUInt32(data, 56);
        var miniFatStart = BitConverter.ToUInt32(data, 60);
        var difatStart = BitConverter.ToUInt32(data, 68);
        // This bounds 1 << n before it sizes every allocation and offset below.
        if (sectorSize < 64 || sectorSize > 1 << 20)
        {
            failure = $"OLE2 sector size {sectorSize} is out of range";
            return null;
        }

        // ---- the FAT: 109 head entries, then any DIFAT continuation sectors ----------
        var difat = new List<uint>();
        // The header itself holds the first 109 FAT sector numbers at offset 76, four bytes each.
        for (var i = 0; i < 109; i++) difat.Add(BitConverter.ToUInt32(data, 76 + i * 4));
        var difatSector = difatStart;
        var difatGuard = 0;
        // The guard stops a DIFAT chain that loops back on itself after 4096 sectors.
        while (difatSector is not (EndOfChain or FreeSector) && difatGuard++ < 4096)
        {
            var sector = Sector(data, (int)difatSector, sectorSize);
            if (sector is null) break;
            // The sector's last entry chains to the next DIFAT sector; the rest are FAT
            // sector numbers to harvest.
            for (var i = 0; i < sectorSize / 4 - 1; i++) difat.Add(BitConverter.ToUInt32(sector, i * 4));
            difatSector = BitConverter.ToUInt32(sector, sectorSize - 4);
        }

        var fat = new List<uint>();
        // Only as many DIFAT entries as the header's FAT sector count are used; the rest are
        // padding.
        foreach (var sectorId in difat.Take(fatSectors))
        {
            // Unreadable or marker entries are skipped rather than failing, so a partly damaged
            // FAT can still resolve the chains that matter.
            if (sectorId >= EndOfChain) continue;
            var sector = Sector(data, (int)sectorId, sectorSize);
            if (sector is null) continue;
            for (var i = 0; i < sectorSize / 4; i++) fat.Add(BitConverter.ToUInt32(sector, i * 4));
        }
        if (fat.Count == 0)
        {
            failure = "OLE2 file has no readable FAT";
            return null;
        }

        var directory = ReadChain(data, dirStart, fat, sectorSize);
        if (directory is null)
        {
            failure = "OLE2 directory chain is unreadable";
            return null;
        }

        // ---- directory: the root entry (mini-stream) and Workbook ------
        uint rootStart = 0, workbookStart = 0, workbookSize = 0;
        var found = false;
        // Directory entries are 128 bytes; the name is UTF-16 at offset 0 with its byte length,
        // terminator included, at offset 64.
        for (var offset = 0; offset + 128 <= directory.Length; offset += 128)
        {
            var nameLength = BitConverter.ToUInt16(directory, offset + 64);
            // Outside 2..64 bytes the entry is unused or corrupt, and it is skipped before the
            // name is decoded.
            if (nameLength is < 2 or > 64) continue;
            var name = Encoding.Unicode.GetString(directory, offset, nameLength - 2);
            var start = BitConverter.ToUInt32(directory, offset + 116);
            var size = BitConverter.ToUInt32(directory, offset + 120);
            // Entry 0 is the root, whose start sector begins the mini-stream used below.
            if (offset == 0) rootStart = start;
            // Only the first matching entry is used, so a later duplicate name is ignored.
            if (!found && (name == "Workbook" || name == "Book"))
            {
                workbookStart = start;
                workbookSize = size;
                found = true;
            }
        }
        if (!found)
        {
            failure = "OLE2 file holds no 'Workbook' stream — it is a compound file, but not a spreadsheet this reader knows";
            return null;
        }

        // Streams at or above the cutoff, usually 4096 bytes, live in regular sectors; smaller
        // ones live in the mini-stream.
        if (workbookSize >= miniCutoff)
        {
            var big = ReadChain(data, workbookStart, fat, sectorSize);
            if (big is null)
            {
                failure = "the Workbook stream's sector chain is unreadable";
                return null;
            }
            return Trim(big, workbookSize);
        }

        // Mini path: the mini-FAT chain (sector-based) names the mini-stream; the Workbook
        // entry's start is a mini-sector number within it.
        var miniFatBytes = ReadChain(data, miniFatStart, fat, sectorSize);
        var miniStreamBytes = ReadChain(data, rootStart, fat, sectorSize);
        if (miniFatBytes is null || miniStreamBytes is null)
        {
            failure = "the mini-FAT or mini-stream is unreadable";
            return null;
        }
        var miniFat = new List<uint>();
        for (var i = 0; i + 4 <= miniFatBytes.Length; i += 4) miniFat.Add(BitConverter.ToUInt32(miniFatBytes, i));

        var result = new List<byte>();
        var miniSector = workbookStart;
        var guard = 0;
        // Same bound as ReadChain so a cyclic mini-FAT cannot loop forever.
        while (miniSector < EndOfChain && guard++ < 1_000_000)
        {
            var at = (int)miniSector * miniSize;
            if (at + miniSize > miniStreamBytes.Length) break;
            result.AddRange(miniStreamBytes.Skip(at).Take(miniSize));
            // A mini sector with no mini-FAT entry ends the chain instead of indexing out of
            // range.
            if (miniSector >= miniFat.Count) break;
            miniSector = miniFat[(int)miniSector];
        }
        return Trim(result.ToArray(), workbookSize);
    }

    private static byte[]? Sector(byte[] data, int index, int sectorSize)
    {
        // Sector 0 is the one after the header sector (512 bytes, or the whole first 4096-byte
        // sector of a version-4 file); the offset < 0 check catches an int overflow from a huge index.
        var offset = (index + 1) * sectorSize;
        if (offset < 0 || offset + sectorSize > data.Length) return null;
        var result = new byte[sectorSize];
        Array.Copy(data, offset, result, 0, sectorSize);
        return result;
    }

    private static byte[]? ReadChain(byte[] data, uint start, List<uint> fat, int sectorSize)
    {
        if (start >= EndOfChain) return Array.Empty<byte>();
        var result = new List<byte>();
        var sector = start;
        var guard = 0;
        while (sector < EndOfChain && guard++ < 1_000_000)
        {
            var bytes = Sector(data, (int)sector, sectorSize);
            // A chain that runs off the end of the file keeps what was read, so a partial stream
            // is still returned; null means not even the first sector existed.
            if (bytes is null) return result.Count > 0 ? result.ToArray() : null;
            result.AddRange(bytes);
            if (sector >= fat.Count) break;
            sector = fat[(int)sector];
        }
        return result.ToArray();
    }

    private static byte[] Trim(byte[] bytes, uint size)
    {
        // A stream shorter than its declared size is returned as read, leaving the length check to
        // the sheet parser.
        if (size <= 0 || size >= bytes.Length) return bytes;
        return bytes.Take((int)size).ToArray();
    }
}
