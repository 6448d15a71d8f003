/*
 * Backs the scanner settings page: it copies the saved scanner hardware settings into editable
 * properties, writes them back on save, and builds a temporary scanner service to check that the
 * TWAIN driver is ready. Saved scan jobs are edited through a separate set of Job* properties that
 * act as a buffer, and these are written back only when the job is saved. Running a job merges its
 * overrides onto the current on-screen hardware values and hands the result to the OMR view model.
 * Every save goes through the main view model's shared state and SaveState, and each activation
 * reloads from that state.
 */
using System.Collections.ObjectModel;
using System.IO;

using System.Windows;
using Microsoft.Win32;
using StudentExamStudio.Models;
using StudentExamStudio.Services;

namespace StudentExamStudio.ViewModels;

/// <summary>
/// One row of the exam picker in the job editor; an empty Id stands for auto-detection from the QR
/// code.
/// </summary>
public sealed class ExamOption
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
}

public sealed class ScannerSettingsViewModel : ViewModelBase
{
    private readonly MainViewModel _main;

    private int _dpi = 300;
    public int Dpi { get => _dpi; set => SetProperty(ref _dpi, value); }
    public List<int> DpiOptions { get; } = [200, 300];

    private string _colorMode = "Grayscale";
    public string ColorMode { get => _colorMode; set => SetProperty(ref _colorMode, value); }
    public List<string> ColorModeOptions { get; } = ["Grayscale", "BlackWhite", "Color"];

    private string _paperSource = "Feeder";
    public string PaperSource { get => _paperSource; set => SetProperty(ref _paperSource, value); }
    public List<string> PaperSourceOptions { get; } = ["Feeder", "Flatbed"];

    private bool _duplex;
    public bool Duplex { get => _duplex; set => SetProperty(ref _duplex, value); }

    private bool _autoCrop = true;
    public bool AutoCrop { get => _autoCrop; set => SetProperty(ref _autoCrop, value); }

    private bool _autoDeskew = true;
    public bool AutoDeskew { get => _autoDeskew; set => SetProperty(ref _autoDeskew, value); }

    private bool _detectBlankPages = true;
    public bool DetectBlankPages { get => _detectBlankPages; set => SetProperty(ref _detectBlankPages, value); }

    private bool _doubleFeedDetection = true;
    public bool DoubleFeedDetection { get => _doubleFeedDetection; set => SetProperty(ref _doubleFeedDetection, value); }

    private bool _autoConnect;
    public bool AutoConnect { get => _autoConnect; set => SetProperty(ref _autoConnect, value); }

    private string _preferredName = "DR-M160II";
    public string PreferredName { get => _preferredName; set => SetProperty(ref _preferredName, value); }

    private int _brightness;
    public int Brightness { get => _brightness; set => SetProperty(ref _brightness, value); }

    private int _contrast;
    public int Contrast { get => _contrast; set => SetProperty(ref _contrast, value); }

    private string _startButtonFolder = string.Empty;
    public string StartButtonFolder
    {
        get => _startButtonFolder;
        set => SetProperty(ref _startButtonFolder, value);
    }

    /// <summary>
    /// Computed from StartButtonFolder and raises no change notice of its own, so every method that
    /// changes StartButtonFolder also raises OnPropertyChanged for this property.
    /// </summary>
    public string EffectiveStartButtonFolder =>
        string.IsNullOrWhiteSpace(StartButtonFolder) ? DefaultStartButtonFolder : StartButtonFolder;

    private string _connectionStatus = "Driver readiness not checked";
    public string ConnectionStatus { get => _connectionStatus; set => SetProperty(ref _connectionStatus, value); }

    private bool _isTesting;
    /// <summary>
    /// The setter also refreshes TestConnectionCmd's can-execute, so the test button is disabled
    /// while a check runs.
    /// </summary>
    public bool IsTesting { get => _isTesting; set { SetProperty(ref _isTesting, value); TestConnectionCmd.RaiseCanExecuteChanged(); } }

    private ObservableCollection<ScanJobConfig> _scanJobs = [];
    public ObservableCollection<ScanJobConfig> ScanJobs { get => _scanJobs; set => SetProperty(ref _scanJobs, value); }

    private ScanJobConfig? _selectedJob;
    /// <summary>
    /// Changing the selection re-evaluates the Run, Edit and Delete commands, because all three
    /// need a selected job.
    /// </summary>
    public ScanJobConfig? SelectedJob
    {
        get => _selectedJob;
        set
        {
            SetProperty(ref _selectedJob, value);
            RunJobCmd.RaiseCanExecuteChanged();
            EditJobCmd.RaiseCanExecuteChanged();
            DeleteJobCmd.RaiseCanExecuteChanged();
        }
    }

    private bool _isEditorOpen;
    public bool IsEditorOpen { get => _isEditorOpen; set => SetProperty(ref _isEditorOpen, value); }

    /// <summary>
    /// The Job* properties below are an editing buffer: PopulateEditor fills them from a job and
    /// SaveJobEdit copies them back, so Cancel leaves the job unchanged.
    /// </summary>
    private string _jobName = string.Empty;
    public string JobName { get => _jobName; set => SetProperty(ref _jobName, value); }

    private string? _jobTargetExamId;
    public string? JobTargetExamId { get => _jobTargetExamId; set => SetProperty(ref _jobTargetExamId, value); }

    private int? _jobDpiOverride;
    public int? JobDpiOverride { get => _jobDpiOverride; set => SetProperty(ref _jobDpiOverride, value); }

    private string? _jobColorModeOverride;
    public string? JobColorModeOverride { get => _jobColorModeOverride; set => SetProperty(ref _jobColorModeOverride, value); }
    /// <summary>
    /// "(default)" is a sentinel that SaveJobEdit stores as null, which means no override.
    /// </summary>
    public List<string> ColorModeOverrideOptions { get; } = ["(default)", "Grayscale", "BlackWhite", "Color"];

    private string? _jobPaperSourceOverride;
    public string? JobPaperSourceOverride { get => _jobPaperSourceOverride; set => SetProperty(ref _jobPaperSourceOverride, value); }
    public List<string> PaperSourceOverrideOptions { get; } = ["(default)", "Feeder", "Flatbed"];

    private bool _jobAutoNavigate = true;
    public bool JobAutoNavigate { get => _jobAutoNavigate; set => SetProperty(ref _jobAutoNavigate, value); }

    private string _jobNotes = string.Empty;
    public string JobNotes { get => _jobNotes; set => SetProperty(ref _jobNotes, value); }

    public ObservableCollection<ExamOption> AvailableExams { get; } = [];

    public RelayCommand SaveHardwareCmd { get; }
    public RelayCommand TestConnectionCmd { get; }
    public RelayCommand AddJobCmd { get; }
    public RelayCommand EditJobCmd { get; }
    public RelayCommand DeleteJobCmd { get; }
    public RelayCommand RunJobCmd { get; }
    public RelayCommand SaveJobCmd { get; }
    public RelayCommand CancelJobEditCmd { get; }
    public RelayCommand BrowseStartButtonFolderCmd { get; }
    public RelayCommand OpenStartButtonFolderCmd { get; }
    public RelayCommand CopyStartButtonFolderCmd { get; }
    public RelayCommand ResetStartButtonFolderCmd { get; }

    public ScannerSettingsViewModel(MainViewModel main)
    {
        _main = main;

        SaveHardwareCmd = new RelayCommand(SaveHardware);
        TestConnectionCmd = new RelayCommand(TestConnection, () => !IsTesting);
        AddJobCmd = new RelayCommand(AddJob);
        EditJobCmd = new RelayCommand(EditJob, () => SelectedJob is not null);
        DeleteJobCmd = new RelayCommand(DeleteJob, () => SelectedJob is not null);
        RunJobCmd = new RelayCommand(RunJob, () => SelectedJob is not null);
        SaveJobCmd = new RelayCommand(SaveJobEdit);
        // Cancelling only closes the editor and forgets the pending job; a job created by AddJob
        // was never added to the settings list, so it is discarded.
        CancelJobEditCmd = new RelayCommand(() => { IsEditorOpen = false; _editingJob = null; });
        BrowseStartButtonFolderCmd = new RelayCommand(BrowseStartButtonFolder);
        OpenStartButtonFolderCmd = new RelayCommand(OpenStartButtonFolder);
        CopyStartButtonFolderCmd = new RelayCommand(CopyStartButtonFolder);
        ResetStartButtonFolderCmd = new RelayCommand(ResetStartButtonFolder);
    }

    /// <summary>
    /// Runs each time the page is shown, so any unsaved on-screen changes are replaced by the
    /// stored settings.
    /// </summary>
    public override void OnActivated()
    {
        LoadHardwareFromSettings();
        RefreshJobs();
        RefreshExamOptions();
    }

    private void LoadHardwareFromSettings()
    {
        ScannerHardwareSettings s = _main.State.Settings.Scanner;
        Dpi = s.Dpi;
        ColorMode = s.ColorMode;
        PaperSource = s.PaperSource;
        Duplex = s.Duplex;
        AutoCrop = s.AutoCrop;
        AutoDeskew = s.AutoDeskew;
        DetectBlankPages = s.DetectBlankPages;
        DoubleFeedDetection = s.DoubleFeedDetection;
        AutoConnect = s.AutoConnect;
        PreferredName = s.PreferredScannerName;
        Brightness = s.Brightness;
        Contrast = s.Contrast;
        // A blank saved folder is shown as the default path, so the field always displays the
        // folder that will actually be used.
        StartButtonFolder = string.IsNullOrWhiteSpace(s.StartButtonFolder)
            ? DefaultStartButtonFolder
            : s.StartButtonFolder;
        OnPropertyChanged(nameof(EffectiveStartButtonFolder));
    }

    private void SaveHardware()
    {
        ScannerHardwareSettings s = _main.State.Settings.Scanner;
        s.Dpi = Dpi;
        s.ColorMode = ColorMode;
        s.PaperSource = PaperSource;
        s.Duplex = Duplex;
        s.AutoCrop = AutoCrop;
        s.AutoDeskew = AutoDeskew;
        s.DetectBlankPages = DetectBlankPages;
        s.DoubleFeedDetection = DoubleFeedDetection;
        s.AutoConnect = AutoConnect;
        s.PreferredScannerName = PreferredName;
        s.Brightness = Brightness;
        s.Contrast = Contrast;
        // The effective folder is stored, so a blank field is saved as the default path, and the
        // field is then synced to match.
        s.StartButtonFolder = EffectiveStartButtonFolder;
        StartButtonFolder = s.StartButtonFolder;
        // CreateDirectory does nothing if the folder already exists; calling it here makes sure
        // the folder exists before the inbox watcher is restarted on it.
        Directory.CreateDirectory(s.StartButtonFolder);
        _main.SaveState();
        _main.Omr.RestartScannerInboxWatcher();
        OnPropertyChanged(nameof(EffectiveStartButtonFolder));
        ConnectionStatus = $"Settings saved. Job 1 folder: {s.StartButtonFolder}";
    }

    private void TestConnection()
    {
        IsTesting = true;
        ConnectionStatus = "Checking TWAIN DSM and Canon driver...";
        // Uses the OMR view model's window handle first and falls back to the main window's
        // handle; TWAIN needs a window handle to connect.
        nint handle = _main.Omr.WindowHandle;
        if (handle == IntPtr.Zero)
            handle = Application.Current.MainWindow?.GetMainWindowHandle() ?? IntPtr.Zero;
        // With no handle there is nothing to connect with, so the check stops here and clears
        // IsTesting itself, because the return comes before the try/finally.
        if (handle == IntPtr.Zero)
        {
            ConnectionStatus = "Window handle unavailable. Navigate to Corrections first.";
            IsTesting = false;
            return;
        }

        try
        {
            // A separate, short-lived service built from the current on-screen values, not the
            // saved ones, so unsaved choices can be tested without saving; it is disposed on every
            // path.
            using var svc = new ScannerService { HardwareSettings = BuildHardwareSettings() };
            // Log messages are sent through the dispatcher so ConnectionStatus is updated on the
            // UI thread, whichever thread raises the event.
            svc.Log += msg => Application.Current.Dispatcher.Invoke(() => ConnectionStatus = msg);
            bool ok = svc.Connect(handle);
            // Success shows the detected source name; on failure the service's last diagnostic is
            // shown, or a generic message when that diagnostic is blank.
            ConnectionStatus = ok
                ? $"Ready: Canon TWAIN source detected ({svc.ScannerName})."
                : string.IsNullOrWhiteSpace(svc.LastDiagnostic)
                    ? "TWAIN driver check failed."
                    : svc.LastDiagnostic;
            svc.Disconnect();
            svc.Dispose();
        }
        catch (Exception ex)
        {
            ConnectionStatus = $"Error: {ex.Message}";
        }
        finally
        {
            IsTesting = false;
        }
    }

    /// <summary>
    /// A fresh settings object built from the screen values; RunJob changes this copy, so job
    /// overrides never reach the saved settings.
    /// </summary>
    private ScannerHardwareSettings BuildHardwareSettings() => new()
    {
        Dpi = Dpi,
        ColorMode = ColorMode,
        PaperSource = PaperSource,
        Duplex = Duplex,
        AutoCrop = AutoCrop,
        AutoDeskew = AutoDeskew,
        DetectBlankPages = DetectBlankPages,
        DoubleFeedDetection = DoubleFeedDetection,
        AutoConnect = AutoConnect,
        PreferredScannerName = PreferredName,
        Brightness = Brightness,
        Contrast = Contrast,
        StartButtonFolder = EffectiveStartButtonFolder,
    };

    /// <summary>
    /// Default inbox is a "scanner-inbox" subfolder of the app data directory.
    /// </summary>
    private string DefaultStartButtonFolder =>
        Path.Combine(_main.Storage.DataDirectory, "scanner-inbox");

    private void BrowseStartButtonFolder()
    {
        // Opens in the current folder when it exists, otherwise in the data directory, so the
        // dialog never starts in a missing path.
        var dlg = new OpenFolderDialog
        {
            Title = "Choose Canon Job 1 output folder",
            InitialDirectory = Directory.Exists(EffectiveStartButtonFolder)
                ? EffectiveStartButtonFolder
                : _main.Storage.DataDirectory,
        };
        // ShowDialog returns bool?, so the check is against true; Cancel or closing the dialog
        // leaves the folder unchanged.
        if (dlg.ShowDialog() == true)
        {
            StartButtonFolder = dlg.FolderName;
            OnPropertyChanged(nameof(EffectiveStartButtonFolder));
        }
    }

    private void OpenStartButtonFolder()
    {
        // Created first so there is always a folder to open, even before the first save.
        Directory.CreateDirectory(EffectiveStartButtonFolder);
        _main.Storage.OpenFolder(EffectiveStartButtonFolder);
        ConnectionStatus = $"Opened Job 1 folder: {EffectiveStartButtonFolder}";
    }

    private void CopyStartButtonFolder()
    {
        Clipboard.SetText(EffectiveStartButtonFolder);
        ConnectionStatus = $"Copied Job 1 folder: {EffectiveStartButtonFolder}";
    }

    private void ResetStartButtonFolder()
    {
        // Only changes the on-screen value; the stored setting changes when SaveHardware runs, as
        // the status message says.
        StartButtonFolder = DefaultStartButtonFolder;
        OnPropertyChanged(nameof(EffectiveStartButtonFolder));
        ConnectionStatus = "Job 1 folder reset to default. Click Save Settings.";
    }

    /// <summary>
    /// Replaces the whole collection with a new one built from the settings list, so the grid shows
    /// the list's current order and contents after each save or delete.
    /// </summary>
    private void RefreshJobs() =>
        ScanJobs = new ObservableCollection<ScanJobConfig>(_main.State.Settings.ScanJobs);

    private void RefreshExamOptions()
    {
        AvailableExams.Clear();
        // The auto-detect entry is always first; its empty Id becomes a null TargetExamId in
        // SaveJobEdit.
        AvailableExams.Add(new ExamOption { Id = string.Empty, Title = "(Auto detect from QR code)" });
        // Exams are listed newest exam date first.
        foreach (Exam e in _main.State.Exams.OrderByDescending(e => e.ExamDate))
            AvailableExams.Add(new ExamOption { Id = e.Id, Title = e.Title });
    }

    private ScanJobConfig? _editingJob;

    private void AddJob()
    {
        // The default name uses the current job count plus one: with 2 saved jobs it is "Job 3".
        // Because the count drops after a delete, a name can repeat.
        _editingJob = new ScanJobConfig { Name = $"Job {_main.State.Settings.ScanJobs.Count + 1}" };
        PopulateEditor(_editingJob);
        IsEditorOpen = true;
    }

    /// <summary>
    /// The editor works on the selected job object itself; the buffered fields are written back to
    /// it only by SaveJobEdit.
    /// </summary>
    private void EditJob()
    {
        if (SelectedJob is null) return;
        _editingJob = SelectedJob;
        PopulateEditor(_editingJob);
        IsEditorOpen = true;
    }

    private void PopulateEditor(ScanJobConfig job)
    {
        JobName = job.Name;
        JobTargetExamId = job.TargetExamId;
        JobDpiOverride = job.DpiOverride;
        JobColorModeOverride = job.ColorModeOverride;
        JobPaperSourceOverride = job.PaperSourceOverride;
        JobAutoNavigate = job.AutoNavigate;
        JobNotes = job.Notes;
    }

    private void SaveJobEdit()
    {
        if (_editingJob is null) return;
        // A blank name becomes "Unnamed Job"; otherwise surrounding whitespace is trimmed.
        _editingJob.Name = string.IsNullOrWhiteSpace(JobName) ? "Unnamed Job" : JobName.Trim();
        _editingJob.TargetExamId = string.IsNullOrWhiteSpace(JobTargetExamId) ? null : JobTargetExamId;
        _editingJob.DpiOverride = JobDpiOverride;
        // Both "(default)" and blank are stored as null, which RunJob reads as "use the hardware
        // setting".
        _editingJob.ColorModeOverride = string.IsNullOrWhiteSpace(JobColorModeOverride) || JobColorModeOverride == "(default)" ? null : JobColorModeOverride;
        _editingJob.PaperSourceOverride = string.IsNullOrWhiteSpace(JobPaperSourceOverride) || JobPaperSourceOverride == "(default)" ? null : JobPaperSourceOverride;
        _editingJob.AutoNavigate = JobAutoNavigate;
        _editingJob.Notes = JobNotes;

        // A new job from AddJob is appended; a job being edited is already in the list and is not
        // added again.
        if (!_main.State.Settings.ScanJobs.Contains(_editingJob))
            _main.State.Settings.ScanJobs.Add(_editingJob);

        // The editor state is cleared before saving and refreshing, so a second Save click does
        // nothing because _editingJob is null.
        _editingJob = null;
        IsEditorOpen = false;
        _main.SaveState();
        RefreshJobs();
    }

    private void DeleteJob()
    {
        if (SelectedJob is null) return;
        // Nothing is removed unless the user answers Yes.
        var result = _main.Dialogs.Show($"Delete job \"{SelectedJob.Name}\"?", "Confirm",
            MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (result != MessageBoxResult.Yes) return;
        // Removes by Id, so every entry sharing the selected job's Id is removed.
        _main.State.Settings.ScanJobs.RemoveAll(j => j.Id == SelectedJob.Id);
        _main.SaveState();
        RefreshJobs();
    }

    /// <summary>
    /// Starts with the current screen values and then applies the job's overrides. For example,
    /// with Dpi 300 on screen and DpiOverride 200, the job scans at 200, while null or empty
    /// overrides keep the screen values.
    /// </summary>
    private void RunJob()
    {
        if (SelectedJob is null) return;

        ScannerHardwareSettings settings = BuildHardwareSettings();
        if (SelectedJob.DpiOverride.HasValue) settings.Dpi = SelectedJob.DpiOverride.Value;
        if (!string.IsNullOrEmpty(SelectedJob.ColorModeOverride)) settings.ColorMode = SelectedJob.ColorModeOverride;
        if (!string.IsNullOrEmpty(SelectedJob.PaperSourceOverride)) settings.PaperSource = SelectedJob.PaperSourceOverride;

        _main.Omr.PrepareForJob(SelectedJob, settings);

        // Opens the OMR page only when the job asks for it; otherwise the user stays on this page.
        if (SelectedJob.AutoNavigate)
            _main.NavigateToOmr();
    }
}

internal static class WindowExtensions
{
    /// <summary>
    /// WindowInteropHelper.Handle is zero until the window's native handle exists; any exception is
    /// also turned into zero, so TestConnection reports the handle as unavailable.
    /// </summary>
    public static nint GetMainWindowHandle(this Window window)
    {
        try
        {
            var helper = new System.Windows.Interop.WindowInteropHelper(window);
            return helper.Handle;
        }
        catch
        {
            return IntPtr.Zero;
        }
    }
}
