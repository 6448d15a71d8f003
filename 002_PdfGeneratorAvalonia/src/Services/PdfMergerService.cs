/*
 * Turns a folder of per-hall answer-sheet PDFs and one questions PDF into per-hall output files,
 * and can send them to printers. GenerateAll walks the hall PDFs in name order and calls
 * GenerateHallOutputs for each one. That method imports pages from both sources and writes a
 * merged hall PDF and/or per-student bubble and question packet files, plus backup and blank
 * extras. With automatic printing on, each finished hall is queued round-robin into one
 * BlockingCollection per printer, and one STA thread per printer drains its queue through
 * PrintHallOutputs. Cancellation sets a shared flag and completes every active queue under
 * _stateLock. Workers collect their exceptions in a shared queue, which GenerateAll rethrows after
 * joining them.
 */
using System.Collections.Concurrent;
using System.Printing;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace PdfGeneratorAvalonia.Services;

/// <summary>
/// Run state lives on the instance: GenerateAll resets it at the start, so RequestCancel acts on
/// whichever run is in progress on this instance.
/// </summary>
public class PdfMergerService
{
    /// <summary>
    /// Severity sent with every LogMessage; Log uses Info when no level is given.
    /// </summary>
    public enum LogLevel { Info, Success, Error, Warning }

    /// <summary>
    /// Raised from the calling thread during generation and from printer worker threads during
    /// printing, so handlers run on whichever thread logged.
    /// </summary>
    public event Action<string, LogLevel>? LogMessage;
    /// <summary>
    /// In auto-print mode this carries the number of halls printed so far and is raised on worker
    /// threads; otherwise it carries the number of halls generated, raised on the calling thread.
    /// </summary>
    public event Action<int>? ProgressChanged;
    /// <summary>
    /// Raised once per run with the number of hall PDFs that passed the selection filter.
    /// </summary>
    public event Action<int>? ProgressMaximumChanged;

    /// <summary>
    /// Called by a print worker after each hall when ConfirmAfterEachHall is set, with the hall
    /// result, a station naming that worker's printer for both roles, and the 1-based hall number.
    /// The worker blocks on the task. A false result stops only that worker, and GenerateAll later
    /// rethrows the refusal wrapped as a worker failure.
    /// </summary>
    public Func<HallOutputResult, PrinterStation, int, Task<bool>>? ConfirmContinue { get; set; }

    /// <summary>
    /// Guards writes to _cancelRequested and swaps of _activeQueues, so RequestCancel sees either
    /// no queues or the complete array of the current run.
    /// </summary>
    private readonly object _stateLock = new();
    /// <summary>
    /// The current run's per-printer queues, or null when nothing is printing; RequestCancel
    /// completes them to wake idle workers.
    /// </summary>
    private BlockingCollection<HallPrintJob>[]? _activeQueues;
    /// <summary>
    /// Checked between steps by the generation loop and by workers before each hall, student packet
    /// and blank sheet, so a cancel takes effect at the next check rather than in the middle of a
    /// print call.
    /// </summary>
    private bool _cancelRequested;
    /// <summary>
    /// Static and case-insensitive, so every instance and thread printing to the same printer name
    /// shares one monitor, and their print calls take turns.
    /// </summary>
    private static readonly ConcurrentDictionary<string, object> PrinterLocks =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Sets the flag, then completes every queue. A completed queue ends a worker's consuming loop
    /// once it is empty, and makes any later Add in GenerateAll throw, which that loop treats as a
    /// stop. Jobs already queued are skipped because workers check the flag before each one.
    /// </summary>
    public void RequestCancel()
    {
        lock (_stateLock)
        {
            _cancelRequested = true;
            if (_activeQueues is not null)
            {
                CompleteQueues(_activeQueues);
            }
        }
    }

    private static void CompleteQueues(IEnumerable<BlockingCollection<HallPrintJob>> queues)
    {
        foreach (var queue in queues)
        {
            try
            {
                // Completing the queue wakes a worker that is blocked waiting on an empty queue. A
                // failure is only logged, so the remaining queues still get completed.
                queue.CompleteAdding();
            }
            catch (InvalidOperationException ex)
            {
                AppLog.Warning(
                    "print.queue.complete_failed",
                    "Print queue was already completed.",
                    ex);
            }
        }
    }

    /// <summary>
    /// Runs synchronously and returns only after every worker thread has been joined. Without
    /// auto-print, a cancel just stops the loop and returns normally. With auto-print, it ends in
    /// OperationCanceledException or, when a worker failed, in a wrapping exception.
    /// </summary>
    public void GenerateAll(GenerationOptions options)
    {
        lock (_stateLock)
        {
            // Reset here so that a cancel left over from an earlier run does not stop this one.
            _cancelRequested = false;
            _activeQueues = null;
        }

        // Sorted case-insensitively by path. This order fixes each hall's 1-based number, the
        // merged file's prefix and its printer assignment.
        var bubblePdfs = GetPdfFiles(options.BubblesFolder);
        // Hall names are file names without the extension, matched case-insensitively; an empty
        // selection keeps every PDF in the folder.
        if (options.SelectedHallNames.Count > 0)
        {
            var selected = options.SelectedHallNames.ToHashSet(StringComparer.OrdinalIgnoreCase);
            bubblePdfs = bubblePdfs
                .Where(path => selected.Contains(Path.GetFileNameWithoutExtension(path)))
                .ToList();
        }

        if (bubblePdfs.Count == 0)
        {
            throw new Exception("No selected hall PDF files found in the bubbles folder.");
        }

        if (options.AutoPrint)
        {
            WarnPrinterConfiguration(options.PrinterNames, options.StaplePackets);
        }

        if (options.AutoPrint && options.PrinterNames.Count > 0)
        {
            Log($"Print order prepared. Halls will be assigned round-robin across the selected printer queues.");
        }

        ProgressMaximumChanged?.Invoke(bubblePdfs.Count);
        BlockingCollection<HallPrintJob>[]? printingQueues = null;
        Thread[]? printers = null;
        var completedHallCount = 0;
        ConcurrentQueue<Exception>? printingErrors = null;
        if (options.AutoPrint)
        {
            // One queue per printer entry, in the same order, so queue i belongs to
            // PrinterNames[i] in StartPrinterWorkers.
            printingQueues = options.PrinterNames
                .Select(_ => new BlockingCollection<HallPrintJob>())
                .ToArray();
            // Published before the workers start, so a cancel that arrives at once still finds
            // queues to complete.
            lock (_stateLock)
            {
                _activeQueues = printingQueues;
            }

            printingErrors = new ConcurrentQueue<Exception>();
            printers = StartPrinterWorkers(
                options.PrinterNames,
                printingQueues,
                options.StaplePackets,
                options.ConfirmAfterEachHall,
                () =>
                {
                    // Workers finish halls concurrently, so the shared counter is raised
                    // atomically and each report carries a distinct running total.
                    var completed = Interlocked.Increment(ref completedHallCount);
                    ProgressChanged?.Invoke(completed);
                },
                printingErrors);
        }

        try
        {
            for (var i = 0; i < bubblePdfs.Count; i++)
            {
                if (_cancelRequested)
                {
                    break;
                }

                var bubblePdfPath = bubblePdfs[i];
                var hallName = Path.GetFileNameWithoutExtension(bubblePdfPath);

                int studentsCount;
                // Opened only to count pages and then closed; each page is one student's sheet, and
                // GenerateHallOutputs opens the file again for its own use.
                using (var measureBubble = PdfReader.Open(bubblePdfPath, PdfDocumentOpenMode.Import))
                {
                    studentsCount = measureBubble.PageCount;
                    if (studentsCount < 1)
                    {
                        throw new Exception($"Bubble PDF '{hallName}' has no pages.");
                    }
                }

                Log($"Processing hall: {hallName} ({studentsCount} students)", LogLevel.Success);
                var result = GenerateHallOutputs(i + 1, bubblePdfPath, options, studentsCount);
                LogHallResult(result);

                if (options.AutoPrint)
                {
                    // Checked again after generation, which can take long, so a cancel that arrived
                    // meanwhile keeps the hall out of the print queue.
                    if (_cancelRequested)
                    {
                        break;
                    }

                    // Round-robin by position: with three printers, halls 1, 2, 3 and 4 go to printers
                    // 0, 1, 2 and 0.
                    var printerName = options.PrinterNames.Count > 0
                        ? options.PrinterNames[i % options.PrinterNames.Count]
                        : string.Empty;

                    // A blank printer entry still has a queue and a worker, but no hall is ever queued
                    // to it.
                    if (!string.IsNullOrWhiteSpace(printerName))
                    {
                        Log($"Order {i + 1}: hall '{hallName}' -> printer '{printerName}'");
                        Log("Packet sequence: bubble sheet -> question packet(s) per student.");
                        var queueIndex = i % options.PrinterNames.Count;
                        try
                        {
                            // Add throws InvalidOperationException once RequestCancel has completed
                            // this queue, and the loop then stops generating.
                            printingQueues![queueIndex].Add(new HallPrintJob(i + 1, printerName, result));
                        }
                        catch (InvalidOperationException)
                        {
                            break;
                        }
                    }
                }

                // In auto-print mode the workers report progress after printing, so it is reported
                // here only when nothing is printed.
                if (!options.AutoPrint)
                {
                    ProgressChanged?.Invoke(i + 1);
                }
            }
        }
        finally
        {
            if (options.AutoPrint)
            {
                // Completing each queue lets its worker print the jobs still waiting and then leave
                // its loop, also when a hall failed to generate and the loop above threw.
                CompleteQueues(printingQueues!);

                // Blocks the calling thread until every printer has finished or stopped.
                foreach (var printer in printers!)
                {
                    printer.Join();
                }
            }

            lock (_stateLock)
            {
                // Cleared so that a later RequestCancel has no queues of this run to complete.
                _activeQueues = null;
            }
        }

        if (options.AutoPrint)
        {
            if (printingErrors is not null && !printingErrors.IsEmpty)
            {
                // Only the first recorded worker error becomes the inner exception. A
                // ConfirmContinue refusal shows up here as an OperationCanceledException.
                var firstError = printingErrors.TryDequeue(out var error) ? error : null;
                if (firstError is not null)
                {
                    throw new Exception("One or more print workers failed.", firstError);
                }
            }

            // Checked after the join, so a cancelled print run always ends in an exception rather
            // than a normal return.
            if (_cancelRequested)
            {
                throw new OperationCanceledException("Printing cancelled.");
            }
        }
    }

    /// <summary>
    /// Writes every output for one hall and returns their paths. The merged PDF is written when
    /// KeepMergedPdf or AutoPrint is set, and the per-student packets and extras when
    /// CreatePrintFiles is set.
    /// </summary>
    private HallOutputResult GenerateHallOutputs(
        int hallNumber,
        string bubblePdfPath,
        GenerationOptions options,
        int studentsCount)
    {
        var hallName = Path.GetFileNameWithoutExtension(bubblePdfPath);
        IReadOnlyList<string>? detectedModels = null;

        // Detection must give exactly one model per sheet page and leave no page unresolved.
        // Otherwise the exception stops the whole run, not just this hall.
        if (options.UseModelDetection)
        {
            var detection = StudentModelDetectionService.DetectModels(bubblePdfPath, 140, 200f);
            if (detection.Models.Count != studentsCount)
            {
                throw new Exception($"Detected model count mismatch in hall '{hallName}'.");
            }

            if (detection.UnresolvedPages.Count > 0)
            {
                // Detection reports zero-based page indexes; they are shown 1-based here to match
                // the PDF viewer's numbering.
                var pages = string.Join(", ", detection.UnresolvedPages.Select(p => (p + 1).ToString()));
                throw new Exception(
                    $"Could not detect student models in hall '{hallName}' for page(s): {pages}. " +
                    "Review them in C12 or Stamper before generating.");
            }

            detectedModels = detection.Models;
            Log($"Detected student models for hall '{hallName}': {string.Join(", ", detectedModels)}");
        }

        // Both readers stay open for the whole method, because every writer below imports pages
        // from them.
        using var bubbleReader = PdfReader.Open(bubblePdfPath, PdfDocumentOpenMode.Import);
        using var questionsReader = PdfReader.Open(options.QuestionsPdf, PdfDocumentOpenMode.Import);

        // The questions PDF holds the models as consecutive blocks of PagesPerModel pages. For
        // example, 4 models of 3 pages need at least 12 pages; any pages beyond that are never
        // used.
        var requiredQuestionPages = options.ModelsCount * options.PagesPerModel;
        if (questionsReader.PageCount < requiredQuestionPages)
        {
            throw new Exception(
                $"Questions PDF has {questionsReader.PageCount} pages, but at least {requiredQuestionPages} are required.");
        }

        // Packet files go under OutputFolder/print_jobs/<hall>/, one subfolder per kind; the
        // merged PDF goes to OutputFolder itself.
        var hallJobFolder = Path.Combine(options.OutputFolder, "print_jobs", hallName);
        var bubblesFolder = Path.Combine(hallJobFolder, "bubbles");
        var questionsFolder = Path.Combine(hallJobFolder, "questions");
        var backupBubblesFolder = Path.Combine(hallJobFolder, "backup_bubbles");
        var backupQuestionsFolder = Path.Combine(hallJobFolder, "backup_questions");
        var extraBlankBubblesFolder = Path.Combine(hallJobFolder, "extra_blank_bubbles");

        string? combinedPdfPath = null;
        var bubblePacketPaths = new List<string>();
        var questionPacketPaths = new List<string>();
        var extraBlankPaths = new List<string>();

        // AutoPrint alone also forces the merged PDF, which PrintHallOutputs falls back to when
        // there are no packet pairs.
        if (options.KeepMergedPdf || options.AutoPrint)
        {
            combinedPdfPath = SaveMergedHallPdf(
                hallNumber,
                hallName,
                options.OutputFolder,
                bubbleReader,
                questionsReader,
                studentsCount,
                options.ModelsCount,
                options.PagesPerModel,
                options.BlankAfterQuestions,
                detectedModels,
                options.BlankBubblePdf,
                options.BackupCopies,
                options.EmptyBubbleCopies);
        }

        if (options.CreatePrintFiles)
        {
            // Bubble packet i and question packet i belong to the same student, and printing pairs
            // them by that index.
            bubblePacketPaths = SaveBubblePacketPdfs(
                bubblesFolder,
                bubbleReader,
                studentsCount);

            questionPacketPaths = SaveQuestionPacketPdfs(
                questionsFolder,
                questionsReader,
                studentsCount,
                options.ModelsCount,
                options.PagesPerModel,
                options.BlankAfterQuestions,
                detectedModels);

            // Backups are appended after the student packets in both lists, in copy-then-model
            // order. Entry i of each backup part is therefore a blank sheet and the questions of
            // the same model, which keeps the index pairing intact.
            if (options.BackupCopies > 0)
            {
                // Only the first page of the blank bubble PDF is used.
                using var backupReader = PdfReader.Open(options.BlankBubblePdf, PdfDocumentOpenMode.Import);
                bubblePacketPaths.AddRange(SaveBackupBubblePacketPdfs(
                    backupBubblesFolder,
                    backupReader,
                    options.ModelsCount,
                    options.BackupCopies));
                questionPacketPaths.AddRange(SaveBackupQuestionPacketPdfs(
                    backupQuestionsFolder,
                    questionsReader,
                    options.ModelsCount,
                    options.PagesPerModel,
                    options.BlankAfterQuestions,
                    options.BackupCopies));
            }

            // Kept in a separate list and printed after all the pairs, one sheet per file.
            if (options.EmptyBubbleCopies > 0)
            {
                using var blankBubbleReader = PdfReader.Open(options.BlankBubblePdf, PdfDocumentOpenMode.Import);
                extraBlankPaths = SaveExtraBlankBubblePdfs(
                    extraBlankBubblesFolder,
                    blankBubbleReader,
                    options.EmptyBubbleCopies);
            }
        }

        return new HallOutputResult
        {
            HallName = hallName,
            CombinedPdfPath = combinedPdfPath,
            BubblePacketPaths = bubblePacketPaths,
            QuestionPacketPaths = questionPacketPaths,
            ExtraBlankBubblePaths = extraBlankPaths
        };
    }

    /// <summary>
    /// Per student, the merged file holds the sheet, a blank back, that student's model pages and
    /// an optional trailing blank. Then come BackupCopies full sets of every model, each opened by
    /// a blank sheet, and last the loose blank sheets. Example with 2 models of 3 pages and no
    /// detection: student 1 gets question pages 0–2 and student 2 gets pages 3–5.
    /// </summary>
    private static string SaveMergedHallPdf(
        int hallNumber,
        string hallName,
        string outputFolder,
        PdfDocument bubbleReader,
        PdfDocument questionsReader,
        int studentsCount,
        int modelsCount,
        int pagesPerModel,
        bool blankAfterQuestions,
        IReadOnlyList<string>? detectedModels,
        string blankBubblePdfPath,
        int backupCopies,
        int emptyBubbleCopies)
    {
        using var merged = new PdfDocument();

        for (var bubbleIndex = 0; bubbleIndex < studentsCount; bubbleIndex++)
        {
            // The modulo wraps the index, but studentsCount is the sheet PDF's page count, so the
            // index always equals bubbleIndex here.
            var bubblePage = bubbleReader.Pages[bubbleIndex % bubbleReader.PageCount];
            var modelIdx = ResolveModelIndex(bubbleIndex, modelsCount, detectedModels);
            var (start, end) = GetQuestionRange(modelIdx, pagesPerModel);

            merged.AddPage(bubblePage);
            // With two-sided printing, the blank back keeps the answer sheet alone on its own
            // piece of paper, so the questions start on a fresh sheet.
            merged.AddPage(BlankLike(bubblePage));

            for (var q = start; q < end; q++)
            {
                merged.AddPage(questionsReader.Pages[q]);
            }

            if (blankAfterQuestions)
            {
                // The blank page is sized like the first question page of the model.
                merged.AddPage(BlankLike(questionsReader.Pages[start]));
            }
        }

        // Backup and blank sections are skipped entirely when the blank PDF path is empty, even if
        // their counts are above zero.
        if ((backupCopies > 0 || emptyBubbleCopies > 0) && !string.IsNullOrWhiteSpace(blankBubblePdfPath))
        {
            using var blankBubbleReader = PdfReader.Open(blankBubblePdfPath, PdfDocumentOpenMode.Import);
            var blankPage = blankBubbleReader.Pages[0];

            for (var backupIndex = 0; backupIndex < backupCopies; backupIndex++)
            {
                for (var modelIdx = 0; modelIdx < modelsCount; modelIdx++)
                {
                    var (start, end) = GetQuestionRange(modelIdx, pagesPerModel);
                    merged.AddPage(blankPage);
                    merged.AddPage(BlankLike(blankPage));

                    for (var q = start; q < end; q++)
                    {
                        merged.AddPage(questionsReader.Pages[q]);
                    }

                    if (blankAfterQuestions)
                    {
                        merged.AddPage(BlankLike(questionsReader.Pages[start]));
                    }
                }
            }

            for (var i = 0; i < emptyBubbleCopies; i++)
            {
                merged.AddPage(blankPage);
            }
        }

        Directory.CreateDirectory(outputFolder);
        // For example, hall 7 named "HallB" is saved as "007_HallB_generated.pdf".
        var outputPath = Path.Combine(outputFolder, $"{hallNumber:000}_{hallName}_generated.pdf");
        merged.Save(outputPath);
        return outputPath;
    }

    /// <summary>
    /// Writes one single-page file per student, named 001_bubble.pdf, 002_bubble.pdf and so on.
    /// </summary>
    private static List<string> SaveBubblePacketPdfs(string folder, PdfDocument bubbleReader, int studentsCount)
    {
        Directory.CreateDirectory(folder);
        var paths = new List<string>();

        for (var i = 0; i < studentsCount; i++)
        {
            using var packet = new PdfDocument();
            var bubblePage = bubbleReader.Pages[i % bubbleReader.PageCount];
            packet.AddPage(bubblePage);

            // Three-digit, 1-based numbering keeps an ordinal name sort equal to student order up
            // to 999 students.
            var path = Path.Combine(folder, $"{i + 1:000}_bubble.pdf");
            packet.Save(path);
            paths.Add(path);
        }

        return paths;
    }

    /// <summary>
    /// Writes one blank-sheet file per model per copy. The model letter appears only in the file
    /// name, so the sheet can be matched with its backup question packet.
    /// </summary>
    private static List<string> SaveBackupBubblePacketPdfs(
        string folder, PdfDocument blankBubbleReader, int modelsCount, int backupCopies)
    {
        Directory.CreateDirectory(folder);
        var paths = new List<string>();
        var blankPage = blankBubbleReader.Pages[0];

        for (var copy = 0; copy < backupCopies; copy++)
        {
            for (var modelIdx = 0; modelIdx < modelsCount; modelIdx++)
            {
                using var packet = new PdfDocument();
                packet.AddPage(blankPage);

                var modelName = ModelNameFromIndex(modelIdx);
                var path = Path.Combine(folder, $"backup_{copy + 1:000}_model{modelName}_bubble.pdf");
                packet.Save(path);
                paths.Add(path);
            }
        }

        return paths;
    }

    /// <summary>
    /// Writes each model's question pages, plus the optional blank, once per backup copy, in the
    /// same copy-then-model order as the backup sheets.
    /// </summary>
    private static List<string> SaveBackupQuestionPacketPdfs(
        string folder,
        PdfDocument questionsReader,
        int modelsCount,
        int pagesPerModel,
        bool blankAfterQuestions,
        int backupCopies)
    {
        Directory.CreateDirectory(folder);
        var paths = new List<string>();

        for (var copy = 0; copy < backupCopies; copy++)
        {
            for (var modelIdx = 0; modelIdx < modelsCount; modelIdx++)
            {
                var (start, end) = GetQuestionRange(modelIdx, pagesPerModel);

                using var packet = new PdfDocument();
                for (var q = start; q < end; q++)
                {
                    packet.AddPage(questionsReader.Pages[q]);
                }

                if (blankAfterQuestions)
                {
                    packet.AddPage(BlankLike(questionsReader.Pages[start]));
                }

                var modelName = ModelNameFromIndex(modelIdx);
                var path = Path.Combine(folder, $"backup_{copy + 1:000}_model{modelName}_questions.pdf");
                packet.Save(path);
                paths.Add(path);
            }
        }

        return paths;
    }

    /// <summary>
    /// Writes count single-page copies of the blank sheet's first page, one per file.
    /// </summary>
    private static List<string> SaveExtraBlankBubblePdfs(string folder, PdfDocument blankBubbleReader, int count)
    {
        Directory.CreateDirectory(folder);
        var paths = new List<string>();
        var blankPage = blankBubbleReader.Pages[0];

        for (var i = 0; i < count; i++)
        {
            using var packet = new PdfDocument();
            packet.AddPage(blankPage);

            var path = Path.Combine(folder, $"{i + 1:000}_blank_bubble.pdf");
            packet.Save(path);
            paths.Add(path);
        }

        return paths;
    }

    /// <summary>
    /// Writes one question packet per student, holding the student's model pages and the optional
    /// blank. The model letter goes into the file name.
    /// </summary>
    private static List<string> SaveQuestionPacketPdfs(
        string folder,
        PdfDocument questionsReader,
        int studentsCount,
        int modelsCount,
        int pagesPerModel,
        bool blankAfterQuestions,
        IReadOnlyList<string>? detectedModels)
    {
        Directory.CreateDirectory(folder);
        var paths = new List<string>();

        for (var student = 0; student < studentsCount; student++)
        {
            // Uses the detected model when detection ran; otherwise models cycle by position. With
            // 3 models, students 1 to 5 get A, B, C, A, B.
            var modelIdx = ResolveModelIndex(student, modelsCount, detectedModels);
            var (start, end) = GetQuestionRange(modelIdx, pagesPerModel);
            using var packet = new PdfDocument();

            for (var q = start; q < end; q++)
            {
                packet.AddPage(questionsReader.Pages[q]);
            }

            if (blankAfterQuestions)
            {
                packet.AddPage(BlankLike(questionsReader.Pages[start]));
            }

            var modelName = ModelNameFromIndex(modelIdx);
            var path = Path.Combine(folder, $"{student + 1:000}_model{modelName}_questions.pdf");
            packet.Save(path);
            paths.Add(path);
        }

        return paths;
    }

    /// <summary>
    /// Prints a hall in one of three ways. If both packet lists are non-empty, it prints
    /// per-student pairs and then the blank sheets. If it has only blank sheets, it prints those.
    /// Otherwise it prints the merged PDF as a single job.
    /// </summary>
    private void PrintHallOutputs(
        HallOutputResult result,
        string printerName,
        bool staplePackets, int printerIndex)
    {
        if (_cancelRequested)
        {
            return;
        }

        if (result.BubblePacketPaths.Count > 0 && result.QuestionPacketPaths.Count > 0)
        {
            // Pairs are limited to the shorter list so no index runs past either list; surplus
            // question packets only produce the warning below.
            var studentPackets = Math.Min(result.BubblePacketPaths.Count, result.QuestionPacketPaths.Count);
            Log(
                $"Printing hall '{result.HallName}' on printer set {printerIndex}: '{printerName}' " +
                $"({studentPackets} student packet(s), staple {(staplePackets ? "on" : "off")}).",
                LogLevel.Success);

            for (var i = 0; i < studentPackets; i++)
            {
                if (_cancelRequested)
                {
                    return;
                }

                Log($"Printing student {i + 1}/{studentPackets}: bubble packet.");
                // The lock and the ticket are taken per file, so other threads may print to this
                // printer name between packets. Disposal runs in reverse order, so the ticket is
                // restored before the lock is released.
                using (AcquirePrinterLock(printerName))
                using (ApplyPrintTicket(printerName, staple: false, Duplexing.OneSided))
                {
                    // Answer sheets print one-sided and unstapled, whatever the stapling setting.
                    PrintPdfDirect(result.BubblePacketPaths[i], printerName, System.Drawing.Printing.Duplex.Simplex);
                }

                if (_cancelRequested)
                {
                    return;
                }

                Log($"Printing student {i + 1}/{studentPackets}: question packet.");
                // Question packets print two-sided on the long edge and are stapled per packet
                // when requested. Duplex is set both in the queue ticket and in the print document
                // settings.
                using (AcquirePrinterLock(printerName))
                using (ApplyPrintTicket(printerName, staplePackets, Duplexing.TwoSidedLongEdge))
                {
                    PrintPdfDirect(result.QuestionPacketPaths[i], printerName, System.Drawing.Printing.Duplex.Vertical);
                }
            }

            if (studentPackets > 0 && result.QuestionPacketPaths.Count > studentPackets)
            {
                Log(
                    $"Hall '{result.HallName}' has more question packets than bubble packets.",
                    LogLevel.Warning);
            }

            // Blank sheets follow after the last student pair of the hall.
            PrintExtraBlankBubbles(result, printerName);
            return;
        }

        // Reached when one packet list is empty. If blank sheets exist, only they are printed and
        // the merged PDF is skipped.
        if (result.ExtraBlankBubblePaths.Count > 0)
        {
            PrintExtraBlankBubbles(result, printerName);
            return;
        }

        var combined = result.CombinedPdfPath;
        if (string.IsNullOrWhiteSpace(combined))
        {
            return;
        }

        if (_cancelRequested)
        {
            return;
        }

        Log(
            $"Printing hall '{result.HallName}' on printer set {printerIndex}: '{printerName}'" +
            (staplePackets ? " with stapling requested." : " with stapling disabled."),
            LogLevel.Success);
        // The whole merged hall goes out as one job, so a requested staple applies to the entire
        // document.
        using (AcquirePrinterLock(printerName))
        using (ApplyPrintTicket(printerName, staplePackets, Duplexing.TwoSidedLongEdge))
        {
            PrintPdfDirect(combined, printerName, System.Drawing.Printing.Duplex.Vertical);
        }
    }

    /// <summary>
    /// Prints each blank sheet file as its own one-sided, unstapled job, checking for cancel before
    /// each one.
    /// </summary>
    private void PrintExtraBlankBubbles(HallOutputResult result, string printerName)
    {
        if (result.ExtraBlankBubblePaths.Count == 0)
        {
            return;
        }

        Log($"Printing {result.ExtraBlankBubblePaths.Count} extra blank bubble sheet(s).");
        for (var i = 0; i < result.ExtraBlankBubblePaths.Count; i++)
        {
            if (_cancelRequested)
            {
                return;
            }

            using (AcquirePrinterLock(printerName))
            using (ApplyPrintTicket(printerName, staple: false, Duplexing.OneSided))
            {
                PrintPdfDirect(result.ExtraBlankBubblePaths[i], printerName, System.Drawing.Printing.Duplex.Simplex);
            }
        }
    }

    /// <summary>
    /// Starts one background thread per printer entry, so the threads do not keep the process
    /// alive. printerIndex is 1-based and appears in logs and thread names.
    /// </summary>
    private Thread[] StartPrinterWorkers(
        IReadOnlyList<string> printerNames,
        BlockingCollection<HallPrintJob>[] queues,
        bool staplePackets,
        bool confirmAfterEachHall,
        Action onHallCompleted,
        ConcurrentQueue<Exception> errors)
    {
        var threads = new Thread[printerNames.Count];

        for (var i = 0; i < printerNames.Count; i++)
        {
            // Copied into locals so each thread's lambda captures its own printer, index and
            // queue.
            var printerIndex = i + 1;
            var printerName = printerNames[i];
            var queue = queues[i];
            var printerThread = new Thread(() => PrintWorkerLoop(printerIndex, printerName, queue, staplePackets, confirmAfterEachHall, onHallCompleted, errors))
            {
                IsBackground = true,
                Name = $"PrintWorker-{printerIndex}"
            };
            try
            {
                // The apartment state has to be set before Start; the thread runs as STA.
                printerThread.SetApartmentState(ApartmentState.STA);
            }
            catch
            {
                // Best effort; apartment state may fail if already started.
            }

            printerThread.Start();
            threads[i] = printerThread;
            Log($"Started print worker for printer set {printerIndex}: '{printerName}'");
        }

        return threads;
    }

    /// <summary>
    /// Consumes jobs until its queue is completed and empty. Any exception, including a print
    /// failure or a ConfirmContinue refusal, ends only this worker and is recorded, and the jobs
    /// left in its queue are never printed. The other workers keep going.
    /// </summary>
    private void PrintWorkerLoop(
        int printerIndex,
        string printerName,
        BlockingCollection<HallPrintJob> queue,
        bool staplePackets,
        bool confirmAfterEachHall,
        Action onHallCompleted,
        ConcurrentQueue<Exception> errors)
    {
        try
        {
            foreach (var job in queue.GetConsumingEnumerable())
            {
                if (_cancelRequested)
                {
                    break;
                }

                PrintHallOutputs(job.Result, printerName, staplePackets, printerIndex);
                // Counted after PrintHallOutputs returns, including when it returned early because
                // of a cancel.
                onHallCompleted();

                if (confirmAfterEachHall && ConfirmContinue is not null)
                {
                    // The worker thread blocks until the callback's task completes, so this
                    // printer stays idle while the hall waits for confirmation.
                    var continueProcessing = ConfirmContinue(
                        job.Result,
                        new PrinterStation
                        {
                            BubblePrinterName = printerName,
                            QuestionsPrinterName = printerName
                        },
                        job.HallNumber).GetAwaiter().GetResult();

                    if (!continueProcessing)
                    {
                        throw new OperationCanceledException($"Printing stopped after hall '{job.Result.HallName}'.");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            errors.Enqueue(ex);
        }
    }

    /// <summary>
    /// Renders the PDF through Pdfium, cutting margins and placing one page per sheet.
    /// StandardPrintController replaces the Windows Forms default controller, so no printing status
    /// dialog appears.
    /// </summary>
    private static void PrintPdfDirect(string pdfPath, string printerName, System.Drawing.Printing.Duplex duplex)
    {
        using var pdfDocument = PdfiumViewer.PdfDocument.Load(pdfPath);
        using var printDocument = pdfDocument.CreatePrintDocument(
            new PdfiumViewer.PdfPrintSettings(
                PdfiumViewer.PdfPrintMode.CutMargin,
                new PdfiumViewer.PdfPrintMultiplePages(1, 1, System.Windows.Forms.Orientation.Horizontal, 0f)));
        printDocument.DocumentName = Path.GetFileName(pdfPath);
        printDocument.PrintController = new System.Drawing.Printing.StandardPrintController();
        printDocument.PrinterSettings.PrinterName = printerName;
        printDocument.PrinterSettings.Duplex = duplex;
        printDocument.Print();
    }

    /// <summary>
    /// Merges the requested duplex and staple settings onto the queue's user ticket, or its default
    /// ticket, and validates and commits the result. It returns a scope that puts back the previous
    /// user ticket. Any failure returns null, and using(null) is allowed, so printing then goes
    /// ahead with whatever settings the queue already has.
    /// </summary>
    private static PrinterTicketScope? ApplyPrintTicket(string printerName, bool staple, Duplexing duplex)
    {
        try
        {
            var server = new LocalPrintServer();
            var queue = server.GetPrintQueue(printerName);
            var userTicket = queue.UserPrintTicket;
            var originalTicket = userTicket ?? queue.DefaultPrintTicket ?? new PrintTicket();
            var ticket = new PrintTicket
            {
                Duplexing = duplex,
                Stapling = staple ? Stapling.StapleTopLeft : Stapling.None
            };

            // Validation may drop features the printer lacks; when no validated ticket comes back,
            // the unvalidated request is committed.
            var validation = queue.MergeAndValidatePrintTicket(originalTicket, ticket);
            var finalTicket = validation.ValidatedPrintTicket ?? ticket;
            queue.UserPrintTicket = finalTicket;
            queue.Commit();
            // The scope keeps the user ticket as it was read, not the fallback used for merging.
            return new PrinterTicketScope(queue, userTicket);
        }
        catch
        {
            // Best effort; printer may not support stapling ticket options.
        }

        return null;
    }

    /// <summary>
    /// Restores the saved user ticket once. A failure to restore is logged and never thrown, so an
    /// error here cannot hide the print outcome.
    /// </summary>
    private sealed class PrinterTicketScope : IDisposable
    {
        private readonly PrintQueue _queue;
        private readonly PrintTicket _originalTicket;
        private bool _disposed;

        public PrinterTicketScope(PrintQueue queue, PrintTicket originalTicket)
        {
            _queue = queue;
            _originalTicket = originalTicket;
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            try
            {
                _queue.UserPrintTicket = _originalTicket;
                _queue.Commit();
            }
            catch (Exception ex)
            {
                AppLog.Warning(
                    "print.ticket.restore_failed",
                    "Could not restore the printer ticket after printing.",
                    ex,
                    new { printer = _queue.Name });
            }
            finally
            {
                _disposed = true;
            }
        }
    }

    /// <summary>
    /// The monitor is entered in the constructor and left in Dispose. Monitor.Exit needs the owning
    /// thread, so the scope must be disposed on the thread that created it; a second Dispose does
    /// nothing.
    /// </summary>
    private sealed class PrinterLockScope : IDisposable
    {
        private readonly object _gate;
        private bool _disposed;

        public PrinterLockScope(object gate)
        {
            _gate = gate;
            Monitor.Enter(_gate);
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            Monitor.Exit(_gate);
            _disposed = true;
        }
    }

    /// <summary>
    /// Blocks until no other holder of this printer name's monitor remains. Monitor is re-entrant,
    /// so a thread that already holds it is not blocked.
    /// </summary>
    private static IDisposable AcquirePrinterLock(string printerName)
    {
        var gate = PrinterLocks.GetOrAdd(printerName, _ => new object());
        return new PrinterLockScope(gate);
    }

    /// <summary>
    /// A static check run before generating. It throws on the first problem found, in the order
    /// listed. Printer names are checked case-insensitively against the installed list, and blank
    /// entries are ignored.
    /// </summary>
    public static void ValidateOptions(GenerationOptions options, IEnumerable<string> installedPrinters)
    {
        if (string.IsNullOrWhiteSpace(options.BubblesFolder) || !Directory.Exists(options.BubblesFolder))
        {
            throw new Exception("Please choose a valid bubbles folder.");
        }

        if (options.SelectedHallNames.Count == 0)
        {
            throw new Exception("Select at least one hall before generating.");
        }

        if (string.IsNullOrWhiteSpace(options.QuestionsPdf) || !File.Exists(options.QuestionsPdf))
        {
            throw new Exception("Please choose a valid questions PDF.");
        }

        if (string.IsNullOrWhiteSpace(options.OutputFolder))
        {
            throw new Exception("Please choose a valid output folder.");
        }

        if (options.ModelsCount < 1)
        {
            throw new Exception("Models count must be a positive integer.");
        }

        if (options.PagesPerModel < 1)
        {
            throw new Exception("Pages per student must be a positive integer.");
        }

        if (!options.CreatePrintFiles && !options.KeepMergedPdf)
        {
            throw new Exception("Enable at least one output: print-ready files or merged PDFs.");
        }

        // The blank sheet PDF is required only when backup copies or blank sheet copies are
        // requested.
        if ((options.BackupCopies > 0 || options.EmptyBubbleCopies > 0) &&
            (string.IsNullOrWhiteSpace(options.BlankBubblePdf) || !File.Exists(options.BlankBubblePdf)))
        {
            throw new Exception("Choose a valid blank bubble PDF before using backup or blank bubble copies.");
        }

        if (options.AutoPrint && !options.CreatePrintFiles && !options.KeepMergedPdf)
        {
            throw new Exception("Automatic printing requires merged PDFs or print-ready files to be enabled.");
        }

        if (options.AutoPrint && options.PrinterNames.Count == 0)
        {
            throw new Exception("Choose at least one printer before enabling automatic printing.");
        }

        // Auto-print needs packet files: with the merged PDF alone, sheets and questions could not
        // be printed as separate per-student jobs.
        if (options.AutoPrint && !options.CreatePrintFiles)
        {
            throw new Exception(
                "Automatic printing requires print-ready files so the bubble/question sequence can be printed per student.");
        }

        var installed = installedPrinters.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var selectedPrinters = options.PrinterNames
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .ToList();
        // Duplicates are found case-insensitively, so "P1" and "p1" count as the same printer.
        if (selectedPrinters.Count != selectedPrinters.Distinct(StringComparer.OrdinalIgnoreCase).Count())
        {
            throw new Exception("Choose each printer only once for parallel printing.");
        }

        foreach (var printerName in selectedPrinters)
        {
            if (!installed.Contains(printerName))
            {
                throw new Exception($"Printer '{printerName}' is not installed.");
            }
        }
    }

    /// <summary>
    /// Lists only the folder's top level, sorted case-insensitively by full path.
    /// </summary>
    private static List<string> GetPdfFiles(string folder)
    {
        return Directory.GetFiles(folder, "*.pdf")
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Creates an empty page that copies the template's size, orientation and rotation, so the
    /// blank matches the pages around it.
    /// </summary>
    private static PdfPage BlankLike(PdfPage template)
    {
        return new PdfPage
        {
            Width = template.Width,
            Height = template.Height,
            Orientation = template.Orientation,
            Rotate = template.Rotate
        };
    }

    /// <summary>
    /// The end is exclusive. For model index 2 with 3 pages per model, the range is (6, 9), which
    /// is PDF pages 7 to 9.
    /// </summary>
    private static (int Start, int End) GetQuestionRange(int modelIdx, int pagesPerModel)
    {
        var start = modelIdx * pagesPerModel;
        var end = start + pagesPerModel;
        return (start, end);
    }

    /// <summary>
    /// Detected codes A to D map to indexes 0 to 3 within modelsCount, and any other code, or one
    /// past the models configured, throws. Without detection, or past its end, the student's
    /// position is taken modulo modelsCount.
    /// </summary>
    private static int ResolveModelIndex(
        int studentIndex,
        int modelsCount,
        IReadOnlyList<string>? detectedModels)
    {
        if (detectedModels is null || studentIndex >= detectedModels.Count)
        {
            return studentIndex % modelsCount;
        }

        var modelCode = detectedModels[studentIndex];
        return modelCode.ToUpperInvariant() switch
        {
            "A" => 0,
            "B" when modelsCount > 1 => 1,
            "C" when modelsCount > 2 => 2,
            "D" when modelsCount > 3 => 3,
            _ => throw new Exception($"Unsupported detected model '{modelCode}' at student {studentIndex + 1} for {modelsCount} model(s).")
        };
    }

    /// <summary>
    /// Indexes 0 to 3 become letters, and larger ones become their 1-based number; for example, 4
    /// becomes "5".
    /// </summary>
    private static string ModelNameFromIndex(int modelIdx)
    {
        return modelIdx switch
        {
            0 => "A",
            1 => "B",
            2 => "C",
            3 => "D",
            _ => (modelIdx + 1).ToString()
        };
    }

    /// <summary>
    /// Only logs how many printer queues are used and whether stapling was requested; it does not
    /// contact the printers.
    /// </summary>
    private void WarnPrinterConfiguration(IReadOnlyList<string> printerNames, bool staplePackets)
    {
        if (printerNames.Count == 0)
        {
            return;
        }

        Log(
            $"Using {printerNames.Count} printer queue(s)" +
            (staplePackets ? " with stapling requested." : "."));
    }

    /// <summary>
    /// Each count covers the whole list, including backups, but the folder shown is that of the
    /// first path, which is a student packet folder when student packets exist.
    /// </summary>
    private void LogHallResult(HallOutputResult r)
    {
        if (!string.IsNullOrWhiteSpace(r.CombinedPdfPath))
        {
            Log($"Saved merged PDF: {r.CombinedPdfPath}", LogLevel.Success);
        }

        if (r.BubblePacketPaths.Count > 0)
        {
            Log($"Saved {r.BubblePacketPaths.Count} bubble packet(s) in: {Path.GetDirectoryName(r.BubblePacketPaths[0])}", LogLevel.Success);
        }

        if (r.QuestionPacketPaths.Count > 0)
        {
            Log($"Saved {r.QuestionPacketPaths.Count} question packet(s) in: {Path.GetDirectoryName(r.QuestionPacketPaths[0])}", LogLevel.Success);
        }

        if (r.ExtraBlankBubblePaths.Count > 0)
        {
            Log($"Saved {r.ExtraBlankBubblePaths.Count} extra blank bubble sheet(s) in: {Path.GetDirectoryName(r.ExtraBlankBubblePaths[0])}", LogLevel.Success);
        }
    }

    private void Log(string message, LogLevel level = LogLevel.Info)
    {
        // A null message is sent as an empty string, so listeners never receive null.
        LogMessage?.Invoke(message ?? string.Empty, level);
    }

    /// <summary>
    /// Workers print with their own printer name; the PrinterName stored here is not read by the
    /// worker loop.
    /// </summary>
    private sealed record HallPrintJob(int HallNumber, string PrinterName, HallOutputResult Result);
}
