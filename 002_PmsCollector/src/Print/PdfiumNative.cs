using System.Runtime.InteropServices;

namespace PmsCollector.Print;

/// <summary>
/// PDFium P/Invoke bindings for the native <c>pdfium</c> library.
/// Only the handful of calls we actually use are bound, with primitive argument
/// types so the surface is straightforward to marshal.
/// </summary>
internal static class PdfiumNative
{
    /// <summary>
    /// Resolved by the platform's native library search, so a pdfium binary must ship beside the
    /// executable.
    /// </summary>
    private const string Dll = "pdfium";

    /// <summary>
    /// Render flags are bit masks and can be combined with bitwise OR when passed to
    /// FPDF_RenderPage.
    /// </summary>
    internal const int FPDF_PRINTING = 0x800;
    internal const int FPDF_ANNOT   = 0x01;

    /// <summary>
    /// Must run once before any other call here, and FPDF_DestroyLibrary only after every page and
    /// document is closed.
    /// </summary>
    [DllImport(Dll)]
    internal static extern void FPDF_InitLibrary();

    [DllImport(Dll)]
    internal static extern void FPDF_DestroyLibrary();

    /// <summary>
    /// The buffer must stay pinned and unchanged until FPDF_CloseDocument, because the document
    /// reads from it rather than copying it.
    /// </summary>
    [DllImport(Dll)]
    internal static extern IntPtr FPDF_LoadMemDocument(IntPtr data, int size, IntPtr password);

    [DllImport(Dll)]
    internal static extern int FPDF_GetPageCount(IntPtr document);

    [DllImport(Dll)]
    internal static extern IntPtr FPDF_LoadPage(IntPtr document, int pageIndex);

    [DllImport(Dll)]
    internal static extern double FPDF_GetPageWidth(IntPtr page);

    [DllImport(Dll)]
    internal static extern double FPDF_GetPageHeight(IntPtr page);

    [DllImport(Dll)]
    internal static extern void FPDF_RenderPage(IntPtr dc, IntPtr page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags);

    [DllImport(Dll)]
    internal static extern void FPDF_ClosePage(IntPtr page);

    [DllImport(Dll)]
    internal static extern void FPDF_CloseDocument(IntPtr document);
}
