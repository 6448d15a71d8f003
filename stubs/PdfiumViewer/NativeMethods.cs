/*
 * Stands in for the native side of the PdfiumViewer library: the few PDFium calls the stand-in
 * PdfDocument makes, bound to libpdfium from the bblanchon.PDFium.Linux package. PDFium is not
 * thread-safe, so every call is made while holding Sync.
 */
using System.Runtime.InteropServices;

namespace PdfiumViewer;

internal static class NativeMethods
{
    private const string Lib = "pdfium";

    /// <summary>Held around every PDFium call, across all documents.</summary>
    public static readonly object Sync = new();

    public const int FPDFBitmap_BGRA = 4;

    // Runs at the first use of Sync, so the library is initialised before any other call.
    static NativeMethods()
    {
        lock (Sync)
        {
            FPDF_InitLibrary();
        }
    }

    [DllImport(Lib)]
    private static extern void FPDF_InitLibrary();

    [DllImport(Lib)]
    public static extern IntPtr FPDF_LoadMemDocument(IntPtr data, int size, string? password);

    [DllImport(Lib)]
    public static extern uint FPDF_GetLastError();

    [DllImport(Lib)]
    public static extern void FPDF_CloseDocument(IntPtr document);

    [DllImport(Lib)]
    public static extern int FPDF_GetPageCount(IntPtr document);

    [DllImport(Lib)]
    public static extern int FPDF_GetPageSizeByIndex(IntPtr document, int pageIndex, out double width, out double height);

    [DllImport(Lib)]
    public static extern IntPtr FPDF_LoadPage(IntPtr document, int pageIndex);

    [DllImport(Lib)]
    public static extern void FPDF_ClosePage(IntPtr page);

    [DllImport(Lib)]
    public static extern IntPtr FPDFBitmap_CreateEx(int width, int height, int format, IntPtr firstScan, int stride);

    [DllImport(Lib)]
    public static extern int FPDFBitmap_FillRect(IntPtr bitmap, int left, int top, int width, int height, uint color);

    [DllImport(Lib)]
    public static extern void FPDFBitmap_Destroy(IntPtr bitmap);

    [DllImport(Lib)]
    public static extern void FPDF_RenderPageBitmap(IntPtr bitmap, IntPtr page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags);
}
