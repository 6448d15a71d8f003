/*
 * Assigns active students to exam halls and builds the hall and unassigned views that the screen
 * binds to. RefreshDistribution reads the shared MainViewModel state, applies the department,
 * stage and search filters, and rebuilds the hall rows, the selected hall and the unassigned list.
 * FilterAndPage then cuts the unassigned list into pages. Every action that changes an assignment
 * (auto-fill, clear, move, remove) edits State.HallAssignments, saves, republishes exam packages
 * and then calls RefreshDistribution, so that all counts and command states follow the new data.
 */
using System.Collections.ObjectModel;
using System.Text;
using System.Windows;
using Microsoft.Win32;
using StudentExamStudio.Models;
using StudentExamStudio.Services;

namespace StudentExamStudio.ViewModels;

public sealed class AssignViewModel : ViewModelBase
{
    /// <summary>
    /// Shared owner of the app state; every read and write of halls, students and assignments goes
    /// through it.
    /// </summary>
    private readonly MainViewModel _main;
    /// <summary>
    /// Bound to the view once and refilled in place by BuildPage, so it has no setter and no
    /// property-changed call.
    /// </summary>
    private readonly ObservableCollection<StudentHallRow> _pagedUnassigned = new();
    private ObservableCollection<HallDistRow> _hallRows = new();
    private HallDistRow? _selectedHallRow;
    private ObservableCollection<Department> _departments = new();
    private ObservableCollection<Stage> _stages = new();
    private Department? _selectedDepartment;
    private Stage? _selectedStage;
    private string _searchText = string.Empty;
    private string _unassignedSearch = string.Empty;
    private string _distributionSummary = "No halls — add halls first";
    private string _selectedHallSort = "By Name";
    /// <summary>
    /// Unassigned students after the department, stage and search filters, before the
    /// unassigned-search filter; pages are cut from this list.
    /// </summary>
    private List<StudentHallRow> _allUnassigned = new();
    private int _currentPage = 1;
    private const int PageSize = 10;

    // ── Constructor ───────────────────────────────────────────────────────────

    public AssignViewModel(MainViewModel main)
    {
        _main = main;
        // Auto-fill is enabled only when at least one hall exists; the clear command is enabled
        // only when there are assignments.
        AutoDistributeCmd = new RelayCommand(AutoDistribute,
            () => _main.State.Halls.Count > 0);
        ClearCmd = new RelayCommand(ClearAll,
            () => _main.State.HallAssignments.Count > 0);
        NextPageCmd = new RelayCommand(NextPage,
            () => _currentPage < TotalPages);
        PrevPageCmd = new RelayCommand(PrevPage,
            () => _currentPage > 1);
        // Takes the clicked row as the command parameter and ignores any parameter that is not a
        // StudentHallRow.
        RemoveStudentCmd = new RelayCommand(obj =>
        { if (obj is StudentHallRow sh) RemoveStudentFromHall(sh); });
        ExportListCmd = new RelayCommand(ExportList);
    }

    // ── Public collections ────────────────────────────────────────────────────

    public ObservableCollection<HallDistRow> HallRows
    {
        get => _hallRows;
        set => SetProperty(ref _hallRows, value);
    }

    // Selected hall raw object
    public HallDistRow? SelectedHallRow
    {
        get => _selectedHallRow;
        set
        {
            // The detail properties are computed from the selected row, so each one is
            // re-announced only when the selection really changes.
            if (SetProperty(ref _selectedHallRow, value))
            {
                OnPropertyChanged(nameof(SelectedHallStudents));
                OnPropertyChanged(nameof(SelectedHallName));
                OnPropertyChanged(nameof(SelectedHallCapacityText));
                OnPropertyChanged(nameof(SelectedHallRemainingText));
                OnPropertyChanged(nameof(SelectedHallFillPercent));
                OnPropertyChanged(nameof(SelectedHallStudentCount));
            }
        }
    }

    /// <summary>
    /// With no selection this returns a fresh empty collection, so bindings never receive null.
    /// </summary>
    public ObservableCollection<StudentHallRow> SelectedHallStudents =>
        SelectedHallRow?.Students ?? new();

    public string SelectedHallName =>
        SelectedHallRow?.HallName ?? string.Empty;

    public string SelectedHallCapacityText =>
        SelectedHallRow?.CapacityText ?? "0 / 0";

    public string SelectedHallRemainingText =>
        SelectedHallRow is null ? string.Empty :
        $"{SelectedHallRow.RemainingSeats} seats remaining";

    public int SelectedHallFillPercent =>
        SelectedHallRow?.FillPercent ?? 0;

    public int SelectedHallStudentCount =>
        SelectedHallRow?.StudentCount ?? 0;

    // Paged unassigned list
    public ObservableCollection<StudentHallRow> PagedUnassigned => _pagedUnassigned;

    public ObservableCollection<Department> Departments
    {
        get => _departments;
        set => SetProperty(ref _departments, value);
    }

    public ObservableCollection<Stage> Stages
    {
        get => _stages;
        set => SetProperty(ref _stages, value);
    }

    public Department? SelectedDepartment
    {
        get => _selectedDepartment;
        // Each filter change rebuilds the whole distribution, which also resets the unassigned
        // list to page 1.
        set { if (SetProperty(ref _selectedDepartment, value)) RefreshDistribution(); }
    }

    public Stage? SelectedStage
    {
        get => _selectedStage;
        set { if (SetProperty(ref _selectedStage, value)) RefreshDistribution(); }
    }

    public string SearchText
    {
        get => _searchText;
        set { if (SetProperty(ref _searchText, value)) RefreshDistribution(); }
    }

    public string UnassignedSearch
    {
        get => _unassignedSearch;
        // A new unassigned search only re-filters the current unassigned list and goes back to
        // page 1; the halls are not rebuilt.
        set { if (SetProperty(ref _unassignedSearch, value)) { _currentPage = 1; FilterAndPage(); } }
    }

    public string DistributionSummary
    {
        get => _distributionSummary;
        set => SetProperty(ref _distributionSummary, value);
    }

    public string SelectedHallSort
    {
        get => _selectedHallSort;
        set { if (SetProperty(ref _selectedHallSort, value)) RefreshDistribution(); }
    }

    public static IReadOnlyList<string> HallSortOptions { get; } =
        new[] { "By Name", "By Capacity", "By Fill %" };

    // ── Pagination ────────────────────────────────────────────────────────────
    public int CurrentPage => _currentPage;
    /// <summary>
    /// Counts pages from the unassigned rows that the search matches, the rows BuildPage pages,
    /// with at least one page: 23 students gives ceil(2.3) = 3 pages, and 0 students gives 1 page.
    /// </summary>
    public int TotalPages => Math.Max(1, (int)Math.Ceiling(SearchedUnassigned().Count() / (double)PageSize));
    public string PageDisplay => $"{_currentPage} / {TotalPages}";
    public int UnassignedCount => _allUnassigned.Count;

    // Aggregate counts
    public int TotalStudents => ActiveStudents().Count;
    /// <summary>
    /// Counts every stored assignment, whatever the filters are, so this can differ from the
    /// students shown in the hall rows.
    /// </summary>
    public int AssignedCount => _main.State.HallAssignments.Count;
    /// <summary>
    /// Clamped at zero, so the figure never goes negative when assignments outnumber active
    /// students.
    /// </summary>
    public int RemainingCount => Math.Max(0, TotalStudents - AssignedCount);
    public int HallCount => _main.State.Halls.Count;
    /// <summary>
    /// Counts only the filtered students in each row, so changing a filter can change this number.
    /// </summary>
    public int CapacityWarnings => HallRows.Count(r => r.Students.Count > r.Hall.Capacity);

    // ── Commands ───────────────────────────────────────────────────────────────

    public RelayCommand AutoDistributeCmd { get; }
    public RelayCommand ClearCmd { get; }
    public RelayCommand NextPageCmd { get; }
    public RelayCommand PrevPageCmd { get; }
    public RelayCommand RemoveStudentCmd { get; }
    public RelayCommand ExportListCmd { get; }

    // ── Lifecycle ─────────────────────────────────────────────────────────────

    public override void OnActivated()
    {
        // Called each time the view is activated, so the screen reflects changes made on other
        // pages.
        RefreshDistribution();
    }

    // ── Distribution logic ────────────────────────────────────────────────────

    private void RefreshDistribution()
    {
        // Load filter options
        Departments = new ObservableCollection<Department>(_main.State.Departments.OrderBy(d => d.Name));
        Stages = new ObservableCollection<Stage>(_main.State.Stages.OrderBy(s => s.Level).ThenBy(s => s.Name));

        var halls = _main.State.Halls.ToList();
        // sort halls
        List<Hall> sortedHalls = _selectedHallSort switch
        {
            "By Capacity" => halls.OrderByDescending(h => h.Capacity).ToList(),
            "By Fill %"   => halls.OrderByDescending(h =>
                _main.State.HallAssignments.Count(a => a.HallId == h.Id) / (double)h.Capacity).ToList(),
            _             => halls.OrderBy(h => h.Name).ToList()
        };

        var students = ActiveStudents();
        if (SelectedDepartment is not null)
            students = students.Where(s => s.DepartmentId == SelectedDepartment.Id).ToList();
        if (SelectedStage is not null)
            students = students.Where(s => s.StageId == SelectedStage.Id).ToList();
        if (!string.IsNullOrWhiteSpace(_searchText))
            students = students.Where(s =>
                s.FullName.Contains(_searchText, StringComparison.OrdinalIgnoreCase) ||
                s.StudentNumber.Contains(_searchText, StringComparison.OrdinalIgnoreCase)).ToList();

        // Assignments are keyed by student id, ignoring case; move and remove first delete every
        // entry for a student, which keeps at most one entry per student.
        var assignMap = _main.State.HallAssignments
            .ToDictionary(a => a.StudentId, StringComparer.OrdinalIgnoreCase);

        var hallRows = sortedHalls.Select(hall =>
        {
            // A hall row lists only the filtered students assigned to that hall, each with the
            // time it was assigned.
            var hallStudents = students
                .Where(s => assignMap.ContainsKey(s.Id) && assignMap[s.Id].HallId == hall.Id)
                .Select(s => new StudentHallRow(s, _main.State, assignMap[s.Id].AssignedAt)).ToList();
            return new HallDistRow(hall, hallStudents);
        }).ToList();

        // Preserve selected hall
        string? prevId = _selectedHallRow?.Hall.Id;
        HallRows = new ObservableCollection<HallDistRow>(hallRows);
        // Keeps the same hall selected across rebuilds by matching its id; if that hall is gone or
        // nothing was selected, the first row is selected.
        SelectedHallRow = !string.IsNullOrWhiteSpace(prevId)
            ? HallRows.FirstOrDefault(r => r.Hall.Id == prevId) ?? HallRows.FirstOrDefault()
            : HallRows.FirstOrDefault();

        var assignedIds = new HashSet<string>(assignMap.Keys, StringComparer.OrdinalIgnoreCase);
        _allUnassigned = students
            .Where(s => !assignedIds.Contains(s.Id))
            .Select(s => new StudentHallRow(s, _main.State)).ToList();

        // The unassigned list has been replaced, so paging restarts at page 1 before the page is
        // built.
        _currentPage = 1;
        FilterAndPage();

        // Counts only halls that show at least one student under the current filters.
        int totalHall = hallRows.Count(r => r.Students.Count > 0);
        DistributionSummary = sortedHalls.Count == 0
            ? "No halls — add halls from the Halls page first"
            : $"{AssignedCount} / {TotalStudents} students assigned across {totalHall} halls";

        // These figures are computed on read, so they are announced here after the state has
        // changed.
        OnPropertyChanged(nameof(TotalStudents));
        OnPropertyChanged(nameof(AssignedCount));
        OnPropertyChanged(nameof(RemainingCount));
        OnPropertyChanged(nameof(HallCount));
        OnPropertyChanged(nameof(CapacityWarnings));
        AutoDistributeCmd.RaiseCanExecuteChanged();
        ClearCmd.RaiseCanExecuteChanged();
    }

    private void FilterAndPage()
    {
        // Page-related figures are announced before BuildPage refills the visible page, and the
        // next/previous commands are then re-evaluated.
        OnPropertyChanged(nameof(CurrentPage));
        OnPropertyChanged(nameof(TotalPages));
        OnPropertyChanged(nameof(PageDisplay));
        OnPropertyChanged(nameof(UnassignedCount));
        BuildPage();
        NextPageCmd.RaiseCanExecuteChanged();
        PrevPageCmd.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// The unassigned rows that the unassigned search matches, by name or student number.
    /// </summary>
    private IEnumerable<StudentHallRow> SearchedUnassigned()
    {
        IEnumerable<StudentHallRow> filtered = _allUnassigned;
        if (!string.IsNullOrWhiteSpace(_unassignedSearch))
            filtered = filtered.Where(s =>
                s.FullName.Contains(_unassignedSearch, StringComparison.OrdinalIgnoreCase) ||
                s.StudentNumber.Contains(_unassignedSearch, StringComparison.OrdinalIgnoreCase));
        return filtered;
    }

    private void BuildPage()
    {
        // With page 2 and PageSize 10, this skips 10 rows and takes up to 10, so rows 11–20 are
        // shown.
        var page = SearchedUnassigned().Skip((_currentPage - 1) * PageSize).Take(PageSize);
        _pagedUnassigned.Clear();
        foreach (var s in page) _pagedUnassigned.Add(s);
    }

    /// <summary>
    /// The bounds checks repeat the command guards, so a direct call never moves outside pages
    /// 1..TotalPages.
    /// </summary>
    private void NextPage() { if (_currentPage < TotalPages) { _currentPage++; FilterAndPage(); } }
    private void PrevPage() { if (_currentPage > 1) { _currentPage--; FilterAndPage(); } }

    /// <summary>
    /// Replaces every assignment: halls are taken in name order and students in student-number
    /// order, ignoring the current filters.
    /// </summary>
    private void AutoDistribute()
    {
        var halls = _main.State.Halls.OrderBy(h => h.Name).ToList();
        var students = ActiveStudents();
        _main.State.HallAssignments.Clear();

        int hallIdx = 0, hallFill = 0;
        // All assignments made in one run share a single timestamp.
        var now = DateTime.Now;
        foreach (var student in students)
        {
            // Once every hall is full, the remaining students are left unassigned. For example,
            // halls A (capacity 2) and B (capacity 3) with 6 students give students 1–2 to A, 3–5
            // to B, and leave student 6 unassigned. A hall of capacity 0 takes nobody.
            while (hallIdx < halls.Count && halls[hallIdx].Capacity <= 0) hallIdx++;
            if (hallIdx >= halls.Count) break;
            var hall = halls[hallIdx];
            _main.State.HallAssignments.Add(new HallAssignment
            {
                StudentId = student.Id, HallId = hall.Id,
                HallName = hall.Name, AssignedAt = now
            });
            hallFill++;
            // Moves to the next hall once the current hall's count reaches its capacity, and
            // restarts the count for the new hall.
            if (hallFill >= hall.Capacity) { hallIdx++; hallFill = 0; }
        }

        // Save, republish, then refresh: the refresh reads the saved state, and this order is the
        // same in every action that changes assignments.
        _main.SaveState();
        _main.PublishExamPackages();
        RefreshDistribution();
    }

    private void ClearAll()
    {
        _main.State.HallAssignments.Clear();
        _main.SaveState();
        _main.PublishExamPackages();
        RefreshDistribution();
    }

    public void MoveStudentToHall(StudentHallRow student, HallDistRow hall)
    {
        // Removing every existing entry for the student first means a move never leaves the
        // student in two halls.
        _main.State.HallAssignments.RemoveAll(a =>
            string.Equals(a.StudentId, student.Student.Id, StringComparison.OrdinalIgnoreCase));
        _main.State.HallAssignments.Add(new HallAssignment
        {
            StudentId = student.Student.Id,
            HallId = hall.Hall.Id,
            HallName = hall.Hall.Name,
            AssignedAt = DateTime.Now
        });
        _main.SaveState();
        _main.PublishExamPackages();
        RefreshDistribution();
    }

    public void RemoveStudentFromHall(StudentHallRow student)
    {
        _main.State.HallAssignments.RemoveAll(a =>
            string.Equals(a.StudentId, student.Student.Id, StringComparison.OrdinalIgnoreCase));
        _main.SaveState();
        _main.PublishExamPackages();
        RefreshDistribution();
    }

    /// <summary>
    /// Writes the seating list as the page shows it (the hall rows under the current filters and
    /// sort, each with its students in seat order) to a CSV file, as the results page exports.
    /// </summary>
    private void ExportList()
    {
        var dlg = new SaveFileDialog
        {
            Title = "Save seating list",
            Filter = "CSV|*.csv",
            FileName = $"Seating_{DateTime.Now:yyyyMMdd}"
        };
        if (dlg.ShowDialog() != true) return;
        try
        {
            // Text that may hold commas or quotes (hall, name, number, stage, department) is quoted,
            // with quote marks doubled.
            static string Csv(string value) => $"\"{value.Replace("\"", "\"\"")}\"";
            var rows = new List<string> { "Hall,No.,Student Name,Student No.,Gender,Stage,Department,Assigned" };
            rows.AddRange(HallRows.SelectMany(h => h.Students.Select(s =>
                $"{Csv(h.HallName)},{s.Number},{Csv(s.FullName)},{Csv(s.StudentNumber)},{s.Gender},{Csv(s.StageName)},{Csv(s.DepartmentName)},{s.AssignedAtText}")));
            File.WriteAllLines(dlg.FileName, rows, Encoding.UTF8);
            _main.Dialogs.Show($"Exported {rows.Count - 1} students to:\n{dlg.FileName}", "Done", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) { _main.Dialogs.Show("Error: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    /// <summary>
    /// The shared source of students: status must equal "Active" ignoring case, sorted by student
    /// number, and returned as a new list each call so callers can filter it freely.
    /// </summary>
    private List<Student> ActiveStudents() =>
        _main.State.Students
            .Where(s => string.Equals(s.Status, "Active", StringComparison.OrdinalIgnoreCase))
            .OrderBy(s => s.StudentNumber)
            .ToList();
}

// ── HallDistRow wrapper ────────────────────────────────────────────────────

public sealed class HallDistRow : ViewModelBase
{
    /// <summary>
    /// Numbers the students 1..n in the order given; RefreshDistribution passes them in
    /// student-number order.
    /// </summary>
    public HallDistRow(Hall hall, IEnumerable<StudentHallRow> students)
    {
        Hall = hall;
        var list = students.ToList();
        for (int i = 0; i < list.Count; i++) list[i].Number = i + 1;
        Students = new ObservableCollection<StudentHallRow>(list);
    }

    public Hall Hall { get; }
    public ObservableCollection<StudentHallRow> Students { get; }
    public string HallName => Hall.Name;
    public string CapacityText => $"{Students.Count} / {Hall.Capacity}";
    public int StudentCount => Students.Count;
    public int Capacity => Hall.Capacity;
    /// <summary>
    /// Becomes negative when a hall holds more students than its capacity.
    /// </summary>
    public int RemainingSeats => Hall.Capacity - Students.Count;
    /// <summary>
    /// Rounded with Math.Round's default to-even rule: 37 of 40 is 92.5, which gives 92. A capacity
    /// of 0 gives 0 instead of dividing by zero.
    /// </summary>
    public int FillPercent => Hall.Capacity > 0
        ? (int)Math.Round(Students.Count * 100.0 / Hall.Capacity) : 0;
    public bool IsOverCapacity => Students.Count > Hall.Capacity;
    /// <summary>
    /// Near the limit means at least 80% full but not over capacity: with capacity 40, 32 to 40
    /// students count as near, and 41 counts as over.
    /// </summary>
    public bool IsNearCapacity => !IsOverCapacity && Hall.Capacity > 0 &&
        Students.Count >= Hall.Capacity * 0.8;
    public string StatusLabel => IsOverCapacity ? "Over capacity"
        : IsNearCapacity ? "Near limit" : "Healthy";
}

public sealed class StudentHallRow
{
    public StudentHallRow(Student student)
        : this(student, null, null) { }

    public StudentHallRow(Student student, AppState? state, DateTime? assignedAt = null)
    {
        Student = student;
        // Display names are looked up once in the given state; when there is no state or no match,
        // the raw id is shown instead.
        _stageName = state?.Stages.FirstOrDefault(s => s.Id == student.StageId)?.Name ?? student.StageId;
        _departmentName = state?.Departments.FirstOrDefault(d => d.Id == student.DepartmentId)?.Name ?? student.DepartmentId;
        _collegeName = state?.Colleges.FirstOrDefault(c => c.Id == student.CollegeId)?.Name ?? student.CollegeId;
        AssignedAt = assignedAt;
    }

    public Student Student { get; }
    public int Number { get; internal set; }
    public string FullName => Student.FullName;
    public string StudentNumber => Student.StudentNumber;
    public string Gender => Student.Gender;

    private readonly string _stageName;
    private readonly string _departmentName;
    private readonly string _collegeName;

    public string StageName => _stageName;
    public string DepartmentName => _departmentName;
    public string CollegeName => _collegeName;
    public string Status => Student.Status;
    public DateTime? AssignedAt { get; }
    /// <summary>
    /// Uses a 12-hour clock with AM/PM, and is empty for unassigned rows.
    /// </summary>
    public string AssignedAtText => AssignedAt?.ToString("hh:mm tt") ?? string.Empty;

    public string Initials
    {
        get
        {
            // Splits on spaces and drops empty parts: "ab cd ef" gives "AC", "ab" gives "A", and
            // an empty or blank name gives "?".
            var p = Student.FullName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            return p.Length >= 2 ? $"{p[0][0]}{p[1][0]}".ToUpperInvariant()
                : p.Length == 1 && p[0].Length > 0 ? p[0][0].ToString().ToUpperInvariant() : "?";
        }
    }
}
