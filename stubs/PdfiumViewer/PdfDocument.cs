/*
 * Stands in for PdfiumViewer's PdfDocument: a PDF opened by PDFium, with its page count, its page
 * sizes in points, pages rendered to System.Drawing bitmaps on white, and a PrintDocument that
 * prints its pages. The file is read into memory at Load, so it stays free to be overwritten while
 * the document is open; Dispose closes the document and frees that memory.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Runtime.InteropServices;

namespace PdfiumViewer;

public sealed class PdfDocument : IDisposable
{
    private IntPtr _document;
    private IntPtr _data;

    private PdfDocument(IntPtr document, IntPtr data, IList<SizeF> pageSizes)
    {
        _document = document;
        _data = data;
        PageSizes = pageSizes;
    }

    public int PageCount => PageSizes.Count;

    /// <summary>Width and height of each page in points (1/72 inch).</summary>
    public IList<SizeF> PageSizes { get; }

    public static PdfDocument Load(string path)
    {
        var bytes = File.ReadAllBytes(path);
        var data = Marshal.AllocHGlobal(Math.Max(1, bytes.Length));
        Marshal.Copy(bytes, 0, data, bytes.Length);
        lock (NativeMethods.Sync)
        {
            var document = NativeMethods.FPDF_LoadMemDocument(data, bytes.Length, null);
            if (document == IntPtr.Zero)
            {
                var error = NativeMethods.FPDF_GetLastError();
                Marshal.FreeHGlobal(data);
                throw new IOException($"PDFium could not open '{path}' (error {error}).");
            }

            var sizes = new List<SizeF>();
            var count = NativeMethods.FPDF_GetPageCount(document);
            for (var i = 0; i < count; i++)
            {
                NativeMethods.FPDF_GetPageSizeByIndex(document, i, out var width, out var height);
                sizes.Add(new SizeF((float)width, (float)height));
            }

            return new PdfDocument(document, data, sizes.AsReadOnly());
        }
    }

    public Image Render(int page, int width, int height, float dpiX, float dpiY, bool forPrinting)
        => Render(page, width, height, dpiX, dpiY,
            forPrinting ? PdfRenderFlags.Annotations | PdfRenderFlags.ForPrinting : PdfRenderFlags.Annotations);

    /// <summary>
    /// Draws the whole page scaled to width × height pixels on white; dpiX and dpiY are recorded as
    /// the bitmap's resolution.
    /// </summary>
    public Image Render(int page, int width, int height, float dpiX, float dpiY, PdfRenderFlags flags)
    {
        var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        bitmap.SetResolution(dpiX, dpiY);
        var locked = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        try
        {
            lock (NativeMethods.Sync)
            {
                ObjectDisposedException.ThrowIf(_document == IntPtr.Zero, this);
                var pdfPage = NativeMethods.FPDF_LoadPage(_document, page);
                if (pdfPage == IntPtr.Zero)
                    throw new ArgumentOutOfRangeException(nameof(page), page, "PDFium could not load the page.");
                // PDFium draws straight into the locked GDI+ pixels: both are 32-bit BGRA rows.
                var target = NativeMethods.FPDFBitmap_CreateEx(width, height, NativeMethods.FPDFBitmap_BGRA, locked.Scan0, locked.Stride);
                NativeMethods.FPDFBitmap_FillRect(target, 0, 0, width, height, 0xFFFFFFFF);
                NativeMethods.FPDF_RenderPageBitmap(target, pdfPage, 0, 0, width, height, 0, (int)flags);
                NativeMethods.FPDFBitmap_Destroy(target);
                NativeMethods.FPDF_ClosePage(pdfPage);
            }
        }
        catch
        {
            bitmap.UnlockBits(locked);
            bitmap.Dispose();
            throw;
        }

        bitmap.UnlockBits(locked);
        return bitmap;
    }

    public PrintDocument CreatePrintDocument(PdfPrintSettings settings) => new PdfPrintDocument(this, settings);

    public void Dispose()
    {
        lock (NativeMethods.Sync)
        {
            if (_document == IntPtr.Zero)
                return;
            NativeMethods.FPDF_CloseDocument(_document);
            _document = IntPtr.Zero;
        }

        Marshal.FreeHGlobal(_data);
        _data = IntPtr.Zero;
    }
}
