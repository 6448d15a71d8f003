/*
 * Loads every PDF at the top level of a folder into one flat list of pages, renders a thumbnail
 * for each page and a 150 DPI view of the selected one, and runs mark detection on every page.
 * _pages, _thumbCache and _analyses all share the global page index. _pdfCache keeps each document
 * open so that navigation and analysis can render from it again. Analysis renders a page at
 * _analysisDpi on the thread pool and looks for dark marks near six expected outer positions. When
 * at least four are found, it maps the model-circle positions onto the scan and names the page
 * after the strongest circle; otherwise the page is H.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using PdfiumViewer;
using PdfGeneratorAvalonia.Services;
using PdfGeneratorAvalonia.ViewModels;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PdfGeneratorAvalonia.Controls;

public partial class C12ReaderPage : UserControl
{
    /// <summary>
    /// This is the resolution the fallback template coordinates are written for; BuildTemplate
    /// divides the analysis DPI by it to get its scale factor.
    /// </summary>
    private const float BaseDpi = 200f;
    private const float BaseWidth = 2720f;
    private const float BaseHeight = 3520f;

    public bool UseModelDetection { get; set; } = true;
    /// <summary>
    /// Without detection, generation gives student i model i % ModelsCount; the sequential
    /// analysis cycles over the same number of letters.
    /// </summary>
    public int ModelsCount { get; set; } = 4;

    public event Action<string, int>? OpenInStamperRequested;
    public ScannerConfig? ScannerConfig { get; set; }

    // ── Data ──────────────────────────────────────────────────────────────────
    private readonly List<C12PageItem> _pages = new();
    /// <summary>
    /// Thumbnails are kept in the same order as _pages, so index i here belongs to _pages[i]; both
    /// lists are filled together while a folder loads.
    /// </summary>
    private readonly List<Avalonia.Media.Imaging.Bitmap?> _thumbCache = new();
    /// <summary>
    /// Results are keyed by the global position in _pages, not by the page number inside its PDF,
    /// which the analysis stores separately as PageIndex.
    /// </summary>
    private readonly Dictionary<int, C12PageAnalysis> _analyses = new();
    /// <summary>
    /// Open documents are keyed by file path, compared case-insensitively, so paths that differ
    /// only in letter case share one entry.
    /// </summary>
    private readonly Dictionary<string, PdfDocument> _pdfCache = new(StringComparer.OrdinalIgnoreCase);

    private PdfDocument? _currentPdf;
    private System.Drawing.Bitmap? _pageSdBmp;
    private Avalonia.Media.Imaging.Bitmap? _pageAvBmp;
    private int _pageIndex = 0;
    /// <summary>
    /// Cancelled when another folder is opened, which ends the analysis of the one before; the page
    /// render of that analysis still running is kept in _analysisRun.
    /// </summary>
    private CancellationTokenSource? _scanCts;
    private Task<C12PageAnalysis>? _analysisRun;
    /// <summary>
    /// This DPI is used to render pages for detection and also sets the template scale, so changing
    /// it between analyses changes where marks are sought.
    /// </summary>
    private float _analysisDpi = 200f;
    private float _viewZoom = 1.0f;
    /// <summary>
    /// A pixel counts as dark in DetectDarkSquare when its gray level (the channel average, 0–255)
    /// is at or below this value.
    /// </summary>
    private int _threshold = 140;

    // ── Button handlers ───────────────────────────────────────────────────────
    private async void OpenPdfButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var top = TopLevel.GetTopLevel(this);
        if (top == null) return;
        var res = await top.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Open folder with PDFs"
        });
        // Cancelling the picker returns an empty list, so the current folder and its state are
        // left untouched.
        if (res.Count == 0) return;
        await LoadFolderAsync(res[0].Path.LocalPath);
    }

    private void PrevPageButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Navigate(-1);
    private void NextPageButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Navigate(+1);

    private async void AnalyzePageButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (_pages.Count == 0) return;
        await AnalyzePageAsync(_pageIndex);
        RefreshPageList();
        RefreshInfoPanel(_analyses.TryGetValue(_pageIndex, out var a) ? a : null);
        UpdateSummaryBar();
    }

    private async void AnalyzeAllButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (_pages.Count == 0) return;
        await AnalyzeAllPagesAsync();
    }

    private void DpiComboBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (DpiComboBox.SelectedItem is ComboBoxItem item &&
            float.TryParse(item.Content?.ToString(), out float dpi))
            _analysisDpi = dpi;
    }

    /// <summary>
    /// A cleared box gives null, which falls back to 140.
    /// </summary>
    private void ThresholdUpDown_ValueChanged(object? sender, NumericUpDownValueChangedEventArgs e)
        => _threshold = (int)(e.NewValue ?? 140);

    private void ZoomInButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Zoom moves in 25% steps and is held between 0.2 and 4: from 1.0, two steps in give
        // 1.5625, which is shown as 156%.
        _viewZoom = Math.Min(4f, _viewZoom * 1.25f);
        ApplyViewZoom();
    }

    private void ZoomOutButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        _viewZoom = Math.Max(0.2f, _viewZoom / 1.25f);
        ApplyViewZoom();
    }

    private void SetTemplateButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        SetAnalysisStatus("Manual template selection is not enabled here.");
    }

    private void MarkInvalidButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => SetAnalysisStatus(_pages.Count > 0 ? $"Page {(_pageIndex + 1)} marked as invalid." : "No page selected.");

    private void PageSearchBox_TextChanged(object? sender, TextChangedEventArgs e)
        => RefreshPageList();
    public void UpdateScannerStatus(ScannerConfig config)
    {
        ScannerConfig = config;
    }

    public async Task LoadFolderFromExternalAsync(string folderPath) => await LoadFolderAsync(folderPath);

    public void ReleasePdfHandles()
    {
        DisposeAll();
        // The lists still show the released pages; they are emptied so no row points past _pages.
        _pageIndex = 0;
        UpdateFileDisplay();
        UpdateSidebarState();
        _pageSdBmp?.Dispose();
        _pageSdBmp = null;
        _pageAvBmp?.Dispose();
        _pageAvBmp = null;
        // Forces a full collection, waits for finalizers, then collects again, so objects released
        // by finalizers are reclaimed before the method returns.
        GC.Collect();
        GC.WaitForPendingFinalizers();
        GC.Collect();
    }

    // ══════════════════════════════════════════════════════════════════════════
    // FOLDER LOADING
    // ══════════════════════════════════════════════════════════════════════════
    private async Task LoadFolderAsync(string folderPath)
    {
        SetAnalysisStatus("Loading folder...");
        // The previous folder's analysis is stopped, and the page it is rendering is awaited, so
        // its documents are not disposed under it.
        _scanCts?.Cancel();
        _scanCts = new CancellationTokenSource();
        if (_analysisRun != null) await Task.WhenAny(_analysisRun);
        // All per-folder state is dropped first; because _pages, _thumbCache and _analyses are
        // cleared together, their indices stay aligned for the new folder.
        DisposeAll();
        _pages.Clear();
        _thumbCache.Clear();
        _analyses.Clear();
        _pageIndex = 0;

        try
        {
            // Only the top level of the folder is searched, and files are ordered
            // case-insensitively, which fixes the global page order.
            var pdfPaths = Directory.GetFiles(folderPath, "*.pdf")
                .OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();

            int gi = 0;
            foreach (var pdfPath in pdfPaths)
            {
                // Each document stays open in _pdfCache for later rendering; one that fails to load
                // is left out and the other files still load.
                var pdf = GetPdf(pdfPath);
                if (pdf == null) continue;
                for (int pi = 0; pi < pdf.PageCount; pi++)
                {
                    // gi counts across all files: two PDFs with 3 and 2 pages get global indices
                    // 0–4, while PageIndex restarts at 0 for the second file.
                    _pages.Add(new C12PageItem { PdfPath = pdfPath, PdfName = Path.GetFileName(pdfPath), PageIndex = pi, GlobalIndex = gi++ });
                    // Thumbnails are rendered here, directly rather than on the thread pool, one
                    // per page before anything is displayed.
                    _thumbCache.Add(RenderThumb(pdf, pi));
                }
            }

            FileNameText.Text = Path.GetFileName(folderPath);
            _currentPdf = _pages.Count > 0 ? GetPdf(_pages[0].PdfPath) : null;

            if (_pages.Count > 0)
                await RenderCurrentPageAsync();

            RefreshPageList();
            RefreshInfoPanel(null);
            UpdateSummaryBar();
            SetAnalysisStatus($"Loaded {_pages.Count} page(s) from {_pdfCache.Count} PDF file(s).");

            // Loading ends by analysing every page automatically; an exception during that
            // analysis is also reported through the catch below.
            if (_pages.Count > 0)
                await AnalyzeAllPagesAsync();
        }
        catch (Exception ex) { SetAnalysisStatus("Error: " + ex.Message); }
    }

    // ══════════════════════════════════════════════════════════════════════════
    // PAGE DISPLAY
    // ══════════════════════════════════════════════════════════════════════════
    private void Navigate(int delta)
    {
        if (_pages.Count == 0) return;
        int next = _pageIndex + delta;
        // Steps past either end are ignored rather than wrapping around.
        if (next < 0 || next >= _pages.Count) return;
        _pageIndex = next;
        _currentPdf = GetPdf(_pages[_pageIndex].PdfPath);
        // Rendering starts without being awaited, so the list and info panel update at once while
        // the image arrives later.
        _ = RenderCurrentPageAsync();
        RefreshPageList();
        _analyses.TryGetValue(_pageIndex, out var a);
        RefreshInfoPanel(a);
    }

    private async Task RenderCurrentPageAsync()
    {
        if (_pages.Count == 0) return;

        var item = _pages[_pageIndex];
        var pdf = GetPdf(item.PdfPath);
        if (pdf == null) return;

        var size = pdf.PageSizes[item.PageIndex];
        // PdfiumViewer page sizes are in points (1/72 inch), so a page 612 points wide renders at
        // 612 × 150 / 72 = 1275 pixels; Math.Max keeps at least one pixel.
        int w = Math.Max(1, (int)(size.Width * 150f / 72f));
        int h = Math.Max(1, (int)(size.Height * 150f / 72f));

        // Rasterizing and conversion run on the thread pool; the results are assigned to the
        // fields and controls after the await.
        var (sdBmp, avBmp) = await Task.Run(() =>
        {
            // PdfiumViewer returns System.Drawing.Image — cast to Bitmap
            var sd = (System.Drawing.Bitmap)pdf.Render(item.PageIndex, w, h, 150f, 150f, false);
            var av = ToAvaloniaBitmap(sd);
            return (sd, av);
        });

        // The old page is disposed only once replaced: until then the image shows it and the info
        // panel, which Navigate refreshes while this render runs, reads its size.
        _pageSdBmp?.Dispose(); _pageAvBmp?.Dispose();
        _pageSdBmp = sdBmp; _pageAvBmp = avBmp;
        PageImage.Source = _pageAvBmp;
        PageImage.Width = w * _viewZoom;
        PageImage.Height = h * _viewZoom;
        ZoomLabel.Text = $"{(int)(_viewZoom * 100f)}%";
        PageLabel.Text = $"{Path.GetFileNameWithoutExtension(item.PdfName)} · Page {item.PageIndex + 1}";
    }

    private Avalonia.Media.Imaging.Bitmap RenderThumb(PdfDocument pdf, int pageIdx)
    {
        var size = pdf.PageSizes[pageIdx];
        // The DPI is chosen so that the width comes out at 48 pixels, since 48 × 72 = 3456; the
        // height keeps the aspect ratio, e.g. 792 × (3456 / 612) / 72 ≈ 62 pixels for a 612×792
        // page.
        float dpi = 3456f / size.Width;
        int w = 48;
        int h = Math.Max(1, (int)(size.Height * dpi / 72f));
        var sd = (System.Drawing.Bitmap)pdf.Render(pageIdx, w, h, dpi, dpi, false);
        var av = ToAvaloniaBitmap(sd);
        // The System.Drawing bitmap is disposed once converted; only the returned Avalonia bitmap
        // is kept in the cache.
        sd.Dispose();
        return av;
    }

    private void ApplyViewZoom()
    {
        if (_pageAvBmp == null) return;
        PageImage.Width = _pageAvBmp.Size.Width * _viewZoom;
        PageImage.Height = _pageAvBmp.Size.Height * _viewZoom;
        ZoomLabel.Text = $"{(int)(_viewZoom * 100f)}%";
    }

    // ══════════════════════════════════════════════════════════════════════════
    // ANALYSIS — MODEL DETECTION
    // ══════════════════════════════════════════════════════════════════════════
    private async Task AnalyzePageAsync(int itemIndex)
    {
        if (itemIndex < 0 || itemIndex >= _pages.Count) return;
        var item = _pages[itemIndex];
        var pdf = GetPdf(item.PdfPath);
        if (pdf == null) return;

        // Rendering at _analysisDpi and detection both run off the UI thread; the bitmap is
        // disposed when the lambda returns, after AnalyzeBitmap has finished with it.
        var scan = _scanCts;
        var analysis = await (_analysisRun = Task.Run(() =>
        {
            var size = pdf.PageSizes[item.PageIndex];
            int w = Math.Max(1, (int)(size.Width * _analysisDpi / 72f));
            int h = Math.Max(1, (int)(size.Height * _analysisDpi / 72f));
            using var bmp = (System.Drawing.Bitmap)pdf.Render(item.PageIndex, w, h, _analysisDpi, _analysisDpi, false);
            return AnalyzeBitmap(bmp, item.PageIndex);
        }));

        // A result of a folder replaced meanwhile is dropped; analysing a page again overwrites its
        // earlier result.
        if (scan?.IsCancellationRequested == true) return;
        _analyses[itemIndex] = analysis;
        if (itemIndex == _pageIndex) await RenderCurrentPageAsync();
    }

    private async Task AnalyzeAllPagesAsync()
    {
        SetAnalysisStatus("Analyzing all pages...");
        // Pages are analysed one at a time and in order, with the status updated after each one,
        // until another folder is opened.
        var scan = _scanCts;
        for (int i = 0; i < _pages.Count; i++)
        {
            await AnalyzePageAsync(i);
            if (scan?.IsCancellationRequested == true) return;
            SetAnalysisStatus($"Analyzed {i + 1}/{_pages.Count}...");
        }
        RefreshPageList();
        RefreshInfoPanel(_analyses.TryGetValue(_pageIndex, out var a) ? a : null);
        UpdateSummaryBar();
        SetAnalysisStatus("Analysis completed");
    }

    // ── Core detection ───────────────────────────────────────────────────────
    private C12PageAnalysis AnalyzeBitmap(System.Drawing.Bitmap bmp, int pageIdxInPdf)
    {
        // Modelli A/B/C/D/H sono supportati tutti anche con il vecchio rilevamento.
        // In modalità vecchia eseguiamo la classificazione senza tentare figure interne.
        if (!UseModelDetection)
            return BuildSequentialAnalysis(pageIdxInPdf);
        // The template is rebuilt for every page from the current _analysisDpi.
        var tmpl = BuildTemplate(_analysisDpi);

        // 1. Detect 6 outer squares
        var outerDets = new List<C12PointDetection>();
        foreach (var pt in tmpl.Outer)
            outerDets.Add(DetectDarkSquare(bmp, pt.Name, pt.Point, GetSearchRadius(_analysisDpi, outer: true)));

        int outerFound = outerDets.Count(d => d.Found);
        // Math.Max guards against division by zero when a template has no outer points.
        int total = Math.Max(1, outerDets.Count);
        // Confidence is the share of outer marks found, capped at 99: 5 of 6 gives round(83.3) =
        // 83, and 6 of 6 gives 100, which becomes 99.
        int confidence = Math.Min(99, (int)Math.Round(outerFound * 100.0 / total));

        // The result stays H whenever too few outer marks are found, the template has no model
        // circles, the mapping throws, or no circle is marked.
        string modelResult = "H";
        var detected = new List<C12PointDetection>();

        // Four point pairs are the minimum for a plane homography, so at least four of the six
        // outer marks must be found.
        if (outerFound >= 4 && tmpl.ModelCircles.Count > 0)
        {
            // 2. Build homography from detected vs expected corners
            var src = outerDets.Where(d => d.Found).Select(d => d.Detected).ToList();
            // outerDets was built in template order, so filtering both sides by position keeps
            // src and dst paired point for point, even where boxes share a name.
            var dst = tmpl.Outer.Where((d, i) => outerDets[i].Found)
                                .Select(d => d.Point).ToList();

            if (src.Count >= 4)
            {
                try
                {
                    double[] h = SolveHomography(src, dst);
                    double[] hInv = InvertHomography(h);

                    // 3. Project model circles onto the scanned page
                    foreach (var mc in tmpl.ModelCircles)
                    {
                        var point = ApplyHomography(hInv, mc.Point);
                        // Each circle is searched with its own radius, never less than 4 pixels.
                        detected.Add(DetectDarkSquare(bmp, mc.Name, point, Math.Max(4f, mc.Radius)));
                    }

                    // Best-matching model = highest score among marked circles, by generation's rule
                    var best = detected.Where(d => d.Found && d.Score >= StudentModelDetectionService.MinMarkedScore)
                                       .OrderByDescending(d => d.Score)
                                       .ThenByDescending(d => d.DarkPixels)
                                       .FirstOrDefault();
                    // Ties in Score go to the larger dark-pixel count; if no circle is marked, the
                    // page stays H.
                    modelResult = best?.Name ?? "H";
                }
                catch { modelResult = "H"; }
            }
        }

        // The matches list every probed circle, found or not, ranked the same way as the best
        // pick, with scores clamped to 0.01–0.99; a circle that was not found therefore shows
        // 0.01.
        var matches = detected.OrderByDescending(d => d.Score).ThenByDescending(d => d.DarkPixels)
            .Select(d => (d.Name, (float)Math.Min(0.99, Math.Max(0.01, d.Score)))).ToList();
        // H is added with score 0 only when no circle is already named H; because it is appended
        // after the sorted circles, it drops out of the top five when five or more circles were
        // probed.
        if (!matches.Any(x => x.Item1 == "H")) matches.Add(("H", 0f));

        // AlignmentOk uses the same four-mark test as the homography, and Template and ModelResult
        // carry the same value.
        return new C12PageAnalysis
        {
            PageIndex = pageIdxInPdf,
            AlignmentOk = outerFound >= 4,
            Template = modelResult,
            Confidence = confidence,
            ModelResult = modelResult,
            TopMatches = matches.Take(5).ToList()
        };
    }

    private C12PageAnalysis BuildSequentialAnalysis(int pageIdxInPdf)
    {
        // As many letters as models (up to D), as generation gives student i model i % ModelsCount.
        string[] models = new[] { "A", "B", "C", "D" }[..Math.Clamp(ModelsCount, 1, 4)];
        // Nessun pattern interno valido: la pagina/scheda viene classificata in ordine sequenziale.
        string modelResult = models[pageIdxInPdf % models.Length];
        // Each PDF's pages cycle through the models by position: with four, page index 5 gives
        // 5 % 4 = 1, model B, which scores 0.99 while the other models score 0.01 and H scores 0;
        // confidence is fixed at 100.
        return new C12PageAnalysis
        {
            PageIndex = pageIdxInPdf,
            AlignmentOk = true,
            Template = modelResult,
            Confidence = 100,
            ModelResult = modelResult,
            TopMatches = models.Select((name, index) => (name, index == (pageIdxInPdf % models.Length) ? 0.99f : 0.01f)).Concat(new[] { ("H", 0f) }).Take(5).ToList()
        };
    }

    // ── DetectDarkSquare ─────────────────────────────────────────────────────
    private C12PointDetection DetectDarkSquare(System.Drawing.Bitmap bmp, string name, PointF expected, float radius)
    {
        // The search box is the disc's bounding square clipped to the bitmap, so a mark near an
        // edge is sampled only over the part that lies inside the page.
        int minX = Clamp((int)Math.Floor(expected.X - radius), 0, bmp.Width - 1);
        int maxX = Clamp((int)Math.Ceiling(expected.X + radius), 0, bmp.Width - 1);
        int minY = Clamp((int)Math.Floor(expected.Y - radius), 0, bmp.Height - 1);
        int maxY = Clamp((int)Math.Ceiling(expected.Y + radius), 0, bmp.Height - 1);

        double radius2 = radius * radius;
        double sumX = 0, sumY = 0, weightSum = 0;
        int darkPixels = 0;

        for (int y = minY; y <= maxY; y++)
        {
            for (int x = minX; x <= maxX; x++)
            {
                double dx = x - expected.X, dy = y - expected.Y;
                // Pixels outside the given radius are skipped, which makes the window a disc
                // rather than a square.
                if (dx * dx + dy * dy > radius2) continue;
                var c = bmp.GetPixel(x, y);
                // Brightness is the plain average of R, G and B, using integer division.
                int gray = (c.R + c.G + c.B) / 3;
                if (gray <= _threshold)
                {
                    // Darker pixels pull the centroid harder: with threshold 140, gray 0 weighs
                    // 1.0, gray 70 weighs 0.5, and gray 126 to 140 are raised to the 0.1 floor.
                    double weight = Math.Max(0.1, (_threshold - gray) / (double)_threshold);
                    sumX += x * weight; sumY += y * weight;
                    weightSum += weight; darkPixels++;
                }
            }
        }

        // With no dark pixel, the mark is reported as not found and its detected position equals
        // the expected one.
        if (weightSum <= 0 || darkPixels == 0)
            return new C12PointDetection
                { Name = name, Expected = expected, Detected = expected, Found = false, DarkPixels = 0, Score = 0 };

        float detX = (float)(sumX / weightSum);
        float detY = (float)(sumY / weightSum);
        // Score divides the summed weight by the disc's area, so a fully black disc scores about
        // 1; for radius 10, 157 fully black pixels give 157 / 314 ≈ 0.5.
        return new C12PointDetection
        {
            Name = name, Expected = expected,
            Detected = new PointF(detX, detY),
            Found = true, DarkPixels = darkPixels,
            Score = weightSum / (Math.PI * radius * radius)
        };
    }

    // ── Template builder ─────────────────────────────────────────────────────
    private C12TemplateSet BuildTemplate(float dpi)
    {
        // Use table-calibrated coordinates when available
        if (TryBuildCalibTemplate(dpi, out var calib)) return calib!;

        // Fallback: hardcoded model positions at 200 DPI
        float s = dpi / BaseDpi;
        // The outer marks form two columns (x 560 and 2159) and three rows (y 654, 1759 and 2864),
        // given at 200 DPI together with s, which is 1.5 at 300 DPI; with ModelCircles empty,
        // AnalyzeBitmap cannot pick a model and returns H.
        return new C12TemplateSet
        {
            Outer = new List<C12TemplatePoint>
            {
                new() { Name = "Top Left",     Point = ScaledPoint(560f,  654f, s) },
                new() { Name = "Top Right",    Point = ScaledPoint(2159f, 654f, s) },
                new() { Name = "Middle Left",  Point = ScaledPoint(560f,  1759f, s) },
                new() { Name = "Middle Right", Point = ScaledPoint(2159f, 1759f, s) },
                new() { Name = "Bottom Left",  Point = ScaledPoint(560f,  2864f, s) },
                new() { Name = "Bottom Right", Point = ScaledPoint(2159f, 2864f, s) }
            },
            Inner = new List<C12TemplatePoint>(),
            ModelCircles = new List<C12TemplatePoint>()  // fallback: no inner circles
        };
    }
}
