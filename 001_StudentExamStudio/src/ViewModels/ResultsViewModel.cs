/*
 * Turns the shared state's exam corrections into results rows and keeps a filtered copy with
 * summary numbers for the screen. OnActivated rebuilds the full list from _main.State and then
 * calls ApplyFilter. The filter setters also call ApplyFilter, which recomputes the visible rows
 * and the totals. Export, print and delete all work on FilteredResults or SelectedResult. A delete
 * writes the state back and then calls OnActivated again.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.Win32;
using StudentExamStudio.Models;

namespace StudentExamStudio.ViewModels;

public sealed class ResultsViewModel : ViewModelBase
{
    /// <summary>
    /// Gives access to the shared State, the Dialogs service and SaveState, which every command
    /// here uses.
    /// </summary>
    private readonly MainViewModel _main;
    /// <summary>
    /// Holds the full, unfiltered list, rebuilt on each activation; the screen binds only to
    /// FilteredResults.
    /// </summary>
    private ObservableCollection<ResultRow> _results = new();
    private ObservableCollection<ResultRow> _filteredResults = new();
    private ObservableCollection<Exam> _exams = new();
    private Exam? _filterExam;
    private string _searchText = string.Empty;
    /// <summary>
    /// "All" turns the status filter off, and it must match the first entry of FilterStatusOptions.
    /// </summary>
    private string _filterStatus = "All";
    private ResultRow? _selectedResult;
    private int _passCount = 0;
    private int _failCount = 0;
    private double _avgScore = 0;
    private int _totalCount = 0;
    private int _topScore = 0;
    private int _bottomScore = 0;

    public ObservableCollection<ResultRow> FilteredResults { get => _filteredResults; set => SetProperty(ref _filteredResults, value); }
    public ObservableCollection<Exam> Exams { get => _exams; set => SetProperty(ref _exams, value); }
    /// <summary>
    /// Each of these three setters reruns ApplyFilter, so every keystroke in the search box
    /// recomputes the rows and totals.
    /// </summary>
    public Exam? FilterExam { get => _filterExam; set { SetProperty(ref _filterExam, value); ApplyFilter(); } }
    public string SearchText  { get => _searchText;  set { SetProperty(ref _searchText, value);  ApplyFilter(); } }
    public string FilterStatus { get => _filterStatus; set { SetProperty(ref _filterStatus, value); ApplyFilter(); } }
    public ResultRow? SelectedResult { get => _selectedResult; set => SetProperty(ref _selectedResult, value); }
    public int PassCount  { get => _passCount;  set => SetProperty(ref _passCount, value); }
    public int FailCount  { get => _failCount;  set => SetProperty(ref _failCount, value); }
    public double AvgScore { get => _avgScore;  set => SetProperty(ref _avgScore, value); }
    public int TotalCount { get => _totalCount; set => SetProperty(ref _totalCount, value); }
    public int TopScore { get => _topScore; set => SetProperty(ref _topScore, value); }
    public int BottomScore { get => _bottomScore; set => SetProperty(ref _bottomScore, value); }
    public List<string> FilterStatusOptions { get; } = new() { "All", "Passed", "Failed" };

    /// <summary>
    /// Truncates rather than rounds, so 2 passes out of 3 give 66.66… and show as 66.
    /// </summary>
    public int PassPercent    => TotalCount > 0 ? (int)(PassCount  * 100.0 / TotalCount) : 0;
    public string   AvgScoreText => $"{AvgScore:F1}%";

    public string SearchPlaceholder => "Search by name or number";
    public string ExamFilterLabel => "Exam";
    public string StatusFilterLabel => "Status";

    public RelayCommand ExportCsvCmd    { get; }
    public RelayCommand PrintCmd        { get; }
    public RelayCommand DeleteResultCmd { get; }

    /// <summary>
    /// Each command is bound to a private method; export needs at least one visible row and delete
    /// needs a selected row.
    /// </summary>
    public ResultsViewModel(MainViewModel main)
    {
        _main = main;
        ExportCsvCmd    = new RelayCommand(ExportCsv,    () => FilteredResults.Any());
        PrintCmd        = new RelayCommand(PrintResults);
        DeleteResultCmd = new RelayCommand(DeleteResult, () => SelectedResult != null);
    }

    public override void OnActivated()
    {
        var state = _main.State;
        // Puts an "All Exams" entry with an empty Id first, then the real exams newest first;
        // ApplyFilter reads the empty Id as "no exam filter".
        Exams = new ObservableCollection<Exam>(new[] { new Exam { Id = "", Title = "All Exams" } }
            .Concat(state.Exams.OrderByDescending(e => e.ExamDate)));

        // Each correction is joined to its student and exam by Id, with the newest UpdatedAt
        // first; Total is the sum of the three counts, so 30 correct, 8 wrong and 2 blank give 40.
        _results = new ObservableCollection<ResultRow>(
            state.Corrections
                .Select(c =>
                {
                    // A correction whose student or exam is missing from the state still appears,
                    // labelled "Unknown" or "-".
                    var student = state.Students.FirstOrDefault(s => s.Id == c.StudentId);
                    var exam    = state.Exams.FirstOrDefault(e => e.Id == c.ExamId);
                    return new ResultRow
                    {
                        ExamId        = c.ExamId,
                        StudentId     = c.StudentId,
                        StudentName   = student?.FullName ?? "Unknown",
                        StudentNumber = student?.StudentNumber ?? "-",
                        ExamTitle     = exam?.Title ?? "Unknown",
                        Correct       = c.CorrectCount,
                        Wrong         = c.WrongCount,
                        Blank         = c.BlankCount,
                        Total         = c.CorrectCount + c.WrongCount + c.BlankCount,
                        Percentage    = c.Percentage,
                        UpdatedAt     = c.UpdatedAt,
                    };
                })
                .OrderByDescending(r => r.UpdatedAt));

        // Runs the current filters over the new rows so the view and totals match the rebuilt
        // list.
        ApplyFilter();
    }

    /// <summary>
    /// Builds the visible list from _results and recomputes every summary value from that same
    /// list, so the totals always describe what is on screen.
    /// </summary>
    void ApplyFilter()
    {
        var q = _results.AsEnumerable();
        // Compares exam ids, so two exams with the same title stay apart.
        if (FilterExam != null && !string.IsNullOrEmpty(FilterExam.Id)) q = q.Where(r => r.ExamId == FilterExam.Id);
        // The name match ignores case, but string.Contains without a comparison argument matches
        // the number ordinally and with case.
        if (!string.IsNullOrWhiteSpace(SearchText))
            q = q.Where(r => r.StudentName.Contains(SearchText, StringComparison.OrdinalIgnoreCase)
                          || r.StudentNumber.Contains(SearchText));
        if (FilterStatus != "All") q = q.Where(r => r.Status == FilterStatus);

        var filtered = q.ToList();
        // Swaps in a new collection instead of changing the old one, so the bound grid gets a
        // single property change.
        FilteredResults = new ObservableCollection<ResultRow>(filtered);

        TotalCount = filtered.Count;
        // A row passes at 50 percent or more; FailCount is simply the remainder.
        PassCount = filtered.Count(r => r.Percentage >= 50);
        FailCount = TotalCount - PassCount;
        // Average, Max and Min throw on an empty sequence, so an empty filter result gives zeros
        // instead.
        AvgScore = TotalCount > 0 ? filtered.Average(r => r.Percentage) : 0;
        TopScore = TotalCount > 0 ? filtered.Max(r => r.Percentage) : 0;
        BottomScore = TotalCount > 0 ? filtered.Min(r => r.Percentage) : 0;
        // These computed properties have no setters, so their change must be raised by hand after
        // the values they read are updated.
        OnPropertyChanged(nameof(PassPercent));
        OnPropertyChanged(nameof(AvgScoreText));
        OnPropertyChanged(nameof(TopScore));
        OnPropertyChanged(nameof(BottomScore));
    }

    void ExportCsv()
    {
        var dlg = new SaveFileDialog
        {
            Title = "Save results",
            Filter = "CSV|*.csv",
            FileName = $"Results_{DateTime.Now:yyyyMMdd}"
        };
        // Closing the save dialog without a file name ends the export with nothing written.
        if (dlg.ShowDialog() != true) return;
        try
        {
            // The header lists eleven columns in the same order as the interpolated line below.
            var rows = new List<string> { "Student Name,Student No.,Exam,Correct,Wrong,Blank,Total,Score%,Status,Grade,Date" };
            // The name, number and exam title are quoted, with quote marks doubled, so commas and
            // quotes in them stay inside one CSV field.
            static string Csv(string value) => $"\"{value.Replace("\"", "\"\"")}\"";
            rows.AddRange(FilteredResults.Select(r =>
                $"{Csv(r.StudentName)},{Csv(r.StudentNumber)},{Csv(r.ExamTitle)},{r.Correct},{r.Wrong},{r.Blank},{r.Total},{r.Percentage},{r.Status},{r.Grade},{r.UpdatedAt:yyyy/MM/dd}"));
            File.WriteAllLines(dlg.FileName, rows, Encoding.UTF8);
            // Any failure to write is caught below and shown as an error dialog instead of being
            // thrown.
            _main.Dialogs.Show($"Exported {FilteredResults.Count} records to:\n{dlg.FileName}", "Done", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) { _main.Dialogs.Show("Error: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    void PrintResults()
    {
        // Checked here because PrintCmd, unlike export, is created without a can-execute
        // condition.
        if (FilteredResults.Count == 0)
        {
            _main.Dialogs.Show("No results to print.", "Print", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var pd = new System.Windows.Controls.PrintDialog();
        if (pd.ShowDialog() != true) return;
        var doc = BuildPrintDocument();
        // A FlowDocument is printed through its paginator; the job name carries today's date.
        pd.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator, $"Results_{DateTime.Now:yyyyMMdd}");
    }

    FlowDocument BuildPrintDocument()
    {
        // An infinite ColumnWidth keeps the text in one column across the page, and 36 units of
        // padding equals 0.375 inch at 96 units per inch.
        var doc = new FlowDocument
        {
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 10.5,
            PagePadding = new Thickness(36),
            ColumnWidth = double.PositiveInfinity,
        };

        doc.Blocks.Add(new Paragraph(new Run("Results Report"))
        {
            FontSize = 18,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 0, 0, 8)
        });

        doc.Blocks.Add(new Paragraph(new Run($"Printed: {DateTime.Now:yyyy/MM/dd HH:mm}"))
        {
            Foreground = Brushes.DimGray,
            Margin = new Thickness(0, 0, 0, 6)
        });

        // Reuses the values from the last ApplyFilter, so the printed totals match the printed
        // rows.
        doc.Blocks.Add(new Paragraph(new Run($"Total: {FilteredResults.Count}    Passed: {PassCount}    Failed: {FailCount}    Average: {AvgScoreText}"))
        {
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 12)
        });

        var table = new Table
        {
            CellSpacing = 0,
            BorderThickness = new Thickness(0.5),
            BorderBrush = Brushes.LightGray
        };

        // Star widths share the page width by ratio; they sum to 8.1, so the name column gets
        // about 27 percent. The order must match the AddCell calls below.
        table.Columns.Add(new TableColumn { Width = new GridLength(2.2, GridUnitType.Star) });
        table.Columns.Add(new TableColumn { Width = new GridLength(0.9, GridUnitType.Star) });
        table.Columns.Add(new TableColumn { Width = new GridLength(1.2, GridUnitType.Star) });
        table.Columns.Add(new TableColumn { Width = new GridLength(0.7, GridUnitType.Star) });
        table.Columns.Add(new TableColumn { Width = new GridLength(0.7, GridUnitType.Star) });
        table.Columns.Add(new TableColumn { Width = new GridLength(0.7, GridUnitType.Star) });
        table.Columns.Add(new TableColumn { Width = new GridLength(0.8, GridUnitType.Star) });
        table.Columns.Add(new TableColumn { Width = new GridLength(0.9, GridUnitType.Star) });

        // The header row sits in its own row group, apart from the data rows.
        var headerGroup = new TableRowGroup();
        var headerRow = new TableRow();
        AddCell(headerRow, "Student Name", header: true);
        AddCell(headerRow, "No.", header: true);
        AddCell(headerRow, "Exam", header: true);
        AddCell(headerRow, "Correct", header: true);
        AddCell(headerRow, "Wrong", header: true);
        AddCell(headerRow, "Blank", header: true);
        AddCell(headerRow, "Score%", header: true);
        AddCell(headerRow, "Status", header: true);
        headerGroup.Rows.Add(headerRow);
        table.RowGroups.Add(headerGroup);

        var dataGroup = new TableRowGroup();
        // Prints eight of the CSV fields; Total, Grade and Date are left out.
        foreach (var r in FilteredResults)
        {
            var row = new TableRow();
            AddCell(row, r.StudentName);
            AddCell(row, r.StudentNumber);
            AddCell(row, r.ExamTitle);
            AddCell(row, r.Correct.ToString(), center: true);
            AddCell(row, r.Wrong.ToString(), center: true);
            AddCell(row, r.Blank.ToString(), center: true);
            AddCell(row, $"{r.Percentage}%", center: true);
            AddCell(row, r.Status, center: true);
            dataGroup.Rows.Add(row);
        }
        table.RowGroups.Add(dataGroup);

        doc.Blocks.Add(table);
        return doc;
    }

    /// <summary>
    /// Wraps the text in a zero-margin paragraph inside a padded, thin-bordered cell; header cells
    /// are bold with a pale tint, and center aligns short numeric values.
    /// </summary>
    static void AddCell(TableRow row, string text, bool header = false, bool center = false)
    {
        var para = new Paragraph(new Run(text))
        {
            Margin = new Thickness(0),
            TextAlignment = center ? TextAlignment.Center : TextAlignment.Left,
            FontWeight = header ? FontWeights.Bold : FontWeights.Normal
        };

        var cell = new TableCell(para)
        {
            Padding = new Thickness(6, 4, 6, 4),
            BorderBrush = Brushes.LightGray,
            BorderThickness = new Thickness(0.25),
        };

        if (header)
            cell.Background = new SolidColorBrush(Color.FromRgb(230, 238, 248));

        row.Cells.Add(cell);
    }

    void DeleteResult()
    {
        if (SelectedResult == null) return;
        // Anything other than Yes leaves the state untouched.
        if (_main.Dialogs.Show("Delete result for '" + SelectedResult.StudentName + "'?", "Confirm",
            MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

        var state = _main.State;
        // Finds the correction of the selected row's exam and student.
        var corr = state.Corrections.FirstOrDefault(c => c.ExamId == SelectedResult.ExamId && c.StudentId == SelectedResult.StudentId);
        // When nothing matches, nothing is removed, but the state is still saved and the list
        // rebuilt.
        if (corr != null) state.Corrections.Remove(corr);
        _main.SaveState();
        // Rebuilding from the saved state refreshes the rows, the exam list and the totals in one
        // step.
        OnActivated();
    }
}
