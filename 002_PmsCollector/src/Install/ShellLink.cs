using System.Text;

namespace PmsCollector.Install;

/// <summary>
/// Reads where a Windows shortcut (.lnk) points, straight from the file's bytes (MS-SHLLINK), so
/// no shell COM object is needed and a damaged shortcut costs nothing but a null.
/// </summary>
/// <remarks>
/// Only the LinkInfo block is read: it holds the resolved path the shell wrote when the shortcut
/// was made. Shortcuts without it (advertised installer shortcuts, shell namespace items) point at
/// no plain file and answer null.
/// </remarks>
internal static class ShellLink
{
    private const int HeaderSize = 0x4C;
    private static readonly Guid LinkClsid = new("00021401-0000-0000-C000-000000000046");

    // LinkFlags.
    private const int HasLinkTargetIdList = 0x1;
    private const int HasLinkInfo = 0x2;

    // LinkInfoFlags.
    private const int VolumeIdAndLocalBasePath = 0x1;
    private const int CommonNetworkRelativeLinkAndPathSuffix = 0x2;

    /// <summary>The target path of the shortcut at <paramref name="lnkPath"/>, or null. Never throws.</summary>
    public static string? ReadTarget(string lnkPath)
    {
        try
        {
            var b = File.ReadAllBytes(lnkPath);
            if (b.Length < HeaderSize || BitConverter.ToInt32(b, 0) != HeaderSize) return null;
            var clsid = new byte[16];
            Array.Copy(b, 4, clsid, 0, 16);
            if (new Guid(clsid) != LinkClsid) return null;

            var flags = BitConverter.ToInt32(b, 0x14);
            if ((flags & HasLinkInfo) == 0) return null;
            var at = HeaderSize;
            if ((flags & HasLinkTargetIdList) != 0) at += 2 + BitConverter.ToUInt16(b, at);
            return FromLinkInfo(b, at);
        }
        // A truncated or garbled file runs off its own offsets; whatever the reason, an unreadable
        // shortcut simply has no target.
        catch (Exception)
        {
            return null;
        }
    }

    private static string? FromLinkInfo(byte[] b, int info)
    {
        var headerSize = BitConverter.ToInt32(b, info + 4);
        var infoFlags = BitConverter.ToInt32(b, info + 8);
        // Headers of 0x24 bytes or more also carry UTF-16 copies of the two paths; the ANSI ones
        // lose any character outside the code page the shortcut was made under.
        var unicode = headerSize >= 0x24;

        var suffix = unicode
            ? Utf16(b, info + BitConverter.ToInt32(b, info + 0x20))
            : Ansi(b, info + BitConverter.ToInt32(b, info + 0x18));

        if ((infoFlags & VolumeIdAndLocalBasePath) != 0)
        {
            var basePath = unicode
                ? Utf16(b, info + BitConverter.ToInt32(b, info + 0x1C))
                : Ansi(b, info + BitConverter.ToInt32(b, info + 0x10));
            return Join(basePath, suffix);
        }

        if ((infoFlags & CommonNetworkRelativeLinkAndPathSuffix) != 0)
        {
            // A target on a share: \\server\share from the network block, then the suffix.
            var net = info + BitConverter.ToInt32(b, info + 0x14);
            var netNameOffset = BitConverter.ToInt32(b, net + 8);
            var netName = netNameOffset > 0x14
                ? Utf16(b, net + BitConverter.ToInt32(b, net + 0x14))
                : Ansi(b, net + netNameOffset);
            return Join(netName, suffix);
        }

        return null;
    }

    private static string? Join(string head, string tail)
    {
        if (head.Length == 0) return null;
        if (tail.Length == 0) return head;
        return head.EndsWith("\\", StringComparison.Ordinal) ? head + tail : head + "\\" + tail;
    }

    /// <summary>A NUL-terminated string in the system's ANSI code page.</summary>
    private static string Ansi(byte[] b, int at)
    {
        var end = Array.IndexOf(b, (byte)0, at);
        if (end < 0) throw new FormatException("unterminated string");
        return Encoding.Default.GetString(b, at, end - at);
    }

    /// <summary>A NUL-terminated UTF-16LE string.</summary>
    private static string Utf16(byte[] b, int at)
    {
        var end = at;
        while (b[end] != 0 || b[end + 1] != 0) end += 2;
        return Encoding.Unicode.GetString(b, at, end - at);
    }
}
