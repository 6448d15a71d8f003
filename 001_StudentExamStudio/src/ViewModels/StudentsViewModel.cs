/*
 * Backs the student register screen. Every change is written into the shared application state
 * held by the main view model, saved through it, and then copied back in by OnActivated, so the
 * grid, the counts and the filter lists always rebuild from that state. Three college, department
 * and stage cascades work the same way: setting the parent resets the child's option list and
 * clears the child. Form saves, deletions and spreadsheet imports all end by calling SaveState and
 * then OnActivated. Numbers that are blank or already taken are replaced with the next free
 * numeric student number.
 */
using System.Collections.ObjectModel;
using System.Text;
using System.Windows.Input;
using ClosedXML.Excel;
using Microsoft.Win32;
using System.Windows;
using StudentExamStudio.Models;

namespace StudentExamStudio.ViewModels
{
    public sealed class StudentsViewModel : ViewModelBase
    {
        /// <summary>
        /// Gives access to State, Dialogs and SaveState. Every list below is rebuilt from
        /// _main.State rather than kept in sync by hand.
        /// </summary>
        private readonly MainViewModel _main;

        /// <summary>
        /// Copy of state.Students made in OnActivated. Filters and counts read this copy, and
        /// changes go to the state first and reach here only on the next OnActivated.
        /// </summary>
        private ObservableCollection<Student> _students = new();

        /// <summary>
        /// ApplyFilter replaces this collection as a whole on each run, so bindings get one
        /// property change instead of many item events.
        /// </summary>
        private ObservableCollection<Student> _filteredStudents = new();
        public ObservableCollection<Student> FilteredStudents
        {
            get => _filteredStudents;
            set => SetProperty(ref _filteredStudents, value);
        }

        // ── College dropdown in the drawer ──
        private ObservableCollection<College> _colleges = new();
        public ObservableCollection<College> Colleges
        {
            get => _colleges;
            set => SetProperty(ref _colleges, value);
        }

        // Cascaded option lists shown in the drawer
        private ObservableCollection<Department> _departments = new();
        /// <summary>
        /// Option list for the form's department box. RefreshDepartments rebuilds it whenever
        /// FCollege changes.
        /// </summary>
        public ObservableCollection<Department> FilteredDepartments
        {
            get => _departments;
            set => SetProperty(ref _departments, value);
        }

        private ObservableCollection<Stage> _stages = new();
        public ObservableCollection<Stage> FilteredStages
        {
            get => _stages;
            set => SetProperty(ref _stages, value);
        }

        // ── Selection ─────────────────────────────────────────────────────────────
        private Student? _selectedStudent;
        public Student? SelectedStudent
        {
            get => _selectedStudent;
            set
            {
                // Returns early so re-selecting the same row raises no events and skips the
                // command requery.
                if (Equals(_selectedStudent, value)) return;
                _selectedStudent = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(HasSelection));
                // Makes WPF re-ask EditCmd and DeleteCmd whether they can run, because both depend
                // on HasSelection.
                CommandManager.InvalidateRequerySuggested();
            }
        }

        // ── Search & filter ───────────────────────────────────────────────────────
        private string _searchText = string.Empty;
        public string SearchText
        {
            get => _searchText;
            set
            {
                // ApplyFilter runs on every set, even when SetProperty finds the value unchanged.
                SetProperty(ref _searchText, value);
                ApplyFilter();
            }
        }

        private string _filterStatus = "All";
        public string FilterStatus
        {
            get => _filterStatus;
            set
            {
                SetProperty(ref _filterStatus, value);
                ApplyFilter();
            }
        }

        private ObservableCollection<Department> _filterDepartmentOptions = new();
        public ObservableCollection<Department> FilterDepartmentOptions
        {
            get => _filterDepartmentOptions;
            set
            {
                SetProperty(ref _filterDepartmentOptions, value);
            }
        }

        /// <summary>
        /// Sentinel with an empty Id, placed first in the department filter list. ApplyFilter
        /// treats an empty Id as no department filter. It is static, so every instance shares the
        /// same object, and restoring a selection by Id finds it.
        /// </summary>
        private static readonly Department AllDepartments = new Department{ Id = string.Empty, Name = "All Departments"};

        private ObservableCollection<Stage> _filterStageOptions = new();
        public ObservableCollection<Stage> FilterStageOptions
        {
            get => _filterStageOptions;
            set
            {
                SetProperty(ref _filterStageOptions, value);
            }
        }

        /// <summary>
        /// Sentinel with an empty Id, placed first in the stage filter list. ApplyFilter treats it
        /// as no stage filter.
        /// </summary>
        private static readonly Stage AllStages = new Stage{ Id = string.Empty, Name = "All Stages"};

        private Department? _filterDepartment;
        public Department? FilterDepartment
        {
            get => _filterDepartment;
            set
            {
                // The stage options are rebuilt before filtering, so a stage outside the new
                // department is replaced by AllStages and does not hide every row.
                SetProperty(ref _filterDepartment, value);
                RebuildFilterStageOptions();
                ApplyFilter();
            }
        }

        private Stage? _filterStage;
        public Stage? FilterStage
        {
            get => _filterStage;
            set
            {
                SetProperty(ref _filterStage, value);
                ApplyFilter();
            }
        }

        // ── Form ─────────────────────────────────────────────────────────────────

        private string _fFirstName = string.Empty;
        public string FFirstName { get => _fFirstName; set => SetProperty(ref _fFirstName, value); }

        private string _fMiddleName = string.Empty;
        public string FMiddleName { get => _fMiddleName; set => SetProperty(ref _fMiddleName, value); }

        private string _fLastName = string.Empty;
        public string FLastName { get => _fLastName; set => SetProperty(ref _fLastName, value); }

        private string _fStudentNumber = string.Empty;
        public string FStudentNumber { get => _fStudentNumber; set => SetProperty(ref _fStudentNumber, value); }

        private string _fPhone = string.Empty;
        public string FPhone { get => _fPhone; set => SetProperty(ref _fPhone, value); }

        private string _fEmail = string.Empty;
        public string FEmail { get => _fEmail; set => SetProperty(ref _fEmail, value); }

        private string _fGender = StudentExamStudio.Models.Gender.Male;
        public string FGender { get => _fGender; set => SetProperty(ref _fGender, value); }

        private string _fStudyType = StudentExamStudio.Models.StudyType.Morning;
        public string FStudyType { get => _fStudyType; set => SetProperty(ref _fStudyType, value); }

        private string _fStatus = StudentExamStudio.Models.StudentStatus.Active;
        public string FStatus { get => _fStatus; set => SetProperty(ref _fStatus, value); }

        private College? _fCollege;
        public College? FCollege
        {
            get => _fCollege;
            set
            {
                // Changing the college clears FDepartment through RefreshDepartments, which in
                // turn clears FStage. Any change resets the whole chain below it.
                SetProperty(ref _fCollege, value);
                RefreshDepartments();
            }
        }

        private Department? _fDepartment;
        public Department? FDepartment
        {
            get => _fDepartment;
            set
            {
                // Rebuilds the stage list for the new department and clears FStage.
                SetProperty(ref _fDepartment, value);
                RefreshStages();
            }
        }

        private Stage? _fStage;
        public Stage? FStage
        {
            get => _fStage;
            set => SetProperty(ref _fStage, value);
        }

        // Dropdown items
        public List<string> GenderOptions { get; } = new() { Gender.Male, Gender.Female };
        public List<string> StudyTypeOptions { get; } = new() { StudyType.Morning, StudyType.Evening };
        public List<string> StatusOptions { get; } =
            new() { StudentStatus.Active, StudentStatus.Inactive, StudentStatus.Graduated, StudentStatus.Withdrawn };
        public List<string> FilterStatusOptions { get; } =
            new() { "All", StudentStatus.Active, StudentStatus.Inactive, StudentStatus.Graduated, StudentStatus.Withdrawn };

        // ── State ─────────────────────────────────────────────────────────────────
        private string _formTitle = "Add New Student";
        public string FormTitle { get => _formTitle; set => SetProperty(ref _formTitle, value); }

        private string _importFilePath = string.Empty;
        public string ImportFilePath { get => _importFilePath; set => SetProperty(ref _importFilePath, value); }

        /// <summary>
        /// Kept as text. ImportFromExcel reads only its digits, so "S-24010" starts numbering at
        /// 24010.
        /// </summary>
        private string _importStartingNumber = string.Empty;
        public string ImportStartingNumber
        {
            get => _importStartingNumber;
            set => SetProperty(ref _importStartingNumber, value);
        }

        private string _importDefaultStatus = StudentExamStudio.Models.StudentStatus.Active;
        public string ImportDefaultStatus
        {
            get => _importDefaultStatus;
            set => SetProperty(ref _importDefaultStatus, value);
        }
        private College? _importCollege;
        public College? ImportCollege
        {
            get => _importCollege;
            set
            {
                // Same cascade as the form: a new college rebuilds ImportDepartments and clears
                // ImportDepartment, which clears ImportStage.
                SetProperty(ref _importCollege, value);
                RefreshImportDepartments();
            }
        }

        private Department? _importDepartment;
        public Department? ImportDepartment
        {
            get => _importDepartment;
            set
            {
                SetProperty(ref _importDepartment, value);
                RefreshImportStages();
            }
        }

        private Stage? _importStage;
        public Stage? ImportStage
        {
            get => _importStage;
            set => SetProperty(ref _importStage, value);
        }

        private ObservableCollection<Department> _importDepartments = new();
        public ObservableCollection<Department> ImportDepartments
        {
            get => _importDepartments;
            set => SetProperty(ref _importDepartments, value);
        }

        private ObservableCollection<Stage> _importStages = new();
        public ObservableCollection<Stage> ImportStages
        {
            get => _importStages;
            set => SetProperty(ref _importStages, value);
        }

        /// <summary>
        /// Id of the student being edited. It is null while adding a student, and SaveStudent uses
        /// it to find the target record in the state.
        /// </summary>
        private string? _editingId;
        private bool _isEditing;
        private bool _isDrawerOpen;
        public bool HasSelection => SelectedStudent != null;
        public string SaveButtonText => IsEditing ? "Save Student" : "Add Student";

        public bool IsEditing
        {
            get => _isEditing;
            set
            {
                SetProperty(ref _isEditing, value);
                // SaveButtonText is computed from IsEditing, so its change must be raised by hand
                // here.
                OnPropertyChanged(nameof(SaveButtonText));
            }
        }

        public bool IsDrawerOpen
        {
            get => _isDrawerOpen;
            set
            {
                SetProperty(ref _isDrawerOpen, value);
                // CanSave reads IsDrawerOpen, so SaveCmd's enabled state is refreshed whenever the
                // drawer opens or closes.
                CommandManager.InvalidateRequerySuggested();
            }
        }

        private bool _isImportDrawerOpen;
        public bool IsImportDrawerOpen
        {
            get => _isImportDrawerOpen;
            set
            {
                SetProperty(ref _isImportDrawerOpen, value);
                CommandManager.InvalidateRequerySuggested();
            }
        }

        // ── Stat properties ───────────────────────────────────────────────────────


        public int TotalCount => _students.Count;
        public int ActiveCount => _students.Count(s => s.Status == StudentStatus.Active);
        /// <summary>
        /// Counts every student whose status is not Active, so Graduated and Withdrawn students are
        /// included here.
        /// </summary>
        public int InactiveCount => _students.Count(s => s.Status != StudentStatus.Active);
        /// <summary>
        /// A computed count with no setter. ApplyFilter and OnActivated raise its change
        /// notification explicitly.
        /// </summary>
        public int FilteredCount => FilteredStudents.Count;

        // ── Commands ──────────────────────────────────────────────────────────────

        public RelayCommand AddCmd { get; }
        public RelayCommand EditCmd { get; }
        public RelayCommand DeleteCmd { get; }
        public RelayCommand SaveCmd { get; }
        public RelayCommand CancelCmd { get; }
        public RelayCommand ClearSearchCmd { get; }
        public RelayCommand ImportExcelCmd { get; }
        public RelayCommand BrowseImportExcelCmd { get; }
        public RelayCommand DownloadImportTemplateCmd { get; }
        public RelayCommand RunImportExcelCmd { get; }
        public RelayCommand CancelImportCmd { get; }

        // ── Constructor ───────────────────────────────────────────────────────────

        public StudentsViewModel(MainViewModel main)
        {
            _main = main;

            AddCmd = new RelayCommand(StartAdd);
            // Edit and Delete are enabled only while a row is selected. SelectedStudent's setter
            // triggers the requery.
            EditCmd = new RelayCommand(StartEdit, () => HasSelection);
            DeleteCmd = new RelayCommand(DeleteSelected, () => HasSelection);
            // Save is enabled only while the form drawer is open.
            SaveCmd = new RelayCommand(SaveStudent, CanSave);
            CancelCmd = new RelayCommand(ResetForm);
            ClearSearchCmd = new RelayCommand(ClearFilters);
            ImportExcelCmd = new RelayCommand(OpenImportDrawer);
            BrowseImportExcelCmd = new RelayCommand(BrowseImportExcel);
            DownloadImportTemplateCmd = new RelayCommand(CreateImportTemplate);
            // Import runs only while the import drawer is open, which is also where its college,
            // department and stage are chosen.
            RunImportExcelCmd = new RelayCommand(ImportFromExcel, () => IsImportDrawerOpen);
            CancelImportCmd = new RelayCommand(CloseImportDrawer);
        }

        // ── OnActivated ───────────────────────────────────────────────────────────

        public override void OnActivated()
        {
            // Called on navigation to the screen and again after every save, delete or import to
            // reload everything from the state.
            var state = _main.State;

            // Resolve DepartmentName / StageName from IDs
            ResolveAcademicNames(state);

            // A new collection wrapping the state's students. Later changes to state.Students
            // appear only after the next OnActivated.
            _students = new ObservableCollection<Student>(state.Students);

            Colleges = new ObservableCollection<College>(state.Colleges);

            // Populate filter option lists
            BuildFilterOptions(state);

            // Filtering runs last, once the option lists and selections are settled.
            ApplyFilter();
            OnPropertyChanged(nameof(TotalCount));
            OnPropertyChanged(nameof(ActiveCount));
            OnPropertyChanged(nameof(InactiveCount));
            OnPropertyChanged(nameof(FilteredCount));

        }

        /// <summary>
        /// Writes display names onto each student in the state. An id with no match gives an empty
        /// name instead of throwing. ToDictionary throws ArgumentException if two departments or
        /// two stages share an Id.
        /// </summary>
        private static void ResolveAcademicNames(AppState state)
        {
            var deptMap = state.Departments.ToDictionary(d => d.Id, d => d.Name);
            var stageMap = state.Stages.ToDictionary(s => s.Id, s => s.Name);

            foreach (Student s in state.Students)
            {
                s.DepartmentName = deptMap.TryGetValue(s.DepartmentId, out var dn) ? dn : string.Empty;
                s.StageName = stageMap.TryGetValue(s.StageId, out var sn) ? sn : string.Empty;
            }
        }

        // ── Filter ────────────────────────────────────────────────────────────────

        private void ApplyFilter()
        {
            // Each condition below narrows the query in turn. The query is lazy, so it is
            // evaluated once, when the new collection is built.
            IEnumerable<Student> source = _students.AsEnumerable();

            // Matches the name ignoring case. Student number and phone are matched
            // case-sensitively as substrings, so "240" finds 24001 and 24015.
            if (!string.IsNullOrWhiteSpace(SearchText))
                source = source.Where(s =>
                    s.FullName.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ||
                    s.StudentNumber.Contains(SearchText) ||
                    s.Phone.Contains(SearchText));

            // "All" is the first entry of FilterStatusOptions and turns the status filter off.
            if (FilterStatus != "All")
                source = source.Where(s => s.Status == FilterStatus);

            // A null selection or the AllDepartments sentinel with its empty Id leaves the
            // department filter off.
            if (FilterDepartment != null && !string.IsNullOrEmpty(FilterDepartment.Id))
                source = source.Where(s => s.DepartmentId == FilterDepartment.Id);

            if (FilterStage != null && !string.IsNullOrEmpty(FilterStage.Id))
                source = source.Where(s => s.StageId == FilterStage.Id);

            FilteredStudents = new ObservableCollection<Student>(source);
            OnPropertyChanged(nameof(FilteredCount));
        }

        /// <summary>
        /// Rebuilds the department filter list with AllDepartments first, then reselects the
        /// previous department by Id, or AllDepartments if it is gone.
        /// </summary>
        private void BuildFilterOptions(AppState state)
        {
            string? prevDeptId = _filterDepartment?.Id;

            var deptList = new List<Department> { AllDepartments };
            deptList.AddRange(state.Departments);
            FilterDepartmentOptions = new ObservableCollection<Department>(deptList);

            // Restore selection without triggering ApplyFilter
            _filterDepartment = FilterDepartmentOptions.FirstOrDefault(d => d.Id == prevDeptId)
                                ?? AllDepartments;
            OnPropertyChanged(nameof(FilterDepartment));
            // Needed here because the setter was bypassed: stages must match the restored
            // department.
            RebuildFilterStageOptions();
        }

        /// <summary>
        /// Resets search, status and department by writing the fields directly and raising the
        /// changes by hand, so ApplyFilter runs once at the end rather than once per property.
        /// </summary>
        private void ClearFilters()
        {
            _searchText = string.Empty;
            OnPropertyChanged(nameof(SearchText));
            _filterStatus = "All";
            OnPropertyChanged(nameof(FilterStatus));
            _filterDepartment = AllDepartments;
            OnPropertyChanged(nameof(FilterDepartment));
            // The stage filter goes back to All too, before the list is rebuilt for All
            // departments.
            _filterStage = AllStages;
            RebuildFilterStageOptions();
            ApplyFilter();
        }
        /// <summary>
        /// Lists every stage for All departments, or only the selected department's stages, with
        /// AllStages first. The previous stage is kept when it is still in the list. Otherwise the
        /// selection falls back to AllStages.
        /// </summary>
        private void RebuildFilterStageOptions()
        {
            var state = _main.State;
            string? prevStageId = _filterStage?.Id;

            var stageList = new List<Stage> { AllStages };
            var filtered = (_filterDepartment != null && !string.IsNullOrEmpty(_filterDepartment.Id))
                ? state.Stages.Where(st => st.DepartmentId == _filterDepartment.Id)
                : state.Stages;
            stageList.AddRange(filtered);
            FilterStageOptions = new ObservableCollection<Stage>(stageList);

            // Assigned to the field to skip the FilterStage setter's ApplyFilter. Callers run
            // ApplyFilter themselves.
            _filterStage = FilterStageOptions.FirstOrDefault(st => st.Id == prevStageId)
                           ?? AllStages;
            OnPropertyChanged(nameof(FilterStage));
        }

        // ── Form helpers ──────────────────────────────────────────────────────────

        private void RefreshDepartments()
        {
            // With no college selected, every department is offered. Otherwise only departments
            // whose CollegeId matches are offered.
            var state = _main.State;
            FilteredDepartments = new ObservableCollection<Department>(
                FCollege == null
                    ? state.Departments
                    : state.Departments.Where(d => d.CollegeId == FCollege.Id));
            // Goes through the property setter, so RefreshStages runs and FStage is cleared too.
            FDepartment = null;
        }

        /// <summary>
        /// With no department selected, every stage is offered. Otherwise only stages of that
        /// department are offered. The current stage is always cleared.
        /// </summary>
        private void RefreshStages()
        {
            var state = _main.State;
            FilteredStages = new ObservableCollection<Stage>(
                FDepartment == null
                    ? state.Stages
                    : state.Stages.Where(st => st.DepartmentId == FDepartment.Id));
            FStage = null;
        }

        /// <summary>
        /// ResetForm runs first because it blanks FStudentNumber. The generated number is then
        /// written into the cleared form.
        /// </summary>
        private void StartAdd()
        {
            ResetForm();
            FStudentNumber = GenerateNextStudentNumber();
            FormTitle = "Add New Student";
            IsEditing = false;
            IsDrawerOpen = true;
        }

        /// <summary>
        /// Fills the form from the selected student. The cascade must go college, then department,
        /// then stage, because setting each parent clears its child.
        /// </summary>
        private void StartEdit()
        {
            if (SelectedStudent == null) return;
            var s = SelectedStudent;

            _editingId = s.Id;
            FFirstName = s.FirstName;
            FMiddleName = s.MiddleName;
            FLastName = s.LastName;
            FStudentNumber = s.StudentNumber;
            FPhone = s.Phone;
            FEmail = s.Email ?? string.Empty;
            FGender = s.Gender;
            // Students with a blank study type are shown as Morning, so the combo box has a valid
            // value.
            FStudyType = string.IsNullOrWhiteSpace(s.StudyType) ? StudyType.Morning : s.StudyType;
            FStatus = s.Status;

            // If the student's CollegeId matches no college, FCollege is null and the department
            // list shows every department.
            FCollege = Colleges.FirstOrDefault(c => c.Id == s.CollegeId);
            RefreshDepartments();
            // Looked up in the freshly filtered list. A department outside the chosen college
            // stays unselected, and saving is then blocked by ValidateAcademicSelection.
            FDepartment = FilteredDepartments.FirstOrDefault(d => d.Id == s.DepartmentId);
            RefreshStages();
            FStage = FilteredStages.FirstOrDefault(st => st.Id == s.StageId);

            FormTitle = "Edit Student Details";
            IsEditing = true;
            IsDrawerOpen = true;
        }

        private bool CanSave() => IsDrawerOpen;

        /// <summary>
        /// Validates, then either updates the record with _editingId or appends a new one. After
        /// that it saves, reloads through OnActivated and closes the form.
        /// </summary>
        private void SaveStudent()
        {
            // A first name is the only required text field. Last name, phone and email may be
            // blank.
            if (string.IsNullOrWhiteSpace(FFirstName))
            {
                _main.Dialogs.Show("First name is required.", "Validation",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!ValidateAcademicSelection())
                return;

            var state = _main.State;

            if (IsEditing && _editingId != null)
            {
                var target = state.Students.FirstOrDefault(s => s.Id == _editingId);
                // If the record was removed from the state meanwhile, nothing is saved and the
                // drawer stays open.
                if (target == null) return;
                // An edited number may not be one that another student already has.
                if (state.Students.Any(s => s.Id != _editingId && s.StudentNumber == FStudentNumber.Trim()))
                {
                    _main.Dialogs.Show("This student number is already used by another student.", "Validation",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                MapForm(target);
            }
            else
            {
                // For new students, a blank or already used number is replaced. If 24003 is taken
                // and the highest parsable number is 24010, the student gets 24011.
                if (string.IsNullOrWhiteSpace(FStudentNumber))
                    FStudentNumber = GenerateNextStudentNumber();

                if (state.Students.Any(s => s.StudentNumber == FStudentNumber))
                    FStudentNumber = GenerateNextStudentNumber();

                var newStudent = new Student { Id = Guid.NewGuid().ToString() };
                MapForm(newStudent);
                state.Students.Add(newStudent);
            }

            // Persists first, then reloads the screen from the saved state, then closes the form.
            _main.SaveState();
            OnActivated();
            ResetForm();
        }

        /// <summary>
        /// Copies trimmed form values onto a student. Missing selections become empty Ids. A blank
        /// email is stored as null, and the study type goes through NormalizeStudyType.
        /// </summary>
        private void MapForm(Student s)
        {
            s.FirstName = FFirstName.Trim();
            s.MiddleName = FMiddleName.Trim();
            s.LastName = FLastName.Trim();
            // A second chance at numbering, in case the form number was blanked after
            // SaveStudent's check.
            s.StudentNumber = string.IsNullOrWhiteSpace(FStudentNumber)
                ? GenerateNextStudentNumber()
                : FStudentNumber.Trim();
            s.Phone = FPhone.Trim();
            s.Email = string.IsNullOrWhiteSpace(FEmail) ? null : FEmail.Trim();
            s.Gender = FGender;
            s.StudyType = NormalizeStudyType(FStudyType);
            s.Status = FStatus;
            s.CollegeId = FCollege?.Id ?? string.Empty;
            s.DepartmentId = FDepartment?.Id ?? string.Empty;
            s.StageId = FStage?.Id ?? string.Empty;
        }

        /// <summary>
        /// Checks college, department and stage in that order and reports only the first missing
        /// one.
        /// </summary>
        private bool ValidateAcademicSelection()
        {
            if (FCollege == null)
            {
                _main.Dialogs.Show("Please select a college before saving the student.", "Validation",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            if (FDepartment == null)
            {
                _main.Dialogs.Show("Please select a department before saving the student.", "Validation",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            if (FStage == null)
            {
                _main.Dialogs.Show("Please select a stage before saving the student.", "Validation",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            return true;
        }

        /// <summary>
        /// After confirmation, removes the student and every record keyed by its Id: exam packets,
        /// hall assignment, subject retakes and corrections.
        /// </summary>
        private void DeleteSelected()
        {
            if (SelectedStudent == null) return;

            var result = _main.Dialogs.Show(
                $"Delete student '{SelectedStudent.FullName}'?\nAll related records will also be removed.",
                "Confirm delete",
                MessageBoxButton.YesNo, MessageBoxImage.Warning);

            if (result != MessageBoxResult.Yes) return;

            // The Id is captured before the state changes, because ResetForm later sets
            // SelectedStudent to null.
            var id = SelectedStudent.Id;

            _main.State.Students.RemoveAll(s => s.Id == id);
            _main.State.RemoveExamPacketsForStudent(id);
            _main.State.HallAssignments.RemoveAll(x => x.StudentId == id);
            _main.State.SubjectRetakes.RemoveAll(x => x.StudentId == id);
            _main.State.Corrections.RemoveAll(c => c.StudentId == id);

            _main.SaveState();
            OnActivated();
            ResetForm();
        }

        /// <summary>
        /// Clears the form and closes the drawer. Setting FCollege to null cascades and refills the
        /// department and stage lists with every option. Also clears the grid selection.
        /// </summary>
        private void ResetForm()
        {
            _editingId = null;
            IsEditing = false;
            IsDrawerOpen = false;
            // Sets each field in turn from right to left, all ending up empty.
            FFirstName = FMiddleName = FLastName = FStudentNumber = FPhone = FEmail = string.Empty;
            FGender = StudentExamStudio.Models.Gender.Male;
            FStudyType = StudentExamStudio.Models.StudyType.Morning;
            FStatus = StudentExamStudio.Models.StudentStatus.Active;
            FCollege = null;
            FDepartment = null;
            FStage = null;
            FormTitle = "Add New Student";
            SelectedStudent = null;
        }

        /// <summary>
        /// Prefills the import drawer: next free number, Active status, and the first college,
        /// department and stage.
        /// </summary>
        private void OpenImportDrawer()
        {
            ImportFilePath = string.Empty;
            ImportStartingNumber = GenerateNextStudentNumber();
            ImportDefaultStatus = StudentExamStudio.Models.StudentStatus.Active;
            // The setter already rebuilds ImportDepartments. If there are no colleges,
            // ImportCollege is null and every department is listed.
            ImportCollege = Colleges.FirstOrDefault();
            RefreshImportDepartments();
            // The department is chosen after the refresh, which would otherwise clear it.
            ImportDepartment = ImportDepartments.FirstOrDefault();
            RefreshImportStages();
            ImportStage = ImportStages.FirstOrDefault();
            IsImportDrawerOpen = true;
        }

        private void CloseImportDrawer()
        {
            IsImportDrawerOpen = false;
        }

        /// <summary>
        /// Rebuilds the import department list for ImportCollege, or all departments when it is
        /// null, and clears the department. Through its setter, the stage is cleared as well.
        /// </summary>
        private void RefreshImportDepartments()
        {
            var state = _main.State;
            ImportDepartments = new ObservableCollection<Department>(
                ImportCollege == null
                    ? state.Departments
                    : state.Departments.Where(d => d.CollegeId == ImportCollege.Id));
            ImportDepartment = null;
        }

        /// <summary>
        /// Rebuilds the import stage list for ImportDepartment, or all stages when it is null, and
        /// clears the selection.
        /// </summary>
        private void RefreshImportStages()
        {
            var state = _main.State;
            ImportStages = new ObservableCollection<Stage>(
                ImportDepartment == null
                    ? state.Stages
                    : state.Stages.Where(st => st.DepartmentId == ImportDepartment.Id));
            ImportStage = null;
        }

        private void BrowseImportExcel()
        {
            var dlg = new OpenFileDialog
            {
                Title = "Import students from Excel",
                Filter = "Excel Workbook|*.xlsx;*.xlsm"
            };
            // ShowDialog returns a nullable bool, so cancelling leaves ImportFilePath as it was.
            if (dlg.ShowDialog() == true)
                ImportFilePath = dlg.FileName;
        }

        /// <summary>
        /// Writes a one-sheet workbook whose headers match names that ImportFromExcel looks for,
        /// with two example rows. Any failure, such as a locked target file, is shown in a dialog
        /// instead of being thrown.
        /// </summary>
        private void CreateImportTemplate()
        {
            var dlg = new SaveFileDialog
            {
                Title = "Create students import template",
                Filter = "Excel Workbook|*.xlsx",
                FileName = "students_import_template.xlsx"
            };
            if (dlg.ShowDialog() != true) return;

            try
            {
                using var wb = new XLWorkbook();
                var ws = wb.Worksheets.Add("Students");
                ws.Cell(1, 1).Value = "Student Name";
                ws.Cell(1, 2).Value = "Gender";
                ws.Cell(1, 3).Value = "Study Type";
                ws.Cell(2, 1).Value = "Ahmed Ali Jasim";
                ws.Cell(2, 2).Value = Gender.Male;
                ws.Cell(2, 3).Value = StudyType.Morning;
                ws.Cell(3, 1).Value = "Sara Mohammed Abdullah";
                ws.Cell(3, 2).Value = Gender.Female;
                ws.Cell(3, 3).Value = StudyType.Evening;
                // Styles only the three header cells A1 to C1.
                ws.Range("A1:C1").Style.Font.Bold = true;
                ws.Range("A1:C1").Style.Fill.BackgroundColor = XLColor.FromHtml("#DCE7F4");
                ws.Range("A1:C1").Style.Border.BottomBorder = XLBorderStyleValues.Medium;
                // Adds dropdown validation, hides the unused columns and freezes the header row.
                ApplyStudentTemplateRules(ws);
                ws.Columns().AdjustToContents();
                wb.SaveAs(dlg.FileName);
                _main.Dialogs.Show("Excel template created:\n" + dlg.FileName,
                    "Template created", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                _main.Dialogs.Show("Could not create Excel template: " + ex.Message,
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Limits Gender and Study Type in rows 2 to 1000 to an in-cell list of the two allowed
        /// values. Typing anything else shows the given error in Excel.
        /// </summary>
        private static void ApplyStudentTemplateRules(IXLWorksheet ws)
        {
            // The list formula is the two values in quotes, separated by a comma, as Excel expects
            // for an inline list.
            var genderRule = ws.Range("B2:B1000").CreateDataValidation();
            genderRule.List("\"" + Gender.Male + "," + Gender.Female + "\"");
            // With IgnoreBlanks off, the validation applies to empty cells as well.
            genderRule.IgnoreBlanks = false;
            genderRule.ShowErrorMessage = true;
            genderRule.ErrorTitle = "Invalid gender";
            genderRule.ErrorMessage = "Choose " + Gender.Male + " or " + Gender.Female + " from the list.";

            var studyRule = ws.Range("C2:C1000").CreateDataValidation();
            studyRule.List("\"" + StudyType.Morning + "," + StudyType.Evening + "\"");
            studyRule.IgnoreBlanks = false;
            studyRule.ShowErrorMessage = true;
            studyRule.ErrorTitle = "Invalid study type";
            studyRule.ErrorMessage = "Choose " + StudyType.Morning + " or " + StudyType.Evening + " from the list.";
            // Hides every column from D to the last Excel column, XFD, so only the three template
            // columns show.
            ws.Columns("D:XFD").Hide();
            ws.SheetView.FreezeRows(1);
        }

        /// <summary>
        /// Reads the first worksheet. Row one supplies the headers, and each later row adds one
        /// student under the chosen college, department and stage. Rows without a name are dropped,
        /// and rows whose number already exists are counted as skipped. Any exception stops the
        /// import and is reported.
        /// </summary>
        private void ImportFromExcel()
        {
            // With no file chosen, the file picker opens. If it is cancelled, the import ends
            // silently.
            if (string.IsNullOrWhiteSpace(ImportFilePath))
            {
                BrowseImportExcel();
                if (string.IsNullOrWhiteSpace(ImportFilePath)) return;
            }

            if (ImportCollege == null || ImportDepartment == null || ImportStage == null)
            {
                _main.Dialogs.Show("Please select college, department, and stage before importing.",
                    "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                int imported = 0;
                int skipped = 0;
                var state = _main.State;
                // The starting number falls back from the typed value, to the next generated
                // number, to 1. A typed "abc" has no digits, so generation decides.
                int nextNumber = TryParseStudentNumber(ImportStartingNumber) ?? TryParseStudentNumber(GenerateNextStudentNumber()) ?? 1;

                // Opening or reading the workbook can throw, for example on an unreadable file.
                // The catch below reports it.
                using var wb = new XLWorkbook(ImportFilePath);
                var ws = wb.Worksheets.First();
                // Rows are taken as headers from the first used row, wherever it sits. The loop
                // below skips exactly that row.
                var headerRow = ws.FirstRowUsed() ?? throw new InvalidDataException("The Excel file has no header row.");
                // Maps each normalized header to its column. Two headers that normalize alike,
                // such as "Email" and "E-mail", make ToDictionary throw, and the import fails with
                // that message.
                var headers = headerRow.CellsUsed().ToDictionary(c => Normalize(c.GetString()), c => c.Address.ColumnNumber);

                // Returns the column of the first alias present among the headers, or 0 when none
                // is found. Value treats 0 as an absent column.
                int GetCol(params string[] names)
                {
                    foreach (var n in names)
                        if (headers.TryGetValue(Normalize(n), out var col)) return col;
                    return 0;
                }

                // Each field accepts several header spellings. All are normalized, so "Student
                // No." and "student_no" both match "studentno".
                int cNo = GetCol("Student No", "StudentNumber", "Student No.", "Number");
                int cName = GetCol("Student Name", "Full Name", "Name", "Student");
                int cFirst = GetCol("First Name", "FirstName");
                int cMiddle = GetCol("Middle Name", "MiddleName");
                int cLast = GetCol("Last Name", "LastName");
                int cGender = GetCol("Gender");
                int cStatus = GetCol("Status");
                int cStudyType = GetCol("Study Type", "Study", "Shift", "Session");
                int cPhone = GetCol("Phone", "Mobile");
                int cEmail = GetCol("Email");

                // Each row gets fresh values. A local function reads a cell as trimmed text, or
                // empty for a missing column.
                foreach (var row in ws.RowsUsed().Skip(1))
                {
                    string Value(int col) => col <= 0 ? string.Empty : row.Cell(col).GetString().Trim();
                    // A full-name column wins. Otherwise the non-blank first, middle and last
                    // cells are joined with single spaces.
                    var fullName = FirstNotEmpty(Value(cName),
                        string.Join(" ", new[] { Value(cFirst), Value(cMiddle), Value(cLast) }.Where(x => !string.IsNullOrWhiteSpace(x))));
                    // Rows with no name are dropped without counting as skipped.
                    if (string.IsNullOrWhiteSpace(fullName)) continue;

                    // The name is split again by SplitStudentName, so a full-name column and
                    // separate name columns end up stored the same way.
                    var parts = SplitStudentName(fullName);
                    var studentNo = Value(cNo);
                    // Only blank numbers are generated. A number given in the sheet is used
                    // exactly as trimmed.
                    if (string.IsNullOrWhiteSpace(studentNo))
                        studentNo = NextAvailableStudentNumber(state, ref nextNumber);

                    // Students added from earlier rows are already in the state. A number repeated
                    // within the file is therefore skipped as well.
                    if (state.Students.Any(s => s.StudentNumber == studentNo)) { skipped++; continue; }

                    // The college, department and stage come from the drawer, never from the
                    // sheet. Gender, study type and status are mapped onto the allowed values.
                    var student = new Student
                    {
                        Id = Guid.NewGuid().ToString(),
                        StudentNumber = studentNo,
                        FirstName = parts.First,
                        MiddleName = parts.Middle,
                        LastName = parts.Last,
                        Gender = NormalizeGender(Value(cGender)),
                        StudyType = NormalizeStudyType(Value(cStudyType)),
                        Status = NormalizeStatus(FirstNotEmpty(Value(cStatus), ImportDefaultStatus)),
                        Phone = Value(cPhone),
                        Email = Value(cEmail),
                        CollegeId = ImportCollege.Id,
                        DepartmentId = ImportDepartment.Id,
                        StageId = ImportStage.Id
                    };
                    state.Students.Add(student);
                    imported++;
                }

                // Saved once after all rows. The screen is then reloaded and the drawer closed
                // before the summary appears.
                _main.SaveState();
                OnActivated();
                CloseImportDrawer();
                // The message mentions skipped rows only when at least one row was a duplicate.
                var skippedText = skipped == 0 ? $"Imported {imported} students from Excel."
                    : $"Imported {imported} students from Excel. Skipped {skipped} duplicate row(s).";
                _main.Dialogs.Show(skippedText,
                    "Import completed", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                _main.Dialogs.Show("Excel import failed: " + ex.Message,
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Lower-cases the text and keeps only letters and digits, so "First Name", "first_name"
        /// and "FirstName" all become "firstname".
        /// </summary>
        private static string Normalize(string value)
            => new string((value ?? string.Empty).ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

        /// <summary>
        /// Returns the first non-blank value, trimmed, or an empty string when all are blank.
        /// </summary>
        private static string FirstNotEmpty(params string[] values)
            => values.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x))?.Trim() ?? string.Empty;

        private static string NormalizeGender(string value)
        {
            var v = value.Trim().ToLowerInvariant();
            // Gives Female for text starting with "f" or containing one of the listed fragments.
            // Anything else, including a blank cell, gives Male.
            return (v.StartsWith("f") || v.Contains("female") || v.Contains("أنث") || v.Contains("انث") || v.Contains(Gender.Female.ToLowerInvariant()))
                ? Gender.Female : Gender.Male;
        }

        private static string NormalizeStudyType(string value)
        {
            var v = value.Trim().ToLowerInvariant();
            // Gives Evening when the text contains "even" or one of the listed fragments, for
            // example "Evening". Anything else, including blank, gives Morning.
            return (v.Contains("even") || v.Contains("مسائ") || v.Contains("مساء"))
                ? StudyType.Evening : StudyType.Morning;
        }

        private static string NormalizeStatus(string value)
        {
            var v = value.Trim().ToLowerInvariant();
            // Matches whole lower-cased values only. "Dropout" maps to Withdrawn, and anything
            // unrecognized, including blank, becomes Active.
            return v switch
            {
                "inactive" or "inactive student" => StudentStatus.Inactive,
                "graduated" => StudentStatus.Graduated,
                "withdrawn" or "dropout" => StudentStatus.Withdrawn,
                _ => StudentStatus.Active
            };
        }

        /// <summary>
        /// Takes the digits of every existing student number and returns the highest plus one. With
        /// 24001 and S-24007 present, the result is "24008". With no parsable numbers, the sequence
        /// starts at 24001.
        /// </summary>
        private string GenerateNextStudentNumber()
        {
            var numbers = _main.State.Students
                .Select(s => s.StudentNumber)
                .Select(TryParseStudentNumber)
                .Where(n => n.HasValue)
                .Select(n => n!.Value)
                .ToList();

            return (numbers.Count == 0 ? 24001 : numbers.Max() + 1).ToString();
        }

        /// <summary>
        /// Keeps only the digits, so "S-24015" gives 24015. No digits, or too many digits to fit an
        /// int, give null.
        /// </summary>
        private static int? TryParseStudentNumber(string value)
        {
            var digits = new string((value ?? string.Empty).Where(char.IsDigit).ToArray());
            return int.TryParse(digits, out var number) ? number : null;
        }

        /// <summary>
        /// Returns nextNumber as text if no student uses it. Otherwise it steps forward until a
        /// free number is found. nextNumber is left one past the returned value, so the next row
        /// continues from there.
        /// </summary>
        private static string NextAvailableStudentNumber(AppState state, ref int nextNumber)
        {
            while (true)
            {
                var candidate = nextNumber.ToString();
                nextNumber++;
                if (state.Students.All(s => s.StudentNumber != candidate))
                    return candidate;
            }
        }

        /// <summary>
        /// Splits on spaces, ignoring repeated spaces. The first word is the first name and the
        /// last word is the last name. Everything between is the middle name, so "A B C D" gives A,
        /// "B C", D, and two words leave the middle empty.
        /// </summary>
        private static (string First, string Middle, string Last) SplitStudentName(string fullName)
        {
            var parts = (fullName ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            return parts.Length switch
            {
                0 => (string.Empty, string.Empty, string.Empty),
                1 => (parts[0], string.Empty, string.Empty),
                2 => (parts[0], string.Empty, parts[1]),
                _ => (parts[0], string.Join(" ", parts.Skip(1).Take(parts.Length - 2)), parts[^1])
            };
        }

        /// <summary>
        /// Finds a college by name, ignoring case, or adds one to the state. A new college's Code
        /// is the first three letters upper-cased, for example "Science" gives "SCI", while "IT"
        /// stays "IT". A blank name returns null.
        /// </summary>
        private static College? EnsureCollege(AppState state, string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            var existing = state.Colleges.FirstOrDefault(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (existing != null) return existing;
            var item = new College { Id = Guid.NewGuid().ToString(), Name = name, Code = name.Length >= 3 ? name[..3].ToUpperInvariant() : name.ToUpperInvariant() };
            state.Colleges.Add(item);
            return item;
        }

        private static Department? EnsureDepartment(AppState state, string? collegeId, string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            // A null collegeId matches a department of that name in any college. Otherwise the
            // department must belong to the given college.
            var existing = state.Departments.FirstOrDefault(d => d.Name.Equals(name, StringComparison.OrdinalIgnoreCase) && (collegeId == null || d.CollegeId == collegeId));
            if (existing != null) return existing;
            var item = new Department { Id = Guid.NewGuid().ToString(), CollegeId = collegeId ?? string.Empty, Name = name, Code = name.Length >= 3 ? name[..3].ToUpperInvariant() : name.ToUpperInvariant() };
            state.Departments.Add(item);
            return item;
        }

        /// <summary>
        /// Same lookup as for departments, scoped by departmentId. New stages are created at Level
        /// 1 with an empty DepartmentId when none is given.
        /// </summary>
        private static Stage? EnsureStage(AppState state, string? departmentId, string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            var existing = state.Stages.FirstOrDefault(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase) && (departmentId == null || s.DepartmentId == departmentId));
            if (existing != null) return existing;
            var item = new Stage { Id = Guid.NewGuid().ToString(), DepartmentId = departmentId ?? string.Empty, Name = name, Level = 1 };
            state.Stages.Add(item);
            return item;
        }
    }
}
