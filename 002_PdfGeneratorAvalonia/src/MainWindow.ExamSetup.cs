/*
 * Keeps the main window's exam setup in step with the persisted settings. Control changes flow
 * through SaveSettingsFromUi into _settings, which is then saved. Exam profiles are captured from
 * the controls and applied back to them. The _loadingSettings flag stops saving while
 * ApplyExamProfile writes to controls, and _updatingHalls mutes checkbox events while
 * RefreshHallsList rebuilds the hall grid from the PDF files in the bubbles folder. Hall
 * selection, question-PDF page counts and model page ranges all feed RefreshSetupSummary, which
 * recounts pages from disk and passes the totals to RefreshPrintingCenter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using PdfGeneratorAvalonia.Controls;
using PdfGeneratorAvalonia.Services;
using PdfGeneratorAvalonia.ViewModels;
using Svg;

namespace PdfGeneratorAvalonia;

public partial class MainWindow : Window
{
    /// <summary>
    /// Copies every setup control into _settings and saves it. It returns at once while
    /// _loadingSettings is set, so a half-applied profile, whose control assignments raise change
    /// events, never overwrites the stored settings.
    /// </summary>
    private void SaveSettingsFromUi()
    {
        if (_loadingSettings)
        {
            return;
        }

        _settings.BubblesFolder = BubblesFolderCard.Path;
        _settings.QuestionsPdf = QuestionsPdfCard.Path;
        _settings.BlankBubblePdf = BlankBubblePdfCard.Path;
        _settings.OutputFolder = OutputFolderCard.Path;
        _settings.SelectedHallNames = GetSelectedHallNames();
        // This is true only when the grid actually holds checkboxes. A grid that shows only a
        // message text block records the selection as unconfigured, so a later RefreshHallsList
        // checks every hall.
        _settings.HallSelectionConfigured = HallsMatrixPanel.Children.OfType<CheckBox>().Any();
        _settings.StageName = StageTextBox.Text?.Trim() ?? string.Empty;
        _settings.ExamName = ExamNameTextBox.Text?.Trim() ?? string.Empty;
        _settings.ModelsCount = SettingsCardCtrl.ModelsCount;
        _settings.PagesPerModel = SettingsCardCtrl.PagesPerStudent;
        _settings.BackupCopies = SettingsCardCtrl.BackupCopies;
        _settings.EmptyBubbleCopies = SettingsCardCtrl.EmptyBubbleCopies;
        _settings.BlankAfterQuestions = SettingsCardCtrl.BlankAfterQuestions;
        _settings.UseModelDetection = SettingsCardCtrl.UseModelDetection;
        _settings.CreatePrintFiles = PrintCreateFilesCheck.IsChecked ?? false;
        _settings.AutoPrint = PrintAutoCheck.IsChecked ?? false;
        _settings.KeepMergedPdf = PrintKeepMergedCheck.IsChecked ?? false;
        _settings.StaplePackets = PrintStapleCheck.IsChecked ?? false;
        _settings.ConfirmAfterHall = PrintConfirmCheck.IsChecked ?? false;
        _settings.PrinterNames = PrintingCardCtrl.SelectedPrinterNames.ToList();

        // Remembers the blank answer sheet per stage, so typing that stage again restores this
        // path through ResolveStageBlankBubblePath. An empty stage or an empty path leaves the map
        // untouched.
        if (!string.IsNullOrWhiteSpace(_settings.StageName) && !string.IsNullOrWhiteSpace(_settings.BlankBubblePdf))
        {
            _settings.BlankBubblePdfByStage[_settings.StageName] = _settings.BlankBubblePdf;
        }

        _settings.Save();
        // The model detection flag and the models count are also copied onto ToolsPage.C12Reader,
        // so they follow the values just saved.
        ToolsPage.C12Reader.UseModelDetection = _settings.UseModelDetection;
        ToolsPage.C12Reader.ModelsCount = _settings.ModelsCount;
    }

    private void InputPath_Changed(object? sender, EventArgs e)
    {
        if (_loadingSettings)
        {
            return;
        }

        // A different bubbles folder is a different hall universe.  Do not
        // keep checkbox names from the previous folder.
        if (sender == BubblesFolderCard)
        {
            _settings.SelectedHallNames.Clear();
            _settings.HallSelectionConfigured = false;
            // SaveSettingsFromUi persists the new folder path but recaptures hall names from the
            // old folder's checkboxes, which are still on screen. The selection is therefore
            // cleared again afterwards, so RefreshHallsList sees HallSelectionConfigured as false
            // and checks every hall in the new folder.
            SaveSettingsFromUi();
            _settings.SelectedHallNames.Clear();
            _settings.HallSelectionConfigured = false;
            RefreshHallsList();
        }
        else
        {
            SaveSettingsFromUi();
        }

        // Recomputing question page ranges already ends with a summary refresh, so only the other
        // path cards need RefreshSetupSummary here.
        if (sender == QuestionsPdfCard)
        {
            RefreshQuestionPagesInfo();
        }
        else
        {
            RefreshSetupSummary();
        }
    }


    private void ExamProfileField_Changed(object? sender, TextChangedEventArgs e)
    {
        if (!_loadingSettings && sender == StageTextBox)
        {
            // Passing an empty fallback means a stage with no stored blank sheet leaves the
            // current path as it is. The path is only reassigned when it differs, ignoring case.
            var scopedBlank = ResolveStageBlankBubblePath(StageTextBox.Text?.Trim() ?? string.Empty, string.Empty);
            if (!string.IsNullOrWhiteSpace(scopedBlank) && !string.Equals(BlankBubblePdfCard.Path, scopedBlank, StringComparison.OrdinalIgnoreCase))
            {
                BlankBubblePdfCard.Path = scopedBlank;
            }
        }

        SaveSettingsFromUi();
        RefreshSetupSummary();
    }

    private void SaveExamButton_Click(object? sender, RoutedEventArgs e)
    {
        // Saving first makes the required-field checks below read the trimmed stage and exam names
        // from _settings.
        SaveSettingsFromUi();
        if (string.IsNullOrWhiteSpace(_settings.StageName))
        {
            AppendLog("Stage is required before saving the exam profile.", LogKind.Error);
            return;
        }
        if (string.IsNullOrWhiteSpace(_settings.ExamName))
        {
            AppendLog("Exam name is required before saving the exam profile.", LogKind.Error);
            return;
        }

        var profile = CaptureExamProfile();
        _viewModel.Profiles.SaveLocalProfile(profile);
        // The list is reloaded and the new profile is selected by its display name.
        RefreshSavedExamList(profile.DisplayName);
        AppendLog("Saved exam profile: " + profile.DisplayName, LogKind.Success);
    }

    private void LoadExamButton_Click(object? sender, RoutedEventArgs e)
    {
        // The combo box index maps straight onto _settings.SavedExams, because
        // RefreshSavedExamList fills the box from that list in the same order.
        var index = SavedExamComboBox.SelectedIndex;
        if (index < 0 || index >= _settings.SavedExams.Count)
        {
            AppendLog("Choose a saved exam profile first.", LogKind.Warning);
            return;
        }

        var profile = _settings.SavedExams[index];
        if (!profile.IsAvailable)
        {
            // An unavailable profile is refused with its own message, or a generic one when that
            // message is blank.
            AppendLog(string.IsNullOrWhiteSpace(profile.AvailabilityMessage) ? "The selected CMark exam package is unavailable." : profile.AvailabilityMessage, LogKind.Error);
            return;
        }

        // Order matters here. ApplyExamProfile only writes the hall names into _settings.
        // RefreshHallsList then rebuilds the checkboxes from those names, and
        // RefreshQuestionPagesInfo recomputes the page ranges. Only then does SaveSettingsFromUi
        // persist everything, now that _loadingSettings is false again.
        ApplyExamProfile(profile);
        RefreshHallsList();
        RefreshQuestionPagesInfo();
        SaveSettingsFromUi();
        RefreshPreviewCanvas();
        AppendLog("Loaded exam profile: " + profile.DisplayName, LogKind.Success);
    }

    /// <summary>
    /// Stage and exam names come from _settings rather than the text boxes, so callers must run
    /// SaveSettingsFromUi first, as SaveExamButton_Click does. A check box that is unchecked or
    /// indeterminate becomes false.
    /// </summary>
    private ExamProfile CaptureExamProfile()
    {
        return new ExamProfile
        {
            StageName = _settings.StageName,
            ExamName = _settings.ExamName,
            BubblesFolder = BubblesFolderCard.Path,
            QuestionsPdf = QuestionsPdfCard.Path,
            BlankBubblePdf = BlankBubblePdfCard.Path,
            OutputFolder = OutputFolderCard.Path,
            SelectedHallNames = GetSelectedHallNames(),
            HallSelectionConfigured = HallsMatrixPanel.Children.OfType<CheckBox>().Any(),
            ModelsCount = SettingsCardCtrl.ModelsCount,
            PagesPerModel = SettingsCardCtrl.PagesPerStudent,
            BackupCopies = SettingsCardCtrl.BackupCopies,
            EmptyBubbleCopies = SettingsCardCtrl.EmptyBubbleCopies,
            BlankAfterQuestions = SettingsCardCtrl.BlankAfterQuestions,
            UseModelDetection = SettingsCardCtrl.UseModelDetection,
            CreatePrintFiles = PrintCreateFilesCheck.IsChecked == true,
            KeepMergedPdf = PrintKeepMergedCheck.IsChecked == true,
            AutoPrint = PrintAutoCheck.IsChecked == true,
            ConfirmAfterHall = PrintConfirmCheck.IsChecked == true,
            PrinterNames = PrintingCardCtrl.SelectedPrinterNames.ToList(),
            StaplePackets = PrintStapleCheck.IsChecked == true
        };
    }

    private void ApplyExamProfile(ExamProfile profile)
    {
        // Every control assignment below can raise a change handler; this flag makes those
        // handlers skip saving. The finally block clears the flag even if an assignment throws.
        _loadingSettings = true;
        try
        {
            StageTextBox.Text = profile.StageName;
            ExamNameTextBox.Text = profile.ExamName;
            BubblesFolderCard.Path = profile.BubblesFolder;
            QuestionsPdfCard.Path = profile.QuestionsPdf;
            // A blank sheet stored for the profile's stage takes precedence; the profile's own
            // path is used only when no such entry exists.
            BlankBubblePdfCard.Path = ResolveStageBlankBubblePath(profile.StageName, profile.BlankBubblePdf);
            OutputFolderCard.Path = profile.OutputFolder;
            // The hall names go into _settings only, not onto checkboxes, so the caller must run
            // RefreshHallsList afterwards. ToList gives _settings its own list instead of the
            // profile's.
            _settings.SelectedHallNames = profile.SelectedHallNames.ToList();
            _settings.HallSelectionConfigured = profile.HallSelectionConfigured;
            SettingsCardCtrl.ModelsCount = profile.ModelsCount;
            SettingsCardCtrl.PagesPerStudent = profile.PagesPerModel;
            SettingsCardCtrl.BackupCopies = profile.BackupCopies;
            SettingsCardCtrl.EmptyBubbleCopies = profile.EmptyBubbleCopies;
            SettingsCardCtrl.BlankAfterQuestions = profile.BlankAfterQuestions;
            SettingsCardCtrl.UseModelDetection = profile.UseModelDetection;
            PrintCreateFilesCheck.IsChecked = profile.CreatePrintFiles;
            PrintAutoCheck.IsChecked = profile.AutoPrint;
            PrintKeepMergedCheck.IsChecked = profile.KeepMergedPdf;
            PrintStapleCheck.IsChecked = profile.StaplePackets;
            PrintConfirmCheck.IsChecked = profile.ConfirmAfterHall;
            PrintingCardCtrl.SetSelectedPrinterNames(profile.PrinterNames);
        }
        finally
        {
            _loadingSettings = false;
        }
    }


    private void RefreshSavedExamList(string? selectedDisplayName = null)
    {
        // The current selection is kept by display name before the list is reloaded, so the same
        // entry is picked again by name rather than by position.
        var currentSelection = selectedDisplayName
            ?? (SavedExamComboBox.SelectedIndex >= 0 && SavedExamComboBox.SelectedIndex < _settings.SavedExams.Count
                ? _settings.SavedExams[SavedExamComboBox.SelectedIndex].DisplayName
                : null);
        _viewModel.Profiles.RefreshExternalProfiles();
        var names = _settings.SavedExams.Select(p => p.DisplayName).ToList();
        SavedExamComboBox.ItemsSource = names;
        if (!string.IsNullOrWhiteSpace(currentSelection))
        {
            // FindIndex returns -1 when the name no longer exists, which clears the selection.
            // Matching ignores case, so the first of several names differing only in case wins.
            SavedExamComboBox.SelectedIndex = names.FindIndex(n => string.Equals(n, currentSelection, StringComparison.OrdinalIgnoreCase));
        }
    }

    private void SavedExamComboBox_DropDownOpened(object? sender, EventArgs e)
    {
        // The list is rebuilt every time the drop-down opens, so it includes whatever
        // RefreshExternalProfiles finds at that moment.
        RefreshSavedExamList();
    }

    private string ResolveStageBlankBubblePath(string stageName, string fallback)
    {
        // The stage is trimmed before the lookup, so "  Final " finds the entry for "Final". A
        // stored path that is blank falls through to the fallback.
        if (!string.IsNullOrWhiteSpace(stageName) && _settings.BlankBubblePdfByStage.TryGetValue(stageName.Trim(), out var path) && !string.IsNullOrWhiteSpace(path))
        {
            return path;
        }
        return fallback;
    }

    private void RefreshHallsList()
    {
        var folder = BubblesFolderCard.Path;
        HallsMatrixPanel.Children.Clear();

        // With no usable folder the grid holds only a message and no checkboxes, and settings are
        // not saved here.
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
        {
            HallsTitleText.Text = "Halls from selected files";
            HallsMatrixPanel.Children.Add(new TextBlock
            {
                Text = "Choose a valid bubbles folder.",
                FontSize = 12,
                Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#94A3B8"))
            });
            RefreshSetupSummary();
            return;
        }

        // Each PDF directly in the folder is one hall, named by its file name without the
        // extension, so "Hall2.pdf" becomes "Hall2". Subfolders are not searched, and the halls
        // are sorted ignoring case.
        var halls = Directory.GetFiles(folder, "*.pdf")
            .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
            .Select(Path.GetFileNameWithoutExtension)
            .ToList();

        HallsTitleText.Text = $"Halls from selected files ({halls.Count})";

        if (halls.Count == 0)
        {
            HallsMatrixPanel.Children.Add(new TextBlock
            {
                Text = "No PDF files found.",
                FontSize = 12,
                Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#94A3B8"))
            });
            RefreshSetupSummary();
            return;
        }

        // When no selection has been configured yet, every hall starts checked. Otherwise only the
        // stored names are checked, matched ignoring case.
        var selected = _settings.HallSelectionConfigured
            ? new HashSet<string>(_settings.SelectedHallNames, StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(halls, StringComparer.OrdinalIgnoreCase);

        // While this flag is set, HallCheckBox_Changed ignores events raised during the rebuild.
        _updatingHalls = true;
        try
        {
            foreach (var hall in halls)
            {
                var checkBox = new CheckBox
                {
                    Content = hall,
                    IsChecked = selected.Contains(hall),
                    Width = 150,
                    Margin = new Avalonia.Thickness(0, 0, 10, 8),
                    FontSize = 12,
                    Tag = hall
                };
                checkBox.IsCheckedChanged += HallCheckBox_Changed;
                HallsMatrixPanel.Children.Add(checkBox);
            }
        }
        finally
        {
            _updatingHalls = false;
        }

        // Reading back from the new checkboxes drops stored names that have no file. For example,
        // stored {A, Z} with files A and B becomes {A}, and the title shows "1/2 selected".
        _settings.SelectedHallNames = GetSelectedHallNames();
        _settings.HallSelectionConfigured = true;
        HallsTitleText.Text = $"Halls from selected files ({_settings.SelectedHallNames.Count}/{halls.Count} selected)";
        _settings.Save();
        RefreshSetupSummary();
    }

    private void HallCheckBox_Changed(object? sender, RoutedEventArgs e)
    {
        // Events are ignored during a grid rebuild or while a profile is being applied. Otherwise
        // the full set of checked names is saved and the count in the title is updated.
        if (_updatingHalls || _loadingSettings)
        {
            return;
        }

        _settings.SelectedHallNames = GetSelectedHallNames();
        _settings.HallSelectionConfigured = true;
        _settings.Save();
        var total = HallsMatrixPanel.Children.OfType<CheckBox>().Count();
        HallsTitleText.Text = $"Halls from selected files ({_settings.SelectedHallNames.Count}/{total} selected)";
        RefreshSetupSummary();
    }

    private List<string> GetSelectedHallNames()
    {
        // The Tag, which holds the raw hall name, is preferred over Content. Blank names are
        // dropped and duplicates are removed ignoring case, while panel order is kept.
        return HallsMatrixPanel.Children
            .OfType<CheckBox>()
            .Where(c => c.IsChecked == true)
            .Select(c => c.Tag as string ?? c.Content?.ToString() ?? string.Empty)
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private void RefreshQuestionPagesInfo()
    {
        // Each failure state below shows a message, shows the model page ranges as "Pages --", and
        // refreshes the summary without a page count.
        var path = QuestionsPdfCard.Path;
        if (string.IsNullOrWhiteSpace(path))
        {
            QuestionPagesInfoCard.IsVisible = true;
            QuestionPagesInfoText.Text = "Choose a question PDF to detect page ranges.";
            UpdateModelCards(SettingsCardCtrl.ModelsCount, SettingsCardCtrl.PagesPerStudent, hasPdf: false);
            RefreshSetupSummary();
            return;
        }

        if (!File.Exists(path))
        {
            QuestionPagesInfoCard.IsVisible = true;
            QuestionPagesInfoText.Text = "Questions PDF not found.";
            UpdateModelCards(SettingsCardCtrl.ModelsCount, SettingsCardCtrl.PagesPerStudent, hasPdf: false);
            RefreshSetupSummary();
            return;
        }

        try
        {
            // The PDF is opened in import mode only to read its page count, and the using
            // statement disposes it at the end of the try block.
            using var doc = PdfSharp.Pdf.IO.PdfReader.Open(path, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
            var totalPages = doc.PageCount;
            var modelsCount = SettingsCardCtrl.ModelsCount;
            var pagesPer = SettingsCardCtrl.PagesPerStudent;
            // For example, 4 models with 3 pages each require 12 pages. A 10-page PDF shows
            // "Missing 2 page(s)", while any PDF of 12 or more pages shows "Ready".
            var required = modelsCount * pagesPer;
            var validation = totalPages >= required ? "Ready" : $"Missing {required - totalPages} page(s)";

            QuestionPagesInfoCard.IsVisible = true;
            QuestionPagesInfoText.Text = $"Question PDF: {totalPages} pages · Required: {required} · {validation}";

            UpdateModelCards(modelsCount, pagesPer, hasPdf: true);
            // The known page count is handed on so the summary does not reopen the PDF.
            RefreshSetupSummary(totalPages);
        }
        catch (Exception ex)
        {
            QuestionPagesInfoCard.IsVisible = true;
            QuestionPagesInfoText.Text = "Could not read questions PDF: " + ex.Message;
            UpdateModelCards(SettingsCardCtrl.ModelsCount, SettingsCardCtrl.PagesPerStudent, hasPdf: false);
            RefreshSetupSummary();
        }
    }

    private void UpdateModelCards(int modelsCount, int pagesPerModel, bool hasPdf)
    {
        // There are always four cards, A to D. Models beyond the fourth have no card, and cards
        // beyond modelsCount are dimmed to 0.4 opacity.
        var cards = new[] { ModelACard, ModelBCard, ModelCCard, ModelDCard };
        var texts = new[] { ModelAPagesText, ModelBPagesText, ModelCPagesText, ModelDPagesText };

        for (var i = 0; i < cards.Length; i++)
        {
            cards[i].Opacity = i < modelsCount ? 1.0 : 0.4;
            // Card i covers pages i·p+1 to i·p+p. With 3 pages per model, card C (i = 2) shows
            // "Pages 7–9".
            var start = i * pagesPerModel + 1;
            var end = start + pagesPerModel - 1;
            texts[i].Text = hasPdf && i < modelsCount
                ? $"Pages {start}–{end}"
                : "Pages --";
        }
    }

    private void RefreshSetupSummary(int? knownQuestionPages = null)
    {
        // May run while the window is still being constructed.
        if (SummaryModelsText is null)
        {
            return;
        }

        var modelsCount = SettingsCardCtrl.ModelsCount;
        var pagesPerModel = SettingsCardCtrl.PagesPerStudent;
        var selectedHalls = GetSelectedHallNames();
        var hallUniverseConfigured = HallsMatrixPanel.Children.OfType<CheckBox>().Any();
        // The student count is the sum of page counts across the counted hall PDFs, one page per
        // student as counted here.
        var studentCount = 0;

        var folder = BubblesFolderCard.Path;
        if (Directory.Exists(folder))
        {
            var selectedLookup = new HashSet<string>(selectedHalls, StringComparer.OrdinalIgnoreCase);
            var files = Directory.GetFiles(folder, "*.pdf");
            foreach (var file in files)
            {
                // When the grid has no checkboxes, every PDF in the folder is counted; otherwise
                // only the checked halls are counted.
                if (hallUniverseConfigured && !selectedLookup.Contains(Path.GetFileNameWithoutExtension(file)))
                {
                    continue;
                }
                // A file that cannot be opened silently adds nothing to the count.
                try
                {
                    using var doc = PdfSharp.Pdf.IO.PdfReader.Open(file, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
                    studentCount += doc.PageCount;
                }
                catch
                {
                }
            }
        }

        var questionPages = knownQuestionPages ?? 0;
        // A known count of zero is treated the same as an unknown one, and the PDF is read again.
        if (questionPages == 0 && File.Exists(QuestionsPdfCard.Path))
        {
            try
            {
                using var qdoc = PdfSharp.Pdf.IO.PdfReader.Open(QuestionsPdfCard.Path, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
                questionPages = qdoc.PageCount;
            }
            catch
            {
                questionPages = 0;
            }
        }

        SummaryModelsText.Text = modelsCount.ToString();
        SummaryStudentsText.Text = studentCount > 0 ? studentCount.ToString() : "--";
        SummaryHallsText.Text = selectedHalls.Count > 0 ? selectedHalls.Count.ToString() : "--";
        // Without a readable question PDF, the page figure falls back to models times pages per
        // model; for example, 4 × 3 shows 12.
        SummaryPagesText.Text = questionPages > 0 ? questionPages.ToString() : (modelsCount * pagesPerModel).ToString();
        // The output figure shown equals the number of selected halls.
        SummaryOutputText.Text = selectedHalls.Count > 0 ? selectedHalls.Count.ToString() : "--";
        // The totals, including a student count of zero, are passed to RefreshPrintingCenter.
        RefreshPrintingCenter(studentCount, questionPages);
    }
}
