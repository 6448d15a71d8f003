/*
 * Turns rendered PDF pages or scanned bitmaps into graded corrections, one page per worker thread.
 * For each page it decodes the QR code, turning the bitmap 180 degrees in place when the code sits
 * in the lower half, and resolves the exam and student from the payload. A form-version bubble row
 * above the QR overrides the QR's form when it reads clearly. The answer grid is then located from
 * four dark corner squares, or from a fixed grid corrected by a skew search. Every option bubble
 * is measured, one threshold is calibrated per page, each question is classified, and
 * BuildCorrection scores it against the key before duplicates for a student are reduced to one
 * result.
 */
using System.Drawing;
using System.IO;
using System.Text.Json;
using PdfiumViewer;
using ZXing;
using ZXing.Windows.Compatibility;
using StudentExamStudio.Models;

namespace StudentExamStudio.Services;

public static class OmrAutoScanService
{
    /// <summary>
    /// Letters of the form-version bubbles read above the QR code; TrySelectFormBubble returns one
    /// of these, and NormalizeAnswer accepts only these letters.
    /// </summary>
    private static readonly string[] FormVersions = ["A", "B", "C", "D"];
    /// <summary>
    /// One letter per entry of OptionOffsets, in left-to-right order; ClassifyQuestion treats E as
    /// the leave-blank option, so a filled E never becomes an answer.
    /// </summary>
    private static readonly string[] AnswerOptions = ["A", "B", "C", "D", "E"];
    /// <summary>
    /// Left edge of each of the four answer columns, and below it each option's horizontal offset
    /// from that edge, in base-page units; multiplied by bitmap.Width / BasePageWidth they give
    /// fixed-grid pixel centres. Example on a 1653-pixel-wide bitmap: column 1, option C sits at x
    /// = 548 + 110 = 658.
    /// </summary>
    private static readonly float[] ColumnStarts = [179f, 548f, 916f, 1285f];
    private static readonly float[] OptionOffsets = [0f, 50f, 110f, 168f, 229f];
    /// <summary>
    /// Reference width for every fixed-grid number in this class; scale is always bitmap width over
    /// this value, so a 3306-pixel-wide scan doubles every coordinate and radius.
    /// </summary>
    private const float BasePageWidth = 1653f;
    /// <summary>
    /// Fixed-grid row centres: row r of any column is at (1053 + 64·r) × scale, so the third row (r
    /// = 2) lies at y = 1181 on a 1653-pixel-wide page.
    /// </summary>
    private const float FirstQuestionCenterY = 1053f;
    private const float QuestionRowPitch = 64f;
    /// <summary>
    /// Threshold CalibratePageThreshold returns when fewer than four finite scores exist or no jump
    /// of at least 12 is found in the upper half.
    /// </summary>
    private const float DefaultSelectedBubbleThreshold = 35f;
    /// <summary>
    /// Smallest best-minus-second score gap ClassifyQuestion accepts for a mark; any smaller gap
    /// leaves the question blank.
    /// </summary>
    private const float MinimumSelectedBubbleGap = 4f;
    /// <summary>
    /// A fill of at least StrongFillRatio lets IsStrongSingleMark accept a bubble, and it also
    /// scales form-bubble confidence; a selected answer below WeakFillRatio is rejected as weak.
    /// </summary>
    private const float StrongFillRatio = 0.50f;
    private const float WeakFillRatio = 0.34f;
    /// <summary>
    /// Share of dark pixels in the outer annulus above which a not fully filled mark is rejected;
    /// ClassifyQuestion also reuses this value as the minimum fill for its highest-fill fallback.
    /// </summary>
    private const float MaxOutsideInkRatio = 0.42f;
    /// <summary>
    /// Fill-ratio difference under which best and second are a close call, provided the second also
    /// clears the page threshold by 10.
    /// </summary>
    private const float AmbiguousFillGap = 0.08f;

    /// <summary>
    /// Runs the PDF pipeline and then disposes every rendered page, so the caller receives only
    /// results. Disposal errors are swallowed so that one failing Dispose neither loses the results
    /// nor skips the remaining pages.
    /// </summary>
    public static IReadOnlyList<OmrAutoScanResult> ProcessPdf(string pdfPath, AppState state, Action<string>? log = null)
    {
        var (results, renderedPages) = ProcessPdfWithRenderedPages(pdfPath, state, log);
        foreach (var page in renderedPages)
        {
            try
            {
                page.Dispose();
            }
            catch
            {
                // Ignore temporary render cleanup errors.
            }
        }

        return results;
    }

    /// <summary>
    /// Renders all pages first, then hands the whole list to the parallel processor. The returned
    /// bitmaps belong to the caller, who must dispose them; pages that were upside-down come back
    /// already rotated, because ProcessBitmap turns them in place.
    /// </summary>
    public static (IReadOnlyList<OmrAutoScanResult> Results, List<Bitmap> RenderedPages) ProcessPdfWithRenderedPages(string pdfPath, AppState state, Action<string>? log = null)
    {
        var renderedPages = new List<Bitmap>();

        // The document is disposed when this method returns, after every page has already been
        // copied into its own bitmap.
        using var document = PdfDocument.Load(pdfPath);
        log?.Invoke($"PDF loaded: {Path.GetFileName(pdfPath)} ({document.PageCount} pages)");
        for (var pageIndex = 0; pageIndex < document.PageCount; pageIndex++)
        {
            // Pages that fail to render are skipped, so the page numbers used downstream are
            // positions in renderedPages plus one and count only pages that rendered.
            var bitmap = RenderPage(document, pageIndex);
            if (bitmap == null)
            {
                log?.Invoke($"Page {pageIndex + 1}: could not render.");
                continue;
            }

            renderedPages.Add(bitmap);
        }

        var results = DeduplicateResults(ProcessBitmapsInParallel(renderedPages, state, log), log);

        return (results, renderedPages);
    }

    public static IReadOnlyList<OmrAutoScanResult> ProcessBitmaps(IReadOnlyList<Bitmap> bitmaps, AppState state, Action<string>? log = null)
    {
        // The caller owns these bitmaps; they are not disposed here.
        log?.Invoke($"Processing {bitmaps.Count} scanned page(s)...");
        return DeduplicateResults(ProcessBitmapsInParallel(bitmaps, state, log), log);
    }

    private static List<OmrAutoScanResult> ProcessBitmapsInParallel(IReadOnlyList<Bitmap> bitmaps, AppState state, Action<string>? log)
    {
        // Each page is processed independently, so the per-page work fans out across all
        // cores. Results land in a pre-sized slot per page to keep page order.
        var resultsByPage = new OmrAutoScanResult?[bitmaps.Count];
        // The log callback is called from several worker threads at once, so it must accept
        // concurrent calls, and its messages arrive in no fixed page order. Each bitmap is read
        // and rotated by one worker only.
        var parallelOptions = new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount) };

        Parallel.For(0, bitmaps.Count, parallelOptions, i =>
        {
            resultsByPage[i] = ProcessBitmap(bitmaps[i], i + 1, state, log);
        });

        // Pages whose QR, exam or student could not be resolved leave a null slot that is dropped
        // here; the remaining results keep page order.
        return resultsByPage.Where(x => x != null).Select(x => x!).ToList();
    }

    /// <summary>
    /// Keeps one result per exam and student pair, with ids compared without case. The winner has
    /// the fewest blank questions, then the highest average confidence, then the highest
    /// percentage, then the lowest page number. Example: pages 2 and 5 for one student with 3 and 0
    /// blanks keep page 5. The output is re-sorted by page because GroupBy orders groups by first
    /// appearance, not by the winner's page.
    /// </summary>
    private static IReadOnlyList<OmrAutoScanResult> DeduplicateResults(IReadOnlyList<OmrAutoScanResult> results, Action<string>? log)
    {
        var deduped = new List<OmrAutoScanResult>();

        foreach (var group in results.GroupBy(x => x.Exam.Id + "|" + x.Student.Id, StringComparer.OrdinalIgnoreCase))
        {
            var best = group
                .OrderBy(x => x.Correction.BlankCount)
                .ThenByDescending(AverageConfidence)
                .ThenByDescending(x => x.Correction.Percentage)
                .ThenBy(x => x.PageIndex)
                .First();

            // Compared by reference so that only the chosen object is excluded from the skipped
            // list.
            var skipped = group.Where(x => !ReferenceEquals(x, best)).ToList();
            if (skipped.Count > 0)
            {
                log?.Invoke($"Duplicate pages for {best.Student.FullName}: kept page {best.PageIndex}, skipped {string.Join(", ", skipped.Select(x => x.PageIndex))}.");
            }

            deduped.Add(best);
        }

        return deduped
            .OrderBy(x => x.PageIndex)
            .ToList();
    }

    /// <summary>
    /// Mean confidence over questions with a definite answer; ambiguous and blank ones are left
    /// out, and a page with no answers scores 0. Example: confidences 0.9 and 0.7 plus one blank
    /// average to 0.8.
    /// </summary>
    private static double AverageConfidence(OmrAutoScanResult result)
    {
        var answered = result.Correction.ScanDetails
            .Where(x => !x.IsAmbiguous && x.DetectedAnswer != "-")
            .ToList();

        return answered.Count == 0 ? 0 : answered.Average(x => x.Confidence);
    }

    /// <summary>
    /// Resolves one page end to end and returns null at the first failing step, logging which one:
    /// no QR, unknown payload, unknown exam or unknown student. After a 180-degree rotation the QR
    /// is decoded again so that its bounds match the turned image, since the form-row search is
    /// placed relative to them.
    /// </summary>
    private static OmrAutoScanResult? ProcessBitmap(Bitmap bitmap, int pageNumber, AppState state, Action<string>? log)
    {
        if (!TryDecodeQr(bitmap, out var qrText, out var qrBounds))
        {
            log?.Invoke($"Page {pageNumber}: QR code not found.");
            return null;
        }

        // Example: on a 2200-pixel-high page, QR bounds with top 1900 and height 200 have their
        // centre at 2000, below 1100, so the page is turned.
        if (IsQrInLowerHalf(bitmap, qrBounds))
        {
            bitmap.RotateFlip(RotateFlipType.Rotate180FlipNone);
            log?.Invoke($"Page {pageNumber}: page was scanned upside-down, rotated 180 degrees before reading.");

            if (!TryDecodeQr(bitmap, out qrText, out qrBounds))
            {
                log?.Invoke($"Page {pageNumber}: QR code not found after rotation.");
                return null;
            }
        }

        if (!TryParseQr(qrText, out var examId, out var studentId, out var studentNumber, out var qrFormVersion))
        {
            log?.Invoke($"Page {pageNumber}: QR format not recognized.");
            return null;
        }

        // Exam ids are compared without case, which also lets the lowercase GUID text produced for
        // a CM2 payload match an uppercase stored id.
        var exam = state.Exams.FirstOrDefault(x => string.Equals(x.Id, examId, StringComparison.OrdinalIgnoreCase));
        if (exam == null)
        {
            log?.Invoke($"Page {pageNumber}: exam not found for QR payload.");
            return null;
        }

        var student = ResolveStudent(state, studentId, studentNumber);
        if (student == null)
        {
            log?.Invoke($"Page {pageNumber}: student not found for QR payload.");
            return null;
        }

        // The QR form is the default. A visual reading replaces it even when the two disagree, and
        // when neither exists formVersion stays null and BuildCorrection takes the stored form
        // from the student's packet.
        var formVersion = qrFormVersion;
        var formSourceNote = string.IsNullOrWhiteSpace(qrFormVersion)
            ? "QR did not include form version."
            : $"QR form: {qrFormVersion}.";

        // formScan.SelectionScoreGap is the selection-score gap from TrySelectFormBubble rather than a
        // fill-ratio difference, which is why it is printed as a plain number.
        if (TryReadFormVersion(bitmap, qrBounds, out var formScan))
        {
            formVersion = formScan.FormVersion;
            formSourceNote = $"Visual form: {formScan.FormVersion} (confidence {formScan.Confidence:P0}, fill {formScan.FillRatio:P0}, second {formScan.SecondChoice}, gap {formScan.SelectionScoreGap:0.0}). QR form: {qrFormVersion ?? "-"}.";

            if (!string.IsNullOrWhiteSpace(qrFormVersion) &&
                !string.Equals(formScan.FormVersion, qrFormVersion, StringComparison.OrdinalIgnoreCase))
            {
                log?.Invoke($"Page {pageNumber}: visual form {formScan.FormVersion} differs from QR form {qrFormVersion}; using visual form.");
            }
            else
            {
                log?.Invoke($"Page {pageNumber}: visual form detected as {formScan.FormVersion} ({formScan.Confidence:P0}, gap {formScan.SelectionScoreGap:0.0}).");
            }
        }
        else
        {
            log?.Invoke($"Page {pageNumber}: visual form bubbles were not detected; using QR/packet form.");
        }

        // Reading the answers does not depend on the form version; the form only decides which key
        // BuildCorrection compares against.
        var answers = ReadAnswers(bitmap, exam, log, pageNumber);
        var correction = BuildCorrection(state, exam, student, answers, formVersion, qrText, formSourceNote);
        log?.Invoke($"Page {pageNumber}: {student.FullName} -> {correction.Percentage}%");
        return new OmrAutoScanResult(pageNumber, exam, student, correction, qrText);
    }

    /// <summary>
    /// Scores answers by question number against the key of a form, as BuildCorrection does; the
    /// review page regrades a corrected answer with it.
    /// </summary>
    public static (int Correct, int Wrong, int Blank, int Percentage) Score(Exam exam, string? formVersion, IReadOnlyDictionary<int, string> answerMap)
    {
        var totalQuestions = GetQuestionCount(exam);
        var correct = 0;
        var wrong = 0;
        var blank = 0;

        for (var questionNumber = 1; questionNumber <= totalQuestions; questionNumber++)
        {
            var detected = answerMap.TryGetValue(questionNumber, out var value) ? value : "-";
            if (string.Equals(detected, "-", StringComparison.OrdinalIgnoreCase))
            {
                blank++;
                continue;
            }

            var correctAnswer = ExamFormService.GetCorrectAnswer(exam, formVersion, questionNumber);
            if (string.Equals(detected, correctAnswer, StringComparison.OrdinalIgnoreCase))
            {
                correct++;
            }
            else
            {
                wrong++;
            }
        }

        // Math.Round rounds halves to even, so 1 of 8 correct (12.5) stores 12 while 17 of 20
        // stores 85. GetQuestionCount returns at least 1, so the zero branch only keeps the
        // division defined.
        var percentage = totalQuestions > 0 ? (int)Math.Round((double)correct * 100 / totalQuestions) : 0;
        return (correct, wrong, blank, percentage);
    }

    /// <summary>
    /// Walks every question from 1 to the exam's question count: a missing or '-' answer is blank,
    /// anything else is compared without case to the key for the chosen form. Blanks count against
    /// the percentage because it divides by all questions. The packet matched by student id only
    /// supplies the packet id, the exam code and a fallback stored form.
    /// </summary>
    private static Correction BuildCorrection(AppState state, Exam exam, Student student, IReadOnlyList<OmrQuestionScan> answers, string? formVersion, string qrText, string formSourceNote)
    {
        // Keys are unique because ReadAnswers numbers questions one after another; a repeated
        // number would make ToDictionary throw.
        var answerMap = answers.ToDictionary(x => x.QuestionNumber, x => x.DetectedAnswer);
        var (correct, wrong, blank, percentage) = Score(exam, formVersion, answerMap);
        var packet = exam.Packets.FirstOrDefault(x => string.Equals(x.StudentId, student.Id, StringComparison.OrdinalIgnoreCase));

        // Answers and ScanDetails are both sorted by question number and copy every diagnostic
        // field, so per-option data and bubble centres stay available for review. Notes begin with
        // the form when one was chosen, otherwise with the QR text.
        return new Correction
        {
            Id = Guid.NewGuid().ToString(),
            ExamId = exam.Id,
            StudentId = student.Id,
            PacketId = packet?.Id ?? string.Empty,
            ExamCode = packet?.ExamCode ?? string.Empty,
            FormVersion = ExamFormService.NormalizeForm(formVersion ?? packet?.FormVersion),
            CorrectCount = correct,
            WrongCount = wrong,
            BlankCount = blank,
            Percentage = percentage,
            UpdatedAt = DateTime.Now,
            Answers = [.. answers.OrderBy(x => x.QuestionNumber).Select(x => new AnswerMark { QuestionNumber = x.QuestionNumber, Answer = x.DetectedAnswer })],
            ScanDetails = [.. answers.OrderBy(x => x.QuestionNumber).Select(x => new QuestionScanDetail
            {
                QuestionNumber = x.QuestionNumber,
                DetectedAnswer = x.DetectedAnswer,
                SecondChoice = x.SecondChoice,
                BestScore = x.BestScore,
                SecondScore = x.SecondScore,
                Confidence = x.Confidence,
                PageThreshold = x.PageThreshold,
                IsAmbiguous = x.IsAmbiguous,
                DecisionReason = x.DecisionReason,
                FillRatio = x.FillRatio,
                MeanIntensity = x.MeanIntensity,
                StandardDeviation = x.StandardDeviation,
                BackgroundDensity = x.BackgroundDensity,
                Contrast = x.Contrast,
                InkOutsideBubble = x.InkOutsideBubble,
                NoiseScore = x.NoiseScore,
                StrokeScore = x.StrokeScore,
                Roundness = x.Roundness,
                BubbleQuality = x.BubbleQuality,
                OptionDiagnostics = x.OptionDiagnostics,
                BubbleCenterX = x.BubbleCenterX,
                BubbleCenterY = x.BubbleCenterY,
                BubblePreviewPng = x.BubblePreviewPng,
                OptionCenters = x.OptionCenters,
            })],
            Notes = string.IsNullOrWhiteSpace(formVersion)
                ? $"Auto-scanned from QR: {qrText}. {formSourceNote}"
                : $"Auto-scanned from form {formVersion}. {formSourceNote} QR: {qrText}",
        };
    }

    /// <summary>
    /// Locates and measures the five bubbles of every question, then classifies all of them against
    /// one threshold calibrated from the whole page. Positions come from the detected answer panel
    /// when its four corner squares are found, otherwise from the fixed grid moved by
    /// EstimatePageTransform. Within a row the short-exam detector wins, then per-row blob
    /// detection, then the model centres; each option centre is then nudged sideways by
    /// RefineBubbleCenter before MeasureBubbleScore reads it.
    /// </summary>
    private static IReadOnlyList<OmrQuestionScan> ReadAnswers(Bitmap bitmap, Exam exam, Action<string>? log, int pageNumber)
    {
        var questionCount = GetQuestionCount(exam);
        var scale = bitmap.Width / BasePageWidth;
        var layout = DetectLayout(bitmap, scale, questionCount, log, pageNumber);
        var questions = new List<MeasuredQuestion>(questionCount);
        // Questions fill column 0 from the top first, then column 1, and so on. For 10 questions
        // SplitIntoFourColumns gives 3, 3, 2, 2, so four columns are active, three rows is the
        // maximum, and question 4 is the first row of column 1.
        var questionsByColumn = SplitIntoFourColumns(questionCount);
        var activeColumnCount = Math.Max(1, questionsByColumn.Count(count => count > 0));
        var maxRowsPerColumn = Math.Max(1, questionsByColumn.Max());
        // Only exams of at most four questions use this; SplitIntoFourColumns then gives every
        // column at most one row, so all questions lie on the first row, where the detector
        // numbers its groups from left to right.
        var shortExamOptionCenters = questionCount <= 4 && TryDetectShortExamOptionCenters(bitmap, layout, out var shortExamCenters)
            ? shortExamCenters
            : new Dictionary<int, PointF[]>();

        // With a detected panel the centres are already in page pixels, so an identity transform
        // is used; otherwise the skew and offset search runs once for the page.
        var transform = layout.IsDetected
            ? new PageTransform(0, 0, 0)
            : EstimatePageTransform(bitmap, scale, questionsByColumn);
        if (log != null)
        {
            log(layout.IsDetected
                ? $"Page {pageNumber}: answer panel detected ({layout.AnswerLeft},{layout.AnswerTop})-({layout.AnswerRight},{layout.AnswerBottom})."
                : $"Page {pageNumber}: OMR alignment angle {transform.AngleDegrees:0.00}°, offset ({transform.OffsetX:0.0}, {transform.OffsetY:0.0}) px.");
        }

        // The running pitch starts at the layout's value and carries across columns, while
        // previousRowY restarts at each new column.
        var rowPitch = layout.RowPitch;
        var questionNumber = 1;

        for (var columnIndex = 0; columnIndex < questionsByColumn.Length; columnIndex++)
        {
            var rowCountForColumn = questionsByColumn[columnIndex];
            float? previousRowY = null;

            for (var rowIndex = 0; rowIndex < rowCountForColumn && questionNumber <= questionCount; rowIndex++, questionNumber++)
            {
                // Fixed-grid row centre; only the fallback transform below uses it.
                var y = (FirstQuestionCenterY + (rowIndex * QuestionRowPitch)) * scale;
                var centers = Enumerable.Range(0, OptionOffsets.Length)
                    .Select(optionIndex => GetBubbleCenter(layout, scale, columnIndex, rowIndex, optionIndex, activeColumnCount, maxRowsPerColumn))
                    .ToArray();

                // From the second row of a column on, every option centre takes the previous row's
                // measured height plus the running pitch, so rows follow the sheet instead of the
                // model. Example: previous row at 1100 and pitch 64 place this row at 1164.
                if (previousRowY.HasValue)
                {
                    var correctedY = previousRowY.Value + rowPitch;
                    centers = centers.Select(p => new PointF(p.X, correctedY)).ToArray();
                }

                var scanCenters = centers;
                if (shortExamOptionCenters.TryGetValue(questionNumber, out var shortCenters))
                {
                    scanCenters = shortCenters;
                }
                else if (TryDetectRowOptionCenters(bitmap, centers, out var detectedCenters, layout.RowPitch))
                {
                    scanCenters = detectedCenters;
                }

                // If detected option centers collapse onto each other, fall back to the
                // grid estimate for this row so every letter maps to a unique location.
                var rowExpectedSpacing = Enumerable.Range(1, centers.Length - 1)
                    .Select(index => Math.Abs(centers[index].X - centers[index - 1].X))
                    .DefaultIfEmpty(1f)
                    .Average();
                var rowMinNeighborSpacing = Enumerable.Range(1, scanCenters.Length - 1)
                    .Select(index => Math.Abs(scanCenters[index].X - scanCenters[index - 1].X))
                    .DefaultIfEmpty(float.MaxValue)
                    .Min();
                // Example: model spacing about 60 pixels and two detected centres only 20 pixels
                // apart; 20 is under 30, so this row returns to the model centres.
                if (rowExpectedSpacing > 0f && rowMinNeighborSpacing < rowExpectedSpacing * 0.5f)
                {
                    if (log != null)
                    {
                        log($"Page {pageNumber}: Q{questionNumber} detected option centers collided (gap {rowMinNeighborSpacing:0.0}px of expected {rowExpectedSpacing:0.0}px); using grid estimate for this row.");
                    }
                    scanCenters = centers;
                }

                // The measured height of this row becomes the base for the next row's position.
                float rowY = scanCenters.Average(p => p.Y);

                if (previousRowY.HasValue)
                {
                    var deltaY = rowY - previousRowY.Value;
                    // Only plausible steps between half and one and a half pitches update the
                    // pitch, and they are averaged in: pitch 64 and a measured 68 give 66, while a
                    // jump of 130 is ignored.
                    if (deltaY > rowPitch * 0.5f && deltaY < rowPitch * 1.5f)
                    {
                        rowPitch = (rowPitch + deltaY) / 2f;
                    }
                }

                previousRowY = rowY;
                // preview stays null here, so every question measured by this loop carries no
                // preview image.
                byte[]? preview = null;

                var optionScores = new List<BubbleScore>();
                // The smallest horizontal distance between neighbouring option centres caps how
                // far refinement and measurement reach, keeping each option's search out of its
                // neighbour's bubble; it is passed as the neighborSpacing argument of both calls.
                var scanRadiusLimit = Enumerable.Range(1, scanCenters.Length - 1)
                    .Select(index => Math.Abs(scanCenters[index].X - scanCenters[index - 1].X))
                    .DefaultIfEmpty(float.MaxValue)
                    .Min();
                for (var optionIndex = 0; optionIndex < OptionOffsets.Length; optionIndex++)
                {
                    var expected = scanCenters[optionIndex];
                    // Detected positions are used as they are; fallback positions keep the scan
                    // centre's x, take the fixed-grid row y, and then go through the page
                    // transform.
                    var corrected = layout.IsDetected
                        ? expected
                        : transform.Apply(expected.X, y, bitmap.Width, bitmap.Height);
                    var refinedCenter = RefineBubbleCenter(bitmap, corrected, scanRadiusLimit);
                    var measured = MeasureBubbleScore(bitmap, refinedCenter.X, refinedCenter.Y, scanRadiusLimit);

                    optionScores.Add(new BubbleScore(
                        AnswerOptions[optionIndex],
                        measured.Score,
                        measured.FillRatio,
                        measured.MeanIntensity,
                        measured.StandardDeviation,
                        measured.BackgroundDensity,
                        measured.Contrast,
                        measured.InkOutsideBubble,
                        measured.NoiseScore,
                        measured.StrokeScore,
                        measured.Roundness,
                        measured.BubbleQuality,
                        measured.CenterX,
                        measured.CenterY,
                        measured.FillRadius,
                        measured.BubbleRadius,
                        measured.OutsideRadius));
                }

                // Ranking by score and then fill puts the best option first and the runner-up
                // second, which ClassifyQuestion reads by index.
                var rankedScores = optionScores
                    .OrderByDescending(x => x.Score)
                    .ThenByDescending(x => x.FillRatio)
                    .ToList();

                questions.Add(new MeasuredQuestion(questionNumber, rankedScores, preview));
            }
        }

        // Calibration waits until every row is measured, so all questions on a page are judged
        // against the same value.
        var pageThreshold = CalibratePageThreshold(questions);
        if (log != null)
        {
            log($"Page {pageNumber}: calibrated bubble threshold {pageThreshold:0.0}.");
        }

        var results = questions.Select(question => ClassifyQuestion(question, pageThreshold)).ToList();
        // Pads with blank, ambiguous entries numbered after the last measured question whenever
        // fewer questions were measured than the exam expects.
        while (results.Count < questionCount)
        {
            results.Add(new OmrQuestionScan
            {
                QuestionNumber = results.Count + 1,
                DetectedAnswer = "-",
                SecondChoice = "-",
                BestScore = float.PositiveInfinity,
                SecondScore = float.PositiveInfinity,
                IsAmbiguous = true,
            });
        }

        return results;
    }

    /// <summary>
    /// Runs the answer reader without QR, exam lookup or logging, on a bare exam that carries only
    /// a question count, and returns each question's classification summary.
    /// </summary>
    internal static IReadOnlyList<OmrBubbleAnalysis> AnalyzeBubbles(Bitmap bitmap, int questionCount)
    {
        var exam = new Exam { QuestionCount = questionCount };
        return ReadAnswers(bitmap, exam, null, 1)
            .Select(x => new OmrBubbleAnalysis(
                x.QuestionNumber,
                x.DetectedAnswer,
                x.SecondChoice,
                x.BestScore,
                x.SecondScore,
                x.Confidence,
                x.PageThreshold,
                x.IsAmbiguous))
            .ToList();
    }

    /// <summary>
    /// The count is the largest of the declared count, the number of questions and the highest
    /// question number, and never below 1. Example: declared 20 with 18 questions whose highest
    /// number is 22 gives 22.
    /// </summary>
    private static int GetQuestionCount(Exam exam)
    {
        var total = Math.Max(exam.QuestionCount, exam.Questions.Count);
        if (exam.Questions.Count > 0)
        {
            total = Math.Max(total, exam.Questions.Max(q => q.Number));
        }

        return Math.Max(1, total);
    }

    /// <summary>
    /// Decides one answer from the ranked option scores. A question is marked when exactly one
    /// option passes IsRealMarkedCandidate with a score gap of at least 4, or, with no candidate,
    /// by the strong-single or highest-fill rules. A filled E makes it blank, and two
    /// left-neighbour rules may move the choice one letter left. A marked choice is finally dropped
    /// when weak, inked outside, stroke-like, doubled or too close; dropped questions answer '-'
    /// with confidence 0.
    /// </summary>
    private static OmrQuestionScan ClassifyQuestion(MeasuredQuestion question, float pageThreshold)
    {
        if (question.Scores.Count == 0)
        {
            return EmptyScan(question.QuestionNumber, question.Preview, pageThreshold);
        }

        var best = question.Scores[0];
        // With a single score the runner-up is the best itself, which makes both gaps 0.
        var second = question.Scores.Count > 1 ? question.Scores[1] : best;
        var gap = best.Score - second.Score;
        var fillGap = best.FillRatio - second.FillRatio;
        var selectedOption = best.Option;
        var decisionReasons = new List<string>();
        var candidateMarks = question.Scores
            .Where(x => IsRealMarkedCandidate(x, best, pageThreshold))
            .OrderByDescending(x => x.Score)
            .ThenByDescending(x => x.FillRatio)
            .ToList();
        var candidateCount = candidateMarks.Count;
        // Example with threshold 60: B scores 250 at 0.90 fill and every other option stays under
        // 40, so B is the only candidate and a gap above 200 marks it.
        var isMarked = candidateCount == 1 && gap >= MinimumSelectedBubbleGap;
        // FirstOrDefault gives a default struct with a null Option when no E score exists, which
        // the null check below handles.
        var leaveBlankCandidate = question.Scores.FirstOrDefault(x => IsLeaveBlankOption(x.Option));
        if (leaveBlankCandidate.Option != null && IsRealMarkedCandidate(leaveBlankCandidate, best, pageThreshold))
        {
            var reason = candidateMarks.Any(x => !IsLeaveBlankOption(x.Option))
                ? "Leave blank option selected with another mark"
                : "Leave blank option selected";
            return BlankScan(question, best, second, leaveBlankCandidate, pageThreshold, reason);
        }

        // Reached only with no candidate, for example a bubble above threshold whose fill is under
        // 0.56, which IsStrongSingleMark can still accept.
        if (!isMarked && candidateCount == 0 && IsStrongSingleMark(best, second, pageThreshold))
        {
            isMarked = true;
            decisionReasons.Add("Dominant mark above calibrated threshold");
        }

        // Example with threshold 60: best 110, second 70 and fill 0.45 give gap 40 ≥ 28, 110 ≥ 84
        // and 0.45 ≥ 0.42, so the best is marked.
        if (!isMarked && candidateCount == 0 && gap >= 28f && best.Score >= pageThreshold + 24f && best.FillRatio >= MaxOutsideInkRatio)
        {
            isMarked = true;
            decisionReasons.Add("Highest fill fallback");
        }

        // When no bubble qualifies and the left neighbor is only slightly weaker,
        // prefer the left neighbor.
        if (candidateCount == 0 && gap <= 24f && IsImmediateLeftOption(second.Option, best.Option) && second.Score >= 12f)
        {
            // This can select a letter even when nothing nears the threshold: best B at 20 and A
            // at 14 choose A here, but unless A's fill reaches WeakFillRatio the weak-mark check
            // below drops it again.
            selectedOption = second.Option;
            isMarked = true;
            decisionReasons.Add("Left-neighbor correction");
        }

        // When the left neighbor is a genuine mark close to the best score,
        // prefer the letter that owns that circle.
        if (isMarked && IsImmediateLeftOption(second.Option, best.Option) && second.Score >= 28f && gap <= 58f)
        {
            // Example: B best at 150 and A second at 120 give gap 30 ≤ 58 with A ≥ 28, so A is
            // reported. Only the letter to the left is ever chosen, so A best with B second never
            // triggers this.
            selectedOption = second.Option;
            decisionReasons.Add("Left-neighbor correction");
        }

        // Catches an E reached through the strong-single or highest-fill rules, which do not go
        // through the earlier E candidate check.
        if (isMarked && IsLeaveBlankOption(selectedOption))
        {
            return BlankScan(question, best, second, GetSelectedScore(question, selectedOption), pageThreshold, "Leave blank option selected");
        }

        // When nothing is marked the best option's measurements are still reported, so diagnostics
        // show the strongest bubble.
        var selectedScore = isMarked ? GetSelectedScore(question, selectedOption) : best;
        // strongMark only exempts a mark from the outside-ink rejection below; it never marks a
        // question by itself.
        var strongMark = isMarked && selectedScore.FillRatio >= 0.72f && selectedScore.Score >= pageThreshold + 90f && gap >= 45f;
        var weakMark = isMarked && selectedScore.FillRatio < WeakFillRatio;
        var partialMark = isMarked && selectedScore.FillRatio >= WeakFillRatio && selectedScore.FillRatio < StrongFillRatio;
        var outsideInk = isMarked && selectedScore.InkOutsideBubble > MaxOutsideInkRatio && selectedScore.FillRatio < 0.72f && !strongMark;
        var strokeLike = isMarked && selectedScore.StrokeScore > 0.72f && selectedScore.FillRatio < WeakFillRatio && selectedScore.Contrast < 0.35f;
        var doubleMark = IsRealDoubleMark(best, second, pageThreshold, candidateMarks);
        // && binds tighter than ||, so this reads: double mark, or (fill gap under 0.08 and second
        // at least 10 above threshold), or score gap under 4. A close call on its own only adds a
        // reason and does not unmark.
        var ambiguousSelection = doubleMark || Math.Abs(fillGap) < AmbiguousFillGap && second.Score >= pageThreshold + 10f || gap < MinimumSelectedBubbleGap;

        // Example: a marked B with fill 0.30 is weak (below 0.34) and reverts to '-', while the
        // reasons still explain why.
        if (isMarked && (weakMark || outsideInk || strokeLike || doubleMark || gap < MinimumSelectedBubbleGap))
        {
            isMarked = false;
        }

        if (doubleMark)
        {
            decisionReasons.Add("Multiple bubbles above threshold");
        }

        if (ambiguousSelection)
        {
            decisionReasons.Add($"Close second choice ({gap:0.0} score gap, {fillGap:P0} fill gap)");
        }

        if (weakMark)
        {
            decisionReasons.Add($"Weak mark ({selectedScore.FillRatio:P0} fill)");
        }

        if (partialMark)
        {
            decisionReasons.Add($"Partial fill ({selectedScore.FillRatio:P0})");
        }

        if (outsideInk)
        {
            decisionReasons.Add($"Ink outside bubble ({selectedScore.InkOutsideBubble:P0})");
        }

        if (strokeLike)
        {
            decisionReasons.Add("Stroke-like mark");
        }

        // Positive reasons are added only when no rule or warning already supplied one, so a mark
        // accepted by a fallback rule keeps just that rule's name.
        if (isMarked && decisionReasons.Count == 0)
        {
            decisionReasons.AddRange(BuildSelectionReasons(selectedScore, gap, pageThreshold));
        }

        var confidence = isMarked ? CalculateConfidence(selectedScore, gap, pageThreshold) : 0f;

        // SecondChoice is always the runner-up by score, even when a left-neighbour rule selected
        // that same letter.
        return new OmrQuestionScan
        {
            QuestionNumber = question.QuestionNumber,
            DetectedAnswer = isMarked ? selectedOption : "-",
            SecondChoice = second.Option,
            BestScore = best.Score,
            SecondScore = second.Score,
            Confidence = confidence,
            PageThreshold = pageThreshold,
            IsAmbiguous = !isMarked,
            DecisionReason = string.Join("; ", decisionReasons.Distinct()),
            FillRatio = selectedScore.FillRatio,
            MeanIntensity = selectedScore.MeanIntensity,
            StandardDeviation = selectedScore.StandardDeviation,
            BackgroundDensity = selectedScore.BackgroundDensity,
            Contrast = selectedScore.Contrast,
            InkOutsideBubble = selectedScore.InkOutsideBubble,
            NoiseScore = selectedScore.NoiseScore,
            StrokeScore = selectedScore.StrokeScore,
            Roundness = selectedScore.Roundness,
            BubbleQuality = selectedScore.BubbleQuality,
            BubbleCenterX = isMarked ? selectedScore.CenterX : 0f,
            BubbleCenterY = isMarked ? selectedScore.CenterY : 0f,
            BubblePreviewPng = question.Preview,
            OptionDiagnostics = question.Scores.ToDictionary(
                x => x.Option,
                x => new BubbleOptionScanDetail
                {
                    RawScore = x.Score,
                    FillRatio = x.FillRatio,
                    MeanIntensity = x.MeanIntensity,
                    StandardDeviation = x.StandardDeviation,
                    BackgroundDensity = x.BackgroundDensity,
                    Contrast = x.Contrast,
                    InkOutsideBubble = x.InkOutsideBubble,
                    NoiseScore = x.NoiseScore,
                    StrokeScore = x.StrokeScore,
                    Roundness = x.Roundness,
                    BubbleQuality = x.BubbleQuality,
                    FillRadius = x.FillRadius,
                    BubbleRadius = x.BubbleRadius,
                    OutsideRadius = x.OutsideRadius,
                }),
            OptionCenters = question.Scores.ToDictionary(x => x.Option, x => new float[] { x.CenterX, x.CenterY }),
        };
    }

    /// <summary>
    /// Needs the best at least 45 above threshold, a fill of at least 0.50, and a score at least 70
    /// higher than and 1.55 times the second. Example with threshold 60: best 200 at fill 0.6
    /// against 40 needs 105 and max(110, 62) = 110, so it passes.
    /// </summary>
    private static bool IsStrongSingleMark(BubbleScore best, BubbleScore second, float pageThreshold)
    {
        return best.Score >= pageThreshold + 45f &&
               best.FillRatio >= StrongFillRatio &&
               best.Score >= Math.Max(second.Score + 70f, second.Score * 1.55f);
    }

    /// <summary>
    /// Example with threshold 60 and best 300 at fill 0.90: an option at 220 with fill 0.70 has
    /// ratio 0.73 and fill gap 0.20, so it counts; at fill 0.60 the gap is 0.30 and it does not.
    /// The best option itself qualifies once its fill reaches 0.56.
    /// </summary>
    private static bool IsRealMarkedCandidate(BubbleScore score, BubbleScore best, float pageThreshold)
    {
        if (score.Score < pageThreshold)
        {
            return false;
        }

        if (score.FillRatio >= 0.72f)
        {
            return true;
        }

        var relativeScore = score.Score / Math.Max(1f, best.Score);
        var fillGap = best.FillRatio - score.FillRatio;
        return score.FillRatio >= 0.56f && relativeScore >= 0.66f && fillGap <= 0.28f;
    }

    /// <summary>
    /// Needs at least two candidates and then compares only the top two: second above threshold,
    /// fill at least 0.56, at least 66% of the best score, fill within 0.28 and score within 150.
    /// Example: 300/0.90 against 250/0.80 gives 0.83, 0.10 and 50, a double mark.
    /// </summary>
    private static bool IsRealDoubleMark(BubbleScore best, BubbleScore second, float pageThreshold, IReadOnlyList<BubbleScore> markedCandidates)
    {
        if (markedCandidates.Count < 2)
        {
            return false;
        }

        if (second.Score < pageThreshold)
        {
            return false;
        }

        var relativeScore = second.Score / Math.Max(1f, best.Score);
        var fillGap = best.FillRatio - second.FillRatio;
        var scoreGap = best.Score - second.Score;
        return second.FillRatio >= 0.56f && relativeScore >= 0.66f && fillGap <= 0.28f && scoreGap <= 150f;
    }

    /// <summary>
    /// Returns a default score with a null Option when the letter is absent; callers pass only
    /// letters taken from these same scores.
    /// </summary>
    private static BubbleScore GetSelectedScore(MeasuredQuestion question, string option)
    {
        return question.Scores.FirstOrDefault(x => string.Equals(x.Option, option, StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsLeaveBlankOption(string option)
    {
        return string.Equals(option, "E", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Builds a blank result that still records every option's measurements and centres, putting
    /// the measurements of the option that caused the blank in the top-level fields.
    /// </summary>
    private static OmrQuestionScan BlankScan(MeasuredQuestion question, BubbleScore best, BubbleScore second, BubbleScore selectedScore, float pageThreshold, string reason)
    {
        return new OmrQuestionScan
        {
            QuestionNumber = question.QuestionNumber,
            DetectedAnswer = "-",
            SecondChoice = second.Option,
            BestScore = best.Score,
            SecondScore = second.Score,
            Confidence = 0,
            PageThreshold = pageThreshold,
            IsAmbiguous = true,
            DecisionReason = reason,
            FillRatio = selectedScore.FillRatio,
            MeanIntensity = selectedScore.MeanIntensity,
            StandardDeviation = selectedScore.StandardDeviation,
            BackgroundDensity = selectedScore.BackgroundDensity,
            Contrast = selectedScore.Contrast,
            InkOutsideBubble = selectedScore.InkOutsideBubble,
            NoiseScore = selectedScore.NoiseScore,
            StrokeScore = selectedScore.StrokeScore,
            Roundness = selectedScore.Roundness,
            BubbleQuality = selectedScore.BubbleQuality,
            BubbleCenterX = 0f,
            BubbleCenterY = 0f,
            BubblePreviewPng = question.Preview,
            OptionDiagnostics = question.Scores.ToDictionary(
                x => x.Option,
                x => new BubbleOptionScanDetail
                {
                    RawScore = x.Score,
                    FillRatio = x.FillRatio,
                    MeanIntensity = x.MeanIntensity,
                    StandardDeviation = x.StandardDeviation,
                    BackgroundDensity = x.BackgroundDensity,
                    Contrast = x.Contrast,
                    InkOutsideBubble = x.InkOutsideBubble,
                    NoiseScore = x.NoiseScore,
                    StrokeScore = x.StrokeScore,
                    Roundness = x.Roundness,
                    BubbleQuality = x.BubbleQuality,
                    FillRadius = x.FillRadius,
                    BubbleRadius = x.BubbleRadius,
                    OutsideRadius = x.OutsideRadius,
                }),
            OptionCenters = question.Scores.ToDictionary(x => x.Option, x => new float[] { x.CenterX, x.CenterY }),
        };
    }

    /// <summary>
    /// Example with threshold 60: a score of 200 is 140 above it and gives Strong fill, and a gap
    /// of 150 adds Single dominant bubble.
    /// </summary>
    private static IEnumerable<string> BuildSelectionReasons(BubbleScore selectedScore, float gap, float pageThreshold)
    {
        if (selectedScore.Score - pageThreshold >= 160f)
        {
            yield return "Very dark mark";
        }
        else if (selectedScore.Score - pageThreshold >= 70f)
        {
            yield return "Strong fill";
        }
        else
        {
            yield return "Above calibrated threshold";
        }

        if (gap >= 120f)
        {
            yield return "Single dominant bubble";
        }

        if (selectedScore.Contrast >= 0.55f)
        {
            yield return "High contrast";
        }

        if (selectedScore.BubbleQuality >= 0.82f)
        {
            yield return "Clean circular mark";
        }
    }

    /// <summary>
    /// Weighted blend of five parts, each clamped to 0..1, then clamped to 0.05..0.99. Example with
    /// threshold 60: score 250, gap 210, fill 0.90, quality 0.80 and contrast 0.60 give 1×0.24 +
    /// 0.955×0.30 + 0.978×0.24 + 0.80×0.14 + 0.80×0.08 ≈ 0.94.
    /// </summary>
    private static float CalculateConfidence(BubbleScore selectedScore, float gap, float pageThreshold)
    {
        var thresholdScore = Math.Clamp(Math.Max(0f, selectedScore.Score - pageThreshold) / 180f, 0f, 1f);
        var gapScore = Math.Clamp(gap / 220f, 0f, 1f);
        var fillScore = Math.Clamp(selectedScore.FillRatio / 0.92f, 0f, 1f);
        var quality = Math.Clamp(selectedScore.BubbleQuality, 0f, 1f);
        var contrast = Math.Clamp(selectedScore.Contrast / 0.75f, 0f, 1f);

        return Math.Clamp(
            (thresholdScore * 0.24f) +
            (gapScore * 0.30f) +
            (fillScore * 0.24f) +
            (quality * 0.14f) +
            (contrast * 0.08f),
            0.05f,
            0.99f);
    }

    /// <summary>
    /// True only when left is the letter just before right: A then B is true, while B then A, or
    /// any unknown letter, is false.
    /// </summary>
    private static bool IsImmediateLeftOption(string left, string right)
    {
        var leftIndex = Array.IndexOf(AnswerOptions, left);
        var rightIndex = Array.IndexOf(AnswerOptions, right);
        return leftIndex >= 0 && rightIndex == leftIndex + 1;
    }

    /// <summary>
    /// Used when a question has no option scores; the infinite scores mark the entry as unmeasured.
    /// </summary>
    private static OmrQuestionScan EmptyScan(int number, byte[]? preview, float threshold) => new()
    {
        QuestionNumber = number,
        DetectedAnswer = "-",
        SecondChoice = "-",
        BestScore = float.PositiveInfinity,
        SecondScore = float.PositiveInfinity,
        Confidence = 0f,
        PageThreshold = threshold,
        IsAmbiguous = true,
        DecisionReason = "No bubble measurements",
        BubbleCenterX = 0f,
        BubbleCenterY = 0f,
        BubblePreviewPng = preview,
    };

    /// <summary>
    /// Pools every finite option score on the page and takes the widest jump between neighbours in
    /// the upper half of the sorted list as the split between empty and filled bubbles. Example:
    /// 100 scores, 80 between 10 and 30 and 20 between 300 and 400, find the jump from 30 to 300
    /// and return 165. A jump under 12 gives 35, and any result is clamped to 22..180.
    /// </summary>
    private static float CalibratePageThreshold(IReadOnlyList<MeasuredQuestion> questions)
    {
        var values = questions
            .SelectMany(x => x.Scores)
            .Select(x => x.Score)
            .Where(float.IsFinite)
            .OrderBy(x => x)
            .ToArray();

        if (values.Length < 4)
        {
            return DefaultSelectedBubbleThreshold;
        }

        var bestGap = 0f;
        var bestIndex = -1;
        // Jumps inside the lower half of the scores are never considered, so they cannot set the
        // threshold.
        for (var i = Math.Max(0, values.Length / 2); i + 1 < values.Length; i++)
        {
            var gap = values[i + 1] - values[i];
            if (gap > bestGap)
            {
                bestGap = gap;
                bestIndex = i;
            }
        }

        if (bestIndex >= 0 && bestGap >= 12f)
        {
            return Math.Clamp((values[bestIndex] + values[bestIndex + 1]) / 2f, 22f, 180f);
        }

        return DefaultSelectedBubbleThreshold;
    }

    /// <summary>
    /// Without a panel, centres come straight from the fixed grid. With one, the panel's inner
    /// width is shared by the active columns with 3-point gaps; each column keeps an 18-point
    /// number strip and splits the rest into five letter cells whose centres are returned, with row
    /// heights from GetAnswerRowMetrics. Every point size is multiplied by the layout's pixels per
    /// point.
    /// </summary>
    private static PointF GetBubbleCenter(OmrLayout layout, float scale, int columnIndex, int rowIndex, int optionIndex, int activeColumnCount, int maxRowsPerColumn)
    {
        if (!layout.IsDetected)
        {
            return new PointF(
                (ColumnStarts[columnIndex] + OptionOffsets[optionIndex]) * scale,
                (FirstQuestionCenterY + (rowIndex * QuestionRowPitch)) * scale);
        }

        var px = layout.PixelsPerPoint;
        var panelWidth = layout.AnswerRight - layout.AnswerLeft;
        var innerLeft = layout.AnswerLeft + 10f * px;
        // innerWidth is the panel width less 20 points, the total width the columns share.
        var innerWidth = panelWidth - 20f * px;
        var columnGap = 3f * px;
        var columns = Math.Clamp(activeColumnCount, 1, 4);
        var columnWidth = (innerWidth - columnGap * (columns - 1)) / columns;
        var columnLeft = innerLeft + columnIndex * (columnWidth + columnGap);
        var (rowY, rowPitch, _) = GetAnswerRowMetrics(layout, maxRowsPerColumn);
        var numberColumnWidth = 18f * px;
        var letterPadding = 3f * px;
        var letterGap = 1f * px;
        var letterLeft = columnLeft + letterPadding + numberColumnWidth;
        // Example with px 2 and a 300-pixel column: cells are (300 − 12 − 36 − 8) / 5 = 48.8 wide,
        // centres step 50.8 apart, and option A's centre lies 66.4 pixels from the column's left
        // edge.
        var letterWidth = (columnWidth - letterPadding * 2f - numberColumnWidth - letterGap * 4f) / 5f;

        return new PointF(
            letterLeft + optionIndex * (letterWidth + letterGap) + letterWidth / 2f,
            rowY + rowIndex * rowPitch);
    }

    /// <summary>
    /// Fits the largest row count into the panel height below a 19-point header and a 4-point gap.
    /// Example with px 2, panel top 1000, bottom 1600 and 10 rows: inner height 560 less 46 leaves
    /// 514, so the diameter is (514 − 54) / 10 = 46, the pitch 52, and the first row centre 1089.
    /// </summary>
    private static (float RowY, float RowPitch, float BubbleDiameter) GetAnswerRowMetrics(OmrLayout layout, int maxRowsPerColumn)
    {
        var px = layout.PixelsPerPoint;
        var innerTop = layout.AnswerTop + 10f * px;
        var innerBottom = layout.AnswerBottom - 10f * px;
        var headerHeight = 19f * px;
        var headerGap = 4f * px;
        var rowGap = 3f * px;
        var rows = Math.Max(1, maxRowsPerColumn);
        var bubbleDiameter = (Math.Max(1f, innerBottom - innerTop - headerHeight - headerGap) - rowGap * (rows - 1)) / rows;
        // A panel too short for its rows gives a non-positive diameter, and 22 points is used
        // instead.
        if (!float.IsFinite(bubbleDiameter) || bubbleDiameter <= 0f)
        {
            bubbleDiameter = 22f * px;
        }

        var rowPitch = bubbleDiameter + rowGap;
        var rowY = innerTop + headerHeight + headerGap + bubbleDiameter / 2f;
        return (rowY, rowPitch, bubbleDiameter);
    }

    /// <summary>
    /// Crops a padded box around one row's option centres at their average height and returns it as
    /// PNG bytes. Padding grows with scale, with a minimum of 18 pixels sideways and 16 vertically;
    /// an empty row, a box that clips to nothing, or any exception returns null.
    /// </summary>
    private static byte[]? CreateBubblePreview(Bitmap bitmap, IReadOnlyList<PointF> optionCenters, float scale)
    {
        try
        {
            if (optionCenters.Count == 0)
            {
                return null;
            }

            var minX = optionCenters.Min(p => p.X);
            var maxX = optionCenters.Max(p => p.X);
            var centerY = optionCenters.Average(p => p.Y);
            var horizontalPadding = Math.Max(18, (int)Math.Round(22f * scale));
            var verticalPadding = Math.Max(16, (int)Math.Round(20f * scale));

            var left = Math.Max(0, (int)Math.Floor(minX) - horizontalPadding);
            var top = Math.Max(0, (int)Math.Floor(centerY) - verticalPadding);
            var right = Math.Min(bitmap.Width, (int)Math.Ceiling(maxX) + horizontalPadding);
            var bottom = Math.Min(bitmap.Height, (int)Math.Ceiling(centerY) + verticalPadding);

            if (right <= left || bottom <= top)
            {
                return null;
            }

            using var cropped = bitmap.Clone(
                new Rectangle(left, top, right - left, bottom - top),
                System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            using var stream = new MemoryStream();
            cropped.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
            return stream.ToArray();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Looks for five bubble-sized dark blobs near the model centres of one row and returns their
    /// centres when they fit. Blobs come from a fixed gray cut of 150 and are filtered by size
    /// relative to the expected option step, by aspect ratio and by vertical distance; each run of
    /// five consecutive blobs in x order is scored. On any failure centers holds a copy of the
    /// expected centres.
    /// </summary>
    private static bool TryDetectRowOptionCenters(
        Bitmap bitmap,
        IReadOnlyList<PointF> expectedCenters,
        out PointF[] centers,
        float rowPitch = float.MaxValue)
    {
        centers = expectedCenters.ToArray();
        if (expectedCenters.Count != OptionOffsets.Length)
        {
            return false;
        }

        var rowY = expectedCenters.Average(p => p.Y);
        var expectedStep = (expectedCenters[^1].X - expectedCenters[0].X) / (OptionOffsets.Length - 1);
        if (expectedStep <= 0f)
        {
            return false;
        }

        // Keep detection local: restrict the search to a narrow band around the
        // expected row so neighboring rows are not mistaken for bubbles.
        var verticalTolerance = expectedStep * 0.72f;
        var verticalFilterTolerance = expectedStep * 0.62f;
        // Example with expected step 57.5 and pitch 60: the search band reaches min(41.4, 24) = 24
        // above and below the row, and blob centres must stay within min(35.65, 21) = 21 of it.
        if (float.IsFinite(rowPitch) && rowPitch > 0f)
        {
            verticalTolerance = Math.Min(verticalTolerance, rowPitch * 0.40f);
            verticalFilterTolerance = Math.Min(verticalFilterTolerance, rowPitch * 0.35f);
        }
        // The window reaches 0.4 steps left of option A but 0.8 steps right of option E.
        var minX = Math.Max(0, (int)Math.Floor(expectedCenters[0].X - expectedStep * 0.40f));
        var maxX = Math.Min(bitmap.Width - 1, (int)Math.Ceiling(expectedCenters[^1].X + expectedStep * 0.80f));
        var minY = Math.Max(0, (int)Math.Floor(rowY - verticalTolerance));
        var maxY = Math.Min(bitmap.Height - 1, (int)Math.Ceiling(rowY + verticalTolerance));

        var candidates = FindDarkComponents(
                bitmap,
                minX,
                minY,
                maxX,
                maxY,
                150)
            .Where(c => c.Width >= expectedStep * 0.18f && c.Height >= expectedStep * 0.18f)
            .Where(c => c.Width <= expectedStep * 0.75f && c.Height <= expectedStep * 0.75f)
            .Where(c =>
            {
                var ratio = c.Width / (float)Math.Max(1, c.Height);
                return ratio >= 0.55f && ratio <= 1.85f;
            })
            .Where(c => Math.Abs(c.CenterY - rowY) <= verticalFilterTolerance)
            .OrderBy(c => c.CenterX)
            .ToList();

        if (candidates.Count < OptionOffsets.Length)
        {
            return false;
        }

        // Score candidate quintets by how far their step is from the expected option
        // step, how far each blob sits from its expected center, and how far they
        // drift vertically from the row.
        DarkComponent[]? bestGroup = null;
        var bestScore = float.PositiveInfinity;

        for (var start = 0; start + OptionOffsets.Length - 1 < candidates.Count; start++)
        {
            var group = candidates.Skip(start).Take(OptionOffsets.Length).ToArray();
            // Step error counts three times, so a run with the wrong spacing loses even when its
            // blobs sit near their model x positions.
            var stepError = Math.Abs((group[^1].CenterX - group[0].CenterX) / (OptionOffsets.Length - 1) - expectedStep) * 3f;
            var xOffsetError = group.Select((c, index) => Math.Abs(c.CenterX - expectedCenters[index].X)).Sum();
            var yAlignError = group.Sum(c => Math.Abs(c.CenterY - rowY));
            var score = stepError + xOffsetError + yAlignError;

            if (score < bestScore)
            {
                bestScore = score;
                bestGroup = group;
            }
        }

        if (bestGroup == null || bestGroup.Length != OptionOffsets.Length)
        {
            return false;
        }

        var detectedStep = (bestGroup[^1].CenterX - bestGroup[0].CenterX) / (OptionOffsets.Length - 1);
        // Example with expected step 57.5: the detected step must lie between 31.6 and 83.4, and
        // no blob may sit more than 21.9 pixels from its model x.
        if (detectedStep < expectedStep * 0.55f || detectedStep > expectedStep * 1.45f)
        {
            return false;
        }

        var maxOptionError = bestGroup
            .Select((candidate, index) => Math.Abs(candidate.CenterX - expectedCenters[index].X))
            .Max();
        if (maxOptionError > expectedStep * 0.38f)
        {
            return false;
        }

        centers = bestGroup
            .Select(c => new PointF(c.CenterX, c.CenterY))
            .ToArray();

        return true;
    }

    /// <summary>
    /// Finds the bubble groups of a short exam on the first answer row of a detected panel, within
    /// 15 points of its expected height. Blobs are found with a 225 gray cut, much lighter than the
    /// 150 and 185 used elsewhere, and kept when 5.5 to 26 points in size. Runs of five with a step
    /// near 18 points and small position errors become groups, numbered from question 1 in
    /// left-to-right order.
    /// </summary>
    private static bool TryDetectShortExamOptionCenters(Bitmap bitmap, OmrLayout layout, out Dictionary<int, PointF[]> centersByQuestion)
    {
        centersByQuestion = [];
        if (!layout.IsDetected)
        {
            return false;
        }

        var px = layout.PixelsPerPoint;
        var innerLeft = layout.AnswerLeft + 10f * px;
        var innerRight = layout.AnswerRight - 10f * px;
        var innerTop = layout.AnswerTop + 10f * px;
        var firstRowY = innerTop + 19f * px + 4f * px + 11f * px;
        var minY = Math.Max(0, (int)Math.Floor(firstRowY - 15f * px));
        var maxY = Math.Min(bitmap.Height, (int)Math.Ceiling(firstRowY + 15f * px));

        var optionBlobs = FindDarkComponents(
                bitmap,
                (int)Math.Max(0, innerLeft),
                minY,
                (int)Math.Min(bitmap.Width, innerRight),
                maxY,
                225)
            .Where(c => c.Width >= 5.5f * px && c.Height >= 5.5f * px)
            .Where(c => c.Width <= 26f * px && c.Height <= 26f * px)
            .Where(c =>
            {
                var ratio = c.Width / (float)Math.Max(1, c.Height);
                return ratio >= 0.55f && ratio <= 1.85f;
            })
            .Where(c => Math.Abs(c.CenterY - firstRowY) <= 16f * px)
            .OrderBy(c => c.CenterX)
            .ToList();

        if (optionBlobs.Count < OptionOffsets.Length)
        {
            return false;
        }

        var groups = new List<DarkComponent[]>();
        var expectedStep = 18f * px;
        for (var start = 0; start + OptionOffsets.Length - 1 < optionBlobs.Count; start++)
        {
            var group = optionBlobs.Skip(start).Take(OptionOffsets.Length).ToArray();
            var step = (group[^1].CenterX - group[0].CenterX) / (OptionOffsets.Length - 1);
            if (step < expectedStep * 0.55f || step > expectedStep * 1.55f)
            {
                continue;
            }

            var averageY = group.Average(c => c.CenterY);
            var xError = group.Select((c, index) => Math.Abs(c.CenterX - group[0].CenterX - index * step)).Sum();
            var yError = group.Sum(c => Math.Abs(c.CenterY - averageY));
            if (xError > expectedStep * 0.8f || yError > expectedStep * 0.8f)
            {
                continue;
            }

            // Groups may not overlap; after a group is taken the loop jumps past its five blobs,
            // so groups follow one another from left to right.
            if (groups.Count > 0 && group[0].CenterX <= groups[^1][^1].CenterX)
            {
                continue;
            }

            groups.Add(group);
            start += OptionOffsets.Length - 1;
        }

        if (groups.Count == 0)
        {
            return false;
        }

        for (var index = 0; index < groups.Count; index++)
        {
            centersByQuestion[index + 1] = groups[index]
                .Select(c => new PointF(c.CenterX, c.CenterY))
                .ToArray();
        }

        return true;
    }

    /// <summary>
    /// Tries the answer panel's four corner squares first and, when they are found, derives the row
    /// pitch and first row from the panel height. Otherwise it returns a fallback marked as not
    /// detected, which sends ReadAnswers to the fixed grid and the skew search.
    /// </summary>
    private static OmrLayout DetectLayout(Bitmap bitmap, float scale, int questionCount, Action<string>? log, int pageNumber)
    {
        // Top marks and the student-ID panel are only logged; neither changes the layout returned.
        var marks = FindTopCalibrationMarks(bitmap);
        if (marks.Count > 0 && log != null)
        {
            log($"Page {pageNumber}: top alignment mark candidates detected: {marks.Count} ({string.Join("; ", marks.Take(4).Select(x => $"{x.Left},{x.Top},{x.Width}x{x.Height}"))}).");
        }
        else if (marks.Count == 0 && log != null)
        {
            log($"Page {pageNumber}: top alignment mark candidates not found.");
        }

        if (TryDetectStudentIdPanel(bitmap, out var idPanel) && log != null)
        {
            log($"Page {pageNumber}: student-ID alignment marks detected ({idPanel.Left},{idPanel.Top})-({idPanel.Right},{idPanel.Bottom}).");
        }

        if (TryDetectAnswerPanel(bitmap, out var panel))
        {
            // The largest number of rows in any column, the same figure
            // GetAnswerRowMetrics divides the panel height by.
            var maxRowsPerColumn = Math.Max(1, SplitIntoFourColumns(Math.Max(1, questionCount)).Max());
            var px = panel.PixelsPerPoint;
            var innerTop = panel.Top + 10f * px;
            var innerBottom = panel.Bottom - 10f * px;
            var rowGap = 3f * px;
            var bubbleDiameter = (Math.Max(1f, innerBottom - innerTop - 19f * px - 4f * px) - rowGap * (maxRowsPerColumn - 1)) / maxRowsPerColumn;
            if (!float.IsFinite(bubbleDiameter) || bubbleDiameter <= 0f)
            {
                bubbleDiameter = 22f * px;
            }

            var rowPitch = bubbleDiameter + rowGap;
            var firstRowCenterY = innerTop + 19f * px + 4f * px + (bubbleDiameter / 2f);

            if (log != null)
            {
                log($"Page {pageNumber}: layout detected from answer-panel marks.");
            }

            return new OmrLayout(
                panel.Left,
                panel.Top,
                panel.Right,
                panel.Bottom,
                panel.Left + 10f * px,
                panel.Right - 10f * px,
                rowPitch,
                firstRowCenterY,
                px,
                true);
        }

        // Of this fallback record ReadAnswers reads only RowPitch and IsDetected, because the
        // fixed-grid branch of GetBubbleCenter returns before any panel field is used.
        var defaultTop = (int)Math.Round(954 * scale);
        var defaultBottom = (int)Math.Round(1546 * scale);
        var defaultLeft = (int)Math.Round(70 * scale);
        var defaultRight = (int)Math.Round(1582 * scale);
        var innerLeftDefault = defaultLeft + (int)Math.Round(8 * scale);
        var innerRightDefault = defaultRight - (int)Math.Round(8 * scale);
        var rowHeightDefault = QuestionRowPitch * scale;
        var firstRowCenterYDefault = FirstQuestionCenterY * scale;

        if (log != null)
        {
            log($"Page {pageNumber}: layout estimated with row pitch {rowHeightDefault:0.0}px.");
        }

        return new OmrLayout(
            defaultLeft,
            defaultTop,
            defaultRight,
            defaultBottom,
            innerLeftDefault,
            innerRightDefault,
            rowHeightDefault,
            firstRowCenterYDefault,
            bitmap.Width / 595f,
            false);
    }

    /// <summary>
    /// Answer-panel geometry in page pixels together with the pixels-per-point factor; IsDetected
    /// tells whether the fields came from the corner squares or from the fixed fallback.
    /// </summary>
    private sealed record OmrLayout(
        int AnswerLeft,
        int AnswerTop,
        int AnswerRight,
        int AnswerBottom,
        float InnerLeft,
        float InnerRight,
        float RowPitch,
        float FirstRowCenterY,
        float PixelsPerPoint,
        bool IsDetected);

    /// <summary>
    /// Rectangle spanned by four calibration squares, in page pixels, plus pixels per point
    /// estimated from the square size.
    /// </summary>
    private readonly record struct AnswerPanel(int Left, int Top, int Right, int Bottom, float PixelsPerPoint);
    /// <summary>
    /// Right and Bottom are exclusive, so Width and Height count pixels and the centre is the box
    /// midpoint; PixelCount is the number of dark samples found.
    /// </summary>
    private readonly record struct DarkComponent(int Left, int Top, int Right, int Bottom, int PixelCount)
    {
        public int Width => Right - Left;
        public int Height => Bottom - Top;
        public float CenterX => (Left + Right) / 2f;
        public float CenterY => (Top + Bottom) / 2f;
    }

    /// <summary>
    /// Answer panel: squares below 28% of the page height, a top-left square in the left quarter
    /// and a top-right one past 55% of the width; the panel must span at least 72% of the width and
    /// 4.5% of the height.
    /// </summary>
    private static bool TryDetectAnswerPanel(Bitmap bitmap, out AnswerPanel panel)
    {
        var minTop = bitmap.Height * 0.28f;
        return TryDetectCalibrationPanel(
            bitmap,
            c => c.Top > minTop,
            c => c.Top > minTop && c.Left < bitmap.Width * 0.25f,
            c => c.Top > minTop && c.Left > bitmap.Width * 0.55f,
            0.045f,
            0.72f,
            out panel);
    }

    /// <summary>
    /// Student-ID panel: squares above 42% of the page height, a top-left square between 48% and
    /// 88% of the width and a top-right one past 70%; the panel needs 12% of the width and 4.5% of
    /// the height.
    /// </summary>
    private static bool TryDetectStudentIdPanel(Bitmap bitmap, out AnswerPanel panel)
    {
        var maxTop = bitmap.Height * 0.42f;
        return TryDetectCalibrationPanel(
            bitmap,
            c => c.Top < maxTop,
            c => c.Top < maxTop && c.Left > bitmap.Width * 0.48f && c.Left < bitmap.Width * 0.88f,
            c => c.Top < maxTop && c.Left > bitmap.Width * 0.70f,
            0.045f,
            0.12f,
            out panel);
    }

    /// <summary>
    /// Tries every top-left, top-right and bottom-left combination of squares, pairs each with the
    /// bottom-right square closest to the bottom-left's height, and keeps the rectangle with the
    /// largest width + height + top. Pixels per point is the mean square size over 7, clamped
    /// between width/700 and width/350; on a 1700-wide page 20-pixel squares give 2.86.
    /// </summary>
    private static bool TryDetectCalibrationPanel(
        Bitmap bitmap,
        Func<DarkComponent, bool> inRegion,
        Func<DarkComponent, bool> topLeftSelector,
        Func<DarkComponent, bool> topRightSelector,
        float minHeightRatio,
        float minWidthRatio,
        out AnswerPanel panel)
    {
        panel = default;
        var components = FindDarkSquareComponents(bitmap)
            .Where(inRegion)
            .ToList();

        if (components.Count < 4)
        {
            return false;
        }

        var bestScore = double.NegativeInfinity;
        var bestPanel = default(AnswerPanel);

        foreach (var topLeft in components.Where(topLeftSelector))
        {
            // Partner squares must line up within 2.4 square sizes on the shared axis, and bottom
            // squares must lie at least 45% of the minimum panel height lower.
            foreach (var topRight in components.Where(c => topRightSelector(c) && c.CenterX > topLeft.CenterX && Math.Abs(c.CenterY - topLeft.CenterY) < Math.Max(topLeft.Height, c.Height) * 2.4f))
            {
                foreach (var bottomLeft in components.Where(c => c.CenterY > topLeft.CenterY + bitmap.Height * minHeightRatio * 0.45f && Math.Abs(c.CenterX - topLeft.CenterX) < Math.Max(topLeft.Width, c.Width) * 2.4f))
                {
                    var bottomRight = components
                        .Where(c => c.CenterY > topRight.CenterY + bitmap.Height * minHeightRatio * 0.45f && Math.Abs(c.CenterX - topRight.CenterX) < Math.Max(topRight.Width, c.Width) * 2.4f && Math.Abs(c.CenterY - bottomLeft.CenterY) < Math.Max(bottomLeft.Height, c.Height) * 2.4f)
                        .OrderBy(c => Math.Abs(c.CenterY - bottomLeft.CenterY))
                        .FirstOrDefault();
                    // A default DarkComponent has zero width, which means no bottom-right square
                    // matched.
                    if (bottomRight.Width <= 0)
                    {
                        continue;
                    }

                    var left = Math.Min(topLeft.Left, bottomLeft.Left);
                    var top = Math.Min(topLeft.Top, topRight.Top);
                    var right = Math.Max(topRight.Right, bottomRight.Right);
                    var bottom = Math.Max(bottomLeft.Bottom, bottomRight.Bottom);
                    var width = right - left;
                    var height = bottom - top;

                    if (width < bitmap.Width * minWidthRatio || height < bitmap.Height * minHeightRatio)
                    {
                        continue;
                    }

                    var markSize = (topLeft.Width + topRight.Width + bottomLeft.Width + bottomRight.Width) / 4f;
                    var px = (float)Math.Clamp(markSize / 7.0, bitmap.Width / 700f, bitmap.Width / 350f);
                    var score = width + height + top;
                    if (score > bestScore)
                    {
                        bestScore = score;
                        bestPanel = new AnswerPanel(left, top, right, bottom, px);
                    }
                }
            }
        }

        if (bestScore <= double.NegativeInfinity)
        {
            return false;
        }

        panel = bestPanel;
        return true;
    }

    /// <summary>
    /// Flood-fills the whole page on a sampling grid, every gridSize pixels with four neighbours,
    /// and keeps solid, roughly square blobs. A blob is kept when each side is 0.6% to 4% of the
    /// page width, the aspect is 0.55 to 1.8, at least 45% of its cells are dark and the cell just
    /// inside each corner is dark. On a 1700-wide page the grid step is 1 and sides must lie
    /// between 10.2 and 68 pixels.
    /// </summary>
    private static List<DarkComponent> FindDarkSquareComponents(Bitmap bitmap)
    {
        var gridSize = Math.Max(1, bitmap.Width / 1700);
        var visited = new bool[(bitmap.Width / gridSize + 1) * (bitmap.Height / gridSize + 1)];
        var components = new List<DarkComponent>();
        var gridWidth = bitmap.Width / gridSize + 1;
        var darkThreshold = EstimatePageDarkThreshold(bitmap);

        bool IsDark(int x, int y)
        {
            // Coordinates are clamped to the last row and column, so corner probes past the edge
            // read the border pixel.
            var px = bitmap.GetPixel(Math.Min(bitmap.Width - 1, x), Math.Min(bitmap.Height - 1, y));
            var gray = (px.R * 299 + px.G * 587 + px.B * 114) / 1000;
            return gray < darkThreshold;
        }

        for (int y = 0; y < bitmap.Height; y += gridSize)
        {
            for (int x = 0; x < bitmap.Width; x += gridSize)
            {
                var index = (y / gridSize) * gridWidth + x / gridSize;
                if (visited[index] || !IsDark(x, y))
                {
                    // Light cells are marked visited too, so each cell is tested as a seed at most
                    // once.
                    visited[index] = true;
                    continue;
                }

                var queue = new Queue<(int X, int Y)>();
                queue.Enqueue((x, y));
                visited[index] = true;

                var left = x;
                var right = x;
                var top = y;
                var bottom = y;
                var count = 0;

                while (queue.Count > 0)
                {
                    var p = queue.Dequeue();
                    count++;
                    left = Math.Min(left, p.X);
                    right = Math.Max(right, p.X);
                    top = Math.Min(top, p.Y);
                    bottom = Math.Max(bottom, p.Y);

                    foreach (var candidate in new[] { (p.X + gridSize, p.Y), (p.X - gridSize, p.Y), (p.X, p.Y + gridSize), (p.X, p.Y - gridSize) })
                    {
                        var (cx, cy) = candidate;
                        if (cx < 0 || cy < 0 || cx >= bitmap.Width || cy >= bitmap.Height)
                        {
                            continue;
                        }

                        var idx = (cy / gridSize) * gridWidth + cx / gridSize;
                        if (!visited[idx])
                        {
                            visited[idx] = true;
                            if (IsDark(cx, cy))
                            {
                                queue.Enqueue((cx, cy));
                            }
                        }
                    }
                }

                // Adding gridSize turns the inclusive sample extent into a size that covers the
                // last cell.
                var width = right - left + gridSize;
                var height = bottom - top + gridSize;
                var fillArea = Math.Max(1d, (double)width / gridSize * ((double)height / gridSize));
                var fillRatio = count / fillArea;
                var aspect = width / (double)Math.Max(1, height);
                var cornerPixelsDark = IsDark(left + gridSize, top + gridSize)
                    && IsDark(right - gridSize, top + gridSize)
                    && IsDark(left + gridSize, bottom - gridSize)
                    && IsDark(right - gridSize, bottom - gridSize);
                var borderThreshold = bitmap.Width * 0.006;
                var maxBorderSize = bitmap.Width * 0.04;
                if (width >= borderThreshold && height >= borderThreshold && width <= maxBorderSize && height <= maxBorderSize && aspect >= 0.55 && aspect <= 1.8 && fillRatio >= 0.45 && cornerPixelsDark)
                {
                    components.Add(new DarkComponent(left, top, right + gridSize, bottom + gridSize, count));
                }
            }
        }

        return components;
    }

    /// <summary>
    /// Square marks whose top lies in the upper 42% of the page, sorted top to bottom, then left to
    /// right.
    /// </summary>
    private static List<DarkComponent> FindTopCalibrationMarks(Bitmap bitmap)
    {
        var maxTop = (int)Math.Round(bitmap.Height * 0.42f);
        return FindDarkSquareComponents(bitmap)
            .Where(c => c.Top <= maxTop)
            .OrderBy(c => c.Top)
            .ThenBy(c => c.Left)
            .ToList();
    }

    /// <summary>
    /// Samples about a 32 by 32 grid of luminance values, takes the 5th percentile and adds 45,
    /// clamped to 75..125. Example: a 5th percentile of 20 gives 65, which is raised to 75; one of
    /// 70 gives 115.
    /// </summary>
    private static int EstimatePageDarkThreshold(Bitmap bitmap)
    {
        var samples = new List<int>(512);
        var stepX = Math.Max(1, bitmap.Width / 32);
        var stepY = Math.Max(1, bitmap.Height / 32);

        for (var y = 0; y < bitmap.Height; y += stepY)
        {
            for (var x = 0; x < bitmap.Width; x += stepX)
            {
                var px = bitmap.GetPixel(x, y);
                samples.Add((px.R * 299 + px.G * 587 + px.B * 114) / 1000);
            }
        }

        if (samples.Count == 0)
        {
            return 95;
        }

        samples.Sort();

        // Use a low page-luminance percentile instead of a fixed global number.
        var darkSampleIndex = Math.Min(samples.Count - 1, Math.Max(0, samples.Count / 20));
        var pageDark = samples[darkSampleIndex];
        return Math.Clamp(pageDark + 45, 75, 125);
    }

    /// <summary>
    /// Eight-connected flood fill at full resolution inside the box from (minX, minY) inclusive to
    /// (maxX, maxY) exclusive, using a fixed luminance cut; blobs under 8 pixels are dropped.
    /// Returned boxes have exclusive right and bottom edges.
    /// </summary>
    private static List<DarkComponent> FindDarkComponents(Bitmap bitmap, int minX, int minY, int maxX, int maxY, int darknessThreshold)
    {
        bool IsDark(int x, int y)
        {
            var color = bitmap.GetPixel(x, y);
            var gray = (color.R * 299 + color.G * 587 + color.B * 114) / 1000;
            return gray < darknessThreshold;
        }

        // Clamping keeps the box at least one pixel wide and tall even when a caller passes an
        // empty or off-page window.
        minX = Math.Clamp(minX, 0, bitmap.Width - 1);
        minY = Math.Clamp(minY, 0, bitmap.Height - 1);
        maxX = Math.Clamp(maxX, minX + 1, bitmap.Width);
        maxY = Math.Clamp(maxY, minY + 1, bitmap.Height);

        var width = maxX - minX;
        var height = maxY - minY;
        var visited = new bool[width, height];
        var components = new List<DarkComponent>();
        var queue = new Queue<(int X, int Y)>();

        for (var y = minY; y < maxY; y++)
        {
            for (var x = minX; x < maxX; x++)
            {
                var localX = x - minX;
                var localY = y - minY;
                if (visited[localX, localY] || !IsDark(x, y))
                {
                    continue;
                }

                visited[localX, localY] = true;
                queue.Enqueue((x, y));

                var componentMinX = x;
                var componentMaxX = x;
                var componentMinY = y;
                var componentMaxY = y;
                var count = 0;

                while (queue.Count > 0)
                {
                    var p = queue.Dequeue();
                    count++;

                    componentMinX = Math.Min(componentMinX, p.X);
                    componentMaxX = Math.Max(componentMaxX, p.X);
                    componentMinY = Math.Min(componentMinY, p.Y);
                    componentMaxY = Math.Max(componentMaxY, p.Y);

                    for (var ny = p.Y - 1; ny <= p.Y + 1; ny++)
                    {
                        for (var nx = p.X - 1; nx <= p.X + 1; nx++)
                        {
                            if (nx < minX || nx >= maxX || ny < minY || ny >= maxY)
                            {
                                continue;
                            }

                            var lx = nx - minX;
                            var ly = ny - minY;
                            if (visited[lx, ly] || !IsDark(nx, ny))
                            {
                                continue;
                            }

                            visited[lx, ly] = true;
                            queue.Enqueue((nx, ny));
                        }
                    }
                }

                if (count >= 8)
                {
                    components.Add(new DarkComponent(componentMinX, componentMinY, componentMaxX + 1, componentMaxY + 1, count));
                }
            }
        }

        return components;
    }

    /// <summary>
    /// Looks up the student by id first and by student number second, both without case, and takes
    /// the first match of each; null only when neither matches. The printed QR carries only the
    /// digits of the number, so "S-24010" is also found by "24010" when no number matches as is.
    /// </summary>
    private static StudentExamStudio.Models.Student? ResolveStudent(AppState state, string? studentId, string? studentNumber)
    {
        if (!string.IsNullOrWhiteSpace(studentId))
        {
            var byId = state.Students.FirstOrDefault(x => string.Equals(x.Id, studentId, StringComparison.OrdinalIgnoreCase));
            if (byId != null)
            {
                return byId;
            }
        }

        if (!string.IsNullOrWhiteSpace(studentNumber))
        {
            var byNumber = state.Students.FirstOrDefault(x => string.Equals(x.StudentNumber, studentNumber, StringComparison.OrdinalIgnoreCase))
                ?? state.Students.FirstOrDefault(x => new string(x.StudentNumber.Where(char.IsDigit).ToArray()) == studentNumber);
            if (byNumber != null)
            {
                return byNumber;
            }
        }

        return null;
    }

    /// <summary>
    /// Without bounds the page is left as it is.
    /// </summary>
    private static bool IsQrInLowerHalf(Bitmap bitmap, RectangleF? qrBounds)
    {
        if (qrBounds.HasValue)
        {
            var b = qrBounds.Value;
            return b.Top + b.Height / 2 > bitmap.Height / 2f;
        }
        return false;
    }

    /// <summary>
    /// Turns the bitmap 180 degrees in place when IsUpsideDown says so and reports whether it did.
    /// </summary>
    private static bool NormalizeOrientation(Bitmap bitmap)
    {
        if (IsUpsideDown(bitmap))
        {
            bitmap.RotateFlip(RotateFlipType.Rotate180FlipNone);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Decodes the QR and reports whether the mean height of its result points lies below the page
    /// middle; a missing code, missing points or any exception give false.
    /// </summary>
    private static bool IsUpsideDown(Bitmap bitmap)
    {
        try
        {
            var reader = new BarcodeReader
            {
                AutoRotate = true,
                Options = new ZXing.Common.DecodingOptions
                {
                    TryHarder = true,
                    TryInverted = true,
                    PossibleFormats = new List<BarcodeFormat> { BarcodeFormat.QR_CODE }
                }
            };
            var r = reader.Decode(bitmap);
            if (r?.ResultPoints == null || r.ResultPoints.Length == 0) return false;
            
            float avgY = r.ResultPoints.Average(p => p.Y);
            return avgY > bitmap.Height / 2f; // QR is at the bottom, means document is upside down
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// ZXing looks only for QR codes, trying harder, inverted images and rotations. Bounds are the
    /// box around the reported result points, so they trace the code's extent only approximately.
    /// Success needs non-blank text; bounds may be null even then.
    /// </summary>
    private static bool TryDecodeQr(Bitmap bitmap, out string qrText, out RectangleF? qrBounds)
    {
        var reader = new BarcodeReader
        {
            AutoRotate = true,
            Options = new ZXing.Common.DecodingOptions
            {
                TryHarder = true,
                TryInverted = true,
                PossibleFormats = new List<BarcodeFormat> { BarcodeFormat.QR_CODE }
            }
        };
        var result = reader.Decode(bitmap);
        qrText = result?.Text ?? string.Empty;
        qrBounds = null;

        if (result?.ResultPoints is { Length: > 0 } points)
        {
            var minX = points.Min(p => p.X);
            var minY = points.Min(p => p.Y);
            var maxX = points.Max(p => p.X);
            var maxY = points.Max(p => p.Y);
            qrBounds = RectangleF.FromLTRB(minX, minY, maxX, maxY);
        }

        return !string.IsNullOrWhiteSpace(qrText);
    }

    /// <summary>
    /// Reads which form-version bubble is filled. The row is first located from blobs found above
    /// the QR; failing that, four bubbles are searched at fixed spacing 18 points above the QR, or
    /// at fixed page positions when there are no bounds.
    /// </summary>
    private static bool TryReadFormVersion(Bitmap bitmap, RectangleF? qrBounds, out FormScanResult result)
    {
        result = default;

        var px = bitmap.Width / BasePageWidth;
        var pixelsPerPoint = bitmap.Width / 595f;

        if (TryReadFormVersionFromDetectedRow(bitmap, qrBounds, pixelsPerPoint, out var detectedResult))
        {
            result = detectedResult;
            return true;
        }

        // Fall back to the expected form-bubble row about 18pt above the QR code.
        var centerY = qrBounds == null
            ? 342f * px
            : qrBounds.Value.Top - (18f * pixelsPerPoint);
        // Without QR bounds, fixed base-page positions stand in for the row's location.
        var firstCenterX = qrBounds == null
            ? 612f * px
            : qrBounds.Value.Left + (8f * pixelsPerPoint);
        var spacing = 18f * pixelsPerPoint;
        var bubbles = new List<BubbleScore>();

        for (var index = 0; index < FormVersions.Length; index++)
        {
            var x = firstCenterX + index * spacing;
            // Each fallback search spans 8 points around the model centre; on a 1700-wide page
            // that is about 22.9 pixels with a step of 6, so 64 positions per bubble.
            var measured = SearchBubbleNear(bitmap, x, centerY, 8f * pixelsPerPoint);
            bubbles.Add(new BubbleScore(
                FormVersions[index],
                measured.Score,
                measured.FillRatio,
                measured.MeanIntensity,
                measured.StandardDeviation,
                measured.BackgroundDensity,
                measured.Contrast,
                measured.InkOutsideBubble,
                measured.NoiseScore,
                measured.StrokeScore,
                measured.Roundness,
                measured.BubbleQuality,
                measured.CenterX,
                measured.CenterY));
        }

        return TrySelectFormBubble(bubbles, out result);
    }

    /// <summary>
    /// Searches a strip from 42 points above the QR to 4 points above it, widened by 42 points on
    /// each side, for four blobs 7 to 22 points in size near 18 points above the QR. The best run
    /// of four with a step between 11 and 26 points is measured in small windows and handed to
    /// TrySelectFormBubble.
    /// </summary>
    private static bool TryReadFormVersionFromDetectedRow(Bitmap bitmap, RectangleF? qrBounds, float pixelsPerPoint, out FormScanResult result)
    {
        result = default;
        if (qrBounds == null)
        {
            return false;
        }

        var qr = qrBounds.Value;
        var searchMinX = Math.Max(0, (int)Math.Floor(qr.Left - 42f * pixelsPerPoint));
        var searchMaxX = Math.Min(bitmap.Width, (int)Math.Ceiling(qr.Right + 42f * pixelsPerPoint));
        var searchMinY = Math.Max(0, (int)Math.Floor(qr.Top - 42f * pixelsPerPoint));
        var searchMaxY = Math.Max(searchMinY + 1, (int)Math.Ceiling(qr.Top - 4f * pixelsPerPoint));
        var minBubbleSize = 7f * pixelsPerPoint;
        var maxBubbleSize = 22f * pixelsPerPoint;

        var candidates = FindDarkComponents(bitmap, searchMinX, searchMinY, searchMaxX, searchMaxY, 185)
            .Where(c => c.Width >= minBubbleSize && c.Height >= minBubbleSize)
            .Where(c => c.Width <= maxBubbleSize && c.Height <= maxBubbleSize)
            .Where(c =>
            {
                var ratio = c.Width / (float)Math.Max(1, c.Height);
                return ratio >= 0.55f && ratio <= 1.8f;
            })
            .Where(c => Math.Abs(c.CenterY - (qr.Top - 18f * pixelsPerPoint)) <= 14f * pixelsPerPoint)
            .OrderBy(c => c.CenterX)
            .ToList();

        if (candidates.Count < FormVersions.Length)
        {
            return false;
        }

        DarkComponent[]? bestGroup = null;
        var bestError = float.PositiveInfinity;
        for (var start = 0; start + FormVersions.Length - 1 < candidates.Count; start++)
        {
            var group = candidates.Skip(start).Take(FormVersions.Length).ToArray();
            var step = (group[^1].CenterX - group[0].CenterX) / (FormVersions.Length - 1);
            if (step < 11f * pixelsPerPoint || step > 26f * pixelsPerPoint)
            {
                continue;
            }

            var averageY = group.Average(c => c.CenterY);
            var xError = group.Select((c, index) => Math.Abs(c.CenterX - group[0].CenterX - index * step)).Sum();
            var yError = group.Select(c => Math.Abs(c.CenterY - averageY)).Sum();
            // Vertical scatter costs 1.5 times horizontal scatter, and the step's distance from 18
            // points is added once.
            var error = xError + yError * 1.5f + Math.Abs(step - 18f * pixelsPerPoint);
            if (error < bestError)
            {
                bestError = error;
                bestGroup = group;
            }
        }

        if (bestGroup == null)
        {
            return false;
        }

        var bubbles = new List<BubbleScore>();
        for (var index = 0; index < FormVersions.Length; index++)
        {
            var centerX = bestGroup[index].CenterX;
            var centerY = bestGroup[index].CenterY;
            var measured = SearchBubbleNear(bitmap, centerX, centerY, 4f * pixelsPerPoint);
            bubbles.Add(new BubbleScore(
                FormVersions[index],
                measured.Score,
                measured.FillRatio,
                measured.MeanIntensity,
                measured.StandardDeviation,
                measured.BackgroundDensity,
                measured.Contrast,
                measured.InkOutsideBubble,
                measured.NoiseScore,
                measured.StrokeScore,
                measured.Roundness,
                measured.BubbleQuality,
                measured.CenterX,
                measured.CenterY));
        }

        return TrySelectFormBubble(bubbles, out result);
    }

    /// <summary>
    /// Ranks the bubbles by GetFormSelectionScore and accepts the top one only when its fill
    /// reaches 0.22, it is not both within 0.045 fill and 18 score of the runner-up, and confidence
    /// reaches 0.48. Example: fill 0.6, score gap 60 and quality 0.7 give 1.2×0.35 + 0.632×0.40 +
    /// 0.7×0.25 ≈ 0.85, clamped to at most 1.
    /// </summary>
    private static bool TrySelectFormBubble(IReadOnlyList<BubbleScore> bubbles, out FormScanResult result)
    {
        result = default;

        var ranked = bubbles
            .OrderByDescending(GetFormSelectionScore)
            .ToList();

        if (ranked.Count < 2)
        {
            return false;
        }

        var best = ranked[0];
        var second = ranked[1];
        var fillGap = best.FillRatio - second.FillRatio;
        var selectionScoreGap = GetFormSelectionScore(best) - GetFormSelectionScore(second);
        var confidence = Math.Clamp(
            (best.FillRatio / StrongFillRatio) * 0.35f +
            (selectionScoreGap / 95f) * 0.40f +
            best.BubbleQuality * 0.25f,
            0f,
            1f);
        if (best.FillRatio < 0.22f || (fillGap < 0.045f && selectionScoreGap < 18f) || confidence < 0.48f)
        {
            return false;
        }

        result = new FormScanResult(best.Option, confidence, best.FillRatio, second.Option, selectionScoreGap);
        return true;
    }

    private static float GetFormSelectionScore(BubbleScore score)
    {
        // The form bubble is much smaller than the answer bubbles, so fill, contrast
        // and bubble quality get extra weight beside the raw score.
        return score.Score +
               score.FillRatio * 180f +
               score.Contrast * 90f +
               score.BubbleQuality * 70f;
    }

    /// <summary>
    /// Tries AnalyzeBubble on a square grid around the centre with a step of a quarter of the
    /// radius and keeps the highest score; when nothing scores, the negative-infinity default at
    /// the centre is returned.
    /// </summary>
    private static MeasuredBubble SearchBubbleNear(Bitmap bitmap, float centerX, float centerY, float radius)
    {
        var step = Math.Max(1, (int)Math.Round(radius / 4f));
        var best = new MeasuredBubble(float.NegativeInfinity, 0, 255, 0, 0, 0, 0, 0, 0, 0, 0, centerX, centerY);

        for (var dy = -radius; dy <= radius; dy += step)
        {
            for (var dx = -radius; dx <= radius; dx += step)
            {
                var score = AnalyzeBubble(bitmap, centerX + dx, centerY + dy);
                if (score.Score > best.Score)
                {
                    best = score;
                }
            }
        }

        return best;
    }

    /// <summary>
    /// Two payloads are accepted. CM2: exam id, then student number, then form. CM: exam id, then
    /// student id, then student number, then form. Fields after the exam id are optional, and
    /// anything else returns false. Example: 'CM|e1|s7|1042|B' gives exam e1, student s7, number
    /// 1042 and form B.
    /// </summary>
    private static bool TryParseQr(string payload, out string examId, out string? studentId, out string? studentNumber, out string? formVersion)
    {
        examId = string.Empty;
        studentId = null;
        studentNumber = null;
        formVersion = null;

        // Empty fields are removed before counting, so a missing value shifts later ones left:
        // 'CM|e1||123' yields student id 123 and no student number.
        var parts = payload.Split('|', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length >= 2 && string.Equals(parts[0], "CM2", StringComparison.OrdinalIgnoreCase))
        {
            var rawExamId = parts[1];
            // A 32-character GUID without hyphens is rewritten in the standard hyphenated form to
            // match stored exam ids; any other text is used as is.
            examId = rawExamId.Length == 32 && Guid.TryParseExact(rawExamId, "N", out var compactExamId)
                ? compactExamId.ToString()
                : rawExamId;
            if (parts.Length >= 3)
            {
                studentNumber = parts[2];
            }

            if (parts.Length >= 4)
            {
                formVersion = parts[3];
            }

            return true;
        }

        if (parts.Length < 2 || !string.Equals(parts[0], "CM", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        examId = parts[1];
        if (parts.Length >= 3)
        {
            studentId = parts[2];
        }

        if (parts.Length >= 4)
        {
            studentNumber = parts[3];
        }

        if (parts.Length >= 5)
        {
            formVersion = parts[4];
        }

        return true;
    }

    /// <summary>
    /// Slides the centre sideways only, keeping its height, and keeps the position whose
    /// ring-and-centre darkness minus 0.18 per pixel moved is highest. Example on a 1653-wide page
    /// with a neighbour spacing of 60: the reach is min(10, 13.2) = 10 with steps of 1.5, so 14
    /// positions are tried.
    /// </summary>
    private static PointF RefineBubbleCenter(Bitmap bitmap, PointF expected, float neighborSpacing)
    {
        var px = Math.Max(0.5f, bitmap.Width / BasePageWidth);
        var rowLimit = float.IsFinite(neighborSpacing) ? Math.Min(10f * px, neighborSpacing * 0.22f) : 10f * px;
        var searchRadius = Math.Max(3f * px, rowLimit);
        var searchStep = Math.Max(1f, 1.5f * px);
        var bestCenter = expected;
        var bestScore = float.NegativeInfinity;

        for (var dx = -searchRadius; dx <= searchRadius; dx += searchStep)
        {
            var candidateX = expected.X + dx;
            var candidateY = expected.Y;
            if (candidateX < 0 || candidateY < 0 || candidateX >= bitmap.Width || candidateY >= bitmap.Height)
            {
                continue;
            }

            var ringScore = SampleBubbleCenterScore(bitmap, candidateX, candidateY, neighborSpacing);
            var distancePenalty = Math.Abs(dx) * 0.18f;
            var adjustedScore = ringScore - distancePenalty;
            if (adjustedScore > bestScore)
            {
                bestScore = adjustedScore;
                bestCenter = new PointF(candidateX, candidateY);
            }
        }

        return bestCenter;
    }

    /// <summary>
    /// Mean ink in a ring between the inner and outer radius, weighted 0.72, plus mean ink in a
    /// centre disc of 0.55 times the inner radius, weighted 0.28; pixels between the disc and the
    /// ring are ignored. Example at scale 1 with spacing 60: ring 12 to 19.2, disc 6.6. Blue pixels
    /// count as paper.
    /// </summary>
    private static float SampleBubbleCenterScore(Bitmap bitmap, float centerX, float centerY, float neighborSpacing)
    {
        var px = Math.Max(0.5f, bitmap.Width / BasePageWidth);
        var innerRadius = 12f * px;
        var outerRadius = 21f * px;
        if (float.IsFinite(neighborSpacing))
        {
            outerRadius = Math.Min(outerRadius, neighborSpacing * 0.32f);
            innerRadius = Math.Min(innerRadius, outerRadius * 0.68f);
        }
        var centerDiscRadius = innerRadius * 0.55f;
        var ringOuterSquared = outerRadius * outerRadius;
        var ringInnerSquared = innerRadius * innerRadius;
        var centerDiscRadiusSquared = centerDiscRadius * centerDiscRadius;

        var ringSum = 0f;
        var centerSum = 0f;
        var ringSamples = 0;
        var centerSamples = 0;

        var minX = Math.Max(0, (int)Math.Floor(centerX - outerRadius));
        var maxX = Math.Min(bitmap.Width - 1, (int)Math.Ceiling(centerX + outerRadius));
        var minY = Math.Max(0, (int)Math.Floor(centerY - outerRadius));
        var maxY = Math.Min(bitmap.Height - 1, (int)Math.Ceiling(centerY + outerRadius));

        for (var y = minY; y <= maxY; y++)
        {
            for (var x = minX; x <= maxX; x++)
            {
                var dx = x - centerX;
                var dy = y - centerY;
                var distanceSquared = (dx * dx) + (dy * dy);
                var pixel = bitmap.GetPixel(x, y);
                var gray = IsBlueAnnotationPixel(pixel)
                    ? 255f
                    : pixel.R * 0.299f + pixel.G * 0.587f + pixel.B * 0.114f;
                var ink = 255f - gray;

                if (distanceSquared >= ringInnerSquared && distanceSquared <= ringOuterSquared)
                {
                    ringSum += ink;
                    ringSamples++;
                }
                else if (distanceSquared <= centerDiscRadiusSquared)
                {
                    centerSum += ink;
                    centerSamples++;
                }
            }
        }

        if (ringSamples == 0)
        {
            return float.NegativeInfinity;
        }

        var ringAverage = ringSum / ringSamples;
        var centerAverage = centerSamples == 0 ? 0f : centerSum / centerSamples;
        return (ringAverage * 0.72f) + (centerAverage * 0.28f);
    }

    /// <summary>
    /// Sweeps candidate centres sideways within a third of the neighbour spacing and keeps the
    /// AnalyzeBubble result with the highest finite score. Example at scale 1 with spacing 60:
    /// reach min(22, 20) = 20 with a step of 2, so 21 positions, and rings are capped at an outer
    /// radius of 25.2.
    /// </summary>
    private static MeasuredBubble MeasureBubbleScore(Bitmap bitmap, float centerX, float centerY, float neighborSpacing = float.MaxValue)
    {
        var px = Math.Max(0.5f, bitmap.Width / BasePageWidth);
        var searchRadius = Math.Max(8, (int)Math.Round(22f * px));
        // Cap the search window to a third of the local spacing and limit the
        // outer measurement ring so neighboring marks are not picked up.
        var maxOutsideRadius = float.MaxValue;
        if (float.IsFinite(neighborSpacing))
        {
            searchRadius = Math.Max(4, Math.Min(searchRadius, (int)Math.Round(neighborSpacing / 3f)));
            maxOutsideRadius = neighborSpacing * 0.42f;
        }

        var searchStep = Math.Max(1, (int)Math.Round(2f * px));
        var bestScore = float.NegativeInfinity;
        var bestCenterX = centerX;
        var bestCenterY = centerY;
        var bestMeasured = new MeasuredBubble(float.NegativeInfinity, 0, 255, 0, 0, 0, 0, 0, 0, 0, 0, centerX, centerY);

        for (var dx = -searchRadius; dx <= searchRadius; dx += searchStep)
        {
            var candidateX = centerX + dx;
            // Keep the candidate at the same vertical center as the expected row.
            var candidateY = centerY;
            var measured = AnalyzeBubble(bitmap, candidateX, candidateY, maxOutsideRadius);
            if (!float.IsFinite(measured.Score) || measured.Score <= bestScore)
            {
                continue;
            }

            bestScore = measured.Score;
            bestCenterX = candidateX;
            bestCenterY = candidateY;
            bestMeasured = measured with { CenterX = bestCenterX, CenterY = bestCenterY };
        }

        // When every candidate failed, the default measurement with a negative-infinity score is
        // returned at the original centre.
        return bestMeasured with
        {
            Score = float.IsFinite(bestScore) ? bestScore : float.NegativeInfinity,
            CenterX = bestCenterX,
            CenterY = bestCenterY,
        };
    }

    /// <summary>
    /// Brute-force search over nine angles from −2 to 2 degrees and offsets on a 4-pixel grid,
    /// scoring each transform by the median ring darkness at up to three rows per column of the
    /// fixed grid. At scale 1 the offsets span −12 to 12, giving 7 × 7 × 9 = 441 transforms of up
    /// to 60 samples each.
    /// </summary>
    private static PageTransform EstimatePageTransform(Bitmap bitmap, float scale, int[] questionsByColumn)
    {
        var best = new PageTransform(0, 0, 0);
        var bestScore = double.NegativeInfinity;

        var angles = new[] { -2f, -1.5f, -1f, -0.5f, 0f, 0.5f, 1f, 1.5f, 2f };
        var fineSearchRadius = Math.Max(4, (int)Math.Ceiling(10f * scale / 4f) * 4);

        foreach (var angle in angles)
        {
            for (var offsetY = -fineSearchRadius; offsetY <= fineSearchRadius; offsetY += 4)
            {
                for (var offsetX = -fineSearchRadius; offsetX <= fineSearchRadius; offsetX += 4)
                {
                    var transform = new PageTransform(angle, offsetX, offsetY);
                    var scores = new List<float>();

                    for (var columnIndex = 0; columnIndex < questionsByColumn.Length; columnIndex++)
                    {
                        var rows = Math.Min(questionsByColumn[columnIndex], 3);
                        for (var rowIndex = 0; rowIndex < rows; rowIndex++)
                        {
                            var y = (FirstQuestionCenterY + (rowIndex * QuestionRowPitch)) * scale;
                            for (var optionIndex = 0; optionIndex < OptionOffsets.Length; optionIndex++)
                            {
                                var x = (ColumnStarts[columnIndex] + OptionOffsets[optionIndex]) * scale;
                                var point = transform.Apply(x, y, bitmap.Width, bitmap.Height);
                                var score = SampleAlignmentScore(bitmap, point.X, point.Y);
                                if (float.IsFinite(score))
                                {
                                    scores.Add(score);
                                }
                            }
                        }
                    }

                    if (scores.Count == 0)
                    {
                        continue;
                    }

                    scores.Sort();
                    // The median, not a sum, is compared, so a few inked or noisy rings cannot
                    // pull the alignment; on ties the first transform tried is kept.
                    var medianScore = scores[scores.Count / 2];
                    if (medianScore <= bestScore)
                    {
                        continue;
                    }

                    bestScore = medianScore;
                    best = transform;
                }
            }
        }

        return best;
    }

    /// <summary>
    /// Mean ink in the annulus from 14 to 22 base-page units around the point, with no blue
    /// filtering; a point whose annulus holds no pixels scores negative infinity.
    /// </summary>
    private static float SampleAlignmentScore(Bitmap bitmap, float centerX, float centerY)
    {
        var px = Math.Max(0.5f, bitmap.Width / BasePageWidth);
        var innerRadius = 14f * px;
        var outerRadius = 22f * px;
        var ringSum = 0f;
        var ringSamples = 0;

        var minX = Math.Max(0, (int)Math.Floor(centerX - outerRadius));
        var maxX = Math.Min(bitmap.Width - 1, (int)Math.Ceiling(centerX + outerRadius));
        var minY = Math.Max(0, (int)Math.Floor(centerY - outerRadius));
        var maxY = Math.Min(bitmap.Height - 1, (int)Math.Ceiling(centerY + outerRadius));

        for (var y = minY; y <= maxY; y++)
        {
            for (var x = minX; x <= maxX; x++)
            {
                var dx = x - centerX;
                var dy = y - centerY;
                var distanceSquared = (dx * dx) + (dy * dy);
                if (distanceSquared < innerRadius * innerRadius || distanceSquared > outerRadius * outerRadius)
                {
                    continue;
                }

                var pixel = bitmap.GetPixel(x, y);
                var gray = (pixel.R * 0.299f) + (pixel.G * 0.587f) + (pixel.B * 0.114f);
                ringSum += 255f - gray;
                ringSamples++;
            }
        }

        return ringSamples == 0 ? float.NegativeInfinity : ringSum / ringSamples;
    }

    /// <summary>
    /// Measures one bubble in three zones: a fill disc, a ring out to the bubble radius, and an
    /// outside annulus. Dark pixels are judged against a local threshold, and blue pixels count as
    /// paper. The fill gives dark ratio, mean and spread of intensity; the ring gives background
    /// density; the outside gives stray ink; these combine into contrast, noise, stroke, roundness,
    /// quality and the selection score.
    /// </summary>
    private static MeasuredBubble AnalyzeBubble(Bitmap bitmap, float centerX, float centerY, float maxOutsideRadius = float.MaxValue)
    {
        var px = Math.Max(0.5f, bitmap.Width / BasePageWidth);
        var fillRadius = 13.5f * px;
        var bubbleRadius = 21f * px;
        var outsideRadius = 28f * px;
        // When the caller caps the outside radius, scale all rings down proportionally.
        if (float.IsFinite(maxOutsideRadius) && outsideRadius > maxOutsideRadius)
        {
            var scale = maxOutsideRadius / outsideRadius;
            fillRadius *= scale;
            bubbleRadius *= scale;
            outsideRadius = maxOutsideRadius;
        }
        // The threshold is estimated over the whole outside radius, so the local paper tone sets
        // what counts as dark.
        var darkThreshold = EstimateLocalDarkThreshold(bitmap, centerX, centerY, outsideRadius);
        var fillDarkSum = 0f;
        var fillMeanIntensitySum = 0f;
        var fillMeanIntensitySquaredSum = 0f;
        var fillSamples = 0;
        var fillDarkSamples = 0;
        var fillInnerDarkSamples = 0;
        var fillOuterDarkSamples = 0;
        var ringSamples = 0;
        var ringDarkSum = 0f;
        var outsideSamples = 0;
        var outsideDarkSamples = 0;
        var minX = Math.Max(0, (int)Math.Floor(centerX - outsideRadius));
        var maxX = Math.Min(bitmap.Width - 1, (int)Math.Ceiling(centerX + outsideRadius));
        var minY = Math.Max(0, (int)Math.Floor(centerY - outsideRadius));
        var maxY = Math.Min(bitmap.Height - 1, (int)Math.Ceiling(centerY + outsideRadius));
        var fillInnerRadius = fillRadius * 0.45f;
        var fillRadiusSquared = fillRadius * fillRadius;
        var fillInnerRadiusSquared = fillInnerRadius * fillInnerRadius;
        var bubbleRadiusSquared = bubbleRadius * bubbleRadius;
        var outsideRadiusSquared = outsideRadius * outsideRadius;

        for (var y = minY; y <= maxY; y++)
        {
            for (var x = minX; x <= maxX; x++)
            {
                var dx = x - centerX;
                var dy = y - centerY;
                var distanceSquared = (dx * dx) + (dy * dy);
                if (distanceSquared > outsideRadiusSquared)
                {
                    continue;
                }

                var pixel = bitmap.GetPixel(x, y);
                var gray = IsBlueAnnotationPixel(pixel)
                    ? 255f
                    : pixel.R * 0.299f + pixel.G * 0.587f + pixel.B * 0.114f;
                var isDark = gray <= darkThreshold;

                if (distanceSquared <= fillRadiusSquared)
                {
                    fillSamples++;
                    fillDarkSum += 255f - gray;
                    fillMeanIntensitySum += gray;
                    fillMeanIntensitySquaredSum += gray * gray;
                    if (isDark)
                    {
                        fillDarkSamples++;
                        if (distanceSquared <= fillInnerRadiusSquared)
                        {
                            fillInnerDarkSamples++;
                        }
                        else
                        {
                            fillOuterDarkSamples++;
                        }
                    }
                }
                else if (distanceSquared <= bubbleRadiusSquared)
                {
                    ringSamples++;
                    ringDarkSum += 255f - gray;
                }
                else
                {
                    outsideSamples++;
                    if (isDark)
                    {
                        outsideDarkSamples++;
                    }
                }
            }
        }

        if (fillSamples == 0)
        {
            return new MeasuredBubble(float.NegativeInfinity, 0, 255, 0, 0, 0, 0, 0, 0, 0, 0, centerX, centerY, fillRadius, bubbleRadius, outsideRadius);
        }

        var fillDarkRatio = fillDarkSamples / (float)fillSamples;
        var meanIntensity = fillMeanIntensitySum / fillSamples;
        var variance = Math.Max(0f, (fillMeanIntensitySquaredSum / fillSamples) - (meanIntensity * meanIntensity));
        var standardDeviation = (float)Math.Sqrt(variance);
        var meanInk = fillDarkSum / fillSamples;
        var backgroundDensity = ringSamples == 0 ? 0 : ringDarkSum / (ringSamples * 255f);
        var contrast = Math.Clamp((meanInk / 255f) - backgroundDensity, 0f, 1f);
        var inkOutsideBubble = outsideSamples == 0 ? 0 : (float)outsideDarkSamples / outsideSamples;
        var noiseScore = Math.Clamp(backgroundDensity + inkOutsideBubble, 0f, 1f);
        // Stroke is the share of dark fill pixels outside the inner disc of 0.45 radius, about 80%
        // of the disc's area. A fully dark fill therefore gives stroke about 0.8 and roundness 1 −
        // (0.8 − 0.2) = 0.4.
        var strokeScore = fillDarkSamples == 0 ? 0 : Math.Clamp(fillOuterDarkSamples / (float)Math.Max(1, fillDarkSamples), 0f, 1f);
        var roundness = Math.Clamp(1f - (Math.Abs(fillInnerDarkSamples - fillOuterDarkSamples) / (float)Math.Max(1, fillDarkSamples)), 0f, 1f);
        var bubbleQuality = Math.Clamp((fillDarkRatio * 0.45f) + (contrast * 0.25f) + (roundness * 0.15f) + ((1f - noiseScore) * 0.15f), 0f, 1f);
        // Example: a dark fill at gray 40 has mean ink 215 and dark ratio 1; with background 0.2
        // the contrast is 0.643, so the score is 215 + 160 + 35.4 = 410.4. An empty fill at gray
        // 240 with the same background scores 15.
        var selectionScore = meanInk + (fillDarkRatio * 160f) + (contrast * 55f) - (inkOutsideBubble * 45f);

        return new MeasuredBubble(
            selectionScore,
            fillDarkRatio,
            meanIntensity,
            standardDeviation,
            backgroundDensity,
            contrast,
            inkOutsideBubble,
            noiseScore,
            strokeScore,
            roundness,
            bubbleQuality,
            centerX,
            centerY,
            fillRadius,
            bubbleRadius,
            outsideRadius);
    }

    /// <summary>
    /// Median of a coarse sample grid around the point minus 45, clamped to 90..190. Example: a
    /// median of 235 gives 190, and a median of 120 gives 75, raised to 90. No samples give 160.
    /// </summary>
    private static float EstimateLocalDarkThreshold(Bitmap bitmap, float centerX, float centerY, float radius)
    {
        var values = new List<float>(256);
        var step = Math.Max(1, (int)Math.Round(radius / 8f));
        var minX = Math.Max(0, (int)Math.Floor(centerX - radius));
        var maxX = Math.Min(bitmap.Width - 1, (int)Math.Ceiling(centerX + radius));
        var minY = Math.Max(0, (int)Math.Floor(centerY - radius));
        var maxY = Math.Min(bitmap.Height - 1, (int)Math.Ceiling(centerY + radius));

        for (var y = minY; y <= maxY; y += step)
        {
            for (var x = minX; x <= maxX; x += step)
            {
                var pixel = bitmap.GetPixel(x, y);
                values.Add(IsBlueAnnotationPixel(pixel)
                    ? 255f
                    : pixel.R * 0.299f + pixel.G * 0.587f + pixel.B * 0.114f);
            }
        }

        if (values.Count == 0)
        {
            return 160f;
        }

        values.Sort();
        var background = values[values.Count / 2];

        // Use the local background (median) minus a fixed offset so that partial
        // marks inside the bubble still count as ink.
        return Math.Clamp(background - 45f, 90f, 190f);
    }

    /// <summary>
    /// Example: (60, 90, 200) counts as blue and is treated as white, while (200, 200, 220) fails
    /// the blue-minus-red test and stays gray.
    /// </summary>
    private static bool IsBlueAnnotationPixel(Color pixel) =>
        pixel.B > 140 && pixel.B - pixel.R > 35 && pixel.B - pixel.G > 20;

    /// <summary>
    /// Renders at 200 dots per inch from the page size in points, with annotations drawn. Example:
    /// a 612 × 792 page becomes 1700 × 2200 pixels. A pageIndex outside the document, or an image
    /// that is not a Bitmap, gives null.
    /// </summary>
    private static Bitmap? RenderPage(PdfDocument document, int pageIndex)
    {
        if (pageIndex < 0 || pageIndex >= document.PageCount)
        {
            return null;
        }

        var pageSize = document.PageSizes[pageIndex];
        var width = Math.Max(1, (int)Math.Round((pageSize.Width / 72f) * 200));
        var height = Math.Max(1, (int)Math.Round((pageSize.Height / 72f) * 200));
        return document.Render(pageIndex, width, height, 200f, 200f, PdfiumViewer.PdfRenderFlags.Annotations) as Bitmap;
    }

    /// <summary>
    /// Deals questions into four columns with the remainder going to the first ones: 10 gives 3, 3,
    /// 2, 2 and 2 gives 1, 1, 0, 0.
    /// </summary>
    private static int[] SplitIntoFourColumns(int total)
    {
        var baseCount = total / 4;
        var remainder = total % 4;
        var values = new int[4];

        for (var i = 0; i < values.Length; i++)
        {
            values[i] = baseCount + (i < remainder ? 1 : 0);
        }

        return values;
    }

    /// <summary>
    /// Trims and upper-cases the text and keeps it only when it is one of A to D; ' b ' gives B,
    /// while E, null or anything else gives '-'.
    /// </summary>
    private static string NormalizeAnswer(string? answer)
    {
        var normalized = (answer ?? string.Empty).Trim().ToUpperInvariant();
        return FormVersions.Contains(normalized) ? normalized : "-";
    }

    /// <summary>
    /// Rotates a point about the page centre by the angle and then shifts it by the offsets; with
    /// angle 0 it only adds the offsets.
    /// </summary>
    private readonly record struct PageTransform(float AngleDegrees, float OffsetX, float OffsetY)
    {
        public PointF Apply(float x, float y, int width, int height)
        {
            var angle = AngleDegrees * Math.PI / 180d;
            var cx = width / 2d;
            var cy = height / 2d;
            var dx = x - cx;
            var dy = y - cy;
            var cos = Math.Cos(angle);
            var sin = Math.Sin(angle);

            var rotatedX = (float)(cx + (dx * cos) - (dy * sin) + OffsetX);
            var rotatedY = (float)(cy + (dx * sin) + (dy * cos) + OffsetY);

            return new PointF(rotatedX, rotatedY);
        }
    }

    /// <summary>
    /// Per-option measurement with its letter. Form-version bubbles are built without radii, so
    /// their three radius fields stay 0.
    /// </summary>
    private readonly record struct BubbleScore(
        string Option,
        float Score,
        float FillRatio,
        float MeanIntensity,
        float StandardDeviation,
        float BackgroundDensity,
        float Contrast,
        float InkOutsideBubble,
        float NoiseScore,
        float StrokeScore,
        float Roundness,
        float BubbleQuality,
        float CenterX,
        float CenterY,
        float FillRadius = 0,
        float BubbleRadius = 0,
        float OutsideRadius = 0);
    /// <summary>
    /// Raw result of AnalyzeBubble; a negative-infinity Score marks a position that could not be
    /// measured.
    /// </summary>
    private readonly record struct MeasuredBubble(
        float Score,
        float FillRatio,
        float MeanIntensity,
        float StandardDeviation,
        float BackgroundDensity,
        float Contrast,
        float InkOutsideBubble,
        float NoiseScore,
        float StrokeScore,
        float Roundness,
        float BubbleQuality,
        float CenterX,
        float CenterY,
        float FillRadius = 0,
        float BubbleRadius = 0,
        float OutsideRadius = 0);
    /// <summary>
    /// Chosen form letter with its confidence and fill, the runner-up letter, and the
    /// selection-score gap between them.
    /// </summary>
    private readonly record struct FormScanResult(
        string FormVersion,
        float Confidence,
        float FillRatio,
        string SecondChoice,
        float SelectionScoreGap);

    /// <summary>
    /// Mutable per-question result; DetectedAnswer '-' means blank or rejected, and IsAmbiguous is
    /// true exactly when no answer was accepted.
    /// </summary>
    private sealed class OmrQuestionScan
    {
        public int QuestionNumber { get; set; }
        public string DetectedAnswer { get; set; } = string.Empty;
        public string SecondChoice { get; set; } = string.Empty;
        public float BestScore { get; set; }
        public float SecondScore { get; set; }
        public float Confidence { get; set; }
        public float PageThreshold { get; set; }
        public bool IsAmbiguous { get; set; }
        public string DecisionReason { get; set; } = string.Empty;
        public float FillRatio { get; set; }
        public float MeanIntensity { get; set; }
        public float StandardDeviation { get; set; }
        public float BackgroundDensity { get; set; }
        public float Contrast { get; set; }
        public float InkOutsideBubble { get; set; }
        public float NoiseScore { get; set; }
        public float StrokeScore { get; set; }
        public float Roundness { get; set; }
        public float BubbleQuality { get; set; }
        public Dictionary<string, BubbleOptionScanDetail> OptionDiagnostics { get; set; } = new();
        public float BubbleCenterX { get; set; }
        public float BubbleCenterY { get; set; }
        public byte[]? BubblePreviewPng { get; set; }
        public Dictionary<string, float[]> OptionCenters { get; set; } = new();
    }

    /// <summary>
    /// Scores for one question's five options, ranked best first, with an optional row preview.
    /// </summary>
    private sealed record MeasuredQuestion(
        int QuestionNumber,
        List<BubbleScore> Scores,
        byte[]? Preview);
}
