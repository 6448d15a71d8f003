/*
 * Sets up the main window: it creates the view model and takes its settings and print-job service,
 * connects the control and service events, and fills the controls from the saved settings. Service
 * events can come from background threads, so each one is posted to the UI thread before it
 * changes view-model properties or the log. Between halls, the service awaits a modal
 * Continue/Stop dialog and gets a bool back. The custom title bar handles dragging, double-click
 * maximize and the window buttons, and closing the window cancels any print job and disposes the
 * view model.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using PdfGeneratorAvalonia.Controls;
using PdfGeneratorAvalonia.Services;
using PdfGeneratorAvalonia.ViewModels;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace PdfGeneratorAvalonia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Owns the settings and print-job service; _settings and _service are only aliases taken
        /// from it in the constructor, and it is disposed when the window closes.
        /// </summary>
        private readonly MainWindowViewModel _viewModel;
        private readonly AppSettings _settings;
        private readonly PrintJobService _service;
        /// <summary>
        /// True only while LoadSettingsIntoUi copies settings into the controls; it is reset in a
        /// finally block so a failed load cannot leave it set.
        /// </summary>
        private bool _loadingSettings;
        private bool _updatingHalls;
        /// <summary>
        /// Order matters: index 0 is Setup, 1 is Printing, 2 is Tools.
        /// </summary>
        private Control[] _pages = Array.Empty<Control>();
        private Button[] _titleToolTabs = Array.Empty<Button>();
        private int _activeToolTab;
        private int _activeModelTab;
        /// <summary>
        /// Null until a print job creates it, which is why the close handler uses null-conditional
        /// calls.
        /// </summary>
        private CancellationTokenSource? _printJobCts;

        public MainWindow()
        {
            InitializeComponent();
            SetWindowIcon();
            // Built right after InitializeComponent because the named controls only exist from
            // that point, and UpdateToolTabStyles reads _titleToolTabs.
            _pages = new Control[] { SetupPage, PrintingPage, ToolsPage };
            _titleToolTabs = new[] { TitleBtnStamper, TitleBtnSorter, TitleBtnAlignment, TitleBtnChecker, TitleBtnScanner };
            UpdateToolTabStyles();
            _viewModel = new MainWindowViewModel();
            DataContext = _viewModel;
            _settings = _viewModel.Settings;
            _service = _viewModel.PrintJobs;
            // Must run after _service is assigned above, or the handlers would attach to a null
            // field.
            HookService();
            ToolsPage.C12Reader.OpenInStamperRequested += C12Page_OpenInStamperRequested;
            // All four input cards share one handler, so a change to any path goes through the
            // same refresh.
            BubblesFolderCard.PathChanged += InputPath_Changed;
            QuestionsPdfCard.PathChanged += InputPath_Changed;
            BlankBubblePdfCard.PathChanged += InputPath_Changed;
            OutputFolderCard.PathChanged += InputPath_Changed;
            PrintingPage.SizeChanged += (_, _) => RefreshPreviewCanvas();
            // Event handlers are already attached here, so any change events raised while settings
            // are copied in fire with _loadingSettings set.
            LoadSettingsIntoUi();
            InitializeExchangeWatcher();
            ToolsPage.C12Reader.UseModelDetection = _settings.UseModelDetection;
            ToolsPage.C12Reader.ModelsCount = _settings.ModelsCount;
            ToolsPage.C12Reader.UpdateScannerStatus(_settings.Scanner);
            // The scanner page keeps its hardware settings and scan jobs in the window's settings.
            ToolsPage.Scanner.LoadFromSettings(_settings);
            ToolsPage.Scanner.ScanJobCompleted += ScannerPage_ScanJobCompleted;
            RefreshPreviewCanvas();
            // Cancels a running print job before disposing its token source and the view model, so
            // background work sees cancellation first.
            Closed += (_, _) =>
            {
                _printJobCts?.Cancel();
                _printJobCts?.Dispose();
                _viewModel.Dispose();
            };
        }

        private void InitializeExchangeWatcher()
        {
            try
            {
                // The watcher can raise PackagesChanged off the UI thread, so the list refresh is
                // queued onto the UI thread, not run inline.
                _viewModel.ExchangeWatcher.PackagesChanged += () =>
                {
                    Dispatcher.UIThread.Post(() => RefreshSavedExamList());
                };
                _viewModel.ExchangeWatcher.Start();
            }
            catch (Exception ex)
            {
                AppendLog("Could not monitor CMark exam packages: " + ex.Message, LogKind.Warning);
                AppLog.Warning("exchange.watcher.start_failed", "Could not monitor CMark exam packages.", ex);
            }
        }

        private void SetWindowIcon()
        {
            try
            {
                var iconPath = Path.Combine(AppContext.BaseDirectory, "valsalin.ico");
                // A missing icon file is not an error; the window just keeps its default icon.
                if (!File.Exists(iconPath))
                {
                    return;
                }

                // The stream is disposed when the method ends, after WindowIcon has been built
                // from it.
                using var stream = File.OpenRead(iconPath);
                Icon = new WindowIcon(stream);
            }
            catch (Exception ex)
            {
                AppLog.Warning("window.icon.load_failed", "Could not load the application icon.", ex);
            }
        }

        private void TitleBar_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Only the left button drags or maximizes; right and middle presses are ignored.
            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            {
                return;
            }

            // Checked before BeginMoveDrag, because otherwise the second press of a double-click
            // would start a drag instead of toggling the size.
            if (e.ClickCount == 2)
            {
                ToggleMaximize();
                return;
            }

            BeginMoveDrag(e);
        }

        private void MinimizeButton_Click(object? sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void MaximizeButton_Click(object? sender, RoutedEventArgs e)
        {
            ToggleMaximize();
        }

        private void CloseButton_Click(object? sender, RoutedEventArgs e)
        {
            Close();
        }

        private void ToggleMaximize()
        {
            // Any state other than Maximized goes to Maximized. For example, Normal becomes
            // Maximized, Maximized becomes Normal, and Minimized becomes Maximized.
            WindowState = WindowState == WindowState.Maximized
                ? WindowState.Normal
                : WindowState.Maximized;
        }

        private void HookService()
        {
            // PrintJobService runs hall jobs on background threads; hop back to the UI thread
            // before raising observable properties or touching log/progress so the window does
            // not freeze while printing.
            _service.LogMessage += (message, level) =>
            {
                Dispatcher.UIThread.Post(() =>
                {
                    // Every message, of any level, also becomes the status text, so the status
                    // always shows the latest log line.
                    _viewModel.Status = message;
                    // Levels outside Success, Error and Warning are logged as Info.
                    var kind = level switch
                    {
                        PdfMergerService.LogLevel.Success => LogKind.Success,
                        PdfMergerService.LogLevel.Error => LogKind.Error,
                        PdfMergerService.LogLevel.Warning => LogKind.Warning,
                        _ => LogKind.Info,
                    };
                    AppendLog(message, kind);
                });
            };
            _service.ProgressMaximumChanged += maximum =>
            {
                Dispatcher.UIThread.Post(() =>
                {
                    _viewModel.ProgressMaximum = maximum;
                    // A new maximum marks a new run, so the bar restarts from empty instead of
                    // keeping the last run's value.
                    _viewModel.Progress = 0;
                });
            };
            _service.ProgressChanged += value =>
            {
                Dispatcher.UIThread.Post(() => _viewModel.Progress = value);
            };
            // The station and index are ignored; only the hall name is shown. A result of true
            // lets the service go on to the next hall, and false stops it.
            _service.ConfirmContinue = (result, station, index) =>
            {
                return ConfirmNextHallAsync(result.HallName);
            };
        }

        private async Task<bool> ConfirmNextHallAsync(string hallName)
        {
            // The service may call this from a worker thread. The call re-enters on the UI thread
            // through InvokeAsync, which awaits the inner task and returns its bool.
            if (!Dispatcher.UIThread.CheckAccess())
            {
                return await Dispatcher.UIThread.InvokeAsync(() => ConfirmNextHallAsync(hallName));
            }

            var dialog = new Window
            {
                Title = "Confirm Next Hall",
                Width = 420,
                Height = 180,
                CanResize = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = new SolidColorBrush(Color.Parse("#FFFFFF")),
            };
            var continueButton = new Button
            {
                Content = "Continue",
                Width = 110,
                Height = 34,
                Background = new SolidColorBrush(Color.Parse("#00C46F")),
                Foreground = Brushes.White,
            };
            var stopButton = new Button
            {
                Content = "Stop",
                Width = 90,
                Height = 34,
                Background = new SolidColorBrush(Color.Parse("#F8FAFC")),
                Foreground = new SolidColorBrush(Color.Parse("#334155")),
            };
            // Close(true) or Close(false) sets the dialog result. Closing the dialog any other way
            // gives the default of false, which stops printing.
            continueButton.Click += (_, _) => dialog.Close(true);
            stopButton.Click += (_, _) => dialog.Close(false);
            dialog.Content = new StackPanel
            {
                Margin = new Thickness(22),
                Spacing = 20,
                Children =
                {
                    new TextBlock
                    {
                        Text = $"Hall '{hallName}' was sent to the printer.\nContinue to the next hall?",
                        TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                        FontSize = 14,
                        Foreground = new SolidColorBrush(Color.Parse("#1F2937")),
                    },
                    new StackPanel
                    {
                        Orientation = Avalonia.Layout.Orientation.Horizontal,
                        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                        Spacing = 8,
                        Children = { stopButton, continueButton },
                    },
                },
            };
            // Modal with this window as owner, so CenterOwner centres it over the main window and
            // the main window is blocked until it closes.
            return await dialog.ShowDialog<bool>(this);
        }

        private void LoadSettingsIntoUi()
        {
            _loadingSettings = true;
            try
            {
                BubblesFolderCard.Path = _settings.BubblesFolder;
                QuestionsPdfCard.Path = _settings.QuestionsPdf;
                // The blank answer-sheet path is resolved from the stage name together with the
                // stored path, not copied as-is.
                BlankBubblePdfCard.Path = ResolveStageBlankBubblePath(_settings.StageName, _settings.BlankBubblePdf);
                OutputFolderCard.Path = _settings.OutputFolder;
                StageTextBox.Text = _settings.StageName;
                ExamNameTextBox.Text = _settings.ExamName;
                SettingsCardCtrl.ModelsCount = _settings.ModelsCount;
                SettingsCardCtrl.PagesPerStudent = _settings.PagesPerModel;
                SettingsCardCtrl.BackupCopies = _settings.BackupCopies;
                SettingsCardCtrl.EmptyBubbleCopies = _settings.EmptyBubbleCopies;
                SettingsCardCtrl.BlankAfterQuestions = _settings.BlankAfterQuestions;
                SettingsCardCtrl.UseModelDetection = _settings.UseModelDetection;
                PrintCreateFilesCheck.IsChecked = _settings.CreatePrintFiles;
                PrintAutoCheck.IsChecked = _settings.AutoPrint;
                PrintKeepMergedCheck.IsChecked = _settings.KeepMergedPdf;
                PrintStapleCheck.IsChecked = _settings.StaplePackets;
                PrintConfirmCheck.IsChecked = _settings.ConfirmAfterHall;
                PrintingCardCtrl.SetSelectedPrinterNames(_settings.PrinterNames);
                RefreshSavedExamList(null);
                RefreshHallsList();
                RefreshQuestionPagesInfo();
            }
            finally
            {
                _loadingSettings = false;
            }
            // Runs once after the flag is cleared and outside the try block, so the summary is
            // built from fully filled controls; it is skipped if loading throws.
            RefreshSetupSummary(null);
        }
    }
}
