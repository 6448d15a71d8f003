/*
 * Backs the settings screen by loading stored folder, exam, display and branding values into
 * editable properties each time the screen is activated, and writing them back only when Save
 * runs. Backup, restore, import, export, logo copying and the two Excel templates each go through
 * a file dialog and report success or failure in a message box. The academic part edits the
 * college, department, stage and subject records held in the shared state. Each add, update or
 * delete trims and checks names case-insensitively within the parent, refuses deletes that leave
 * dependants behind, saves the whole state and rebuilds the bound lists. The subject form is a
 * cascade: choosing a college refills departments, which refills stages, which refills subjects.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using ClosedXML.Excel;
using StudentExamStudio.Models;
using StudentExamStudio.Services;
using System.Collections.Generic;

namespace StudentExamStudio.ViewModels;

/// <summary>
/// The properties are edit copies of the stored settings rather than bindings to
/// _main.State.Settings. Changes stay local until SaveSettings, and OnActivated discards any
/// unsaved edits when the screen is shown again.
/// </summary>
public sealed class SettingsViewModel : ViewModelBase
{
    /// <summary>
    /// Supplies State (settings and academic lists), Storage (folders and backup files), Dialogs,
    /// SaveState and RefreshState; every change made here goes through it.
    /// </summary>
    private readonly MainViewModel _main;

    private string _dataDirectory = string.Empty;
    /// <summary>
    /// Reaches Storage only in SaveSettings, but OpenDataFolder already opens whatever path is
    /// typed here.
    /// </summary>
    public string DataDirectory { get => _dataDirectory; set => SetProperty(ref _dataDirectory, value); }
    private string _backupDirectory = string.Empty;
    public string BackupDirectory { get => _backupDirectory; set => SetProperty(ref _backupDirectory, value); }
    private bool _autoBackup = true;
    public bool AutoBackup { get => _autoBackup; set => SetProperty(ref _autoBackup, value); }
    private int _autoBackupIntervalDays = 7;
    /// <summary>
    /// Not range-checked here; any integer, including zero or a negative value, is handed to
    /// Storage on save.
    /// </summary>
    public int AutoBackupIntervalDays { get => _autoBackupIntervalDays; set => SetProperty(ref _autoBackupIntervalDays, value); }

    /// <summary>
    /// The initial value matches the first entry of TermOptions; OnActivated overwrites it with the
    /// stored term.
    /// </summary>
    private string _defaultExamTerm = "First Term";
    public string DefaultExamTerm { get => _defaultExamTerm; set => SetProperty(ref _defaultExamTerm, value); }
    private int _defaultExamDuration = 60;
    public int DefaultExamDuration { get => _defaultExamDuration; set => SetProperty(ref _defaultExamDuration, value); }
    private int _defaultQuestionCount = 20;
    public int DefaultQuestionCount { get => _defaultQuestionCount; set => SetProperty(ref _defaultQuestionCount, value); }
    private bool _showStudentPhoto = true;
    public bool ShowStudentPhoto { get => _showStudentPhoto; set => SetProperty(ref _showStudentPhoto, value); }
    private double _fontScale = 1.0;
    public double FontScale
    {
        get => _fontScale;
        set
        {
            // Applied through ThemeService as soon as the value changes, before any save, and
            // SaveSettings applies it again; assigning an equal value does nothing because
            // SetProperty reports no change.
            if (SetProperty(ref _fontScale, value))
                ThemeService.ApplyFontScale(value);
        }
    }
    private string _theme = "Light";
    /// <summary>
    /// Unlike FontScale, a theme change reaches ThemeService only when SaveSettings runs.
    /// </summary>
    public string Theme { get => _theme; set => SetProperty(ref _theme, value); }
    private string _backupStatus = string.Empty;
    /// <summary>
    /// One-line status text written by save, backup and restore; import and export leave it
    /// unchanged.
    /// </summary>
    public string BackupStatus { get => _backupStatus; set => SetProperty(ref _backupStatus, value); }
    private string _universityName = string.Empty;
    public string UniversityName { get => _universityName; set => SetProperty(ref _universityName, value); }
    private string _universityLogoPath = string.Empty;
    public string UniversityLogoPath
    {
        get => _universityLogoPath;
        set
        {
            // UniversityLogoFileName is computed from this path, so its change is raised here or
            // the bound label would stay stale.
            if (SetProperty(ref _universityLogoPath, value))
                OnPropertyChanged(nameof(UniversityLogoFileName));
        }
    }
    /// <summary>
    /// Shows only the last path segment, so a stored logo under the branding folder displays just
    /// its generated file name; a blank or whitespace path shows the placeholder text.
    /// </summary>
    public string UniversityLogoFileName => string.IsNullOrWhiteSpace(UniversityLogoPath) ? "No logo selected" : System.IO.Path.GetFileName(UniversityLogoPath);

    /// <summary>
    /// Returns _main's own instance instead of creating one, so scanner settings are shared with
    /// the rest of the app.
    /// </summary>
    public ScannerSettingsViewModel ScannerSettings => _main.ScannerSettings;

    public List<string> TermOptions { get; } = new() { "First Term", "Second Term", "Summer Term" };
    public List<string> ThemeOptions { get; } = new() { "Light", "Dark" };

    #region Academic setup
    /// <summary>
    /// Static, so every instance shares one read-only array; "First Term" from this list is also
    /// the fallback term used throughout the subject form.
    /// </summary>
    public static IReadOnlyList<string> SubjectTermOptions { get; } = new[] { "First Term", "Second Term", "Summer Term" };

    private ObservableCollection<College> _colleges = new ObservableCollection<College>();
    /// <summary>
    /// ReloadAcademicData replaces this collection rather than editing it in place, so the setter's
    /// change notification is what refreshes the bound list; the same holds for Departments and
    /// Stages.
    /// </summary>
    public ObservableCollection<College> Colleges
    {
        get => _colleges;
        set => SetProperty(ref _colleges, value);
    }

    private ObservableCollection<Department> _departments = new ObservableCollection<Department>();
    public ObservableCollection<Department> Departments
    {
        get => _departments;
        set => SetProperty(ref _departments, value);
    }

    private ObservableCollection<Stage> _stages = new ObservableCollection<Stage>();
    public ObservableCollection<Stage> Stages
    {
        get => _stages;
        set => SetProperty(ref _stages, value);
    }

    private College? _selectedCollege;
    public College? SelectedCollege
    {
        get => _selectedCollege;
        set
        {
            // Picking a college copies its name into the edit box so Update renames that college;
            // a null selection leaves the box as it was.
            if (SetProperty(ref _selectedCollege, value) && value is not null)
                NewCollegeName = value.Name;
        }
    }

    private Department? _selectedDepartment;
    public Department? SelectedDepartment
    {
        get => _selectedDepartment;
        set
        {
            // Also points the department form's college picker at this department's owner; if that
            // college id is not in Colleges, the previous DepartmentCollege is kept rather than
            // cleared.
            if (SetProperty(ref _selectedDepartment, value) && value is not null)
            {
                NewDepartmentName = value.Name;
                DepartmentCollege = Colleges.FirstOrDefault(c => c.Id == value.CollegeId) ?? DepartmentCollege;
            }
        }
    }

    private Stage? _selectedStage;
    public Stage? SelectedStage
    {
        get => _selectedStage;
        set
        {
            // Likewise moves the stage form's department picker to the stage's department, keeping
            // the old one when no match is found.
            if (SetProperty(ref _selectedStage, value) && value is not null)
            {
                NewStageName = value.Name;
                StageDepartment = Departments.FirstOrDefault(d => d.Id == value.DepartmentId) ?? StageDepartment;
            }
        }
    }

    private College? _departmentCollege;
    /// <summary>
    /// Parent used by AddDepartment and destination used by UpdateDepartment; it is kept apart from
    /// SelectedCollege so the college list and the department form can point at different colleges.
    /// </summary>
    public College? DepartmentCollege
    {
        get => _departmentCollege;
        set => SetProperty(ref _departmentCollege, value);
    }

    private Department? _stageDepartment;
    /// <summary>
    /// Parent used by AddStage and destination used by UpdateStage, separate from
    /// SelectedDepartment in the same way.
    /// </summary>
    public Department? StageDepartment
    {
        get => _stageDepartment;
        set => SetProperty(ref _stageDepartment, value);
    }

    private string _newCollegeName = string.Empty;
    /// <summary>
    /// One text box serves both adding and renaming; Add and Update trim it and do nothing when it
    /// is blank.
    /// </summary>
    public string NewCollegeName
    {
        get => _newCollegeName;
        set => SetProperty(ref _newCollegeName, value);
    }

    private string _newDepartmentName = string.Empty;
    public string NewDepartmentName
    {
        get => _newDepartmentName;
        set => SetProperty(ref _newDepartmentName, value);
    }

    private string _newStageName = string.Empty;
    public string NewStageName
    {
        get => _newStageName;
        set => SetProperty(ref _newStageName, value);
    }

    private int _selectedSectionIndex;
    /// <summary>
    /// Set by SelectSectionCmd and reset to 0 by OnActivated.
    /// </summary>
    public int SelectedSectionIndex
    {
        get => _selectedSectionIndex;
        set => SetProperty(ref _selectedSectionIndex, value);
    }

    private int _selectedAcademicSectionIndex;
    public int SelectedAcademicSectionIndex
    {
        get => _selectedAcademicSectionIndex;
        set => SetProperty(ref _selectedAcademicSectionIndex, value);
    }

    private ObservableCollection<Subject> _subjects = new ObservableCollection<Subject>();
    /// <summary>
    /// Holds only the subjects of SubjectStage, or every subject when no stage is chosen; see
    /// RefreshSubjectList.
    /// </summary>
    public ObservableCollection<Subject> Subjects
    {
        get => _subjects;
        set => SetProperty(ref _subjects, value);
    }

    private ObservableCollection<Department> _subjectDepartments = new ObservableCollection<Department>();
    public ObservableCollection<Department> SubjectDepartments
    {
        get => _subjectDepartments;
        set => SetProperty(ref _subjectDepartments, value);
    }

    private ObservableCollection<Stage> _subjectStages = new ObservableCollection<Stage>();
    public ObservableCollection<Stage> SubjectStages
    {
        get => _subjectStages;
        set => SetProperty(ref _subjectStages, value);
    }

    private Subject? _selectedSubject;
    public Subject? SelectedSubject
    {
        get => _selectedSubject;
        set
        {
            if (SetProperty(ref _selectedSubject, value) && value is not null)
            {
                NewSubjectName = value.Name;
                // A subject stored with a blank term shows "First Term" in the form, so updating
                // it without touching the term saves that value.
                NewSubjectTerm = string.IsNullOrWhiteSpace(value.Term) ? "First Term" : value.Term;
            }
        }
    }

    private College? _subjectCollege;
    public College? SubjectCollege
    {
        get => _subjectCollege;
        set
        {
            // First link of the cascade: a new college rebuilds SubjectDepartments, whose first
            // entry is then assigned to SubjectDepartment.
            if (SetProperty(ref _subjectCollege, value))
                RefreshSubjectDepartments();
        }
    }

    private Department? _subjectDepartment;
    public Department? SubjectDepartment
    {
        get => _subjectDepartment;
        set
        {
            // Second link: a changed department rebuilds SubjectStages and picks the first stage.
            if (SetProperty(ref _subjectDepartment, value))
                RefreshSubjectStages();
        }
    }

    private Stage? _subjectStage;
    public Stage? SubjectStage
    {
        get => _subjectStage;
        set
        {
            // Last link: a changed stage rebuilds the Subjects list and clears the subject
            // selection.
            if (SetProperty(ref _subjectStage, value))
                RefreshSubjectList();
        }
    }

    private string _newSubjectName = string.Empty;
    public string NewSubjectName
    {
        get => _newSubjectName;
        set => SetProperty(ref _newSubjectName, value);
    }

    private string _newSubjectTerm = "First Term";
    public string NewSubjectTerm
    {
        get => _newSubjectTerm;
        set => SetProperty(ref _newSubjectTerm, value);
    }
    #endregion

    public RelayCommand SaveSettingsCmd { get; }
    public RelayCommand BackupNowCmd { get; }
    public RelayCommand RestoreCmd { get; }
    public RelayCommand ExportDataCmd { get; }
    public RelayCommand ImportDataCmd { get; }
    public RelayCommand DownloadStudentsTemplateCmd { get; }
    public RelayCommand DownloadExamTemplateCmd { get; }
    public RelayCommand OpenDataFolderCmd { get; }
    public RelayCommand OpenBackupFolderCmd { get; }
    public RelayCommand AddCollegeCmd { get; }
    public RelayCommand UpdateCollegeCmd { get; }
    public RelayCommand DeleteCollegeCmd { get; }
    public RelayCommand AddDepartmentCmd { get; }
    public RelayCommand UpdateDepartmentCmd { get; }
    public RelayCommand DeleteDepartmentCmd { get; }
    public RelayCommand AddStageCmd { get; }
    public RelayCommand UpdateStageCmd { get; }
    public RelayCommand DeleteStageCmd { get; }
    public RelayCommand AddSubjectCmd { get; }
    public RelayCommand UpdateSubjectCmd { get; }
    public RelayCommand DeleteSubjectCmd { get; }
    public RelayCommand SelectSectionCmd { get; }
    public RelayCommand SelectAcademicSectionCmd { get; }
    public RelayCommand ChooseUniversityLogoCmd { get; }
    public RelayCommand ClearUniversityLogoCmd { get; }

    /// <summary>
    /// The branding values are read here as well as in OnActivated, so they are filled even before
    /// the first activation.
    /// </summary>
    public SettingsViewModel(MainViewModel main)
    {
        _main = main;
        UniversityName = _main.State.Settings.UniversityName;
        UniversityLogoPath = _main.State.Settings.UniversityLogoPath;
        SaveSettingsCmd = new RelayCommand(SaveSettings);
        BackupNowCmd = new RelayCommand(BackupNow);
        RestoreCmd = new RelayCommand(Restore);
        ExportDataCmd = new RelayCommand(ExportData);
        ImportDataCmd = new RelayCommand(ImportData);
        DownloadStudentsTemplateCmd = new RelayCommand(DownloadStudentsTemplate);
        DownloadExamTemplateCmd = new RelayCommand(DownloadExamTemplate);
        OpenDataFolderCmd = new RelayCommand(OpenDataFolder);
        OpenBackupFolderCmd = new RelayCommand(OpenBackupFolder);
        AddCollegeCmd = new RelayCommand(AddCollege);
        UpdateCollegeCmd = new RelayCommand(UpdateCollege);
        DeleteCollegeCmd = new RelayCommand(DeleteCollege);
        AddDepartmentCmd = new RelayCommand(AddDepartment);
        UpdateDepartmentCmd = new RelayCommand(UpdateDepartment);
        DeleteDepartmentCmd = new RelayCommand(DeleteDepartment);
        AddStageCmd = new RelayCommand(AddStage);
        UpdateStageCmd = new RelayCommand(UpdateStage);
        DeleteStageCmd = new RelayCommand(DeleteStage);
        AddSubjectCmd = new RelayCommand(AddSubject);
        UpdateSubjectCmd = new RelayCommand(UpdateSubject);
        DeleteSubjectCmd = new RelayCommand(DeleteSubject);
        SelectSectionCmd = new RelayCommand(p =>
        {
            // A CommandParameter can arrive as an int or as text from a XAML attribute, so both
            // are accepted; null or non-numeric values leave the section unchanged.
            if (p is null) return;
            if (p is int i)
            {
                SelectedSectionIndex = i;
                // Index 7 also calls ScannerSettings.OnActivated on every selection, including
                // selecting it again while it is already shown.
                if (i == 7) ScannerSettings.OnActivated();
            }
            else if (int.TryParse(p.ToString(), out var i2))
            {
                SelectedSectionIndex = i2;
                if (i2 == 7) ScannerSettings.OnActivated();
            }
        });
        SelectAcademicSectionCmd = new RelayCommand(p =>
        {
            if (p is null) return;
            if (p is int i)
                SelectedAcademicSectionIndex = i;
            else if (int.TryParse(p.ToString(), out var i2))
                SelectedAcademicSectionIndex = i2;
        });
        ChooseUniversityLogoCmd = new RelayCommand(ChooseUniversityLogo);
        // Only the edited path is cleared; the stored setting changes when SaveSettings runs, and
        // the file copied earlier is not touched.
        ClearUniversityLogoCmd = new RelayCommand(() => UniversityLogoPath = string.Empty);
    }

    /// <summary>
    /// Runs every time the screen is shown. It reloads every field from Storage and State, which
    /// drops unsaved edits, and returns both section selectors to index 0.
    /// </summary>
    public override void OnActivated()
    {
        SelectedSectionIndex = 0;
        SelectedAcademicSectionIndex = 0;
        DataDirectory = _main.Storage.DataDirectory;
        BackupDirectory = _main.Storage.BackupDirectory;
        AutoBackup = _main.Storage.AutoBackup;
        AutoBackupIntervalDays = _main.Storage.AutoBackupIntervalDays;
        DefaultExamTerm = _main.State.Settings.DefaultExamTerm;
        DefaultExamDuration = _main.State.Settings.DefaultExamDuration;
        DefaultQuestionCount = _main.State.Settings.DefaultQuestionCount;
        ShowStudentPhoto = _main.State.Settings.ShowStudentPhoto;
        // A stored scale of 0 or below falls back to 1.0. Assigning through the property also
        // applies the scale, for example restoring 1.2 after a live preview of 1.5 was never
        // saved.
        FontScale = _main.State.Settings.FontScale <= 0 ? 1.0 : _main.State.Settings.FontScale;
        // A blank stored theme falls back to "Light", the first ThemeOptions entry.
        Theme = string.IsNullOrWhiteSpace(_main.State.Settings.Theme) ? "Light" : _main.State.Settings.Theme;
        UniversityName = _main.State.Settings.UniversityName;
        UniversityLogoPath = _main.State.Settings.UniversityLogoPath;
        ReloadAcademicData();
    }

    /// <summary>
    /// Copies each edited value back into Storage and State.Settings, applies theme and font scale,
    /// and then calls SaveState. Storage properties are assigned directly, and nothing else on
    /// Storage is called here.
    /// </summary>
    private void SaveSettings()
    {
        _main.Storage.DataDirectory = DataDirectory;
        _main.Storage.BackupDirectory = BackupDirectory;
        _main.Storage.AutoBackup = AutoBackup;
        _main.Storage.AutoBackupIntervalDays = AutoBackupIntervalDays;
        _main.State.Settings.DefaultExamTerm = DefaultExamTerm;
        _main.State.Settings.DefaultExamDuration = DefaultExamDuration;
        _main.State.Settings.DefaultQuestionCount = DefaultQuestionCount;
        _main.State.Settings.ShowStudentPhoto = ShowStudentPhoto;
        _main.State.Settings.FontScale = FontScale;
        _main.State.Settings.Theme = Theme;
        // Only the name is trimmed: "  Faculty  " is stored as "Faculty", while the edit box keeps
        // its spaces until the next activation.
        _main.State.Settings.UniversityName = UniversityName.Trim();
        _main.State.Settings.UniversityLogoPath = UniversityLogoPath;
        ThemeService.ApplyTheme(Theme);
        ThemeService.ApplyFontScale(FontScale);
        _main.SaveState();
        BackupStatus = $"Settings saved - {DateTime.Now:HH:mm:ss}";
        _main.Dialogs.Show("Settings saved successfully.", "Done", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
    }

    /// <summary>
    /// Copies the chosen image into the app's branding folder and points UniversityLogoPath at the
    /// copy, so the logo no longer depends on where the original lives.
    /// </summary>
    private void ChooseUniversityLogo()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Choose university logo",
            Filter = "Image files|*.png;*.jpg;*.jpeg;*.bmp|PNG image|*.png|JPEG image|*.jpg;*.jpeg|All files|*.*"
        };
        if (dialog.ShowDialog() != true) return;

        try
        {
            // Uses the saved Storage.DataDirectory, not the DataDirectory field being edited, so
            // an unsaved folder change does not move where the logo is written.
            var branding = Path.Combine(_main.Storage.DataDirectory, "branding");
            Directory.CreateDirectory(branding);
            var extension = Path.GetExtension(dialog.FileName);
            // A timestamp down to milliseconds gives each pick its own name; the source extension
            // is kept as is, so a .PNG file stays .PNG.
            var target = Path.Combine(branding, $"university-logo-{DateTime.Now:yyyyMMdd-HHmmssfff}{extension}");
            // The copy is skipped when the chosen file already is the target path. With overwrite
            // false, File.Copy throws if the target exists, and the catch below reports that.
            if (!string.Equals(Path.GetFullPath(dialog.FileName), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
                File.Copy(dialog.FileName, target, false);
            // Changes only the edited path; the stored setting keeps the old logo until
            // SaveSettings.
            UniversityLogoPath = target;
        }
        catch (Exception ex)
        {
            _main.Dialogs.Show("Could not save the logo: " + ex.Message, "Logo error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// CreateBackup receives the in-memory state and returns the path it wrote. The status line
    /// gets only the file name, and the dialog shows the full path. Edits not yet saved on this
    /// screen are not in that state.
    /// </summary>
    private void BackupNow()
    {
        try
        {
            var file = _main.Storage.CreateBackup(_main.State);
            BackupStatus = "Backup created: " + Path.GetFileName(file);
            _main.Dialogs.Show("Backup created:\n" + file, "Done", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }
        catch (Exception ex) { _main.Dialogs.Show("Error: " + ex.Message, "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error); }
    }

    /// <summary>
    /// The file is chosen first and then confirmed; cancelling either step returns before anything
    /// changes. RefreshState and the status update run only if RestoreBackup returns without
    /// throwing.
    /// </summary>
    private void Restore()
    {
        var dialog = new OpenFileDialog { Title = "Choose restore file", Filter = "JSON|*.json" };
        if (dialog.ShowDialog() != true) return;
        if (_main.Dialogs.Show("The restored data will replace the current data. Continue?", "Confirm restore", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning) != System.Windows.MessageBoxResult.Yes) return;
        try { _main.Storage.RestoreBackup(dialog.FileName); _main.RefreshState(); BackupStatus = "Restored from: " + Path.GetFileName(dialog.FileName); _main.Dialogs.Show("Restore completed successfully.", "Done", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information); }
        catch (Exception ex) { _main.Dialogs.Show("Restore error: " + ex.Message, "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error); }
    }

    /// <summary>
    /// Writes the current in-memory state to the chosen file; nothing is replaced, so no
    /// confirmation is asked.
    /// </summary>
    private void ExportData()
    {
        var dialog = new SaveFileDialog { Title = "Export data", Filter = "JSON|*.json" };
        if (dialog.ShowDialog() != true) return;
        try { _main.Storage.ExportState(_main.State, dialog.FileName); _main.Dialogs.Show("Exported to:\n" + dialog.FileName, "Done", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information); }
        catch (Exception ex) { _main.Dialogs.Show("Error: " + ex.Message, "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error); }
    }

    /// <summary>
    /// Same choose-then-confirm order as Restore, but the file goes through ImportState and
    /// BackupStatus is not updated.
    /// </summary>
    private void ImportData()
    {
        var dialog = new OpenFileDialog { Title = "Import data", Filter = "JSON|*.json" };
        if (dialog.ShowDialog() != true) return;
        if (_main.Dialogs.Show("The imported file will replace the current data. Continue?", "Confirm import", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning) != System.Windows.MessageBoxResult.Yes) return;
        try { _main.Storage.ImportState(dialog.FileName); _main.RefreshState(); _main.Dialogs.Show("Import completed successfully.", "Done", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information); }
        catch (Exception ex) { _main.Dialogs.Show("Error: " + ex.Message, "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error); }
    }

    /// <summary>
    /// Builds a one-sheet workbook in memory with a bold header row, two sample rows, dropdown
    /// rules, hidden extra columns and a frozen header, then saves it. Any exception, including one
    /// from SaveAs, is shown instead of thrown.
    /// </summary>
    private void DownloadStudentsTemplate()
    {
        var dialog = new SaveFileDialog
        {
            Title = "Save students Excel template",
            FileName = "Students_Template.xlsx",
            Filter = "Excel Workbook|*.xlsx"
        };
        if (dialog.ShowDialog() != true) return;

        try
        {
            using var workbook = new XLWorkbook();
            var ws = workbook.AddWorksheet("Students");
            var headers = new[] { "Student Name", "Gender", "Study Type" };
            // Index i maps to column i + 1, so the three headers fill A, B and C of row 1.
            for (int i = 0; i < headers.Length; i++)
            {
                ws.Cell(1, i + 1).Value = headers[i];
                ws.Cell(1, i + 1).Style.Font.Bold = true;
                ws.Cell(1, i + 1).Style.Fill.BackgroundColor = XLColor.FromHtml("#DCE7F4");
                ws.Cell(1, i + 1).Style.Border.BottomBorder = XLBorderStyleValues.Thin;
            }
            // The sample rows use only values the dropdown rules below allow, so the template
            // passes its own validation.
            ws.Cell(2, 1).Value = "Omar Khalid Hassan";
            ws.Cell(2, 2).Value = "Male";
            ws.Cell(2, 3).Value = "Morning";
            ws.Cell(3, 1).Value = "Noor Yousef Salem";
            ws.Cell(3, 2).Value = "Female";
            ws.Cell(3, 3).Value = "Evening";
            ApplyStudentTemplateRules(ws);
            // Runs after the sample data is written, so the widths fit both headers and samples.
            ws.Columns().AdjustToContents();
            workbook.SaveAs(dialog.FileName);
            _main.Dialogs.Show("Students template saved:\n" + dialog.FileName, "Done", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            _main.Dialogs.Show("Template export failed: " + ex.Message, "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Restricts Gender (B) and Study Type (C) in rows 2 to 1000 to fixed lists; rows past 1000 get
    /// no dropdown, and the name column A stays free text.
    /// </summary>
    private static void ApplyStudentTemplateRules(IXLWorksheet ws)
    {
        var genderValidation = ws.Range("B2:B1000").CreateDataValidation();
        // A quoted, comma-separated string is Excel's inline list form, which gives a dropdown of
        // exactly these entries.
        genderValidation.List("\"Male,Female\"");
        genderValidation.IgnoreBlanks = false;
        // With the error message on, Excel rejects any other typed value and shows the title and
        // message set below.
        genderValidation.ShowErrorMessage = true;
        genderValidation.ErrorTitle = "Invalid gender";
        genderValidation.ErrorMessage = "Choose Male or Female from the list.";

        var studyTypeValidation = ws.Range("C2:C1000").CreateDataValidation();
        studyTypeValidation.List("\"Morning,Evening\"");
        studyTypeValidation.IgnoreBlanks = false;
        studyTypeValidation.ShowErrorMessage = true;
        studyTypeValidation.ErrorTitle = "Invalid study type";
        studyTypeValidation.ErrorMessage = "Choose Morning or Evening from the list.";

        // XFD is Excel's last column, so everything after the three template columns is hidden.
        ws.Columns("D:XFD").Hide();
        // Keeps the header row in view while scrolling.
        ws.SheetView.FreezeRows(1);
    }

    /// <summary>
    /// Lays out a label/value block for subject, teacher, stage, term and type in A1:B5, leaves row
    /// 6 empty, puts question headers in row 7, a sample in row 8 and a 100-row answer area in rows
    /// 8 to 107.
    /// </summary>
    private void DownloadExamTemplate()
    {
        var dialog = new SaveFileDialog
        {
            Title = "Save exam questions Excel template",
            FileName = "Exam_Form_Template.xlsx",
            Filter = "Excel Workbook|*.xlsx"
        };
        if (dialog.ShowDialog() != true) return;

        try
        {
            using var workbook = new XLWorkbook();
            var ws = workbook.AddWorksheet("Exam");

            ws.Cell("A1").Value = "Subject";
            ws.Cell("A2").Value = "Teacher";
            ws.Cell("A3").Value = "Stage";
            ws.Cell("A4").Value = "Term";
            ws.Cell("A5").Value = "Type";

            // Column A labels get bold text and a fill; both label and value cells get size-14
            // text and a thin bottom border.
            foreach (var cell in ws.Range("A1:B5").Cells())
            {
                if (cell.Address.ColumnNumber == 1)
                {
                    cell.Style.Font.Bold = true;
                    cell.Style.Fill.BackgroundColor = XLColor.FromHtml("#DCE7F4");
                }
                cell.Style.Font.FontSize = 14;
                cell.Style.Border.BottomBorder = XLBorderStyleValues.Thin;
            }

            // Sample values show the expected wording for each label; the term matches an entry of
            // TermOptions.
            ws.Cell("B1").Value = "Biomedical Electronic";
            ws.Cell("B2").Value = "Assist. Lec. Lina Karim";
            ws.Cell("B3").Value = "Stage 2";
            ws.Cell("B4").Value = "Second Term";
            ws.Cell("B5").Value = "Final";

            // Drives both the header writes and FreezeRows, so freezing 7 rows keeps the whole
            // label block, the empty row 6 and the question headers in view.
            const int headerRow = 7;
            var headers = new[] { "Number", "Question Text", "Option A", "Option B", "Option C", "Option D", "Correct Option" };
            for (int i = 0; i < headers.Length; i++)
            {
                ws.Cell(headerRow, i + 1).Value = headers[i];
                ws.Cell(headerRow, i + 1).Style.Font.Bold = true;
                ws.Cell(headerRow, i + 1).Style.Fill.BackgroundColor = XLColor.FromHtml("#1A3A5C");
                ws.Cell(headerRow, i + 1).Style.Font.FontColor = XLColor.White;
            }

            // The number is written as a numeric 1, not text, and the correct option "A" is one of
            // the values the rule below allows.
            ws.Cell(8, 1).Value = 1;
            ws.Cell(8, 2).Value = "Sample question text";
            ws.Cell(8, 3).Value = "Option A";
            ws.Cell(8, 4).Value = "Option B";
            ws.Cell(8, 5).Value = "Option C";
            ws.Cell(8, 6).Value = "Option D";
            ws.Cell(8, 7).Value = "A";

            // G8:G107 covers 100 rows (107 − 8 + 1), each limited to A, B, C or D.
            var optionValidation = ws.Range("G8:G107").CreateDataValidation();
            optionValidation.List("\"A,B,C,D\"");
            optionValidation.IgnoreBlanks = false;
            optionValidation.ShowErrorMessage = true;
            optionValidation.ErrorTitle = "Invalid correct option";
            optionValidation.ErrorMessage = "Choose A, B, C, or D.";

            // The "0" format shows question numbers as whole numbers.
            ws.Range("A8:A107").Style.NumberFormat.Format = "0";
            ws.Range("A8:G107").Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            ws.Range("A8:G107").Style.Alignment.WrapText = true;
            // Also centres the label block and header row vertically, since the whole columns A to
            // G are styled.
            ws.Columns("A:G").Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            // Widths are in Excel character units; the question text column is widest because its
            // cells wrap.
            ws.Column(1).Width = 8;
            ws.Column(2).Width = 42;
            ws.Column(3).Width = 18;
            ws.Column(4).Width = 18;
            ws.Column(5).Width = 18;
            ws.Column(6).Width = 18;
            ws.Column(7).Width = 14;
            // Hides every column after G, the last question column.
            ws.Columns("H:XFD").Hide();
            ws.SheetView.FreezeRows(headerRow);

            ws.PageSetup.PaperSize = XLPaperSize.A4Paper;
            ws.PageSetup.PageOrientation = XLPageOrientation.Landscape;
            // Scales printing to one page wide, with as many pages down as the rows need.
            ws.PageSetup.FitToPages(1, 0);
            // Margins are in inches; the sides are narrower than top and bottom so the seven
            // columns fit across landscape A4.
            ws.PageSetup.Margins.Top = 0.4;
            ws.PageSetup.Margins.Bottom = 0.4;
            ws.PageSetup.Margins.Left = 0.25;
            ws.PageSetup.Margins.Right = 0.25;

            workbook.SaveAs(dialog.FileName);
            _main.Dialogs.Show("Exam template saved:\n" + dialog.FileName, "Done", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            _main.Dialogs.Show("Template export failed: " + ex.Message, "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Both open the folders typed in the form, which can differ from the saved ones until
    /// SaveSettings runs.
    /// </summary>
    private void OpenDataFolder() => _main.Storage.OpenFolder(DataDirectory);
    private void OpenBackupFolder() => _main.Storage.OpenFolder(BackupDirectory);

    /// <summary>
    /// Rebuilds the three bound lists from State, sorted by name, and resets each selection to its
    /// first item. Order matters: the selection setters copy names into the edit boxes, so the
    /// boxes are cleared afterwards. DepartmentCollege and StageDepartment are also set after the
    /// selections that assign them, so the first college and first department take effect.
    /// </summary>
    private void ReloadAcademicData()
    {
        Colleges = new ObservableCollection<College>(_main.State.Colleges.OrderBy(x => x.Name));
        Departments = new ObservableCollection<Department>(_main.State.Departments.OrderBy(x => x.Name));
        Stages = new ObservableCollection<Stage>(_main.State.Stages.OrderBy(x => x.Name));

        SelectedCollege = Colleges.FirstOrDefault();
        SelectedDepartment = Departments.FirstOrDefault();
        SelectedStage = Stages.FirstOrDefault();
        DepartmentCollege = Colleges.FirstOrDefault();
        StageDepartment = Departments.FirstOrDefault();
        NewCollegeName = string.Empty;
        NewDepartmentName = string.Empty;
        NewStageName = string.Empty;

        // The field is set directly and the change raised by hand, so RefreshSubjectDepartments
        // always runs, even when the first college is the same object as before and the setter
        // would see no change. With no colleges this is null, and the cascade lists every
        // department.
        _subjectCollege = Colleges.FirstOrDefault();
        OnPropertyChanged(nameof(SubjectCollege));
        RefreshSubjectDepartments();
        NewSubjectName = string.Empty;
        // Resets the term box to the same default that AddSubject restores.
        NewSubjectTerm = "First Term";
    }

    private void AddCollege()
    {
        var name = NewCollegeName.Trim();
        if (string.IsNullOrWhiteSpace(name)) return;
        // The duplicate check covers all colleges and ignores case: with "Engineering" stored,
        // input " engineering " is trimmed and rejected.
        if (_main.State.Colleges.Any(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
        {
            _main.Dialogs.Show("This college already exists.", "Duplicate", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        // The id is a fresh GUID string, and the code comes from the name through
        // BuildAcademicCode.
        var college = new College { Id = Guid.NewGuid().ToString(), Name = name, Code = BuildAcademicCode(name) };
        _main.State.Colleges.Add(college);
        _main.SaveState();
        NewCollegeName = string.Empty;
        ReloadAcademicData();
        // ReloadAcademicData has just reset DepartmentCollege to the first college, so the new
        // college is picked here for the department form.
        DepartmentCollege = college;
    }

    private void UpdateCollege()
    {
        if (SelectedCollege is null) return;
        var name = NewCollegeName.Trim();
        if (string.IsNullOrWhiteSpace(name)) return;
        // The college being edited is excluded, so a case-only rename such as "Science" to
        // "SCIENCE" passes.
        if (_main.State.Colleges.Any(c => c.Id != SelectedCollege.Id && c.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
        {
            _main.Dialogs.Show("This college already exists.", "Duplicate", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }
        var college = _main.State.Colleges.First(c => c.Id == SelectedCollege.Id);
        college.Name = name;
        // The code is rebuilt from the new name, so renaming changes it too.
        college.Code = BuildAcademicCode(name);
        _main.SaveState();
        // The id is captured before ReloadAcademicData moves the selection to the first college.
        // Reselecting afterwards also fills NewCollegeName with the saved name.
        var updatedId = college.Id;
        ReloadAcademicData();
        SelectedCollege = Colleges.FirstOrDefault(c => c.Id == updatedId);
    }

    private void DeleteCollege()
    {
        if (SelectedCollege is null) return;
        // Refuses while any department still refers to this college; nothing is removed in
        // cascade.
        if (_main.State.Departments.Any(d => d.CollegeId == SelectedCollege.Id))
        {
            _main.Dialogs.Show("Delete the departments inside this college first.", "Cannot delete", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }
        // RemoveAll reads SelectedCollege, which still holds the college being deleted because the
        // reload comes after.
        _main.State.Colleges.RemoveAll(c => c.Id == SelectedCollege.Id);
        _main.SaveState();
        ReloadAcademicData();
    }

    private void AddDepartment()
    {
        var name = NewDepartmentName.Trim();
        if (string.IsNullOrWhiteSpace(name) || DepartmentCollege is null) return;
        // The duplicate check is limited to the chosen college, so two colleges may each have a
        // department with the same name.
        if (_main.State.Departments.Any(d => d.Name.Equals(name, StringComparison.OrdinalIgnoreCase) && d.CollegeId == DepartmentCollege.Id))
        {
            _main.Dialogs.Show("This department already exists in the selected college.", "Duplicate", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        var department = new Department { Id = Guid.NewGuid().ToString(), CollegeId = DepartmentCollege.Id, Name = name, Code = BuildAcademicCode(name) };
        _main.State.Departments.Add(department);
        _main.SaveState();
        NewDepartmentName = string.Empty;
        ReloadAcademicData();
        // The new department is preselected in the stage form after the reload has reset it.
        StageDepartment = department;
    }

    private void UpdateDepartment()
    {
        if (SelectedDepartment is null || DepartmentCollege is null) return;
        var name = NewDepartmentName.Trim();
        if (string.IsNullOrWhiteSpace(name)) return;
        // The duplicate check runs against the destination college, so a move is refused if that
        // college already has a department with this name.
        if (_main.State.Departments.Any(d => d.Id != SelectedDepartment.Id && d.Name.Equals(name, StringComparison.OrdinalIgnoreCase) && d.CollegeId == DepartmentCollege.Id))
        {
            _main.Dialogs.Show("This department already exists in the selected college.", "Duplicate", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }
        var department = _main.State.Departments.First(d => d.Id == SelectedDepartment.Id);
        department.Name = name;
        department.Code = BuildAcademicCode(name);
        // Setting CollegeId from DepartmentCollege moves the department when a different college
        // is picked there.
        department.CollegeId = DepartmentCollege.Id;

        // Students and exams of this department carry their own CollegeId, so they are rewritten
        // to follow a move; if the college is unchanged, the same value is simply written again.
        foreach (var student in _main.State.Students.Where(s => s.DepartmentId == department.Id))
            student.CollegeId = department.CollegeId;
        foreach (var exam in _main.State.Exams.Where(e => e.DepartmentId == department.Id))
            exam.CollegeId = department.CollegeId;

        _main.SaveState();
        var updatedId = department.Id;
        ReloadAcademicData();
        SelectedDepartment = Departments.FirstOrDefault(d => d.Id == updatedId);
    }

    private void DeleteDepartment()
    {
        if (SelectedDepartment is null) return;
        // Refuses while stages remain in the department; students and exams are not checked here.
        if (_main.State.Stages.Any(s => s.DepartmentId == SelectedDepartment.Id))
        {
            _main.Dialogs.Show("Delete the stages inside this department first.", "Cannot delete", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }
        _main.State.Departments.RemoveAll(d => d.Id == SelectedDepartment.Id);
        _main.SaveState();
        ReloadAcademicData();
    }

    private void AddStage()
    {
        var name = NewStageName.Trim();
        if (string.IsNullOrWhiteSpace(name) || StageDepartment is null) return;
        // The duplicate check is limited to the chosen department.
        if (_main.State.Stages.Any(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase) && s.DepartmentId == StageDepartment.Id))
        {
            _main.Dialogs.Show("This stage already exists in the selected department.", "Duplicate", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        // The next level is one past the highest in the department: levels 1, 2 and 4 give 5, and
        // an empty department gives 0 + 1 = 1 through DefaultIfEmpty.
        var level = _main.State.Stages.Where(s => s.DepartmentId == StageDepartment.Id).Select(s => s.Level).DefaultIfEmpty(0).Max() + 1;
        var stage = new Stage { Id = Guid.NewGuid().ToString(), DepartmentId = StageDepartment.Id, Name = name, Level = level };
        _main.State.Stages.Add(stage);
        _main.SaveState();
        NewStageName = string.Empty;
        ReloadAcademicData();
    }

    private void UpdateStage()
    {
        if (SelectedStage is null || StageDepartment is null) return;
        var name = NewStageName.Trim();
        if (string.IsNullOrWhiteSpace(name)) return;
        if (_main.State.Stages.Any(s => s.Id != SelectedStage.Id && s.Name.Equals(name, StringComparison.OrdinalIgnoreCase) && s.DepartmentId == StageDepartment.Id))
        {
            _main.Dialogs.Show("This stage already exists in the selected department.", "Duplicate", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }
        var stage = _main.State.Stages.First(s => s.Id == SelectedStage.Id);
        stage.Name = name;
        // The stage can move to the department picked in the form, but it keeps its Level
        // unchanged.
        stage.DepartmentId = StageDepartment.Id;

        // If the department is not found, collegeId is empty, and the loops below change only the
        // department ids and leave each CollegeId as it was.
        var collegeId = _main.State.Departments.FirstOrDefault(d => d.Id == StageDepartment.Id)?.CollegeId ?? string.Empty;
        // Subjects, students and exams of this stage store their own department and college ids,
        // so they are rewritten to follow the stage.
        foreach (var subject in _main.State.Subjects.Where(s => s.StageId == stage.Id))
            subject.DepartmentId = stage.DepartmentId;
        foreach (var student in _main.State.Students.Where(s => s.StageId == stage.Id))
        {
            student.DepartmentId = stage.DepartmentId;
            if (!string.IsNullOrWhiteSpace(collegeId)) student.CollegeId = collegeId;
        }
        foreach (var exam in _main.State.Exams.Where(e => e.StageId == stage.Id))
        {
            exam.DepartmentId = stage.DepartmentId;
            if (!string.IsNullOrWhiteSpace(collegeId)) exam.CollegeId = collegeId;
        }

        _main.SaveState();
        var updatedId = stage.Id;
        ReloadAcademicData();
        SelectedStage = Stages.FirstOrDefault(s => s.Id == updatedId);
    }

    private void DeleteStage()
    {
        if (SelectedStage is null) return;
        // Refuses while students or subjects still refer to the stage.
        if (_main.State.Students.Any(s => s.StageId == SelectedStage.Id) || _main.State.Subjects.Any(s => s.StageId == SelectedStage.Id))
        {
            _main.Dialogs.Show("Delete the students and subjects linked to this stage first.", "Cannot delete", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }
        _main.State.Stages.RemoveAll(s => s.Id == SelectedStage.Id);
        _main.SaveState();
        ReloadAcademicData();
    }

    private void RefreshSubjectDepartments()
    {
        // With no college chosen, every department is offered.
        var list = _subjectCollege is null
            ? _main.State.Departments
            : _main.State.Departments.Where(d => d.CollegeId == _subjectCollege.Id);
        SubjectDepartments = new ObservableCollection<Department>(list.OrderBy(d => d.Name));
        // As in ReloadAcademicData, the field is set directly and the change raised by hand, so
        // the stages are rebuilt even when the first department is the same object as before.
        _subjectDepartment = SubjectDepartments.FirstOrDefault();
        OnPropertyChanged(nameof(SubjectDepartment));
        RefreshSubjectStages();
    }

    private void RefreshSubjectStages()
    {
        var list = _subjectDepartment is null
            ? _main.State.Stages
            : _main.State.Stages.Where(s => s.DepartmentId == _subjectDepartment.Id);
        // Stages here sort by Level and then Name, so levels 3, 1, 2 show as 1, 2, 3; the Stages
        // list of the stage form sorts by name only.
        SubjectStages = new ObservableCollection<Stage>(list.OrderBy(s => s.Level).ThenBy(s => s.Name));
        SubjectStage = SubjectStages.FirstOrDefault();
    }

    private void RefreshSubjectList()
    {
        // With no stage chosen, every subject is listed.
        var list = _subjectStage is null
            ? _main.State.Subjects
            : _main.State.Subjects.Where(s => s.StageId == _subjectStage.Id);
        Subjects = new ObservableCollection<Subject>(list.OrderBy(s => s.Name));
        // The selection setter ignores null, so NewSubjectName and NewSubjectTerm keep their text
        // after the list refresh.
        SelectedSubject = null;
    }

    private void AddSubject()
    {
        var name = NewSubjectName.Trim();
        if (string.IsNullOrWhiteSpace(name) || SubjectStage is null) return;
        // The duplicate check is limited to the chosen stage.
        if (_main.State.Subjects.Any(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase) && s.StageId == SubjectStage.Id))
        {
            _main.Dialogs.Show("This subject already exists in the selected stage.", "Duplicate", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        // DepartmentId is copied from the stage, so the subject records the same department as the
        // stage it belongs to.
        var subject = new Subject
        {
            Id = Guid.NewGuid().ToString(),
            DepartmentId = SubjectStage.DepartmentId,
            StageId = SubjectStage.Id,
            Name = name,
            Code = BuildAcademicCode(name),
            Term = NewSubjectTerm
        };
        _main.State.Subjects.Add(subject);
        _main.SaveState();
        NewSubjectName = string.Empty;
        NewSubjectTerm = "First Term";
        // Only the subject list is rebuilt; a full ReloadAcademicData would reset the college,
        // department and stage picks.
        RefreshSubjectList();
    }

    private void UpdateSubject()
    {
        if (SelectedSubject is null || SubjectStage is null) return;
        var name = NewSubjectName.Trim();
        if (string.IsNullOrWhiteSpace(name)) return;
        if (_main.State.Subjects.Any(s => s.Id != SelectedSubject.Id && s.Name.Equals(name, StringComparison.OrdinalIgnoreCase) && s.StageId == SubjectStage.Id))
        {
            _main.Dialogs.Show("This subject already exists in the selected stage.", "Duplicate", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }
        var subject = _main.State.Subjects.First(s => s.Id == SelectedSubject.Id);
        subject.Name = name;
        subject.Code = BuildAcademicCode(name);
        // The subject moves to whichever stage is currently chosen in the cascade, which can
        // differ from the one it was listed under.
        subject.DepartmentId = SubjectStage.DepartmentId;
        subject.StageId = SubjectStage.Id;
        // A blank term box saves as "First Term".
        subject.Term = string.IsNullOrWhiteSpace(NewSubjectTerm) ? "First Term" : NewSubjectTerm;

        // Exams of this subject store their own department, stage and college ids, so they follow
        // the subject. An unknown department leaves the exams' CollegeId unchanged.
        var collegeId = _main.State.Departments.FirstOrDefault(d => d.Id == SubjectStage.DepartmentId)?.CollegeId ?? string.Empty;
        foreach (var exam in _main.State.Exams.Where(e => e.SubjectId == subject.Id))
        {
            exam.DepartmentId = subject.DepartmentId;
            exam.StageId = subject.StageId;
            if (!string.IsNullOrWhiteSpace(collegeId)) exam.CollegeId = collegeId;
        }

        _main.SaveState();
        var updatedId = subject.Id;
        // RefreshSubjectList clears the selection, so the updated subject is reselected by id,
        // which also refills the edit boxes.
        RefreshSubjectList();
        SelectedSubject = Subjects.FirstOrDefault(s => s.Id == updatedId);
    }

    private void DeleteSubject()
    {
        if (SelectedSubject is null) return;
        // Refuses while exams still refer to this subject.
        if (_main.State.Exams.Any(e => e.SubjectId == SelectedSubject.Id))
        {
            _main.Dialogs.Show("Delete the exams linked to this subject first.", "Cannot delete", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }
        _main.State.Subjects.RemoveAll(s => s.Id == SelectedSubject.Id);
        // Retake records for the subject are removed with it. SelectedSubject still holds the
        // deleted subject here, because RefreshSubjectList, which clears the selection, runs
        // afterwards.
        _main.State.SubjectRetakes.RemoveAll(x => x.SubjectId == SelectedSubject.Id);

        _main.SaveState();
        RefreshSubjectList();
    }

    /// <summary>
    /// Keeps the first six letters or digits and uppercases them: "Computer Science" gives
    /// "COMPUT", "Civil-2" gives "CIVIL2", and a name with no letters or digits, such as "!!",
    /// gives "ACD". Two names that share those six characters produce the same code.
    /// </summary>
    private static string BuildAcademicCode(string name)
    {
        var cleaned = new string(name.Where(char.IsLetterOrDigit).Take(6).ToArray());
        return string.IsNullOrWhiteSpace(cleaned) ? "ACD" : cleaned.ToUpperInvariant();
    }
}
