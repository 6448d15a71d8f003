/*
 * Grades answer sheets from three sources and shows the results per student. A PDF can be chosen
 * by hand and started with StartScan, files can land in the inbox folder (caught by a
 * FileSystemWatcher and a two-second poll), or pages can come from a feeder scan, and every path
 * ends in ProcessPdfAsync or ProcessScannedPagesAsync. Those methods run recognition on a worker
 * task, write the corrected and debug PDFs, dispose the bitmaps, and then hand the results to
 * ApplyScanResults. ApplyScanResults keeps one result per exam and student, replaces the stored
 * corrections, saves, and rebuilds the bound lists and counters. IsProcessing gates the commands,
 * and _suppressSelectionSync keeps SelectedExam and SelectedExamRow on the same exam without each
 * setter writing back into the other.
 */
using System.Collections.ObjectModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using StudentExamStudio.Models;
using StudentExamStudio.Services;

namespace StudentExamStudio.ViewModels;

/// <summary>ViewModel for the OMR scan screen.</summary>
public sealed class OmrViewModel : ViewModelBase
{
    /// <summary>
    /// Owner that supplies the shared State, Storage, Dialogs, StatusMessage and navigation; every
    /// lookup, save and dialog in this class goes through it.
    /// </summary>
    private readonly MainViewModel _main;
    private ObservableCollection<Exam> _exams = new();
    private ObservableCollection<ExamCorrectionRow> _examRows = new();
    private ObservableCollection<ExamCorrectionRow> _visibleExamRows = new();
    private Exam? _selectedExam;
    private ExamCorrectionRow? _selectedExamRow;
    /// <summary>
    /// Set only while one of the two selection setters is updating the other, so the second setter
    /// does not run its own sync and loop back.
    /// </summary>
    private bool _suppressSelectionSync;
    private ObservableCollection<ScannedStudentRow> _scanResults = new();
    private ObservableCollection<ScanAnswerRow> _selectedAnswers = new();
    private ScannedStudentRow? _selectedScanResult;
    private ObservableCollection<string> _logLines = new();
    private string _pdfPath = string.Empty;
    private bool _isProcessing;
    private int _scanProgress;
    private int _studentsProcessed;
    private int _unclearAnswers;
    private int _averageScore;
    private string _scanSummary = "Select an exam and choose a PDF to scan.";
    private string _detectedExamTitle = "Auto detect";
    /// <summary>
    /// Watcher and poll timer are created together in StartScannerInboxWatcher;
    /// _scannerInboxWatcherPath records which folder they cover, so a repeat call for the same
    /// folder does nothing.
    /// </summary>
    private FileSystemWatcher? _scannerInboxWatcher;
    private DispatcherTimer? _scannerInboxPollTimer;
    private string _scannerInboxWatcherPath = string.Empty;
    /// <summary>
    /// Paths with a processing run in flight. A failed Add is what stops a second event for the
    /// same file from starting a second run. The set also serves as the lock object for
    /// _scannerInboxProcessed, and the case-insensitive comparer makes paths that differ only in
    /// case count as one.
    /// </summary>
    private readonly HashSet<string> _scannerInboxQueued = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps each path to the length:ticks signature of the version last processed, so an unchanged
    /// file seen again by the poll is skipped, while a rewritten file is queued again.
    /// </summary>
    private readonly Dictionary<string, string> _scannerInboxProcessed = new(StringComparer.OrdinalIgnoreCase);
    private string _scannerInboxStatus = "Start button folder";

    public ObservableCollection<Exam> Exams
    {
        get => _exams;
        set => SetProperty(ref _exams, value);
    }

    public ObservableCollection<ExamCorrectionRow> ExamRows
    {
        get => _examRows;
        set => SetProperty(ref _examRows, value);
    }

    public ObservableCollection<ExamCorrectionRow> VisibleExamRows
    {
        get => _visibleExamRows;
        set => SetProperty(ref _visibleExamRows, value);
    }

    public ExamCorrectionRow? SelectedExamRow
    {
        get => _selectedExamRow;
        set
        {
            if (EqualityComparer<ExamCorrectionRow?>.Default.Equals(_selectedExamRow, value)) return;
            _selectedExamRow = value;
            OnPropertyChanged(nameof(SelectedExamRow));
            // Only a row that carries an exam pushes into SelectedExam. The flag set around the
            // call makes the SelectedExam setter skip looking the row back up, although that
            // setter still refreshes the visible rows and commands.
            if (!_suppressSelectionSync && value?.Exam is not null)
            {
                try
                {
                    _suppressSelectionSync = true;
                    SelectedExam = value.Exam;
                }
                finally
                {
                    _suppressSelectionSync = false;
                }
            }
        }
    }

    public Exam? SelectedExam
    {
        get => _selectedExam;
        set
        {
            if (EqualityComparer<Exam?>.Default.Equals(_selectedExam, value)) return;
            _selectedExam = value;
            OnPropertyChanged(nameof(SelectedExam));
            // Runs only when the change did not come from SelectedExamRow. The row is found by Id,
            // and the "Auto detect" placeholder has an empty Id and no row, so it clears the row
            // selection. The backing field is written directly, with a manual notification, so the
            // row setter does not run.
            if (!_suppressSelectionSync)
            {
                try
                {
                    _suppressSelectionSync = true;
                    _selectedExamRow = value is null
                        ? null
                        : ExamRows.FirstOrDefault(row => row.Exam.Id == value.Id);
                    OnPropertyChanged(nameof(SelectedExamRow));
                }
                finally
                {
                    _suppressSelectionSync = false;
                }
            }

            // These run in both directions of the sync, so the filtered rows, their totals and the
            // Start button always follow the current exam.
            RefreshVisibleExamRows();
            OnPropertyChanged(nameof(SelectedExamTitle));
            OnPropertyChanged(nameof(DetectedExamTitle));
            StartScanCmd.RaiseCanExecuteChanged();
        }
    }

    public ObservableCollection<ScannedStudentRow> ScanResults
    {
        get => _scanResults;
        set => SetProperty(ref _scanResults, value);
    }

    public ScannedStudentRow? SelectedScanResult
    {
        get => _selectedScanResult;
        set
        {
            if (EqualityComparer<ScannedStudentRow?>.Default.Equals(_selectedScanResult, value)) return;
            _selectedScanResult = value;
            OnPropertyChanged(nameof(SelectedScanResult));
            // The answer list is rebuilt from the new row before the header texts are notified, so
            // the panel never shows the previous student's answers under the new name.
            LoadSelectedAnswers();
            OnPropertyChanged(nameof(SelectedStudentName));
            OnPropertyChanged(nameof(SelectedStudentMeta));
        }
    }

    public ObservableCollection<ScanAnswerRow> SelectedAnswers
    {
        get => _selectedAnswers;
        set => SetProperty(ref _selectedAnswers, value);
    }

    public ObservableCollection<string> LogLines
    {
        get => _logLines;
        set => SetProperty(ref _logLines, value);
    }

    public string PdfPath
    {
        get => _pdfPath;
        set
        {
            if (_pdfPath == value) return;
            _pdfPath = value;
            OnPropertyChanged(nameof(PdfPath));
            OnPropertyChanged(nameof(PdfDisplayName));
            OnPropertyChanged(nameof(PdfHintText));
            OnPropertyChanged(nameof(PdfActionText));
            StartScanCmd.RaiseCanExecuteChanged();
        }
    }

    public bool IsProcessing
    {
        get => _isProcessing;
        set
        {
            // CanExecute is raised on every set, even when SetProperty finds the value unchanged,
            // so both scan buttons re-check IsProcessing.
            SetProperty(ref _isProcessing, value);
            StartScanCmd.RaiseCanExecuteChanged();
            StartHardwareScanCmd.RaiseCanExecuteChanged();
        }
    }

    public int ScanProgress
    {
        get => _scanProgress;
        set => SetProperty(ref _scanProgress, value);
    }

    /// <summary>
    /// These totals are computed on each read. Replacing VisibleExamRows does not notify them, so
    /// RefreshVisibleExamRows raises their change notifications after every swap.
    /// </summary>
    public int VisibleCorrectedTotal => VisibleExamRows.Sum(x => x.CorrectedCount);
    public int VisiblePendingTotal => VisibleExamRows.Sum(x => x.PendingCount);
    public int VisibleTotalTotal => VisibleExamRows.Sum(x => x.TotalCount);

    public int StudentsProcessed
    {
        get => _studentsProcessed;
        set => SetProperty(ref _studentsProcessed, value);
    }

    public int UnclearAnswers
    {
        get => _unclearAnswers;
        set => SetProperty(ref _unclearAnswers, value);
    }

    public int AverageScore
    {
        get => _averageScore;
        set => SetProperty(ref _averageScore, value);
    }

    public string AverageScoreText => $"{AverageScore}%";

    public string ScanSummary
    {
        get => _scanSummary;
        set => SetProperty(ref _scanSummary, value);
    }

    public string DetectedExamTitle
    {
        get => _detectedExamTitle;
        set => SetProperty(ref _detectedExamTitle, value);
    }

    public string PdfDisplayName => string.IsNullOrWhiteSpace(PdfPath) ? "No PDF selected" : Path.GetFileName(PdfPath);
    public string PdfHintText => string.IsNullOrWhiteSpace(PdfPath) ? "Choose a PDF to scan" : "Ready to scan";
    public string PdfActionText => string.IsNullOrWhiteSpace(PdfPath) ? "Choose PDF" : "Auto Detect";
    /// <summary>
    /// An empty or blank setting falls back to a "scanner-inbox" folder under the data directory.
    /// The path is read fresh on each access, so RestartScannerInboxWatcher follows a changed
    /// setting.
    /// </summary>
    public string ScannerInboxPath =>
        string.IsNullOrWhiteSpace(_main.State.Settings.Scanner.StartButtonFolder)
            ? Path.Combine(_main.Storage.DataDirectory, "scanner-inbox")
            : _main.State.Settings.Scanner.StartButtonFolder;
    public string ScannerInboxDisplayName => Path.GetFileName(ScannerInboxPath);
    public string ScannerInboxStatus
    {
        get => _scannerInboxStatus;
        private set => SetProperty(ref _scannerInboxStatus, value);
    }

    public string SelectedStudentName => SelectedScanResult?.StudentName ?? "Select a student";

    public string SelectedStudentMeta => SelectedScanResult is null
        ? "The selected student's answers appear here."
        : $"Student No. {SelectedScanResult.StudentNumber}  |  Page {SelectedScanResult.PageIndex}  |  Score {SelectedScanResult.Percentage}%";

    public string SelectedExamTitle => SelectedExam?.Title ?? "Auto detect";

    // ── Scanner State ──────────────────────────────────────────

    private bool _isScannerConnected;
    public bool IsScannerConnected
    {
        get => _isScannerConnected;
        private set
        {
            SetProperty(ref _isScannerConnected, value);
            OnPropertyChanged(nameof(ScannerConnectedVisibility));
            OnPropertyChanged(nameof(ScannerDisconnectedVisibility));
            ConnectScannerCmd.RaiseCanExecuteChanged();
            DisconnectScannerCmd.RaiseCanExecuteChanged();
            StartHardwareScanCmd.RaiseCanExecuteChanged();
        }
    }

    private string _scannerStatusText = "Scanner disconnected";
    public string ScannerStatusText
    {
        get => _scannerStatusText;
        private set => SetProperty(ref _scannerStatusText, value);
    }

    private string _scannerName = string.Empty;
    public string ScannerName
    {
        get => _scannerName;
        private set => SetProperty(ref _scannerName, value);
    }

    public System.Windows.Visibility ScannerConnectedVisibility =>
        IsScannerConnected ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    public System.Windows.Visibility ScannerDisconnectedVisibility =>
        IsScannerConnected ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;

    // ── Commands ──

    public RelayCommand BrowsePdfCmd { get; }
    public RelayCommand StartScanCmd { get; }
    public RelayCommand PrevStudentCmd { get; }
    public RelayCommand NextStudentCmd { get; }
    public RelayCommand ConnectScannerCmd { get; }
    public RelayCommand DisconnectScannerCmd { get; }
    public RelayCommand StartHardwareScanCmd { get; }
    public RelayCommand OpenScannerInboxCmd { get; }

    public OmrViewModel(MainViewModel main)
    {
        _main = main;
        BrowsePdfCmd = new RelayCommand(BrowsePdf);
        StartScanCmd = new RelayCommand(StartScan, CanStartScan);
        // Both stepping commands need at least two results to move between; with zero or one
        // result they stay disabled.
        PrevStudentCmd = new RelayCommand(() => MoveSelection(-1), () => ScanResults.Count > 1);
        NextStudentCmd = new RelayCommand(() => MoveSelection(1), () => ScanResults.Count > 1);
        ConnectScannerCmd = new RelayCommand(ConnectScanner, () => !IsScannerConnected && !IsProcessing);
        DisconnectScannerCmd = new RelayCommand(DisconnectScanner, () => IsScannerConnected);
        StartHardwareScanCmd = new RelayCommand(StartHardwareScan, () => !IsProcessing);
        OpenScannerInboxCmd = new RelayCommand(OpenScannerInbox);
    }

    // ── Scanner ──

    private ScannerService? _scanner;
    private IntPtr _windowHandle;
    private bool _scannerReadyNoticeShown;

    /// <summary>
    /// The handle must be set before ConnectScanner or PrepareForJob can connect, since both pass
    /// it to Connect and stop early while it is IntPtr.Zero.
    /// </summary>
    public void SetWindowHandle(IntPtr hwnd)
    {
        _windowHandle = hwnd;
        TryAutoConnectScanner();
    }

    public IntPtr WindowHandle => _windowHandle;

    /// <summary>
    /// Selects the job's target exam only when its Id is found in Exams, so an unknown Id leaves
    /// the selection unchanged. Any existing connection is always torn down. A new one using the
    /// job's hardware settings is opened only when a window handle exists; otherwise the screen is
    /// left disconnected.
    /// </summary>
    public void PrepareForJob(ScanJobConfig job, ScannerHardwareSettings settings)
    {
        // Select the target exam
        if (!string.IsNullOrWhiteSpace(job.TargetExamId))
        {
            var exam = Exams.FirstOrDefault(e => e.Id == job.TargetExamId);
            if (exam != null) SelectedExam = exam;
        }

        // Re-initialize scanner with job-specific settings
        if (_scanner != null)
        {
            _scanner.Disconnect();
            _scanner.Dispose();
            _scanner = null;
            IsScannerConnected = false;
        }

        if (_windowHandle != IntPtr.Zero)
        {
            AddLog($"Preparing job \"{job.Name}\"...");

            _scanner = new ScannerService { HardwareSettings = settings };
            // Log may fire off the UI thread; Invoke moves each message onto the dispatcher
            // because LogLines is bound to the view.
            _scanner.Log += msg => System.Windows.Application.Current.Dispatcher.Invoke(() => AddLog(msg));
            _scanner.ScanComplete += OnScannerComplete;
            _scanner.ConnectionLost += OnConnectionLost;

            bool ok = _scanner.Connect(_windowHandle);
            IsScannerConnected = ok;
            ScannerName = ok ? _scanner.ScannerName : string.Empty;
            ScannerStatusText = ok ? $"Connected: {_scanner.ScannerName}" : "Scanner connection failed - check the device and drivers";

            // A failed service is disposed and cleared, so later checks of _scanner != null only
            // ever see a connected or lost connection.
            if (!ok)
            {
                _scanner.Dispose();
                _scanner = null;
            }
        }
    }

    // ── Activation / Data Loading ──

    public override void OnActivated()
    {
        // The Id is captured before Exams is replaced, so the same exam can be reselected from the
        // rebuilt list.
        var selectedId = SelectedExam?.Id;
        // The first entry is a placeholder with an empty Id that stands for detecting the exam
        // from the scan. It is non-null, so CanStartScan accepts it.
        Exams = new ObservableCollection<Exam>(
            new[] { new Exam { Id = string.Empty, Title = "Auto detect" } }
            .Concat(_main.State.Exams.OrderByDescending(e => e.ExamDate)));

        ExamRows = new ObservableCollection<ExamCorrectionRow>(
            _main.State.Exams.OrderByDescending(e => e.ExamDate).Select(exam =>
            {
                // Counts stored corrections for the exam; pending is floored at zero. For example,
                // 30 packets and 32 corrections give 0 pending, not -2.
                var corrected = _main.State.Corrections.Count(c => c.ExamId == exam.Id);
                var total = exam.Packets.Count;
                var pending = Math.Max(0, total - corrected);
                return new ExamCorrectionRow
                {
                    Exam = exam,
                    CorrectedCount = corrected,
                    PendingCount = pending,
                    TotalCount = total
                };
            }));

        // When no exam was selected, or the old exam is gone after the reload, the selection falls
        // back to the placeholder at index 0.
        SelectedExam = string.IsNullOrWhiteSpace(selectedId)
            ? Exams.First()
            : Exams.FirstOrDefault(x => x.Id == selectedId) ?? Exams.First();

        // Called explicitly because the SelectedExam setter returns early when its equality check
        // finds no change, even though ExamRows has just been rebuilt.
        RefreshVisibleExamRows();

        ScanProgress = 0;
        StartScanCmd.RaiseCanExecuteChanged();
        TryAutoConnectScanner();
        EnsureScannerInboxWatcher();
    }

    public void EnsureScannerInboxWatcher() => StartScannerInboxWatcher();

    /// <summary>
    /// Clearing the stored path defeats the early return in StartScannerInboxWatcher, so a new
    /// watcher and timer are built for the current ScannerInboxPath. The path notifications refresh
    /// the folder name shown.
    /// </summary>
    public void RestartScannerInboxWatcher()
    {
        _scannerInboxWatcher?.Dispose();
        _scannerInboxWatcher = null;
        _scannerInboxPollTimer?.Stop();
        _scannerInboxPollTimer = null;
        _scannerInboxWatcherPath = string.Empty;
        OnPropertyChanged(nameof(ScannerInboxPath));
        OnPropertyChanged(nameof(ScannerInboxDisplayName));
        StartScannerInboxWatcher();
    }

    private void StartScannerInboxWatcher()
    {
        // The watcher constructor needs an existing directory; CreateDirectory does nothing when
        // the folder is already there.
        Directory.CreateDirectory(ScannerInboxPath);
        // A live watcher on the same folder means nothing needs to be done, so OnActivated can
        // call this on every visit without stacking watchers or timers.
        if (_scannerInboxWatcher is not null &&
            string.Equals(_scannerInboxWatcherPath, ScannerInboxPath, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _scannerInboxWatcher?.Dispose();
        _scannerInboxWatcher = null;
        _scannerInboxPollTimer?.Stop();

        // Subfolders are included, and name, size and write changes are all watched. A single file
        // can therefore raise several events while it is being written; the queued set absorbs the
        // repeats.
        _scannerInboxWatcher = new FileSystemWatcher(ScannerInboxPath)
        {
            Filter = "*.*",
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
            IncludeSubdirectories = true,
            EnableRaisingEvents = true
        };
        _scannerInboxWatcher.Created += OnScannerInboxFile;
        _scannerInboxWatcher.Changed += OnScannerInboxFile;
        _scannerInboxWatcher.Renamed += OnScannerInboxFile;
        _scannerInboxWatcherPath = ScannerInboxPath;

        // The two-second poll runs on the UI thread and re-lists the whole folder, catching files
        // whose events were missed. Unchanged files that were already processed are filtered out
        // by their signatures.
        _scannerInboxPollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _scannerInboxPollTimer.Tick += (_, _) => ScanExistingScannerInboxFiles();
        _scannerInboxPollTimer.Start();

        ScannerInboxStatus = "Watching scanner-inbox";
        _main.StatusMessage = "Watching scanner Job 1 folder: " + ScannerInboxPath;
        AddLog("Open Canon settings and set Job 1 to save PDF or image files here: " + ScannerInboxPath);
        // An initial sweep queues files that were already in the folder before watching began.
        ScanExistingScannerInboxFiles();
    }

    private void OpenScannerInbox()
    {
        Directory.CreateDirectory(ScannerInboxPath);
        _main.Storage.OpenFolder(ScannerInboxPath);
        AddLog("Open Canon settings and set Job 1 to save PDF or image files here: " + ScannerInboxPath);
    }

    /// <summary>
    /// Watcher events arrive on thread-pool threads, which is why QueueScannerInboxFile locks and
    /// marshals to the dispatcher.
    /// </summary>
    private void OnScannerInboxFile(object sender, FileSystemEventArgs e)
    {
        QueueScannerInboxFile(e.FullPath);
    }

    private void ScanExistingScannerInboxFiles()
    {
        foreach (var path in Directory.EnumerateFiles(ScannerInboxPath, "*.*", SearchOption.AllDirectories)
                     .Where(IsSupportedScannerInboxFile))
        {
            QueueScannerInboxFile(path);
        }
    }

    private void QueueScannerInboxFile(string path)
    {
        // A file that is missing or unreadable gives a null signature and is skipped for now; a
        // later event or poll retries it.
        if (!IsSupportedScannerInboxFile(path)) return;

        var signature = GetScannerInboxFileSignature(path);
        if (signature is null) return;

        // Both the processed check and the queue Add happen inside one lock, so two threads cannot
        // both queue the same path.
        lock (_scannerInboxQueued)
        {
            if (_scannerInboxProcessed.TryGetValue(path, out var processedSignature) &&
                string.Equals(processedSignature, signature, StringComparison.Ordinal))
            {
                return;
            }

            if (!_scannerInboxQueued.Add(path)) return;
        }

        // Invoke runs the block on the UI thread. The task is started without being awaited, so
        // the caller returns as soon as the task reaches its first await.
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            AddLog("Scanner job file is still being written: " + Path.GetFileName(path));
            _ = ProcessScannerInboxFileAsync(path);
        });
    }

    private async System.Threading.Tasks.Task ProcessScannerInboxFileAsync(string path)
    {
        try
        {
            // A file that never settles within the wait is dropped from the queue by the finally
            // block and is retried when the next event or poll sees it.
            if (!await WaitForFileReadyAsync(path))
            {
                AddLog("Scanner job file is still being written: " + Path.GetFileName(path));
                return;
            }

            if (IsPdf(path))
            {
                // Setting PdfPath also updates the display texts and enables Start, so the same
                // file can be scanned again by hand.
                PdfPath = path;
                _main.NavigateToOmr();
                await ProcessPdfAsync(path);
            }
            else
            {
                _main.NavigateToOmr();
                // Images are decoded on a worker thread; ProcessScannedPagesAsync then takes
                // ownership of the bitmaps and disposes them.
                var pages = await System.Threading.Tasks.Task.Run(() => LoadBitmapsFromImageFile(path));
                await ProcessScannedPagesAsync(pages);
            }

            // If decoding throws, the catch below logs it and records the file too, so it is
            // retried only once it changes.
            RecordScannerInboxFileProcessed(path);
        }
        catch (Exception ex)
        {
            AddLog($"Scanner job file could not be read: {Path.GetFileName(path)}: {ex.Message}");
            RecordScannerInboxFileProcessed(path);
        }
        finally
        {
            // The path is always released, including on timeout or exception, so later events can
            // queue it again.
            lock (_scannerInboxQueued)
            {
                _scannerInboxQueued.Remove(path);
            }
        }
    }

    private static bool IsSupportedScannerInboxFile(string path)
    {
        var extension = Path.GetExtension(path);
        return IsPdf(path) ||
               extension.Equals(".jpg", StringComparison.OrdinalIgnoreCase) ||
               extension.Equals(".jpeg", StringComparison.OrdinalIgnoreCase) ||
               extension.Equals(".png", StringComparison.OrdinalIgnoreCase) ||
               extension.Equals(".bmp", StringComparison.OrdinalIgnoreCase) ||
               extension.Equals(".tif", StringComparison.OrdinalIgnoreCase) ||
               extension.Equals(".tiff", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The signature is read after processing, so it reflects the file's final state. A file
    /// deleted in the meantime gives null and nothing is recorded.
    /// </summary>
    private void RecordScannerInboxFileProcessed(string path)
    {
        lock (_scannerInboxQueued)
        {
            var signature = GetScannerInboxFileSignature(path);
            if (signature is not null)
                _scannerInboxProcessed[path] = signature;
        }
    }

    /// <summary>
    /// Combines byte length and the UTC last-write ticks; for a 20480-byte file the signature is
    /// "20480:" followed by the tick count. A change to either part makes the file count as new.
    /// Any IO error is treated as "not available" and gives null.
    /// </summary>
    private static string? GetScannerInboxFileSignature(string path)
    {
        try
        {
            var info = new FileInfo(path);
            return info.Exists ? $"{info.Length}:{info.LastWriteTimeUtc.Ticks}" : null;
        }
        catch
        {
            return null;
        }
    }

    private static bool IsPdf(string path)
    {
        return Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Produces one bitmap per frame along the first frame dimension, so a multi-page TIFF gives
    /// several pages and a JPEG gives one. new Bitmap copies the active frame, so the pages outlive
    /// the source image disposed here; the caller owns them.
    /// </summary>
    private static List<Bitmap> LoadBitmapsFromImageFile(string path)
    {
        using var image = Image.FromFile(path);
        var pages = new List<Bitmap>();
        var dimension = new FrameDimension(image.FrameDimensionsList[0]);
        var frameCount = image.GetFrameCount(dimension);
        for (var i = 0; i < frameCount; i++)
        {
            image.SelectActiveFrame(dimension, i);
            pages.Add(new Bitmap(image));
        }
        return pages;
    }

    /// <summary>
    /// Checks up to 30 times, 500 ms apart, which is about 15 seconds in all. The file counts as
    /// ready when its size is non-zero, matches the size seen on the previous check, and it opens
    /// for reading with FileShare.Read. For example, sizes 0, 4096, 8192, 8192 succeed on the
    /// fourth check. The first check can never succeed, because previousLength starts at -1.
    /// </summary>
    private static async System.Threading.Tasks.Task<bool> WaitForFileReadyAsync(string path)
    {
        long previousLength = -1;
        for (var attempt = 0; attempt < 30; attempt++)
        {
            try
            {
                var info = new FileInfo(path);
                if (info.Exists && info.Length > 0 && info.Length == previousLength)
                {
                    using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                    return true;
                }
                // A missing file resets the size to -1, so it must reappear and keep the same size
                // across two checks.
                previousLength = info.Exists ? info.Length : -1;
            }
            catch
            {
                // The scanner may still have the file open.
            }

            await System.Threading.Tasks.Task.Delay(500);
        }
        return false;
    }

    // ── Corrected count refresh ──

    private void RefreshVisibleExamRows()
    {
        // There are three cases: no rows gives an empty list; a null or placeholder selection
        // shows every row; a specific exam shows only its row, or nothing when that exam has no
        // row.
        if (ExamRows.Count == 0)
        {
            VisibleExamRows = new ObservableCollection<ExamCorrectionRow>();
            OnPropertyChanged(nameof(VisibleCorrectedTotal));
            OnPropertyChanged(nameof(VisiblePendingTotal));
            OnPropertyChanged(nameof(VisibleTotalTotal));
            return;
        }

        if (SelectedExam is null || string.IsNullOrWhiteSpace(SelectedExam.Id))
        {
            VisibleExamRows = new ObservableCollection<ExamCorrectionRow>(ExamRows);
            OnPropertyChanged(nameof(VisibleCorrectedTotal));
            OnPropertyChanged(nameof(VisiblePendingTotal));
            OnPropertyChanged(nameof(VisibleTotalTotal));
            return;
        }

        var current = ExamRows.FirstOrDefault(x => string.Equals(x.Exam.Id, SelectedExam.Id, StringComparison.OrdinalIgnoreCase));
        VisibleExamRows = current is null
            ? new ObservableCollection<ExamCorrectionRow>()
            : new ObservableCollection<ExamCorrectionRow>(new[] { current });
        OnPropertyChanged(nameof(VisibleCorrectedTotal));
        OnPropertyChanged(nameof(VisiblePendingTotal));
        OnPropertyChanged(nameof(VisibleTotalTotal));
    }

    // ── Connect ──

    private void ConnectScanner()
    {
        // Needs the handle passed to SetWindowHandle; before that, the user is only told to try
        // again.
        if (_windowHandle == IntPtr.Zero)
        {
            AddLog("Window handle is not available yet. Try again.");
            return;
        }

        // Any existing service is torn down first, so only one connection and one set of event
        // handlers is ever live.
        if (_scanner != null)
        {
            _scanner.Disconnect();
            _scanner.Dispose();
            _scanner = null;
            IsScannerConnected = false;
        }

        AddLog("Connecting to scanner...");

        // Uses the global scanner settings, while PrepareForJob uses the job's own settings.
        _scanner = new ScannerService { HardwareSettings = _main.State.Settings.Scanner };
        _scanner.Log += msg => System.Windows.Application.Current.Dispatcher.Invoke(() => AddLog(msg));
        _scanner.ScanComplete += OnScannerComplete;
        _scanner.ConnectionLost += OnConnectionLost;

        bool ok = _scanner.Connect(_windowHandle);
        IsScannerConnected = ok;
        ScannerName = ok ? _scanner.ScannerName : string.Empty;
        ScannerStatusText = ok ? $"Connected: {_scanner.ScannerName}" : "Scanner connection failed - check the device and drivers";

        if (!ok)
        {
            _scanner.Dispose();
            _scanner = null;
        }
    }

    // ── Direct hardware scan ──

    private async void StartHardwareScan()
    {
        // An async void command handler. All exceptions are caught below, so none escape to the
        // dispatcher. The guard ignores a second press while a scan is running.
        if (IsProcessing) return;

        IsProcessing = true;
        ConnectScannerCmd.RaiseCanExecuteChanged();
        StartHardwareScanCmd.RaiseCanExecuteChanged();

        try
        {
            // Any connected ScannerService is closed and cleared before the feeder scan, so after
            // this scan the screen always shows disconnected.
            if (_scanner != null)
            {
                _scanner.Disconnect();
                _scanner.Dispose();
                _scanner = null;
                IsScannerConnected = false;
                ScannerName = string.Empty;
            }

            ScannerStatusText = "Starting direct scanner scan...";
            AddLog("Starting direct WIA scan from feeder. Put papers in the scanner; feeding should start now.");
            var pages = await RunWiaScanAsync(_main.State.Settings.Scanner);
            // Returning here still runs the finally block, which clears IsProcessing and resets
            // the status text.
            if (pages.Count == 0)
            {
                AddLog("No pages were received from the scanner.");
                return;
            }
            // ProcessScannedPagesAsync sets and clears IsProcessing itself, and then this method's
            // finally clears it again.
            await ProcessScannedPagesAsync(pages);
        }
        catch (Exception ex)
        {
            AddLog($"Direct scanner scan failed: {ex.Message}");
            _main.Dialogs.Show(
                $"Scanner scan failed:\n{ex.Message}",
                "Scanner Error",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
        }
        finally
        {
            IsProcessing = false;
            ScannerStatusText = "Press Scanner to start direct scan";
            ConnectScannerCmd.RaiseCanExecuteChanged();
            StartHardwareScanCmd.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Runs ScanFromFeeder on a dedicated background thread set to a single-threaded apartment, and
    /// exposes the outcome as a Task through TaskCompletionSource. Log messages are sent to the UI
    /// with a blocking Invoke, so the scan thread waits for each line to be added. IsBackground
    /// means the thread does not keep the process alive.
    /// </summary>
    private System.Threading.Tasks.Task<List<Bitmap>> RunWiaScanAsync(ScannerHardwareSettings settings)
    {
        var tcs = new System.Threading.Tasks.TaskCompletionSource<List<Bitmap>>();
        var thread = new Thread(() =>
        {
            try
            {
                var pages = WiaScannerService
                    .ScanFromFeeder(settings, message =>
                        System.Windows.Application.Current.Dispatcher.Invoke(() => AddLog(message)))
                    .ToList();
                tcs.SetResult(pages);
            }
            catch (Exception ex)
            {
                tcs.SetException(ex);
            }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();
        return tcs.Task;
    }

    // ── Auto-connect ───────────────────────────────────────────
    private void TryAutoConnectScanner()
    {
        // Does nothing without a handle, while connected or busy, or while a service instance
        // still exists, including one whose connection was lost.
        if (_windowHandle == IntPtr.Zero || IsScannerConnected || IsProcessing || _scanner != null) return;
        if (!_main.State.Settings.Scanner.AutoConnect) return;

        // Even with AutoConnect on, Connect is never called here. The method only sets the status
        // text and logs a notice, leaving the connection to the Scanner button.
        ScannerStatusText = "Press Scanner when the device is ready";
        if (!_scannerReadyNoticeShown)
        {
            // The flag limits the notice to once per view model, because this runs on every
            // activation.
            _scannerReadyNoticeShown = true;
            AddLog("Auto-connect is disabled to avoid Canon -4400. Turn on the scanner, wait until it is Ready, then press Scanner.");
        }
    }

    private void DisconnectScanner()
    {
        _scanner?.Disconnect();
        _scanner?.Dispose();
        _scanner = null;
        IsScannerConnected = false;
        ScannerName = string.Empty;
        ScannerStatusText = "Scanner disconnected";
    }

    /// <summary>
    /// The service can raise this off the UI thread, so the bound properties are updated through
    /// the dispatcher. The _scanner instance is kept, and ConnectScanner disposes it before
    /// reconnecting.
    /// </summary>
    private void OnConnectionLost()
    {
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            IsScannerConnected = false;
            ScannerName = string.Empty;
            ScannerStatusText = "Scanner connection lost";
            AddLog("Scanner connection lost.");
        });
    }

    /// <summary>
    /// An async void event handler; ProcessScannedPagesAsync catches its own exceptions.
    /// </summary>
    private async void OnScannerComplete(IReadOnlyList<Bitmap> pages)
    {
        await ProcessScannedPagesAsync(pages);
    }

    /// <summary>
    /// Takes ownership of the pages. They are disposed after both PDFs are written and before the
    /// results are applied, so callers must not use them afterwards.
    /// </summary>
    private async System.Threading.Tasks.Task ProcessScannedPagesAsync(IReadOnlyList<Bitmap> pages)
    {
        AddLog($"Processing {pages.Count} scanned page(s)...");
        IsProcessing = true;
        ConnectScannerCmd.RaiseCanExecuteChanged();

        try
        {
            var state = _main.State;
            // State is captured in a local before Task.Run. ToList forces recognition to finish on
            // the worker thread rather than during enumeration on the UI thread.
            var results = await System.Threading.Tasks.Task.Run(() =>
                OmrAutoScanService.ProcessBitmaps(pages, state).ToList());

            // With no results, no PDFs are written and ApplyScanResults shows the "no usable
            // pages" message.
            if (results.Count > 0)
            {
                var outputDir = Path.Combine(_main.Storage.DataDirectory, "corrected-scans");
                // The annotated PDF is drawn from the same bitmaps, so it must be generated before
                // the disposal loop.
                var outPath = await System.Threading.Tasks.Task.Run(() =>
                    CorrectedScanPdfService.Generate(pages, results, outputDir));
                AddLog($"Corrected scan PDF saved: {outPath}");
                var debugPath = await System.Threading.Tasks.Task.Run(() =>
                    CorrectedScanPdfService.GenerateDebugReport(results, outputDir));
                AddLog($"Debug report PDF saved: {debugPath}");
            }

            foreach (var page in pages)
            {
                try { page.Dispose(); } catch { }
            }

            // After the awaits, execution is back on the UI thread, so ApplyScanResults can change
            // bound collections.
            ApplyScanResults(results);
        }
        catch (Exception ex)
        {
            // The pages are owned here on the failure path too.
            foreach (var page in pages) page.Dispose();
            AddLog($"Scanned page processing failed: {ex.Message}");
            _main.Dialogs.Show(
                $"Scanned page processing failed:\n{ex.Message}",
                "Error",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
        }
        finally
        {
            IsProcessing = false;
            ConnectScannerCmd.RaiseCanExecuteChanged();
        }
    }

    private void BrowsePdf()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Choose OMR PDF",
            Filter = "PDF files|*.pdf|All files|*.*"
        };

        if (dialog.ShowDialog() == true)
        {
            PdfPath = dialog.FileName;
            AddLog("Selected PDF: " + Path.GetFileName(PdfPath));
            // Progress moves to 15 only to show that a file is chosen; ProcessPdfAsync moves it on
            // from there.
            ScanProgress = 15;
            StartScanCmd.RaiseCanExecuteChanged();
        }
    }

    private bool CanStartScan()
    {
        // The placeholder exam is non-null and therefore counts as selected; the scan then detects
        // the exam itself.
        return !IsProcessing && !string.IsNullOrWhiteSpace(PdfPath) && SelectedExam is not null;
    }

    private async void StartScan()
    {
        await ProcessPdfAsync(PdfPath);
    }

    private async System.Threading.Tasks.Task ProcessPdfAsync(string pdfPath)
    {
        // Guards both an empty path and a file removed since it was chosen, before any progress or
        // busy state is set.
        if (string.IsNullOrWhiteSpace(pdfPath) || !File.Exists(pdfPath))
        {
            AddLog("The selected PDF does not exist.");
            return;
        }

        IsProcessing = true;
        ScanProgress = 25;
        StartScanCmd.RaiseCanExecuteChanged();

        List<Bitmap>? renderedPages = null;
        try
        {
            AddLog("Starting auto-detect scan...");
            ScanProgress = 45;
            var results = await System.Threading.Tasks.Task.Run(() =>
            {
                // The rendered pages escape through the closure so that they can be reused for
                // annotation and disposed later. BeginInvoke posts log lines without blocking the
                // worker.
                var (scanResults, pages) = OmrAutoScanService.ProcessPdfWithRenderedPages(pdfPath, _main.State, message =>
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() => AddLog(message))));
                renderedPages = pages;
                return scanResults.ToList();
            });

            if (results.Count > 0)
            {
                var outputDir = Path.Combine(_main.Storage.DataDirectory, "corrected-scans");
                // The bitmaps already rendered are preferred for the annotated PDF; only when none
                // came back is the source PDF read again.
                var outPath = await System.Threading.Tasks.Task.Run(() =>
                    renderedPages is { Count: > 0 }
                        ? CorrectedScanPdfService.Generate(renderedPages, results, outputDir)
                        : CorrectedScanPdfService.GenerateFromPdf(pdfPath, results, outputDir));
                AddLog($"Corrected scan PDF saved: {outPath}");
                var debugPath = await System.Threading.Tasks.Task.Run(() =>
                    CorrectedScanPdfService.GenerateDebugReport(results, outputDir));
                AddLog($"Debug report PDF saved: {debugPath}");
            }

            ScanProgress = 85;
            ApplyScanResults(results);
        }
        catch (Exception ex)
        {
            AddLog($"Auto scan failed: {ex.Message}");
            _main.Dialogs.Show(
                $"Error while processing the PDF:\n{ex.Message}",
                "Error",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
        }
        finally
        {
            // Rendered pages are disposed on every path, whether it succeeds or fails. Each
            // Dispose is guarded so that one failure does not skip the rest.
            if (renderedPages is not null)
            {
                foreach (var page in renderedPages)
                {
                    try { page.Dispose(); }
                    catch { }
                }
            }
            IsProcessing = false;
            // Progress ends at 100 when a path is set and 0 otherwise. It is decided by PdfPath,
            // not by the argument, so an inbox PDF also ends at 100 because PdfPath was set to it
            // first.
            ScanProgress = string.IsNullOrWhiteSpace(PdfPath) ? 0 : 100;
            StartScanCmd.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Keeps one result per exam and student pair, keyed as "examId|studentId". The best page wins:
    /// fewest blanks, then the highest mean confidence over clear details, then the highest
    /// percentage, then the earliest page. For example, pages with 2 and 0 blanks pick the 0-blank
    /// page whatever its confidence. With no clear details, DefaultIfEmpty yields one null, which
    /// averages to 0.
    /// </summary>
    private void ApplyScanResults(List<OmrAutoScanResult> results)
    {
        results = results
            .GroupBy(x => x.Exam.Id + "|" + x.Student.Id, StringComparer.OrdinalIgnoreCase)
            .Select(g => g
                .OrderBy(x => x.Correction.BlankCount)
                .ThenByDescending(x => x.Correction.ScanDetails.Where(detail => !detail.IsAmbiguous && detail.DetectedAnswer != "-").DefaultIfEmpty().Average(detail => detail?.Confidence ?? 0f))
                .ThenByDescending(x => x.Correction.Percentage)
                .ThenBy(x => x.PageIndex)
                .First())
            .OrderBy(x => x.PageIndex)
            .ToList();
        if (results.Count == 0)
        {
            ResetScanState("No usable OMR pages were processed.");
            return;
        }

        // With a specific exam selected, results for other exams are dropped here and never saved.
        // The placeholder keeps everything.
        if (SelectedExam is not null && !string.IsNullOrWhiteSpace(SelectedExam.Id))
        {
            results = results.Where(r => string.Equals(r.Exam.Id, SelectedExam.Id, StringComparison.OrdinalIgnoreCase)).ToList();
            if (results.Count == 0)
            {
                ResetScanState("No scanned pages matched the selected exam.");
                return;
            }
        }

        // A new result replaces a stored correction for the same exam and student, so rescanning a
        // sheet overwrites the earlier grade. Only the first match is removed.
        foreach (var item in results)
        {
            var existing = _main.State.Corrections.FirstOrDefault(c => c.ExamId == item.Exam.Id && c.StudentId == item.Student.Id);
            if (existing is not null)
                _main.State.Corrections.Remove(existing);

            _main.State.Corrections.Add(item.Correction);
        }

        // Saved once, after all replacements, rather than once per student.
        _main.SaveState();

        var ordered = results.OrderBy(x => x.PageIndex).ToList();
        // Indexing is valid because empty results returned earlier. The earliest page's exam title
        // is shown even when the results span several exams.
        var first = ordered[0];
        DetectedExamTitle = first.Exam.Title;
        ScanResults = new ObservableCollection<ScannedStudentRow>(ordered.Select(BuildStudentRow));
        SelectedScanResult = ScanResults.FirstOrDefault();
        StudentsProcessed = ScanResults.Count;
        // Unclear answers are the sum of blank counts. The average uses Math.Round with its
        // default banker's rounding: 80, 75 and 90 give 81.67, shown as 82, and a 82.5 average
        // becomes 82.
        UnclearAnswers = ScanResults.Sum(x => x.BlankCount);
        AverageScore = ScanResults.Count > 0
            ? (int)Math.Round(ScanResults.Average(x => x.Percentage))
            : 0;
        ScanSummary = $"Processed {StudentsProcessed} students from {DetectedExamTitle}.";
        ScanProgress = 100;
        // In auto-detect mode, the detected exam is selected, which also filters the correction
        // rows to it. A specific selection is left alone.
        if (SelectedExam is null || string.IsNullOrWhiteSpace(SelectedExam.Id))
            SelectedExam = Exams.FirstOrDefault(x => x.Id == first.Exam.Id) ?? SelectedExam;
        RefreshVisibleExamRows();
        StartScanCmd.RaiseCanExecuteChanged();
        AddLog(ScanSummary);
        _main.Dialogs.Show($"{ScanSummary}\nUnclear answers: {UnclearAnswers}", "Scan complete", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
    }

    /// <summary>
    /// Clears the results, the selection and the counters, but leaves SelectedExam and ExamRows as
    /// they are, then logs the message and shows it in a dialog.
    /// </summary>
    private void ResetScanState(string message)
    {
        ScanResults = new ObservableCollection<ScannedStudentRow>();
        SelectedScanResult = null;
        SelectedAnswers = new ObservableCollection<ScanAnswerRow>();
        StudentsProcessed = 0;
        UnclearAnswers = 0;
        AverageScore = 0;
        ScanSummary = message;
        ScanProgress = 0;
        RefreshVisibleExamRows();
        StartScanCmd.RaiseCanExecuteChanged();
        AddLog(message);
        _main.Dialogs.Show(message, "Scan", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
    }

    /// <summary>
    /// Copies the counts from the correction and builds the answer rows once here, so changing the
    /// selection later only copies an existing list.
    /// </summary>
    private ScannedStudentRow BuildStudentRow(OmrAutoScanResult result)
    {
        return new ScannedStudentRow
        {
            PageIndex = result.PageIndex,
            StudentName = result.Student.FullName,
            StudentNumber = result.Student.StudentNumber,
            ExamTitle = result.Exam.Title,
            CorrectCount = result.Correction.CorrectCount,
            WrongCount = result.Correction.WrongCount,
            BlankCount = result.Correction.BlankCount,
            Percentage = result.Correction.Percentage,
            Correction = result.Correction,
            Answers = BuildAnswerRows(result.Exam, result.Correction)
        };
    }

    /// <summary>
    /// Produces one row per answer, in question order. ScanDetails must hold at most one entry per
    /// question number, or ToDictionary throws. An answer with no matching detail gets both flags
    /// false. The flags come from case-insensitive substring matches on DecisionReason.
    /// </summary>
    private static ObservableCollection<ScanAnswerRow> BuildAnswerRows(Exam exam, Correction correction)
    {
        var detailsByNumber = correction.ScanDetails.ToDictionary(x => x.QuestionNumber, x => x);
        var rows = correction.Answers
            .OrderBy(x => x.QuestionNumber)
            .Select(answer =>
            {
                detailsByNumber.TryGetValue(answer.QuestionNumber, out var detail);
                // The correct answer is looked up for the sheet's form version, so sheets printed
                // in different forms of the same exam are graded against their own key.
                var correctAnswer = ExamFormService.GetCorrectAnswer(exam, correction.FormVersion, answer.QuestionNumber);
                var studentAnswer = NormalizeAnswer(answer.Answer);
                return new ScanAnswerRow
                {
                    QuestionNumber = answer.QuestionNumber,
                    CorrectAnswer = correctAnswer,
                    StudentAnswer = studentAnswer,
                    IsSkipped = detail?.DecisionReason.Contains("Leave blank option", StringComparison.OrdinalIgnoreCase) == true,
                    IsDoubleMark = detail?.DecisionReason.Contains("Multiple bubbles", StringComparison.OrdinalIgnoreCase) == true
                };
            })
            .ToList();
        return new ObservableCollection<ScanAnswerRow>(rows);
    }

    private void LoadSelectedAnswers()
    {
        SelectedAnswers = SelectedScanResult is null
            ? new ObservableCollection<ScanAnswerRow>()
            : new ObservableCollection<ScanAnswerRow>(SelectedScanResult.Answers);
    }

    /// <summary>
    /// Clamps to the list bounds, so Prev on the first row and Next on the last row keep the same
    /// row, and the setter then returns early.
    /// </summary>
    private void MoveSelection(int offset)
    {
        if (ScanResults.Count == 0 || SelectedScanResult is null) return;
        var index = ScanResults.IndexOf(SelectedScanResult);
        if (index < 0) return;
        var next = Math.Max(0, Math.Min(ScanResults.Count - 1, index + offset));
        SelectedScanResult = ScanResults[next];
    }

    /// <summary>
    /// Only a single letter A to E survives; null, empty, "AB" or "F" all become "-". For example,
    /// " b " becomes "B".
    /// </summary>
    private static string NormalizeAnswer(string? value)
    {
        var trimmed = (value ?? string.Empty).Trim().ToUpperInvariant();
        return trimmed is "A" or "B" or "C" or "D" or "E" ? trimmed : "-";
    }

    /// <summary>
    /// Uses local time. It must run on the UI thread because LogLines is bound, which is why
    /// off-thread callers go through the dispatcher.
    /// </summary>
    private void AddLog(string msg) { LogLines.Add($"[{DateTime.Now:HH:mm:ss}] {msg}"); }
}
