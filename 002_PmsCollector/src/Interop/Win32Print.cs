using System.Runtime.InteropServices;

namespace PmsCollector.Interop;

/// <summary>
/// The winspool spooler calls behind the print agent: listing this machine's queues and
/// sending a RAW document to one of them.
/// </summary>
/// <remarks>
/// Strings inside the structs are IntPtr: the caller owns their memory for DOC_INFO_1, and
/// PRINTER_INFO_2 entries point into the buffer EnumPrinters filled.
/// </remarks>
internal static class Win32Print
{
    public const uint PrinterEnumLocal = 2;         // PRINTER_ENUM_LOCAL
    public const uint PrinterEnumConnections = 4;   // PRINTER_ENUM_CONNECTIONS

    /// <summary>DOC_INFO_1W.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct DocInfo1
    {
        public IntPtr DocName;
        public IntPtr OutputFile;
        public IntPtr Datatype;
    }

    /// <summary>
    /// PRINTER_INFO_2W, every field: EnumPrinters returns an array of these, walked by
    /// <c>Marshal.SizeOf</c> of this struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct PrinterInfo2
    {
        public IntPtr ServerName;
        public IntPtr PrinterName;
        public IntPtr ShareName;
        public IntPtr PortName;
        public IntPtr DriverName;
        public IntPtr Comment;
        public IntPtr Location;
        public IntPtr DevMode;
        public IntPtr SepFile;
        public IntPtr PrintProcessor;
        public IntPtr Datatype;
        public IntPtr Parameters;
        public IntPtr SecurityDescriptor;
        public uint Attributes;
        public uint Priority;
        public uint DefaultPriority;
        public uint StartTime;
        public uint UntilTime;
        public uint Status;
        public uint Jobs;
        public uint AveragePpm;
    }

    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool OpenPrinter(string printerName, out IntPtr handle, IntPtr defaults);

    /// <summary>The new job's id, or 0 on failure.</summary>
    [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", SetLastError = true)]
    public static extern uint StartDocPrinter(IntPtr printer, uint level, ref DocInfo1 docInfo);

    [DllImport("winspool.drv", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool StartPagePrinter(IntPtr printer);

    /// <summary>
    /// Writes <paramref name="count"/> bytes of <paramref name="bytes"/> to the open page; the
    /// spooler may accept fewer, which <paramref name="written"/> reports.
    /// </summary>
    public static unsafe bool WritePrinter(IntPtr printer, ReadOnlySpan<byte> bytes, uint count, out uint written)
    {
        // The span is pinned only for the call; the spooler copies what it accepts.
        fixed (byte* p = bytes)
            return WritePrinterNative(printer, p, count, out written);
    }

    [DllImport("winspool.drv", EntryPoint = "WritePrinter", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern unsafe bool WritePrinterNative(IntPtr printer, byte* bytes, uint count, out uint written);

    [DllImport("winspool.drv", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool EndPagePrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool EndDocPrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool ClosePrinter(IntPtr printer);

    /// <summary>
    /// Fills <paramref name="buffer"/> with <paramref name="returned"/> entries of the given
    /// level. With a zero-sized buffer it fails and reports the size needed in
    /// <paramref name="needed"/>.
    /// </summary>
    [DllImport("winspool.drv", EntryPoint = "EnumPrintersW", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool EnumPrinters(uint flags, IntPtr name, uint level, IntPtr buffer, uint bufferSize,
                                           out uint needed, out uint returned);
}
