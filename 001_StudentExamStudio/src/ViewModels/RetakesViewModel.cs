/*
 * Lists the active students for one chosen subject and lets staff record, change or remove a
 * retake mark for each, keeping those marks in the shared state held by MainViewModel. OnActivated
 * reloads the subjects and the college filter list, and picking a subject derives default college,
 * department and stage filters from it. Each filter list is rebuilt from the one above it: college
 * narrows departments and department narrows stages. Every filter or search change ends in
 * RefreshStudents, which rebuilds the rows from scratch. The mark and clear commands edit the
 * SubjectRetakes records, save the state, then refresh so the rows and counts show the change.
 */
using System.Collections.ObjectModel;
using StudentExamStudio.Models;

namespace StudentExamStudio.ViewModels
{
    public sealed class RetakesViewModel : ViewModelBase
    {
        /// <summary>
        /// These exact strings are stored in SubjectRetake.Type and compared case-sensitively by
        /// NormalizeType and the count properties.
        /// </summary>
        public const string SecondRoundType = "Second Round";
        public const string RepeaterType = "Repeater";

        /// <summary>
        /// The "All" entries are static and shared, sit first in each filter list, and have a blank
        /// Id, which every filter check treats as applying no filter.
        /// </summary>
        private static readonly College AllColleges = new() { Id = "", Name = "All Colleges" };
        private static readonly Department AllDepartments = new() { Id = "", Name = "All Departments" };
        private static readonly Stage AllStages = new() { Id = "", Name = "All Stages" };

        /// <summary>
        /// Supplies State, which holds subjects, students, hierarchy and retake records, and
        /// SaveState, which is called after every mark change.
        /// </summary>
        private readonly MainViewModel _main;

        private ObservableCollection<Subject> _subjects = [];
        private ObservableCollection<RetakeStudentRow> _students = [];
        private ObservableCollection<College> _collegeFilters = [];
        private ObservableCollection<Department> _departmentFilters = [];
        private ObservableCollection<Stage> _stageFilters = [];
        private Subject? _selectedSubject;
        private College? _selectedCollege;
        private Department? _selectedDepartment;
        private Stage? _selectedStage;
        private string _searchText = string.Empty;
        private RetakeStudentRow? _selectedStudent;

        public ObservableCollection<Subject> Subjects
        {
            get => _subjects;
            set => SetProperty(ref _subjects, value);
        }

        public ObservableCollection<RetakeStudentRow> Students
        {
            get => _students;
            set => SetProperty(ref _students, value);
        }

        public ObservableCollection<College> CollegeFilters
        {
            get => _collegeFilters;
            set => SetProperty(ref _collegeFilters, value);
        }

        public ObservableCollection<Department> DepartmentFilters
        {
            get => _departmentFilters;
            set => SetProperty(ref _departmentFilters, value);
        }

        public ObservableCollection<Stage> StageFilters
        {
            get => _stageFilters;
            set => SetProperty(ref _stageFilters, value);
        }

        /// <summary>
        /// Setting a subject first derives its default filters and then refreshes once, so the rows
        /// are built against filters that already match the new subject.
        /// </summary>
        public Subject? SelectedSubject
        {
            get => _selectedSubject;
            set
            {
                if (SetProperty(ref _selectedSubject, value))
                {
                    ApplySubjectDefaultFilters();
                    RefreshStudents();
                }
            }
        }

        /// <summary>
        /// Rebuilding departments also rebuilds stages, so a college change can reset both lower
        /// selections before the refresh runs.
        /// </summary>
        public College? SelectedCollege
        {
            get => _selectedCollege;
            set
            {
                if (SetProperty(ref _selectedCollege, value))
                {
                    RebuildDepartmentFilters();
                    RefreshStudents();
                }
            }
        }

        public Department? SelectedDepartment
        {
            get => _selectedDepartment;
            set
            {
                if (SetProperty(ref _selectedDepartment, value))
                {
                    RebuildStageFilters();
                    RefreshStudents();
                }
            }
        }

        public Stage? SelectedStage
        {
            get => _selectedStage;
            set
            {
                if (SetProperty(ref _selectedStage, value))
                    RefreshStudents();
            }
        }

        public string SearchText
        {
            get => _searchText;
            set
            {
                if (SetProperty(ref _searchText, value))
                    RefreshStudents();
            }
        }

        /// <summary>
        /// The mark commands depend on this selection, so they are told to recheck whether they can
        /// run whenever it changes.
        /// </summary>
        public RetakeStudentRow? SelectedStudent
        {
            get => _selectedStudent;
            set
            {
                if (SetProperty(ref _selectedStudent, value))
                {
                    MarkSecondRoundCmd.RaiseCanExecuteChanged();
                    MarkRepeaterCmd.RaiseCanExecuteChanged();
                    ClearMarkCmd.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// These count only the rows that pass the current filters, not every mark stored for the
        /// subject.
        /// </summary>
        public int SecondRoundCount => Students.Count(x => x.Type == SecondRoundType);
        public int RepeaterCount => Students.Count(x => x.Type == RepeaterType);
        public int TotalMarkedCount => SecondRoundCount + RepeaterCount;
        public string SubjectHint => SelectedSubject == null
            ? "Select a subject to manage second-round and repeating students."
            : $"{SelectedSubject.Name} - {Students.Count} student(s)";

        public RelayCommand MarkSecondRoundCmd { get; }
        public RelayCommand MarkRepeaterCmd { get; }
        public RelayCommand ClearMarkCmd { get; }
        public RelayCommand ClearSearchCmd { get; }
        public RelayCommand ResetFiltersCmd { get; }

        public RetakesViewModel(MainViewModel main)
        {
            _main = main;
            MarkSecondRoundCmd = new RelayCommand(() => MarkSelected(SecondRoundType), () => SelectedStudent != null && SelectedSubject != null);
            MarkRepeaterCmd = new RelayCommand(() => MarkSelected(RepeaterType), () => SelectedStudent != null && SelectedSubject != null);
            ClearMarkCmd = new RelayCommand(ClearSelected, () => SelectedStudent != null && SelectedSubject != null);
            ClearSearchCmd = new RelayCommand(() => SearchText = string.Empty);
            ResetFiltersCmd = new RelayCommand(ResetFilters);
        }

        /// <summary>
        /// The subject Id is captured first because Subjects is about to be replaced. College
        /// filters must exist before a subject is chosen, since ApplySubjectDefaultFilters looks up
        /// the selected college in CollegeFilters. If the setter reports no change, as when the
        /// same subject is found again, the explicit calls that follow still reapply the defaults
        /// and refresh.
        /// </summary>
        public override void OnActivated()
        {
            string? selectedId = SelectedSubject?.Id;
            Subjects = new ObservableCollection<Subject>(_main.State.Subjects.OrderBy(x => x.Name));
            RebuildCollegeFilters();
            SelectedSubject = Subjects.FirstOrDefault(x => x.Id == selectedId) ?? Subjects.FirstOrDefault();
            ApplySubjectDefaultFilters();
            RefreshStudents();
        }

        private void RefreshStudents()
        {
            if (SelectedSubject == null)
            {
                Students = [];
                RaiseCounts();
                return;
            }

            var subject = SelectedSubject;
            // Builds one retake record per student for this subject. Student Ids are grouped
            // case-insensitively and the last record wins, so records for "s1" and "S1" collapse
            // into one entry, while SubjectId is matched exactly.
            var assignments = _main.State.SubjectRetakes
                .Where(x => x.SubjectId == subject.Id)
                .GroupBy(x => x.StudentId, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(x => x.Key, x => x.Last(), StringComparer.OrdinalIgnoreCase);

            // Only students whose Status is "Active", in any letter case, are listed.
            IEnumerable<Student> query = _main.State.Students.Where(x => string.Equals(x.Status, "Active", StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(SelectedCollege?.Id))
                query = query.Where(x => string.Equals(x.CollegeId, SelectedCollege.Id, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(SelectedDepartment?.Id))
                query = query.Where(x => string.Equals(x.DepartmentId, SelectedDepartment.Id, StringComparison.OrdinalIgnoreCase));
            // A specific stage filter takes priority. Under "All Stages" the subject's own
            // StageId, when set, still limits the rows, so a subject at stage st2 lists only st2
            // students.
            if (!string.IsNullOrWhiteSpace(SelectedStage?.Id))
                query = query.Where(x => string.Equals(x.StageId, SelectedStage.Id, StringComparison.OrdinalIgnoreCase));
            else if (!string.IsNullOrWhiteSpace(subject.StageId))
                query = query.Where(x => string.Equals(x.StageId, subject.StageId, StringComparison.OrdinalIgnoreCase));
            // The search matches a substring of either the full name or the student number,
            // ignoring case.
            if (!string.IsNullOrWhiteSpace(SearchText))
                query = query.Where(x => x.FullName.Contains(SearchText, StringComparison.OrdinalIgnoreCase) || x.StudentNumber.Contains(SearchText, StringComparison.OrdinalIgnoreCase));

            Students = new ObservableCollection<RetakeStudentRow>(
                query.OrderBy(x => x.StudentNumber, StringComparer.OrdinalIgnoreCase)
                    .Select(student =>
                    {
                        assignments.TryGetValue(student.Id, out var assignment);
                        return new RetakeStudentRow(student, NormalizeType(assignment?.Type));
                    }));
            // Rows are new objects on every refresh, so the earlier selection is found again by
            // StudentId. If that student was filtered out, the selection becomes null and the
            // commands disable.
            SelectedStudent = Students.FirstOrDefault(x => SelectedStudent?.StudentId == x.StudentId);
            RaiseCounts();
        }

        private void MarkSelected(string type)
        {
            if (SelectedSubject == null || SelectedStudent == null) return;
            string normalized = NormalizeType(type);
            // Only the last matching record, the one RefreshStudents shows, is updated and no
            // second record is added. Subject and student are both compared case-insensitively here.
            var existing = _main.State.SubjectRetakes.LastOrDefault(x =>
                string.Equals(x.SubjectId, SelectedSubject.Id, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(x.StudentId, SelectedStudent.StudentId, StringComparison.OrdinalIgnoreCase));
            if (existing == null)
            {
                _main.State.SubjectRetakes.Add(new SubjectRetake
                {
                    Id = Guid.NewGuid().ToString(),
                    SubjectId = SelectedSubject.Id,
                    StudentId = SelectedStudent.StudentId,
                    Type = normalized,
                    UpdatedAt = DateTime.Now
                });
            }
            else
            {
                existing.Type = normalized;
                existing.UpdatedAt = DateTime.Now;
            }

            // The state is saved before refreshing, so the rebuilt rows come from the state that
            // was just written.
            _main.SaveState();
            RefreshStudents();
        }

        private void ClearSelected()
        {
            if (SelectedSubject == null || SelectedStudent == null) return;
            // Every matching record is removed, so duplicate records for the pair are cleared
            // together and the row then shows "-".
            _main.State.SubjectRetakes.RemoveAll(x =>
                string.Equals(x.SubjectId, SelectedSubject.Id, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(x.StudentId, SelectedStudent.StudentId, StringComparison.OrdinalIgnoreCase));
            _main.SaveState();
            RefreshStudents();
        }

        /// <summary>
        /// The counts and hint are computed on read and store nothing, so they must be announced by
        /// hand after Students changes.
        /// </summary>
        private void RaiseCounts()
        {
            OnPropertyChanged(nameof(SecondRoundCount));
            OnPropertyChanged(nameof(RepeaterCount));
            OnPropertyChanged(nameof(TotalMarkedCount));
            OnPropertyChanged(nameof(SubjectHint));
        }

        private void ResetFilters()
        {
            ApplySubjectDefaultFilters();
            RefreshStudents();
        }

        /// <summary>
        /// Without a subject, the setters reset each filter to its "All" entry, and each setter
        /// triggers its own refresh.
        /// </summary>
        private void ApplySubjectDefaultFilters()
        {
            if (SelectedSubject == null)
            {
                SelectedCollege = CollegeFilters.FirstOrDefault();
                SelectedDepartment = DepartmentFilters.FirstOrDefault();
                SelectedStage = StageFilters.FirstOrDefault();
                return;
            }

            // The hierarchy is walked upward from the subject. The stage's DepartmentId is
            // preferred over the subject's own, then the college comes from the department. For
            // example, stage st2 gives department d1, and d1 gives college c3.
            var stage = _main.State.Stages.FirstOrDefault(x => x.Id == SelectedSubject.StageId);
            var department = _main.State.Departments.FirstOrDefault(x => x.Id == (stage?.DepartmentId ?? SelectedSubject.DepartmentId));
            var college = _main.State.Colleges.FirstOrDefault(x => x.Id == department?.CollegeId);

            // Backing fields are written directly with manual notifications so the setters'
            // refreshes do not run three times. The order college, departments, department,
            // stages, stage matters because each list is built from the selection above it. A
            // missing match falls back to the "All" entry.
            _selectedCollege = CollegeFilters.FirstOrDefault(x => x.Id == college?.Id) ?? CollegeFilters.FirstOrDefault();
            OnPropertyChanged(nameof(SelectedCollege));
            RebuildDepartmentFilters();
            // RebuildDepartmentFilters has already picked a department, and this overrides it with
            // the one derived from the subject.
            _selectedDepartment = DepartmentFilters.FirstOrDefault(x => x.Id == department?.Id) ?? DepartmentFilters.FirstOrDefault();
            OnPropertyChanged(nameof(SelectedDepartment));
            RebuildStageFilters();
            _selectedStage = StageFilters.FirstOrDefault(x => x.Id == stage?.Id) ?? StageFilters.FirstOrDefault();
            OnPropertyChanged(nameof(SelectedStage));
        }

        private void RebuildCollegeFilters()
        {
            var list = new List<College> { AllColleges };
            list.AddRange(_main.State.Colleges.OrderBy(x => x.Name));
            CollegeFilters = new ObservableCollection<College>(list);
        }

        private void RebuildDepartmentFilters()
        {
            var list = new List<Department> { AllDepartments };
            // A college with a blank Id lists every department. Otherwise department CollegeId
            // must equal the college Id exactly.
            var source = string.IsNullOrWhiteSpace(SelectedCollege?.Id)
                ? _main.State.Departments
                : _main.State.Departments.Where(x => x.CollegeId == SelectedCollege.Id);
            list.AddRange(source.OrderBy(x => x.Name));
            DepartmentFilters = new ObservableCollection<Department>(list);
            // The new list holds different instances, so a kept selection is swapped for the
            // matching instance by Id so the bound combo box can find it. If no instance matches,
            // the selection falls back to "All Departments".
            if (SelectedDepartment != null && DepartmentFilters.Any(x => x.Id == SelectedDepartment.Id))
                _selectedDepartment = DepartmentFilters.First(x => x.Id == SelectedDepartment.Id);
            else
                _selectedDepartment = DepartmentFilters.FirstOrDefault();
            OnPropertyChanged(nameof(SelectedDepartment));
            RebuildStageFilters();
        }

        private void RebuildStageFilters()
        {
            var list = new List<Stage> { AllStages };
            var source = string.IsNullOrWhiteSpace(SelectedDepartment?.Id)
                ? _main.State.Stages
                : _main.State.Stages.Where(x => x.DepartmentId == SelectedDepartment.Id);
            // Stages are listed by Level first, then alphabetically within a level.
            list.AddRange(source.OrderBy(x => x.Level).ThenBy(x => x.Name));
            StageFilters = new ObservableCollection<Stage>(list);
            if (SelectedStage != null && StageFilters.Any(x => x.Id == SelectedStage.Id))
                _selectedStage = StageFilters.First(x => x.Id == SelectedStage.Id);
            else
                _selectedStage = StageFilters.FirstOrDefault();
            OnPropertyChanged(nameof(SelectedStage));
        }

        /// <summary>
        /// Only the two exact type strings survive. Anything else, including null, a missing record
        /// or "repeater" in lower case, becomes empty, which DisplayType shows as "-".
        /// </summary>
        private static string NormalizeType(string? value) => value == RepeaterType ? RepeaterType : value == SecondRoundType ? SecondRoundType : string.Empty;
    }

    /// <summary>
    /// A read-only snapshot of one student with its retake type for the selected subject. A changed
    /// mark appears only after RefreshStudents builds new rows.
    /// </summary>
    public sealed class RetakeStudentRow
    {
        public RetakeStudentRow(Student student, string type)
        {
            StudentId = student.Id;
            StudentNumber = student.StudentNumber;
            StudentName = student.FullName;
            Gender = student.Gender;
            StudyType = student.StudyType;
            Type = type;
        }

        public string StudentId { get; }
        public string StudentNumber { get; }
        public string StudentName { get; }
        public string Gender { get; }
        public string StudyType { get; }
        public string Type { get; }
        public string DisplayType => string.IsNullOrWhiteSpace(Type) ? "-" : Type;
    }
}
