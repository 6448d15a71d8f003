/*
 * Small PDFs for the tests, drawn with PDFsharp: pages told apart by their width, and answer
 * sheets with six alignment squares and four model circles A–D, one of them filled.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace PdfGeneratorAvalonia.Tests;

public static class Pdfs
{
    public static readonly (double X, double Y)[] Boxes = [(40, 40), (535, 40), (40, 400), (535, 400), (40, 782), (535, 782)];
    public const double BoxSize = 20, CircleY = 120, CircleRadius = 8;
    public static double CircleX(int model) => 200 + 50 * model;

    /// <summary>
    /// One page per width, 400 points high, with a bar across it.
    /// </summary>
    public static string Write(string path, params double[] widths)
    {
        using var document = new PdfDocument();
        foreach (var width in widths)
        {
            var page = document.AddPage();
            page.Width = XUnit.FromPoint(width);
            page.Height = XUnit.FromPoint(400);
            using var gfx = XGraphics.FromPdfPage(page);
            gfx.DrawRectangle(XBrushes.Black, 10, 10, width - 20, 20);
        }
        document.Save(path);
        return path;
    }

    /// <summary>
    /// One A4 answer sheet per letter, with that model's circle filled.
    /// </summary>
    public static string WriteSheets(string path, params char[] models)
    {
        using var document = new PdfDocument();
        foreach (var model in models)
        {
            var page = document.AddPage();
            page.Width = XUnit.FromPoint(595);
            page.Height = XUnit.FromPoint(842);
            using var gfx = XGraphics.FromPdfPage(page);
            foreach (var (x, y) in Boxes) gfx.DrawRectangle(XBrushes.Black, x, y, BoxSize, BoxSize);
            for (var i = 0; i < 4; i++)
            {
                var rect = new XRect(CircleX(i) - CircleRadius, CircleY - CircleRadius, 2 * CircleRadius, 2 * CircleRadius);
                if (model - 'A' == i) gfx.DrawEllipse(XBrushes.Black, rect);
                else gfx.DrawEllipse(new XPen(XColors.Black, 1), rect);
            }
        }
        document.Save(path);
        return path;
    }

    /// <summary>
    /// The alignment profile as the Alignment page writes it, for the sheets above.
    /// </summary>
    public static string AlignmentJson() => System.Text.Json.JsonSerializer.Serialize(new
    {
        pageWidthPt = 595,
        pageHeightPt = 842,
        alignmentBoxes = Boxes.Select((b, i) => new { label = "Box " + (i + 1), x = b.X, y = b.Y, width = BoxSize, height = BoxSize }),
        modelCircles = Enumerable.Range(0, 4).ToDictionary(i => ((char)('A' + i)).ToString(), i => new
        {
            x = CircleX(i) - CircleRadius, y = CircleY - CircleRadius, width = 2 * CircleRadius, height = 2 * CircleRadius,
            centerX = CircleX(i), centerY = CircleY, radius = CircleRadius
        })
    });

    public static double[] PageWidths(string path)
    {
        using var document = PdfReader.Open(path, PdfDocumentOpenMode.Import);
        return document.Pages.Cast<PdfPage>().Select(p => Math.Round(p.Width.Point)).ToArray();
    }
}
