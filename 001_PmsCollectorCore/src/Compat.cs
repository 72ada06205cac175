using System.Runtime.InteropServices;

namespace PmsCollector.Core;

/// <summary>
/// The .NET 5+ members the code calls that Polyfill does not supply on net48, written the same
/// way (extension members).
/// </summary>
internal static class Compat
{
    extension(GC)
    {
        /// <summary>net48 has no GC memory info; the one figure read is the machine's memory.</summary>
        public static GcMemoryInfo GetGCMemoryInfo() => new(PhysicalMemory());
    }

    internal readonly record struct GcMemoryInfo(long TotalAvailableMemoryBytes);

    /// <summary>
    /// Physical memory from kernel32. Where kernel32 cannot be called the profile records 0 rather
    /// than stopping the start.
    /// </summary>
    private static long PhysicalMemory()
    {
        var status = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
        try { return GlobalMemoryStatusEx(ref status) ? (long)status.TotalPhys : 0; }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { return 0; }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhys;
        public ulong AvailPhys;
        public ulong TotalPageFile;
        public ulong AvailPageFile;
        public ulong TotalVirtual;
        public ulong AvailVirtual;
        public ulong AvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx status);
}
