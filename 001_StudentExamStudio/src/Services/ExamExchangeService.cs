/*
 * Builds an exam package and publishes it into a per-exam folder under the local application data
 * exchange root. Publishing first rebuilds the exam's packets from the eligible students and their
 * latest hall assignments. In a staging folder it then renders four question paper variants merged
 * into one PDF and one answer-sheet PDF per hall, and writes a JSON manifest describing them.
 * Staging replaces the live folder only at the end, and the old package is held as a backup until
 * the move succeeds.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using StudentExamStudio.Models;

namespace StudentExamStudio.Services;

/// <summary>
/// ErrorMessage is empty on success; on failure PackageDirectory still names the folder that would
/// have been replaced.
/// </summary>
public sealed record ExamPublishResult(bool Success, string PackageDirectory, string ErrorMessage);

public sealed class ExamExchangeService
{
    /// <summary>
    /// Each exam gets a subfolder named from its id; publishing and DeletePackage derive that name
    /// the same way.
    /// </summary>
    public static string ExchangeRoot { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Corvus", "ExamExchange");

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// Synchronous entry point: packets are rebuilt inside PublishCore, with no progress reports
    /// and no cancellation.
    /// </summary>
    public ExamPublishResult Publish(Exam exam, AppState state)
        => PublishCore(exam, state, CancellationToken.None, null, synchronizePackets: true);

    public Task<ExamPublishResult> PublishAsync(
        Exam exam,
        AppState state,
        IProgress<ExamPublishProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(exam);
        ArgumentNullException.ThrowIfNull(state);

        // Synchronize packets on the caller thread, then run the PDF work off the UI thread.
        SynchronizePackets(exam, state);
        // The worker skips the rebuild that was just done, and it reads exam and state while the
        // task runs.
        return Task.Run(() => PublishCore(exam, state, cancellationToken, progress, synchronizePackets: false), cancellationToken);
    }

    private ExamPublishResult PublishCore(
        Exam exam,
        AppState state,
        CancellationToken cancellationToken,
        IProgress<ExamPublishProgress>? progress,
        bool synchronizePackets)
    {
        ArgumentNullException.ThrowIfNull(exam);
        ArgumentNullException.ThrowIfNull(state);

        if (synchronizePackets)
        {
            SynchronizePackets(exam, state);
        }

        cancellationToken.ThrowIfCancellationRequested();
        progress?.Report(new ExamPublishProgress("Preparing", 0, 1));

        var folderName = SafePathPart(exam.Id);
        var finalDirectory = Path.Combine(ExchangeRoot, folderName);
        // The GUID gives every run its own staging folder, even for the same exam.
        var stagingDirectory = Path.Combine(ExchangeRoot, $".{folderName}.{Guid.NewGuid():N}.tmp");
        var backupDirectory = finalDirectory + ".old";

        Directory.CreateDirectory(ExchangeRoot);
        Directory.CreateDirectory(stagingDirectory);

        // Everything below writes only inside staging; the live folder is touched only by
        // SwapPackage.
        try
        {
            var bubblesDirectory = Path.Combine(stagingDirectory, "bubbles");
            var outputDirectory = Path.Combine(stagingDirectory, "output");
            Directory.CreateDirectory(bubblesDirectory);
            Directory.CreateDirectory(outputDirectory);

            var questionPath = Path.Combine(stagingDirectory, "questions.pdf");
            var pageCount = GenerateQuestionModels(exam, state, stagingDirectory, questionPath, cancellationToken, progress);
            var halls = GenerateHallFiles(exam, state, bubblesDirectory, cancellationToken, progress);

            var subject = state.Subjects.FirstOrDefault(x => x.Id == exam.SubjectId);
            var department = state.Departments.FirstOrDefault(x => x.Id == exam.DepartmentId);
            var college = state.Colleges.FirstOrDefault(x => x.Id == exam.CollegeId);
            var stage = state.Stages.FirstOrDefault(x => x.Id == exam.StageId);
            // StudentCount sums the per-hall counts, so with no halls it reports the unassigned
            // entry, which is at least 1 even when there are no packets.
            var manifest = new ExamExchangeManifest
            {
                ExamId = exam.Id,
                ExamName = exam.Title,
                SubjectName = subject?.Name ?? string.Empty,
                CollegeName = college?.Name ?? string.Empty,
                DepartmentName = department?.Name ?? string.Empty,
                StageName = stage?.Name ?? string.Empty,
                ExamDate = exam.ExamDate,
                UpdatedAtUtc = DateTime.UtcNow,
                QuestionForm = NormalizeForm(exam.QuestionForm),
                ModelsCount = 4,
                PagesPerModel = pageCount,
                StudentCount = halls.Sum(x => x.StudentCount),
                Halls = halls
            };

            File.WriteAllText(Path.Combine(stagingDirectory, "manifest.json"),
                JsonSerializer.Serialize(manifest, JsonOptions), new UTF8Encoding(false));

            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report(new ExamPublishProgress("Publishing package", 1, 1));
            SwapPackage(stagingDirectory, finalDirectory, backupDirectory);
            return new ExamPublishResult(true, finalDirectory, string.Empty);
        }
        catch (OperationCanceledException)
        {
            // Cancellation discards staging and propagates, while other errors become a failed
            // result.
            TryDeleteDirectory(stagingDirectory);
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure, a failed swap included, is reported in the result rather than
            // thrown, and staging is removed as far as possible.
            TryDeleteDirectory(stagingDirectory);
            return new ExamPublishResult(false, finalDirectory, ex.Message);
        }
    }

    public static void DeletePackage(string examId)
    {
        if (string.IsNullOrWhiteSpace(examId))
        {
            return;
        }

        // The folder name is derived exactly as in publishing, so the same package is found.
        TryDeleteDirectory(Path.Combine(ExchangeRoot, SafePathPart(examId)));
    }

    /// <summary>
    /// Renders variants A to D, each from a clone of the exam, into subfolders of .models and
    /// checks that all have the same page count. It then appends their pages in A, B, C, D order
    /// into one PDF. With 3 pages per variant the merged file has 12 pages, and variant C sits on
    /// pages 7 to 9. The returned per-variant count is at least 1.
    /// </summary>
    private static int GenerateQuestionModels(
        Exam exam,
        AppState state,
        string stagingDirectory,
        string combinedPath,
        CancellationToken cancellationToken,
        IProgress<ExamPublishProgress>? progress)
    {
        var modelsDirectory = Path.Combine(stagingDirectory, ".models");
        Directory.CreateDirectory(modelsDirectory);
        var modelPaths = new List<string>();
        var expectedPageCount = 0;
        var forms = new[] { "A", "B", "C", "D" };

        for (var index = 0; index < forms.Length; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var form = forms[index];
            progress?.Report(new ExamPublishProgress($"Generating question model {form}", index, forms.Length));

            var modelExam = CloneExamForForm(exam, form);
            var modelDirectory = Path.Combine(modelsDirectory, form);
            Directory.CreateDirectory(modelDirectory);
            var modelPath = QuestionPaperPdfBuilder.Generate(modelExam, state, modelDirectory);
            var pageCount = GetPdfPageCount(modelPath);
            // The first variant sets the expected count, so a 3-page A followed by a 4-page B
            // aborts the publish.
            if (expectedPageCount == 0)
            {
                expectedPageCount = pageCount;
            }
            else if (pageCount != expectedPageCount)
            {
                throw new InvalidDataException("Question models do not have the same page count.");
            }

            modelPaths.Add(modelPath);
        }

        using (var combined = new PdfDocument())
        {
            foreach (var modelPath in modelPaths)
            {
                // Import mode lets PdfSharp copy these pages into another document.
                using var source = PdfReader.Open(modelPath, PdfDocumentOpenMode.Import);
                foreach (PdfPage page in source.Pages)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    combined.AddPage(page);
                }
            }

            combined.Save(combinedPath);
        }

        // The separate variant files are removed after the merge, leaving only questions.pdf in
        // the package.
        TryDeleteDirectory(modelsDirectory);
        return Math.Max(1, expectedPageCount);
    }

    /// <summary>
    /// Copy that differs only in QuestionForm. Questions and Packets are the source's own list
    /// objects, so the builder sees the synchronised packets.
    /// </summary>
    private static Exam CloneExamForForm(Exam source, string form)
        => new()
        {
            Id = source.Id,
            SubjectId = source.SubjectId,
            CollegeId = source.CollegeId,
            DepartmentId = source.DepartmentId,
            StageId = source.StageId,
            Title = source.Title,
            TeacherName = source.TeacherName,
            ExamDate = source.ExamDate,
            Term = source.Term,
            Side = source.Side,
            QuestionForm = form,
            DurationMinutes = source.DurationMinutes,
            QuestionCount = source.QuestionCount,
            CreatedAt = source.CreatedAt,
            Questions = source.Questions,
            Packets = source.Packets,
            Notes = source.Notes
        };

    private static List<ExamExchangeHall> GenerateHallFiles(Exam exam, AppState state, string bubblesDirectory,
        CancellationToken cancellationToken, IProgress<ExamPublishProgress>? progress)
    {
        // Packets without a hall appear in no hall file. Because groups key on id and name
        // together, one id seen under two names yields two groups.
        var hallGroups = exam.Packets
            .Where(x => !string.IsNullOrWhiteSpace(x.HallId))
            .GroupBy(x => new { x.HallId, x.HallName })
            .OrderBy(x => x.Key.HallName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var halls = new List<ExamExchangeHall>();
        // With no hall assignments at all, one sheet file for the whole exam is written as
        // Unassigned.pdf.
        if (hallGroups.Count == 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report(new ExamPublishProgress("Generating unassigned OMR sheets", 0, 1));
            var source = OmrPdfBuilder.Generate(exam, state, bubblesDirectory);
            var fileName = "Unassigned.pdf";
            File.Move(source, Path.Combine(bubblesDirectory, fileName), true);
            halls.Add(new ExamExchangeHall { Id = "unassigned", Name = "Unassigned", FileName = fileName, StudentCount = Math.Max(1, exam.Packets.Count) });
            return halls;
        }

        for (var index = 0; index < hallGroups.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var hallGroup = hallGroups[index];
            // A hall with a blank name is labelled by its id.
            var hallName = string.IsNullOrWhiteSpace(hallGroup.Key.HallName) ? hallGroup.Key.HallId! : hallGroup.Key.HallName!;
            progress?.Report(new ExamPublishProgress($"Generating OMR sheets: {hallName}", index, hallGroups.Count));
            var source = OmrPdfBuilder.GenerateForHall(exam, state, bubblesDirectory, hallGroup.Key.HallId!, hallName);
            // Different halls can sanitise to the same name; the second becomes Name_2.pdf and the
            // third Name_3.pdf.
            var target = EnsureUniqueFileName(bubblesDirectory, SafePathPart(hallName) + ".pdf");
            File.Move(source, Path.Combine(bubblesDirectory, target), true);
            halls.Add(new ExamExchangeHall
            {
                Id = hallGroup.Key.HallId!,
                Name = hallName,
                FileName = target,
                StudentCount = hallGroup.Count()
            });
        }

        return halls;
    }

    /// <summary>
    /// Rebuilds exam.Packets: eligible students are active, inside the exam's college, department
    /// and stage where set, in its audience, and ordered by student number. A known student keeps
    /// packet id, exam code and form. A new one gets the first four id characters uppercased plus
    /// "-" and the student number, and a form by position: the 1st and 5th get A, the 2nd gets B.
    /// Hall fields always come from current assignments. Students who are no longer eligible lose
    /// their packet.
    /// </summary>
    public static void SynchronizePackets(Exam exam, AppState state)
    {
        // When a student has several assignments, the last one in list order wins. Ids compare
        // case-insensitively.
        var latestAssignments = state.HallAssignments
            .GroupBy(x => x.StudentId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(x => x.Key, x => x.Last(), StringComparer.OrdinalIgnoreCase);
        // Duplicate packets for one student collapse to the first.
        var existingPackets = exam.Packets
            .GroupBy(x => x.StudentId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(x => x.Key, x => x.First(), StringComparer.OrdinalIgnoreCase);
        var forms = new[] { "A", "B", "C", "D" };

        var eligible = state.Students
            .Where(x => string.Equals(x.Status, "Active", StringComparison.OrdinalIgnoreCase))
            .Where(x => MatchesScope(x, exam))
            .Where(x => MatchesAudience(x, exam, state))
            .OrderBy(x => x.StudentNumber, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Cleared only after both lookups are built, since they read the old packets.
        exam.Packets.Clear();
        for (var index = 0; index < eligible.Count; index++)
        {
            var student = eligible[index];
            existingPackets.TryGetValue(student.Id, out var existing);
            latestAssignments.TryGetValue(student.Id, out var assignment);

            exam.Packets.Add(new ExamPacket
            {
                Id = existing?.Id ?? Guid.NewGuid().ToString(),
                StudentId = student.Id,
                ExamCode = string.IsNullOrWhiteSpace(existing?.ExamCode)
                    ? exam.Id[..Math.Min(4, exam.Id.Length)].ToUpperInvariant() + "-" + student.StudentNumber
                    : existing.ExamCode,
                FormVersion = string.IsNullOrWhiteSpace(existing?.FormVersion)
                    ? forms[index % forms.Length]
                    : NormalizeForm(existing.FormVersion),
                HallId = assignment?.HallId ?? string.Empty,
                HallName = assignment?.HallName ?? string.Empty
            });
        }
    }

    private static bool MatchesScope(Student student, Exam exam)
    {
        if (!string.IsNullOrWhiteSpace(exam.CollegeId) && student.CollegeId != exam.CollegeId) return false;
        if (!string.IsNullOrWhiteSpace(exam.DepartmentId) && student.DepartmentId != exam.DepartmentId) return false;
        if (!string.IsNullOrWhiteSpace(exam.StageId) && student.StageId != exam.StageId) return false;
        return true;
    }

    private static bool MatchesAudience(Student student, Exam exam, AppState state)
    {
        var audience = NormalizeAudience(exam.Audience);
        if (audience == "All Active") return true;
        // Any other audience needs a retake record for this subject: a Second Round record for
        // Second Round, a Repeater record for Repeaters.
        var requiredType = audience == "Repeaters" ? "Repeater" : "Second Round";
        return state.SubjectRetakes.Any(x =>
            string.Equals(x.SubjectId, exam.SubjectId, StringComparison.OrdinalIgnoreCase)
            && string.Equals(x.StudentId, student.Id, StringComparison.OrdinalIgnoreCase)
            && string.Equals(x.Type, requiredType, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Repeater and Deferred fold into Repeaters; blank or unknown values mean All Active. Matching
    /// is case-sensitive.
    /// </summary>
    private static string NormalizeAudience(string? value)
        => value switch
        {
            "Second Round" => "Second Round",
            "Repeaters" or "Repeater" or "Deferred" => "Repeaters",
            _ => "All Active"
        };

    private static int GetPdfPageCount(string path)
    {
        using var pdf = PdfiumViewer.PdfDocument.Load(path);
        return pdf.PageCount;
    }

    /// <summary>
    /// The steps run in order: clear the old backup, move the live folder aside, move staging in,
    /// then delete the backup. If moving staging in fails while the live folder is gone, the backup
    /// is moved back before rethrowing, so the previous package survives.
    /// </summary>
    private static void SwapPackage(string staging, string final, string backup)
    {
        TryDeleteDirectory(backup);
        if (Directory.Exists(final)) Directory.Move(final, backup);
        try
        {
            Directory.Move(staging, final);
            TryDeleteDirectory(backup);
        }
        catch
        {
            if (!Directory.Exists(final) && Directory.Exists(backup)) Directory.Move(backup, final);
            throw;
        }
    }

    /// <summary>
    /// Swallows every error, so callers get cleanup only as far as it succeeds.
    /// </summary>
    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path)) Directory.Delete(path, true);
        }
        catch { }
    }

    /// <summary>
    /// Returns only the file name, adding _2, _3 and so on before the extension until no file of
    /// that name exists.
    /// </summary>
    private static string EnsureUniqueFileName(string directory, string requested)
    {
        var name = Path.GetFileNameWithoutExtension(requested);
        var extension = Path.GetExtension(requested);
        var candidate = requested;
        var index = 2;
        while (File.Exists(Path.Combine(directory, candidate))) candidate = $"{name}_{index++}{extension}";
        return candidate;
    }

    /// <summary>
    /// Replaces invalid file-name characters with underscores and trims spaces and trailing dots,
    /// falling back to exam when nothing remains. "Hall 1/2." becomes "Hall 1_2".
    /// </summary>
    private static string SafePathPart(string? value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var safe = new string((value ?? string.Empty).Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray()).Trim().TrimEnd('.');
        return string.IsNullOrWhiteSpace(safe) ? "exam" : safe;
    }

    /// <summary>
    /// Null, or any value outside A to D after trimming and uppercasing, becomes A; " b " gives B.
    /// </summary>
    private static string NormalizeForm(string? value)
    {
        var form = value?.Trim().ToUpperInvariant() ?? "A";
        return form is "A" or "B" or "C" or "D" ? form : "A";
    }
}
