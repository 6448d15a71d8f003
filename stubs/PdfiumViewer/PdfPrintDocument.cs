/*
 * Stands in for the PrintDocument that PdfiumViewer's PdfDocument.CreatePrintDocument returns:
 * each sheet gets the next page (or the next Horizontal × Vertical pages) of the PDF, rendered by
 * PDFium at the printer's resolution and scaled to fit the sheet, keeping its proportions. A page
 * whose orientation differs from its place on the sheet (a landscape page on portrait paper) is
 * turned a quarter turn, so it fills the sheet as it would on a landscape sheet.
 */
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;

namespace PdfiumViewer;

internal sealed class PdfPrintDocument : PrintDocument
{
    private const float FallbackDpi = 300f;

    private readonly PdfDocument _document;
    private readonly PdfPrintSettings _settings;
    private int _nextPage;

    public PdfPrintDocument(PdfDocument document, PdfPrintSettings settings)
    {
        _document = document;
        _settings = settings;
    }

    protected override void OnBeginPrint(PrintEventArgs e)
    {
        _nextPage = 0;
        base.OnBeginPrint(e);
    }

    protected override void OnPrintPage(PrintPageEventArgs e)
    {
        base.OnPrintPage(e);
        var layout = _settings.MultiplePages;
        var columns = layout?.Horizontal ?? 1;
        var rows = layout?.Vertical ?? 1;
        var gap = layout?.Margin ?? 0f;
        // CutMargin: the whole sheet, in 1/100 inch like the Graphics' default unit for printers.
        RectangleF sheet = e.PageBounds;
        var cellWidth = (sheet.Width - gap * (columns - 1)) / columns;
        var cellHeight = (sheet.Height - gap * (rows - 1)) / rows;
        for (var slot = 0; slot < columns * rows && _nextPage < _document.PageCount; slot++)
        {
            var byColumn = layout?.Orientation == Orientation.Vertical;
            var column = byColumn ? slot / rows : slot % columns;
            var row = byColumn ? slot % rows : slot / columns;
            var cell = new RectangleF(
                sheet.X + column * (cellWidth + gap), sheet.Y + row * (cellHeight + gap), cellWidth, cellHeight);
            DrawPage(e, _nextPage++, cell);
        }

        e.HasMorePages = _nextPage < _document.PageCount;
    }

    private void DrawPage(PrintPageEventArgs e, int page, RectangleF cell)
    {
        var size = _document.PageSizes[page];
        var turn = size.Width > size.Height != cell.Width > cell.Height;
        // Page sizes are in points (1/72 inch), the cell in 1/100 inch.
        var pageWidth = size.Width * 100f / 72f;
        var pageHeight = size.Height * 100f / 72f;
        var (fitWidth, fitHeight) = turn ? (pageHeight, pageWidth) : (pageWidth, pageHeight);
        var scale = Math.Min(cell.Width / fitWidth, cell.Height / fitHeight);
        var target = new RectangleF(
            cell.X + (cell.Width - fitWidth * scale) / 2, cell.Y + (cell.Height - fitHeight * scale) / 2,
            fitWidth * scale, fitHeight * scale);

        var resolution = e.PageSettings.PrinterResolution;
        var dpiX = resolution.X > 0 ? resolution.X : FallbackDpi;
        var dpiY = resolution.Y > 0 ? resolution.Y : FallbackDpi;
        var pixelWidth = Math.Max(1, (int)(pageWidth * scale / 100f * dpiX));
        var pixelHeight = Math.Max(1, (int)(pageHeight * scale / 100f * dpiY));
        using var image = _document.Render(page, pixelWidth, pixelHeight, dpiX, dpiY,
            PdfRenderFlags.Annotations | PdfRenderFlags.ForPrinting);
        if (turn)
            image.RotateFlip(RotateFlipType.Rotate90FlipNone);
        e.Graphics!.DrawImage(image, target);
    }
}
