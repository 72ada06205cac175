/*
 * Sends a payload to a named printer as one RAW spooler document containing one page. The steps
 * run in a fixed order: open the printer, start the document, start the page, write. The nested
 * finally blocks then undo them in reverse: end the page, end the document, free the marshalled
 * strings, close the handle. The flag reported through the out parameter tells the caller whether
 * any bytes reached the spooler before a failure.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using PmsCollector.Interop;

namespace PmsCollector.Print;

/// <summary>
/// Sends bytes to a printer unchanged, as a RAW spooler document — for payloads written
/// in the printer's own command language.
/// </summary>
internal static class RawPrinter
{
    public static void Send(string printerName, ReadOnlySpan<byte> payload, string documentName,
                            out bool anyBytesWritten)
    {
        // Cleared first, so a throw before the write leaves it false and the caller can tell a
        // send that never started from one that was interrupted.
        anyBytesWritten = false;
        if (!Win32Print.OpenPrinter(printerName, out var handle, IntPtr.Zero))
            throw new Win32Exception(Marshal.GetLastPInvokeError(), $"Could not open printer \"{printerName}\"");

        try
        {
            var docName = Marshal.StringToHGlobalUni(documentName);
            // The "RAW" datatype has the spooler hand the bytes to the printer without driver
            // rendering.
            var datatype = Marshal.StringToHGlobalUni("RAW");
            try
            {
                var info = new Win32Print.DocInfo1 { DocName = docName, OutputFile = IntPtr.Zero, Datatype = datatype };

                if (Win32Print.StartDocPrinter(handle, 1, ref info) == 0)
                    throw new Win32Exception(Marshal.GetLastPInvokeError(), "StartDocPrinter failed");
                try
                {
                    if (!Win32Print.StartPagePrinter(handle))
                        throw new Win32Exception(Marshal.GetLastPInvokeError(), "StartPagePrinter failed");
                    try
                    {
                        uint written;
                        if (!Win32Print.WritePrinter(handle, payload, (uint)payload.Length, out written))
                            throw new Win32Exception(Marshal.GetLastPInvokeError(), "WritePrinter failed");
                        // Set before the length check. For example, if 100 of 300 bytes are
                        // accepted, the caller still learns that bytes went out even though the
                        // exception follows.
                        anyBytesWritten = written > 0;
                        if (written != (uint)payload.Length)
                            throw new InvalidOperationException($"Printer accepted only {written} of {payload.Length} bytes");
                    }
                    finally
                    {
                        Win32Print.EndPagePrinter(handle);
                    }
                }
                finally
                {
                    Win32Print.EndDocPrinter(handle);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(docName);
                Marshal.FreeHGlobal(datatype);
            }
        }
        finally
        {
            Win32Print.ClosePrinter(handle);
        }
    }
}
