/*
 * Turns scanned answer sheets and their scan results into PDFs. GenerateFromPdf and
 * GenerateGeometryDebugFromPdf render a source PDF to bitmaps at 200 dpi and pass them to Generate
 * or GenerateGeometryDebug. Those methods match each result to a page by its 1-based PageIndex,
 * draw an overlay onto a copy of that page, save the copy as a temporary PNG and place it as one
 * PDF page sized from the bitmap's resolution. GenerateDebugReport instead writes text pages
 * through DebugPdfWriter, with detection figures for each student. The drawing helpers share the
 * colour fields, a scale factor taken from page width, and the DecisionReason text checks that
 * pick out double marks and skipped questions. The caller owns the page bitmaps, and they may be
 * rotated 180 degrees in place before drawing.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using StudentExamStudio.Models;

namespace StudentExamStudio.Services;

/// <summary>
/// All members are static; the only state kept between calls is the PDFsharp global font resolver
/// installed by EnsurePdfSharpFontResolver.
/// </summary>
public static class CorrectedScanPdfService
{
    // Separate color families so the PDF can be read without a legend:
    //   - Chosen AND correct -> green
    //   - Chosen AND wrong   -> red
    //   - Answer blank       -> yellow
    //   - Double mark        -> purple
    private static readonly Color CorrectAnswerColor = Color.FromArgb(230, 22, 163, 74);
    private static readonly Color WrongAnswerColor = Color.FromArgb(230, 220, 38, 38);
    /// <summary>
    /// Used for the legend swatch labelled "Bubble border".
    /// </summary>
    private static readonly Color BubbleBorderColor = Color.FromArgb(180, 107, 114, 128);
    private static readonly Color BlankAnswerColor = Color.FromArgb(230, 234, 179, 8);
    /// <summary>
    /// ReviewAnswerColor marks blanks the scanner was unsure about, so they stand apart from the
    /// plain yellow of a confident blank.
    /// </summary>
    private static readonly Color ReviewAnswerColor = Color.FromArgb(230, 245, 158, 11);
    private static readonly Color DoubleMarkColor = Color.FromArgb(230, 147, 51, 234);
    /// <summary>
    /// The next three colours are used only by the geometry PDF and its legend: the sampled ROI
    /// circle, the bubble boundary and the measured centre dot.
    /// </summary>
    private static readonly Color RoiColor = Color.FromArgb(210, 37, 99, 235);
    private static readonly Color BubbleGeometryColor = Color.FromArgb(230, 5, 150, 105);
    private static readonly Color CenterDotColor = Color.FromArgb(240, 220, 38, 38);

    /// <summary>
    /// Renders every page of the source PDF, then hands the bitmaps to Generate. The finally block
    /// disposes every bitmap rendered so far, even when rendering or generation throws, and ignores
    /// errors from Dispose so they cannot replace the exception already in flight.
    /// </summary>
    public static string GenerateFromPdf(string sourcePdfPath, IReadOnlyList<OmrAutoScanResult> results, string outputDirectory)
    {
        var pageBitmaps = new List<Bitmap>();
        try
        {
            // Every page is rendered, not just those named by results, because results refer to
            // pages by position; the Pdfium document is closed when the try block exits.
            using var document = PdfiumViewer.PdfDocument.Load(sourcePdfPath);
            for (var pageIndex = 0; pageIndex < document.PageCount; pageIndex++)
                pageBitmaps.Add(RenderPage(document, pageIndex));

            return Generate(pageBitmaps, results, outputDirectory);
        }
        finally
        {
            foreach (var bitmap in pageBitmaps)
            {
                try { bitmap.Dispose(); }
                catch { }
            }
        }
    }

    /// <summary>
    /// Returns the path of the written PDF. The file name joins the first result's exam title with
    /// a local timestamp down to the second.
    /// </summary>
    public static string Generate(IReadOnlyList<Bitmap> scannedPages, IReadOnlyList<OmrAutoScanResult> results, string outputDirectory)
    {
        Directory.CreateDirectory(outputDirectory);
        // FirstOrDefault is null for an empty list, so the title falls back to "exam";
        // SafeFileName also turns a blank title into "exam".
        var fileName = SafeFileName(results.FirstOrDefault()?.Exam.Title ?? "exam");
        var pdfPath = Path.Combine(outputDirectory, $"{fileName}_corrected_{DateTime.Now:yyyyMMdd_HHmmss}.pdf");
        var temporaryImages = new List<string>();
        using var document = new PdfSharp.Pdf.PdfDocument();
        document.Info.Title = "Corrected OMR scan - " + fileName;

        // Results are taken in PageIndex order so the PDF pages follow the scan order. PageIndex
        // is 1-based, so result 1 uses scannedPages[0]. Results that point outside the page list
        // are skipped without notice, and two results with the same PageIndex produce two PDF
        // pages from the same scan.
        foreach (var result in results.OrderBy(x => x.PageIndex))
        {
            var index = result.PageIndex - 1;
            if (index < 0 || index >= scannedPages.Count) continue;
            // Each annotated page passes through a uniquely named PNG in the temp folder because
            // AddImagePage loads the image from a file; the paths are collected so the files can
            // be deleted once the PDF is saved, and failed deletions are ignored.
            var imagePath = Path.Combine(Path.GetTempPath(), $"cmark_annotated_{Guid.NewGuid():N}.png");
            temporaryImages.Add(imagePath);
            SaveAnnotatedPage(scannedPages[index], result, imagePath);
            // The page is sized from scannedPages[index] after SaveAnnotatedPage may have rotated
            // it 180 degrees, which leaves its width and height unchanged.
            AddImagePage(document, imagePath, scannedPages[index]);
        }
        document.Save(pdfPath);
        foreach (var path in temporaryImages)
            try { File.Delete(path); } catch { }
        return pdfPath;
    }

    /// <summary>
    /// Same render-and-dispose pattern as GenerateFromPdf, feeding GenerateGeometryDebug instead.
    /// </summary>
    public static string GenerateGeometryDebugFromPdf(string sourcePdfPath, IReadOnlyList<OmrAutoScanResult> results, string outputDirectory)
    {
        var pageBitmaps = new List<Bitmap>();
        try
        {
            using var document = PdfiumViewer.PdfDocument.Load(sourcePdfPath);
            for (var pageIndex = 0; pageIndex < document.PageCount; pageIndex++)
                pageBitmaps.Add(RenderPage(document, pageIndex));

            return GenerateGeometryDebug(pageBitmaps, results, outputDirectory);
        }
        finally
        {
            foreach (var bitmap in pageBitmaps)
            {
                try { bitmap.Dispose(); }
                catch { }
            }
        }
    }

    /// <summary>
    /// Mirrors Generate with a "_geometry" file name and SaveGeometryDebugPage, so the output holds
    /// one bubble-geometry page for each matched result.
    /// </summary>
    public static string GenerateGeometryDebug(IReadOnlyList<Bitmap> scannedPages, IReadOnlyList<OmrAutoScanResult> results, string outputDirectory)
    {
        Directory.CreateDirectory(outputDirectory);
        var fileName = SafeFileName(results.FirstOrDefault()?.Exam.Title ?? "exam");
        var pdfPath = Path.Combine(outputDirectory, $"{fileName}_geometry_{DateTime.Now:yyyyMMdd_HHmmss}.pdf");
        var temporaryImages = new List<string>();
        using var document = new PdfSharp.Pdf.PdfDocument();
        document.Info.Title = "OMR bubble geometry - " + fileName;

        foreach (var result in results.OrderBy(x => x.PageIndex))
        {
            var index = result.PageIndex - 1;
            if (index < 0 || index >= scannedPages.Count) continue;
            var imagePath = Path.Combine(Path.GetTempPath(), $"cmark_geometry_{Guid.NewGuid():N}.png");
            temporaryImages.Add(imagePath);
            SaveGeometryDebugPage(scannedPages[index], result, imagePath);
            AddImagePage(document, imagePath, scannedPages[index]);
        }
        document.Save(pdfPath);
        foreach (var path in temporaryImages)
            try { File.Delete(path); } catch { }
        return pdfPath;
    }

    /// <summary>
    /// Writes a text-only report and needs no page images. A summary block covering all results
    /// comes first, followed by one section for each student in PageIndex order.
    /// </summary>
    public static string GenerateDebugReport(IReadOnlyList<OmrAutoScanResult> results, string outputDirectory)
    {
        Directory.CreateDirectory(outputDirectory);
        var examTitle = results.FirstOrDefault()?.Exam.Title ?? "exam";
        var fileName = SafeFileName(examTitle);
        var pdfPath = Path.Combine(outputDirectory, $"{fileName}_debug_{DateTime.Now:yyyyMMdd_HHmmss}.pdf");
        using var document = new PdfSharp.Pdf.PdfDocument();
        document.Info.Title = "OMR debug report - " + fileName;
        var orderedResults = results.OrderBy(x => x.PageIndex).ToList();
        // Warnings are counted through GetWarnings, so the summary total equals the number of
        // warning lines printed in the sections below.
        var totalWarnings = orderedResults.Sum(x => GetWarnings(x).Count);
        var allDetails = orderedResults.SelectMany(x => x.Correction.ScanDetails).ToList();
        // Average confidence counts only questions with a detected answer that is not ambiguous.
        var detectedDetails = allDetails.Where(x => x.DetectedAnswer != "-" && !x.IsAmbiguous).ToList();
        var averageConfidence = detectedDetails.Count == 0 ? 0d : detectedDetails.Average(x => x.Confidence) * 100d;
        // The detection rate counts every question whose DetectedAnswer is not "-", ambiguous or
        // not. Example: 40 questions with 36 detected, 2 of them ambiguous, give a detection rate
        // of 90.0% and a confidence averaged over 34 questions.
        var detectionRate = allDetails.Count == 0 ? 0 : allDetails.Count(x => x.DetectedAnswer != "-") * 100.0 / allDetails.Count;
        // Form counts are grouped without regard to case and printed like "A=12, B=11"; each group
        // keeps the spelling of the first key it meets.
        var forms = orderedResults.GroupBy(x => x.Correction.FormVersion, StringComparer.OrdinalIgnoreCase).OrderBy(x => x.Key).Select(x => $"{x.Key}={x.Count()}");

        var writer = new DebugPdfWriter(document);
        writer.WriteTitle("OMR Debug Report");
        writer.WriteLine($"Exam: {orderedResults.FirstOrDefault()?.Exam.Title ?? "-"}");
        writer.WriteLine($"Processed students: {orderedResults.Count}");
        writer.WriteLine($"Average detection: {detectionRate:0.0}%");
        writer.WriteLine($"Average confidence: {averageConfidence:0.0}%");
        writer.WriteLine($"Forms: {string.Join(", ", forms)}");
        writer.WriteLine($"Questions corrected: {allDetails.Count}");
        writer.WriteLine($"Warnings: {totalWarnings}");
        writer.WriteGap();

        foreach (var result in orderedResults)
        {
            var details = result.Correction.ScanDetails.OrderBy(x => x.QuestionNumber).ToList();
            // Double marks and skipped questions are recognised from DecisionReason text; blank
            // counts only the remaining "-" answers, so each question falls into at most one of
            // the three counts.
            var doubles = details.Count(IsDoubleMark);
            var skipped = details.Count(IsLeaveBlank);
            var blank = details.Count(x => x.DetectedAnswer == "-" && !IsDoubleMark(x) && !IsLeaveBlank(x));
            var threshold = GetPageThreshold(details);
            var confidence = GetAverageConfidence(details);
            writer.WriteSection($"Page {result.PageIndex} - {result.Student.FullName} ({result.Student.StudentNumber})");
            writer.WriteLine($"Student: {result.Student.FullName}");
            writer.WriteLine($"Student ID: {result.Student.StudentNumber}");
            writer.WriteLine($"Form: {result.Correction.FormVersion}");
            writer.WriteLine($"Questions: {details.Count}");
            writer.WriteLine($"Correct: {result.Correction.CorrectCount} | Wrong: {result.Correction.WrongCount} | Blank: {blank} | Skipped: {skipped} | Double: {doubles}");
            writer.WriteLine($"Average Confidence: {confidence:0.0}%");
            writer.WriteLine($"Threshold: {threshold:0.0}");
            // Quality uses this page's confidence and its double and blank counts; skipped
            // questions do not lower it.
            writer.WriteLine($"Detection Quality: {GetDetectionQuality(confidence, doubles, blank)}");
            foreach (var warning in GetWarnings(result))
                writer.WriteWarning(warning);

            foreach (var detail in details)
            {
                // The answer key entry is looked up for the form version read from this student's
                // scan, so students on different forms are marked against their own key.
                var correct = ExamFormService.GetCorrectAnswer(result.Exam, result.Correction.FormVersion, detail.QuestionNumber);
                var status = GetQuestionStatus(detail, correct);
                // Confidence is printed as a whole percentage, so 0.934 prints as 93%.
                writer.WriteLine($"Q{detail.QuestionNumber}: Student={NormalizeDetected(detail)} | Correct={correct} | {status} | Confidence={detail.Confidence:P0}");
                if (!string.IsNullOrWhiteSpace(detail.DecisionReason))
                    writer.WriteLine($"  Reason: {detail.DecisionReason}");
                writer.WriteLine($"  Best={detail.BestScore:0.0} Second={detail.SecondScore:0.0} Gap={detail.Gap:0.0} Fill={detail.FillRatio:P0} MeanIntensity={detail.MeanIntensity:0.0}");
                // Option diagnostics are printed only for problem questions: blanks, double marks,
                // or confidence below 0.88. A skipped question with high confidence gets no bubble
                // line.
                if (status is "Blank" or "Double Mark" || detail.Confidence < 0.88f)
                {
                    var diagnostics = string.Join(" | ", detail.OptionDiagnostics.OrderBy(x => x.Key)
                        .Select(x => $"{x.Key} {x.Value.FillRatio:P0} score={x.Value.RawScore:0.0} intensity={x.Value.MeanIntensity:0}"));
                    writer.WriteLine($"  Developer bubbles: {diagnostics}");
                }
            }
            writer.WriteGap();
        }
        document.Save(pdfPath);
        return pdfPath;
    }

    /// <summary>
    /// Draws onto a fresh 24-bit RGB copy, so the scan bitmap changes only through
    /// NormalizeOrientation. The legend is drawn last so it stays on top of the header and answer
    /// markers.
    /// </summary>
    private static void SaveAnnotatedPage(Bitmap source, OmrAutoScanResult result, string path)
    {
        // Runs before the copy is made, so the copy and everything drawn on it use the rotated
        // image; the rotation is applied to the caller's bitmap in place.
        NormalizeOrientation(source);
        using var output = new Bitmap(source.Width, source.Height, PixelFormat.Format24bppRgb);
        using (var g = Graphics.FromImage(output))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.DrawImage(source, 0, 0, source.Width, source.Height);
            // The bubble geometry overlay is not drawn here, so the answer sheet
            // keeps its printed look; it only appears in the geometry PDF.
            DrawHeader(g, source, result);
            DrawAnswerCircles(g, result);
            DrawLegend(g, source);
        }
        output.Save(path, ImageFormat.Png);
    }

    /// <summary>
    /// Same steps as SaveAnnotatedPage, but draws the measured bubble geometry and its own legend
    /// instead of answer markers.
    /// </summary>
    private static void SaveGeometryDebugPage(Bitmap source, OmrAutoScanResult result, string path)
    {
        NormalizeOrientation(source);
        using var output = new Bitmap(source.Width, source.Height, PixelFormat.Format24bppRgb);
        using (var g = Graphics.FromImage(output))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.DrawImage(source, 0, 0, source.Width, source.Height);
            DrawHeader(g, source, result);
            DrawBubbleGeometry(g, result);
            DrawGeometryLegend(g, source);
        }
        output.Save(path, ImageFormat.Png);
    }

    /// <summary>
    /// The scale grows with page width and never drops below 1. Example: a 1653 px wide page draws
    /// at scale 1, and a 3306 px page at scale 2, which gives 36 px and 28 px fonts.
    /// </summary>
    private static void DrawHeader(Graphics g, Bitmap source, OmrAutoScanResult result)
    {
        var scale = Math.Max(1f, source.Width / 1653f);
        using var titleFont = new Font("Arial", 18f * scale, FontStyle.Bold, GraphicsUnit.Pixel);
        using var detailFont = new Font("Arial", 14f * scale, FontStyle.Regular, GraphicsUnit.Pixel);
        using var text = new SolidBrush(Color.FromArgb(235, 17, 24, 39));
        using var background = new SolidBrush(Color.FromArgb(210, 255, 255, 255));
        using var border = new Pen(Color.FromArgb(220, 37, 99, 235), 3f * scale);
        // The header box is 760 scaled pixels wide but shrinks on narrow pages to leave a 24-pixel
        // scaled margin on each side.
        var rect = new RectangleF(24f * scale, 24f * scale, Math.Min(source.Width - 48f * scale, 760f * scale), 86f * scale);
        g.FillRectangle(background, rect);
        g.DrawRectangle(border, rect.X, rect.Y, rect.Width, rect.Height);
        g.DrawString(result.Student.FullName + "  |  No. " + result.Student.StudentNumber, titleFont, text, rect.X + 12f * scale, rect.Y + 10f * scale);
        // Confidence here averages only detected answers that are not ambiguous, and blank leaves
        // out double marks and skipped questions, matching the figures in the debug report.
        var details = result.Correction.ScanDetails.Where(x => x.DetectedAnswer != "-" && !x.IsAmbiguous).ToList();
        var doubles = result.Correction.ScanDetails.Count(IsDoubleMark);
        var skipped = result.Correction.ScanDetails.Count(IsLeaveBlank);
        var blank = result.Correction.ScanDetails.Count(x => x.DetectedAnswer == "-" && !IsDoubleMark(x) && !IsLeaveBlank(x));
        var confidence = details.Count == 0 ? 0f : details.Average(x => x.Confidence) * 100f;
        g.DrawString($"Score {result.Correction.Percentage}%  |  Correct {result.Correction.CorrectCount}  Wrong {result.Correction.WrongCount}  Blank {blank}  Skipped {skipped}  Double {doubles}  Confidence {confidence:0.0}%", detailFont, text, rect.X + 12f * scale, rect.Y + 48f * scale);
    }

    /// <summary>
    /// Reads the QR code and rotates the bitmap 180 degrees in place when the QR result points lie,
    /// on average, in the lower half of the image. Example: on a 2339 px tall page, an average Y of
    /// 2000 exceeds 1169.5, so the page is flipped. Any exception leaves the bitmap unchanged.
    /// </summary>
    private static void NormalizeOrientation(Bitmap source)
    {
        try
        {
            var reader = new ZXing.Windows.Compatibility.BarcodeReader
            {
                AutoRotate = true,
                Options = new ZXing.Common.DecodingOptions
                {
                    TryHarder = true,
                    TryInverted = true,
                    PossibleFormats = new List<ZXing.BarcodeFormat> { ZXing.BarcodeFormat.QR_CODE }
                }
            };
            var result = reader.Decode(source);
            // With no QR or no result points the orientation cannot be judged, so the page is left
            // as scanned.
            if (result?.ResultPoints is null || result.ResultPoints.Length == 0)
                return;
            var averageY = result.ResultPoints.Average(p => p.Y);
            if (averageY > source.Height / 2f)
                source.RotateFlip(RotateFlipType.Rotate180FlipNone);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns the box around the QR result points, padded on every edge by 1.2% of the larger
    /// image side, or null when no QR is found or decoding throws. Example: on a 1654×2339 page the
    /// pad is about 28 px.
    /// </summary>
    private static RectangleF? DetectQrBounds(Bitmap source)
    {
        try
        {
            var reader = new ZXing.Windows.Compatibility.BarcodeReader
            {
                AutoRotate = true,
                Options = new ZXing.Common.DecodingOptions
                {
                    TryHarder = true,
                    TryInverted = true,
                    PossibleFormats = new List<ZXing.BarcodeFormat> { ZXing.BarcodeFormat.QR_CODE }
                }
            };
            var result = reader.Decode(source);
            if (result?.ResultPoints is null || result.ResultPoints.Length == 0)
                return null;
            var left = result.ResultPoints.Min(p => p.X);
            var top = result.ResultPoints.Min(p => p.Y);
            var right = result.ResultPoints.Max(p => p.X);
            var bottom = result.ResultPoints.Max(p => p.Y);
            var pad = Math.Max(source.Width, source.Height) * 0.012f;
            return new RectangleF(left - pad, top - pad, right - left + pad * 2, bottom - top + pad * 2);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Outlines the QR box with a line at least 4 px wide that grows thicker on wide pages. Null
    /// bounds draw nothing, and drawing errors are swallowed.
    /// </summary>
    private static void DrawQrBox(Graphics g, RectangleF? bounds, Bitmap source)
    {
        if (bounds is null) return;
        try
        {
            using var pen = new Pen(Color.FromArgb(230, 37, 99, 235), Math.Max(4f, source.Width / 450f));
            g.DrawRectangle(pen, bounds.Value.X, bounds.Value.Y, bounds.Value.Width, bounds.Value.Height);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Circles the form letter on the Form A/B/C/D row. Only A to D are accepted, after trimming
    /// and without regard to case; any other value, or a missing QR, draws nothing. The estimate
    /// based on the QR is tried first, and the pixel search below runs only when that estimate
    /// would fall off the page.
    /// </summary>
    private static void DrawFormBubble(Graphics g, Bitmap source, string formVersion, RectangleF? qrBounds)
    {
        if (qrBounds is null || string.IsNullOrWhiteSpace(formVersion)) return;
        // The Form A/B/C/D row is printed just above the QR code, so the QR
        // position is used to locate it.
        var letterIndex = Array.IndexOf(new[] { "A", "B", "C", "D" }, formVersion.Trim().ToUpperInvariant());
        if (letterIndex < 0) return;
        if (TryDrawEstimatedFormBubble(g, source, letterIndex, qrBounds.Value)) return;
        var qr = qrBounds.Value;
        // The search corridor reaches 40% of the QR width past each side and 55% of its height
        // above its top edge, clamped to the image.
        var corridorLeft = Math.Max(0, (int)(qr.Left - qr.Width * 0.4f));
        var corridorRight = Math.Min(source.Width, (int)(qr.Right + qr.Width * 0.4f));
        // The form row sits ABOVE the QR.
        var corridorBottom = Math.Max(1, (int)qr.Top);
        var corridorTop = Math.Max(0, (int)(qr.Top - qr.Height * 0.55f));
        // An empty corridor, for example when the QR touches the top edge, ends the search.
        if (corridorBottom <= corridorTop) return;
        var candidates = FindDarkComponents(source, corridorLeft, corridorTop, corridorRight, corridorBottom)
            .Where(c => c.Width is >= 8 and <= 40 && c.Height is >= 8 and <= 40)
            .Where(c => { var a = (float)c.Width / Math.Max(1, c.Height); return a is >= 0.6f and <= 1.6f; })
            .Where(c => c.FillRatio >= 0.55f)
            // Solid square marks have dark corners; a round bubble does not.
            .Where(c => !HasDarkCorners(source, c))
            .OrderBy(c => c.CenterX)
            .ToList();
        // Exactly four candidates are required; an extra or missing mark means the row cannot be
        // mapped to A–D, so nothing is drawn.
        if (candidates.Count != 4) return;
        // The four bubbles are drawn on one row, so their vertical positions
        // should be nearly identical.
        var averageY = candidates.Average(c => c.CenterY);
        // Example: four bubbles 20 px tall may each sit up to 12 px above or below their mean
        // centre.
        if (candidates.Any(c => Math.Abs(c.CenterY - averageY) > Math.Max(c.Height, 6) * 0.6f)) return;
        // They also sit at one spacing, reading A, B, C, D left to right.
        var step = (candidates[^1].CenterX - candidates[0].CenterX) / 3f;
        if (step <= 0) return;
        // Each centre may drift from its ideal slot by at most 35% of the spacing. Example: a
        // first centre at 100 and a last at 190 give a step of 30; a second bubble at 145 misses
        // its slot at 130 by 15, which is above the 10.5 limit, so the row is rejected.
        if (candidates.Select((c, i) => Math.Abs(c.CenterX - candidates[0].CenterX - i * step)).Max() > step * 0.35f) return;
        var chosen = candidates[letterIndex];
        using var pen = new Pen(CorrectAnswerColor, Math.Max(3f, source.Width / 650f));
        // The ring radius is 0.75 of the larger side, 1.5 times the bubble's half-size, so the
        // ring clears the printed bubble.
        var radius = Math.Max(chosen.Width, chosen.Height) * 0.75f;
        g.DrawEllipse(pen, chosen.CenterX - radius, chosen.CenterY - radius, radius * 2, radius * 2);
    }

    /// <summary>
    /// Draws the Form A/B/C/D row at a position estimated from the QR code,
    /// with all sizes scaled from the page width. The chosen letter gets a
    /// larger ring in the correct-answer colour.
    /// </summary>
    private static bool TryDrawEstimatedFormBubble(Graphics g, Bitmap source, int formIndex, RectangleF qr)
    {
        if (qr.Width <= 0 || qr.Height <= 0) return false;
        // Sizes scale with page width divided by 595. Example: a 1654 px page gives about 2.78 pixels
        // per point, so the row sits about 50 px above the QR, bubbles are about 50 px apart and the
        // radius is about 23.6 px.
        var pixelsPerPoint = source.Width / 595f;
        var rowY = qr.Top - 18f * pixelsPerPoint;
        var firstX = qr.Left + 8f * pixelsPerPoint;
        var step = 18f * pixelsPerPoint;
        var radius = 8.5f * pixelsPerPoint;
        // Returns false, so the caller falls back to its pixel search, when the row would start
        // above the page or left of it, or would run past its right edge.
        if (rowY <= 0 || firstX <= 0 || firstX + step * 3f >= source.Width) return false;

        // Hollow blue rings on every letter, then a larger ring on the chosen one.
        using var ring = new Pen(Color.FromArgb(105, 37, 99, 235), Math.Max(1.5f, source.Width / 1100f));
        using var chosenPen = new Pen(CorrectAnswerColor, Math.Max(3f, source.Width / 650f));
        for (var i = 0; i < 4; i++)
        {
            var cx = firstX + i * step;
            g.DrawEllipse(ring, cx - radius, rowY - radius, radius * 2, radius * 2);
        }
        var chosenX = firstX + formIndex * step;
        // The chosen ring is 1.2 times the base radius, so it encloses the thin ring already drawn
        // on the same letter.
        g.DrawEllipse(chosenPen, chosenX - radius * 1.2f, rowY - radius * 1.2f, radius * 2.4f, radius * 2.4f);
        return true;
    }

    /// <summary>
    /// Circles the filled bubbles in the student number panel. The panel comes from its corner
    /// marks when they can be found, otherwise from a fixed fraction of the page, and is divided
    /// into 6 columns and 11 rows.
    /// </summary>
    private static void DrawStudentCodeBubbles(Graphics g, Bitmap source, string studentNumber, RectangleF? qrBounds)
    {
        var panel = DetectStudentCodePanel(source, qrBounds) ?? EstimateStudentCodePanel(source);
        using var pen = new Pen(Color.FromArgb(230, 37, 99, 235), Math.Max(3f, source.Width / 650f));
        var columnWidth = panel.Width / 6f;
        var rowHeight = panel.Height / 11f;
        // Accepted marks must measure between 32% and 78% of the smaller cell side. Example: a
        // 600×880 panel gives 100×80 cells, so marks from 25.6 to 62.4 px are kept.
        var minBubble = Math.Min(columnWidth, rowHeight) * 0.32f;
        var maxBubble = Math.Min(columnWidth, rowHeight) * 0.78f;
        // The search window leaves out the top 0.75 of a row and trims the other panel edges, and
        // IsNearPanelCorner rejects marks in the corners so the panel's own squares are not
        // circled.
        foreach (var component in FindDarkComponents(source, (int)(panel.Left + columnWidth * 0.35f), (int)(panel.Top + rowHeight * 0.75f), (int)(panel.Right - columnWidth * 0.25f), (int)(panel.Bottom - rowHeight * 0.25f))
            .Where(c => c.Width >= minBubble && c.Height >= minBubble)
            .Where(c => c.Width <= maxBubble && c.Height <= maxBubble)
            .Where(c => { var ratio = (float)c.Width / Math.Max(1, c.Height); return ratio is >= 0.65f and <= 1.55f; })
            .Where(c => c.FillRatio >= 0.45f)
            .Where(c => !IsNearPanelCorner(c, panel))
            .OrderBy(c => c.CenterX))
        {
            var radius = Math.Max(component.Width, component.Height) * 0.75f;
            var centerX = component.CenterX;
            var centerY = component.CenterY;
            g.DrawEllipse(pen, centerX - radius, centerY - radius, radius * 2, radius * 2);
        }
    }

    /// <summary>
    /// True only when the centre lies within 8% of the panel size of both a vertical and a
    /// horizontal edge; a mark near just one edge still counts as a bubble.
    /// </summary>
    private static bool IsNearPanelCorner(DarkComponent component, RectangleF panel)
    {
        var horizontal = panel.Width * 0.08f;
        var vertical = panel.Height * 0.08f;
        var nearLeftOrRight = component.CenterX < panel.Left + horizontal || component.CenterX > panel.Right - horizontal;
        var nearTopOrBottom = component.CenterY < panel.Top + vertical || component.CenterY > panel.Bottom - vertical;
        return nearLeftOrRight && nearTopOrBottom;
    }

    /// <summary>
    /// Looks for solid square corner marks between 54% and 97% of the width and between 5% and 55%
    /// of the height. Marks must be 10–55 px, nearly square, at least 72% filled, dark at their
    /// inner corners and clear of the QR box. The panel must span at least 20% of the page in each
    /// direction, or null is returned.
    /// </summary>
    private static RectangleF? DetectStudentCodePanel(Bitmap source, RectangleF? qrBounds)
    {
        var left = (int)(source.Width * 0.54f);
        var right = (int)(source.Width * 0.97f);
        var top = (int)(source.Height * 0.05f);
        var bottom = (int)(source.Height * 0.55f);
        var candidates = FindDarkComponents(source, left, top, right, bottom)
            .Where(c => c.Width is >= 10 and <= 55 && c.Height is >= 10 and <= 55)
            .Where(c => { var ratio = (float)c.Width / Math.Max(1, c.Height); return ratio is >= 0.75f and <= 1.35f; })
            .Where(c => c.FillRatio >= 0.72f)
            .Where(c => HasDarkCorners(source, c))
            .Where(c => qrBounds is null || !qrBounds.Value.IntersectsWith(c.Bounds))
            .ToList();
        return TryBuildPanelFromCornerMarks(candidates, source.Width * 0.20f, source.Height * 0.20f, out var panel)
            ? panel
            : null;
    }

    /// <summary>
    /// Picks the four corner marks by diagonal extremes in image coordinates, where Y grows
    /// downward: the smallest X+Y is top-left, the largest X+Y bottom-right, the largest X−Y
    /// top-right and the smallest X−Y bottom-left. One mark can win several roles, and the minimum
    /// size test rejects the result when the chosen marks span too little. Fewer than four
    /// candidates fail at once.
    /// </summary>
    private static bool TryBuildPanelFromCornerMarks(IReadOnlyList<DarkComponent> candidates, float minimumWidth, float minimumHeight, out RectangleF panel)
    {
        panel = default;
        if (candidates.Count < 4) return false;
        var topLeft = candidates.OrderBy(c => c.CenterX + c.CenterY).First();
        var topRight = candidates.OrderByDescending(c => c.CenterX - c.CenterY).First();
        var bottomLeft = candidates.OrderBy(c => c.CenterX - c.CenterY).First();
        var bottomRight = candidates.OrderByDescending(c => c.CenterX + c.CenterY).First();
        // The panel edges come from the outer sides of the marks, so the marks themselves lie
        // inside the returned rectangle.
        var left = Math.Min(topLeft.Left, bottomLeft.Left);
        var top = Math.Min(topLeft.Top, topRight.Top);
        var right = Math.Max(topRight.Right, bottomRight.Right);
        var bottom = Math.Max(bottomLeft.Bottom, bottomRight.Bottom);
        if (right - left < minimumWidth || bottom - top < minimumHeight) return false;
        panel = new RectangleF(left, top, right - left, bottom - top);
        return true;
    }

    /// <summary>
    /// Fallback panel at a fixed place: it starts at 64% of the width and 12% of the height and is
    /// 32% of the width wide and 48% of the height tall.
    /// </summary>
    private static RectangleF EstimateStudentCodePanel(Bitmap source) =>
        new(source.Width * 0.64f, source.Height * 0.12f, source.Width * 0.32f, source.Height * 0.48f);

    /// <summary>
    /// Keeps only digits and always returns six of them: shorter numbers are padded on the left
    /// with zeros and longer ones keep their last six. Examples: "ID-1234" gives "001234",
    /// "12345678" gives "345678", and null or digit-free input gives "000000".
    /// </summary>
    private static string NormalizeStudentNumber(string raw)
    {
        var digits = new string((raw ?? string.Empty).Where(char.IsDigit).ToArray());
        if (string.IsNullOrWhiteSpace(digits)) return "000000";
        return digits.Length <= 6 ? digits.PadLeft(6, '0') : digits[^6..];
    }

    /// <summary>
    /// Double marks are recognised by this phrase in DecisionReason, matched without regard to
    /// case; DecisionReason must not be null here or in IsLeaveBlank.
    /// </summary>
    private static bool IsDoubleMark(QuestionScanDetail detail) =>
        detail.DecisionReason.Contains("Multiple bubbles", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A skipped optional question is recognised by its reason text, not by a separate flag.
    /// </summary>
    private static bool IsLeaveBlank(QuestionScanDetail detail) =>
        detail.DecisionReason.Contains("Leave blank option", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Draws one marker for each question. Double marks are tested first, then questions with no
    /// answer or no measured centre, which get a blank marker; only the rest are compared with the
    /// answer key. A wrong answer gets a red circled ✗ on the chosen bubble and, when the correct
    /// option's centre is known, an uncircled green ✓ on the right bubble.
    /// </summary>
    private static void DrawAnswerCircles(Graphics g, OmrAutoScanResult result)
    {
        var details = result.Correction.ScanDetails.ToList();
        // The scale follows the width of the drawing surface, with a floor of 0.75. Example: a
        // 1654 px wide page gives a radius of about 17 px, and a 3306 px page about 34 px.
        var scale = Math.Max(0.75f, g.VisibleClipBounds.Width / 1653f);
        var radius = 17f * scale;
        foreach (var detail in details)
        {
            if (IsDoubleMark(detail))
            {
                DrawDoubleMark(g, detail, radius);
                continue;
            }
            // An answer without a measured centre is drawn as blank, since there is no place to
            // put its circle.
            if (string.IsNullOrWhiteSpace(detail.DetectedAnswer) || detail.DetectedAnswer == "-" || detail.BubbleCenterX <= 0 || detail.BubbleCenterY <= 0)
            {
                DrawBlankQuestionMarker(g, detail, radius);
                continue;
            }
            var correct = ExamFormService.GetCorrectAnswer(result.Exam, result.Correction.FormVersion, detail.QuestionNumber);
            // The chosen letter is ALWAYS circled so the student's selection is
            // unambiguous: green when it is the correct answer, red when it is
            // the wrong option.
            if (string.Equals(detail.DetectedAnswer, correct, StringComparison.OrdinalIgnoreCase))
            {
                DrawChoiceMarker(g, detail.BubbleCenterX, detail.BubbleCenterY, radius, CorrectAnswerColor, "✓", true, 1.55f);
            }
            else
            {
                DrawChoiceMarker(g, detail.BubbleCenterX, detail.BubbleCenterY, radius, WrongAnswerColor, "✗", true, 1.35f);
                if (!string.IsNullOrWhiteSpace(correct) && detail.OptionCenters.TryGetValue(correct, out var location) && location.Length == 2)
                    DrawChoiceMarker(g, location[0], location[1], radius, CorrectAnswerColor, "✓", false, 1.55f);
            }
        }
    }

    /// <summary>
    /// For every option with a valid centre and diagnostics, draws the sampled ROI as a dashed
    /// circle, the bubble boundary as a solid circle and the measured centre as a dot. Each
    /// coloured stroke sits on a wider white stroke drawn first, so it stays visible on dark ink.
    /// </summary>
    private static void DrawBubbleGeometry(Graphics g, OmrAutoScanResult result)
    {
        var scale = Math.Max(0.75f, g.VisibleClipBounds.Width / 1653f);
        // Line widths have fixed floors so they stay visible on small pages; the white underlays
        // are wider by outlineWidth, which leaves a thin white edge on each side of the coloured
        // line.
        var boundaryWidth = Math.Max(2.4f, 3.0f * scale);
        var centerWidth = Math.Max(2.6f, 3.2f * scale);
        var outlineWidth = 1.8f * scale;

        using var whiteStroke = new Pen(Color.FromArgb(245, 255, 255, 255), 1.0f);
        using var whiteDashStroke = new Pen(Color.FromArgb(245, 255, 255, 255), boundaryWidth + outlineWidth) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash };
        using var roiStroke = new Pen(RoiColor, boundaryWidth) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash };
        using var whiteSolidStroke = new Pen(Color.FromArgb(245, 255, 255, 255), centerWidth + outlineWidth);
        using var bubbleStroke = new Pen(BubbleGeometryColor, centerWidth);
        using var whiteCenterDot = new SolidBrush(Color.FromArgb(245, 255, 255, 255));
        using var centerDot = new SolidBrush(CenterDotColor);

        foreach (var detail in result.Correction.ScanDetails)
        {
            foreach (var pair in detail.OptionCenters)
            {
                var location = pair.Value;
                // Options skipped here are those without a two-value centre, with a coordinate
                // that is zero or negative, or with no diagnostics entry; a radius of zero skips
                // only that one circle.
                if (location.Length != 2 || location[0] <= 0 || location[1] <= 0) continue;
                if (!detail.OptionDiagnostics.TryGetValue(pair.Key, out var stats)) continue;

                var centerX = location[0];
                var centerY = location[1];

                // ROI: dashed circle over a white underlay
                if (stats.OutsideRadius > 0)
                {
                    var roiR = stats.OutsideRadius;
                    g.DrawEllipse(whiteDashStroke, centerX - roiR, centerY - roiR, roiR * 2, roiR * 2);
                    g.DrawEllipse(roiStroke, centerX - roiR, centerY - roiR, roiR * 2, roiR * 2);
                }

                // Bubble boundary: solid
                if (stats.BubbleRadius > 0)
                {
                    var r = stats.BubbleRadius;
                    g.DrawEllipse(whiteSolidStroke, centerX - r, centerY - r, r * 2, r * 2);
                    g.DrawEllipse(bubbleStroke, centerX - r, centerY - r, r * 2, r * 2);
                }

                // Center: white halo + red dot
                var dotSize = Math.Max(2.6f, stats.BubbleRadius * 0.16f);
                var haloRadius = dotSize + 1.2f * scale;
                g.FillEllipse(whiteCenterDot, centerX - haloRadius, centerY - haloRadius, haloRadius * 2, haloRadius * 2);
                g.FillEllipse(centerDot, centerX - dotSize, centerY - dotSize, dotSize * 2, dotSize * 2);
                g.DrawEllipse(whiteStroke, centerX - dotSize, centerY - dotSize, dotSize * 2, dotSize * 2);
            }
        }
    }

    /// <summary>
    /// Bottom-right panel for the geometry PDF, made of 92 scaled px of title and three items of
    /// 190 px; on a page narrower than the panel it is pinned 16 scaled px from the left edge
    /// instead.
    /// </summary>
    private static void DrawGeometryLegend(Graphics g, Bitmap source)
    {
        var scale = Math.Max(0.75f, source.Width / 1653f);
        using var title = new Font("Arial", 12f * scale, FontStyle.Bold, GraphicsUnit.Pixel);
        using var small = new Font("Arial", 11f * scale, FontStyle.Regular, GraphicsUnit.Pixel);
        using var textBrush = new SolidBrush(Color.FromArgb(235, 31, 41, 55));
        using var panel = new SolidBrush(Color.FromArgb(225, 255, 255, 255));
        using var divider = new Pen(Color.FromArgb(150, 156, 163, 175), Math.Max(1f, scale));

        var itemW = 190f * scale;
        var legendWidth = 92f * scale + itemW * 3;
        var height = 44f * scale;
        var x = Math.Max(16f * scale, source.Width - legendWidth - 22f * scale);
        var y = source.Height - height - 20f * scale;
        var rect = new RectangleF(x, y, legendWidth, height);
        g.FillRectangle(panel, rect);
        g.DrawRectangle(divider, rect.X, rect.Y, rect.Width, rect.Height);
        g.DrawString("Geometry", title, textBrush, x + 10f * scale, y + 13f * scale);

        DrawGeometryLegendItem(x + 92f * scale, y, itemW, height, RoiColor, "ROI (sampled)");
        DrawGeometryLegendItem(x + 92f * scale + itemW, y, itemW, height, BubbleGeometryColor, "Bubble boundary");
        DrawGeometryLegendItem(x + 92f * scale + itemW * 2, y, itemW, height, CenterDotColor, "Measured center");

        // Local function that captures g, scale, small and textBrush from the enclosing method;
        // the swatch is a ring in the item's colour.
        void DrawGeometryLegendItem(float itemX, float itemY, float itemWidth, float itemHeight, Color color, string label)
        {
            var swatchX = itemX + 16f * scale;
            var swatchY = itemY + itemHeight / 2f;
            using var pen = new Pen(color, Math.Max(2f, 2f * scale));
            g.DrawEllipse(pen, swatchX - 8f * scale, swatchY - 8f * scale, 16f * scale, 16f * scale);
            g.DrawString(label, small, textBrush, itemX + 30f * scale, itemY + 15f * scale);
        }
    }

    /// <summary>
    /// Takes the two options with the highest RawScore as the double-marked pair and joins their
    /// rings with a dashed line. If fewer than two of them have a usable centre, the question is
    /// drawn as a blank marker instead.
    /// </summary>
    private static void DrawDoubleMark(Graphics g, QuestionScanDetail detail, float radius)
    {
        var markedOptions = detail.OptionDiagnostics
            .OrderByDescending(x => x.Value.RawScore)
            .Take(2)
            .Select(x => detail.OptionCenters.TryGetValue(x.Key, out var location) && location.Length == 2
                ? new PointF(location[0], location[1])
                : PointF.Empty)
            .Where(x => x.X > 0 && x.Y > 0)
            .ToList();
        if (markedOptions.Count < 2)
        {
            DrawBlankQuestionMarker(g, detail, radius);
            return;
        }
        using var pen = new Pen(DoubleMarkColor, Math.Max(2.5f, radius / 6));
        pen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
        foreach (var point in markedOptions)
            g.DrawEllipse(pen, point.X - radius, point.Y - radius, radius * 2, radius * 2);
        g.DrawLine(pen, markedOptions[0].X, markedOptions[0].Y, markedOptions[1].X, markedOptions[1].Y);
        // The label sits above and to the left of the leftmost and topmost marked bubble.
        DrawQuestionLabel(g, markedOptions.Min(x => x.X) - radius * 1.35f, markedOptions.Min(x => x.Y) - radius * 2.1f, "Double", DoubleMarkColor, radius);
    }

    /// <summary>
    /// Draws a dashed box around all of a question's option centres, with a translucent white fill
    /// and a label above it. Nothing is drawn if no option has a valid centre.
    /// </summary>
    private static void DrawBlankQuestionMarker(Graphics g, QuestionScanDetail detail, float radius)
    {
        var optionLocations = detail.OptionCenters.Values.Where(x => x.Length == 2 && x[0] > 0 && x[1] > 0).ToList();
        if (optionLocations.Count == 0) return;
        // Padding of 1.65 radii to the sides and 1.55 radii above and below keeps the outer
        // bubbles fully inside the box.
        var left = optionLocations.Min(x => x[0]) - radius * 1.65f;
        var right = optionLocations.Max(x => x[0]) + radius * 1.65f;
        var top = optionLocations.Min(x => x[1]) - radius * 1.55f;
        var bottom = optionLocations.Max(x => x[1]) + radius * 1.55f;
        var rect = RectangleF.FromLTRB(left, top, right, bottom);

        var leaveBlank = IsLeaveBlank(detail);
        // A skipped optional question is a deliberate choice, so it is never
        // flagged as low confidence.
        var lowConfidence = !leaveBlank && (detail.IsAmbiguous || detail.DecisionReason.Contains("confidence", StringComparison.OrdinalIgnoreCase) || detail.DecisionReason.Contains("Close second", StringComparison.OrdinalIgnoreCase));
        // Low confidence comes from the IsAmbiguous flag or from reason text containing
        // "confidence" or "Close second"; it switches the box to the review colour and the label
        // to "Blank - Low confidence".
        var markerColor = lowConfidence ? ReviewAnswerColor : BlankAnswerColor;
        var label = leaveBlank ? "Skipped" : lowConfidence ? "Blank - Low confidence" : "Blank";

        using var backgroundBrush = new SolidBrush(Color.FromArgb(70, 255, 255, 255));
        using var pen = new Pen(markerColor, Math.Max(2, radius / 8));
        pen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
        g.FillRectangle(backgroundBrush, rect);
        g.DrawRectangle(pen, rect.X, rect.Y, rect.Width, rect.Height);
        // The label's top edge is clamped to at least 4 px, so questions near the top of the page
        // still get a label inside the image.
        DrawQuestionLabel(g, rect.Left, Math.Max(4, rect.Top - radius * 1.5f), label, markerColor, radius);
    }

    /// <summary>
    /// The font is 0.86 radii with a 10 px floor; the white background is sized from the measured
    /// text plus a little padding, so the label stays readable over ink.
    /// </summary>
    private static void DrawQuestionLabel(Graphics g, float x, float y, string label, Color color, float radius)
    {
        using var font = new Font("Arial", Math.Max(10, radius * 0.86f), FontStyle.Bold, GraphicsUnit.Pixel);
        using var brush = new SolidBrush(color);
        using var background = new SolidBrush(Color.FromArgb(220, 255, 255, 255));
        var size = g.MeasureString(label, font);
        var rect = new RectangleF(x, y, size.Width + radius * 0.7f, size.Height + radius * 0.25f);
        g.FillRectangle(background, rect);
        g.DrawString(label, font, brush, rect.Left + radius * 0.25f, rect.Top);
    }

    /// <summary>
    /// A white disc of 0.72 radii under the symbol hides the bubble ink, so the ✓ or ✗ can be read
    /// on filled bubbles; the circle is left out for the second ✓ drawn on a wrong answer.
    /// </summary>
    private static void DrawChoiceMarker(Graphics g, float centerX, float centerY, float radius, Color color, string symbol, bool drawCircle, float symbolScale)
    {
        if (drawCircle)
        {
            using var pen = new Pen(color, Math.Max(2.5f, radius / 6.8f));
            g.DrawEllipse(pen, centerX - radius, centerY - radius, radius * 2, radius * 2);
        }

        // The symbol size is the radius times symbolScale with a 14 px floor. Example: a radius of
        // 17 and a scale of 1.55 give about 26 px.
        using var font = new Font("Arial", Math.Max(14, radius * symbolScale), FontStyle.Bold, GraphicsUnit.Pixel);
        using var brush = new SolidBrush(color);
        using var background = new SolidBrush(Color.FromArgb(230, 255, 255, 255));
        using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        var symbolBox = radius * 2.4f;
        var symbolRect = new RectangleF(centerX - symbolBox / 2, centerY - symbolBox / 2, symbolBox, symbolBox);
        g.FillEllipse(background, centerX - radius * 0.72f, centerY - radius * 0.72f, radius * 1.44f, radius * 1.44f);
        g.DrawString(symbol, font, brush, symbolRect, format);
    }

    /// <summary>
    /// Bottom-right legend for the corrected PDF, laid out like the geometry legend: items start 92
    /// scaled px in from the panel's left edge, and the panel sits 20 scaled px above the page
    /// bottom.
    /// </summary>
    private static void DrawLegend(Graphics g, Bitmap source)
    {
        var scale = Math.Max(0.75f, source.Width / 1653f);
        using var title = new Font("Arial", 12f * scale, FontStyle.Bold, GraphicsUnit.Pixel);
        using var small = new Font("Arial", 11f * scale, FontStyle.Regular, GraphicsUnit.Pixel);
        using var textBrush = new SolidBrush(Color.FromArgb(235, 31, 41, 55));
        using var panel = new SolidBrush(Color.FromArgb(225, 255, 255, 255));
        using var divider = new Pen(Color.FromArgb(150, 156, 163, 175), Math.Max(1f, scale));

        // Legend items sit in equal cells to the right of the title.
        var itemW = 154f * scale;
        var legendWidth = 92f * scale + itemW * 6;
        var height = 44f * scale;
        var x = Math.Max(16f * scale, source.Width - legendWidth - 22f * scale);
        var y = source.Height - height - 20f * scale;
        var rect = new RectangleF(x, y, legendWidth, height);
        g.FillRectangle(panel, rect);
        g.DrawRectangle(divider, rect.X, rect.Y, rect.Width, rect.Height);
        g.DrawString("Legend", title, textBrush, x + 10f * scale, y + 13f * scale);

        DrawLegendItem(g, x + 92f * scale, y, itemW, height, CorrectAnswerColor, "✓", "Correct");
        // The red ✗ entry is labelled "Student" because red marks the wrong answer the student
        // chose.
        DrawLegendItem(g, x + 92f * scale + itemW, y, itemW, height, WrongAnswerColor, "✗", "Student");
        DrawLegendItem(g, x + 92f * scale + itemW * 2, y, itemW, height, BlankAnswerColor, "", "Blank");
        DrawLegendItem(g, x + 92f * scale + itemW * 3, y, itemW, height, DoubleMarkColor, "", "Double");
        DrawLegendItem(g, x + 92f * scale + itemW * 4, y, itemW, height, ReviewAnswerColor, "", "Low confidence");
        DrawLegendItem(g, x + 92f * scale + itemW * 5, y, itemW, height, BubbleBorderColor, "", "Bubble border");

        void DrawLegendItem(Graphics graphics, float itemX, float itemY, float itemWidth, float itemHeight, Color color, string symbol, string label)
        {
            var swatchX = itemX + 16f * scale;
            var swatchY = itemY + itemHeight / 2f;
            using var pen = new Pen(color, Math.Max(2f, 2f * scale));
            // The review and double-mark swatches are dashed to match the dashed boxes and rings
            // they stand for on the page.
            if (color == ReviewAnswerColor || color == DoubleMarkColor)
                pen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
            graphics.DrawEllipse(pen, swatchX - 8f * scale, swatchY - 8f * scale, 16f * scale, 16f * scale);
            if (!string.IsNullOrEmpty(symbol))
            {
                using var brush = new SolidBrush(color);
                using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                graphics.DrawString(symbol, title, brush, new RectangleF(swatchX - 9f * scale, swatchY - 9f * scale, 18f * scale, 18f * scale), format);
            }
            graphics.DrawString(label, small, textBrush, itemX + 30f * scale, itemY + 15f * scale);
        }
    }

    /// <summary>
    /// Frames the solid square marks near the page edges and draws dashed guide lines along the
    /// timing marks on both sides. Marks must be 10–55 px, nearly square, at least 72% filled and
    /// dark at their inner corners, which rules out round bubbles.
    /// </summary>
    private static void DrawAlignmentReferences(Graphics g, Bitmap source)
    {
        var markers = FindDarkComponents(source, 0, 0, source.Width, source.Height)
            .Where(c => c.Width is >= 10 and <= 55 && c.Height is >= 10 and <= 55)
            .Where(c => { var ratio = (float)c.Width / Math.Max(1, c.Height); return ratio is >= 0.70f and <= 1.45f && c.FillRatio >= 0.72f; })
            .Where(c => HasDarkCorners(source, c))
            .ToList();
        using var frame = new Pen(Color.FromArgb(210, 37, 99, 235), Math.Max(2f, source.Width / 900f));
        foreach (var component in markers.Where(c => IsLikelyPanelCorner(c, source)))
        {
            var pad = Math.Max(4f, source.Width / 550f);
            g.DrawRectangle(frame, component.Left - pad, component.Top - pad, component.Width + pad * 2, component.Height + pad * 2);
        }
        DrawSideGuideLine(g, source, true);
        DrawSideGuideLine(g, source, false);
    }

    /// <summary>
    /// True for marks left of 12% or right of 52% of the page width and between 8% and 90% of its
    /// height; the top and bottom margins are excluded.
    /// </summary>
    private static bool IsLikelyPanelCorner(DarkComponent component, Bitmap source)
    {
        var withinHorizontalBands = component.CenterX < source.Width * 0.12f || component.CenterX > source.Width * 0.52f;
        return component.CenterY > source.Height * 0.08f && component.CenterY < source.Height * 0.90f && withinHorizontalBands;
    }

    /// <summary>
    /// Searches the outer 8% band on one side for small filled marks 4–24 px across. With at least
    /// eight of them, it draws a dashed vertical line at their mean X from the topmost to the
    /// bottommost mark; with fewer, it draws nothing.
    /// </summary>
    private static void DrawSideGuideLine(Graphics g, Bitmap source, bool leftSide)
    {
        var left = leftSide ? 0 : (int)(source.Width * 0.92f);
        var right = leftSide ? (int)(source.Width * 0.08f) : source.Width;
        var timing = FindDarkComponents(source, left, 0, right, source.Height)
            .Where(c => c.Width is >= 4 and <= 24 && c.Height is >= 4 and <= 24)
            .Where(c => c.FillRatio >= 0.65f)
            .OrderBy(c => c.CenterY)
            .ToList();
        if (timing.Count < 8) return;
        var x = timing.Average(c => c.CenterX);
        var top = timing.First().CenterY;
        var bottom = timing.Last().CenterY;
        using var pen = new Pen(Color.FromArgb(130, 37, 99, 235), Math.Max(2f, source.Width / 1000f));
        pen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
        g.DrawLine(pen, x, top, x, bottom);
    }

    /// <summary>
    /// Sizes the PDF page so the image keeps its physical size: points are pixels times 72 divided
    /// by the bitmap's DPI, which is floored at 72. Example: a 1654 px wide image at 200 dpi
    /// becomes about 595 pt. The image then fills the whole page.
    /// </summary>
    private static void AddImagePage(PdfSharp.Pdf.PdfDocument document, string imagePath, Bitmap source)
    {
        var page = document.AddPage();
        page.Width = PdfSharp.Drawing.XUnit.FromPoint(source.Width * 72.0 / Math.Max(72f, source.HorizontalResolution));
        page.Height = PdfSharp.Drawing.XUnit.FromPoint(source.Height * 72.0 / Math.Max(72f, source.VerticalResolution));
        using var gfx = PdfSharp.Drawing.XGraphics.FromPdfPage(page);
        using var image = PdfSharp.Drawing.XImage.FromFile(imagePath);
        gfx.DrawImage(image, 0, 0, page.Width.Point, page.Height.Point);
    }

    /// <summary>
    /// Finds 8-connected groups of dark pixels inside a window by breadth-first flood fill and
    /// returns each group's bounding box, with exclusive right and bottom, plus its pixel count.
    /// The window is clamped to the bitmap and kept at least one pixel wide and tall. Groups under
    /// 12 pixels are dropped as noise.
    /// </summary>
    private static List<DarkComponent> FindDarkComponents(Bitmap bitmap, int minX, int minY, int maxX, int maxY)
    {
        minX = Math.Clamp(minX, 0, bitmap.Width - 1);
        minY = Math.Clamp(minY, 0, bitmap.Height - 1);
        // maxX is clamped after minX, so a window that starts at or beyond the right edge still
        // covers the last column.
        maxX = Math.Clamp(maxX, minX + 1, bitmap.Width);
        maxY = Math.Clamp(maxY, minY + 1, bitmap.Height);
        var width = maxX - minX;
        var height = maxY - minY;
        var visited = new bool[width, height];
        var components = new List<DarkComponent>();
        var queue = new Queue<(int x, int y)>();
        for (var y = minY; y < maxY; y++)
        {
            for (var x = minX; x < maxX; x++)
            {
                var localX = x - minX;
                var localY = y - minY;
                // Pixels are marked visited when they are queued, not when they are dequeued, so
                // no pixel enters the queue twice.
                if (visited[localX, localY] || !IsDark(bitmap.GetPixel(x, y))) continue;
                visited[localX, localY] = true;
                queue.Enqueue((x, y));
                var left = x; var right = x; var top = y; var bottom = y; var count = 0;
                while (queue.Count > 0)
                {
                    var point = queue.Dequeue();
                    count++;
                    left = Math.Min(left, point.x); right = Math.Max(right, point.x);
                    top = Math.Min(top, point.y); bottom = Math.Max(bottom, point.y);
                    for (var ny = point.y - 1; ny <= point.y + 1; ny++)
                    {
                        for (var nx = point.x - 1; nx <= point.x + 1; nx++)
                        {
                            // Neighbours outside the window are ignored, so a mark cut by the
                            // window edge is reported only by the part inside it.
                            if (nx < minX || nx >= maxX || ny < minY || ny >= maxY) continue;
                            var nLocalX = nx - minX; var nLocalY = ny - minY;
                            if (visited[nLocalX, nLocalY] || !IsDark(bitmap.GetPixel(nx, ny))) continue;
                            visited[nLocalX, nLocalY] = true;
                            queue.Enqueue((nx, ny));
                        }
                    }
                }
                if (count >= 12) components.Add(new DarkComponent(left, top, right + 1, bottom + 1, count));
            }
        }
        return components;
    }

    /// <summary>
    /// Integer luma with the 0.299/0.587/0.114 weights; anything below 90 on a 0–255 scale counts
    /// as ink. Example: RGB(100, 80, 60) gives 83, which is dark.
    /// </summary>
    private static bool IsDark(Color color) => (color.R * 299 + color.G * 587 + color.B * 114) / 1000 < 90;

    /// <summary>
    /// Builds the warning lines shown in the report: one when the notes name different visual and
    /// QR forms, and one for each question whose reason mentions multiple bubbles. A QR form of
    /// "-", or a missing value, gives no form warning.
    /// </summary>
    private static List<string> GetWarnings(OmrAutoScanResult result)
    {
        var warnings = new List<string>();
        var notes = result.Correction.Notes ?? string.Empty;
        // The visual form runs up to the next space and the QR form up to the next period.
        // Example: the notes "Visual form: B QR form: A." give B and A, which differ, so a warning
        // is added.
        var visualForm = ExtractBetween(notes, "Visual form: ", " ");
        var qrForm = ExtractBetween(notes, "QR form: ", ".");
        if (!string.IsNullOrWhiteSpace(visualForm) && !string.IsNullOrWhiteSpace(qrForm) && !string.Equals(visualForm, qrForm, StringComparison.OrdinalIgnoreCase) && qrForm != "-")
            warnings.Add($"WARNING: QR Form = {qrForm}; Visual Form = {visualForm}; Visual selected.");
        warnings.AddRange(result.Correction.ScanDetails.Where(x => x.DecisionReason.Contains("Multiple bubbles", StringComparison.OrdinalIgnoreCase))
            .Select(x => $"WARNING: Q{x.QuestionNumber} double mark candidate. {x.DecisionReason}"));
        return warnings;
    }

    /// <summary>
    /// Returns the text after the first case-insensitive match of prefix, up to the next suffix or
    /// to the end if no suffix follows, trimmed and stripped of trailing commas and semicolons. A
    /// missing prefix gives an empty string. Example: "Visual form: B, ..." with the suffix " "
    /// gives "B".
    /// </summary>
    private static string ExtractBetween(string value, string prefix, string suffix)
    {
        var start = value.IndexOf(prefix, StringComparison.OrdinalIgnoreCase);
        if (start < 0) return string.Empty;
        start += prefix.Length;
        var end = value.IndexOf(suffix, start, StringComparison.OrdinalIgnoreCase);
        if (end < 0) end = value.Length;
        return value[start..end].Trim().TrimEnd(',', ';');
    }

    private static string GetQuestionStatus(QuestionScanDetail detail, string correct)
    {
        // Order matters: a left-blank optional is a student decision, so it has to
        // be tested before the generic blank fallbacks below.
        if (IsDoubleMark(detail)) return "Double Mark";
        if (IsLeaveBlank(detail)) return "Skipped";
        if (detail.DetectedAnswer == "-") return "Blank";
        if (!string.Equals(detail.DetectedAnswer, correct, StringComparison.OrdinalIgnoreCase)) return "Wrong";
        return "Correct";
    }

    /// <summary>
    /// Produces the student column of the report: "Double", "Skipped", the detected letter, or "-"
    /// for an empty answer.
    /// </summary>
    private static string NormalizeDetected(QuestionScanDetail detail)
    {
        if (IsDoubleMark(detail)) return "Double";
        if (IsLeaveBlank(detail)) return "Skipped";
        return string.IsNullOrWhiteSpace(detail.DetectedAnswer) ? "-" : detail.DetectedAnswer;
    }

    /// <summary>
    /// Returns a percentage from 0 to 100 over detected answers that are not ambiguous, or 0 when
    /// there are none.
    /// </summary>
    private static double GetAverageConfidence(IReadOnlyList<QuestionScanDetail> details)
    {
        var detected = details.Where(x => x.DetectedAnswer != "-" && !x.IsAmbiguous).ToList();
        return detected.Count == 0 ? 0 : detected.Average(x => x.Confidence) * 100d;
    }

    /// <summary>
    /// Averages the PageThreshold values for each question that are finite and positive; NaN,
    /// infinities, zero and negative values are ignored, and 0 is returned when none remain.
    /// </summary>
    private static float GetPageThreshold(IReadOnlyList<QuestionScanDetail> details)
    {
        var values = details.Select(x => x.PageThreshold)
            .Where(float.IsFinite)
            .Where(x => x > 0)
            .ToList();
        return values.Count == 0 ? 0 : values.Average();
    }

    /// <summary>
    /// Checks run from strictest to loosest. Example: 93% confidence with one double mark and two
    /// blanks is "Good"; 85% is "Review recommended" whatever the counts.
    /// </summary>
    private static string GetDetectionQuality(double averageConfidence, int doubleCount, int blankCount)
    {
        if (averageConfidence >= 96 && doubleCount == 0 && blankCount == 0) return "Excellent";
        if (averageConfidence >= 90 && doubleCount <= 1) return "Good";
        if (averageConfidence >= 80) return "Review recommended";
        return "Needs review";
    }

    /// <summary>
    /// Samples four pixels set in from the corners of the bounding box by 15% of the smaller side,
    /// at least 1 px. A filled square is dark there, while a round bubble leaves those corners
    /// light. Example: a 20×20 box has an inset of 3, so the samples sit 3 px in from the left and
    /// top and 4 px in from the exclusive right and bottom.
    /// </summary>
    private static bool HasDarkCorners(Bitmap bitmap, DarkComponent c)
    {
        var inset = Math.Max(1, (int)(Math.Min(c.Width, c.Height) * 0.15f));
        var left = ClampIndex(c.Left + inset, bitmap.Width);
        var right = ClampIndex(c.Right - 1 - inset, bitmap.Width);
        var top = ClampIndex(c.Top + inset, bitmap.Height);
        var bottom = ClampIndex(c.Bottom - 1 - inset, bitmap.Height);
        return IsDark(bitmap.GetPixel(left, top)) && IsDark(bitmap.GetPixel(right, top)) && IsDark(bitmap.GetPixel(left, bottom)) && IsDark(bitmap.GetPixel(right, bottom));
    }

    /// <summary>
    /// Keeps an index within 0 to max−1; max must be at least 1.
    /// </summary>
    internal static int ClampIndex(int value, int max) => Math.Clamp(value, 0, max - 1);

    /// <summary>
    /// Replaces each character the file system rejects with '_' and trims the result; an empty
    /// result becomes "exam". Example: "Math 1/2" gives "Math 1_2".
    /// </summary>
    private static string SafeFileName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var cleaned = new string(value.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray()).Trim();
        return string.IsNullOrWhiteSpace(cleaned) ? "exam" : cleaned;
    }

    /// <summary>
    /// Converts the page size from points to pixels at 200 dpi, with at least 1 px each way.
    /// Example: a 595×842 pt page becomes 1653×2339 px. Annotations are included in the render.
    /// </summary>
    private static Bitmap RenderPage(PdfiumViewer.PdfDocument document, int pageIndex)
    {
        var size = document.PageSizes[pageIndex];
        const float dpi = 200f;
        var width = Math.Max(1, (int)Math.Round(size.Width / 72f * dpi));
        var height = Math.Max(1, (int)Math.Round(size.Height / 72f * dpi));
        return (Bitmap)document.Render(pageIndex, width, height, dpi, dpi, PdfiumViewer.PdfRenderFlags.Annotations);
    }

    /// <summary>
    /// Installs WindowsFontResolver as PDFsharp's process-wide resolver only when none is set, so a
    /// resolver set elsewhere is kept.
    /// </summary>
    private static void EnsurePdfSharpFontResolver()
    {
        if (PdfSharp.Fonts.GlobalFontSettings.FontResolver is not null)
            return;
        PdfSharp.Fonts.GlobalFontSettings.FontResolver = new WindowsFontResolver();
    }

    /// <summary>
    /// A bounding box with exclusive Right and Bottom plus the count of dark pixels inside it.
    /// FillRatio is that count over the box area. Example: 300 pixels in a 20×20 box give 0.75.
    /// </summary>
    private readonly record struct DarkComponent(int Left, int Top, int Right, int Bottom, int PixelCount)
    {
        public int Width => Right - Left;
        public int Height => Bottom - Top;
        public float FillRatio => (float)PixelCount / Math.Max(1, Width * Height);
        public float CenterX => (Left + Right) / 2f;
        public float CenterY => (Top + Bottom) / 2f;
        public RectangleF Bounds => new(Left, Top, Width, Height);
    }

    /// <summary>
    /// Maps every requested family to an Arial face chosen by bold and italic, and loads the font
    /// file from the system Fonts folder. Font bytes are cached per face name for as long as the
    /// resolver lives.
    /// </summary>
    private sealed class WindowsFontResolver : PdfSharp.Fonts.IFontResolver
    {
        private readonly Dictionary<string, byte[]> _cache = new(StringComparer.OrdinalIgnoreCase);

        public PdfSharp.Fonts.FontResolverInfo? ResolveTypeface(string familyName, bool isBold, bool isItalic)
        {
            // The family name is ignored; only the style picks the face.
            var face = isBold ? isItalic ? "arialbi" : "arialbd" : isItalic ? "ariali" : "arial";
            return new PdfSharp.Fonts.FontResolverInfo(face);
        }

        public byte[]? GetFont(string faceName)
        {
            if (_cache.TryGetValue(faceName, out var bytes))
                return bytes;

            var fonts = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
            var file = faceName.ToLowerInvariant() switch
            {
                "arialbd" => "arialbd.ttf",
                "ariali" => "ariali.ttf",
                "arialbi" => "arialbi.ttf",
                _ => "arial.ttf"
            };
            var path = Path.Combine(fonts, file);
            // If the Arial file is missing, Segoe UI regular is used for every style; if that file
            // is missing too, ReadAllBytes throws.
            if (!File.Exists(path))
                path = Path.Combine(fonts, "segoeui.ttf");
            bytes = File.ReadAllBytes(path);
            _cache[faceName] = bytes;
            return bytes;
        }
    }

    /// <summary>
    /// Writes lines of text from top to bottom across A4 pages. _y is the vertical cursor in
    /// points; every write first checks that its height fits above the bottom margin and starts a
    /// new page if it does not, so callers never handle pages themselves.
    /// </summary>
    private sealed class DebugPdfWriter
    {
        private readonly PdfSharp.Pdf.PdfDocument _document;
        private PdfSharp.Pdf.PdfPage _page;
        private PdfSharp.Drawing.XGraphics _gfx;
        private double _y;
        private readonly PdfSharp.Drawing.XFont _titleFont;
        private readonly PdfSharp.Drawing.XFont _sectionFont;
        private readonly PdfSharp.Drawing.XFont _bodyFont;
        private readonly PdfSharp.Drawing.XFont _warningFont;
        private const double Margin = 36;
        private const double LineHeight = 13;

        public DebugPdfWriter(PdfSharp.Pdf.PdfDocument document)
        {
            EnsurePdfSharpFontResolver();
            _document = document;
            _titleFont = new PdfSharp.Drawing.XFont("Arial", 15, PdfSharp.Drawing.XFontStyleEx.Bold);
            _sectionFont = new PdfSharp.Drawing.XFont("Arial", 11, PdfSharp.Drawing.XFontStyleEx.Bold);
            _bodyFont = new PdfSharp.Drawing.XFont("Arial", 8.5, PdfSharp.Drawing.XFontStyleEx.Regular);
            _warningFont = new PdfSharp.Drawing.XFont("Arial", 8.5, PdfSharp.Drawing.XFontStyleEx.Bold);
            // The first page is created at once, so _page and _gfx are set before any write.
            NewPage();
        }

        public void WriteTitle(string text)
        {
            EnsureSpace(24);
            _gfx.DrawString(text, _titleFont, PdfSharp.Drawing.XBrushes.Black, Margin, _y);
            _y += 24;
        }

        public void WriteSection(string text)
        {
            // The check covers the 6 pt gap plus the 18 pt line advance, so a heading moves to a
            // new page together with its gap.
            EnsureSpace(26);
            _y += 6;
            _gfx.DrawString(text, _sectionFont, PdfSharp.Drawing.XBrushes.Black, Margin, _y);
            _y += 18;
        }

        public void WriteWarning(string text)
        {
            EnsureSpace(LineHeight);
            _gfx.DrawString(text, _warningFont, PdfSharp.Drawing.XBrushes.DarkOrange, Margin, _y);
            _y += LineHeight;
        }

        public void WriteLine(string text)
        {
            // Long lines are split every 122 characters, without regard to word boundaries.
            foreach (var line in Wrap(text, 122))
            {
                EnsureSpace(LineHeight);
                _gfx.DrawString(line, _bodyFont, PdfSharp.Drawing.XBrushes.Black, Margin, _y);
                _y += LineHeight;
            }
        }

        /// <summary>
        /// The gap can push _y past the bottom margin; the next write then starts a new page.
        /// </summary>
        public void WriteGap() => _y += 8;

        /// <summary>
        /// Starts a new page when the requested height would reach the bottom margin of the current
        /// page.
        /// </summary>
        private void EnsureSpace(double height)
        {
            if (_y + height >= _page.Height.Point - Margin)
                NewPage();
        }

        /// <summary>
        /// Disposes the previous page's graphics before opening the next, since each XGraphics is
        /// bound to one page; _gfx is null only on the first call, made from the constructor.
        /// </summary>
        private void NewPage()
        {
            _gfx?.Dispose();
            _page = _document.AddPage();
            _page.Size = PdfSharp.PageSize.A4;
            _gfx = PdfSharp.Drawing.XGraphics.FromPdfPage(_page);
            _y = Margin;
        }

        /// <summary>
        /// Yields the text whole when it fits, otherwise as fixed-length chunks. Example: 300
        /// characters with a max of 122 give chunks of 122, 122 and 56.
        /// </summary>
        private static IEnumerable<string> Wrap(string text, int max)
        {
            if (text.Length <= max)
            {
                yield return text;
                yield break;
            }

            for (var index = 0; index < text.Length; index += max)
                yield return text.Substring(index, Math.Min(max, text.Length - index));
        }
    }
}
