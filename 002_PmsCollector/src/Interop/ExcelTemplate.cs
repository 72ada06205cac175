using System;
using System.IO;
using System.Linq;

namespace PmsCollector.Interop;

/// <summary>
/// MARG's own Excel export template under its program folder:
/// <c>Method\exceldemo.XLS</c>.
/// </summary>
public sealed record ExcelTemplateInfo(string Path, string Format);

public static class ExcelTemplate
{
    public const string FileName = "exceldemo.XLS";

    /// <summary>
    /// The template whose presence or absence decides whether Excel exports can
    /// work. Null when there is no MARG folder or no template file.
    /// </summary>
    public static ExcelTemplateInfo? Find(string? margDir)
    {
        // Null or empty folder gives null, which Run reports as "no-template".
        if (string.IsNullOrEmpty(margDir)) return null;
        var dir = Path.Combine(margDir, "Method");
        var expected = Path.Combine(dir, FileName);
        // The stock name first; otherwise any exceldemo.* in the folder.
        string path;
        if (File.Exists(expected))
        {
            path = expected;
        }
        else
        {
            try
            {
                // FirstOrDefault takes whichever match the file system lists first when several
                // exceldemo.* files exist.
                path = !Directory.Exists(dir)
                    ? ""
                    : Directory.EnumerateFiles(dir, "exceldemo.*")
                               .FirstOrDefault() ?? "";
            }
            catch (Exception) { path = ""; }   // unreadable dir → the caller says why
            if (path.Length == 0) return null;
        }
        return new ExcelTemplateInfo(path, SniffFormat(path));
    }

    /// <summary>
    /// What the bytes say. An unexpected format is information, not a reason to
    /// proceed.
    /// </summary>
    public static string SniffFormat(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            Span<byte> head = stackalloc byte[4];
            var read = stream.Read(head);
            // Checks the four-byte OLE2 compound-file signature; a shorter read falls through to
            // the other tests.
            if (read >= 4 && head[0] == 0xD0 && head[1] == 0xCF && head[2] == 0x11 && head[3] == 0xE0)
                return "OLE2 (Excel 5/97-2003)";
            if (read >= 2 && head[0] == 0x09)               // BOF record type byte 0x09
            {
                return head[1] switch
                {
                    0x00 => "BIFF2 (Excel 2.x)",
                    0x02 => "BIFF3 (Excel 3)",
                    0x04 => "BIFF4 (Excel 4)",
                    0x08 => "BIFF5/8 raw stream",
                    _ => $"BOF 09 {head[1]:X2}",
                };
            }
            // Fewer than two bytes read is reported as "empty", including a zero-length file.
            return read >= 2 ? $"unknown ({head[0]:X2} {head[1]:X2})" : "empty";
        }
        catch (Exception ex)
        {
            return $"unreadable ({ex.GetType().Name})";
        }
    }
}
