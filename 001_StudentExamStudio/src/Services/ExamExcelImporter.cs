/*
 * Reads one exam template workbook into header values and a question list. On the first worksheet,
 * B1 to B5 hold subject, teacher, stage, term and side, and each row from 8 on holds one question:
 * number, text, options A to D and the correct answer in columns 1 to 7. Rows are scanned top
 * down, blank ones skipped and bad numbers repaired from a running fallback. The list is sorted by
 * number before it is returned.
 */
using ClosedXML.Excel;
using StudentExamStudio.Models;

namespace StudentExamStudio.Services;

public sealed class ExamTemplateImportResult
{
    public string SubjectValue { get; set; } = string.Empty;
    public string TeacherName { get; set; } = string.Empty;
    public string StageValue { get; set; } = string.Empty;
    public string TermValue { get; set; } = string.Empty;
    public string SideValue { get; set; } = string.Empty;
    public List<ExamQuestion> Questions { get; set; } = new();
}

public static class ExamExcelImporter
{
    /// <summary>
    /// Caps both the rows scanned and the questions kept.
    /// </summary>
    public const int MaxQuestionCount = 100;

    public static ExamTemplateImportResult ReadExamTemplate(string workbookPath)
    {
        if (!System.IO.File.Exists(workbookPath))
        {
            throw new System.IO.FileNotFoundException("Exam template workbook not found.", workbookPath);
        }

        using var workbook = new XLWorkbook(workbookPath);
        var sheet = workbook.Worksheets.First();

        var result = new ExamTemplateImportResult
        {
            SubjectValue = ReadText(sheet, "B1"),
            TeacherName = ReadText(sheet, "B2"),
            StageValue = ReadText(sheet, "B3"),
            TermValue = ReadText(sheet, "B4"),
            SideValue = ReadText(sheet, "B5")
        };

        var lastRow = sheet.LastRowUsed()?.RowNumber() ?? 0;
        // Rows past 7 + 100 = 107 are never read, so a question below row 107 is dropped even when
        // earlier rows were blank.
        lastRow = Math.Min(lastRow, 7 + MaxQuestionCount);
        var fallbackNumber = 1;

        for (var rowNumber = 8; rowNumber <= lastRow && result.Questions.Count < MaxQuestionCount; rowNumber++)
        {
            var row = sheet.Row(rowNumber);
            var rawQuestionNumber = row.Cell(1).GetString().Trim();
            var question = row.Cell(2).GetString().Trim();
            var a = row.Cell(3).GetString().Trim();
            var b = row.Cell(4).GetString().Trim();
            var c = row.Cell(5).GetString().Trim();
            var d = row.Cell(6).GetString().Trim();
            var correct = row.Cell(7).GetString().Trim();

            if (string.IsNullOrWhiteSpace(question)
                && string.IsNullOrWhiteSpace(a)
                && string.IsNullOrWhiteSpace(b)
                && string.IsNullOrWhiteSpace(c)
                && string.IsNullOrWhiteSpace(d)
                && string.IsNullOrWhiteSpace(correct))
            {
                // A row counts as empty when everything but the number cell is blank, and such
                // rows leave the fallback counter untouched.
                continue;
            }

            // A missing, non-numeric or non-positive number takes the fallback, which is one past
            // the previous kept row's number: after a row numbered 5, a row numbered "x" becomes
            // 6. Duplicate numbers are kept as they are.
            if (!int.TryParse(rawQuestionNumber, out var numberValue) || numberValue <= 0)
            {
                numberValue = fallbackNumber;
            }

            result.Questions.Add(new ExamQuestion
            {
                Number = numberValue,
                Text = question,
                OptionA = a,
                OptionB = b,
                OptionC = c,
                OptionD = d,
                OptionE = string.Empty,
                CorrectOption = NormalizeCorrectOption(correct)
            });

            fallbackNumber = numberValue + 1;
        }

        // The sort is stable, so rows that share a number stay in sheet order.
        result.Questions = result.Questions.OrderBy(x => x.Number).ToList();
        return result;
    }

    private static string ReadText(IXLWorksheet worksheet, string cellAddress)
        => worksheet.Cell(cellAddress).GetString().Trim();

    /// <summary>
    /// Accepts 1 to 4 or A to D in any case; anything else, including blank or E, becomes A.
    /// </summary>
    private static string NormalizeCorrectOption(string value)
    {
        var normalized = (value ?? string.Empty).Trim().ToUpperInvariant();
        return normalized switch
        {
            "1" => "A",
            "2" => "B",
            "3" => "C",
            "4" => "D",
            "A" => "A",
            "B" => "B",
            "C" => "C",
            "D" => "D",
            _ => "A"
        };
    }
}
