/*
 * Hosts the scanner settings panel and the scan-job list, and keeps both written back to the
 * shared settings object. Every hardware control change rebuilds a ScannerConfig from the controls
 * and saves it at once. Jobs are held in a local list and copied into the settings on save or
 * delete. A test scan or a job run builds a config, applies any job overrides, and awaits
 * ScannerService.ScanToPdfAsync. Its progress messages go to the status line. A successful
 * auto-process job raises ScanJobCompleted with its action and the resulting PDF path.
 * LoadFromSettings must be called before any of this persists, because saving is skipped while
 * Settings is null.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using PdfGeneratorAvalonia.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace PdfGeneratorAvalonia.Controls
{
    public partial class ScannerPage : UserControl
    {
        /// <summary>
        /// While this is null, SaveHardwareSettings and SaveAllSettings return early, so control
        /// changes are not persisted.
        /// </summary>
        public AppSettings? Settings { get; set; }
        /// <summary>
        /// Raised only after a job scan succeeds and that job has AutoProcess set. It carries the
        /// job's action and the path returned by the scan service. It is never raised for test
        /// scans, cancellations or errors.
        /// </summary>
        public event Action<ScanJobAction, string>? ScanJobCompleted;

        /// <summary>
        /// Kept in the same order as DeviceComboBox's items, so a combo index is also an index into
        /// this list.
        /// </summary>
        private readonly List<ScannerDevice> _devices = new();
        /// <summary>
        /// Working copy of the jobs. It reaches Settings.ScanJobs only through SaveAllSettings.
        /// </summary>
        private readonly List<ScanJobConfig> _jobs    = new();
        /// <summary>
        /// The job the editor card writes into when Save is clicked. It is null while the editor is
        /// closed, which makes Save do nothing.
        /// </summary>
        private ScanJobConfig?   _editingJob;
        /// <summary>
        /// A new source is created for every test scan or job run, and its token is passed to the
        /// scan service.
        /// </summary>
        private CancellationTokenSource? _scanCts;

        public ScannerPage()
        {
            InitializeComponent();
            // Setting these indices fires the change handlers, but Settings is still null here, so
            // nothing is saved.
            DpiComboBox.SelectedIndex       = 1; // 200 dpi default
            ColorModeComboBox.SelectedIndex = 0;
            PaperSourceComboBox.SelectedIndex = 0;
        }

        // ── Load from settings ────────────────────────────────────────────
        public void LoadFromSettings(AppSettings settings)
        {
            // Holds a reference to the loaded config object, taken before any handler runs. Each
            // handler below, and the device RefreshDeviceList selects, assigns a new object to
            // Settings.Scanner, but the values read from cfg stay those loaded here.
            var cfg = settings.Scanner;

            // Assigned before the controls are set, so every control update below goes through its
            // change handler and saves the settings again.
            Settings = settings;
            RefreshDeviceList();

            // Select device
            if (!string.IsNullOrEmpty(cfg.DeviceId))
            {
                // Matches the stored Id, then selects by display name, because the combo holds
                // only device names.
                var match = _devices.FirstOrDefault(d => d.Id == cfg.DeviceId);
                if (match != null)
                    DeviceComboBox.SelectedItem = match.Name;
            }

            // DPI
            DpiComboBox.SelectedIndex = cfg.Dpi switch
            {
                150 => 0,
                200 => 1,
                300 => 2,
                400 => 3,
                600 => 4,
                _   => 1,
            };

            // Color mode
            ColorModeComboBox.SelectedIndex = cfg.ColorMode switch
            {
                ScanColorMode.Grayscale  => 0,
                ScanColorMode.BlackWhite => 1,
                ScanColorMode.Color      => 2,
                _                        => 0,
            };

            // Paper source
            PaperSourceComboBox.SelectedIndex =
                cfg.PaperSource == ScanPaperSource.Flatbed ? 1 : 0;

            // Duplex
            DuplexToggle.IsChecked = cfg.Duplex;

            // Image adjustments
            BrightnessSlider.Value  = cfg.Brightness;
            // The labels are also set directly, because assigning a slider the value it already
            // has raises no ValueChanged, and the label would not update.
            ContrastSlider.Value    = cfg.Contrast;
            BrightnessLabel.Text    = cfg.Brightness.ToString();
            ContrastLabel.Text      = cfg.Contrast.ToString();

            // Jobs
            _jobs.Clear();
            // Copies the job references, so editing a job here also changes the same object held
            // in settings.ScanJobs.
            _jobs.AddRange(settings.ScanJobs);
            RefreshJobsPanel();

            // Runs after the device selection above, so the pill reflects the restored device.
            UpdateConnectionStatus();
        }

        // ── Device management ─────────────────────────────────────────────
        public void RefreshDeviceList()
        {
            // Re-queries the service and rebuilds the combo in the same order as _devices, which
            // keeps the two indexes aligned.
            _devices.Clear();
            _devices.AddRange(ScannerService.GetAvailableDevices());
            DeviceComboBox.Items.Clear();
            foreach (var d in _devices)
                DeviceComboBox.Items.Add(d.Name);

            // Picks the first device only when nothing is selected, so a valid existing selection
            // is kept.
            if (_devices.Count > 0 && DeviceComboBox.SelectedIndex < 0)
                DeviceComboBox.SelectedIndex = 0;

            // Also runs when no devices are found, which leaves the pill showing "Not connected".
            UpdateConnectionStatus();
        }

        // ── Events ────────────────────────────────────────────────────────
        private void RefreshDevices_Click(object? sender, RoutedEventArgs e)
        {
            // Unlike LoadFromSettings, this also reports the device count on the status line.
            RefreshDeviceList();
            HwStatusText.Text = _devices.Count > 0
                ? $"{_devices.Count} scanner(s) found."
                : "No scanners detected. Check USB / driver.";
        }

        private void DeviceComboBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            // A device change both persists the new device and re-checks whether it is reachable.
            SaveHardwareSettings();
            UpdateConnectionStatus();
        }

        /// <summary>
        /// Each of these saves the whole hardware config from the current controls, not only the
        /// field that changed.
        /// </summary>
        private void DpiComboBox_SelectionChanged(object? sender, SelectionChangedEventArgs e) => SaveHardwareSettings();
        private void ColorModeComboBox_SelectionChanged(object? sender, SelectionChangedEventArgs e) => SaveHardwareSettings();
        private void PaperSourceComboBox_SelectionChanged(object? sender, SelectionChangedEventArgs e) => SaveHardwareSettings();
        private void DuplexToggle_Changed(object? sender, RoutedEventArgs e) => SaveHardwareSettings();

        private void BrightnessSlider_Changed(object? sender, Avalonia.Controls.Primitives.RangeBaseValueChangedEventArgs e)
        {
            // The slider snaps to ticks of 1 between -127 and 127, so the cast drops no fraction.
            BrightnessLabel.Text = ((int)e.NewValue).ToString();
            SaveHardwareSettings();
        }

        private void ContrastSlider_Changed(object? sender, Avalonia.Controls.Primitives.RangeBaseValueChangedEventArgs e)
        {
            ContrastLabel.Text = ((int)e.NewValue).ToString();
            SaveHardwareSettings();
        }

        private async void TestScan_Click(object? sender, RoutedEventArgs e)
        {
            // Reads the live controls rather than Settings, so unsaved selections are tested too.
            // An empty DeviceId means no combo selection.
            var cfg = BuildCurrentConfig();
            if (string.IsNullOrEmpty(cfg.DeviceId))
            { HwStatusText.Text = "No scanner selected."; return; }

            SetScanBusy(true);
            HwStatusText.Text = "Starting test scan...";

            // Every test scan writes to this same folder and file name.
            var tempDir  = Path.Combine(Path.GetTempPath(), "ValsaLin_TestScan");
            var pdfPath  = Path.Combine(tempDir, "test_scan.pdf");
            _scanCts = new CancellationTokenSource();

            // Single-page test: override PaperSource to Flatbed, Duplex false
            var testCfg = new ScannerConfig
            {
                DeviceId    = cfg.DeviceId,
                DeviceName  = cfg.DeviceName,
                Dpi         = cfg.Dpi,
                ColorMode   = cfg.ColorMode,
                PaperSource = ScanPaperSource.Flatbed,
                Duplex      = false,
                Brightness  = cfg.Brightness,
                Contrast    = cfg.Contrast,
            };

            try
            {
                // The service may report from any thread, so each message is posted to the UI
                // thread before it touches the status text.
                var progress = new Progress<string>(msg =>
                    Avalonia.Threading.Dispatcher.UIThread.Post(() => HwStatusText.Text = msg));
                await ScannerService.ScanToPdfAsync(testCfg, tempDir, pdfPath, progress, _scanCts.Token);
                // Reached only when ScanToPdfAsync completes without throwing.
                HwStatusText.Text = $"Test scan saved: {pdfPath}";
            }
            catch (OperationCanceledException)
            {
                HwStatusText.Text = "Test scan cancelled.";
            }
            catch (Exception ex)
            {
                HwStatusText.Text = $"Error: {ex.Message}";
            }
            finally
            {
                SetScanBusy(false);
            }
        }

        private void AddJob_Click(object? sender, RoutedEventArgs e)
        {
            // The default name uses the count plus one. With 2 jobs it is "Job 3", and names can
            // repeat after a deletion. The new job joins _jobs only when Save is clicked.
            _editingJob = new ScanJobConfig
            {
                Name   = $"Job {_jobs.Count + 1}",
                Action = ScanJobAction.C12Reader,
            };
            // Fills the editor from the job object, so the same editor serves both new and
            // existing jobs.
            PopulateEditor(_editingJob);
            JobEditorCard.IsVisible = true;
        }

        private void SaveJob_Click(object? sender, RoutedEventArgs e)
        {
            // Guards against a Save when no Add or Edit opened the editor.
            if (_editingJob == null) return;

            var jobName = JobNameBox.Text?.Trim();
            // Blank or whitespace-only names become "Unnamed Job".
            _editingJob.Name         = string.IsNullOrEmpty(jobName) ? "Unnamed Job" : jobName;
            _editingJob.Action       = JobActionComboBox.SelectedIndex switch
            {
                0 => ScanJobAction.C12Reader,
                1 => ScanJobAction.BubbleStamper,
                2 => ScanJobAction.PdfSorter,
                _ => ScanJobAction.C12Reader,
            };
            // An indeterminate toggle counts as on.
            _editingJob.AutoProcess  = JobAutoProcessToggle.IsChecked ?? true;
            // Index 0 is "(use default)", so each override list is shifted by one. Index 3 gives
            // 300, and index 0 gives null, meaning the hardware setting is used.
            _editingJob.DpiOverride  = JobDpiOverrideComboBox.SelectedIndex switch
            {
                1 => 150, 2 => 200, 3 => 300, 4 => 400, 5 => 600, _ => null
            };
            _editingJob.ColorModeOverride = JobColorOverrideComboBox.SelectedIndex switch
            {
                1 => ScanColorMode.Grayscale,
                2 => ScanColorMode.BlackWhite,
                3 => ScanColorMode.Color,
                _ => null,
            };
            // Here index 1 is the feeder and 2 is the flatbed, which is the reverse of the
            // hardware combo's shift: there, 0 is the feeder.
            _editingJob.PaperSourceOverride = JobSourceOverrideComboBox.SelectedIndex switch
            {
                1 => ScanPaperSource.Feeder,
                2 => ScanPaperSource.Flatbed,
                _ => null,
            };

            // A job opened through Edit is already this same object in _jobs, so it is updated in
            // place and not added a second time.
            if (!_jobs.Contains(_editingJob))
                _jobs.Add(_editingJob);

            // Cleared before saving, so a later Save click cannot write into this job again.
            _editingJob    = null;
            JobEditorCard.IsVisible = false;

            // Persists both the current hardware config and a copy of the job list, then redraws
            // the rows so the edits appear.
            SaveAllSettings();
            RefreshJobsPanel();
        }

        private void CancelEditJob_Click(object? sender, RoutedEventArgs e)
        {
            // The editor fields are read only in SaveJob_Click, so cancelling leaves the job
            // object unchanged.
            _editingJob             = null;
            JobEditorCard.IsVisible = false;
        }

        private async void RunJob(ScanJobConfig job)
        {
            // Starts from the live hardware controls. The overrides below change only this copy
            // and never the saved settings.
            var cfg = BuildCurrentConfig();
            if (string.IsNullOrEmpty(cfg.DeviceId))
            { HwStatusText.Text = "No scanner configured. Select a device first."; return; }

            // Apply per-job overrides
            if (job.DpiOverride.HasValue)       cfg.Dpi       = job.DpiOverride.Value;
            // Example: with DpiOverride 600 and the hardware set to 200, this run scans at 600,
            // while color and source stay on the hardware values unless they are also set.
            if (job.ColorModeOverride.HasValue) cfg.ColorMode = job.ColorModeOverride.Value;
            if (job.PaperSourceOverride.HasValue) cfg.PaperSource = job.PaperSourceOverride.Value;

            SetScanBusy(true);
            HwStatusText.Text = $"Running job '{job.Name}'...";

            // Each job gets its own temp subfolder named by its Id.
            var tempDir = Path.Combine(Path.GetTempPath(), "ValsaLin_Scan", job.Id);
            // The stamp has one-second resolution, so two runs of the same job within one second
            // produce the same file path.
            var ts      = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            var pdfPath = Path.Combine(tempDir, $"scan_{ts}.pdf");
            _scanCts = new CancellationTokenSource();

            try
            {
                var progress = new Progress<string>(msg =>
                    Avalonia.Threading.Dispatcher.UIThread.Post(() => HwStatusText.Text = msg));
                // Uses the path returned by the service, not pdfPath, for both the status text and
                // the event.
                var result = await ScannerService.ScanToPdfAsync(cfg, tempDir, pdfPath, progress, _scanCts.Token);

                HwStatusText.Text = $"Scan complete. {Path.GetFileName(result)}";

                // Cancellation and errors skip this, because they leave the try block before
                // reaching it.
                if (job.AutoProcess)
                    ScanJobCompleted?.Invoke(job.Action, result);
            }
            catch (OperationCanceledException)
            {
                HwStatusText.Text = "Scan cancelled.";
            }
            catch (Exception ex)
            {
                HwStatusText.Text = $"Error: {ex.Message}";
            }
            finally
            {
                SetScanBusy(false);
            }
        }

        // ── Helpers ───────────────────────────────────────────────────────
        private void UpdateConnectionStatus()
        {
            // SelectedIndex is -1 when nothing is selected, so the bounds check below covers both
            // that case and an empty device list.
            int idx       = DeviceComboBox.SelectedIndex;
            // The device is checked through the service each time; being in the list alone is not
            // treated as connected.
            bool connected = idx >= 0 && idx < _devices.Count
                             && ScannerService.IsDeviceAvailable(_devices[idx].Id);

            StatusDot.Fill  = new SolidColorBrush(connected ? Color.Parse("#16A34A") : Color.Parse("#9CA3AF"));
            // There are three states: reachable, selected but not reachable, and no valid
            // selection.
            StatusText.Text = connected
                ? $"Connected – {_devices[idx].Name}"
                : idx >= 0 && idx < _devices.Count
                    ? $"Not reachable – {_devices[idx].Name}"
                    : "Not connected";

            StatusPill.Background      = new SolidColorBrush(connected ? Color.Parse("#DCFCE7") : Color.Parse("#F7FAFC"));
            StatusPill.BorderBrush     = new SolidColorBrush(connected ? Color.Parse("#86EFAC") : Color.Parse("#DCE3EA"));
            StatusText.Foreground      = new SolidColorBrush(connected ? Color.Parse("#16A34A") : Color.Parse("#6B7280"));
        }

        /// <summary>
        /// Turns the controls into a fresh config each call. When no device is selected, DeviceId
        /// and DeviceName are empty strings, which callers check before scanning.
        /// </summary>
        private ScannerConfig BuildCurrentConfig()
        {
            // Reuses the index alignment between the combo and _devices to find the device.
            int idx = DeviceComboBox.SelectedIndex;
            var deviceId   = idx >= 0 && idx < _devices.Count ? _devices[idx].Id   : "";
            var deviceName = idx >= 0 && idx < _devices.Count ? _devices[idx].Name : "";

            // The combo indices map back to values in the same order LoadFromSettings uses. For
            // example, cfg.Dpi 300 gives index 2, which gives 300 again, while an unknown stored
            // value such as 250 shows index 1 and is saved back as 200.
            return new ScannerConfig
            {
                DeviceId    = deviceId,
                DeviceName  = deviceName,
                Dpi         = DpiComboBox.SelectedIndex switch
                              {
                                  0 => 150, 1 => 200, 2 => 300, 3 => 400, 4 => 600, _ => 200
                              },
                ColorMode   = ColorModeComboBox.SelectedIndex switch
                              {
                                  1 => ScanColorMode.BlackWhite,
                                  2 => ScanColorMode.Color,
                                  _ => ScanColorMode.Grayscale,
                              },
                PaperSource = PaperSourceComboBox.SelectedIndex == 1
                              ? ScanPaperSource.Flatbed : ScanPaperSource.Feeder,
                Duplex      = DuplexToggle.IsChecked ?? false,
                Brightness  = (int)(BrightnessSlider?.Value ?? 0),
                Contrast    = (int)(ContrastSlider?.Value ?? 0),
            };
        }

        private void SaveHardwareSettings()
        {
            // Changes made before LoadFromSettings are not saved.
            if (Settings == null) return;
            // Replaces the whole Scanner object rather than editing it in place.
            Settings.Scanner = BuildCurrentConfig();
            Settings.Save();
        }

        private void SaveAllSettings()
        {
            if (Settings == null) return;
            Settings.Scanner  = BuildCurrentConfig();
            // ToList stores a separate list, so later adds and removes on _jobs reach the settings
            // only on the next call. The job objects themselves are shared.
            Settings.ScanJobs = _jobs.ToList();
            Settings.Save();
        }

        /// <summary>
        /// Mirrors the index mappings in SaveJob_Click, so loading a job and saving it without
        /// changes keeps its values.
        /// </summary>
        private void PopulateEditor(ScanJobConfig job)
        {
            JobNameBox.Text = job.Name;
            JobActionComboBox.SelectedIndex = job.Action switch
            {
                ScanJobAction.C12Reader    => 0,
                ScanJobAction.BubbleStamper => 1,
                ScanJobAction.PdfSorter    => 2,
                _ => 0,
            };
            JobAutoProcessToggle.IsChecked = job.AutoProcess;
            // A stored DPI outside the listed values shows as "(use default)" and becomes null if
            // the job is saved.
            JobDpiOverrideComboBox.SelectedIndex = job.DpiOverride switch
            {
                null => 0, 150 => 1, 200 => 2, 300 => 3, 400 => 4, 600 => 5, _ => 0
            };
            JobColorOverrideComboBox.SelectedIndex = job.ColorModeOverride switch
            {
                null                                => 0,
                ScanColorMode.Grayscale             => 1,
                ScanColorMode.BlackWhite            => 2,
                ScanColorMode.Color                 => 3,
                _                                   => 0,
            };
            JobSourceOverrideComboBox.SelectedIndex = job.PaperSourceOverride switch
            {
                null                          => 0,
                ScanPaperSource.Feeder        => 1,
                ScanPaperSource.Flatbed       => 2,
                _                             => 0,
            };
        }

        /// <summary>
        /// Rebuilds every row from _jobs. Callers run this after any change to the list or to a
        /// job.
        /// </summary>
        private void RefreshJobsPanel()
        {
            JobsPanel.Children.Clear();
            JobCountBadge.Text = _jobs.Count.ToString();

            // An empty list shows a hint in place of rows, and the badge then reads 0.
            if (_jobs.Count == 0)
            {
                JobsPanel.Children.Add(new TextBlock
                {
                    Text       = "No scan jobs configured yet. Click '+ Add Job' to create one.",
                    FontSize   = 10,
                    Foreground = new SolidColorBrush(Color.Parse("#94A3B8")),
                    Margin     = new Avalonia.Thickness(0, 8),
                });
                return;
            }

            // Rows follow _jobs order, which is insertion order.
            foreach (var job in _jobs)
                JobsPanel.Children.Add(MakeJobRow(job));
        }

        /// <summary>
        /// Builds one card with the name and override summary on the left, and the action badge
        /// plus Run, Edit and Delete on the right.
        /// </summary>
        private Border MakeJobRow(ScanJobConfig job)
        {
            // Unknown actions fall back to the first action's label and colours, matching the
            // editor's fallback to index 0.
            string actionLabel = job.Action switch
            {
                ScanJobAction.C12Reader    => "C12 Reader",
                ScanJobAction.BubbleStamper => "Bubble Stamper",
                ScanJobAction.PdfSorter    => "PDF Sorter",
                _ => "C12 Reader",
            };
            string actionColor = job.Action switch
            {
                ScanJobAction.C12Reader    => "#059669",
                ScanJobAction.BubbleStamper => "#7C3AED",
                ScanJobAction.PdfSorter    => "#00A891",
                _ => "#059669",
            };
            string actionBg = job.Action switch
            {
                ScanJobAction.C12Reader    => "#ECFDF5",
                ScanJobAction.BubbleStamper => "#F5F3FF",
                ScanJobAction.PdfSorter    => "#F0F9FF",
                _ => "#ECFDF5",
            };

            var card = new Border
            {
                Background      = new SolidColorBrush(Color.Parse("#FFFFFF")),
                BorderBrush     = new SolidColorBrush(Color.Parse("#E5E7EB")),
                BorderThickness = new Avalonia.Thickness(1),
                CornerRadius    = new Avalonia.CornerRadius(10),
                Padding         = new Avalonia.Thickness(10, 8),
            };

            var nameBlock = new TextBlock
            {
                Text       = job.Name,
                FontSize   = 11,
                FontWeight = FontWeight.SemiBold,
                Foreground = new SolidColorBrush(Color.Parse("#1F2937")),
            };

            // An override is shown when set, and "default …" otherwise. Example: DpiOverride 300,
            // no color, Flatbed and auto-process on gives "300 dpi · default color · Flatbed ·
            // auto-process: yes".
            string dpiStr   = job.DpiOverride.HasValue ? $"{job.DpiOverride} dpi" : "default dpi";
            string colorStr = job.ColorModeOverride.HasValue ? job.ColorModeOverride.ToString()! : "default color";
            // The feeder value is shown as "ADF", as in the combo's item text.
            string srcStr   = job.PaperSourceOverride.HasValue
                              ? (job.PaperSourceOverride.Value == ScanPaperSource.Flatbed ? "Flatbed" : "ADF")
                              : "default source";

            var detailBlock = new TextBlock
            {
                Text = $"{dpiStr}  ·  {colorStr}  ·  {srcStr}  ·  auto-process: {(job.AutoProcess ? "yes" : "no")}",
                FontSize   = 9,
                Foreground = new SolidColorBrush(Color.Parse("#94A3B8")),
                Margin     = new Avalonia.Thickness(0, 1, 0, 0),
            };

            var badge = new Border
            {
                Background      = new SolidColorBrush(Color.Parse(actionBg)),
                BorderBrush     = new SolidColorBrush(Color.Parse(actionColor)),
                BorderThickness = new Avalonia.Thickness(1),
                CornerRadius    = new Avalonia.CornerRadius(6),
                Padding         = new Avalonia.Thickness(6, 2),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text       = actionLabel,
                    FontSize   = 9,
                    FontWeight = FontWeight.SemiBold,
                    Foreground = new SolidColorBrush(Color.Parse(actionColor)),
                },
            };

            var runBtn = new Button
            {
                Content           = "▶ Run",
                Classes           = { "run-sm" },
                Margin            = new Avalonia.Thickness(4, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            // Each handler captures this row's job object, so Run, Edit and Delete act on that
            // object even after the list is reordered.
            runBtn.Click += (_, _) => RunJob(job);

            var editBtn = new Button
            {
                Content           = "Edit",
                Classes           = { "secondary-sm" },
                Margin            = new Avalonia.Thickness(4, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            // Points the editor at the existing object, so Save changes it in place.
            editBtn.Click += (_, _) =>
            {
                _editingJob = job;
                PopulateEditor(job);
                JobEditorCard.IsVisible = true;
            };

            var deleteBtn = new Button
            {
                Content           = "Delete",
                Classes           = { "danger-sm" },
                Margin            = new Avalonia.Thickness(4, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            // Removes the job and persists the change at once; there is no confirmation step.
            deleteBtn.Click += (_, _) =>
            {
                _jobs.Remove(job);
                SaveAllSettings();
                RefreshJobsPanel();
            };

            var actionsBar = new StackPanel
            {
                Orientation       = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right,
                Children = { badge, runBtn, editBtn, deleteBtn },
            };

            var labelStack = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center, Children = { nameBlock, detailBlock } };

            // The star column takes the remaining width for the labels, and the Auto column fits
            // the badge and buttons.
            var rowGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            };
            Grid.SetColumn(labelStack, 0);
            Grid.SetColumn(actionsBar, 1);
            rowGrid.Children.Add(labelStack);
            rowGrid.Children.Add(actionsBar);

            card.Child = rowGrid;
            return card;
        }

        private void SetScanBusy(bool busy) { }
    }
}
