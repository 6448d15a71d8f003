/*
 * Backs the review page: the reviewer picks an exam, then one of its graded students, and sees one
 * row per question built from the stored correction's scan details, with the answer key of the
 * sheet's form. Changing a row's detected answer writes it into the correction's answers, counts
 * the correction again against the form's key and saves the state. The scanner's flags
 * (ambiguous, skipped, double mark) stay on a row only while its answer is still the one the
 * scanner read.
 */
using System.Collections.ObjectModel;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using StudentExamStudio.Models;
using StudentExamStudio.Services;

namespace StudentExamStudio.ViewModels;

/// <summary>ViewModel for the OMR review screen.</summary>
public sealed class OmrReviewViewModel : ViewModelBase
{
    private readonly MainViewModel _main;
    private ObservableCollection<Exam> _exams = new();
    private Exam? _selectedExam;
    private ObservableCollection<ScannedStudentRow> _students = new();
    private ScannedStudentRow? _selectedStudent;
    private ObservableCollection<ReviewAnswerRow> _answers = new();

    public OmrReviewViewModel(MainViewModel main)
    {
        _main = main;
    }

    public ObservableCollection<Exam> Exams
    {
        get => _exams;
        set => SetProperty(ref _exams, value);
    }

    public Exam? SelectedExam
    {
        get => _selectedExam;
        set
        {
            if (SetProperty(ref _selectedExam, value)) LoadStudents();
        }
    }

    /// <summary>
    /// One row per stored correction of the selected exam; its counts follow the reviewer's changes.
    /// </summary>
    public ObservableCollection<ScannedStudentRow> Students
    {
        get => _students;
        set => SetProperty(ref _students, value);
    }

    public ScannedStudentRow? SelectedStudent
    {
        get => _selectedStudent;
        set
        {
            if (SetProperty(ref _selectedStudent, value)) LoadAnswers();
        }
    }

    public ObservableCollection<ReviewAnswerRow> Answers
    {
        get => _answers;
        set => SetProperty(ref _answers, value);
    }

    /// <summary>
    /// Rebuilds the exam list newest first and keeps the selected exam by Id. The field is written
    /// directly and the students reloaded explicitly, because the same exam object would make the
    /// setter return early while its corrections may have changed.
    /// </summary>
    public override void OnActivated()
    {
        var selectedId = SelectedExam?.Id;
        Exams = new ObservableCollection<Exam>(_main.State.Exams.OrderByDescending(e => e.ExamDate));
        _selectedExam = Exams.FirstOrDefault(x => x.Id == selectedId) ?? Exams.FirstOrDefault();
        OnPropertyChanged(nameof(SelectedExam));
        LoadStudents();
    }

    /// <summary>
    /// Lists the exam's corrections by student number and keeps the selected student where he is
    /// still listed, otherwise selects the first.
    /// </summary>
    private void LoadStudents()
    {
        var selectedStudentId = SelectedStudent?.Correction.StudentId;
        var exam = SelectedExam;
        Students = exam is null
            ? new ObservableCollection<ScannedStudentRow>()
            : new ObservableCollection<ScannedStudentRow>(_main.State.Corrections
                .Where(c => c.ExamId == exam.Id)
                .Select(c =>
                {
                    var student = _main.State.Students.FirstOrDefault(s => s.Id == c.StudentId);
                    return new ScannedStudentRow
                    {
                        StudentName = student?.FullName ?? "Unknown",
                        StudentNumber = student?.StudentNumber ?? "-",
                        ExamTitle = exam.Title,
                        CorrectCount = c.CorrectCount,
                        WrongCount = c.WrongCount,
                        BlankCount = c.BlankCount,
                        Percentage = c.Percentage,
                        Correction = c
                    };
                })
                .OrderBy(x => x.StudentNumber, StringComparer.OrdinalIgnoreCase));
        _selectedStudent = Students.FirstOrDefault(x => x.Correction.StudentId == selectedStudentId) ?? Students.FirstOrDefault();
        OnPropertyChanged(nameof(SelectedStudent));
        LoadAnswers();
    }

    /// <summary>
    /// Builds the rows before their AnswerChanged is attached, so filling them starts no regrading.
    /// A question's answer comes from the correction's answers, or from the scan when it has none.
    /// </summary>
    private void LoadAnswers()
    {
        var exam = SelectedExam;
        var correction = SelectedStudent?.Correction;
        if (exam is null || correction is null)
        {
            Answers = new ObservableCollection<ReviewAnswerRow>();
            return;
        }

        var key = ExamFormService.GetQuestions(exam, correction.FormVersion).ToDictionary(q => q.Number, q => q.CorrectOption);
        var answers = correction.Answers.ToDictionary(x => x.QuestionNumber, x => x.Answer);
        var rows = new List<ReviewAnswerRow>();
        foreach (var detail in correction.ScanDetails.OrderBy(x => x.QuestionNumber))
        {
            var row = new ReviewAnswerRow
            {
                QuestionNumber = detail.QuestionNumber,
                CorrectAnswer = key.TryGetValue(detail.QuestionNumber, out var correct) ? correct : "-",
                DetectedAnswer = answers.TryGetValue(detail.QuestionNumber, out var answer) && !string.IsNullOrWhiteSpace(answer) ? answer : "-",
                SecondChoice = string.IsNullOrWhiteSpace(detail.SecondChoice) ? "-" : detail.SecondChoice,
                GapText = float.IsFinite(detail.Gap) ? detail.Gap.ToString("0.0") : "-",
                DiagnosticText = $"{detail.DecisionReason} (confidence {detail.Confidence:P0}, fill {detail.FillRatio:P0})".TrimStart(),
                BubblePreview = LoadPreview(detail.BubblePreviewPng)
            };
            ApplyScanFlags(row, detail);
            row.AnswerChanged = changed => OnAnswerChanged(changed, detail);
            rows.Add(row);
        }

        Answers = new ObservableCollection<ReviewAnswerRow>(rows);
    }

    private void OnAnswerChanged(ReviewAnswerRow row, QuestionScanDetail detail)
    {
        var exam = SelectedExam;
        var studentRow = SelectedStudent;
        if (exam is null || studentRow is null) return;
        var correction = studentRow.Correction;

        var mark = correction.Answers.FirstOrDefault(x => x.QuestionNumber == row.QuestionNumber);
        if (mark is null) correction.Answers.Add(mark = new AnswerMark { QuestionNumber = row.QuestionNumber });
        mark.Answer = row.DetectedAnswer;
        ApplyScanFlags(row, detail);

        Regrade(exam, correction);
        studentRow.CorrectCount = correction.CorrectCount;
        studentRow.WrongCount = correction.WrongCount;
        studentRow.BlankCount = correction.BlankCount;
        studentRow.Percentage = correction.Percentage;
        _main.SaveState();
    }

    /// <summary>
    /// Grades the corrected answers against the form's key exactly as the scanner does.
    /// </summary>
    private static void Regrade(Exam exam, Correction correction)
    {
        (correction.CorrectCount, correction.WrongCount, correction.BlankCount, correction.Percentage) =
            OmrAutoScanService.Score(exam, correction.FormVersion, correction.Answers.ToDictionary(x => x.QuestionNumber, x => x.Answer));
    }

    /// <summary>
    /// The scan's flags describe the scanner's reading, so a row whose answer the reviewer changed
    /// drops them; the flags come from DecisionReason as on the corrections page.
    /// </summary>
    private static void ApplyScanFlags(ReviewAnswerRow row, QuestionScanDetail detail)
    {
        var asScanned = string.Equals(row.DetectedAnswer, detail.DetectedAnswer, StringComparison.OrdinalIgnoreCase);
        row.IsAmbiguous = asScanned && detail.IsAmbiguous;
        row.IsSkipped = asScanned && detail.DecisionReason.Contains("Leave blank option", StringComparison.OrdinalIgnoreCase);
        row.IsDoubleMark = asScanned && detail.DecisionReason.Contains("Multiple bubbles", StringComparison.OrdinalIgnoreCase);
    }

    private static ImageSource? LoadPreview(byte[]? png)
    {
        if (png is null || png.Length == 0) return null;
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = new MemoryStream(png);
        image.EndInit();
        image.Freeze();
        return image;
    }
}
