/*
 * Builds one multi-page PDF per call, with one A4 page per recipient. Each page carries a header,
 * exam and student panels, a six-column student-number grid, form bubbles, a QR code and a
 * four-column answer grid. Generate, GenerateByHall and GenerateForHall all lead into
 * GenerateInternal. It resolves the recipient list (from exam packets first, otherwise from
 * students in the exam's scope), then department and college, then lays out pages with QuestPDF.
 * Hall assignments are collapsed to one per student before every lookup, and scope matching, form
 * cycling and number formatting are shared by every path. Each call reads AppState afresh, caches
 * nothing and writes exactly one file.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Globalization;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using StudentExamStudio.Models;
using QRCoder;

namespace StudentExamStudio.Services;

public static class OmrPdfBuilder
{
    /// <summary>
    /// Fixed set of form letters. Recipients without a valid packet form get one by cycling through
    /// this array by their sorted position, and the form bubble row draws exactly these four.
    /// </summary>
    private static readonly string[] FormVersions = ["A", "B", "C", "D"];

    /// <summary>
    /// One page's worth of data. Student is null for the placeholder page, and for packets whose
    /// student id matches no student; those are filtered out before printing.
    /// </summary>
    private sealed record SheetRecipient(
        Student? Student,
        string StudentNumber,
        string ExamCode,
        string FormVersion,
        string HallName)
    {
        /// <summary>
        /// Replaces blank fields so pages never print empty text. A blank number or exam code
        /// becomes "-", a blank form becomes "A", and a null hall name becomes empty. Student is
        /// left unchanged.
        /// </summary>
        public SheetRecipient WithDefaults()
        {
            return this with
            {
                StudentNumber = string.IsNullOrWhiteSpace(StudentNumber) ? "-" : StudentNumber,
                ExamCode = string.IsNullOrWhiteSpace(ExamCode) ? "-" : ExamCode,
                FormVersion = string.IsNullOrWhiteSpace(FormVersion) ? "A" : FormVersion,
                HallName = HallName ?? string.Empty
            };
        }
    }

    /// <summary>
    /// A hall id paired with its display name. The name orders the per-hall files and appears in
    /// each file's header and file name.
    /// </summary>
    private sealed record HallGenerationGroup(string HallId, string HallName);

    /// <summary>
    /// Whole-exam sheet: there is no hall filter and the header has no hall line. Returns the full
    /// path of the written file.
    /// </summary>
    public static string Generate(Exam exam, AppState state, string outputDirectory)
    {
        return GenerateInternal(exam, state, outputDirectory, null, null);
    }

    /// <summary>
    /// Writes one file per hall that has at least one in-scope student, and returns the paths in
    /// hall-name order.
    /// </summary>
    public static IReadOnlyList<string> GenerateByHall(Exam exam, AppState state, string outputDirectory)
    {
        var groups = ResolveHallGroups(exam, state);
        // No hall was found for anyone, so a single whole-exam file is written and the result
        // holds exactly one path.
        if (groups.Count == 0)
        {
            return [Generate(exam, state, outputDirectory)];
        }

        return groups
            .Select(group => GenerateInternal(exam, state, outputDirectory, group.HallId, group.HallName))
            .ToList();
    }

    /// <summary>
    /// hallId selects the recipients. hallName is used only for the header, the file name and the
    /// placeholder page.
    /// </summary>
    public static string GenerateForHall(Exam exam, AppState state, string outputDirectory, string hallId, string hallName)
    {
        return GenerateInternal(exam, state, outputDirectory, hallId, hallName);
    }

    /// <summary>
    /// Shared generator. A null or blank hallId means the whole exam; otherwise only recipients
    /// whose packet or assignment points at that hall are printed.
    /// </summary>
    private static string GenerateInternal(Exam exam, AppState state, string outputDirectory, string? hallId, string? hallName)
    {
        var subject = state.Subjects.FirstOrDefault(x => x.Id == exam.SubjectId);
        var recipients = string.IsNullOrWhiteSpace(hallId)
            ? ResolveRecipients(exam, state)
            : ResolveRecipientsForHall(exam, state, hallId);
        // With nobody to print, one blank sheet is still produced so the file always has a page:
        // number "000000", form A and no student name.
        if (recipients.Count == 0)
        {
            recipients =
            [
                new SheetRecipient(null, "000000", string.Empty, "A", hallName ?? string.Empty)
            ];
        }

        // The first real student's department and college are the last resort for the header when
        // neither the exam nor its subject names one.
        var firstStudent = recipients.Select(x => x.Student).FirstOrDefault(x => x is not null);
        // Precedence is exam, then subject, then first student. If all are blank FirstNotEmpty
        // yields an empty string, so no department is found and the header shows "-".
        var departmentId = FirstNotEmpty(exam.DepartmentId, subject?.DepartmentId, firstStudent?.DepartmentId);
        var department = state.Departments.FirstOrDefault(x => x.Id == departmentId);
        var collegeId = FirstNotEmpty(exam.CollegeId, department?.CollegeId, firstStudent?.CollegeId);
        var college = state.Colleges.FirstOrDefault(x => x.Id == collegeId);
        // Creates the folder when missing; an existing folder is left as it is.
        Directory.CreateDirectory(outputDirectory);

        var hallSuffix = string.IsNullOrWhiteSpace(hallName) ? string.Empty : $"_{SafeFileName(hallName)}";
        // Example: title "Physics 1/2" and hall "Hall B" give "OMR_Physics_1_2_Hall_B_" followed
        // by the exam's date and time as yyyyMMdd_HHmmss and ".pdf".
        var fileName = $"OMR_{SafeFileName(exam.Title)}{hallSuffix}_{exam.ExamDate:yyyyMMdd_HHmmss}.pdf";
        var fullPath = Path.Combine(outputDirectory, fileName);

        Document.Create(document =>
        {
            // One page per recipient, in the order the resolver returned them: student number,
            // then exam code.
            foreach (var recipient in recipients)
            {
                document.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    page.Margin(9, Unit.Millimetre);
                    page.DefaultTextStyle(x => x.FontFamily("Arial").FontSize(9));

                    // The watermark sits in the background layer, so the content panels draw over
                    // it.
                    page.Background().Element(container => BuildPageBackground(container, state));

                    page.Content().Column(column =>
                    {
                        column.Spacing(5);
                        // Header, top section and answer grid stack 5 points apart. Only the top
                        // section changes from page to page.
                        column.Item().Element(container => BuildHeader(container, exam, state, college, department, hallName));
                        column.Item().Element(container => BuildTopSection(container, exam, state, subject, department, recipient, college));
                        column.Item().Element(container => BuildAnswerSection(container, exam));
                    });

                    // The footer holds only an empty row, so nothing is printed below the content.
                    page.Footer().PaddingTop(2).Row(row =>
                    {
                        row.RelativeItem();
                    });
                });
            }
        }).GeneratePdf(fullPath);

        return fullPath;
    }

    /// <summary>
    /// Three-column header. The left column holds date, duration and an optional hall line, the
    /// logo sits in a fixed 64-point middle column, and university, college and department names
    /// are on the right. A missing college or department prints "-".
    /// </summary>
    private static void BuildHeader(IContainer container, Exam exam, AppState state, College? college, Department? department, string? hallName = null)
    {
        container.Row(row =>
        {
            row.RelativeItem(1).AlignMiddle().Column(col =>
            {
                col.Spacing(2);
                col.Item().Text($"Date: {exam.ExamDate:yyyy/MM/dd}").FontSize(10).FontColor(Colors.Black);
                col.Item().Text($"Duration: {exam.DurationMinutes} minutes").FontSize(10).FontColor(Colors.Black);
                if (!string.IsNullOrWhiteSpace(hallName))
                {
                    col.Item().Text("Hall: " + hallName).FontSize(9).Bold().FontColor(Colors.Black);
                }
            });

            row.ConstantItem(64).AlignMiddle().AlignCenter().Element(center =>
            {
                // The logo is drawn only when the configured path exists on disk. Otherwise the
                // middle column stays empty but keeps its width, so the side columns don't move.
                if (File.Exists(state.Settings.UniversityLogoPath))
                {
                    center.Width(58)
                          .Height(52)
                          .Image(state.Settings.UniversityLogoPath)
                          .FitArea();
                }
            });

            row.RelativeItem(1).AlignMiddle().AlignRight().Column(col =>
            {
                var universityName = string.IsNullOrWhiteSpace(state.Settings.UniversityName) ? "University" : state.Settings.UniversityName;
                col.Spacing(2);
                col.Item().AlignRight().Text(universityName).FontSize(12).Bold().FontColor(Colors.Black);
                col.Item().AlignRight().Text(college?.Name ?? "-").FontSize(10).FontColor(Colors.Black);
                col.Item().AlignRight().Text(department?.Name ?? "-").FontSize(10).FontColor(Colors.Black);
            });
        });
    }

    /// <summary>
    /// Places the three panels side by side with 3-point gaps. The student-number panel gets a
    /// relative width of 1.05 against 1 for the other two.
    /// </summary>
    private static void BuildTopSection(IContainer container, Exam exam, AppState state, Subject? subject, Department? department, SheetRecipient recipient, College? college)
    {
        var sectionName = BuildSectionName(state, subject, department);

        container.Row(row =>
        {
            row.RelativeItem(1).Element(left => BuildExamInfoPanel(left, exam, state, subject, recipient));
            row.ConstantItem(3);
            row.RelativeItem(1).Element(middle => BuildStudentInfoPanel(middle, exam, recipient, sectionName));
            row.ConstantItem(3);
            row.RelativeItem(1.05f).Element(right => BuildStudentNumberPanel(right, recipient.StudentNumber));
        });
    }

    private static void BuildExamInfoPanel(IContainer container, Exam exam, AppState state, Subject? subject, SheetRecipient recipient)
    {
        // Stage precedence is exam, then subject, then the recipient's student record. On the
        // placeholder page only the first two apply.
        var stageId = FirstNotEmpty(exam.StageId, subject?.StageId, recipient.Student?.StageId);
        var stage = state.Stages.FirstOrDefault(x => x.Id == stageId);
        // Study type comes only from the student record, so the placeholder page shows "-".
        var studyType = string.IsNullOrWhiteSpace(recipient.Student?.StudyType) ? "-" : recipient.Student!.StudyType;

        container.Border(1).BorderColor(Colors.Grey.Lighten2).Padding(6).Column(col =>
        {
            col.Spacing(4);
            col.Item().Text("Exam Information").FontSize(11).Bold().FontColor(Colors.Blue.Darken3);

            col.Item().Column(left =>
            {
                left.Spacing(4);
                left.Item().Element(cell => BuildInfoBox(cell, "Subject", subject?.Name ?? "-"));
                left.Item().Element(cell => BuildInfoBox(cell, "Teacher", exam.TeacherName));
                left.Item().Element(cell => BuildInfoBox(cell, "Term / Type", $"{exam.Term} / {exam.Side}"));
                left.Item().Element(cell => BuildInfoBox(cell, "Stage", stage?.Name ?? "-"));
                left.Item().Element(cell => BuildInfoBox(cell, "Study", studyType));
            });
        });
    }

    /// <summary>
    /// Student panel: full name, the digit-only student number, the form bubbles and an 82-point QR
    /// code.
    /// </summary>
    private static void BuildStudentInfoPanel(IContainer container, Exam exam, SheetRecipient recipient, string sectionName)
    {
        container.Border(1).BorderColor(Colors.Grey.Lighten2).Padding(6).Column(col =>
        {
            col.Spacing(4);
            col.Item().Text("Student Information").FontSize(11).Bold().FontColor(Colors.Blue.Darken3);

            col.Item().Column(left =>
            {
                left.Spacing(4);
                left.Item().Element(cell => BuildInfoBox(cell, "Student name", recipient.Student?.FullName ?? "-"));
                // Shows the recipient's full digit string, which can be longer than the six digits
                // filled in the grid.
                left.Item().Element(cell => BuildInfoBox(cell, "Student no.", recipient.StudentNumber));
                left.Item().Element(cell => BuildFormBubbleBox(cell, recipient.FormVersion));
                left.Item().Element(cell => BuildExamQrPanel(cell, exam, recipient, 82));
            });
        });
    }

    /// <summary>
    /// Renders the QR PNG scaled into a size-by-size white box. Without a recipient the payload
    /// holds only the marker and the exam id.
    /// </summary>
    private static void BuildExamQrPanel(IContainer container, Exam exam, SheetRecipient? recipient = null, int size = 64)
    {
        var qr = BuildQrCodeBytes(BuildQrPayload(exam, recipient));
        container.Width(size).Height(size).Background(Colors.White).AlignCenter().AlignMiddle().Image(qr);
    }

    /// <summary>
    /// Six columns by ten rows of digit bubbles. In each column the bubble for that position's
    /// digit is filled, so exactly one bubble per column is dark. Example: "ST-12345" becomes
    /// "012345", filling 0 in column 1, 1 in column 2 and so on.
    /// </summary>
    private static void BuildStudentNumberPanel(IContainer container, string studentNumber)
    {
        var digits = NormalizeStudentNumber(studentNumber);

        container.Layers(layers =>
        {
            layers
                .PrimaryLayer()
                .Border(1)
                .BorderColor(Colors.Grey.Lighten2)
                .Padding(5)
                .Column(col =>
                {
                    col.Spacing(1.5f);
                    col.Item().AlignCenter().Text("Fill the student ID number").FontSize(8.5f).Bold().FontColor(Colors.Grey.Darken4);
                    col.Item().Row(header =>
                    {
                        header.Spacing(0.5f);
                        // Header numbers 1 to 6 match the six characters NormalizeStudentNumber
                        // always returns.
                        for (var column = 1; column <= 6; column++)
                        {
                            header.RelativeItem(1).AlignCenter().Text(column.ToString(CultureInfo.InvariantCulture)).FontSize(7).Bold();
                        }
                    });

                    // Rows run 0 to 9 from top to bottom, and each row holds one bubble per column
                    // of digits.
                    for (var digit = 0; digit <= 9; digit++)
                    {
                        var digitText = digit.ToString(CultureInfo.InvariantCulture);
                        col.Item().Row(row =>
                        {
                            row.Spacing(0.5f);
                            foreach (var columnDigit in digits)
                            {
                                row.RelativeItem(1).Element(cell =>
                                    BuildDigitBubble(cell, digitText, digitText == columnDigit.ToString(CultureInfo.InvariantCulture)));
                            }
                        });
                    }
                });

            // The corner marks are separate layers above the bordered panel, so they sit on its
            // outer corners.
            AddPanelCalibrationMarks(layers);
        });
    }

    /// <summary>
    /// Answer grid: questions spread over four columns left to right, numbered continuously, each
    /// with bubbles A to E.
    /// </summary>
    private static void BuildAnswerSection(IContainer container, Exam exam)
    {
        // The count is at least 1, so the grid is never empty.
        var questionCount = GetQuestionCount(exam);
        var counts = SplitIntoFourColumns(questionCount);

        container.Layers(layers =>
        {
            layers
                .PrimaryLayer()
                .Border(1)
                .BorderColor(Colors.Grey.Lighten1)
                .Padding(10)
                .Column(col =>
                {
                    col.Spacing(4f);
                    col.Item().Text("Fill the correct answer for each question.").FontSize(10f).Bold().FontColor(Colors.Blue.Darken3);

                    col.Item().Row(row =>
                    {
                        row.Spacing(3f);
                        // start moves on by each column's count, so numbering continues across
                        // columns. Ten questions split 3,3,2,2 give columns 1–3, 4–6, 7–8 and
                        // 9–10.
                        var start = 1;
                        for (var index = 0; index < counts.Length; index++)
                        {
                            var count = counts[index];
                            // Zero-length columns occur with fewer than four questions and are
                            // skipped. With 2 questions only two columns are laid out, each half
                            // the width.
                            if (count <= 0) continue;
                            row.RelativeItem(1).Element(cell => BuildQuestionColumn(cell, start, count, questionCount));
                            start += count;
                        }
                    });
                });

            AddPanelCalibrationMarks(layers);
        });
    }

    /// <summary>
    /// Puts a black square at each of the four corners of the layered container. Both the
    /// student-number panel and the answer panel use it.
    /// </summary>
    private static void AddPanelCalibrationMarks(LayersDescriptor layers)
    {
        layers.Layer().AlignLeft().AlignTop().Element(BuildPanelCalibrationMark);
        layers.Layer().AlignRight().AlignTop().Element(BuildPanelCalibrationMark);
        layers.Layer().AlignLeft().AlignBottom().Element(BuildPanelCalibrationMark);
        layers.Layer().AlignRight().AlignBottom().Element(BuildPanelCalibrationMark);
    }

    /// <summary>
    /// Side length of each corner square, in points.
    /// </summary>
    private const float PanelCalibrationMarkSize = 4.5f;

    private static void BuildPanelCalibrationMark(IContainer container)
    {
        container
            .Width(PanelCalibrationMarkSize)
            .Height(PanelCalibrationMarkSize)
            .Background(Colors.Black);
    }

    /// <summary>
    /// Emits count consecutive rows starting at startNumber, and stops early if a number would pass
    /// totalQuestions.
    /// </summary>
    private static void BuildQuestionColumn(IContainer container, int startNumber, int count, int totalQuestions)
    {
        container.Column(col =>
        {
            col.Spacing(3f);

            for (var offset = 0; offset < count; offset++)
            {
                var questionNumber = startNumber + offset;
                if (questionNumber > totalQuestions) break;
                col.Item().Element(cell => BuildQuestionRow(cell, questionNumber));
            }
        });
    }

    /// <summary>
    /// One bordered row: the question number in a fixed 18-point cell, then five equal-width
    /// bubbles.
    /// </summary>
    private static void BuildQuestionRow(IContainer container, int questionNumber)
    {
        container.Border(1).BorderColor(Colors.Grey.Lighten2).PaddingHorizontal(3).PaddingVertical(2).Row(row =>
        {
            row.ConstantItem(18).AlignMiddle().Text($"{questionNumber}.").FontSize(8f).Bold();
            row.RelativeItem().Row(options =>
            {
                options.Spacing(1f);
                // Every question row offers the same five letters.
                string[] choices = ["A", "B", "C", "D", "E"];
                foreach (var choice in choices)
                {
                    options.RelativeItem(1).Element(cell => BuildAnswerBubble(cell, choice));
                }
            });
        });
    }

    /// <summary>
    /// Small labelled box. A blank value is printed as "-", so every box shows both lines.
    /// </summary>
    private static void BuildInfoBox(IContainer container, string label, string value)
    {
        container.Border(1).BorderColor(Colors.Grey.Lighten2).PaddingHorizontal(6).PaddingVertical(4).Column(col =>
        {
            col.Spacing(1);
            col.Item().Text(label).FontSize(7).FontColor(Colors.Grey.Darken2);
            col.Item().Text(string.IsNullOrWhiteSpace(value) ? "-" : value).FontSize(9.5f).FontColor(Colors.Grey.Darken4);
        });
    }

    /// <summary>
    /// Draws the four form letters and fills the one matching the recipient's form. The form is
    /// trimmed and upper-cased first, and a blank form counts as "A". A value outside A to D leaves
    /// all four unfilled.
    /// </summary>
    private static void BuildFormBubbleBox(IContainer container, string selectedForm)
    {
        var normalized = string.IsNullOrWhiteSpace(selectedForm) ? "A" : selectedForm.Trim().ToUpperInvariant();

        container.Border(1)
            .BorderColor(Colors.Grey.Lighten2)
            .PaddingHorizontal(5)
            .PaddingVertical(3)
            .Column(col =>
            {
                col.Spacing(1);
                col.Item().Text("Form").FontSize(7).FontColor(Colors.Grey.Darken2);
                col.Item().Row(row =>
                {
                    row.Spacing(2);
                    foreach (var form in FormVersions)
                    {
                        var isSelected = string.Equals(form, normalized, StringComparison.OrdinalIgnoreCase);
                        row.ConstantItem(16).Element(cell => BuildFormBubble(cell, form, isSelected));
                    }
                });
            });
    }

    /// <summary>
    /// A 14-point circle, since the corner radius is half the size. Selected bubbles are black with
    /// white text; others are white with black text.
    /// </summary>
    private static void BuildFormBubble(IContainer container, string form, bool selected)
    {
        container
            .Width(14)
            .Height(14)
            .AlignCenter()
            .Border(1)
            .BorderColor(selected ? Colors.Black : Colors.Grey.Darken2)
            .CornerRadius(7)
            .Background(selected ? Colors.Black : Colors.White)
            .AlignMiddle()
            .AlignCenter()
            .Text(form)
            .FontSize(7)
            .Bold()
            .FontColor(selected ? Colors.White : Colors.Black);
    }

    /// <summary>
    /// Answer bubbles are never filled; only the letter is printed inside a 16-point circle.
    /// </summary>
    private static void BuildAnswerBubble(IContainer container, string option)
    {
        container.Width(16).Height(16).AlignCenter().Border(1).BorderColor(Colors.Grey.Darken2).CornerRadius(8).Background(Colors.White)
            .AlignMiddle().AlignCenter().Text(option).FontSize(8).Bold();
    }

    /// <summary>
    /// The same 16-point circle as the answer bubbles, but filled black with white text when
    /// selected.
    /// </summary>
    private static void BuildDigitBubble(IContainer container, string digit, bool selected)
    {
        container.Width(16).Height(16).AlignCenter().Border(1).BorderColor(selected ? Colors.Black : Colors.Grey.Darken2).CornerRadius(8)
            .Background(selected ? Colors.Black : Colors.White).AlignMiddle().AlignCenter().Text(digit).FontSize(7).Bold()
            .FontColor(selected ? Colors.White : Colors.Black);
    }

    /// <summary>
    /// The watermark is rebuilt from the logo path for each page. When no logo file exists the
    /// layer is left empty.
    /// </summary>
    private static void BuildPageBackground(IContainer container, AppState state)
    {
        container.Layers(layers =>
        {
            layers
                .PrimaryLayer()
                .Element(watermark =>
                {
                    var watermarkBytes = BuildWatermarkImage(state.Settings.UniversityLogoPath);
                    if (watermarkBytes is null)
                        return;

                    // The image is fitted into a 165 by 245 mm box centred on the page, keeping
                    // its aspect ratio.
                    watermark
                        .AlignCenter()
                        .AlignMiddle()
                        .Width(165, Unit.Millimetre)
                        .Height(245, Unit.Millimetre)
                        .Image(watermarkBytes)
                        .FitArea();
                });
        });
    }

    /// <summary>
    /// Returns the logo as a faint PNG, or null when the file is missing. The ColorMatrix leaves
    /// red, green and blue unchanged and multiplies alpha by 0.055, so a fully opaque pixel ends up
    /// about 5.5% opaque. The result is drawn at original size onto a 32-bit ARGB bitmap.
    /// </summary>
    private static byte[]? BuildWatermarkImage(string logoPath)
    {
        if (!File.Exists(logoPath)) return null;

        // FileShare.ReadWrite lets the logo be read while another process still has it open for
        // writing.
        using var stream = new FileStream(logoPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var source = System.Drawing.Image.FromStream(stream);
        using var target = new Bitmap(source.Width, source.Height, PixelFormat.Format32bppArgb);
        using var graphics = Graphics.FromImage(target);
        using var attributes = new ImageAttributes();
        var colorMatrix = new ColorMatrix
        {
            Matrix00 = 1f,
            Matrix11 = 1f,
            Matrix22 = 1f,
            Matrix33 = 0.055f,
            Matrix44 = 1f
        };

        attributes.SetColorMatrix(colorMatrix, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);
        // Ensures the canvas starts fully transparent, so areas the logo leaves uncovered stay
        // invisible.
        graphics.Clear(System.Drawing.Color.Transparent);
        graphics.DrawImage(source, new Rectangle(0, 0, source.Width, source.Height), 0, 0, source.Width, source.Height, GraphicsUnit.Pixel, attributes);

        using var output = new MemoryStream();
        target.Save(output, System.Drawing.Imaging.ImageFormat.Png);
        return output.ToArray();
    }

    /// <summary>
    /// Splits total as evenly as possible into four counts, giving the extras to the leftmost
    /// columns. For example, 10 gives 3,3,2,2 and 3 gives 1,1,1,0.
    /// </summary>
    private static int[] SplitIntoFourColumns(int total)
    {
        var baseCount = total / 4;
        var remainder = total % 4;
        var counts = new int[4];
        for (var i = 0; i < counts.Length; i++)
        {
            counts[i] = baseCount + (i < remainder ? 1 : 0);
        }

        return counts;
    }

    /// <summary>
    /// Encodes the payload at error-correction level M and returns PNG bytes at 18 pixels per
    /// module. QuestPDF then scales the image to its box.
    /// </summary>
    private static byte[] BuildQrCodeBytes(string payload)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.M);
        var png = new PngByteQRCode(data);
        return png.GetGraphic(18);
    }

    /// <summary>
    /// Pipe-joined payload: a fixed leading marker, the exam id without hyphens, then the student
    /// number and form when there is a recipient. Example: id "ab-12", number "2045" and form "C"
    /// give "CM2|ab12|2045|C".
    /// </summary>
    private static string BuildQrPayload(Exam exam, SheetRecipient? recipient = null)
    {
        var values = new List<string>
        {
            "CM2",
            exam.Id.Replace("-", string.Empty, StringComparison.Ordinal)
        };

        if (recipient is not null)
        {
            values.Add(recipient.StudentNumber ?? string.Empty);
            values.Add(recipient.FormVersion ?? string.Empty);
        }

        return string.Join("|", values);
    }

    /// <summary>
    /// Resolves one hall's recipients. If any packet belongs to the hall, only packet-based
    /// recipients are returned; the student-based branch runs only when no packet matches.
    /// </summary>
    private static IReadOnlyList<SheetRecipient> ResolveRecipientsForHall(Exam exam, AppState state, string hallId)
    {
        // Keeps the first assignment per student id, compared case-insensitively. A student with
        // several assignments is treated as being in the first one listed.
        var assignments = state.HallAssignments
            .GroupBy(a => a.StudentId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var hallName = ResolveHallName(state, hallId);

        var packetRecipients = exam.Packets
            .Where(x => x is not null)
            .Where(x =>
            {
                assignments.TryGetValue(x.StudentId, out var assignment);
                // A packet's own hall id takes precedence over the student's assignment.
                var packetHallId = FirstNotEmpty(x.HallId, assignment?.HallId);
                return string.Equals(packetHallId, hallId, StringComparison.OrdinalIgnoreCase);
            })
            .OrderBy(x => GetStudentNumber(state, x.StudentId), StringComparer.OrdinalIgnoreCase)
            .ThenBy(x => x.ExamCode, StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (packetRecipients.Count > 0)
        {
            return packetRecipients
                .Select((packet, index) =>
                {
                    assignments.TryGetValue(packet.StudentId, out var packetAssignment);
                    return new SheetRecipient(
                        state.Students.FirstOrDefault(student => student.Id == packet.StudentId),
                        GetStudentNumber(state, packet.StudentId),
                        packet.ExamCode,
                        NormalizeFormVersion(packet.FormVersion, index),
                        FirstNotEmpty(packet.HallName, packetAssignment?.HallName, hallName));
                })
                .Where(x => x.Student is not null && MatchesExamScope(x.Student!, exam, state))
                .Select(x => x.WithDefaults())
                .ToList();
        }

        // With no packet in this hall, active in-scope students assigned here are used instead.
        // They get no exam code and cycle forms by sorted position.
        return state.Students
            .Where(student => string.Equals(student.Status, "Active", StringComparison.OrdinalIgnoreCase))
            .Where(student => MatchesExamScope(student, exam, state))
            .Where(student =>
            {
                assignments.TryGetValue(student.Id, out var assignment);
                return string.Equals(assignment?.HallId, hallId, StringComparison.OrdinalIgnoreCase);
            })
            .OrderBy(GetStudentNumber, StringComparer.OrdinalIgnoreCase)
            .Select((student, index) =>
            {
                assignments.TryGetValue(student.Id, out var assignment);
                return new SheetRecipient(
                    student,
                    GetStudentNumber(student),
                    string.Empty,
                    AssignFormVersion(index),
                    FirstNotEmpty(assignment?.HallName, hallName));
            })
            .Select(x => x.WithDefaults())
            .ToList();
    }

    /// <summary>
    /// Whole-exam recipients, tried in three steps. First packets whose student exists and is in
    /// scope, then active students in scope, then all students in scope whatever their status.
    /// </summary>
    private static IReadOnlyList<SheetRecipient> ResolveRecipients(Exam exam, AppState state)
    {
        var assignments = state.HallAssignments
            .GroupBy(a => a.StudentId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        var packetRecipients = exam.Packets
            .Where(x => x is not null)
            .OrderBy(x => GetStudentNumber(state, x.StudentId), StringComparer.OrdinalIgnoreCase)
            .ThenBy(x => x.ExamCode, StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (packetRecipients.Count > 0)
        {
            var recipientsFromPackets = packetRecipients
                .Select((packet, index) =>
                {
                    assignments.TryGetValue(packet.StudentId, out var packetAssignment);
                    return new SheetRecipient(
                        state.Students.FirstOrDefault(student => student.Id == packet.StudentId),
                        GetStudentNumber(state, packet.StudentId),
                        packet.ExamCode,
                        NormalizeFormVersion(packet.FormVersion, index),
                        FirstNotEmpty(packet.HallName, packetAssignment?.HallName, ResolveHallName(state, FirstNotEmpty(packet.HallId, packetAssignment?.HallId))));
                })
                .Where(x => x.Student is not null)
                .Where(x => MatchesExamScope(x.Student!, exam, state))
                .Select(x => x.WithDefaults())
                .ToList();

            // When every packet points at an unknown or out-of-scope student, resolution falls
            // through to the student lists below.
            if (recipientsFromPackets.Count > 0)
            {
                return recipientsFromPackets;
            }
        }

        // These recipients keep an empty exam code and cycle forms A to D by position in
        // student-number order. Students without an assignment get an empty hall name.
        var fallbackRecipients = state.Students
            .Where(student => string.Equals(student.Status, "Active", StringComparison.OrdinalIgnoreCase))
            .Where(student => MatchesExamScope(student, exam, state))
            .OrderBy(GetStudentNumber, StringComparer.OrdinalIgnoreCase)
            .Select((student, index) =>
            {
                assignments.TryGetValue(student.Id, out var hall);
                return new SheetRecipient(
                    student,
                    GetStudentNumber(student),
                    string.Empty,
                    AssignFormVersion(index),
                    FirstNotEmpty(hall?.HallName, ResolveHallName(state, hall?.HallId)));
            })
            .ToList();

        // Status is ignored only when no active student matches. Every in-scope student then still
        // gets a sheet.
        if (fallbackRecipients.Count <= 0)
        {
            return state.Students
                .Where(student => MatchesExamScope(student, exam, state))
                .OrderBy(GetStudentNumber, StringComparer.OrdinalIgnoreCase)
                .Select((student, index) =>
                {
                    assignments.TryGetValue(student.Id, out var hall);
                    return new SheetRecipient(
                        student,
                        GetStudentNumber(student),
                        string.Empty,
                        AssignFormVersion(index),
                        FirstNotEmpty(hall?.HallName, ResolveHallName(state, hall?.HallId)));
                })
                .ToList();
        }

        return fallbackRecipients;
    }

    /// <summary>
    /// Lists the distinct halls, by case-insensitive id, that in-scope students fall into. Packets
    /// are the source when the exam has any, otherwise active students. Students with no hall id
    /// add no group.
    /// </summary>
    private static IReadOnlyList<HallGenerationGroup> ResolveHallGroups(Exam exam, AppState state)
    {
        var assignments = state.HallAssignments
            .GroupBy(a => a.StudentId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var hallIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (exam.Packets.Count > 0)
        {
            foreach (var packet in exam.Packets)
            {
                var student = state.Students.FirstOrDefault(s => s.Id == packet.StudentId);
                if (student is null || !MatchesExamScope(student, exam, state)) continue;
                assignments.TryGetValue(packet.StudentId, out var assignment);
                var hallId = FirstNotEmpty(packet.HallId, assignment?.HallId);
                if (!string.IsNullOrWhiteSpace(hallId)) hallIds.Add(hallId);
            }
        }
        else
        {
            foreach (var student in state.Students.Where(s => string.Equals(s.Status, "Active", StringComparison.OrdinalIgnoreCase)))
            {
                if (!MatchesExamScope(student, exam, state)) continue;
                assignments.TryGetValue(student.Id, out var assignment);
                if (!string.IsNullOrWhiteSpace(assignment?.HallId)) hallIds.Add(assignment.HallId);
            }
        }

        // Groups are ordered by display name, so the per-hall files come back alphabetically.
        return hallIds
        .Select(id => new HallGenerationGroup(id, ResolveHallName(state, id)))
        .OrderBy(group => group.HallName, StringComparer.OrdinalIgnoreCase)
        .ToList();
    }

    /// <summary>
    /// Display name for a hall id: the hall record's name, else the first assignment naming that
    /// hall, else the id itself. A blank id gives an empty string.
    /// </summary>
    private static string ResolveHallName(AppState state, string? hallId)
    {
        if (string.IsNullOrWhiteSpace(hallId))
        {
            return string.Empty;
        }

        return FirstNotEmpty(
            state.Halls.FirstOrDefault(h => string.Equals(h.Id, hallId, StringComparison.OrdinalIgnoreCase))?.Name,
            state.HallAssignments.FirstOrDefault(a => string.Equals(a.HallId, hallId, StringComparison.OrdinalIgnoreCase))?.HallName,
            hallId);
    }

    /// <summary>
    /// A student is in scope when they match every college, department and stage the exam sets;
    /// blank exam fields match anyone, and comparisons ignore case. For repeater or second-round
    /// exams the student also needs a retake record of the matching type for the exam's subject.
    /// </summary>
    private static bool MatchesExamScope(Student student, Exam exam, AppState state)
    {
        if (!string.IsNullOrWhiteSpace(exam.CollegeId) &&
            !string.Equals(student.CollegeId, exam.CollegeId, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(exam.DepartmentId) &&
            !string.Equals(student.DepartmentId, exam.DepartmentId, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(exam.StageId) &&
            !string.Equals(student.StageId, exam.StageId, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var audience = NormalizeAudience(exam.Audience);
        if (audience == "All Active")
        {
            return true;
        }

        // "Repeaters" requires a retake of type "Repeater"; "Second Round" requires type "Second
        // Round".
        var requiredType = audience == "Repeaters" ? "Repeater" : "Second Round";
        return state.SubjectRetakes.Any(x =>
            string.Equals(x.SubjectId, exam.SubjectId, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(x.StudentId, student.Id, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(x.Type, requiredType, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Maps the audience to one of three values. "Deferred" and "Repeater" count as "Repeaters",
    /// and anything else, including null or blank, means all active students. Matching here is
    /// exact and case-sensitive.
    /// </summary>
    private static string NormalizeAudience(string value)
    {
        return value switch
        {
            "Second Round" => "Second Round",
            "Repeaters" or "Repeater" or "Deferred" => "Repeaters",
            _ => "All Active"
        };
    }

    /// <summary>
    /// Returns "department / stage", using the subject's stage. It returns "-" when there is no
    /// subject.
    /// </summary>
    private static string BuildSectionName(AppState state, Subject? subject, Department? department)
    {
        if (subject is null) return "-";
        var stageName = state.Stages.FirstOrDefault(x => x.Id == subject.StageId)?.Name ?? "-";
        return $"{department?.Name ?? "-"} / {stageName}";
    }

    private static College? ResolveCollege(AppState state, Department? department)
    {
        return department is null ? null : state.Colleges.FirstOrDefault(college => college.Id == department.CollegeId);
    }

    /// <summary>
    /// Returns the first argument that isn't null, empty or whitespace, or an empty string if none
    /// is. Callers list their sources in order of precedence.
    /// </summary>
    private static string FirstNotEmpty(params string?[] values)
    {
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
    }

    /// <summary>
    /// Uses the largest of the declared count, the number of question records and the highest
    /// question number, with a floor of 1. Example: declared 40, 38 records and highest number 42
    /// give 42; a declared 0 with no records gives 1.
    /// </summary>
    private static int GetQuestionCount(Exam exam)
    {
        var count = Math.Max(exam.QuestionCount, exam.Questions.Count);
        if (exam.Questions.Count > 0)
        {
            count = Math.Max(count, exam.Questions.Max(q => q.Number));
        }

        return count >= 1 ? count : 1;
    }

    private static string GetStudentNumber(Student student)
    {
        return GetStudentNumber(student.StudentNumber);
    }

    /// <summary>
    /// Looks the student up by exact id. An unknown id gives an empty string rather than "-", which
    /// sorts such packets ahead of the rest.
    /// </summary>
    private static string GetStudentNumber(AppState state, string studentId)
    {
        var student = state.Students.FirstOrDefault(x => x.Id == studentId);
        return student is null ? string.Empty : GetStudentNumber(student.StudentNumber);
    }

    /// <summary>
    /// Keeps only digits; a value without any becomes "-".
    /// </summary>
    private static string GetStudentNumber(string? raw)
    {
        var digits = ExtractDigits(raw);
        return string.IsNullOrWhiteSpace(digits) ? "-" : digits;
    }

    /// <summary>
    /// Fits the digits to exactly six characters for the grid. Longer numbers keep their last six
    /// ("12345678" gives "345678"), shorter ones are left-padded with zeros ("45" gives "000045"),
    /// and no digits give "000000".
    /// </summary>
    private static string NormalizeStudentNumber(string? raw)
    {
        var digits = ExtractDigits(raw);
        if (string.IsNullOrWhiteSpace(digits)) return "000000";
        return digits.Length > 6 ? digits[^6..] : digits.PadLeft(6, '0');
    }

    /// <summary>
    /// Cycles A, B, C, D by position; index 5 gives "B".
    /// </summary>
    private static string AssignFormVersion(int index)
    {
        return FormVersions[index % FormVersions.Length];
    }

    /// <summary>
    /// Keeps a packet's form when, after trimming and upper-casing, it is one of A to D (" b "
    /// becomes "B"). Otherwise the position-based form is used.
    /// </summary>
    private static string NormalizeFormVersion(string? value, int index)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return AssignFormVersion(index);
        }

        var normalized = value.Trim().ToUpperInvariant();
        return FormVersions.Contains(normalized) ? normalized : AssignFormVersion(index);
    }

    /// <summary>
    /// Keeps only the characters char.IsDigit accepts; null becomes an empty string.
    /// </summary>
    private static string ExtractDigits(string? value)
    {
        return new string((value ?? string.Empty).Where(char.IsDigit).ToArray());
    }

    /// <summary>
    /// Replaces characters the platform forbids in file names with '_', trims, then turns spaces
    /// into '_'. "Physics 1/2" becomes "Physics_1_2", and a blank value becomes "OMR".
    /// </summary>
    private static string SafeFileName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var cleaned = new string((value ?? string.Empty)
            .Select(ch => invalid.Contains(ch) ? '_' : ch)
            .ToArray())
            .Trim();
        return string.IsNullOrWhiteSpace(cleaned) ? "OMR" : cleaned.Replace(' ', '_');
    }
}
