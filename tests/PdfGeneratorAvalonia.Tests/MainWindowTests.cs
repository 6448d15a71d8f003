/*
 * The main window's jobs, driven through its controls as a user would: input paths, generation,
 * exam profiles (local and published by StudentExamStudio), the page-order preview and the log.
 */
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using PdfGeneratorAvalonia.Controls;
using PdfGeneratorAvalonia.Services;
using StudentExamStudio.Services;
using Xunit;

namespace PdfGeneratorAvalonia.Tests;

/// <summary>
/// Each test opens the main window headless and drives it only through named controls. xUnit builds
/// a new instance for each test, so _root is a fresh folder every time.
/// </summary>
public class MainWindowTests
{
    private readonly string _root = TestSetup.NewFolder("window");

    /// <summary>
    /// keepSettings: true is passed where a test checks what an earlier window saved.
    /// </summary>
    private static MainWindow Open(bool keepSettings = false) => TestSetup.OpenMainWindow(keepSettings);

    private static T Get<T>(Window window, string name) where T : Control => TestSetup.Get<T>(window, name);

    private static void Click(Window window, string name) => TestSetup.Click(Get<Button>(window, name));

    /// <summary>
    /// The log block holds its lines as Run inlines, so the log text is those runs joined together.
    /// </summary>
    private static string Log(Window window) =>
        string.Concat(Get<SelectableTextBlock>(window, "LogTextBlock").Inlines!.OfType<Run>().Select(r => r.Text));

    /// <summary>
    /// Types the four paths of a job: two halls (2 and 1 students), 2 models of 2 pages.
    /// </summary>
    private void FillInputs(Window window, string output)
    {
        // There are two halls: HallA with two sheets and HallB with one, so three students in all.
        var bubbles = Directory.CreateDirectory(Path.Combine(_root, "bubbles")).FullName;
        Pdfs.Write(Path.Combine(bubbles, "HallA.pdf"), 300, 301);
        Pdfs.Write(Path.Combine(bubbles, "HallB.pdf"), 310);
        var settings = Get<SettingsCard>(window, "SettingsCardCtrl");
        settings.ModelsCount = 2;
        // Detection is off, so students take models in turn and no alignment profile is needed.
        settings.UseModelDetection = false;
        Get<InputCard>(window, "BubblesFolderCard").Path = bubbles;
        Get<InputCard>(window, "QuestionsPdfCard").Path = Pdfs.Write(Path.Combine(_root, "questions.pdf"), 400, 401, 410, 411);
        Get<InputCard>(window, "OutputFolderCard").Path = output;
        // Path changes update the halls and the summaries through dispatched work. Running the
        // queued jobs makes those updates visible before the test reads the controls.
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public void Typed_paths_fill_the_halls_the_question_check_and_the_summary()
    {
        var window = Open();
        FillInputs(window, Path.Combine(_root, "out"));

        Assert.Equal(["HallA", "HallB"], Get<WrapPanel>(window, "HallsMatrixPanel").Children.OfType<CheckBox>().Select(c => c.Content));
        // 2 models of 2 pages each need 4 question pages, and the file has exactly 4.
        Assert.Equal("Question PDF: 4 pages · Required: 4 · Ready", Get<TextBlock>(window, "QuestionPagesInfoText").Text);
        // Model B takes pages 3–4. Model C lies beyond ModelsCount 2, so it shows no range.
        Assert.Equal("Pages 3–4", Get<TextBlock>(window, "ModelBPagesText").Text);
        Assert.Equal("Pages --", Get<TextBlock>(window, "ModelCPagesText").Text);
        // The 3 students are the 2 sheets of HallA plus the 1 sheet of HallB.
        Assert.Equal("3", Get<TextBlock>(window, "SummaryStudentsText").Text);
        Assert.Equal("2", Get<TextBlock>(window, "SummaryHallsText").Text);
    }

    [AvaloniaFact]
    public void Generate_writes_the_merged_pdfs_into_the_output_folder()
    {
        var window = Open();
        var output = Path.Combine(_root, "out");
        FillInputs(window, output);

        Click(window, "SetupGenerateButton");
        // Generation runs off the UI thread, so the test waits for the log's closing line before
        // it looks at the folder.
        TestSetup.WaitFor(() => Log(window).Contains("Done."));

        Assert.Equal(["001_HallA_generated.pdf", "002_HallB_generated.pdf"], Directory.GetFiles(output).Select(Path.GetFileName).Order());
        // The generate button is enabled again once the run has ended.
        Assert.True(Get<Button>(window, "GenerateButton").IsEnabled);
    }

    [AvaloniaFact]
    public void A_missing_output_folder_is_logged_and_nothing_is_written()
    {
        var window = Open();
        // An empty output path has to stop the run before any file is written.
        FillInputs(window, "");

        Click(window, "GenerateButton");
        Dispatcher.UIThread.RunJobs();

        Assert.Contains("Please choose a valid output folder.", Log(window));
        // No generated file may appear anywhere under the test folder.
        Assert.Empty(Directory.GetFiles(_root, "*_generated.pdf", SearchOption.AllDirectories));
        Click(window, "ClearLogsButton");
        Assert.Equal("", Log(window));
    }

    [AvaloniaFact]
    public void A_saved_profile_loads_back_its_fields()
    {
        var window = Open();
        FillInputs(window, Path.Combine(_root, "out"));
        Get<TextBox>(window, "StageTextBox").Text = "Final";
        Get<TextBox>(window, "ExamNameTextBox").Text = "Physics";
        // HallB is unchecked before saving, so the profile has to keep a partial hall selection.
        Get<WrapPanel>(window, "HallsMatrixPanel").Children.OfType<CheckBox>().Last().IsChecked = false;
        Click(window, "SaveExamButton");

        Get<TextBox>(window, "ExamNameTextBox").Text = "Other";
        Get<InputCard>(window, "QuestionsPdfCard").Path = "";
        Get<WrapPanel>(window, "HallsMatrixPanel").Children.OfType<CheckBox>().Last().IsChecked = true;
        var combo = Get<ComboBox>(window, "SavedExamComboBox");
        // Saved profiles are listed as the stage, a hyphen, then the exam name.
        combo.SelectedIndex = combo.Items.Cast<string>().ToList().IndexOf("Final - Physics");
        Click(window, "LoadExamButton");

        Assert.Equal("Physics", Get<TextBox>(window, "ExamNameTextBox").Text);
        Assert.Equal(Path.Combine(_root, "questions.pdf"), Get<InputCard>(window, "QuestionsPdfCard").Path);
        // Loading brings back HallA checked and HallB unchecked, undoing the change made after
        // saving.
        Assert.Equal([true, false], Get<WrapPanel>(window, "HallsMatrixPanel").Children.OfType<CheckBox>().Select(c => c.IsChecked == true));
        Assert.Equal(2, Get<SettingsCard>(window, "SettingsCardCtrl").ModelsCount);
    }

    [AvaloniaFact]
    public void A_reduced_hall_selection_survives_a_restart_and_a_profile_from_another_folder()
    {
        bool[] Checks(Window window) =>
            Get<WrapPanel>(window, "HallsMatrixPanel").Children.OfType<CheckBox>().Select(c => c.IsChecked == true).ToArray();
        var first = Open();
        FillInputs(first, Path.Combine(_root, "out"));
        Get<WrapPanel>(first, "HallsMatrixPanel").Children.OfType<CheckBox>().Last().IsChecked = false;
        Get<TextBox>(first, "StageTextBox").Text = "Final";
        Get<TextBox>(first, "ExamNameTextBox").Text = "Physics";
        Click(first, "SaveExamButton");
        first.Close();

        var second = Open(keepSettings: true);
        Dispatcher.UIThread.RunJobs();
        // The restarted window still shows HallB unchecked.
        Assert.Equal([true, false], Checks(second));

        var other = Directory.CreateDirectory(Path.Combine(_root, "other")).FullName;
        Pdfs.Write(Path.Combine(other, "HallX.pdf"), 330);
        Get<InputCard>(second, "BubblesFolderCard").Path = other;
        Dispatcher.UIThread.RunJobs();
        // A folder holding only HallX shows that one hall, checked.
        Assert.Equal([true], Checks(second));
        var combo = Get<ComboBox>(second, "SavedExamComboBox");
        combo.SelectedIndex = combo.Items.Cast<string>().ToList().IndexOf("Final - Physics");
        Click(second, "LoadExamButton");
        Dispatcher.UIThread.RunJobs();
        // Loading the profile brings back its own folder together with its reduced selection, not
        // the current folder's halls.
        Assert.Equal([true, false], Checks(second));
    }

    [AvaloniaFact]
    public void A_published_exam_package_shows_up_as_a_CMark_profile_and_loads()
    {
        var window = Open();
        // Published exam packages are read from ExchangeWatcherService.ExchangeRoot. This package
        // holds a bubbles folder, a questions PDF of 8 pages (4 models of 2 pages) and a manifest.
        var package = Directory.CreateDirectory(Path.Combine(ExchangeWatcherService.ExchangeRoot, "exam-1")).FullName;
        Pdfs.Write(Path.Combine(Directory.CreateDirectory(Path.Combine(package, "bubbles")).FullName, "Hall 1.pdf"), 300, 301);
        Pdfs.Write(Path.Combine(package, "questions.pdf"), 400, 401, 410, 411, 420, 421, 430, 431);
        var manifest = new ExamExchangeManifest
        {
            ExamId = "exam-1", ExamName = "Chemistry", StageName = "Second", ModelsCount = 4, PagesPerModel = 2,
            UpdatedAtUtc = DateTime.UtcNow, Halls = [new ExamExchangeHall { Id = "h1", Name = "Hall 1", FileName = "Hall 1.pdf", StudentCount = 2 }]
        };
        // The manifest is written with camelCase property names.
        File.WriteAllText(Path.Combine(package, "manifest.json"), System.Text.Json.JsonSerializer.Serialize(manifest,
            new System.Text.Json.JsonSerializerOptions { PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase }));

        var combo = Get<ComboBox>(window, "SavedExamComboBox");
        // The package is picked up in the background, so the test waits until its entry appears
        // with the [CMark] prefix.
        TestSetup.WaitFor(() => combo.Items.Contains("[CMark] Second - Chemistry"));
        combo.SelectedItem = "[CMark] Second - Chemistry";
        Click(window, "LoadExamButton");

        Assert.Equal(Path.Combine(package, "bubbles"), Get<InputCard>(window, "BubblesFolderCard").Path);
        Assert.Equal("Chemistry", Get<TextBox>(window, "ExamNameTextBox").Text);
        Assert.Equal(["Hall 1"], Get<WrapPanel>(window, "HallsMatrixPanel").Children.OfType<CheckBox>().Select(c => c.Content));
        // The count of 2 matches both the manifest's StudentCount and the two pages of Hall 1.pdf.
        Assert.Equal("2", Get<TextBlock>(window, "SummaryStudentsText").Text);
        // The exchange folder lies outside the test folder, so the test removes the package
        // itself.
        Directory.Delete(package, true);
    }

    [AvaloniaFact]
    public void After_a_restart_a_stage_typed_in_other_case_brings_back_its_blank_sheet()
    {
        var first = Open();
        var blank = Pdfs.Write(Path.Combine(_root, "blank.pdf"), 350);
        Get<TextBox>(first, "StageTextBox").Text = "Final";
        // The blank sheet is set while the stage reads Final.
        Get<InputCard>(first, "BlankBubblePdfCard").Path = blank;
        // The queued jobs run before the window closes, so the new path is handled first.
        Dispatcher.UIThread.RunJobs();
        first.Close();

        var second = Open(keepSettings: true);
        Get<InputCard>(second, "BlankBubblePdfCard").Path = "";
        // Typing the stage in lower case still brings back the path set under Final.
        Get<TextBox>(second, "StageTextBox").Text = "final";
        Dispatcher.UIThread.RunJobs();

        Assert.Equal(blank, Get<InputCard>(second, "BlankBubblePdfCard").Path);
    }

    [AvaloniaFact]
    public void The_preview_shows_the_pages_of_the_chosen_model()
    {
        var window = Open();
        Get<SettingsCard>(window, "SettingsCardCtrl").ModelsCount = 3;
        Get<SettingsCard>(window, "SettingsCardCtrl").PagesPerStudent = 3;

        // This selects model C's tab in the page-order preview.
        Click(window, "PrintModelTabC");

        Assert.Equal("Model C", Get<TextBlock>(window, "PreviewModelTitle").Text);
        // With 3 question pages per student, one model's preview counts 6 pages.
        Assert.Equal("6 pages", Get<TextBlock>(window, "PreviewPagesCountText").Text);
        var row = (StackPanel)Get<Canvas>(window, "PreviewDrawingCanvas").Children.Single();
        Assert.Equal(11, row.Children.Count);
        // With ModelsCount 3 only models A to C exist, so model D's tab is disabled.
        Assert.False(Get<Button>(window, "PrintModelTabD").IsEnabled);
    }
}
