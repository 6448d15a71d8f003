/*
 * The tools of the main window's Tools page, driven through their buttons and the mouse as a user
 * would, with files opened through the entry points the window and the scanner use (file pickers
 * do not open headless): stamper, sorter, alignment, model checker and scanner page.
 */
using System.Reflection;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using PdfGeneratorAvalonia.Controls;
using PdfGeneratorAvalonia.Services;
using Xunit;

namespace PdfGeneratorAvalonia.Tests;

/// <summary>
/// Each test opens the main window headless, shows one tool of the Tools page and drives it through
/// its buttons and simulated mouse input. It then checks the files the tool writes or the text it
/// shows.
/// </summary>
public class ToolsTests
{
    /// <summary>
    /// Each test instance gets a fresh folder for the PDFs it writes.
    /// </summary>
    private readonly string _root = TestSetup.NewFolder("tools");

    // The settings folder, which also holds the alignment profile, exists before a test writes there.
    public ToolsTests() => Directory.CreateDirectory(Path.GetDirectoryName(AlignmentProfileStore.ProfilePath)!);

    private static MainWindow Open(bool keepSettings = false) => TestSetup.OpenMainWindow(keepSettings);

    /// <summary>
    /// This is the Tools view's page control, which exposes each tool as a property.
    /// </summary>
    private static ToolsPage Tools(Window window) => window.FindControl<ToolsPage>("ToolsPage")!;

    private static T Get<T>(Control scope, string name) where T : Control => TestSetup.Get<T>(scope, name);

    /// <summary>
    /// Shows the Tools view and picks a tool by its title tab.
    /// </summary>
    private static void ShowTool(Window window, string tab)
    {
        // Index 2 of the navigation list is the Tools view.
        Get<ListBox>(window, "NavList").SelectedIndex = 2;
        Click(Get<Button>(window, tab));
        Settle(window);
    }

    /// <summary>
    /// Queued UI jobs run first and a layout pass follows them, so controls have their final
    /// positions and sizes before a point is translated or a value is read.
    /// </summary>
    private static void Settle(Window window)
    {
        Dispatcher.UIThread.RunJobs();
        window.UpdateLayout();
    }

    /// <summary>
    /// A button by its text, its tooltip or the text inside it.
    /// </summary>
    private static Button Labelled(Control scope, string label) => scope.GetLogicalDescendants().OfType<Button>().First(b =>
        b.Content as string == label || ToolTip.GetTip(b) as string == label ||
        b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == label));

    private static void Click(Button button) => TestSetup.Click(button);

    /// <summary>
    /// Presses and releases the left button at a point of a control, or drags to a second point.
    /// </summary>
    private static void Mouse(Window window, Control control, Point from, Point? to = null)
    {
        Settle(window);
        // Points are given in the control's own coordinates and turned into window coordinates,
        // because the headless input is raised on the window.
        var start = control.TranslatePoint(from, window)!.Value;
        var end = control.TranslatePoint(to ?? from, window)!.Value;
        window.MouseDown(start, MouseButton.Left);
        // The move is sent with the left button held, so a second point makes a drag, and without
        // one the press and release make a plain click.
        window.MouseMove(end, RawInputModifiers.LeftMouseButton);
        window.MouseUp(end, MouseButton.Left);
        Settle(window);
    }

    /// <summary>
    /// The page rendered at 144 dpi (2 pixels a point), read at a point from its top-left corner.
    /// </summary>
    private static System.Drawing.Color Pixel(string pdf, double x, double y)
    {
        // The first page is rendered at 144 dpi, twice PDF's 72 points per inch. So point (150,
        // 200) is read at pixel (300, 400).
        using var document = PdfiumViewer.PdfDocument.Load(pdf);
        var size = document.PageSizes[0];
        using var bitmap = (System.Drawing.Bitmap)document.Render(0, (int)(size.Width * 2), (int)(size.Height * 2), 144, 144, false);
        return bitmap.GetPixel((int)(x * 2), (int)(y * 2));
    }

    /// <summary>
    /// A pixel counts as dark when its three channels add up to less than 200, out of a possible
    /// 765.
    /// </summary>
    private static bool IsDark(System.Drawing.Color c) => c.R + c.G + c.B < 200;

    /// <summary>
    /// A point of a page shown at 150 dpi, given in points from its top-left corner.
    /// </summary>
    private static Point At150(double x, double y) => new(x * 150 / 72, y * 150 / 72);

    /// <summary>
    /// This is a text file with a .pdf name, used wherever a tool has to fail to open a PDF.
    /// </summary>
    private string Broken()
    {
        var path = Path.Combine(_root, "broken.pdf");
        File.WriteAllText(path, "not a pdf");
        return path;
    }

    /// <summary>
    /// LoadPdfAsync is not public, so it is found and invoked through reflection. The Task it
    /// returns is handed back so the test can await it.
    /// </summary>
    private static Task LoadAlignmentPdf(CalibrationPage page, string pdf) => (Task)typeof(CalibrationPage)
        .GetMethod("LoadPdfAsync", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(page, [pdf])!;

    /// <summary>
    /// The badge texts of models A, B, C, D and H, joined with spaces in that order.
    /// </summary>
    private static string Counts(C12ReaderPage checker) =>
        string.Join(" ", "ABCDH".Select(m => Get<TextBlock>(checker, m + "CountBadge").Text));

    [AvaloniaFact]
    public void Stamper_stamps_where_clicked_and_saves_a_stamped_copy()
    {
        var window = Open();
        ShowTool(window, "TitleBtnStamper");
        var stamper = Tools(window).Stamper;
        // 300 × 400 points with a black bar from y 10 to 30.
        var sheet = Pdfs.Write(Path.Combine(_root, "sheet.pdf"), 300);
        stamper.LoadDocument(sheet);
        var canvas = Get<Canvas>(stamper, "StampCanvas");

        // At150 turns points into the pixels of a page shown at 150 dpi, 150/72 pixels per point,
        // so the centre (150, 200) becomes about (312.5, 416.7). This first click places a mark
        // before any stamp button is pressed.
        Mouse(window, canvas, At150(150, 200));
        // The B stamp is then chosen and placed over the black bar.
        Click(Get<Button>(stamper, "StampBButton"));
        Mouse(window, canvas, At150(50, 20));
        Click(Labelled(stamper, "Save"));

        var stamped = Path.Combine(_root, "sheet_stamped.pdf");
        // The centre mark is dark at its own point but does not reach 10 points below it.
        Assert.True(IsDark(Pixel(stamped, 150, 200)));
        Assert.False(IsDark(Pixel(stamped, 150, 210)));
        // A lettered mark covers what is under it with a white disc around its letter.
        Assert.False(IsDark(Pixel(stamped, 45, 20)));
        // The stamped copy is written next to the sheet with a _stamped suffix, and the original
        // stays unmarked.
        Assert.False(IsDark(Pixel(sheet, 150, 200)));
    }

    [AvaloniaFact]
    public void Stamper_keeps_nothing_of_the_last_pdf_after_one_that_fails_to_open()
    {
        var window = Open();
        ShowTool(window, "TitleBtnStamper");
        var stamper = Tools(window).Stamper;
        stamper.LoadDocument(Pdfs.Write(Path.Combine(_root, "sheet.pdf"), 300, 310));
        // The broken file replaces the two-page sheet, and none of the buttons below may still act
        // on the old document.
        stamper.LoadDocument(Broken());

        Click(Labelled(stamper, "Next page"));
        Click(Labelled(stamper, "Zoom in"));
        Click(Labelled(stamper, "Save"));
        // Save finds no document and says so in the footer.
        Assert.Equal("Open a PDF first.", Get<TextBlock>(stamper, "FooterStatusLabel").Text);
    }

    [AvaloniaFact]
    public async Task Sorter_moves_and_removes_pages_with_undo_and_saves_them_in_the_chosen_order()
    {
        var window = Open();
        ShowTool(window, "TitleBtnSorter");
        var sorter = Tools(window).Sorter;
        var source = Get<WrapPanel>(sorter, "SourceWrapPanel");
        var sorted = Get<WrapPanel>(sorter, "SortedWrapPanel");
        sorter.LoadPdfFromExternal(Pdfs.Write(Path.Combine(_root, "scan.pdf"), 200, 210, 220));
        // Thumbnails load in the background, so the test waits for all three source pages.
        TestSetup.WaitFor(() => source.Children.Count == 3);

        // Page 3, then page 1, then page 2 taken out again.
        Mouse(window, source.Children[2], new Point(20, 20));
        Click(Labelled(sorter, "›"));
        Mouse(window, source.Children[0], new Point(20, 20));
        Click(Labelled(sorter, "›"));
        Mouse(window, source.Children[0], new Point(20, 20));
        Click(Labelled(sorter, "›"));
        Mouse(window, sorted.Children[2], new Point(20, 20));
        Click(Labelled(sorter, "‹"));
        // Trace: 220 moves first, leaving 200 and 210 as source. Then 200 moves, then 210, giving
        // 220, 200, 210. Sending 210 back leaves 220, 200. Undo puts 210 back on the sorted side
        // and redo takes it out again, so the badge reads 2.
        Click(Labelled(sorter, "↶"));
        Click(Labelled(sorter, "↷"));
        Assert.Equal("2", Get<TextBlock>(sorter, "SortedCountBadge").Text);
        Click(Labelled(sorter, "Save"));

        var output = Path.Combine(_root, "scan_sorted.pdf");
        // Saving runs in the background and ends with the output name in the status line. The file
        // takes the source's name with a _sorted suffix.
        TestSetup.WaitFor(() => Get<TextBlock>(sorter, "StatusSelectedText").Text!.Contains("scan_sorted.pdf"));
        Assert.Equal([220, 200], Pdfs.PageWidths(output));
    }

    [AvaloniaFact]
    public void Sorter_shows_no_released_thumbnail_after_a_pdf_that_fails_to_open_or_when_attached_again()
    {
        var window = Open();
        ShowTool(window, "TitleBtnSorter");
        var sorter = Tools(window).Sorter;
        var source = Get<WrapPanel>(sorter, "SourceWrapPanel");
        var scan = Pdfs.Write(Path.Combine(_root, "scan.pdf"), 200, 210, 220);
        sorter.LoadPdfFromExternal(scan);
        TestSetup.WaitFor(() => source.Children.Count == 3);
        // A failed load empties the source panel, and the status line starts with the sorter's
        // error text.
        sorter.LoadPdfFromExternal(Broken());
        TestSetup.WaitFor(() => Get<TextBlock>(sorter, "StatusSelectedText").Text!.StartsWith("خطأ"));
        Assert.Empty(source.Children);

        sorter.LoadPdfFromExternal(scan);
        TestSetup.WaitFor(() => source.Children.Count == 3);
        // Taking the sorter out of its panel and adding it back detaches it from the tree and
        // attaches it again.
        var host = (Panel)sorter.Parent!;
        host.Children.Remove(sorter);
        host.Children.Add(sorter);
        // A released bitmap has no size to give.
        TestSetup.WaitFor(() => source.GetLogicalDescendants().OfType<Image>().Count(i => i.Source!.Size.Width > 0) == 3);
    }

    [AvaloniaFact]
    public async Task Alignment_boxes_and_model_circles_drawn_are_saved_and_read_back()
    {
        // With no profile file left, the shapes drawn here are the only ones saved.
        File.Delete(AlignmentProfileStore.ProfilePath);
        var window = Open();
        ShowTool(window, "TitleBtnAlignment");
        var page = Tools(window).Calibration;
        await LoadAlignmentPdf(page, Pdfs.Write(Path.Combine(_root, "sheet.pdf"), 300));
        var overlay = Get<Canvas>(page, "OverlayCanvas");

        // Dragging from (20, 30) to (60, 50) in page points draws a box 40 wide and 20 high.
        Mouse(window, overlay, At150(20, 30), At150(60, 50));
        Click(Get<Button>(page, "ModelAButton"));
        // With model A chosen, dragging across a 16-point square from (100, 100) draws A's circle:
        // centre (108, 108), radius 8.
        Mouse(window, overlay, At150(100, 100), At150(116, 116));

        // The profile is read straight after drawing, with no save clicked.
        using var profile = JsonDocument.Parse(File.ReadAllText(AlignmentProfileStore.ProfilePath));
        var box = profile.RootElement.GetProperty("alignmentBoxes")[0];
        Assert.Equal([20, 30, 40, 20], new[] { "x", "y", "width", "height" }.Select(p => Math.Round(box.GetProperty(p).GetDouble())));
        var circle = profile.RootElement.GetProperty("modelCircles").GetProperty("A");
        Assert.Equal([108, 108, 8], new[] { "centerX", "centerY", "radius" }.Select(p => Math.Round(circle.GetProperty(p).GetDouble())));

        // A new window reads the profile back. The circle is listed by its square's top-left
        // corner, (100, 100), and its radius.
        var again = Tools(Open()).Calibration;
        var texts = again.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        Assert.Contains("(20, 30)  40×20", texts);
        Assert.Contains("(100, 100)  r≈8", texts);
    }

    [AvaloniaFact]
    public async Task Checker_counts_the_models_of_a_folder_and_opens_an_unresolved_page_in_the_stamper()
    {
        // The shared test profile lets the checker detect models from the filled circles.
        File.WriteAllText(AlignmentProfileStore.ProfilePath, Pdfs.AlignmentJson());
        var folder = TestSetup.NewFolder("checker");
        // Sheets marked A, C, D and A give 2 under A and 1 each under C and D.
        Pdfs.WriteSheets(Path.Combine(folder, "hall.pdf"), 'A', 'C', 'D', 'A');
        // No alignment marks: model H.
        var blank = Pdfs.Write(Path.Combine(folder, "blank.pdf"), 595);
        var window = Open();
        ShowTool(window, "TitleBtnChecker");
        var checker = Tools(window).C12Reader;

        await checker.LoadFolderFromExternalAsync(folder);

        // The counts are in the order A B C D H, and the blank page adds the 1 under H.
        Assert.Equal("2 0 1 1 1", Counts(checker));
        var unresolved = Get<StackPanel>(checker, "UnresolvedPanel");
        // Only the blank page is unresolved, so it is the only row.
        var row = Assert.IsType<Border>(Assert.Single(unresolved.Children));
        // Clicking the row opens that page in the stamper.
        Mouse(window, row, new Point(10, 10));
        Assert.True(Tools(window).Stamper.IsVisible);
        // After the hand-over the checker lists no pages.
        Assert.Equal("Total Pages: 0", Get<TextBlock>(checker, "TotalPagesStatusText").Text);
        Assert.Empty(Get<StackPanel>(checker, "PageListPanel").Children);

        // Opened from the checker, the stamper saves over the original.
        Mouse(window, Get<Canvas>(Tools(window).Stamper, "StampCanvas"), At150(300, 200));
        Click(Labelled(Tools(window).Stamper, "Save"));
        // The save lands in blank.pdf itself, so the original file is polled until its pixel turns
        // dark.
        TestSetup.WaitFor(() => IsDark(Pixel(blank, 300, 200)));
    }

    [AvaloniaFact]
    public async Task Alignment_page_lists_no_page_of_the_last_pdf_after_one_that_fails_to_open()
    {
        var window = Open();
        ShowTool(window, "TitleBtnAlignment");
        var page = Tools(window).Calibration;
        var rows = Get<StackPanel>(page, "PageListPanel");
        await LoadAlignmentPdf(page, Pdfs.Write(Path.Combine(_root, "sheet.pdf"), 300, 310));
        // There is one row for each page of the two-page sheet.
        Assert.Equal(2, rows.Children.Count);

        await LoadAlignmentPdf(page, Broken());
        Assert.Empty(rows.Children);
        // Filtering must not bring back rows from the previous PDF.
        Get<TextBox>(page, "PageSearchBox").Text = "Page";
        Assert.Empty(rows.Children);
    }

    [AvaloniaFact]
    public async Task Checker_leaves_out_a_pdf_it_cannot_open_and_lists_the_pages_of_the_others()
    {
        var folder = TestSetup.NewFolder("broken");
        // a.pdf cannot be opened, so only the two pages of b.pdf are counted.
        File.WriteAllText(Path.Combine(folder, "a.pdf"), "not a pdf");
        Pdfs.Write(Path.Combine(folder, "b.pdf"), 300, 301);
        var checker = Tools(Open()).C12Reader;

        await checker.LoadFolderFromExternalAsync(folder);

        Assert.Equal("Total Pages: 2", Get<TextBlock>(checker, "TotalPagesStatusText").Text);
        Assert.Equal(2, Get<StackPanel>(checker, "PageListPanel").Children.Count);
    }

    [AvaloniaFact]
    public async Task Opening_a_folder_stops_the_analysis_of_the_last_one()
    {
        var first = TestSetup.NewFolder("first");
        Pdfs.Write(Path.Combine(first, "hall.pdf"), 300, 301, 302, 303, 304, 305);
        var second = TestSetup.NewFolder("second");
        Pdfs.Write(Path.Combine(second, "hall.pdf"), 300);
        var checker = Tools(Open()).C12Reader;
        var status = Get<TextBlock>(checker, "AnalysisStatusText");

        // This load is not awaited, so the second folder can be opened while the first is still
        // being analysed.
        var loading = checker.LoadFolderFromExternalAsync(first);
        // Between two pages of the first folder, the next one being analysed.
        TestSetup.WaitFor(() => status.Text!.StartsWith("Analyzed "));
        await checker.LoadFolderFromExternalAsync(second);
        // The first load's task still completes after the second folder has taken over.
        await loading;

        // Only the second folder's single page is counted, none of the first folder's six.
        Assert.Equal(1, Counts(checker).Split(' ').Sum(int.Parse));
        Assert.Equal("Analysis completed", status.Text);
    }

    [AvaloniaFact]
    public async Task Without_detection_the_checker_cycles_through_the_models_count_as_generation_does()
    {
        var window = Open();
        var settings = Get<SettingsCard>(window, "SettingsCardCtrl");
        // With detection off and 2 models, pages 1 to 4 take A, B, A, B in turn, giving 2 2 0 0 0.
        settings.ModelsCount = 2;
        settings.UseModelDetection = false;
        var folder = TestSetup.NewFolder("sequential");
        Pdfs.Write(Path.Combine(folder, "hall.pdf"), 300, 301, 302, 303);
        var checker = Tools(window).C12Reader;

        await checker.LoadFolderFromExternalAsync(folder);

        Assert.Equal("2 2 0 0 0", Counts(checker));
        Click(Get<Button>(checker, "NextPageButton"));
        // The next-page button moves from page 1 to page 2 of 4.
        Assert.Equal("2 / 4", Get<TextBlock>(checker, "InfoPageNumber").Text);
    }

    [AvaloniaFact]
    public void A_scan_job_is_saved_with_the_settings_and_deleted_and_without_a_scanner_a_scan_says_so()
    {
        var window = Open();
        ShowTool(window, "TitleBtnScanner");
        var scanner = Tools(window).Scanner;
        Assert.True(scanner.IsVisible);
        // Headless, no scanner device is listed.
        Assert.Equal(0, Get<ComboBox>(scanner, "DeviceComboBox").ItemCount);

        Click(Labelled(scanner, "+ Add Job"));
        Get<TextBox>(scanner, "JobNameBox").Text = "Hall scans";
        // Index 2 of the action list is saved as PdfSorter.
        Get<ComboBox>(scanner, "JobActionComboBox").SelectedIndex = 2;
        Click(Labelled(scanner, "Save"));
        // The job is stored in the app settings as soon as it is saved.
        var job = Assert.Single(AppSettings.Load().ScanJobs);
        Assert.Equal(("Hall scans", ScanJobAction.PdfSorter), (job.Name, job.Action));

        Click(Labelled(scanner, "▶ Run"));
        // With no device chosen, running the job stops with this message.
        Assert.Equal("No scanner configured. Select a device first.", Get<TextBlock>(scanner, "HwStatusText").Text);

        // A window opened on the saved settings lists the job again, and Delete removes it from
        // the settings.
        var reopened = Tools(Open(keepSettings: true)).Scanner;
        Assert.Contains(reopened.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == "Hall scans");
        Click(Labelled(reopened, "Delete"));
        Assert.Empty(AppSettings.Load().ScanJobs);
    }

    [AvaloniaFact]
    public async Task A_completed_scan_job_opens_its_pdf_in_the_tool_its_action_names()
    {
        var window = Open();
        var tools = Tools(window);
        var scan = Pdfs.Write(Path.Combine(TestSetup.NewFolder("scans"), "scan_1.pdf"), 300, 310);
        // No scanner is here, so the page's event is raised as a finished job raises it.
        var completed = (Action<ScanJobAction, string>)typeof(ScannerPage)
            .GetField(nameof(ScannerPage.ScanJobCompleted), BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(tools.Scanner)!;

        // ScanJobCompleted is a field-like event, so its delegate sits in a private field of the
        // same name. Invoking that delegate with each action in turn shows the tool the action
        // names and loads the two-page scan into it.
        completed(ScanJobAction.PdfSorter, scan);
        Assert.True(tools.Sorter.IsVisible);
        TestSetup.WaitFor(() => Get<TextBlock>(tools.Sorter, "SourceCountBadge").Text == "2");

        completed(ScanJobAction.BubbleStamper, scan);
        Assert.True(tools.Stamper.IsVisible);
        // The stamper opens the scan at the first of its two pages.
        Assert.Equal("Page 1 / 2", Get<TextBlock>(tools.Stamper, "FooterPageLabel").Text);

        completed(ScanJobAction.C12Reader, scan);
        Assert.True(tools.C12Reader.IsVisible);
        // The checker counts the scan's two pages in the background.
        TestSetup.WaitFor(() => Get<TextBlock>(tools.C12Reader, "TotalPagesStatusText").Text == "Total Pages: 2");
    }
}
