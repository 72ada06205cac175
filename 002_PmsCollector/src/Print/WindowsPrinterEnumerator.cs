/*
 * Builds a report of the printer queues visible to this machine, both local and connected, using
 * the spooler's two-call EnumPrinters pattern. For each queue it records driver, port, whether it
 * is the default, and its default paper. It also suggests "raw" mode when the driver or queue name
 * looks like a dot-matrix or text-only printer, otherwise "driver". The default name and paper
 * sizes come from System.Drawing.Printing, and failures there yield null rather than stopping the
 * listing.
 */
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using PmsCollector.Core.Print;
using PmsCollector.Interop;

namespace PmsCollector.Print;

/// <summary>
/// Lists the local and connected printer queues of this machine, with driver, port,
/// default flag, whether the queue takes raw payloads, and its default paper.
/// </summary>
internal sealed class WindowsPrinterEnumerator : IPrinterSource
{
    /// <summary>Driver or queue names of dot-matrix and text-only printers, which take raw payloads.</summary>
    private static readonly Regex DmpRegex = new(@"\b(LX|FX|LQ|DFX)[- ]?\d|dot[ -]?matrix|9[ -]?pin|24[ -]?pin|generic\s*/\s*text",
        RegexOptions.IgnoreCase);

    public AgentReportedPrinter[] Enumerate()
    {
        var defaultName = GetDefaultPrinterName();
        var results = new List<AgentReportedPrinter>();

        // The first call passes no buffer and a size of zero only to learn the required byte count
        // in needed. Level 2 asks for PrinterInfo2 records, and the call's return value is
        // ignored.
        Win32Print.EnumPrinters(Win32Print.PrinterEnumLocal | Win32Print.PrinterEnumConnections,
            IntPtr.Zero, 2, IntPtr.Zero, 0, out uint needed, out _);
        // Zero means either no queues or a failed sizing call; both give an empty list.
        if (needed == 0) return [];

        var buffer = Marshal.AllocHGlobal((int)needed);
        try
        {
            // The second call fills the buffer; count is the number of records written.
            if (!Win32Print.EnumPrinters(Win32Print.PrinterEnumLocal | Win32Print.PrinterEnumConnections,
                    IntPtr.Zero, 2, buffer, needed, out _, out uint count))
                return [];

            // Records sit back to back from the buffer start, and their string fields are
            // pointers, so each string is copied out here before the buffer is freed.
            int stride = Marshal.SizeOf<Win32Print.PrinterInfo2>();
            for (int i = 0; i < count; i++)
            {
                var info = Marshal.PtrToStructure<Win32Print.PrinterInfo2>(buffer + i * stride);
                var name = Marshal.PtrToStringUni(info.PrinterName);
                if (string.IsNullOrWhiteSpace(name)) continue;

                var driver = Marshal.PtrToStringUni(info.DriverName) ?? string.Empty;
                var port = Marshal.PtrToStringUni(info.PortName) ?? string.Empty;

                // Either field can match. "LX-350" in the driver matches LX followed by a digit,
                // and a "Generic / Text Only" queue matches the last alternative.
                bool raw = DmpRegex.IsMatch(driver) || DmpRegex.IsMatch(name);
                results.Add(new AgentReportedPrinter(
                    WinName: name,
                    DriverName: driver,
                    PortName: port,
                    IsDefault: string.Equals(name, defaultName, StringComparison.OrdinalIgnoreCase),
                    SuggestedMode: raw ? "raw" : "driver",
                    DefaultPaper: DefaultPaperOf(name)));
            }
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }

        return results.ToArray();
    }

    /// <summary>
    /// The spooler's own default paper for the queue, or null when it cannot be read.
    /// </summary>
    private static string? DefaultPaperOf(string printerName)
    {
        try
        {
            var settings = new PrinterSettings { PrinterName = printerName };
            // Returns the PaperKind name, such as "A4"; any exception gives null so one unreadable
            // queue does not abort enumeration.
            return settings.IsValid
                ? settings.DefaultPageSettings.PaperSize.Kind.ToString()
                : null;
        }
        catch
        {
            return null;
        }
    }

    private static string? GetDefaultPrinterName()
    {
        try
        {
            // A fresh PrintDocument targets the system default printer. On failure null is
            // returned, and IsDefault is then false for every queue.
            using var document = new PrintDocument();
            return document.PrinterSettings.PrinterName;
        }
        catch
        {
            return null;
        }
    }
}
