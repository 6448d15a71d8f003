/*
 * Generation and printing through PrintJobService as the main window runs them, and model
 * detection on answer sheets through the alignment profile.
 */
using System.Text.Json.Nodes;
using PdfGeneratorAvalonia.Services;
using Xunit;

namespace PdfGeneratorAvalonia.Tests;

/// <summary>
/// Runs PrintJobService over small PDFs in which each page is known only by its width, so reading
/// the widths back with Pdfs.PageWidths shows which page landed where and in what order.
/// </summary>
public class GenerationTests
{
    // Hall sheets are 300+ points wide, model A's two question pages 400 and 401, model B's 410 and 411.
    private static GenerationOptions Options(string root, bool print)
    {
        // HallA gets two sheets (300, 301), so it has two students, and HallB gets one (310). The
        // questions file has 4 pages, and with PagesPerModel 2, model A is pages 1–2 (400, 401)
        // and model B is pages 3–4 (410, 411).
        var bubbles = Directory.CreateDirectory(Path.Combine(root, "bubbles")).FullName;
        Pdfs.Write(Path.Combine(bubbles, "HallA.pdf"), 300, 301);
        Pdfs.Write(Path.Combine(bubbles, "HallB.pdf"), 310);
        // Without printing, the merged PDF is kept and both halls run. With printing, only HallA
        // runs and its packets go to the CupsPdf queue.
        return new()
    {
        BubblesFolder = bubbles,
        QuestionsPdf = Pdfs.Write(Path.Combine(root, "questions.pdf"), 400, 401, 410, 411),
        BlankBubblePdf = Pdfs.Write(Path.Combine(root, "blank.pdf"), 350),
        OutputFolder = Path.Combine(root, "output"),
        ModelsCount = 2,
        PagesPerModel = 2,
        BlankAfterQuestions = true,
        EmptyBubbleCopies = 1,
        KeepMergedPdf = !print,
        CreatePrintFiles = print,
        AutoPrint = print,
        PrinterNames = print ? ["CupsPdf"] : [],
        SelectedHallNames = print ? ["HallA"] : ["HallA", "HallB"],
    };
    }

    [Fact]
    public async Task Generating_writes_one_merged_pdf_per_hall_in_student_order()
    {
        var root = TestSetup.NewFolder("generate");
        var options = Options(root, print: false);

        // The second argument is empty here, while the print test passes the queue name in it.
        await new PrintJobService(new PdfMergerService()).RunAsync(options, []);

        // Per student: sheet, blank back, the model's pages, a blank; then the loose blank sheet.
        Assert.Equal([300, 300, 400, 401, 400, 301, 301, 410, 411, 410, 350],
            Pdfs.PageWidths(Path.Combine(root, "output", "001_HallA_generated.pdf")));
        // In HallA the first student gets model A and the second gets model B. Each blank back
        // takes the sheet's width, and each blank after the questions takes the width of the
        // model's first page. HallB's only student starts again at model A. Each file ends with
        // the one empty bubble sheet (350), and the files are numbered by hall in order.
        Assert.Equal([310, 310, 400, 401, 400, 350], Pdfs.PageWidths(Path.Combine(root, "output", "002_HallB_generated.pdf")));
    }

    [Fact]
    public async Task Printing_writes_the_packets_and_sends_each_to_the_queue()
    {
        var root = TestSetup.NewFolder("print");
        var options = Options(root, print: true);
        // CUPS-PDF writes each printed job as a file under ~/PDF. Counting the files there before
        // the run lets the check ignore files left by earlier runs.
        var printed = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");
        var before = Directory.Exists(printed) ? Directory.GetFiles(printed).Length : 0;

        await new PrintJobService(new PdfMergerService()).RunAsync(options, ["CupsPdf"]);

        var packets = Path.Combine(root, "output", "print_jobs", "HallA");
        // Packets go under output/print_jobs/HallA. The first student's bubble packet holds only
        // the 300 sheet, with no blank back. The last questions packet in name order belongs to
        // the second student: model B, 410 and 411, then a 410-wide blank.
        Assert.Equal([300], Pdfs.PageWidths(Path.Combine(packets, "bubbles", "001_bubble.pdf")));
        Assert.Equal([410, 411, 410], Pdfs.PageWidths(Directory.GetFiles(Path.Combine(packets, "questions")).Order().Last()));
        // Two students give a sheet and a question packet each, then the loose blank sheet.
        var deadline = DateTime.UtcNow.AddSeconds(60);
        // Printing finishes in the queue after RunAsync returns, so the folder is polled every 250
        // ms for up to 60 seconds until the 5 expected files appear.
        while ((Directory.Exists(printed) ? Directory.GetFiles(printed).Length : 0) < before + 5 && DateTime.UtcNow < deadline)
            await Task.Delay(250);
        Assert.Equal(before + 5, Directory.GetFiles(printed).Length);
    }

    [Fact]
    public async Task A_sheet_of_a_model_past_the_models_count_stops_the_print_run_and_its_workers()
    {
        var options = Options(TestSetup.NewFolder("past"), print: true);
        // HallA is rewritten as two sheets with circles A and C filled. With ModelsCount 2 only A
        // and B are valid, so the second student's C has to stop the run.
        Pdfs.WriteSheets(Path.Combine(options.BubblesFolder, "HallA.pdf"), 'A', 'C');
        options.UseModelDetection = true;
        Directory.CreateDirectory(Path.GetDirectoryName(AlignmentProfileStore.ProfilePath)!);
        // Detection reads the box and circle positions from this profile file, which every test
        // that writes it shares.
        File.WriteAllText(AlignmentProfileStore.ProfilePath, Pdfs.AlignmentJson());

        // Only the message is checked, not the exception type.
        var failed = await Assert.ThrowsAnyAsync<Exception>(() => new PrintJobService(new PdfMergerService()).RunAsync(options, ["CupsPdf"]));

        Assert.Contains("model 'C' at student 2", failed.Message);
        // The print worker threads can end a little after the exception reaches the test, so their
        // count is polled for up to 5 seconds.
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (PrintWorkers() > 0 && DateTime.UtcNow < deadline) await Task.Delay(50);
        Assert.Equal(0, PrintWorkers());
    }

    /// <summary>
    /// The print worker threads of this process, by the names Linux lists them under.
    /// </summary>
    private static int PrintWorkers() => Directory.GetDirectories("/proc/self/task").Count(task =>
    {
        // Each entry under /proc/self/task is one thread of the process, and its comm file holds
        // the thread's name. A thread that exits between the listing and the read raises
        // IOException and is not counted.
        try { return File.ReadAllText(Path.Combine(task, "comm")).StartsWith("PrintWorker"); }
        catch (IOException) { return false; }
    });

    [Fact]
    public void Detection_reads_the_filled_circle_of_each_sheet_and_needs_a_profile()
    {
        var sheets = Pdfs.WriteSheets(Path.Combine(TestSetup.NewFolder("detect"), "hall.pdf"), 'C', 'A', 'D', 'B');
        Directory.CreateDirectory(Path.GetDirectoryName(AlignmentProfileStore.ProfilePath)!);
        // With no profile file, detection has to fail before it reads any sheet.
        File.Delete(AlignmentProfileStore.ProfilePath);

        var missing = Assert.Throws<InvalidOperationException>(() => StudentModelDetectionService.DetectModels(sheets));
        Assert.Contains("No alignment profile", missing.Message);

        File.WriteAllText(AlignmentProfileStore.ProfilePath, Pdfs.AlignmentJson());
        // Sheets marked C, A, D and B come back in page order.
        var result = StudentModelDetectionService.DetectModels(sheets);

        Assert.Equal(["C", "A", "D", "B"], result.Models);
        Assert.Empty(result.UnresolvedPages);
    }

    [Fact]
    public void Detection_leaves_a_sheet_with_no_circle_filled_unresolved_and_pairs_boxes_of_one_name_in_order()
    {
        // The second sheet has only the printed outlines of the circles.
        var sheets = Pdfs.WriteSheets(Path.Combine(TestSetup.NewFolder("detect"), "hall.pdf"), 'B', 'H');
        Directory.CreateDirectory(Path.GetDirectoryName(AlignmentProfileStore.ProfilePath)!);
        // Boxes without labels, the first one where the sheets have no square.
        var profile = JsonNode.Parse(Pdfs.AlignmentJson())!;
        // With every label blanked, the boxes can be paired only by their order.
        foreach (var box in profile["alignmentBoxes"]!.AsArray()) box!["label"] = "";
        // Moving the first box to y 600 puts it where the sheets print no alignment square.
        profile["alignmentBoxes"]![0]!["y"] = 600;
        File.WriteAllText(AlignmentProfileStore.ProfilePath, profile.ToJsonString());

        var result = StudentModelDetectionService.DetectModels(sheets);

        Assert.Equal(["B", "H"], result.Models);
        // The second sheet, with no circle filled, is still given H but is also listed as
        // unresolved under index 1, which counts from zero.
        Assert.Equal([1], result.UnresolvedPages);
    }
}
