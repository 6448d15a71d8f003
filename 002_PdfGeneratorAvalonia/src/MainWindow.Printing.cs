/*
 * Builds the exam-printing screens of the main window: a printing summary and per-hall queue, a
 * page-order preview for the selected exam version, and the tool tabs. Setting and printer changes
 * are saved, and the affected views are rebuilt from the controls' current values. The student
 * count comes from the hall PDFs, at one page per student. Generate and print both go through
 * RunGenerationAsync. It checks the options first, then runs the merger service under a fresh
 * cancellation source that the stop button cancels.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using PdfGeneratorAvalonia.Services;

namespace PdfGeneratorAvalonia;

public partial class MainWindow : Window
{
    /// <summary>
    /// Rebuilds the summary cards and the hall queue from scratch on every call. A nonzero
    /// knownStudents skips reading the PDFs for the total. Passing nothing, or zero, makes it open
    /// every matching hall PDF.
    /// </summary>
    private void RefreshPrintingCenter(int? knownStudents = null, int? knownQuestionPages = null)
    {
        // Returns before the named controls exist, so nothing is built or read.
        if (HallQueuePanel == null) return;

        var modelsCount = SettingsCardCtrl.ModelsCount;
        var pagesPerStudent = SettingsCardCtrl.PagesPerStudent;
        var blankAfterQuestions = SettingsCardCtrl.BlankAfterQuestions;
        // The number of selected halls feeds the halls card and the file count.
        var selectedHallsCount = GetSelectedHallNames().Count;

        // Student count from bubble PDFs.
        var totalStudents = knownStudents ?? 0;
        // Counts one student per page of each hall PDF in the bubbles folder.
        if (totalStudents == 0 && Directory.Exists(BubblesFolderCard.Path))
        {
            var selectedHalls = GetSelectedHallNames().ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var file in Directory.GetFiles(BubblesFolderCard.Path, "*.pdf"))
            {
                // When no hall is selected, every PDF in the folder is counted. Hall names match
                // file names without the extension, ignoring case.
                if (selectedHalls.Count > 0 && !selectedHalls.Contains(Path.GetFileNameWithoutExtension(file))) continue;
                // A PDF that cannot be opened is logged and adds nothing, so the total can come
                // out low rather than failing.
                try { using var doc = PdfSharp.Pdf.IO.PdfReader.Open(file, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import); totalStudents += doc.PageCount; }
                catch (Exception ex)
                {
                    AppLog.Warning("printing.summary.pdf_read_failed", "Could not read a hall PDF while calculating the printing summary.", ex, new { pdfPath = file });
                }
            }
        }

        // A fixed two pages plus the per-student pages, plus one if a blank page follows the
        // questions. For example, 4 pages per student with the blank gives 2 + 4 + 1 = 7, and 30
        // students then gives 210 pages.
        var pagesPerCopy = 2 + (pagesPerStudent) + (blankAfterQuestions ? 1 : 0);
        var totalPages = totalStudents * pagesPerCopy;
        // One output file per selected hall.
        var filesCount = selectedHallsCount;

        // Update queue summary cards.
        SummaryPrintModels.Text = modelsCount.ToString();
        // Zero values show "--" instead of 0.
        SummaryPrintStudents.Text = totalStudents > 0 ? totalStudents.ToString("N0") : "--";
        SummaryPrintHalls.Text = selectedHallsCount > 0 ? selectedHallsCount.ToString() : "--";
        SummaryPrintPages.Text = totalPages > 0 ? totalPages.ToString("N0") : "--";
        SummaryPrintFiles.Text = filesCount > 0 ? filesCount.ToString() : "--";

        // Active printer.
        var printerNames = PrintingCardCtrl.SelectedPrinterNames;
        // Only the first selected printer is shown, here and in every queue row.
        ActivePrinterLabel.Text = printerNames.Count > 0 ? printerNames[0] : "No printer selected";

        // Rebuild print queue rows.
        HallQueuePanel.Children.Clear();
        // Each hall's PDF is opened again for its own row. This count is independent of the total
        // above, which may have come from knownStudents.
        var selectedHallNamesForPrinting = GetSelectedHallNames();
        QueueTotalText.Text = $"{selectedHallNamesForPrinting.Count} halls ready";
        foreach (var hallName in selectedHallNamesForPrinting)
        {
            // The row expects the hall PDF at the bubbles folder plus the hall name plus ".pdf". A
            // missing or unreadable file leaves 0 students, and the pages cell shows "--".
            var pdfPath = Path.Combine(BubblesFolderCard.Path, hallName + ".pdf");
            var studentsInHall = 0;
            if (File.Exists(pdfPath))
            {
                try { using var doc = PdfSharp.Pdf.IO.PdfReader.Open(pdfPath, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import); studentsInHall = doc.PageCount; }
                catch (Exception ex)
                {
                    AppLog.Warning("printing.queue.pdf_read_failed", "Could not read a hall PDF while building the print queue.", ex, new { hallPdf = pdfPath });
                }
            }
            var hallPages = studentsInHall * pagesPerCopy;
            // Six columns: name, status, pages, copies, progress and printer. The Grid.SetColumn
            // calls below must match this order. The name stays in column 0 by default.
            var hallRow = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,100,70,70,*,80"),
                MinHeight = 38,
            };

            var name = new TextBlock
            {
                Text = hallName,
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.Parse("#1F2937")),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(14, 0, 0, 0),
            };

            // Every row starts in the Ready state. Nothing in this method changes it.
            var status = new TextBlock
            {
                Text = "●  Ready",
                FontSize = 10,
                FontWeight = FontWeight.SemiBold,
                Foreground = new SolidColorBrush(Color.Parse("#00C46F")),
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(status, 1);

            var pagesCell = new TextBlock
            {
                Text = hallPages > 0 ? hallPages.ToString() : "--",
                FontSize = 10,
                Foreground = new SolidColorBrush(Color.Parse("#6B7280")),
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(pagesCell, 2);

            // The copies cell always shows 1.
            var copiesCell = new TextBlock
            {
                Text = "1",
                FontSize = 10,
                Foreground = new SolidColorBrush(Color.Parse("#6B7280")),
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(copiesCell, 3);

            var progress = new TextBlock
            {
                Text = "Ready to generate",
                FontSize = 10,
                Foreground = new SolidColorBrush(Color.Parse("#94A3B8")),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0),
            };
            Grid.SetColumn(progress, 4);

            var printerCell = new TextBlock
            {
                Text = printerNames.Count > 0 ? printerNames[0] : "—",
                FontSize = 9,
                Foreground = new SolidColorBrush(Color.Parse("#6B7280")),
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            Grid.SetColumn(printerCell, 5);

            hallRow.Children.Add(name);
            hallRow.Children.Add(status);
            hallRow.Children.Add(pagesCell);
            hallRow.Children.Add(copiesCell);
            hallRow.Children.Add(progress);
            hallRow.Children.Add(printerCell);

            // A one-pixel divider follows each row, so the panel holds two children per hall.
            HallQueuePanel.Children.Add(hallRow);

            // Divider.
            HallQueuePanel.Children.Add(new Border
            {
                Height = 1,
                Background = new SolidColorBrush(Color.Parse("#E5E7EB")),
            });
        }
    }

    /// <summary>
    /// Shows only the page whose index matches the selection. Index 1 is the printing view and
    /// index 2 the tools view. Out-of-range or missing selections are ignored.
    /// </summary>
    private void NavList_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_pages is null || _pages.Length == 0 || NavList is null) return;
        var index = NavList.SelectedIndex;
        if (index < 0 || index >= _pages.Length) return;

        for (var i = 0; i < _pages.Length; i++)
            _pages[i].IsVisible = i == index;

        var toolsSelected = index == 2;
        var printingSelected = index == 1;
        // The subtitle shows only on views other than printing and tools. The printing title parts
        // and the tools tab bar each show only on their own view.
        AppSubtitleText.IsVisible = !toolsSelected && !printingSelected;
        PrintingTitleContext.IsVisible = printingSelected;
        PrintingTitleActions.IsVisible = printingSelected;
        ToolsTabBar.IsVisible = toolsSelected;

        if (printingSelected)
        {
            // The printing view recounts the hall PDFs each time it is opened, so the figures
            // reflect files added while on another view.
            RefreshPrintingCenter();
        }
    }

    private void TitleToolTab_Click(object? sender, RoutedEventArgs e)
    {
        // Finds the clicked tab by reference in _titleToolTabs. Its position is also the ToolsPage
        // page index, so the two arrays must stay in the same order. An unknown sender is ignored.
        var idx = Array.IndexOf(_titleToolTabs, sender as Button);
        if (idx < 0) return;
        _activeToolTab = idx;
        ToolsPage.NavigateTo(idx);
        UpdateToolTabStyles();
    }

    /// <summary>
    /// Repaints every title tab, so only the tab at _activeToolTab is highlighted. Call it after
    /// _activeToolTab changes.
    /// </summary>
    private void UpdateToolTabStyles()
    {
        var activeBg = new SolidColorBrush(Color.Parse("#E6FBF2"));
        var activeFg = new SolidColorBrush(Color.Parse("#00C46F"));
        var inactiveFg = new SolidColorBrush(Color.Parse("#6B7280"));
        var clear = new SolidColorBrush(Colors.Transparent);
        for (var i = 0; i < _titleToolTabs.Length; i++)
        {
            var active = i == _activeToolTab;
            _titleToolTabs[i].Background = active ? activeBg : clear;
            _titleToolTabs[i].Foreground = active ? activeFg : inactiveFg;
        }
    }

    private void SettingsCard_SettingsChanged(object? sender, EventArgs e)
    {
        // Settings are saved first so that _settings holds the new values. The model-detection
        // flag and the models count are then copied from _settings, and the views are rebuilt
        // from the new values.
        SaveSettingsFromUi();
        ToolsPage.C12Reader.UseModelDetection = _settings.UseModelDetection;
        ToolsPage.C12Reader.ModelsCount = _settings.ModelsCount;
        RefreshQuestionPagesInfo();
        RefreshSetupSummary();
        RefreshPreviewCanvas();
    }

    private void PrintingCard_SettingsChanged(object? sender, EventArgs e)
    {
        SaveSettingsFromUi();
        RefreshPrintingCenter();
    }

    private void PrintQueueAddPrinter_Click(object? sender, RoutedEventArgs e)
    {
        PrintingCardCtrl.AddPrinter();
    }

    private void PrintQueueRefresh_Click(object? sender, RoutedEventArgs e)
    {
        PrintingCardCtrl.Refresh();
    }

    private void PrintModelTab_Click(object? sender, RoutedEventArgs e)
    {
        // The tabs are listed in model order A to D. A tab's position becomes _activeModelTab and
        // selects the model shown in the preview.
        var tabs = new[]
        {
            (btn: PrintModelTabA, activeBg: "#E6FBF2", activeBorder: "#A7F3D0"),
            (btn: PrintModelTabB, activeBg: "#F0FDF4", activeBorder: "#BBF7D0"),
            (btn: PrintModelTabC, activeBg: "#FFFBEB", activeBorder: "#FDE68A"),
            (btn: PrintModelTabD, activeBg: "#FEF2F2", activeBorder: "#FECACA"),
        };
        for (var i = 0; i < tabs.Length; i++)
        {
            var (btn, activeBg, activeBorder) = tabs[i];
            var active = btn == sender;
            // If the sender is none of these tabs, _activeModelTab is left unchanged, but every
            // tab is painted inactive.
            if (active) _activeModelTab = i;
            btn.Background = new SolidColorBrush(Color.Parse(active ? activeBg : "#FFFFFF"));
            btn.BorderBrush = new SolidColorBrush(Color.Parse(active ? activeBorder : "#E5E7EB"));
        }
        RefreshPreviewCanvas();
    }

    private void ClearLogsButton_Click(object? sender, RoutedEventArgs e)
    {
        LogTextBlock.Inlines?.Clear();
    }

    private void C12Page_OpenInStamperRequested(string pdfPath, int pageIndex)
    {
        try
        {
            // The reader's PDF handles are released before the stamper opens the same file.
            ToolsPage.C12Reader.ReleasePdfHandles();
            // Selecting index 2 raises NavList_SelectionChanged, which switches to the tools view.
            // The stamper tab is then chosen by hand, because NavigateTo does not update the tab
            // styles.
            NavList.SelectedIndex = 2;
            ToolsPage.NavigateTo(0);
            _activeToolTab = 0;
            UpdateToolTabStyles();
            ToolsPage.Stamper.OpenDocumentAtPage(pdfPath, pageIndex);
        }
        catch (Exception ex)
        {
            // Failures are only logged. The views may be left partly switched.
            AppendLog(ex.Message, LogKind.Error);
        }
    }

    /// <summary>
    /// A finished scan job opens its PDF in the tool its action names, which is shown the way the
    /// C12 to stamper request shows the stamper. The C12 reader opens the folder the scan was saved
    /// in.
    /// </summary>
    private async void ScannerPage_ScanJobCompleted(ScanJobAction action, string pdfPath)
    {
        try
        {
            var idx = action switch { ScanJobAction.BubbleStamper => 0, ScanJobAction.PdfSorter => 1, _ => 3 };
            NavList.SelectedIndex = 2;
            ToolsPage.NavigateTo(idx);
            _activeToolTab = idx;
            UpdateToolTabStyles();
            if (action == ScanJobAction.BubbleStamper)
                ToolsPage.Stamper.OpenDocumentAtPage(pdfPath, 0);
            else if (action == ScanJobAction.PdfSorter)
                ToolsPage.Sorter.LoadPdfFromExternal(pdfPath);
            else
                await ToolsPage.C12Reader.LoadFolderFromExternalAsync(Path.GetDirectoryName(pdfPath) ?? pdfPath);
        }
        catch (Exception ex)
        {
            AppendLog(ex.Message, LogKind.Error);
        }
    }

    private async void GenerateButton_Click(object? sender, RoutedEventArgs e)
    {
        // RunGenerationAsync logs validation and run errors itself, so these async void handlers
        // do not see them.
        await RunGenerationAsync(autoPrint: false);
    }

    private async void PrintButton_Click(object? sender, RoutedEventArgs e)
    {
        await RunGenerationAsync(autoPrint: true);
    }

    private void StopPrintButton_Click(object? sender, RoutedEventArgs e)
    {
        // Cancels both the job token and the service directly. The token is null until a run has
        // started, so this is skipped before the first run.
        _printJobCts?.Cancel();
        _service.Cancel();
        AppendLog("Print cancellation requested.", LogKind.Warning);
    }

    private async Task RunGenerationAsync(bool autoPrint)
    {
        SaveSettingsFromUi();
        // Plain generation is the mergedOnly case: it keeps the merged PDF and drops printers,
        // print files, stapling and per-hall confirmation, whatever the checkboxes say.
        var options = BuildOptions(autoPrint, mergedOnly: !autoPrint);
        var availablePrinters = PrintingCardCtrl.InstalledPrinterNames;

        try
        {
            // Validation runs before the busy state is set. Invalid options are logged and return
            // with the buttons untouched.
            PdfMergerService.ValidateOptions(options, availablePrinters);
        }
        catch (Exception ex)
        {
            AppendLog(ex.Message, LogKind.Error);
            return;
        }

        SetBusyState(true);
        // Any earlier token source is cancelled and disposed before a new one replaces it. Each
        // run then has its own token for the stop button to cancel.
        _printJobCts?.Cancel();
        _printJobCts?.Dispose();
        _printJobCts = new CancellationTokenSource();
        AppendLog(autoPrint
            ? "Starting generation and printing..."
            : "Starting generation...", LogKind.Info);

        try
        {
            await _service.RunAsync(options, availablePrinters, _printJobCts.Token);
            AppendLog("Done.", LogKind.Success);
        }
        catch (OperationCanceledException ex)
        {
            // Cancellation is logged as a warning, not an error.
            AppendLog(ex.Message, LogKind.Warning);
        }
        catch (Exception ex)
        {
            AppendLog(ex.Message, LogKind.Error);
        }
        finally
        {
            // Runs on success, cancellation and failure alike, so the buttons are always
            // re-enabled.
            SetBusyState(false);
        }
    }

    /// <summary>
    /// Takes a snapshot of the controls for one run. IsChecked == true counts an unset checkbox as
    /// unchecked. The selected printers are copied into a new list.
    /// </summary>
    private GenerationOptions BuildOptions(bool autoPrint, bool mergedOnly) => new()
    {
        BubblesFolder           = BubblesFolderCard.Path,
        QuestionsPdf            = QuestionsPdfCard.Path,
        BlankBubblePdf          = BlankBubblePdfCard.Path,
        OutputFolder            = OutputFolderCard.Path,
        ModelsCount             = SettingsCardCtrl.ModelsCount,
        PagesPerModel           = SettingsCardCtrl.PagesPerStudent,
        BackupCopies            = SettingsCardCtrl.BackupCopies,
        EmptyBubbleCopies       = SettingsCardCtrl.EmptyBubbleCopies,
        BlankAfterQuestions     = SettingsCardCtrl.BlankAfterQuestions,
        CreatePrintFiles        = !mergedOnly && (PrintCreateFilesCheck.IsChecked == true),
        AutoPrint               = autoPrint,
        KeepMergedPdf           = mergedOnly || (PrintKeepMergedCheck.IsChecked == true),
        ConfirmAfterEachHall    = !mergedOnly && (PrintConfirmCheck.IsChecked == true),
        PrinterNames            = mergedOnly ? [] : PrintingCardCtrl.SelectedPrinterNames.ToList(),
        StaplePackets           = !mergedOnly && (PrintStapleCheck.IsChecked == true),
        UseModelDetection       = SettingsCardCtrl.UseModelDetection,
        SelectedHallNames       = GetSelectedHallNames(),
    };

    private void SetBusyState(bool busy)
    {
        _viewModel.IsBusy    = busy;
        GenerateButton.IsEnabled   = !busy;
        SetupGenerateButton.IsEnabled = !busy;
        SummaryGenerateButton.IsEnabled = !busy;
        PrintButton.IsEnabled      = !busy;
        // The stop button is enabled only while a run is in progress. Progress resets to 0 when
        // the run ends.
        StopPrintButton.IsEnabled  = busy;
        if (!busy) _viewModel.Progress = 0;
    }

    /// <summary>
    /// Draws the page order for the active model as a row of tiles joined by arrows, and updates
    /// the title and page count.
    /// </summary>
    private void RefreshPreviewCanvas()
    {
        var canvas = PreviewDrawingCanvas;
        canvas.Children.Clear();

        var numModels       = SettingsCardCtrl.ModelsCount;
        var pagesPerStudent = SettingsCardCtrl.PagesPerStudent;
        var blankAfterQ     = SettingsCardCtrl.BlankAfterQuestions;

        Button[] tabs =
        [
            PrintModelTabA, PrintModelTabB, PrintModelTabC, PrintModelTabD
        ];
        // Tabs past the configured model count are disabled.
        for (int i = 0; i < tabs.Length; i++)
            tabs[i].IsEnabled = i < numModels;
        // Clamps the active tab into range. With 2 models and tab D active, it becomes 1. A count
        // of 0 or less gives 0.
        if (_activeModelTab >= numModels) _activeModelTab = Math.Max(0, numModels - 1);

        Color[] accentColors = [
            Color.Parse("#00D97E"), Color.Parse("#10B981"),
            Color.Parse("#F59E0B"), Color.Parse("#EF4444"),
            Color.Parse("#8B5CF6"), Color.Parse("#EC4899"),
        ];

        var sequence = _viewModel.Preview.Create(_activeModelTab, numModels, pagesPerStudent, blankAfterQ);
        var activeIdx = sequence.ModelIndex;

        // The colour comes from the index the sequence reports. It cycles through six colours, so
        // model 6 reuses the first.
        var mc    = accentColors[activeIdx % accentColors.Length];
        var letter = sequence.ModelName[0];
        var n      = sequence.Pages.Count;

        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };

        for (int i = 0; i < sequence.Pages.Count; i++)
        {
            if (i > 0)
                row.Children.Add(MakeFlowArrow(mc, 24.0, 82.0));

            var page = sequence.Pages[i];
            row.Children.Add(page.Kind == PreviewPageKind.Blank
                ? MakeBlankPageTile(i + 1, 132.0, 82.0)
                : MakePageTile(page.Title, page.Label, i + 1,
                    Color.FromArgb(page.Kind == PreviewPageKind.Question ? (byte)28 : (byte)22, mc.R, mc.G, mc.B), mc, 132.0, 82.0));
        }

        // n tiles of 132 plus n-1 arrows of 24, plus 8 of panel spacing between each of the 2n-1
        // children, giving 2n-2 gaps. For n = 5 that is 660 + 96 + 64 = 820. A Canvas does not
        // grow to fit its children, so its width is set from this sum. Math.Max keeps it at least
        // 1 when n is 0, where the sum would be -40.
        double totalW = n * 132.0 + (n - 1) * 24.0 + (n * 2 - 2) * 8.0;
        canvas.Width  = Math.Max(1, totalW);
        canvas.Height = 82.0;
        Canvas.SetLeft(row, 0.0);
        Canvas.SetTop(row, 0.0);
        canvas.Children.Add(row);

        PreviewModelTitle.Text = $"Model {letter}";
        PreviewPagesCountText.Text = $"{n} pages";
    }

    /// <summary>
    /// A tile has three rows: the title at the top, the label large in the model colour, and the
    /// 1-based position as a faint badge at the bottom.
    /// </summary>
    private static Border MakePageTile(string title, string label, int pageNum,
        Color fill, Color stroke, double width, double height)
    {
        var inner = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };

        // Header
        var hdr = new TextBlock { Text = title, FontSize = 10, FontWeight = FontWeight.SemiBold,
            Foreground = new SolidColorBrush(Color.Parse("#374151")), HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center, Margin = new Thickness(4,8,4,0), TextWrapping = TextWrapping.Wrap };
        inner.Children.Add(hdr);

        // Model label
        var lbl = new TextBlock { Text = label, FontSize = 22, FontWeight = FontWeight.Bold,
            Foreground = new SolidColorBrush(stroke), HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Center };
        Grid.SetRow(lbl, 1);
        inner.Children.Add(lbl);

        // Page number badge
        var badge = new TextBlock { Text = $"{pageNum}", FontSize = 9,
            Foreground = new SolidColorBrush(Color.FromArgb(110, stroke.R, stroke.G, stroke.B)),
            HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0,0,0,7) };
        Grid.SetRow(badge, 2);
        inner.Children.Add(badge);

        return new Border { Width = width, Height = height, Background = new SolidColorBrush(fill),
            BorderBrush = new SolidColorBrush(stroke), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10), Child = inner };
    }

    /// <summary>
    /// Blank tiles use fixed grey colours, whatever the model, so they look the same in every
    /// preview.
    /// </summary>
    private static Border MakeBlankPageTile(int pageNum, double width, double height)
    {
        var inner = new Grid { RowDefinitions = new RowDefinitions("*,Auto") };

        var lbl = new TextBlock { Text = "Blank", FontSize = 11, FontWeight = FontWeight.SemiBold,
            Foreground = new SolidColorBrush(Color.Parse("#94A3B8")), HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Center };
        inner.Children.Add(lbl);

        var badge = new TextBlock { Text = $"{pageNum}", FontSize = 9,
            Foreground = new SolidColorBrush(Color.Parse("#CBD5E1")),
            HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0,0,0,7) };
        Grid.SetRow(badge, 1);
        inner.Children.Add(badge);

        return new Border { Width = width, Height = height,
            Background = new SolidColorBrush(Color.Parse("#F8FAFC")),
            BorderBrush = new SolidColorBrush(Color.Parse("#CBD5E1")), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10), Child = inner };
    }

    /// <summary>
    /// The arrow has the same height as a tile so it centres vertically between tiles. It uses the
    /// model colour at alpha 100.
    /// </summary>
    private static TextBlock MakeFlowArrow(Color mc, double width, double height) => new TextBlock
    {
        Text = "›",
        Width = width, Height = height,
        FontSize = 24,
        Foreground = new SolidColorBrush(Color.FromArgb(100, mc.R, mc.G, mc.B)),
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        TextAlignment = TextAlignment.Center,
    };
}
