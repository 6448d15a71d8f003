/*
 * Drives the exam management screen. It keeps a filtered, newest-first list of the exams held in
 * the shared state of the main view model, plus a drawer form whose F-prefixed fields are copied
 * into an Exam on save. A question editor's FQ-prefixed fields mirror the selected question. Every
 * saved change (an exam, or an added, imported, edited or removed question) goes through
 * _main.SaveState and then PublishToCFlow, which starts a cancellable background publish in which
 * only the newest run may update progress and status. New exams get one packet per matching active
 * student, with forms A to D dealt in turn. OnActivated rebuilds the lists and counters, and
 * SaveExam and DeleteSelected call it after changing state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using StudentExamStudio.Models;
using StudentExamStudio.Services;

namespace StudentExamStudio.ViewModels;

public sealed class ExamsViewModel : ViewModelBase
{
    /// <summary>
    /// Bounds the form's question count, the stored QuestionCount, manual question adds and the
    /// number of questions kept from an Excel import.
    /// </summary>
    private const int MaxQuestionCount = 100;
    
    /// <summary>
    /// Source of the AppState, dialogs, status message and SaveState; every command reads and
    /// writes the exams through it.
    /// </summary>
    private readonly MainViewModel _main;
    /// <summary>
    /// Display copy only: ApplyFilter replaces it with a new collection built from state.Exams, so
    /// items added here would never reach the saved state.
    /// </summary>
    private ObservableCollection<Exam> _exams = new();
    private string _searchText = string.Empty;
    private Exam? _selectedExam;
    /// <summary>
    /// The F-prefixed fields back the exam drawer form; only MapForm copies them into an Exam, and
    /// ResetForm restores the same defaults they start with here.
    /// </summary>
    private Subject? _fSubject;
    private string _fTitle = string.Empty;
    private string _fTeacher = string.Empty;
    private DateTime _fDate = DateTime.Today;
    private string _fTerm = "First Term";
    private string _fSide = "Final";
    private string _fAudience = "All Active";
    private string _fQuestionForm = "A";
    /// <summary>
    /// Counted in _fDurationUnit, so 2 with "Hours" becomes 120 minutes when MapForm runs.
    /// </summary>
    private int _fDuration = 60;
    private int _fQuestionCount = 20;
    private string _fDurationUnit = "Minutes";
    private College? _fCollege;
    private Department? _fDepartment;
    private Stage? _fStage;
    /// <summary>
    /// Id of the exam loaded by StartEdit; ResetForm clears it, and SaveExam reads it only while
    /// IsEditing is true.
    /// </summary>
    private string _editingId = null!;
    private string _formTitle = "Create New Exam";
    private bool _isEditing;
    private bool _isDrawerOpen;
    private ObservableCollection<College> _colleges = new();
    private ObservableCollection<Department> _departments = new();
    private ObservableCollection<Stage> _stages = new();
    private ObservableCollection<Subject> _subjects = new();
    private ObservableCollection<ExamQuestion> _questions = new();
    private ExamQuestion? _selectedQuestion;
    private string _outputDir = string.Empty;
    /// <summary>
    /// The FQ-prefixed fields are an editing copy of the selected question: LoadQuestionEditor
    /// fills them, and only SaveQuestion writes them back, so unsaved edits leave the question
    /// unchanged.
    /// </summary>
    private string _fqText = string.Empty;
    private string _fqOptionA = string.Empty;
    private string _fqOptionB = string.Empty;
    private string _fqOptionC = string.Empty;
    private string _fqOptionD = string.Empty;
    private string _fqOptionE = string.Empty;
    private string _fqCorrectOption = "A";
    private int _selectedExamTabIndex;
    private bool _isQuestionDrawerOpen;
    /// <summary>
    /// A new source is made for each publish run, and its token marks the current run;
    /// IsCurrentPublication compares against it so that superseded runs stop touching the UI.
    /// </summary>
    private CancellationTokenSource? _publishCts;
    private bool _isPublishing;
    private int _publishProgress;
    private string _publishStage = string.Empty;

    public List<string> TermOptions { get; } = ["First Term", "Second Term", "Summer Term"];
    public List<string> SideOptions { get; } = ["Final", "Midterm", "Daily", "Practical"];
    public List<string> AudienceOptions { get; } = ["All Active", "Second Round", "Repeaters"];
    /// <summary>
    /// MapForm also uses this list to check FQuestionForm, and any value not in it is stored as
    /// "A".
    /// </summary>
    public List<string> QuestionFormOptions { get; } = ["A", "B", "C", "D"];
    public List<string> DurationUnitOptions { get; } = ["Minutes", "Hours"];
    public List<string> AnswerOptions { get; } = ["A", "B", "C", "D"];

    public ObservableCollection<Exam> Exams { get => _exams; set => SetProperty(ref _exams, value); }
    public ObservableCollection<College> Colleges { get => _colleges; set => SetProperty(ref _colleges, value); }
    public ObservableCollection<Department> Departments { get => _departments; set => SetProperty(ref _departments, value); }
    public ObservableCollection<Stage> Stages { get => _stages; set => SetProperty(ref _stages, value); }
    public ObservableCollection<Subject> Subjects { get => _subjects; set => SetProperty(ref _subjects, value); }
    public ObservableCollection<ExamQuestion> Questions { get => _questions; set => SetProperty(ref _questions, value); }
    public Exam? SelectedExam
    {
        get => _selectedExam;
        set
        {
            // The early return stops a reselection of the same exam from reloading the questions
            // and throwing away the selected question.
            if (EqualityComparer<Exam?>.Default.Equals(_selectedExam, value)) return;
            SetProperty(ref _selectedExam, value);
            OnPropertyChanged(nameof(HasSelection));
            // Many command predicates read HasSelection, so they are asked again whenever the
            // selected exam changes.
            CommandManager.InvalidateRequerySuggested();
            LoadSelectedExamQuestions();
        }
    }
    public ExamQuestion? SelectedQuestion
    {
        get => _selectedQuestion;
        set
        {
            // SetSelectedQuestion returns false when the value is unchanged. Reselecting the
            // current question therefore neither reloads the editor nor reopens the drawer, and
            // setting null never closes the drawer, so callers close it themselves.
            if (SetSelectedQuestion(value))
            {
                OnPropertyChanged(nameof(HasQuestionSelection));
                if (value is not null)
                {
                    IsQuestionDrawerOpen = true;
                }
            }
        }
    }
    // Case-insensitive text filter over title, teacher, department and stage.
    public string SearchText
    {
        get => _searchText;
        // Every change, including each keystroke, rebuilds Exams through ApplyFilter.
        set { SetProperty(ref _searchText, value); ApplyFilter(); }
    }
    public bool HasSelection => SelectedExam is not null;
    public bool HasQuestionSelection => SelectedQuestion is not null;
    /// <summary>
    /// Falls back to 0 when no question is selected.
    /// </summary>
    public int SelectedQuestionNumber => SelectedQuestion?.Number ?? 0;
    public int SelectedExamTabIndex { get => _selectedExamTabIndex; set => SetProperty(ref _selectedExamTabIndex, value); }
    public bool IsQuestionDrawerOpen
    {
        get => _isQuestionDrawerOpen;
        set => SetProperty(ref _isQuestionDrawerOpen, value);
    }
    /// <summary>
    /// Not raised automatically; code that replaces Questions raises this name itself.
    /// </summary>
    public int CurrentQuestionCount => Questions.Count;
    public string CurrentExamTitle => SelectedExam?.Title ?? "No exam selected";
    public string QuestionSaveButtonText => HasQuestionSelection ? "Save Question" : "Add Question";
    public string FQText { get => _fqText; set => SetProperty(ref _fqText, value); }
    public string FQOptionA { get => _fqOptionA; set => SetProperty(ref _fqOptionA, value); }
    public string FQOptionB { get => _fqOptionB; set => SetProperty(ref _fqOptionB, value); }
    public string FQOptionC { get => _fqOptionC; set => SetProperty(ref _fqOptionC, value); }
    public string FQOptionD { get => _fqOptionD; set => SetProperty(ref _fqOptionD, value); }
    public string FQOptionE { get => _fqOptionE; set => SetProperty(ref _fqOptionE, value); }
    public string FQCorrectOption { get => _fqCorrectOption; set => SetProperty(ref _fqCorrectOption, value); }
    /// <summary>
    /// SaveCmd's CanSave needs a non-blank title, so the commands are asked again on every title
    /// change.
    /// </summary>
    public string FTitle { get => _fTitle; set { SetProperty(ref _fTitle, value); CommandManager.InvalidateRequerySuggested(); } }
    public string FTeacher { get => _fTeacher; set => SetProperty(ref _fTeacher, value); }
    public DateTime FDate { get => _fDate; set => SetProperty(ref _fDate, value); }
    public string FTerm { get => _fTerm; set => SetProperty(ref _fTerm, value); }
    public string FSide { get => _fSide; set => SetProperty(ref _fSide, value); }
    public string FAudience { get => _fAudience; set => SetProperty(ref _fAudience, value); }
    public string FQuestionForm { get => _fQuestionForm; set => SetProperty(ref _fQuestionForm, value); }
    public int FDuration { get => _fDuration; set => SetProperty(ref _fDuration, value); }
    public string FDurationUnit { get => _fDurationUnit; set => SetProperty(ref _fDurationUnit, value); }
    /// <summary>
    /// Out-of-range input is clamped before it is stored: 0 becomes 1 and 250 becomes 100.
    /// </summary>
    public int FQuestionCount { get => _fQuestionCount; set => SetProperty(ref _fQuestionCount, Math.Clamp(value, 1, MaxQuestionCount)); }
    public Subject? FSubject { get => _fSubject; set => SetProperty(ref _fSubject, value); }
    /// <summary>
    /// A college change rebuilds Departments and Stages. If the current department is not in the
    /// new list, RefreshAcademicLists sets FDepartment to the first department by name, or null if
    /// there is none. That setter then runs RefreshAcademicLists again, so Stages follows the new
    /// department.
    /// </summary>
    public College? FCollege
    {
        get => _fCollege;
        set
        {
            if (EqualityComparer<College?>.Default.Equals(_fCollege, value)) return;
            _fCollege = value;
            OnPropertyChanged(nameof(FCollege));
            RefreshAcademicLists();
        }
    }
    public Department? FDepartment
    {
        get => _fDepartment;
        set
        {
            if (EqualityComparer<Department?>.Default.Equals(_fDepartment, value)) return;
            _fDepartment = value;
            OnPropertyChanged(nameof(FDepartment));
            RefreshAcademicLists();
        }
    }
    /// <summary>
    /// Nothing is filtered by stage, so unlike the college and department setters this one does not
    /// refresh the lists.
    /// </summary>
    public Stage? FStage
    {
        get => _fStage;
        set
        {
            if (EqualityComparer<Stage?>.Default.Equals(_fStage, value)) return;
            _fStage = value;
            OnPropertyChanged(nameof(FStage));
        }
    }
    public string FormTitle { get => _formTitle; set => SetProperty(ref _formTitle, value); }
    /// <summary>
    /// SaveButtonText is computed from IsEditing, so its change is raised here.
    /// </summary>
    public bool IsEditing { get => _isEditing; set { SetProperty(ref _isEditing, value); OnPropertyChanged(nameof(SaveButtonText)); } }
    public bool IsDrawerOpen
    {
        get => _isDrawerOpen;
        // CanSave also needs the drawer open, so opening or closing it makes the commands be asked
        // again.
        set { SetProperty(ref _isDrawerOpen, value); CommandManager.InvalidateRequerySuggested(); }
    }
    public string SaveButtonText => IsEditing ? "Save" : "Create Exam";
    public string OutputDir { get => _outputDir; set => SetProperty(ref _outputDir, value); }
    public bool IsPublishing
    {
        get => _isPublishing;
        // The private setters mean only PublishToCFlowAsync changes the three publish fields.
        private set => SetProperty(ref _isPublishing, value);
    }
    public int PublishProgress
    {
        get => _publishProgress;
        private set => SetProperty(ref _publishProgress, value);
    }
    public string PublishStage
    {
        get => _publishStage;
        private set => SetProperty(ref _publishStage, value);
    }

    public RelayCommand AddCmd { get; }
    public RelayCommand EditCmd { get; }
    public RelayCommand DeleteCmd { get; }
    public RelayCommand SaveCmd { get; }
    public RelayCommand CancelCmd { get; }
    public RelayCommand GenerateOmrCmd { get; }
    public RelayCommand GenerateQuestionsPdfCmd { get; }
    public RelayCommand ImportQuestionsCmd { get; }
    public RelayCommand AddQuestionCmd { get; }
    public RelayCommand RemoveQuestionCmd { get; }
    public RelayCommand SaveQuestionCmd { get; }
    public RelayCommand CancelPublishCmd { get; }
    public RelayCommand SelectExamTabCmd { get; }
    public RelayCommand ClearSearchCmd { get; }
    /// <summary>
    /// These counters cover every exam in the state, not the filtered list. They are not raised
    /// automatically, so OnActivated, SaveExam and DeleteSelected raise them after a change.
    /// </summary>
    public int TotalExamCount => _main.State.Exams.Count;
    /// <summary>
    /// Both bounds are midnight dates, so an exam dated exactly seven days ahead still counts, a
    /// span of eight calendar dates.
    /// </summary>
    public int UpcomingWeekCount => _main.State.Exams.Count(e => e.ExamDate >= DateTime.Today && e.ExamDate <= DateTime.Today.AddDays(7));
    /// <summary>
    /// Sums the actual question rows, not each exam's QuestionCount field.
    /// </summary>
    public int TotalQuestionCount => _main.State.Exams.Sum(e => Math.Max(0, e.Questions.Count));

    /// <summary>
    /// The setters of SelectedExam, FTitle and IsDrawerOpen call
    /// CommandManager.InvalidateRequerySuggested so that these CanExecute predicates are asked
    /// again. CancelPublishCmd is refreshed directly with RaiseCanExecuteChanged.
    /// </summary>
    public ExamsViewModel(MainViewModel main)
    {
        _main = main;
        AddCmd = new RelayCommand(StartAdd);
        EditCmd = new RelayCommand(StartEdit, () => HasSelection);
        DeleteCmd = new RelayCommand(DeleteSelected, () => HasSelection);
        SaveCmd = new RelayCommand(SaveExam, CanSave);
        CancelCmd = new RelayCommand(ResetForm);
        GenerateOmrCmd = new RelayCommand(GenerateOmr, () => HasSelection);
        GenerateQuestionsPdfCmd = new RelayCommand(GenerateQuestionsPdf, () => HasSelection);
        ImportQuestionsCmd = new RelayCommand(ImportQuestions, () => HasSelection);
        AddQuestionCmd = new RelayCommand(AddQuestion, () => HasSelection);
        RemoveQuestionCmd = new RelayCommand(RemoveQuestion, () => HasQuestionSelection && HasSelection);
        SaveQuestionCmd = new RelayCommand(SaveQuestion, () => HasSelection && HasQuestionSelection);
        CancelPublishCmd = new RelayCommand(() => _publishCts?.Cancel(), () => IsPublishing);
        ClearSearchCmd = new RelayCommand(() => SearchText = string.Empty);
        // The parameter is parsed from its string form, so both the string "1" and the int 1
        // select tab 1. A null or non-numeric parameter leaves the tab unchanged.
        SelectExamTabCmd = new RelayCommand(p =>
        {
            if (p is not null && int.TryParse(p.ToString(), out int val))
            {
                SelectedExamTabIndex = val;
            }
        });
    }

    /// <summary>
    /// Runs when the screen is shown and again after SaveExam and DeleteSelected. The collections
    /// are fresh copies, so they show the state only as it was at that moment.
    /// </summary>
    public override void OnActivated()
    {
        AppState state = _main.State;
        Colleges = new ObservableCollection<College>(state.Colleges);
        Subjects = new ObservableCollection<Subject>(state.Subjects);
        RefreshAcademicLists();
        ApplyFilter();
        // Only for display; GenerateOmr and GenerateQuestionsPdf build the same folder path
        // themselves.
        OutputDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "output");
        OnPropertyChanged(nameof(TotalExamCount));
        OnPropertyChanged(nameof(UpcomingWeekCount));
        OnPropertyChanged(nameof(TotalQuestionCount));
        OnPropertyChanged(nameof(CurrentQuestionCount));
        OnPropertyChanged(nameof(CurrentExamTitle));
    }

    /// <summary>
    /// First writes DepartmentName and StageName onto every exam in the state, so search can match
    /// those names and the list can show them. An unknown id gives an empty name. Department and
    /// stage ids must be unique, because ToDictionary throws on a repeated key.
    /// </summary>
    private void ApplyFilter()
    {
        AppState state = _main.State;
        Dictionary<string, string> deptNames = state.Departments.ToDictionary(d => d.Id, d => d.Name);
        Dictionary<string, string> stageNames = state.Stages.ToDictionary(s => s.Id, s => s.Name);
        foreach (Exam exam in state.Exams)
        {
            exam.DepartmentName = deptNames.TryGetValue(exam.DepartmentId, out string? dn) ? dn : string.Empty;
            exam.StageName = stageNames.TryGetValue(exam.StageId, out string? sn) ? sn : string.Empty;
        }
        IEnumerable<Exam> filtered = state.Exams.AsEnumerable();
        // Blank or whitespace-only search text shows every exam.
        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            filtered = filtered.Where(e => e.Title.Contains(SearchText, StringComparison.OrdinalIgnoreCase)
                || e.TeacherName.Contains(SearchText, StringComparison.OrdinalIgnoreCase)
                || e.DepartmentName.Contains(SearchText, StringComparison.OrdinalIgnoreCase)
                || e.StageName.Contains(SearchText, StringComparison.OrdinalIgnoreCase));
        }
        Exams = new ObservableCollection<Exam>(filtered.OrderByDescending(e => e.CreatedAt));
    }

    /// <summary>
    /// Copies the selected exam's questions into Questions and selects the first one. When no
    /// question ends up selected, the editor is cleared explicitly: if SelectedQuestion was already
    /// null, setting it again changes nothing and would not reload the editor.
    /// </summary>
    private void LoadSelectedExamQuestions()
    {
        if (SelectedExam is null)
        {
            Questions = new ObservableCollection<ExamQuestion>();
            SelectedQuestion = null;
            IsQuestionDrawerOpen = false;
            LoadQuestionEditor(null);
            return;
        }
        // A sorted copy; the order of the exam's own Questions list is not changed.
        Questions = new ObservableCollection<ExamQuestion>(SelectedExam.Questions.OrderBy(q => q.Number));
        SelectedQuestion = Questions.FirstOrDefault();
        IsQuestionDrawerOpen = SelectedQuestion is not null;
        OnPropertyChanged(nameof(CurrentQuestionCount));
        OnPropertyChanged(nameof(CurrentExamTitle));
        if (SelectedQuestion is null)
        {
            LoadQuestionEditor(null);
        }
    }

    private void StartAdd()
    {
        // ResetForm also clears SelectedExam, so the question panel empties while a new exam is
        // being created.
        ResetForm();
        FormTitle = "Create New Exam";
        IsEditing = false;
        IsDrawerOpen = true;
    }

    /// <summary>
    /// College is set before department and stage because the FCollege setter rebuilds Departments
    /// and Stages, and the next two lookups search those rebuilt lists. A department or stage
    /// outside the exam's college therefore resolves to null here.
    /// </summary>
    private void StartEdit()
    {
        if (SelectedExam is null) return;
        Exam e = SelectedExam;
        _editingId = e.Id;
        FTitle = e.Title; FTeacher = e.TeacherName; FDate = e.ExamDate;
        FTerm = e.Term; FSide = e.Side; FAudience = NormalizeAudience(e.Audience);
        FQuestionForm = string.IsNullOrWhiteSpace(e.QuestionForm) ? "A" : e.QuestionForm;
        FDuration = e.DurationMinutes;
        // Whole hours are shown in hours, anything else in minutes: 120 shows as 2 Hours, 60 as 1
        // Hour and 90 as 90 Minutes.
        FDurationUnit = e.DurationMinutes >= 60 && e.DurationMinutes % 60 == 0 ? "Hours" : "Minutes";
        if (FDurationUnit == "Hours")
        {
            FDuration = Math.Max(1, e.DurationMinutes / 60);
        }
        // The setter clamps, so a stored 0 appears as 1 and 150 appears as 100.
        FQuestionCount = e.QuestionCount;
        FSubject = Subjects.FirstOrDefault(s => s.Id == e.SubjectId);
        FCollege = Colleges.FirstOrDefault(c => c.Id == e.CollegeId);
        FDepartment = Departments.FirstOrDefault(d => d.Id == e.DepartmentId);
        FStage = Stages.FirstOrDefault(st => st.Id == e.StageId);
        FormTitle = "Edit Exam Details";
        IsEditing = true;
        IsDrawerOpen = true;
    }

    private bool CanSave() => IsDrawerOpen && !string.IsNullOrWhiteSpace(FTitle);

    /// <summary>
    /// In edit mode the form is written onto the stored exam with the id from _editingId. If that
    /// exam is gone, nothing is saved and the drawer stays open. Otherwise a new exam with a fresh
    /// GUID id gets packets for its students and is added to the state. The state is saved before
    /// publishing starts, so a failed publish still leaves the save in place.
    /// </summary>
    private void SaveExam()
    {
        AppState state = _main.State;
        Exam exam;
        if (IsEditing && _editingId is not null)
        {
            Exam? existing = state.Exams.FirstOrDefault(e => e.Id == _editingId);
            if (existing is null) return;
            MapForm(existing);
            exam = existing;
        }
        else
        {
            Exam ne = new() { Id = Guid.NewGuid().ToString() };
            MapForm(ne);
            // Runs before the exam joins the state, on the fields MapForm has just set; edits to
            // an existing exam skip this step.
            AutoPopulatePackets(ne, state);
            state.Exams.Add(ne);
            exam = ne;
        }
        ExamExchangeService.SynchronizePackets(exam, state);
        _main.SaveState();
        PublishToCFlow(exam);
        OnPropertyChanged(nameof(TotalExamCount));
        OnPropertyChanged(nameof(UpcomingWeekCount));
        OnPropertyChanged(nameof(TotalQuestionCount));
        // OnActivated rebuilds the list so the new or edited exam appears with its names filled
        // in. ResetForm then closes the drawer and clears the selection.
        OnActivated();
        ResetForm();
    }

    /// <summary>
    /// Takes active students (Status "Active" in any case) within the exam's scope and audience,
    /// ordered by StudentNumber, and appends one packet each. Forms rotate through the order: six
    /// students get A, B, C, D, A, B. ExamCode joins the first four characters of the exam id,
    /// upper-cased, to the student number: id "3f9a…" and number 1024 give "3F9A-1024".
    /// </summary>
    private static void AutoPopulatePackets(Exam exam, AppState state)
    {
        List<Student> scoped = state.Students
            .Where(s => string.Equals(s.Status, "Active", StringComparison.OrdinalIgnoreCase) && MatchesScope(s, exam))
            .Where(s => MatchesAudience(s, exam, state))
            .OrderBy(s => s.StudentNumber)
            .ToList();
        // Keyed by StudentId ignoring case. ToDictionary throws if one student has two hall
        // assignments, and a student with none gets a packet without hall fields.
        Dictionary<string, HallAssignment> halls = state.HallAssignments.ToDictionary(a => a.StudentId, StringComparer.OrdinalIgnoreCase);
        string[] forms = ["A", "B", "C", "D"];
        for (int i = 0; i < scoped.Count; i++)
        {
            Student s = scoped[i];
            ExamPacket packet = new()
            {
                StudentId = s.Id,
                ExamCode = exam.Id[..Math.Min(4, exam.Id.Length)].ToUpperInvariant() + "-" + s.StudentNumber,
                FormVersion = forms[i % forms.Length]
            };
            if (halls.TryGetValue(s.Id, out HallAssignment? h)) { packet.HallId = h.HallId; packet.HallName = h.HallName; }
            exam.Packets.Add(packet);
        }
    }

    /// <summary>
    /// An empty college, department or stage on the exam means no limit at that level. An exam with
    /// only a college matches every department and stage in it. Ids are compared with ==, which is
    /// exact and case-sensitive.
    /// </summary>
    private static bool MatchesScope(Student s, Exam exam)
    {
        if (!string.IsNullOrWhiteSpace(exam.CollegeId) && s.CollegeId != exam.CollegeId) return false;
        if (!string.IsNullOrWhiteSpace(exam.DepartmentId) && s.DepartmentId != exam.DepartmentId) return false;
        if (!string.IsNullOrWhiteSpace(exam.StageId) && s.StageId != exam.StageId) return false;
        return true;
    }

    private static bool MatchesAudience(Student s, Exam exam, AppState state)
    {
        // NormalizeAudience matches exact spellings only, so "repeaters" in lower case counts as
        // "All Active".
        string audience = NormalizeAudience(exam.Audience);
        if (audience == "All Active") return true;
        // Narrowed audiences need a SubjectRetakes row for this exam's subject and this student,
        // with Type "Repeater" for Repeaters or "Second Round" for Second Round, all compared
        // ignoring case.
        string requiredType = audience == "Repeaters" ? "Repeater" : "Second Round";
        return state.SubjectRetakes.Any(x =>
            string.Equals(x.SubjectId, exam.SubjectId, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(x.StudentId, s.Id, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(x.Type, requiredType, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Trims title and teacher, normalizes the audience, falls back to form "A", converts hours to
    /// minutes (2 Hours becomes 120) and clamps the question count. Empty selections are stored as
    /// empty strings, which MatchesScope treats as no limit. The id, questions and packets are left
    /// untouched.
    /// </summary>
    private void MapForm(Exam e)
    {
        e.Title = FTitle.Trim(); e.TeacherName = FTeacher.Trim();
        e.ExamDate = FDate;
        e.Term = FTerm; e.Side = FSide; e.Audience = NormalizeAudience(FAudience);
        e.QuestionForm = QuestionFormOptions.Contains(FQuestionForm) ? FQuestionForm : "A";
        e.DurationMinutes = FDurationUnit == "Hours" ? FDuration * 60 : FDuration;
        e.QuestionCount = Math.Clamp(FQuestionCount, 1, MaxQuestionCount);
        e.SubjectId = FSubject?.Id ?? string.Empty;
        e.CollegeId = FCollege?.Id ?? string.Empty;
        e.DepartmentId = FDepartment?.Id ?? string.Empty;
        e.StageId = FStage?.Id ?? string.Empty;
    }

    /// <summary>
    /// After a Yes confirmation, removes every exam with this id and its corrections from the
    /// state. The exchange package for the id is deleted before the state is saved, and OnActivated
    /// rebuilds the list and the academic lists.
    /// </summary>
    private void DeleteSelected()
    {
        if (SelectedExam is null) return;
        if (_main.Dialogs.Show($"Delete exam '{SelectedExam.Title}'?", "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        string id = SelectedExam.Id;
        _main.State.Exams.RemoveAll(e => e.Id == id);
        _main.State.Corrections.RemoveAll(c => c.ExamId == id);
        ExamExchangeService.DeletePackage(id);
        _main.SaveState();
        OnPropertyChanged(nameof(TotalExamCount));
        OnPropertyChanged(nameof(UpcomingWeekCount));
        OnPropertyChanged(nameof(TotalQuestionCount));
        OnActivated();
    }

    /// <summary>
    /// The new number is count + 1, which depends on the numbers running 1..n; RemoveQuestion keeps
    /// them that way. With five questions, the new one is number 6 with text "Question 6" and
    /// answer "A".
    /// </summary>
    private void AddQuestion()
    {
        if (SelectedExam is null) return;
        if (SelectedExam.Questions.Count >= MaxQuestionCount)
        {
            _main.Dialogs.Show($"The question limit is {MaxQuestionCount}.", "Question limit", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        int next = SelectedExam.Questions.Count + 1;
        ExamQuestion question = new() { Number = next, Text = $"Question {next}", CorrectOption = "A" };
        SelectedExam.Questions.Add(question);
        _main.SaveState();
        PublishToCFlow(SelectedExam);
        LoadSelectedExamQuestions();
        // LoadSelectedExamQuestions has just selected the first question, so the new one is
        // selected again by its number.
        SelectedQuestion = Questions.FirstOrDefault(x => x.Number == next) ?? Questions.LastOrDefault();
        IsQuestionDrawerOpen = SelectedQuestion is not null;
        OnPropertyChanged(nameof(CurrentQuestionCount));
        // Called explicitly because SetSelectedQuestion skips the editor reload when the selection
        // does not change.
        LoadQuestionEditor(SelectedQuestion);
    }

    // Bulk-import questions from an Excel workbook. Imports into the CURRENTLY SELECTED exam.
    private void ImportQuestions()
    {
        if (SelectedExam is null) return;
        // Only used to pre-fill the file name when the template sits in the application folder.
        string templatePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Exam_Form_Template.xlsx");
        OpenFileDialog dlg = new()
        {
            Title = "Import exam questions from Excel",
            Filter = "Excel Workbook|*.xlsx;*.xlsm",
            InitialDirectory = Directory.Exists(AppDomain.CurrentDomain.BaseDirectory) ? AppDomain.CurrentDomain.BaseDirectory : Environment.CurrentDirectory,
            FileName = File.Exists(templatePath) ? Path.GetFileName(templatePath) : string.Empty
        };
        if (dlg.ShowDialog() != true) return;
        try
        {
            ExamTemplateImportResult imported = ExamExcelImporter.ReadExamTemplate(dlg.FileName);
            // The exam is touched only after at least one valid question has been read.
            if (imported.Questions.Count == 0)
            {
                _main.Dialogs.Show("The Excel file does not contain valid questions.", "Import failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Replaces the questions rather than appending. Only the first MaxQuestionCount rows
            // are kept, and QuestionCount is set to the number kept.
            SelectedExam.Questions.Clear();
            foreach (ExamQuestion question in imported.Questions.Take(MaxQuestionCount))
            {
                SelectedExam.Questions.Add(question);
            }
            SelectedExam.QuestionCount = SelectedExam.Questions.Count;
            // Header values from the workbook overwrite the exam's fields only when they are not
            // blank.
            if (!string.IsNullOrWhiteSpace(imported.TeacherName)) SelectedExam.TeacherName = imported.TeacherName;
            if (!string.IsNullOrWhiteSpace(imported.TermValue)) SelectedExam.Term = imported.TermValue;
            if (!string.IsNullOrWhiteSpace(imported.SideValue)) SelectedExam.Side = imported.SideValue;
            if (!string.IsNullOrWhiteSpace(imported.SubjectValue))
            {
                // The subject is found by name, ignoring case. A new subject needs the exam's
                // department and stage to sit under.
                Subject? subject = _main.State.Subjects.FirstOrDefault(s => s.Name.Equals(imported.SubjectValue, StringComparison.OrdinalIgnoreCase));
                if (subject is null)
                {
                    if (string.IsNullOrWhiteSpace(SelectedExam.DepartmentId) || string.IsNullOrWhiteSpace(SelectedExam.StageId))
                    {
                        _main.Dialogs.Show(
                            $"The subject \"{imported.SubjectValue}\" does not exist yet. Choose a College/Department/Stage for this exam first, then import again so the new subject can be created under them.",
                            "Import failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    subject = new Subject
                    {
                        Id = Guid.NewGuid().ToString(),
                        Name = imported.SubjectValue,
                        Code = imported.SubjectValue.Length >= 3 ? imported.SubjectValue[..3].ToUpperInvariant() : imported.SubjectValue.ToUpperInvariant(),
                        DepartmentId = SelectedExam.DepartmentId,
                        StageId = SelectedExam.StageId
                    };
                    _main.State.Subjects.Add(subject);
                }
                SelectedExam.SubjectId = subject.Id;
            }
            _main.SaveState();
            PublishToCFlow(SelectedExam);
            LoadSelectedExamQuestions();
            OnPropertyChanged(nameof(CurrentQuestionCount));
            _main.Dialogs.Show($"Imported {SelectedExam.Questions.Count} questions from Excel.", "Import completed", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // Any failure while reading the workbook or saving is shown here as an error dialog.
            _main.Dialogs.Show($"Excel import failed: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// After removal, the remaining questions are renumbered 1..n in list order: removing number 2
    /// from 1, 2, 3, 4 leaves 1, 2, 3. This keeps AddQuestion's count + 1 numbering valid.
    /// </summary>
    private void RemoveQuestion()
    {
        if (SelectedExam is null || SelectedQuestion is null) return;
        SelectedExam.Questions.Remove(SelectedQuestion);
        for (int i = 0; i < SelectedExam.Questions.Count; i++)
        {
            SelectedExam.Questions[i].Number = i + 1;
        }
        _main.SaveState();
        PublishToCFlow(SelectedExam);
        LoadSelectedExamQuestions();
        SelectedQuestion = Questions.FirstOrDefault();
        IsQuestionDrawerOpen = SelectedQuestion is not null;
        OnPropertyChanged(nameof(CurrentQuestionCount));
        LoadQuestionEditor(SelectedQuestion);
    }

    /// <summary>
    /// Writes the trimmed editor fields back onto the selected question. Option E is always
    /// cleared, and the correct answer is normalized to A to D. The number is remembered because
    /// LoadSelectedExamQuestions reselects the first question, and the saved question is then
    /// selected again by that number.
    /// </summary>
    private void SaveQuestion()
    {
        if (SelectedExam is null || SelectedQuestion is null) return;
        int selectedNumber = SelectedQuestion.Number;
        SelectedQuestion.Text = FQText.Trim();
        SelectedQuestion.OptionA = FQOptionA.Trim();
        SelectedQuestion.OptionB = FQOptionB.Trim();
        SelectedQuestion.OptionC = FQOptionC.Trim();
        SelectedQuestion.OptionD = FQOptionD.Trim();
        SelectedQuestion.OptionE = string.Empty;
        SelectedQuestion.CorrectOption = NormalizeCorrectOption(FQCorrectOption);
        _main.SaveState();
        PublishToCFlow(SelectedExam);
        LoadSelectedExamQuestions();
        SelectedQuestion = Questions.FirstOrDefault(q => q.Number == selectedNumber) ?? Questions.FirstOrDefault();
        IsQuestionDrawerOpen = SelectedQuestion is not null;
        OnPropertyChanged(nameof(CurrentQuestionCount));
        LoadQuestionEditor(SelectedQuestion);
    }

    /// <summary>
    /// The returned task is not awaited; PublishToCFlowAsync reports its own outcome through the
    /// status message and dialogs.
    /// </summary>
    private void PublishToCFlow(Exam exam)
    {
        // Only the newest manual edit may own the publish operation and final UI/status.
        _publishCts?.Cancel();
        _publishCts?.Dispose();
        // The fresh source gives this run a token that differs from every earlier run's, which
        // IsCurrentPublication relies on.
        _publishCts = new CancellationTokenSource();
        _ = PublishToCFlowAsync(exam, _publishCts.Token);
    }

    // Builds the CFlow print package asynchronously so the UI stays responsive.
    private async Task PublishToCFlowAsync(Exam exam, CancellationToken cancellationToken)
    {
        // Set even while an older run is still going; that older run is no longer current, so its
        // finally block will not reset these fields.
        IsPublishing = true;
        PublishProgress = 0;
        PublishStage = "Preparing CFlow package";
        CancelPublishCmd.RaiseCanExecuteChanged();
        // Progress<T> posts to the context it was created on, here the UI thread. Reports from a
        // run that has been superseded are dropped.
        Progress<ExamPublishProgress> progress = new(value =>
        {
            if (!IsCurrentPublication(cancellationToken))
            {
                return;
            }
            PublishStage = value.Stage;
            PublishProgress = value.Percentage;
            _main.StatusMessage = $"{value.Stage} ({value.Percentage}%)";
        });
        try
        {
            ExamExchangeService service = new();
            // The continuation resumes on the UI thread's context, so the properties below can be
            // set directly.
            ExamPublishResult result = await service.PublishAsync(exam, _main.State, progress, cancellationToken);
            if (!result.Success)
            {
                // A superseded run stays silent even when it fails; its caller had already saved
                // the state locally.
                if (!IsCurrentPublication(cancellationToken))
                {
                    return;
                }
                _main.StatusMessage = "Saved locally; CFlow publishing failed: " + result.ErrorMessage;
                _main.Dialogs.ShowWarning("The exam was saved, but its CFlow print package could not be updated.\n\n" + result.ErrorMessage, "CFlow publishing");
                return;
            }
            // Only the current run saves again and reports success, so a superseded run never
            // writes state after a newer one has started.
            if (!IsCurrentPublication(cancellationToken))
            {
                return; // A newer save owns the final CFlow state and status message.
            }
            _main.SaveState();
            PublishProgress = 100;
            _main.StatusMessage = $"Published to CFlow - {DateTime.Now:HH:mm:ss}";
        }
        catch (OperationCanceledException)
        {
            if (IsCurrentPublication(cancellationToken))
            {
                _main.StatusMessage = "CFlow publishing cancelled.";
            }
        }
        finally
        {
            // Only the current run clears IsPublishing, so a superseded run that finishes never
            // hides the progress of the newer one.
            if (IsCurrentPublication(cancellationToken))
            {
                IsPublishing = false;
                CancelPublishCmd.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Compares the token with the current source's token; once PublishToCFlow has made a new
    /// source, every older token compares unequal.
    /// </summary>
    private bool IsCurrentPublication(CancellationToken token) => _publishCts is not null && _publishCts.Token == token;

    // Delivery EXPORT (OMR PDFs) – CFlow packaging remains separate from these PDFs.
    private void GenerateOmr()
    {
        if (SelectedExam is null) return;
        try
        {
            string outputDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "output");
            Directory.CreateDirectory(outputDir);
            // When no packets remain after synchronizing, a warning is shown and nothing is saved
            // or written.
            ExamExchangeService.SynchronizePackets(SelectedExam, _main.State);
            if (SelectedExam.Packets.Count == 0)
            {
                _main.Dialogs.Show("No active students match this exam audience and academic scope.", "No students", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            _main.SaveState();
            IReadOnlyList<string> generated = OmrPdfBuilder.GenerateByHall(SelectedExam, _main.State, outputDir);
            // A single hall file is opened directly with its default application; several files
            // open the output folder instead. Failures from opening are caught below like build
            // errors.
            if (generated.Count == 1)
            {
                _main.Dialogs.Show("OMR PDF created successfully:\n" + generated[0], "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(generated[0]) { UseShellExecute = true });
            }
            else
            {
                _main.Dialogs.Show($"OMR PDFs created successfully ({generated.Count} halls):\n{string.Join("\n", generated)}", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(outputDir) { UseShellExecute = true });
            }
        }
        catch (Exception ex)
        {
            _main.Dialogs.Show("Error while generating the PDF: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // Printable question paper (A4) built from ExamQuestion rows — 4 "Forms" (Form A-D) are
    // all written into one PDF, not a separate file per form.
    private void GenerateQuestionsPdf()
    {
        // The output folder is created if it is missing. The resulting file is opened with its
        // default application through the shell.
        if (SelectedExam is null) return;
        try
        {
            string outputDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "output");
            Directory.CreateDirectory(outputDir);
            string path = QuestionPaperPdfBuilder.GenerateAllForms(SelectedExam, _main.State, outputDir);
            _main.Dialogs.Show("Question paper PDF created successfully (all 4 forms):\n" + path, "Success", MessageBoxButton.OK, MessageBoxImage.Information);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            _main.Dialogs.Show("Error while generating the question paper: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Restores the field defaults, with the term, duration and question count taken from the
    /// exam defaults in Settings, and closes the drawer. Clearing
    /// SelectedExam runs its setter, which empties Questions and the question editor. Setting
    /// FCollege to null rebuilds the academic lists without a filter.
    /// </summary>
    private void ResetForm()
    {
        _editingId = null!; IsEditing = false; IsDrawerOpen = false;
        FTitle = FTeacher = string.Empty; FDate = DateTime.Today;
        FTerm = _main.State.Settings.DefaultExamTerm; FSide = "Final"; FAudience = "All Active";
        FQuestionForm = "A";
        FDuration = _main.State.Settings.DefaultExamDuration; FDurationUnit = "Minutes"; FQuestionCount = _main.State.Settings.DefaultQuestionCount; FSubject = null; FCollege = null; FDepartment = null; FStage = null;
        FormTitle = "Create New Exam";
        SelectedExam = null;
        IsQuestionDrawerOpen = false;
    }

    /// <summary>
    /// Raises SelectedQuestion and SelectedQuestionNumber and reloads the editor only when the
    /// value really changes. The false result tells the SelectedQuestion setter to leave
    /// HasQuestionSelection and the drawer alone.
    /// </summary>
    private bool SetSelectedQuestion(ExamQuestion? value)
    {
        if (EqualityComparer<ExamQuestion?>.Default.Equals(_selectedQuestion, value)) return false;
        _selectedQuestion = value;
        OnPropertyChanged(nameof(SelectedQuestion));
        OnPropertyChanged(nameof(SelectedQuestionNumber));
        LoadQuestionEditor(value);
        return true;
    }

    private void LoadQuestionEditor(ExamQuestion? question)
    {
        // Null clears every field and sets the answer to "A"; option E is always shown blank, even
        // for a loaded question.
        if (question is null)
        {
            FQText = string.Empty;
            FQOptionA = string.Empty;
            FQOptionB = string.Empty;
            FQOptionC = string.Empty;
            FQOptionD = string.Empty;
            FQOptionE = string.Empty;
            FQCorrectOption = "A";
            return;
        }
        FQText = question.Text;
        FQOptionA = question.OptionA;
        FQOptionB = question.OptionB;
        FQOptionC = question.OptionC;
        FQOptionD = question.OptionD;
        FQOptionE = string.Empty;
        FQCorrectOption = NormalizeCorrectOption(question.CorrectOption);
    }

    /// <summary>
    /// Digits 1 to 4 map to A to D, and letters of any case are upper-cased after trimming, so " c
    /// " and "3" both give "C". Anything else, including "E", blank or null, gives "A".
    /// </summary>
    private static string NormalizeCorrectOption(string? value)
        => (value ?? string.Empty).Trim().ToUpperInvariant() switch
        {
            "1" => "A",
            "2" => "B",
            "3" => "C",
            "4" => "D",
            "A" or "B" or "C" or "D" => (value ?? string.Empty).Trim().ToUpperInvariant(),
            _ => "A"
        };

    // Canonical three-state audience: all active students, failed-second-round students,
    // or delayed course repeaters. Imported legacy spellings normalise to these values.
    private static string NormalizeAudience(string value) => value switch
    {
        "Second Round" => "Second Round",
        "Repeaters" or "Repeater" or "Deferred" => "Repeaters",
        _ => "All Active"
    };

    // Cascading form filter: Departments follow the selected College, Stages follow the
    // selected Department. Selections outside the visible lists are reset.
    private void RefreshAcademicLists()
    {
        AppState state = _main.State;
        string collegeId = FCollege?.Id ?? string.Empty;
        string departmentId = FDepartment?.Id ?? string.Empty;
        // An empty college id shows all departments. Stages are filtered by department only, so
        // choosing a college without a department still lists every stage.
        IEnumerable<Department> departments = string.IsNullOrWhiteSpace(collegeId)
            ? state.Departments
            : state.Departments.Where(d => d.CollegeId == collegeId);
        IEnumerable<Stage> stages = string.IsNullOrWhiteSpace(departmentId)
            ? state.Stages
            : state.Stages.Where(st => st.DepartmentId == departmentId);
        Departments = new ObservableCollection<Department>(departments.OrderBy(d => d.Name));
        Stages = new ObservableCollection<Stage>(stages.OrderBy(s => s.Name));
        // A department that has left the list is replaced by the first one by name, or null when
        // the list is empty. That setter reruns this method, so Stages follows the new department.
        if (FDepartment is not null && Departments.All(d => d.Id != FDepartment.Id)) FDepartment = Departments.FirstOrDefault();
        // A stage missing from the new list is replaced by the first stage by name, or null when
        // no stages remain.
        if (FStage is not null && Stages.All(s => s.Id != FStage.Id)) FStage = Stages.FirstOrDefault();
    }
}
