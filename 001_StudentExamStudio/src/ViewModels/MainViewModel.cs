/*
 * Holds the loaded application state and its storage, creates one child view model per page, and
 * routes navigation through a service whose Navigated event sets the page index, title and content
 * shown by the shell. Child view models receive this instance to read State, persist through
 * SaveState and show dialogs through Dialogs. Exam packages are published in the background under
 * a cancellation source that each new request replaces, so only the newest run reports status.
 * RefreshState reloads from storage and reactivates every child so they read the new state object.
 */
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using StudentExamStudio.Models;
using StudentExamStudio.Services;
namespace StudentExamStudio.ViewModels;

public sealed class MainViewModel : ViewModelBase
{
    private readonly AppStorage _storage;
    private readonly INavigationService _navigation;
    /// <summary>
    /// RefreshState swaps this for a freshly loaded object, so children must read State each time
    /// instead of keeping their own reference.
    /// </summary>
    private AppState _state;
    private object? _currentPage;
    private string _currentPageTitle = "Students";
    private string _statusMessage = "Ready";
    private bool _isBusy;
    private int _activePage;
    /// <summary>
    /// Belongs to the latest publish run; runs compare their own token with it to decide whether
    /// they may still write the status line.
    /// </summary>
    private CancellationTokenSource? _packagePublishCts;

    public AppState State => _state;
    public AppStorage Storage => _storage;
    public IDialogService Dialogs { get; }

    // Child ViewModels
    public StudentsViewModel Students { get; }
    public HallsViewModel Halls { get; }
    public AssignViewModel Assign { get; }
    public ExamsViewModel Exams { get; }
    public OmrViewModel Omr { get; }
    public OmrReviewViewModel OmrReview { get; }
    public ResultsViewModel Results { get; }
    public SettingsViewModel Settings { get; }
    public ScannerSettingsViewModel ScannerSettings { get; }
    public RetakesViewModel Retakes { get; }

    public object? CurrentPage { get => _currentPage; set => SetProperty(ref _currentPage, value); }
    public string CurrentPageTitle { get => _currentPageTitle; set => SetProperty(ref _currentPageTitle, value); }
    public string StatusMessage { get => _statusMessage; set => SetProperty(ref _statusMessage, value); }
    public bool IsBusy { get => _isBusy; set => SetProperty(ref _isBusy, value); }

    public int ActivePage { get => _activePage; set => SetProperty(ref _activePage, value); }

    public RelayCommand NavStudentsCmd { get; }
    public RelayCommand NavHallsCmd { get; }
    public RelayCommand NavAssignCmd { get; }
    public RelayCommand NavRetakesCmd { get; }
    public RelayCommand NavExamsCmd { get; }
    public RelayCommand NavOmrCmd { get; }
    public RelayCommand NavOmrReviewCmd { get; }
    public RelayCommand NavResultsCmd { get; }
    public RelayCommand NavSettingsCmd { get; }

    public MainViewModel(IDialogService? dialogs = null, INavigationService? navigation = null)
    {
        Dialogs = dialogs ?? new WpfDialogService();
        _navigation = navigation ?? new NavigationService();
        // Subscribed before the first Navigate call at the end of the constructor, so the initial
        // page also sets ActivePage, the title and CurrentPage.
        _navigation.Navigated += target =>
        {
            ActivePage = target.Page;
            CurrentPageTitle = target.Title;
            CurrentPage = target.ViewModel;
        };
        _storage = new AppStorage();
        // State is loaded before the child view models are built because they all receive this
        // instance and work on State.
        _state = _storage.Load();

        Students = new StudentsViewModel(this);
        Halls = new HallsViewModel(this);
        Assign = new AssignViewModel(this);
        Retakes = new RetakesViewModel(this);
        Exams = new ExamsViewModel(this);
        Omr = new OmrViewModel(this);
        OmrReview = new OmrReviewViewModel(this);
        Results = new ResultsViewModel(this);
        Settings = new SettingsViewModel(this);
        ScannerSettings = new ScannerSettingsViewModel(this);

        // The numbers are page indexes written to ActivePage and do not follow list order, e.g.
        // Retakes is 9 while Exams is 3.
        NavStudentsCmd = new RelayCommand(() => Navigate(0, "Students", Students), null);
        NavHallsCmd = new RelayCommand(() => Navigate(1, "Halls", Halls), null);
        NavAssignCmd = new RelayCommand(() => Navigate(2, "Assign", Assign), null);
        NavRetakesCmd = new RelayCommand(() => Navigate(9, "Retakes", Retakes), null);
        NavExamsCmd = new RelayCommand(() => Navigate(3, "Exams", Exams), null);
        NavOmrCmd = new RelayCommand(() => Navigate(4, "Corrections", Omr), null);
        NavOmrReviewCmd = new RelayCommand(() => Navigate(5, "Review", OmrReview), null);
        NavResultsCmd = new RelayCommand(() => Navigate(6, "Results & Reports", Results), null);
        NavSettingsCmd = new RelayCommand(() => Navigate(7, "Settings", Settings), null);

        // The inbox watcher is started once here, before the first page is shown.
        Omr.EnsureScannerInboxWatcher();
        Navigate(0, "Students", Students);
    }

    private void Navigate(int page, string title, ViewModelBase vm)
    {
        _navigation.Navigate(page, title, vm);
    }

    public void NavigateToOmr()
    {
        Navigate(4, "Corrections", Omr);
    }

    public void SaveState()
    {
        // Failures are reported through the status line and a warning dialog instead of being
        // rethrown, so callers carry on after a failed save.
        try
        {
            _storage.Save(_state);
            StatusMessage = $"Saved - {DateTime.Now:HH:mm:ss}";
        }
        catch (Exception ex)
        {
            StatusMessage = "Save failed";
            Dialogs.Show(ex.Message, "Save failed", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Publishes the CFlow exam packages in the background so saving edits stays responsive.
    /// </summary>
    public void PublishExamPackages()
    {
        // The previous run is cancelled before its source is disposed and replaced, so it stops at
        // its next cancellation check; the returned task is not awaited.
        _packagePublishCts?.Cancel();
        _packagePublishCts?.Dispose();
        _packagePublishCts = new CancellationTokenSource();
        _ = PublishExamPackagesAsync(_packagePublishCts.Token);
    }

    private async Task PublishExamPackagesAsync(CancellationToken cancellationToken)
    {
        var exchange = new ExamExchangeService();
        int ok = 0;
        var errors = new List<string>();

        try
        {
            // Exams are published one at a time, each awaited before the next starts.
            for (int index = 0; index < _state.Exams.Count; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var exam = _state.Exams[index];
                var position = index + 1;
                // Progress is created on the calling thread and reports through its context; the
                // token check drops reports from superseded runs, and index 1 of 5 exams shows
                // "(2/5)", also for a report that arrives after the loop has moved on.
                var progress = new Progress<ExamPublishProgress>(value =>
                {
                    if (_packagePublishCts?.Token != cancellationToken) return;
                    StatusMessage = $"Publishing {exam.Title}: {value.Stage} ({position}/{_state.Exams.Count})";
                });

                // A failed exam is counted rather than thrown; the summary shows only the first
                // error, e.g. three exams with one failure read "Updated 2; failed 1: ...".
                var res = await exchange.PublishAsync(exam, _state, progress, cancellationToken);
                if (res.Success) ok++;
                else errors.Add($"{exam.Title}: {res.ErrorMessage}");
            }
            // State is saved once after the whole loop, directly through storage rather than
            // SaveState.
            _storage.Save(_state);
            StatusMessage = errors.Count == 0
                ? $"Updated {ok} CFlow exam package(s)"
                : $"Updated {ok}; failed {errors.Count}: {errors[0]}";
        }
        catch (OperationCanceledException)
        {
            // A run cancelled by a newer publish sees a different current token and stays silent,
            // leaving the status line to the new run.
            if (_packagePublishCts?.Token == cancellationToken)
                StatusMessage = "CFlow package update cancelled.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"CFlow package update failed: {ex.Message}";
        }
    }

    public void RefreshState()
    {
        // The reloaded object replaces the state, and every child, including ScannerSettings, is
        // reactivated so their cached lists point at it.
        _state = _storage.Load();
        // Refresh all child ViewModels so they read the latest state
        Students.OnActivated();
        Halls.OnActivated();
        Assign.OnActivated();
        Retakes.OnActivated();
        Exams.OnActivated();
        Omr.OnActivated();
        OmrReview.OnActivated();
        Results.OnActivated();
        Settings.OnActivated();
        ScannerSettings.OnActivated();
    }
}
