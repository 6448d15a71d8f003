/*
 * The exam's documents as the exams screen makes them: the published exam package, the answer
 * sheets per hall, the question paper with its four forms, questions imported from the Excel
 * template, and the answer key of each form.
 */
using System.Text.Json;
using ClosedXML.Excel;
using StudentExamStudio.Models;
using StudentExamStudio.Services;
using Xunit;

namespace StudentExamStudio.Tests;

public class ExamDocumentTests
{
    [Fact]
    public async Task PublishWritesManifestQuestionsAndOneSheetFilePerHall()
    {
        var state = TestSetup.NewState();
        var exam = state.Exams[0];
        var stages = new List<string>();

        // SyncProgress records stages as they are reported, so stages[^1] is the last stage once
        // PublishAsync returns.
        var result = await new ExamExchangeService().PublishAsync(exam, state, new SyncProgress(p => stages.Add(p.Stage)));

        Assert.True(result.Success, result.ErrorMessage);
        // The package goes into a folder named by the exam id under the exchange root, which lies
        // under the test root.
        Assert.Equal(Path.Combine(ExamExchangeService.ExchangeRoot, exam.Id), result.PackageDirectory);
        Assert.StartsWith(TestSetup.Root, result.PackageDirectory);
        var manifest = JsonSerializer.Deserialize<ExamExchangeManifest>(
            File.ReadAllText(Path.Combine(result.PackageDirectory, "manifest.json")), new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
        Assert.Equal(exam.Id, manifest.ExamId);
        Assert.Equal("Electronics", manifest.SubjectName);
        Assert.Equal(4, manifest.ModelsCount);
        Assert.Equal(3, manifest.StudentCount);
        // questions.pdf holds all four models end to end, each PagesPerModel pages long.
        Assert.Equal(4 * manifest.PagesPerModel, TestSetup.PageCount(Path.Combine(result.PackageDirectory, "questions.pdf")));
        Assert.Equal(["Hall A.pdf", "Hall B.pdf"], manifest.Halls.Select(h => h.FileName));
        // Each hall's file holds one page for each student in that hall.
        foreach (var hall in manifest.Halls)
            Assert.Equal(hall.StudentCount, TestSetup.PageCount(Path.Combine(result.PackageDirectory, "bubbles", hall.FileName)));
        Assert.Equal(["Hall A.pdf", "Hall B.pdf"], Directory.GetFiles(Path.Combine(result.PackageDirectory, "bubbles")).Select(Path.GetFileName).Order());
        // Only the package is left in the exchange folder: no staging or backup folders.
        Assert.Equal([exam.Id], Directory.GetDirectories(ExamExchangeService.ExchangeRoot).Select(Path.GetFileName).Where(n => n!.Contains(exam.Id)));
        Assert.Contains("Generating question model D", stages);
        Assert.Equal("Publishing package", stages[^1]);
    }

    [Fact]
    public void AnswerSheetsAreWrittenPerHall()
    {
        var state = TestSetup.NewState();
        var exam = state.Exams[0];
        var output = TestSetup.NewFolder("omr");

        ExamExchangeService.SynchronizePackets(exam, state);
        var files = OmrPdfBuilder.GenerateByHall(exam, state, output);

        // The file names carry the exam name, the hall with its space turned into an underscore,
        // and a timestamp. Hall A gets two pages and hall B one.
        Assert.Equal(["OMR_Midterm_Hall_A_20250115_090000.pdf", "OMR_Midterm_Hall_B_20250115_090000.pdf"], files.Select(Path.GetFileName));
        Assert.Equal([2, 1], files.Select(TestSetup.PageCount));
    }

    [Fact]
    public void QuestionPaperHoldsTheFourForms()
    {
        var state = TestSetup.NewState();
        var exam = state.Exams[0];
        var output = TestSetup.NewFolder("questions");

        var path = QuestionPaperPdfBuilder.GenerateAllForms(exam, state, output);
        var single = QuestionPaperPdfBuilder.Generate(exam, state, TestSetup.NewFolder("questions-a"));

        Assert.Equal("Questions_Midterm_AllForms_20250115_090000.pdf", Path.GetFileName(path));
        // The all-forms file is four single forms end to end, so it has four times one form's page
        // count.
        Assert.Equal(4 * TestSetup.PageCount(single), TestSetup.PageCount(path));
        // The per-form files are removed.
        Assert.Equal([path], Directory.GetFileSystemEntries(output));
    }

    [Fact]
    public void QuestionsAreImportedFromTheExcelTemplate()
    {
        var path = Path.Combine(TestSetup.NewFolder("excel"), "Exam_Form_Template.xlsx");
        using (var workbook = new XLWorkbook())
        {
            // Laid out as the settings screen's template: labels in A1:A5, values in B1:B5, the
            // header in row 7 and questions from row 8 with a numeric number.
            var ws = workbook.AddWorksheet("Exam");
            // The teacher's name is padded with spaces so the import can be seen to trim them.
            string[] labels = ["Subject", "Teacher", "Stage", "Term", "Type"], values = ["Electronics", " Lina Karim ", "Stage 2", "Second Term", "Final"];
            for (var i = 0; i < 5; i++) (ws.Cell(i + 1, 1).Value, ws.Cell(i + 1, 2).Value) = (labels[i], values[i]);
            string[] headers = ["Number", "Question Text", "Option A", "Option B", "Option C", "Option D", "Correct Option"];
            for (var i = 0; i < headers.Length; i++) ws.Cell(7, i + 1).Value = headers[i];
            // The number is stored as a number, not as text.
            ws.Cell(8, 1).Value = 2;
            for (var c = 2; c <= 7; c++) ws.Cell(8, c).Value = new[] { "Second", "a", "b", "c", "d", "3" }[c - 2];
            // Row 9 is empty, row 10 has no usable number and follows number 2, row 11 comes first.
            for (var c = 1; c <= 7; c++) ws.Cell(10, c).Value = new[] { "x", "Third", "a", "b", "c", "d", "b" }[c - 1];
            for (var c = 1; c <= 7; c++) ws.Cell(11, c).Value = new[] { "1", "First", "a", "b", "c", "d", "E" }[c - 1];
            workbook.SaveAs(path);
        }

        var imported = ExamExcelImporter.ReadExamTemplate(path);

        Assert.Equal(("Electronics", "Lina Karim", "Stage 2", "Second Term", "Final"),
            (imported.SubjectValue, imported.TeacherName, imported.StageValue, imported.TermValue, imported.SideValue));
        // Row 11's number 1 sorts first, and row 10's unusable "x" takes 3 because it follows 2.
        // The key "3" becomes C, "b" becomes B, and "E" comes out as A.
        Assert.Equal([(1, "First", "A"), (2, "Second", "C"), (3, "Third", "B")],
            imported.Questions.Select(q => (q.Number, q.Text, q.CorrectOption)));
        // A missing file throws FileNotFoundException.
        Assert.Throws<FileNotFoundException>(() => ExamExcelImporter.ReadExamTemplate(path + ".missing"));
    }

    [Fact]
    public void EachFormKeepsTheCorrectOptionWithItsText()
    {
        var exam = TestSetup.NewState().Exams[0];
        // Forms shuffle the options, so correctness is checked by the text of the correct option
        // rather than by its letter.
        var correctText = exam.Questions.ToDictionary(q => q.Text, q => Option(q, q.CorrectOption));

        foreach (var form in new[] { "A", "B", "C", "D" })
        {
            var questions = ExamFormService.GetQuestions(exam, form);
            // Every form numbers its eight questions 1 to 8 and holds the same texts.
            Assert.Equal(Enumerable.Range(1, 8), questions.Select(q => q.Number));
            Assert.Equal(correctText.Keys.Order(), questions.Select(q => q.Text).Order());
            foreach (var q in questions)
            {
                Assert.Equal(correctText[q.Text], Option(q, q.CorrectOption));
                // The form letter is accepted with a leading space and in lower case.
                Assert.Equal(q.CorrectOption, ExamFormService.GetCorrectAnswer(exam, " " + form.ToLowerInvariant(), q.Number));
            }
        }
        // Form B orders the questions differently from form A.
        Assert.NotEqual(ExamFormService.GetQuestions(exam, "A").Select(q => q.Text), ExamFormService.GetQuestions(exam, "B").Select(q => q.Text));
        // The stored questions are left as they were.
        Assert.Equal(Enumerable.Range(1, 8), exam.Questions.Select(q => q.Number));

        // A correct option outside A–D makes building form B throw InvalidDataException.
        exam.Questions[2].CorrectOption = "E";
        Assert.Throws<InvalidDataException>(() => ExamFormService.GetQuestions(exam, "B"));
    }

    /// <summary>
    /// An unknown letter gives "?", so a mismatch fails the comparison instead of throwing.
    /// </summary>
    private static string Option(ExamQuestion q, string letter)
        => letter switch { "A" => q.OptionA, "B" => q.OptionB, "C" => q.OptionC, "D" => q.OptionD, _ => "?" };

    /// <summary>
    /// Reports at once on the publishing thread, unlike Progress, which posts them later.
    /// </summary>
    private sealed class SyncProgress(Action<ExamPublishProgress> report) : IProgress<ExamPublishProgress>
    {
        public void Report(ExamPublishProgress value)
        {
            // The lock serializes reports that arrive from more than one thread, so the list is
            // never added to concurrently.
            lock (this) report(value);
        }
    }
}
