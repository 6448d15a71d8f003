/*
 * Grading as the OMR screen does it for a chosen PDF: a hall's answer sheets from OmrPdfBuilder,
 * one page rendered and its bubbles filled in ink, saved as a scanned PDF, read back by
 * OmrAutoScanService.ProcessPdfWithRenderedPages, and the corrected-scan PDF drawn from the
 * rendered pages by CorrectedScanPdfService.
 */
using System.Drawing;
using System.Drawing.Imaging;
using PdfSharp.Drawing;
using StudentExamStudio.Models;
using StudentExamStudio.Services;
using Xunit;

namespace StudentExamStudio.Tests;

/// <summary>
/// Sara (S-24010, form B) answers questions 1–4 right, 5–6 wrong and leaves 7–8 blank.
/// </summary>
public sealed class ScannedSheet : IDisposable
{
    public AppState State { get; } = TestSetup.NewState();
    public Exam Exam => State.Exams[0];
    public IReadOnlyList<OmrAutoScanResult> Results { get; }
    public List<Bitmap> RenderedPages { get; }
    public IReadOnlyList<QuestionScanDetail> BlankDetails { get; }

    public ScannedSheet()
    {
        var folder = TestSetup.NewFolder("scan");
        ExamExchangeService.SynchronizePackets(Exam, State);
        var hallA = OmrPdfBuilder.GenerateForHall(Exam, State, folder, "hA", "Hall A");

        using var page = Render(hallA, 1);
        // The scanner itself tells where the bubbles are: on the unfilled sheet it reads each
        // option's centre and finds every answer blank.
        BlankDetails = OmrAutoScanService.ProcessBitmaps([page], State).Single().Correction.ScanDetails;
        using (var g = Graphics.FromImage(page))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            for (var n = 1; n <= 6; n++)
            {
                var key = ExamFormService.GetCorrectAnswer(Exam, "B", n);
                var answer = n <= 4 ? key : key == "A" ? "B" : "A";
                var center = BlankDetails[n - 1].OptionCenters[answer];
                g.FillEllipse(Brushes.Black, center[0] - 16, center[1] - 16, 32, 32);
            }
        }

        var scan = Path.Combine(folder, "scan.pdf");
        var png = Path.Combine(folder, "page.png");
        page.Save(png, ImageFormat.Png);
        using (var document = new PdfSharp.Pdf.PdfDocument())
        {
            var pdfPage = document.AddPage();
            pdfPage.Width = XUnit.FromPoint(page.Width * 72.0 / 200);
            pdfPage.Height = XUnit.FromPoint(page.Height * 72.0 / 200);
            using var gfx = XGraphics.FromPdfPage(pdfPage);
            using var image = XImage.FromFile(png);
            gfx.DrawImage(image, 0, 0, pdfPage.Width.Point, pdfPage.Height.Point);
            document.Save(scan);
        }

        (Results, RenderedPages) = OmrAutoScanService.ProcessPdfWithRenderedPages(scan, State);
    }

    /// <summary>
    /// A page at 200 dpi, as the scanner renders it.
    /// </summary>
    public static Bitmap Render(string pdf, int pageIndex)
    {
        using var document = PdfiumViewer.PdfDocument.Load(pdf);
        var size = document.PageSizes[pageIndex];
        return (Bitmap)document.Render(pageIndex, (int)Math.Round(size.Width / 72f * 200), (int)Math.Round(size.Height / 72f * 200), 200, 200, PdfiumViewer.PdfRenderFlags.Annotations);
    }

    public void Dispose()
    {
        foreach (var page in RenderedPages) page.Dispose();
    }
}

public class ScanTests(ScannedSheet sheet) : IClassFixture<ScannedSheet>
{
    [Fact]
    public void FilledSheetIsGradedAgainstItsFormsKey()
    {
        Assert.All(sheet.BlankDetails, d => Assert.Equal("-", d.DetectedAnswer));

        var result = Assert.Single(sheet.Results);
        // The QR carries only the digits 24010; the student is found by them.
        Assert.Equal("st2", result.Student.Id);
        Assert.Equal(sheet.Exam.Id, result.Exam.Id);
        var correction = result.Correction;
        Assert.Equal("B", correction.FormVersion);
        Assert.Equal(sheet.Exam.Packets.Single(p => p.StudentId == "st2").Id, correction.PacketId);
        Assert.Equal((4, 2, 2, 50), (correction.CorrectCount, correction.WrongCount, correction.BlankCount, correction.Percentage));
        Assert.Equal(Enumerable.Range(1, 8), correction.Answers.Select(a => a.QuestionNumber));
    }

    [Fact]
    public void CorrectedScanPdfMarksRightAndWrongAnswers()
    {
        var output = TestSetup.NewFolder("corrected");

        var path = CorrectedScanPdfService.Generate(sheet.RenderedPages, sheet.Results, output);
        // The debug report's text needs PDFsharp's font resolver. Here the sheets' generation has
        // set the QuestPDF stand-in's; had the report come first in this process, the service's
        // Windows-only resolver would be set and fail on Linux.
        var report = CorrectedScanPdfService.GenerateDebugReport(sheet.Results, output);

        Assert.StartsWith("Midterm_corrected_", Path.GetFileName(path));
        Assert.Equal(1, TestSetup.PageCount(path));
        Assert.True(TestSetup.PageCount(report) >= 1);
        using var page = ScannedSheet.Render(path, 0);
        Assert.Equal(sheet.RenderedPages[0].Size, page.Size);
        var details = sheet.Results[0].Correction.ScanDetails;
        // The chosen bubble of a right answer is ringed green, of a wrong one red.
        Assert.True(CountNear(page, details[0], p => p.G > 120 && p.R < 100) > 40);
        Assert.True(CountNear(page, details[4], p => p.R > 160 && p.G < 100) > 40);
    }

    private static int CountNear(Bitmap page, QuestionScanDetail detail, Func<Color, bool> match)
    {
        var count = 0;
        for (var y = (int)detail.BubbleCenterY - 22; y <= detail.BubbleCenterY + 22; y++)
            for (var x = (int)detail.BubbleCenterX - 22; x <= detail.BubbleCenterX + 22; x++)
                if (match(page.GetPixel(x, y))) count++;
        return count;
    }
}
