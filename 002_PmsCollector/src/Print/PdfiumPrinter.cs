using System.Drawing;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using PmsCollector.Core.Print;

namespace PmsCollector.Print;

/// <summary>
/// Prints a PDF by rendering each page with Pdfium into the printer's device context.
///
/// <para>Pdfium is a native process-wide library that is not thread-safe, so it is initialised
/// once and one print at a time uses it.</para>
/// </summary>
internal static class PdfiumPrinter
{
    static readonly object InitLock = new();
    static bool _initialized;

    /// <summary>
    /// Prints every page of the PDF bytes. <paramref name="anyPageSent"/> is true once at
    /// least one page has been rendered to the printer.
    /// </summary>
    public static void Print(byte[] pdf, string printerName, PageSpec pageSpec,
                             string documentName, out bool anyPageSent)
    {
        EnsureInitialized();
        anyPageSent = false;

        // Pinned for the whole print because Pdfium reads the document straight from this memory
        // until it is closed; freeing or moving it sooner would leave Pdfium reading stale memory.
        var pinned = GCHandle.Alloc(pdf, GCHandleType.Pinned);
        var doc = IntPtr.Zero;
        // Held from load to close: two jobs on different threads must not call into Pdfium at once.
        Monitor.Enter(InitLock);
        try
        {
            doc = PdfiumNative.FPDF_LoadMemDocument(pinned.AddrOfPinnedObject(), pdf.Length, IntPtr.Zero);
            if (doc == IntPtr.Zero) throw new InvalidOperationException("The document is not a readable PDF.");

            int pageCount = PdfiumNative.FPDF_GetPageCount(doc);
            if (pageCount <= 0) throw new InvalidOperationException("The PDF has no pages.");

            using var document = new PrintDocument();
            document.PrinterSettings.PrinterName = printerName;
            if (!document.PrinterSettings.IsValid)
                throw new InvalidOperationException($"Printer \"{printerName}\" is not available.");
            document.DocumentName = documentName;
            // No preview dialog, no spooler UI — a silent command.
            document.PrintController = new StandardPrintController();
            ApplyPageSpec(document, pageSpec);

            int pageIndex = 0;
            // The lambda captures a copy of the handle; the document is closed in the finally only
            // after Print returns, so every page callback sees a live handle.
            var docHandle = doc;
            var sent = new PageSentTracker();
            document.PrintPage += (_, e) =>
            {
                var page = PdfiumNative.FPDF_LoadPage(docHandle, pageIndex);
                // A page that will not load cancels the rest of the job; pages already rendered
                // stay sent.
                if (page == IntPtr.Zero) { e.Cancel = true; return; }
                try { RenderPage(page, e); }
                finally { PdfiumNative.FPDF_ClosePage(page); }
                sent.AnySent = true;
                // Asks for another page until every page is done, e.g. with 3 pages the handler
                // runs for indexes 0, 1 and 2.
                e.HasMorePages = ++pageIndex < pageCount;
            };

            document.Print();
            // Copied out only after Print returns; an exception thrown during printing leaves
            // anyPageSent false even when some pages went out.
            anyPageSent = sent.AnySent;
        }
        finally
        {
            if (doc != IntPtr.Zero) PdfiumNative.FPDF_CloseDocument(doc);
            Monitor.Exit(InitLock);
            pinned.Free();
        }
    }

    /// <summary>Renders one PDF page into the full sheet of the print surface, aspect
    /// preserved and centered.</summary>
    static void RenderPage(IntPtr page, PrintPageEventArgs e)
    {
        var g = e.Graphics ?? throw new InvalidOperationException("Print page has no graphics surface.");
        var dpiX = g.DpiX;
        var dpiY = g.DpiY;

        // e.PageBounds is in hundredths of an inch → device pixels at the printer's DPI.
        var areaW = e.PageBounds.Width / 100f * dpiX;
        var areaH = e.PageBounds.Height / 100f * dpiY;
        double pageW = PdfiumNative.FPDF_GetPageWidth(page);
        double pageH = PdfiumNative.FPDF_GetPageHeight(page);

        // Fit inside the area, centered on both axes.
        double fit = Math.Min(areaW / pageW, areaH / pageH);
        int w = (int)Math.Round(pageW * fit);
        int h = (int)Math.Round(pageH * fit);
        // The HDC's origin is the printable area's corner, so the hard margin is taken off to place
        // the page on the full sheet.
        int x = (int)Math.Round((areaW - w) / 2.0 - e.PageSettings.HardMarginX / 100f * dpiX);
        int y = (int)Math.Round((areaH - h) / 2.0 - e.PageSettings.HardMarginY / 100f * dpiY);

        var hdc = g.GetHdc();
        try
        {
            // Annotations are rendered too, in print mode.
            PdfiumNative.FPDF_RenderPage(hdc, page, x, y, w, h, 0,
                PdfiumNative.FPDF_ANNOT | PdfiumNative.FPDF_PRINTING);
        }
        finally
        {
            g.ReleaseHdc(hdc);
        }
    }

    /// <summary>Paper size and orientation from the job: A5 when asked for, A4 otherwise,
    /// if the printer offers that size; landscape when the orientation says so.</summary>
    static void ApplyPageSpec(PrintDocument document, PageSpec? pageSpec)
    {
        // Any media other than "A5", including a null spec, asks for A4; when the printer lists no
        // matching size, its own default paper stays.
        var kind = pageSpec?.Media == "A5" ? PaperKind.A5 : PaperKind.A4;
        foreach (PaperSize sz in document.PrinterSettings.PaperSizes)
            if (sz.Kind == kind)
            {
                document.DefaultPageSettings.PaperSize = sz;
                break;
            }

        document.DefaultPageSettings.Landscape =
            string.Equals(pageSpec?.Orientation, "landscape", StringComparison.OrdinalIgnoreCase);
    }

    static void EnsureInitialized()
    {
        lock (InitLock)
        {
            if (_initialized) return;
            // Pdfium is never uninitialised here; the lock makes sure FPDF_InitLibrary runs only
            // once even when jobs run on several threads.
            PdfiumNative.FPDF_InitLibrary();
            _initialized = true;
        }
    }

    /// <summary>Closure target — captures cannot be used through an out/ref at lambda scope.</summary>
    sealed class PageSentTracker { public bool AnySent; }
}
