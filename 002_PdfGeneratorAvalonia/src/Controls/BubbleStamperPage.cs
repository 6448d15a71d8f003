/*
 * Lets the user view a PDF page by page, place round marks on it, and write those marks into a
 * copy of the PDF. PdfiumViewer renders the current page to a System.Drawing bitmap, which is
 * converted to an Avalonia bitmap and shown under a transparent canvas. Clicks on the canvas
 * become marks stored in PDF points, so they survive zoom and page changes. The mark list drives
 * everything else: the overlay is rebuilt from it, undo and redo swap whole snapshots of it, and
 * saving replays it through iTextSharp's PdfStamper. When the document is opened for overwriting,
 * a temporary working copy is read instead of the original, and the result goes to a side file
 * that then replaces the original.
 */
using System.Drawing.Imaging;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using PdfiumViewer;
using System.Linq;
using BubbleStamper;

namespace PdfGeneratorAvalonia.Controls;

public partial class BubbleStamperPage : UserControl
{
    /// <summary>
    /// Render resolution at 100% zoom. At 150 DPI one PDF point (1/72 inch) is about 2.08 pixels.
    /// </summary>
    private const float BaseDpi = 150f;

    /// <summary>
    /// Opened from the working copy when one exists, otherwise from the chosen path.
    /// </summary>
    private PdfDocument? _pdf;
    /// <summary>
    /// Bitmap of the current page at _renderDpi. Its Height is the pixel height used to flip Y
    /// between screen and PDF coordinates.
    /// </summary>
    private System.Drawing.Bitmap? _pageBitmap;
    private Avalonia.Media.Imaging.Bitmap? _avaloniaBitmap;
    private string? _pdfPath;
    /// <summary>
    /// Path the user opened; saving names its output after this path.
    /// </summary>
    private string? _sourcePath;
    /// <summary>
    /// Temporary copy made only for overwrite-on-save. It is deleted by ReleaseWorkingCopy on
    /// reload and on detach.
    /// </summary>
    private string? _workingPath;
    private int _pageIndex;
    private bool _overwriteOriginalOnSave;
    private float _zoomPercent = 100f;
    /// <summary>
    /// Always BaseDpi times _zoomPercent/100, set together with the zoom in SetZoom.
    /// </summary>
    private float _renderDpi = BaseDpi;
    /// <summary>
    /// Marks for every page, each tagged with its page index and stored in PDF points with a
    /// bottom-left origin.
    /// </summary>
    private readonly List<StampInfo> _stamps = new();
    /// <summary>
    /// Each entry is a full deep copy of _stamps taken before an edit, not a single operation.
    /// </summary>
    private readonly Stack<List<StampInfo>> _undoStack = new();
    private readonly Stack<List<StampInfo>> _redoStack = new();
    private StampType _stampType = StampType.Black;
    private float _stampRadiusPt = 7f;
    private bool _eraserMode;

    public BubbleStamperPage()
    {
        // Must run first so that the named controls used by the calls below exist.
        InitializeComponent();
        SetStampSelection(StampType.Black);
        UpdateLabels();
        UpdateStampButtons();
    }

    private async void OpenPdfButton_Click(object? sender, RoutedEventArgs e)
    {
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel == null) return;

        var result = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Open Bubble Sheet PDF",
            AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType("PDF files") { Patterns = new[] { "*.pdf" } } }
        });
        if (result.Count > 0)
            LoadDocument(result[0].Path.LocalPath);
    }

    private async void SaveButton_Click(object? sender, RoutedEventArgs e) => await SavePdfAsync(saveAs: false);
    private async void ExportButton_Click(object? sender, RoutedEventArgs e) => await SavePdfAsync(saveAs: true);

    private void SettingsButton_Click(object? sender, RoutedEventArgs e)
    {
        StatusText("Settings are reserved for a future stamper panel.");
    }

    private void StampButton_Click(object? sender, RoutedEventArgs e)
    {
        if (sender == StampAButton) SetStampSelection(StampType.A);
        else if (sender == StampBButton) SetStampSelection(StampType.B);
        else if (sender == StampCButton) SetStampSelection(StampType.C);
        else if (sender == StampDButton) SetStampSelection(StampType.D);
        else if (sender == StampBlackButton) SetStampSelection(StampType.Black);
    }

    private void EraserButton_Click(object? sender, RoutedEventArgs e)
    {
        _eraserMode = true;
        UpdateStampButtons();
        UpdateLabels();
    }

    private void UndoButton_Click(object? sender, RoutedEventArgs e)
    {
        // Moves the current state onto the redo stack before restoring the older snapshot. This
        // keeps the two stacks symmetric with RedoButton_Click.
        if (_undoStack.Count == 0) return;
        _redoStack.Push(CloneStamps(_stamps));
        RestoreStampState(_undoStack.Pop());
    }

    private void RedoButton_Click(object? sender, RoutedEventArgs e)
    {
        if (_redoStack.Count == 0) return;
        _undoStack.Push(CloneStamps(_stamps));
        RestoreStampState(_redoStack.Pop());
    }

    private void SizeUpDown_ValueChanged(object? sender, NumericUpDownValueChangedEventArgs e)
    {
        // The markup limits the control to 3 to 30. A null value falls back to the default radius
        // of 7 points.
        _stampRadiusPt = (float)(e.NewValue ?? 7);
        UpdateLabels();
    }

    /// <summary>
    /// Steps of 20 from 100 reach exactly 300. Going down from 60 to 40 is clamped to 50 by
    /// SetZoom.
    /// </summary>
    private void ZoomInButton_Click(object? sender, RoutedEventArgs e) => SetZoom(_zoomPercent + 20f);
    private void ZoomOutButton_Click(object? sender, RoutedEventArgs e) => SetZoom(_zoomPercent - 20f);
    private void PrevPageButton_Click(object? sender, RoutedEventArgs e) => Navigate(-1);
    private void NextPageButton_Click(object? sender, RoutedEventArgs e) => Navigate(1);

    private void StampCanvas_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Nothing to mark until a page has been rendered.
        if (_pageBitmap == null) return;

        var point = e.GetPosition(StampCanvas);
        // The canvas is sized to the bitmap's pixel size, so pixels convert to points by 72/DPI.
        // At 150 DPI a click at x=300 gives 144 pt.
        var pdfX = (float)(point.X * (72f / _renderDpi));
        // PDF Y grows upward. On a Letter page at 150 DPI (1650 px high), a click at y=150 gives
        // (1650-150)*0.48 = 720 pt.
        var pdfY = (float)((_pageBitmap.Height - point.Y) * (72f / _renderDpi));

        if (_eraserMode)
        {
            // Erasing picks up marks within 2.5 radii of the click. With a 7 pt radius that is
            // 17.5 pt.
            var threshold = _stampRadiusPt * 2.5f;
            // Only marks on the current page are candidates, and the nearest one is removed.
            var match = _stamps
                .Where(s => s.PageIndex == _pageIndex && Dist(s.PdfX, s.PdfY, pdfX, pdfY) <= threshold)
                .OrderBy(s => Dist(s.PdfX, s.PdfY, pdfX, pdfY))
                .FirstOrDefault();

            if (match != null)
            {
                // A snapshot is pushed only when something is actually removed, so a miss leaves
                // undo history unchanged.
                PushUndo();
                _stamps.Remove(match);
                // Any new edit invalidates the redo history.
                _redoStack.Clear();
                RefreshOverlay();
            }

            return;
        }

        PushUndo();
        _stamps.Add(new StampInfo
        {
            PageIndex = _pageIndex,
            PdfX = pdfX,
            PdfY = pdfY,
            Type = _stampType,
            RadiusPt = _stampRadiusPt
        });
        _redoStack.Clear();
        RefreshOverlay();
    }

    public void LoadDocument(string path, int pageIndex = 0, bool overwriteOriginalOnSave = false)
    {
        try
        {
            // Releases the previous document, bitmaps and working copy before state is reset, so
            // nothing from the old file lingers, even when the new file then fails to open.
            _pdf?.Dispose();
            _pdf = null;
            _pageBitmap?.Dispose();
            _pageBitmap = null;
            _avaloniaBitmap?.Dispose();
            _avaloniaBitmap = null;
            PageImage.Source = ThumbnailImage.Source = null;
            ReleaseWorkingCopy();
            _sourcePath = path;
            _pdfPath = path;
            // Starts at 0 so the index is valid even when the PDF has no pages; otherwise the
            // requested page is clamped below.
            _pageIndex = 0;
            _overwriteOriginalOnSave = overwriteOriginalOnSave;
            _stamps.Clear();
            _undoStack.Clear();
            _redoStack.Clear();
            var pdfPathToOpen = path;
            if (overwriteOriginalOnSave)
            {
                // The viewer opens a temporary copy so the original file can be replaced on save.
                // If copying fails, the original is opened directly.
                _workingPath = CreateWorkingCopy(path);
                pdfPathToOpen = _workingPath ?? path;
            }

            _pdf = PdfDocument.Load(pdfPathToOpen);
            FileNameText.Text = Path.GetFileName(path);
            if (_pdf.PageCount > 0)
                _pageIndex = Math.Clamp(pageIndex, 0, _pdf.PageCount - 1);
            // Also renders the page and refreshes the labels, so every load starts at 100% zoom.
            SetZoom(100f);
            StatusText($"Loaded {Path.GetFileName(path)}");
        }
        catch (Exception ex)
        {
            // Load failures are only reported in the footer. Fields reset above stay reset.
            StatusText(ex.Message);
        }
    }

    /// <summary>
    /// Same as LoadDocument, but it defaults to overwriting the original on Save.
    /// </summary>
    public void OpenDocumentAtPage(string path, int pageIndex, bool overwriteOriginalOnSave = true)
    {
        LoadDocument(path, pageIndex, overwriteOriginalOnSave);
    }

    private void Navigate(int delta)
    {
        if (_pdf == null) return;
        var next = _pageIndex + delta;
        // Out-of-range moves are ignored rather than wrapped.
        if (next < 0 || next >= _pdf.PageCount) return;
        _pageIndex = next;
        RenderPage();
        UpdateLabels();
    }

    private void SetZoom(float percent)
    {
        // Limits zoom to 50 to 300%, which gives a render DPI from 75 to 450.
        _zoomPercent = Math.Clamp(percent, 50f, 300f);
        _renderDpi = BaseDpi * (_zoomPercent / 100f);
        RenderPage();
        UpdateLabels();
    }

    private void SetStampSelection(StampType type)
    {
        _stampType = type;
        // Choosing any mark type leaves eraser mode.
        _eraserMode = false;
        UpdateStampButtons();
        UpdateLabels();
    }

    private void UpdateStampButtons()
    {
        var green = Color.Parse("#00D97E");
        var white = Color.Parse("#FFFFFF");
        var border = Color.Parse("#E2E8F0");
        var darkBorder = Color.Parse("#111827");

        // No chip shows as selected while the eraser is active.
        ConfigureStampButton(StampAButton, _stampType == StampType.A && !_eraserMode, green, white, border, darkBorder);
        ConfigureStampButton(StampBButton, _stampType == StampType.B && !_eraserMode, green, white, border, darkBorder);
        ConfigureStampButton(StampCButton, _stampType == StampType.C && !_eraserMode, green, white, border, darkBorder);
        ConfigureStampButton(StampDButton, _stampType == StampType.D && !_eraserMode, green, white, border, darkBorder);
        ConfigureStampButton(StampBlackButton, _stampType == StampType.Black && !_eraserMode, green, white, border, darkBorder);

        EraserButton.Background = _eraserMode ? new SolidColorBrush(Color.Parse("#D9FBEA")) : Brushes.White;
        EraserButton.BorderBrush = _eraserMode ? new SolidColorBrush(Color.Parse("#86E8BF")) : new SolidColorBrush(border);
    }

    /// <summary>
    /// A selected chip is filled with the selected colour and gets white text; otherwise it uses
    /// the plain background, border and dark text.
    /// </summary>
    private static void ConfigureStampButton(Button button, bool selected, Color selectedBg, Color bg, Color border, Color fg)
    {
        button.Background = new SolidColorBrush(selected ? selectedBg : bg);
        button.BorderBrush = new SolidColorBrush(selected ? selectedBg : border);
        button.Foreground = new SolidColorBrush(selected ? Colors.White : fg);
    }

    private void RenderPage()
    {
        if (_pdf == null) return;
        _pageBitmap?.Dispose();
        _avaloniaBitmap?.Dispose();

        var size = _pdf.PageSizes[_pageIndex];
        // Page size is in points. A 612×792 pt Letter page at 150 DPI becomes 1275×1650 px. Sizes
        // never go below 1.
        var pixelWidth = Math.Max(1, (int)(size.Width * _renderDpi / 72f));
        var pixelHeight = Math.Max(1, (int)(size.Height * _renderDpi / 72f));
        _pageBitmap = (System.Drawing.Bitmap)_pdf.Render(_pageIndex, pixelWidth, pixelHeight, _renderDpi, _renderDpi, false);
        // The Avalonia bitmap is shared by the main view and the thumbnail.
        _avaloniaBitmap = ToAvaloniaBitmap(_pageBitmap);

        PageImage.Source = _avaloniaBitmap;
        ThumbnailImage.Source = _avaloniaBitmap;
        // Host, image and canvas get identical sizes so canvas positions map one-to-one onto
        // bitmap pixels, which the click conversion relies on.
        PageHost.Width = pixelWidth;
        PageHost.Height = pixelHeight;
        PageImage.Width = pixelWidth;
        PageImage.Height = pixelHeight;
        StampCanvas.Width = pixelWidth;
        StampCanvas.Height = pixelHeight;
        // Marks must be rebuilt because their pixel positions depend on _renderDpi.
        RefreshOverlay();
    }

    private void RefreshOverlay()
    {
        // Cleared before the null check, so the overlay is empty when no page is loaded.
        StampCanvas.Children.Clear();
        if (_pageBitmap == null || _pdf == null) return;

        foreach (var stamp in _stamps.Where(s => s.PageIndex == _pageIndex))
            StampCanvas.Children.Add(CreateStampVisual(stamp));

        UpdateLabels();
    }

    private Control CreateStampVisual(StampInfo stamp)
    {
        // Converts the mark from points to pixels at the current DPI and offsets by the radius so
        // the circle is centred. A 7 pt radius at 150 DPI is about 14.6 px.
        var radiusPx = stamp.RadiusPt * _renderDpi / 72f;
        var left = stamp.PdfX * _renderDpi / 72f - radiusPx;
        // Flips Y back to a top-left origin using the rendered bitmap height.
        var top = _pageBitmap!.Height - (stamp.PdfY * _renderDpi / 72f) - radiusPx;

        var border = new Border
        {
            Width = radiusPx * 2,
            Height = radiusPx * 2,
            CornerRadius = new CornerRadius(radiusPx),
            BorderThickness = new Thickness(Math.Max(1, radiusPx * 0.12)),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top
        };

        if (stamp.Type == StampType.Black)
        {
            border.Background = Brushes.Black;
            border.BorderBrush = Brushes.Black;
        }
        else
        {
            border.Background = Brushes.White;
            border.BorderBrush = Brushes.Black;
            border.Child = new TextBlock
            {
                Text = stamp.Type.ToString(),
                Foreground = Brushes.Black,
                FontWeight = FontWeight.SemiBold,
                FontSize = Math.Max(10, radiusPx * 0.95),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        Canvas.SetLeft(border, left);
        Canvas.SetTop(border, top);
        return border;
    }

    private async Task SavePdfAsync(bool saveAs)
    {
        if (_pdf == null || string.IsNullOrWhiteSpace(_pdfPath))
        {
            StatusText("Open a PDF first.");
            return;
        }

        // Output names come from the opened path, never from the temporary working copy.
        var sourcePath = _sourcePath ?? _pdfPath;

        // For example, "sheet.pdf" gives "sheet_stamped.pdf".
        var suggestedName = Path.GetFileNameWithoutExtension(sourcePath) + "_stamped.pdf";
        string? targetPath = null;
        string? tempPath = null;
        if (!saveAs)
        {
            if (_overwriteOriginalOnSave)
            {
                targetPath = sourcePath;
                // Overwriting writes to a side file first, so the original is only replaced after
                // the stamped PDF is complete.
                tempPath = targetPath + ".tmp";
            }
            else
            {
                targetPath = Path.Combine(Path.GetDirectoryName(sourcePath) ?? string.Empty, suggestedName);
            }
        }
        else
        {
            var topLevel = TopLevel.GetTopLevel(this);
            if (topLevel == null) return;

            var result = await topLevel.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Export stamped PDF",
                SuggestedFileName = suggestedName,
                FileTypeChoices = new[] { new FilePickerFileType("PDF files") { Patterns = new[] { "*.pdf" } } }
            });
            // A cancelled picker returns null and nothing is written.
            if (result == null) return;
            targetPath = result.Path.LocalPath;
        }

        try
        {
            // Reads the working copy when one exists, so the reader never holds the file that is
            // about to be replaced.
            var readerPath = _overwriteOriginalOnSave && !string.IsNullOrWhiteSpace(_workingPath)
                ? _workingPath!
                : sourcePath;
            var outputPath = tempPath ?? targetPath!;
            using var reader = new iTextSharp.text.pdf.PdfReader(readerPath);
            using var fs = new FileStream(outputPath, FileMode.Create, FileAccess.Write);
            using var stamper = new iTextSharp.text.pdf.PdfStamper(reader, fs);

            // Marks from every page are written, not just the visible one. iTextSharp pages are
            // 1-based, hence the +1.
            foreach (var stamp in _stamps)
            {
                var cb = stamper.GetOverContent(stamp.PageIndex + 1);
                WritePdfStamp(cb, stamp);
            }

            stamper.Close();

            if (tempPath != null)
                await ReplaceFileWithRetryAsync(tempPath, targetPath!);

            StatusText($"Saved {Path.GetFileName(targetPath)}");
        }
        catch (Exception ex)
        {
            // Removes a partial side file so a failed save leaves only the original.
            if (tempPath != null && File.Exists(tempPath))
            {
                try { File.Delete(tempPath); }
                catch (Exception deleteEx) { PdfGeneratorAvalonia.Services.AppLog.Warning("stamper.temp_cleanup_failed", "Could not delete a temporary stamped PDF.", deleteEx, new { tempPath }); }
            }
            StatusText(ex.Message);
        }
    }

    private static async Task ReplaceFileWithRetryAsync(string sourcePath, string targetPath)
    {
        Exception? lastError = null;
        // Up to six attempts with 150 ms pauses, roughly a second in total. The last error is
        // rethrown if all of them fail.
        for (var attempt = 0; attempt < 6; attempt++)
        {
            try
            {
                // Moves with overwrite, which replaces the target in one step, so a failure leaves
                // the original in place and is retried on the next pass.
                File.Move(sourcePath, targetPath, overwrite: true);
                return;
            }
            catch (Exception ex)
            {
                lastError = ex;
                // Forces collection and finalizers before retrying, so that objects no longer
                // referenced can release what they hold.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
                await Task.Delay(150);
            }
        }

        throw lastError ?? new IOException("Failed to replace the original file.");
    }

    private string? CreateWorkingCopy(string sourcePath)
    {
        try
        {
            var tempDir = Path.Combine(Path.GetTempPath(), "ValsaLin");
            Directory.CreateDirectory(tempDir);
            // A GUID prefix keeps copies of files with the same name from colliding.
            var workingPath = Path.Combine(tempDir, $"{Guid.NewGuid():N}_{Path.GetFileName(sourcePath)}");
            File.Copy(sourcePath, workingPath, overwrite: true);
            return workingPath;
        }
        catch (Exception ex)
        {
            PdfGeneratorAvalonia.Services.AppLog.Warning("stamper.working_copy_failed", "Could not create a working copy for the PDF.", ex, new { sourcePath });
            // Null tells LoadDocument to fall back to the original path.
            return null;
        }
    }

    private void ReleaseWorkingCopy()
    {
        if (string.IsNullOrWhiteSpace(_workingPath)) return;
        try
        {
            if (File.Exists(_workingPath))
                File.Delete(_workingPath);
        }
        catch (Exception ex)
        {
            PdfGeneratorAvalonia.Services.AppLog.Warning("stamper.working_copy_cleanup_failed", "Could not delete a stamper working copy.", ex, new { path = _workingPath });
        }
        finally
        {
            // Cleared even when deletion fails, so a stale path is never reused.
            _workingPath = null;
        }
    }

    /// <summary>
    /// iTextSharp uses the same bottom-left point coordinates as StampInfo, so X and Y are used
    /// without conversion.
    /// </summary>
    private static void WritePdfStamp(iTextSharp.text.pdf.PdfContentByte cb, StampInfo s)
    {
        var x = s.PdfX;
        var y = s.PdfY;
        var r = s.RadiusPt;

        if (s.Type == StampType.Black)
        {
            cb.SetColorFill(iTextSharp.text.BaseColor.Black);
            cb.Circle(x, y, r);
            cb.Fill();
            return;
        }

        // Lettered marks first get an opaque white disc that covers the printed bubble, then a
        // black outline with the same 12% width as the on-screen border.
        cb.SetColorFill(iTextSharp.text.BaseColor.White);
        cb.Circle(x, y, r);
        cb.FillStroke();
        cb.SetColorStroke(iTextSharp.text.BaseColor.Black);
        cb.SetLineWidth(Math.Max(1f, r * 0.12f));
        cb.Circle(x, y, r);
        cb.Stroke();

        // Font size is at least 6 pt. A 7 pt radius gives 8.4 pt.
        var font = iTextSharp.text.FontFactory.GetFont("Helvetica-Bold", Math.Max(6f, r * 1.2f), iTextSharp.text.BaseColor.Black);
        // Centres the letter horizontally on the mark and lowers its baseline slightly by 12% of
        // the radius.
        iTextSharp.text.pdf.ColumnText.ShowTextAligned(cb, iTextSharp.text.Element.ALIGN_CENTER, new iTextSharp.text.Phrase(s.Type.ToString(), font), x, y - (r * 0.12f), 0);
    }

    private void PushUndo()
    {
        _undoStack.Push(CloneStamps(_stamps));
    }

    private void RestoreStampState(List<StampInfo> state)
    {
        _stamps.Clear();
        // Clones again so the stored snapshot is never shared with the live list.
        _stamps.AddRange(state.Select(s => s.Clone()));
        RefreshOverlay();
    }

    private static List<StampInfo> CloneStamps(IEnumerable<StampInfo> stamps) => stamps.Select(s => s.Clone()).ToList();

    private static float Dist(float x1, float y1, float x2, float y2)
    {
        var dx = x1 - x2;
        var dy = y1 - y2;
        return MathF.Sqrt((dx * dx) + (dy * dy));
    }

    private void UpdateLabels()
    {
        // Shows 1 page when nothing is loaded. The stamp count covers only the current page.
        var pageCount = _pdf?.PageCount ?? 1;
        var count = _stamps.Count(s => s.PageIndex == _pageIndex);
        ZoomLabel.Text = $"{(int)_zoomPercent}%";
        FooterPageLabel.Text = $"Page {_pageIndex + 1} / {pageCount}";
        FooterZoomLabel.Text = $"Zoom {(int)_zoomPercent}%";
        FooterToolLabel.Text = _eraserMode ? "Tool: Eraser" : "Tool: Stamper";
        FooterSizeLabel.Text = $"Size: {(int)_stampRadiusPt}";
        FooterStatusLabel.Text = _eraserMode ? "Erase mode active" : $"Selected: {_stampType}  |  Stamps: {count}";
    }

    private void StatusText(string text) => FooterStatusLabel.Text = text;

    private static Avalonia.Media.Imaging.Bitmap ToAvaloniaBitmap(System.Drawing.Bitmap bitmap)
    {
        // Converts through an in-memory PNG, which the Avalonia Bitmap constructor can decode.
        using var ms = new MemoryStream();
        bitmap.Save(ms, ImageFormat.Png);
        ms.Position = 0;
        return new Avalonia.Media.Imaging.Bitmap(ms);
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        // Releases the document, bitmaps and working copy when the page leaves the visual tree.
        _pdf?.Dispose();
        _pageBitmap?.Dispose();
        _avaloniaBitmap?.Dispose();
        ReleaseWorkingCopy();
    }
}
