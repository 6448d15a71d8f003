/*
 * Stands in for PdfiumViewer's PdfRenderFlags. The values are PDFium's own render flags, so they
 * are handed to FPDF_RenderPageBitmap as they are.
 */
namespace PdfiumViewer;

[Flags]
public enum PdfRenderFlags
{
    None = 0,
    /// <summary>Draws the page's annotations too.</summary>
    Annotations = 0x01,
    /// <summary>Renders as for a printer.</summary>
    ForPrinting = 0x800
}
