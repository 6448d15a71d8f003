/*
 * Backs the rows and buttons of a grading screen, with notifying and plain view-model classes.
 * ScannedStudentRow holds one scanned sheet's counts and routes its setters through the base
 * class's SetProperty; its Answers collection holds one ScanAnswerRow per question. Each
 * ScanAnswerRow works out its status and badge brushes from the student's answer, the answer key
 * and two flags. ExamCorrectionRow and ResultRow turn stored counts and percentages into
 * completion, pass/fail and grade values. RelayCommand wraps delegates as an ICommand whose
 * enabled state WPF re-queries through CommandManager.
 */
using System.Windows.Media;
using System.Windows.Input;
using StudentExamStudio.Models;

namespace StudentExamStudio.ViewModels;

public sealed class ScannedStudentRow : ViewModelBase
{
    int _pageIndex, _correctCount, _wrongCount, _blankCount, _percentage;
    /// <summary>
    /// One static converter is shared by every row; each read of a brush property below parses its
    /// hex string again and returns a new brush.
    /// </summary>
    private static readonly BrushConverter BrushConverter = new();
    string _studentName = string.Empty;
    string _studentNumber = string.Empty;
    string _examTitle = string.Empty;
    Correction _correction;

    public int PageIndex { get => _pageIndex; set => SetProperty(ref _pageIndex, value); }
    public string StudentName { get => _studentName; set => SetProperty(ref _studentName, value); }
    public string StudentNumber { get => _studentNumber; set => SetProperty(ref _studentNumber, value); }
    public string ExamTitle { get => _examTitle; set => SetProperty(ref _examTitle, value); }
    public int CorrectCount { get => _correctCount; set => SetProperty(ref _correctCount, value); }
    public int WrongCount { get => _wrongCount; set => SetProperty(ref _wrongCount, value); }
    /// <summary>
    /// BadgeText and StatusText are computed from BlankCount, so this setter also raises a change
    /// for them; without that, a bound badge or status would keep showing the old value.
    /// </summary>
    public int BlankCount { get => _blankCount; set { SetProperty(ref _blankCount, value); OnPropertyChanged(nameof(BadgeText)); OnPropertyChanged(nameof(StatusText)); } }
    public int Percentage { get => _percentage; set => SetProperty(ref _percentage, value); }
    public Correction Correction { get => _correction; set => SetProperty(ref _correction, value); }
    public string BadgeText => BlankCount.ToString();
    /// <summary>
    /// Percentage bands: 80 and above takes the first brush, 50 to 79 the second, below 50 the
    /// third. For example, 65 fails the first test and passes the second. ScoreBackground and
    /// ScoreBorder repeat the same three bands.
    /// </summary>
    public System.Windows.Media.Brush ScoreForeground => Percentage >= 80 ? (System.Windows.Media.Brush)BrushConverter.ConvertFromString("#166534") : Percentage >= 50 ? (System.Windows.Media.Brush)BrushConverter.ConvertFromString("#B45309") : (System.Windows.Media.Brush)BrushConverter.ConvertFromString("#991B1B");
    public System.Windows.Media.Brush ScoreBackground => Percentage >= 80 ? (System.Windows.Media.Brush)BrushConverter.ConvertFromString("#ECFDF5") : Percentage >= 50 ? (System.Windows.Media.Brush)BrushConverter.ConvertFromString("#FFFBEB") : (System.Windows.Media.Brush)BrushConverter.ConvertFromString("#FEF2F2");
    public System.Windows.Media.Brush ScoreBorder => Percentage >= 80 ? (System.Windows.Media.Brush)BrushConverter.ConvertFromString("#86EFAC") : Percentage >= 50 ? (System.Windows.Media.Brush)BrushConverter.ConvertFromString("#FCD34D") : (System.Windows.Media.Brush)BrushConverter.ConvertFromString("#FCA5A5");
    public string StatusText => BlankCount > 0 ? "Review needed" : "Clean";
    public System.Collections.ObjectModel.ObservableCollection<ScanAnswerRow> Answers { get; set; } = new();
}

public sealed class ScanAnswerRow
{
    public int QuestionNumber { get; set; }
    /// <summary>
    /// "-" is the placeholder for no mark, so both answers start out as unanswered.
    /// </summary>
    public string CorrectAnswer { get; set; } = "-";
    public string StudentAnswer { get; set; } = "-";
    public bool IsSkipped { get; set; }
    public bool IsDoubleMark { get; set; }
    /// <summary>
    /// An answer is blank only while it is still "-" and neither flag is set, so a skipped or
    /// double-marked question never counts as blank.
    /// </summary>
    public bool IsBlank => StudentAnswer == "-" && !IsSkipped && !IsDoubleMark;
    public bool IsUnclear => IsBlank;
    /// <summary>
    /// A correct answer needs a real mark and a case-insensitive match with the key, so "b" against
    /// "B" counts. A skipped or double-marked answer is never correct, even if its text matches.
    /// </summary>
    public bool IsCorrect => !IsBlank && !IsSkipped && !IsDoubleMark && string.Equals(StudentAnswer, CorrectAnswer, StringComparison.OrdinalIgnoreCase);
    public string DisplayAnswer => IsSkipped ? "Skipped" : IsDoubleMark ? "Double" : IsBlank ? "Blank" : StudentAnswer;
    /// <summary>
    /// Precedence is skipped, then double mark, then blank, then correct or wrong. DisplayAnswer
    /// shows the student's letter in the last case, while ResultText gives the verdict.
    /// </summary>
    public string ResultText => IsSkipped ? "Skipped" : IsDoubleMark ? "Double" : IsBlank ? "Blank" : IsCorrect ? "Correct" : "Wrong";
    static readonly System.Windows.Media.BrushConverter BrushConverter = new();
    /// <summary>
    /// Brushes follow a coarser order: double mark first, then skipped and blank sharing one
    /// palette, then correct, else wrong. Background and border repeat this order.
    /// </summary>
    public System.Windows.Media.Brush ResultForeground => (System.Windows.Media.Brush)BrushConverter.ConvertFromString(IsDoubleMark ? "#6B21A8" : IsSkipped || IsBlank ? "#92400E" : IsCorrect ? "#16A34A" : "#DC2626");
    public System.Windows.Media.Brush ResultBackground => (System.Windows.Media.Brush)BrushConverter.ConvertFromString(IsDoubleMark ? "#F5F3FF" : IsSkipped || IsBlank ? "#FEF3C7" : IsCorrect ? "#ECFDF5" : "#FEF2F2");
    public System.Windows.Media.Brush ResultBorder => (System.Windows.Media.Brush)BrushConverter.ConvertFromString(IsDoubleMark ? "#C084FC" : IsSkipped || IsBlank ? "#F59E0B" : IsCorrect ? "#86EFAC" : "#FCA5A5");
}

public sealed class ExamCorrectionRow
{
    public Exam Exam { get; set; } = new();
    public int CorrectedCount { get; set; }
    public int PendingCount { get; set; }
    public int TotalCount { get; set; }
    /// <summary>
    /// Rounds to the nearest whole percent and returns 0 when TotalCount is 0 instead of dividing
    /// by zero. For example, 2 of 3 gives 66.67, which becomes 67. Math.Round rounds midpoints to
    /// even by default, so 1 of 8 (12.5) gives 12.
    /// </summary>
    public int CompletionPercent => TotalCount > 0 ? (int)Math.Round(CorrectedCount * 100d / TotalCount) : 0;
}

/// <summary>
/// Adapts plain delegates to ICommand so buttons can bind to view-model actions without a class per
/// command.
/// </summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Func<object?, bool>? _canExecute;

    public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    /// <summary>
    /// Wraps the parameterless actions in lambdas that ignore the command parameter. A null
    /// canExecute stays null, so CanExecute still falls back to true.
    /// </summary>
    public RelayCommand(Action execute, Func<bool>? canExecute = null)
        : this(_ => execute(), canExecute is null ? null : _ => canExecute())
    {
    }

    /// <summary>
    /// Handlers are forwarded to CommandManager.RequerySuggested, so WPF re-evaluates CanExecute by
    /// itself after input and focus changes.
    /// </summary>
    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    /// <summary>
    /// With no predicate the command is always enabled.
    /// </summary>
    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;
    public void Execute(object? parameter) => _execute(parameter);
    /// <summary>
    /// Asks WPF to re-query every command. This is for state changes that happen without user
    /// input, which would otherwise leave buttons stale.
    /// </summary>
    public void RaiseCanExecuteChanged() => CommandManager.InvalidateRequerySuggested();
}

public sealed class ResultRow
{
    public string ExamId { get; set; } = string.Empty;
    public string StudentId { get; set; } = string.Empty;
    public string StudentName { get; set; } = string.Empty;
    public string StudentNumber { get; set; } = string.Empty;
    public string ExamTitle { get; set; } = string.Empty;
    public int Correct { get; set; }
    public int Wrong { get; set; }
    public int Blank { get; set; }
    public int Total { get; set; }
    public int Percentage { get; set; }
    public string Status => Percentage >= 50 ? "Passed" : "Failed";
    /// <summary>
    /// Grades step down by ten from 90. For example, 74 fails 90 and 80 but meets 70, giving C.
    /// Anything below 50 is F, the same cut-off at which Status reports Failed.
    /// </summary>
    public string Grade => Percentage >= 90 ? "A" : Percentage >= 80 ? "B" : Percentage >= 70 ? "C" : Percentage >= 60 ? "D" : Percentage >= 50 ? "E" : "F";
    public DateTime UpdatedAt { get; set; }
    public System.Windows.Media.Brush ScoreForeground => Percentage >= 80 ? System.Windows.Media.Brushes.White : Percentage >= 50 ? System.Windows.Media.Brushes.White : System.Windows.Media.Brushes.White;
    /// <summary>
    /// Same three bands as the scanned-row badge: 80 and above, 50 to 79, below 50. Each read
    /// builds a fresh converter and brush.
    /// </summary>
    public System.Windows.Media.Brush ScoreBackground => Percentage >= 80 ? (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#16A34A") : Percentage >= 50 ? (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#F59E0B") : (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#DC2626");
    public System.Windows.Media.Brush ScoreBorder => Percentage >= 80 ? (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#16A34A") : Percentage >= 50 ? (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#F59E0B") : (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#DC2626");
    public string ScoreHint => Percentage >= 50 ? "Passed" : "Failed";
    /// <summary>
    /// The grade badge uses those bands as well, so grades A and B share one brush set and C, D and
    /// E share another.
    /// </summary>
    public System.Windows.Media.Brush GradeForeground => Percentage >= 80 ? (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#166534") : Percentage >= 50 ? (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#B45309") : (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#991B1B");
    public System.Windows.Media.Brush GradeBackground => Percentage >= 80 ? (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#ECFDF5") : Percentage >= 50 ? (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#FFFBEB") : (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#FEF2F2");
    public System.Windows.Media.Brush GradeBorder => Percentage >= 80 ? (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#86EFAC") : Percentage >= 50 ? (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#FCD34D") : (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#FCA5A5");
}
