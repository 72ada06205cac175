using System.Runtime.InteropServices;

namespace PmsCollector;

/// <summary>
/// The .NET 5+ members the exe calls that Polyfill does not supply on net48, written the same
/// way (extension members).
/// </summary>
internal static class Compat
{
    extension(Environment)
    {
        /// <summary>
        /// Monotonic milliseconds, read from the high-resolution timer: the 32-bit tick count
        /// wraps after 24.9 days and callers only take differences.
        /// </summary>
        public static long TickCount64 => System.Diagnostics.Stopwatch.GetTimestamp() * 1000 / System.Diagnostics.Stopwatch.Frequency;
    }

    extension(Marshal)
    {
        public static int GetLastPInvokeError() => Marshal.GetLastWin32Error();
    }

    extension(nint)
    {
        public static nint Zero => 0;
    }
}
