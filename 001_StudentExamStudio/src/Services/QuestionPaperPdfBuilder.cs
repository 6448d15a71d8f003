/*
 * Renders an exam as an A4 question-paper PDF and can also build one paper per question form and
 * merge them into a single file. GenerateAllForms makes a per-form copy of the exam, calls
 * Generate for each copy, checks the page counts with PdfSharp, and then concatenates the pages.
 * Generate resolves the subject, department and college from the AppState lists and lays out a
 * header, a summary box, the question blocks and a footer with QuestPDF. The private builders each
 * fill one QuestPDF container and depend on nothing but their arguments.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using StudentExamStudio.Models;

namespace StudentExamStudio.Services;

public static class QuestionPaperPdfBuilder
{
    /// <summary>
    /// The order here sets both the generation order and the order of the forms inside the merged
    /// PDF.
    /// </summary>
    private static readonly string[] AllForms = ["A", "B", "C", "D"];

    /// <summary>
    /// Returns the merged file's path. If any form's page count differs from the first form's, an
    /// InvalidDataException is thrown and no merged file is written. The temporary per-form files
    /// are removed in every case.
    /// </summary>
    public static string GenerateAllForms(Exam exam, AppState state, string outputDirectory)
    {
        Directory.CreateDirectory(outputDirectory);
        // The GUID gives each call its own scratch folder, so two runs into the same output
        // directory cannot overwrite each other's files.
        var temporaryDirectory = Path.Combine(outputDirectory, $".question-models-{Guid.NewGuid():N}");
        Directory.CreateDirectory(temporaryDirectory);

        try
        {
            var formFiles = new List<string>();
            // This stays null until the first form is opened, and that form's count becomes the
            // reference for the other three.
            int? pageCount = null;

            foreach (var form in AllForms)
            {
                var questionModel = CloneExamForForm(exam, form);
                // Generate names its file only from the title and date, so every form would get
                // the same name; a separate folder per form keeps all four files.
                var formDirectory = Path.Combine(temporaryDirectory, form);
                Directory.CreateDirectory(formDirectory);

                var path = Generate(questionModel, state, formDirectory);

                // PdfSharp only lets pages be added to another document when the source was opened
                // in Import mode.
                using var document = PdfSharp.Pdf.IO.PdfReader.Open(path, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
                if (pageCount is null)
                    pageCount = document.PageCount;
                else if (document.PageCount != pageCount)
                    throw new InvalidDataException("Question models do not have the same page count.");

                formFiles.Add(path);
            }

            // The "_AllForms_" part keeps this name distinct from the single-form name that
            // Generate would give the same exam.
            var fileName = $"Questions_{SafeFileName(exam.Title)}_AllForms_{exam.ExamDate:yyyyMMdd_HHmmss}.pdf";
            var outputPath = Path.Combine(outputDirectory, fileName);

            using var mergedDocument = new PdfSharp.Pdf.PdfDocument();
            // Pages are appended form by form, so the merged file holds all of A, then all of B,
            // and so on.
            foreach (var formFile in formFiles)
            {
                using var source = PdfSharp.Pdf.IO.PdfReader.Open(formFile, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
                foreach (var page in source.Pages)
                    mergedDocument.AddPage(page);
            }

            mergedDocument.Save(outputPath);
            return outputPath;
        }
        finally
        {
            // Errors from the cleanup are ignored, so a locked file cannot hide the returned path
            // or the exception that is already propagating.
            try { Directory.Delete(temporaryDirectory, recursive: true); } catch { }
        }
    }

    /// <summary>
    /// The copy differs from the source only in QuestionForm, which GetQuestions later passes on to
    /// select that form's questions.
    /// </summary>
    private static Exam CloneExamForForm(Exam source, string form)
    {
        return new Exam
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
    }

    /// <summary>
    /// Overwrites any existing file of the same name in outputDirectory and returns its full path.
    /// </summary>
    public static string Generate(Exam exam, AppState state, string outputDirectory)
    {
        var subject = state.Subjects.FirstOrDefault(x => x.Id == exam.SubjectId);
        // The exam's own ids take priority, and the parent records fill the gaps. If the exam has
        // no DepartmentId, the subject's department is used, and that department's CollegeId then
        // stands in for a missing CollegeId. When nothing matches, the header shows "-".
        var departmentId = FirstNotEmpty(exam.DepartmentId, subject?.DepartmentId);
        var department = state.Departments.FirstOrDefault(x => x.Id == departmentId);
        var collegeId = FirstNotEmpty(exam.CollegeId, department?.CollegeId);
        var college = state.Colleges.FirstOrDefault(x => x.Id == collegeId);

        Directory.CreateDirectory(outputDirectory);
        var fileName = $"Questions_{SafeFileName(exam.Title)}_{exam.ExamDate:yyyyMMdd_HHmmss}.pdf";
        var outputPath = Path.Combine(outputDirectory, fileName);

        var questions = GetQuestions(exam);

        Document.Create(document =>
        {
            document.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(6, Unit.Millimetre);
                page.DefaultTextStyle(x => x.FontFamily("Arial").FontSize(10));

                page.Header().Row(header =>
                {
                    header.RelativeItem().AlignMiddle().Column(left =>
                    {
                        left.Spacing(2);
                        left.Item().Text($"Date: {exam.ExamDate:yyyy/MM/dd}").FontSize(10);
                        left.Item().Text($"Duration: {exam.DurationMinutes} minutes").FontSize(10);
                    });

                    // The centre column always keeps its fixed 46-point width, even when no logo
                    // file exists, so the left and right columns stay balanced.
                    header.ConstantItem(46).AlignMiddle().AlignCenter().Element(center =>
                    {
                        if (File.Exists(state.Settings.UniversityLogoPath))
                        {
                            center.Width(35)
                                  .Height(35)
                                  .Image(state.Settings.UniversityLogoPath)
                                  .FitArea();
                        }
                    });

                    header.RelativeItem().AlignMiddle().AlignRight().Column(right =>
                    {
                        right.Spacing(1);
                        right.Item()
                             .AlignRight()
                             .Text(string.IsNullOrWhiteSpace(state.Settings.UniversityName) ? "University" : state.Settings.UniversityName)
                             .FontSize(12)
                             .Bold();
                        right.Item().AlignRight().Text(college?.Name ?? "-").FontSize(10);
                        right.Item().AlignRight().Text(department?.Name ?? "-").FontSize(10);
                    });
                });

                page.Content().Column(content =>
                {
                    content.Spacing(3);

                    content.Item().Element(cell => BuildExamSummary(
                        cell,
                        exam,
                        subject?.Name ?? "-"));

                    content.Item().Column(list =>
                    {
                        list.Spacing(2);

                        foreach (var question in questions)
                        {
                            // ShowEntire keeps each question from being split across pages, so the
                            // page count depends on how whole blocks fit. That is the count
                            // GenerateAllForms compares.
                            list.Item().ShowEntire().Element(cell => BuildQuestionBlock(cell, question));
                        }
                    });
                });

                // The same blank-name check as in the header applies here, but with a different
                // fallback name.
                page.Footer().AlignCenter().Text((string.IsNullOrWhiteSpace(state.Settings.UniversityName) ? "ZalnoZa" : state.Settings.UniversityName) + " - Generated question paper").FontSize(8).FontColor(Colors.Grey.Darken2);
            });
        }).GeneratePdf(outputPath);

        return outputPath;
    }

    /// <summary>
    /// Puts exam, subject, teacher and date on one run of text separated by bars, and then the form
    /// letter on its own row. A blank form letter is shown as "A".
    /// </summary>
    private static void BuildExamSummary(IContainer container, Exam exam, string subjectName)
    {
        container
            .Border(1)
            .BorderColor(Colors.Grey.Lighten1)
            .PaddingHorizontal(4)
            .PaddingVertical(3)
            .Column(column =>
            {
                column.Spacing(2);
                column.Item().Text(text =>
                {
                    text.DefaultTextStyle(style => style.FontSize(9.5f).FontColor(Colors.Black));
                    AddSummaryValue(text, "Exam", exam.Title);
                    text.Span("  |  ").FontColor(Colors.Grey.Darken1);
                    AddSummaryValue(text, "Subject", subjectName);
                    text.Span("  |  ").FontColor(Colors.Grey.Darken1);
                    AddSummaryValue(text, "Teacher", exam.TeacherName);
                    text.Span("  |  ").FontColor(Colors.Grey.Darken1);
                    AddSummaryValue(text, "Date", exam.ExamDate.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture));
                });

                column.Item().Row(row =>
                {
                    row.AutoItem().Text("Question Form:").FontSize(9.5f).Bold();
                    row.AutoItem()
                       .PaddingLeft(6)
                       .Text(string.IsNullOrWhiteSpace(exam.QuestionForm) ? "A" : exam.QuestionForm)
                       .FontSize(10.5f)
                       .Bold();
                });
            });
    }

    /// <summary>
    /// Any blank value becomes "-" so that each label is always followed by something.
    /// </summary>
    private static void AddSummaryValue(TextDescriptor text, string label, string value)
    {
        text.Span(label + ": ").Bold();
        text.Span(string.IsNullOrWhiteSpace(value) ? "-" : value);
    }

    /// <summary>
    /// If at least one of options A to D has text, all four boxes are drawn at equal widths and the
    /// blank ones stay empty. If none has text, the question gets a blank answer line instead.
    /// </summary>
    private static void BuildQuestionBlock(IContainer container, ExamQuestion question)
    {
        container
            .PaddingHorizontal(1)
            .PaddingVertical(2)
            .Column(col =>
            {
                col.Spacing(2);

                col.Item().Row(row =>
                {
                    // The "00" format pads to at least two digits, so 7 prints as "07." and 123 as
                    // "123.".
                    row.ConstantItem(22).Text($"{question.Number:00}.").FontSize(10).Bold();
                    row.RelativeItem().Text(string.IsNullOrWhiteSpace(question.Text) ? $"Question {question.Number}" : question.Text).FontSize(10).SemiBold();
                });

                var options = new[]
                {
                    question.OptionA,
                    question.OptionB,
                    question.OptionC,
                    question.OptionD
                };

                if (options.Any(option => !string.IsNullOrWhiteSpace(option)))
                {
                    col.Item().Row(row =>
                    {
                        row.Spacing(2);

                        foreach (var option in new[] { "A", "B", "C", "D" })
                        {
                            var text = GetOptionText(question, option);
                            row.RelativeItem().Element(cell =>
                            {
                                BuildOptionBox(cell, option, text);
                            });
                        }
                    });
                }
                else
                {
                    col.Item().Text("Answer: ____________________").FontSize(9).FontColor(Colors.Grey.Darken2);
                }
            });
    }

    private static void BuildOptionBox(IContainer container, string option, string text)
    {
        container
            .Border(1)
            .BorderColor(Colors.Grey.Lighten1)
            .PaddingHorizontal(3)
            .PaddingVertical(2)
            .Row(row =>
            {
                row.ConstantItem(14).Text(option + ".").FontSize(8.5f).Bold().FontColor(Colors.Black);
                // A blank option is replaced by a single space, so the box still holds a line of
                // text.
                row.RelativeItem().Text(string.IsNullOrWhiteSpace(text) ? " " : text).FontSize(8.5f);
            });
    }

    private static string GetOptionText(ExamQuestion question, string option)
    {
        return option switch
        {
            "A" => question.OptionA,
            "B" => question.OptionB,
            "C" => question.OptionC,
            "D" => question.OptionD,
            "E" => question.OptionE,
            _ => string.Empty
        };
    }

    /// <summary>
    /// The filtering and ordering of the questions for a form are left to ExamFormService.
    /// </summary>
    private static IReadOnlyList<ExamQuestion> GetQuestions(Exam exam)
    {
        return ExamFormService.GetQuestions(exam, exam.QuestionForm);
    }

    /// <summary>
    /// Each character that is invalid in a file name becomes '_'. The result is trimmed, and spaces
    /// become '_'. For example, "Unit 1/Final" becomes "Unit_1_Final". A null or blank title gives
    /// "Questions".
    /// </summary>
    private static string SafeFileName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var safe = new string((value ?? string.Empty).Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray()).Trim();
        return string.IsNullOrWhiteSpace(safe) ? "Questions" : safe.Replace(' ', '_');
    }

    /// <summary>
    /// Returns the first value that is not blank, or an empty string, never null, so the id
    /// comparisons that follow always get a string.
    /// </summary>
    private static string FirstNotEmpty(params string[] values)
    {
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
    }
}
