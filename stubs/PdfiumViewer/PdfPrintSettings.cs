/*
 * Stands in for PdfiumViewer's print settings: how PdfPrintDocument places the PDF's pages on the
 * paper.
 */
using System.Windows.Forms;

namespace PdfiumViewer;

public enum PdfPrintMode
{
    /// <summary>Pages fill the whole sheet; what falls in the printer's hard margins is cut.</summary>
    CutMargin
}

public sealed class PdfPrintSettings
{
    public PdfPrintSettings(PdfPrintMode mode, PdfPrintMultiplePages? multiplePages)
    {
        Mode = mode;
        MultiplePages = multiplePages;
    }

    public PdfPrintMode Mode { get; }

    /// <summary>Null prints one page per sheet.</summary>
    public PdfPrintMultiplePages? MultiplePages { get; }
}

/// <summary>
/// Horizontal × Vertical pages per sheet, filled row by row (Horizontal) or column by column
/// (Vertical), with Margin (in 1/100 inch) between them.
/// </summary>
public sealed class PdfPrintMultiplePages
{
    public PdfPrintMultiplePages(int horizontal, int vertical, Orientation orientation, float margin)
    {
        Horizontal = horizontal;
        Vertical = vertical;
        Orientation = orientation;
        Margin = margin;
    }

    public int Horizontal { get; }
    public int Vertical { get; }
    public Orientation Orientation { get; }
    public float Margin { get; }
}
