/*
 * Backs the calibration view: loads a PDF with Pdfium, renders the chosen page to a bitmap, and
 * lets the user drag out alignment rectangles and four keyed model ellipses on a transparent
 * canvas laid over that bitmap. Every shape is stored in PDF points, so pointer positions go
 * through ScreenToPdf on the way in and PdfToScreenRect on the way out, and RefreshOverlay and
 * RefreshRightPanel rebuild their visuals from the _boxes and _circles collections after each
 * change. Each edit first pushes a snapshot for undo and then rewrites the shared profile file
 * through SaveAlignmentProfile, which the constructor and LoadPdfAsync read back. The Save button
 * writes the same JSON shape to a user-chosen file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using PdfiumViewer;
using PdfGeneratorAvalonia.Services;
using AvBitmap = Avalonia.Media.Imaging.Bitmap;
using SysBitmap = System.Drawing.Bitmap;

namespace PdfGeneratorAvalonia.Controls
{
    public partial class CalibrationPage : UserControl
    {
        /// <summary>
        /// Page bitmaps are rendered at this resolution; with 72 points per inch, a 612 × 792 pt
        /// page becomes 1275 × 1650 pixels.
        /// </summary>
        private const float RenderDpi = 150f;

        /// <summary>
        /// Current document; replaced and disposed when another PDF is loaded or the control leaves
        /// the visual tree.
        /// </summary>
        private PdfDocument _pdf;
        private string _pdfPath;
        private int _pageIndex;
        /// <summary>
        /// Pixel size of this System.Drawing bitmap is the reference for converting between canvas
        /// pixels and PDF points.
        /// </summary>
        private SysBitmap _pageSdBmp;
        private AvBitmap _pageAvBmp;
        /// <summary>
        /// Size of the current page in points, refreshed by every page render and written into the
        /// saved profile.
        /// </summary>
        private double _pageWidthPt;
        private double _pageHeightPt;
        /// <summary>
        /// Zoom factor kept between 0.1 and 5 by ApplyZoom and reapplied after each page render.
        /// </summary>
        private double _zoom = 1d;

        /// <summary>
        /// Defaults to AlignBox (enum value 0), so dragging before any tool button is clicked
        /// creates alignment boxes.
        /// </summary>
        private CalibTool _tool;
        private bool _drawing;
        /// <summary>
        /// Both drag corners are kept in PDF points, not screen pixels.
        /// </summary>
        private Point _drawStartPdf;
        private Point _drawCurrentPdf;

        private readonly List<AlignBox> _boxes = new List<AlignBox>();
        /// <summary>
        /// Keyed by "A" to "D"; drawing with a model tool overwrites any existing entry for that
        /// key, so there is at most one ellipse per model.
        /// </summary>
        private readonly Dictionary<string, ModelCircleData> _circles = new Dictionary<string, ModelCircleData>();
        /// <summary>
        /// Each snapshot holds the shapes as they were before one edit; any new edit clears the
        /// redo stack through PushUndo.
        /// </summary>
        private readonly Stack<CalibSnapshot> _undoStack = new Stack<CalibSnapshot>();
        private readonly Stack<CalibSnapshot> _redoStack = new Stack<CalibSnapshot>();
        /// <summary>
        /// One thumbnail per page, in page order, so the page index doubles as the cache index.
        /// </summary>
        private readonly List<AvBitmap> _thumbCache = new List<AvBitmap>();

        public CalibrationPage()
        {
            InitializeComponent();
            // Fills the side panel with its empty placeholders before any profile is read.
            RefreshRightPanel();
            // With no PDF loaded the page bitmap is null, so stored shapes are drawn with their
            // point values used directly as canvas coordinates.
            LoadPersistedAlignmentPreview();
        }

        private async void OpenPdfButton_Click(object sender, RoutedEventArgs e)
        {
            var topLevel = TopLevel.GetTopLevel(this);
            if (topLevel == null)
                return;

            var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Open Bubble Sheet PDF",
                AllowMultiple = false,
                FileTypeFilter = new[]
                {
                    new FilePickerFileType("PDF") { Patterns = new[] { "*.pdf" } }
                }
            });
            if (files.Count == 0)
                return;

            // Path.LocalPath turns the picker's file URI into a file-system path for Pdfium.
            await LoadPdfAsync(files[0].Path.LocalPath);
        }

        private async Task LoadPdfAsync(string path)
        {
            SetStatus("Loading...");
            // All state tied to the previous document is discarded before the new one is opened,
            // including undo history, and the page list that shows its thumbnails is emptied.
            _pdf?.Dispose();
            _pdf = null;
            foreach (var thumb in _thumbCache)
                thumb?.Dispose();
            _thumbCache.Clear();
            RefreshPageList();
            _boxes.Clear();
            _circles.Clear();
            _undoStack.Clear();
            _redoStack.Clear();
            _pageIndex = 0;
            _pdfPath = path;

            try
            {
                // Opening the file runs off the UI thread; a failure here or in any later step
                // lands in the catch and only updates the status text.
                _pdf = await Task.Run(() => PdfDocument.Load(path));
                FileNameText.Text = System.IO.Path.GetFileName(path);
                // Restores shapes from the first readable stored profile, replacing the ones just
                // cleared.
                LoadPersistedAlignmentForCurrentPage();

                // Thumbnails are rendered one page at a time on a worker thread and awaited in
                // order, so the cache index always matches the page index.
                for (int i = 0; i < _pdf.PageCount; i++)
                {
                    int idx = i;
                    var thumb = await Task.Run(() => RenderThumb(idx));
                    _thumbCache.Add(thumb);
                }

                // The page must be rendered before the list is built so the selection highlight
                // and page size shown are those of page 0.
                await RenderCurrentPageAsync();
                RefreshPageList();
                RefreshRightPanel();
                SetStatus($"Loaded — {_pdf.PageCount} pages");
            }
            catch (Exception ex)
            {
                SetStatus("Error: " + ex.Message);
            }
        }

        private void AlignBoxModeButton_Click(object sender, RoutedEventArgs e)
        {
            SelectTool(CalibTool.AlignBox);
        }

        private void ModelButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender == ModelAButton)
            {
                SelectTool(CalibTool.ModelA);
                return;
            }
            if (sender == ModelBButton)
            {
                SelectTool(CalibTool.ModelB);
                return;
            }
            if (sender == ModelCButton)
            {
                SelectTool(CalibTool.ModelC);
                return;
            }
            if (sender == ModelDButton)
                SelectTool(CalibTool.ModelD);
        }

        private void ZoomInButton_Click(object sender, RoutedEventArgs e)
        {
            // 1.25 and 0.8 are reciprocals, so one zoom in followed by one zoom out returns to the
            // previous factor.
            ApplyZoom(_zoom * 1.25);
        }

        private void ZoomOutButton_Click(object sender, RoutedEventArgs e)
        {
            ApplyZoom(_zoom * 0.8);
        }

        private void FitButton_Click(object sender, RoutedEventArgs e)
        {
            FitToView();
        }

        private void UndoButton_Click(object sender, RoutedEventArgs e)
        {
            if (_undoStack.Count == 0)
                return;

            // The current state goes onto the redo stack before the older one is restored, so Redo
            // can step forward again.
            _redoStack.Push(Snapshot());
            RestoreSnapshot(_undoStack.Pop());
            RefreshOverlay();
            RefreshRightPanel();
            // Passing null makes SaveAlignmentProfile build the JSON from the restored
            // collections.
            SaveAlignmentProfile(null);
        }

        private void RedoButton_Click(object sender, RoutedEventArgs e)
        {
            if (_redoStack.Count == 0)
                return;

            _undoStack.Push(Snapshot());
            RestoreSnapshot(_redoStack.Pop());
            RefreshOverlay();
            RefreshRightPanel();
            SaveAlignmentProfile(null);
        }

        private void ClearAllButton_Click(object sender, RoutedEventArgs e)
        {
            // Clearing is undoable because the state is pushed before the collections are emptied.
            PushUndo();
            _boxes.Clear();
            _circles.Clear();
            RefreshOverlay();
            RefreshRightPanel();
            SaveAlignmentProfile(null);
            SetStatus("Cleared all annotations.");
        }

        private async void ExportJsonButton_Click(object sender, RoutedEventArgs e)
        {
            var topLevel = TopLevel.GetTopLevel(this);
            if (topLevel == null)
                return;

            var file = await topLevel.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Save Alignment JSON",
                SuggestedFileName = "alignment.json",
                FileTypeChoices = new[]
                {
                    new FilePickerFileType("JSON") { Patterns = new[] { "*.json" } }
                }
            });
            if (file == null)
                return;

            try
            {
                // Coordinates are rounded to three decimals; each model entry adds its centre and
                // a radius, the mean of half-width and half-height, e.g. width 20 and height 16
                // give radius 9.
                var profile = new
                {
                    pageWidthPt = Math.Round(_pageWidthPt, 3),
                    pageHeightPt = Math.Round(_pageHeightPt, 3),
                    alignmentBoxes = _boxes.Select(b => new
                    {
                        label = b.Label,
                        x = Math.Round(b.X, 3),
                        y = Math.Round(b.Y, 3),
                        width = Math.Round(b.Width, 3),
                        height = Math.Round(b.Height, 3)
                    }).ToArray(),
                    modelCircles = _circles.ToDictionary(kv => kv.Key, kv => new
                    {
                        x = Math.Round(kv.Value.X, 3),
                        y = Math.Round(kv.Value.Y, 3),
                        width = Math.Round(kv.Value.Width, 3),
                        height = Math.Round(kv.Value.Height, 3),
                        centerX = Math.Round(kv.Value.X + kv.Value.Width / 2d, 3),
                        centerY = Math.Round(kv.Value.Y + kv.Value.Height / 2d, 3),
                        radius = Math.Round((kv.Value.Width + kv.Value.Height) / 4d, 3)
                    })
                };

                // Built in memory first, so nothing is written if serialization fails.
                string json = JsonSerializer.Serialize(profile, new JsonSerializerOptions { WriteIndented = true });
                await File.WriteAllTextAsync(file.Path.LocalPath, json, Encoding.UTF8);
                // Handing over the exported text makes the automatically stored profile identical
                // to the file just saved.
                SaveAlignmentProfile(json);
                SetStatus("Exported: " + System.IO.Path.GetFileName(file.Path.LocalPath));
            }
            catch (Exception ex)
            {
                SetStatus("Export error: " + ex.Message);
            }
        }

        /// <summary>
        /// Only the Align button gets a highlighted background; the model chips keep their own
        /// colors whichever tool is chosen.
        /// </summary>
        private void SelectTool(CalibTool tool)
        {
            _tool = tool;
            bool isAlign = tool == CalibTool.AlignBox;
            AlignBoxModeButton.Background = new SolidColorBrush(isAlign ? Color.Parse("#D9FBEA") : Color.Parse("#FFFFFF"));
            AlignBoxModeButton.BorderBrush = new SolidColorBrush(isAlign ? Color.Parse("#00C46F") : Color.Parse("#DCE3EA"));

            // The hint tells the user what a drag will create with the chosen tool.
            ViewerHintText.Text = tool switch
            {
                CalibTool.AlignBox => "Drag to draw an alignment box",
                CalibTool.ModelA => "Drag to draw Model A circle",
                CalibTool.ModelB => "Drag to draw Model B circle",
                CalibTool.ModelC => "Drag to draw Model C circle",
                CalibTool.ModelD => "Drag to draw Model D circle",
                _ => ""
            };
        }

        private void PageSearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            RefreshPageList();
        }

        /// <summary>
        /// Rebuilds every row on each call, so it must run again after the search text, the
        /// selected page or the loaded document changes.
        /// </summary>
        private void RefreshPageList()
        {
            PageListPanel.Children.Clear();
            if (_pdf == null)
                return;

            // Matching is a case-insensitive substring test on "Page N", so typing "2" keeps pages
            // 2, 12, 20 and so on, and "page" keeps every page.
            string filter = PageSearchBox.Text?.ToLowerInvariant() ?? "";

            for (int i = 0; i < _pdf.PageCount; i++)
            {
                string label = $"Page {i + 1}";
                if (!string.IsNullOrEmpty(filter) && !label.ToLowerInvariant().Contains(filter))
                    continue;

                int idx = i;
                // Compares against the page index at build time, which is why a click rebuilds the
                // list to move the highlight.
                bool selected = i == _pageIndex;

                var thumb = new Image
                {
                    Width = 36,
                    Height = 50,
                    Stretch = Stretch.Fill,
                    Source = idx < _thumbCache.Count ? _thumbCache[idx] : null
                };

                var text = new TextBlock
                {
                    Text = label,
                    FontSize = 9,
                    Foreground = new SolidColorBrush(Color.Parse("#1F2937")),
                    VerticalAlignment = VerticalAlignment.Center
                };

                var row = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Margin = new Thickness(8, 4)
                };
                row.Children.Add(thumb);
                row.Children.Add(text);

                var item = new Border
                {
                    Background = selected
                        ? new SolidColorBrush(Color.Parse("#E6FBF2"))
                        : new SolidColorBrush(Color.Parse("#FFFFFF")),
                    BorderBrush = new SolidColorBrush(selected ? Color.Parse("#A7F3D0") : Color.Parse("#F1F5F9")),
                    BorderThickness = new Thickness(0, 0, 0, 1),
                    Child = row,
                    Cursor = new Cursor(StandardCursorType.Hand)
                };
                item.PointerPressed += async (_, _) =>
                {
                    // The captured copy idx is used, because the loop variable has moved on by the
                    // time the handler runs.
                    _pageIndex = idx;
                    await RenderCurrentPageAsync();
                    RefreshPageList();
                };

                PageListPanel.Children.Add(item);
            }

            // Shows the document's total page count, not the number of rows left after filtering.
            PagesCountBadge.Text = (_pdf?.PageCount ?? 0).ToString();
        }

        private async Task RenderCurrentPageAsync()
        {
            if (_pdf == null)
                return;

            // Page sizes are in points; they set the scale used for all shape conversions on this
            // page.
            var size = _pdf.PageSizes[_pageIndex];
            _pageWidthPt = size.Width;
            _pageHeightPt = size.Height;

            // Points to pixels at RenderDpi, at least 1 pixel; e.g. 612 pt × 150 / 72 = 1275.
            int w = Math.Max(1, (int)(size.Width * RenderDpi / 72f));
            int h = Math.Max(1, (int)(size.Height * RenderDpi / 72f));

            var rendered = await Task.Run(() =>
            {
                // Rendering and the PNG conversion both run on a worker thread, and the tuple
                // carries both bitmaps back to the UI thread.
                var sd = (SysBitmap)_pdf.Render(_pageIndex, w, h, RenderDpi, RenderDpi, false);
                var av = ToAvaloniaBitmap(sd);
                return (sd, av);
            });

            // The previous page's bitmaps, owned solely by these fields, are disposed only once
            // replaced: until then the image shows them, and an overlapping render replaces them
            // in turn.
            _pageSdBmp?.Dispose();
            _pageAvBmp?.Dispose();
            _pageSdBmp = rendered.sd;
            _pageAvBmp = rendered.av;

            PageImage.Source = _pageAvBmp;
            PageImage.Width = w;
            PageImage.Height = h;
            ViewerHost.Width = w;
            ViewerHost.Height = h;
            // The canvas matches the bitmap's pixel size, so pointer positions on it are page
            // pixels whatever the zoom.
            OverlayCanvas.Width = w;
            OverlayCanvas.Height = h;

            ZoomLabel.Text = $"{(int)(_zoom * 100)}%";
            StatusPageSizeText.Text = $"{_pageWidthPt:F0} × {_pageHeightPt:F0} pt";
            StatusDpiText.Text = $"DPI: {RenderDpi}";
            StatusFileText.Text = System.IO.Path.GetFileName(_pdfPath ?? "");

            // Reapplies the kept zoom to the new page and redraws shapes with the new page's
            // point-to-pixel scale.
            ApplyZoom(_zoom);
            RefreshOverlay();
        }

        private AvBitmap RenderThumb(int pageIdx)
        {
            // Without a document a 1 × 1 placeholder is returned instead of touching PageSizes.
            if (_pdf == null)
            {
                using (var empty = new SysBitmap(1, 1))
                    return ToAvaloniaBitmap(empty);
            }

            var size = _pdf.PageSizes[pageIdx];
            // The DPI is chosen so the thumbnail is exactly 48 pixels wide; e.g. a 612 × 792 pt
            // page gives about 5.65 DPI and a height of 62 pixels.
            float dpi = 48f * 72f / size.Width;
            int w = 48;
            int h = Math.Max(1, (int)(size.Height * dpi / 72f));

            var sd = (SysBitmap)_pdf.Render(pageIdx, w, h, dpi, dpi, false);
            var av = ToAvaloniaBitmap(sd);
            // The System.Drawing bitmap is only an intermediate here, so it is disposed once
            // converted.
            sd.Dispose();
            return av;
        }

        private void ApplyZoom(double zoom)
        {
            // The factor is stored even with no page shown, so a later render uses it.
            _zoom = Math.Clamp(zoom, 0.1, 5d);
            if (_pageAvBmp == null)
                return;

            double w = _pageAvBmp.Size.Width * _zoom;
            double h = _pageAvBmp.Size.Height * _zoom;

            // The scale is a render transform and does not change layout, so the host is also
            // given the scaled size to give the ScrollViewer a matching extent.
            ViewerHost.RenderTransform = new ScaleTransform(_zoom, _zoom);
            ViewerHost.Width = w;
            ViewerHost.Height = h;
            ZoomLabel.Text = $"{(int)(_zoom * 100)}%";
        }

        private void FitToView()
        {
            if (_pageAvBmp == null)
                return;

            // 20 pixels of slack are left around the page inside the viewer.
            double availW = ViewerScrollViewer.Bounds.Width - 20;
            double availH = ViewerScrollViewer.Bounds.Height - 20;
            double scaleW = availW / _pageAvBmp.Size.Width;
            double scaleH = availH / _pageAvBmp.Size.Height;
            // The smaller of the two factors makes the whole page fit; e.g. a 780 × 580 space and
            // a 1275 × 1650 page give min(0.612, 0.352), i.e. 35%.
            ApplyZoom(Math.Min(scaleW, scaleH));
        }

        private void OverlayCanvas_PointerPressed(object sender, PointerPressedEventArgs e)
        {
            // Without a rendered page there is no scale for converting pointer positions, so
            // clicks are ignored.
            if (_pageSdBmp == null)
                return;

            var pdfPt = ScreenToPdf(e.GetPosition(OverlayCanvas));

            // A right click only removes a shape under the pointer and never starts a drag.
            if (e.GetCurrentPoint(OverlayCanvas).Properties.IsRightButtonPressed)
            {
                TryRemoveAt(pdfPt);
                return;
            }

            _drawing = true;
            _drawStartPdf = pdfPt;
            _drawCurrentPdf = pdfPt;
            // Capturing the pointer keeps move and release events coming to the canvas even when
            // the drag leaves it.
            e.Pointer.Capture(OverlayCanvas);
        }

        private void OverlayCanvas_PointerMoved(object sender, PointerEventArgs e)
        {
            if (!_drawing)
                return;

            _drawCurrentPdf = ScreenToPdf(e.GetPosition(OverlayCanvas));
            // Each move redraws the whole overlay so the dashed preview follows the pointer.
            RefreshOverlay();
        }

        private void OverlayCanvas_PointerReleased(object sender, PointerReleasedEventArgs e)
        {
            if (!_drawing)
                return;

            _drawing = false;
            e.Pointer.Capture(null);
            _drawCurrentPdf = ScreenToPdf(e.GetPosition(OverlayCanvas));

            // Normalizes the drag so x, y is the top-left corner whichever direction the user
            // dragged.
            double x = Math.Min(_drawStartPdf.X, _drawCurrentPdf.X);
            double y = Math.Min(_drawStartPdf.Y, _drawCurrentPdf.Y);
            double w = Math.Abs(_drawCurrentPdf.X - _drawStartPdf.X);
            double h = Math.Abs(_drawCurrentPdf.Y - _drawStartPdf.Y);

            // Drags under 2 points in either direction count as clicks and create nothing, and no
            // undo entry is pushed for them.
            if (w < 2 || h < 2)
                return;

            PushUndo();

            if (_tool == CalibTool.AlignBox)
            {
                // The label uses the count at creation and is not renumbered when boxes are later
                // removed.
                _boxes.Add(new AlignBox($"Box {_boxes.Count + 1}", x, y, w, h));
            }
            else
            {
                // The fallback arm maps ModelD, and any other value, to "D".
                string key = _tool switch
                {
                    CalibTool.ModelA => "A",
                    CalibTool.ModelB => "B",
                    CalibTool.ModelC => "C",
                    _ => "D"
                };
                _circles[key] = new ModelCircleData(x, y, w, h);
            }

            RefreshOverlay();
            RefreshRightPanel();
            SaveAlignmentProfile(null);
        }

        private void RefreshOverlay()
        {
            OverlayCanvas.Children.Clear();

            // The number badge is the box's current list position plus one, which can differ from
            // its stored label after removals.
            for (int i = 0; i < _boxes.Count; i++)
            {
                var box = _boxes[i];
                var r = PdfToScreenRect(box.X, box.Y, box.Width, box.Height);

                var rect = new Rectangle
                {
                    Width = r.Width,
                    Height = r.Height,
                    Fill = new SolidColorBrush(WithAlpha(Color.Parse("#007A52"), 50)),
                    Stroke = new SolidColorBrush(Color.Parse("#00C2A8")),
                    StrokeThickness = 2
                };
                Canvas.SetLeft(rect, r.X);
                Canvas.SetTop(rect, r.Y);
                OverlayCanvas.Children.Add(rect);

                var badge = new TextBlock
                {
                    Text = (i + 1).ToString(),
                    FontSize = 10,
                    FontWeight = FontWeight.Bold,
                    Foreground = new SolidColorBrush(Colors.White),
                    Background = new SolidColorBrush(Color.Parse("#00C2A8")),
                    Padding = new Thickness(2, 0)
                };
                Canvas.SetLeft(badge, r.X + 2);
                Canvas.SetTop(badge, r.Y + 2);
                OverlayCanvas.Children.Add(badge);
            }

            // These colors match the toolbar's model chips.
            var modelColors = new Dictionary<string, string>
            {
                ["A"] = "#DC2626",
                ["B"] = "#16A34A",
                ["C"] = "#00C46F",
                ["D"] = "#D97706"
            };

            foreach (var (key, circle) in _circles)
            {
                var r = PdfToScreenRect(circle.X, circle.Y, circle.Width, circle.Height);
                // Keys other than A to D, possible from a loaded profile, are drawn in grey.
                string hex = modelColors.TryGetValue(key, out var c) ? c : "#888888";

                var ellipse = new Ellipse
                {
                    Width = r.Width,
                    Height = r.Height,
                    Fill = new SolidColorBrush(WithAlpha(Color.Parse(hex), 50)),
                    Stroke = new SolidColorBrush(Color.Parse(hex)),
                    StrokeThickness = 2.5
                };
                Canvas.SetLeft(ellipse, r.X);
                Canvas.SetTop(ellipse, r.Y);
                OverlayCanvas.Children.Add(ellipse);

                var label = new TextBlock
                {
                    Text = key,
                    FontSize = 10,
                    FontWeight = FontWeight.Bold,
                    Foreground = new SolidColorBrush(Color.Parse(hex))
                };
                // Shifts the letter left and up from the ellipse's centre so it sits roughly in
                // the middle.
                Canvas.SetLeft(label, r.X + r.Width / 2 - 5);
                Canvas.SetTop(label, r.Y + r.Height / 2 - 8);
                OverlayCanvas.Children.Add(label);
            }

            // The dashed preview is only drawn while a drag is in progress.
            if (!_drawing)
                return;

            double x = Math.Min(_drawStartPdf.X, _drawCurrentPdf.X);
            double y = Math.Min(_drawStartPdf.Y, _drawCurrentPdf.Y);
            double w = Math.Abs(_drawCurrentPdf.X - _drawStartPdf.X);
            double h = Math.Abs(_drawCurrentPdf.Y - _drawStartPdf.Y);
            var pr = PdfToScreenRect(x, y, w, h);

            if (_tool == CalibTool.AlignBox)
            {
                var preview = new Rectangle
                {
                    Width = Math.Max(1, pr.Width),
                    Height = Math.Max(1, pr.Height),
                    Fill = new SolidColorBrush(WithAlpha(Color.Parse("#00C2A8"), 25)),
                    Stroke = new SolidColorBrush(Color.Parse("#00C2A8")),
                    StrokeThickness = 1.5,
                    StrokeDashArray = new AvaloniaList<double> { 4, 3 }
                };
                Canvas.SetLeft(preview, pr.X);
                Canvas.SetTop(preview, pr.Y);
                OverlayCanvas.Children.Add(preview);
                return;
            }

            string toolKey = _tool switch
            {
                CalibTool.ModelA => "A",
                CalibTool.ModelB => "B",
                CalibTool.ModelC => "C",
                _ => "D"
            };
            string previewHex = modelColors.TryGetValue(toolKey, out var pc) ? pc : "#888888";

            var previewEllipse = new Ellipse
            {
                Width = Math.Max(1, pr.Width),
                Height = Math.Max(1, pr.Height),
                Fill = new SolidColorBrush(WithAlpha(Color.Parse(previewHex), 25)),
                Stroke = new SolidColorBrush(Color.Parse(previewHex)),
                StrokeThickness = 1.5,
                StrokeDashArray = new AvaloniaList<double> { 4, 3 }
            };
            Canvas.SetLeft(previewEllipse, pr.X);
            Canvas.SetTop(previewEllipse, pr.Y);
            OverlayCanvas.Children.Add(previewEllipse);
        }

        private void RefreshRightPanel()
        {
            AlignBoxListPanel.Children.Clear();
            ModelCirclesPanel.Children.Clear();

            if (_boxes.Count == 0)
            {
                AlignBoxListPanel.Children.Add(new TextBlock
                {
                    Text = "No boxes yet",
                    FontSize = 9,
                    Foreground = new SolidColorBrush(Color.Parse("#94A3B8")),
                    Margin = new Thickness(0, 2)
                });
            }
            else
            {
                for (int i = 0; i < _boxes.Count; i++)
                {
                    var b = _boxes[i];
                    var row = MakeAnnotationRow("■", Color.Parse("#00C2A8"), b.Label,
                        $"({b.X:F0}, {b.Y:F0})  {b.Width:F0}×{b.Height:F0}");
                    AlignBoxListPanel.Children.Add(row);
                }
            }

            // All four models always get a row, with a dash when a model has no ellipse.
            var models = new (string Key, string Hex)[]
            {
                ("A", "#DC2626"),
                ("B", "#16A34A"),
                ("C", "#00C46F"),
                ("D", "#D97706")
            };

            foreach (var (key, hex) in models)
            {
                string coords = _circles.TryGetValue(key, out var c)
                    ? $"({c.X:F0}, {c.Y:F0})  r≈{(c.Width + c.Height) / 4:F0}"
                    : "—";
                var row = MakeAnnotationRow("●", Color.Parse(hex), "Model " + key, coords);
                ModelCirclesPanel.Children.Add(row);
            }
        }

        private static Border MakeAnnotationRow(string dotChar, Color dotColor, string name, string coords)
        {
            var dot = new TextBlock
            {
                Text = dotChar,
                Foreground = new SolidColorBrush(dotColor),
                FontSize = 11,
                Width = 14,
                VerticalAlignment = VerticalAlignment.Center
            };

            var nameText = new TextBlock
            {
                Text = name,
                FontSize = 9,
                FontWeight = FontWeight.SemiBold,
                Foreground = new SolidColorBrush(Color.Parse("#1F2937")),
                VerticalAlignment = VerticalAlignment.Center
            };

            var coordsText = new TextBlock
            {
                Text = coords,
                FontSize = 8,
                Foreground = new SolidColorBrush(Color.Parse("#94A3B8")),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 0, 0)
            };

            var texts = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Margin = new Thickness(0)
            };
            texts.Children.Add(nameText);
            texts.Children.Add(coordsText);

            var content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6
            };
            content.Children.Add(dot);
            content.Children.Add(texts);

            return new Border
            {
                Background = new SolidColorBrush(Color.Parse("#F8FAFC")),
                BorderBrush = new SolidColorBrush(Color.Parse("#E2E8F0")),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(6, 4),
                Margin = new Thickness(0, 0, 0, 2),
                Child = content
            };
        }

        /// <summary>
        /// Scales canvas pixels to points by the ratio of page size to bitmap size; e.g. x = 637.5
        /// on a 1275-pixel-wide bitmap of a 612 pt page gives 306 pt.
        /// </summary>
        private Point ScreenToPdf(Point screen)
        {
            if (_pageSdBmp == null)
                return screen;

            double bmpW = _pageSdBmp.Width;
            double bmpH = _pageSdBmp.Height;
            return new Point(screen.X / bmpW * _pageWidthPt, screen.Y / bmpH * _pageHeightPt);
        }

        /// <summary>
        /// Inverse of ScreenToPdf: multiplies points by pixels-per-point on each axis separately.
        /// </summary>
        private Rect PdfToScreenRect(double x, double y, double w, double h)
        {
            if (_pageSdBmp == null)
                return new Rect(x, y, w, h);

            double sx = _pageSdBmp.Width / _pageWidthPt;
            double sy = _pageSdBmp.Height / _pageHeightPt;
            return new Rect(x * sx, y * sy, w * sx, h * sy);
        }

        private void TryRemoveAt(Point pdfPt)
        {
            // Boxes are searched from the last added down, so the topmost of overlapping boxes is
            // removed, and boxes are checked before any ellipse.
            for (int i = _boxes.Count - 1; i >= 0; i--)
            {
                var b = _boxes[i];
                if (pdfPt.X >= b.X && pdfPt.X <= b.X + b.Width &&
                    pdfPt.Y >= b.Y && pdfPt.Y <= b.Y + b.Height)
                {
                    PushUndo();
                    _boxes.RemoveAt(i);
                    RefreshOverlay();
                    RefreshRightPanel();
                    SaveAlignmentProfile(null);
                    return;
                }
            }

            // Ellipses are hit-tested against their bounding rectangle, so a click just outside
            // the curve but inside the rectangle still removes it; the key list is copied before
            // the loop because the dictionary is changed inside it.
            foreach (var key in _circles.Keys.ToList())
            {
                var c = _circles[key];
                if (pdfPt.X >= c.X && pdfPt.X <= c.X + c.Width &&
                    pdfPt.Y >= c.Y && pdfPt.Y <= c.Y + c.Height)
                {
                    PushUndo();
                    _circles.Remove(key);
                    RefreshOverlay();
                    RefreshRightPanel();
                    SaveAlignmentProfile(null);
                    return;
                }
            }
        }

        /// <summary>
        /// Any new edit invalidates the redo history.
        /// </summary>
        private void PushUndo()
        {
            _undoStack.Push(Snapshot());
            _redoStack.Clear();
        }

        private CalibSnapshot Snapshot()
        {
            // New list and dictionary instances are made so later edits to _boxes and _circles do
            // not change the containers held in the snapshot.
            return new CalibSnapshot(
                new List<AlignBox>(_boxes),
                new Dictionary<string, ModelCircleData>(_circles));
        }

        private void RestoreSnapshot(CalibSnapshot snap)
        {
            _boxes.Clear();
            // Contents are copied into the existing collections instead of swapping them, so the
            // readonly fields keep their instances.
            _boxes.AddRange(snap.Boxes);
            _circles.Clear();
            foreach (var kv in snap.Circles)
                _circles[kv.Key] = kv.Value;
        }

        private void LoadPersistedAlignmentPreview()
        {
            try
            {
                // Any read or parse failure is swallowed and leaves the control with no shapes.
                if (File.Exists(AlignmentProfileStore.ProfilePath))
                    ApplyAlignmentJson(File.ReadAllText(AlignmentProfileStore.ProfilePath, Encoding.UTF8));
            }
            catch
            {
            }
        }

        private void LoadPersistedAlignmentForCurrentPage()
        {
            // Candidate files are tried in order and the first that parses stops the search;
            // unreadable or missing files are skipped.
            foreach (var candidate in AlignmentProfileStore.CandidatePaths)
            {
                try
                {
                    if (!File.Exists(candidate))
                        continue;

                    if (ApplyAlignmentJson(File.ReadAllText(candidate, Encoding.UTF8)))
                        break;
                }
                catch
                {
                }
            }
        }

        private bool ApplyAlignmentJson(string json)
        {
            try
            {
                // Deserialization comes before the collections are cleared, so malformed JSON
                // throws into the catch and leaves the current shapes untouched.
                var model = JsonSerializer.Deserialize<AlignmentJsonModel>(json,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (model == null)
                    return false;

                _boxes.Clear();
                _circles.Clear();

                if (model.alignmentBoxes != null)
                {
                    foreach (var b in model.alignmentBoxes)
                    {
                        // A missing or blank label is replaced by "Box N" from the position the
                        // box is added at.
                        string label = string.IsNullOrWhiteSpace(b.label) ? $"Box {_boxes.Count + 1}" : b.label;
                        _boxes.Add(new AlignBox(label, b.x, b.y, b.width, b.height));
                    }
                }

                if (model.modelCircles != null)
                {
                    // Only the rectangle is read back; the centre and radius written on save are
                    // ignored and recomputed on the next save.
                    foreach (var kv in model.modelCircles)
                        _circles[kv.Key] = new ModelCircleData(kv.Value.x, kv.Value.y, kv.Value.width, kv.Value.height);
                }

                RefreshOverlay();
                RefreshRightPanel();
                // True even if both sections are absent, which still counts as a match for the
                // caller and leaves no shapes.
                return true;
            }
            catch
            {
                return false;
            }
        }

        private void SaveAlignmentProfile(string json = null)
        {
            try
            {
                // The profile's folder is created first so the write does not fail on a first run.
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(AlignmentProfileStore.ProfilePath));

                if (json == null)
                {
                    // Same shape as the export in ExportJsonButton_Click, so the automatic profile
                    // and an exported file can be read by ApplyAlignmentJson alike.
                    var profile = new
                    {
                        pageWidthPt = Math.Round(_pageWidthPt, 3),
                        pageHeightPt = Math.Round(_pageHeightPt, 3),
                        alignmentBoxes = _boxes.Select(b => new
                        {
                            label = b.Label,
                            x = Math.Round(b.X, 3),
                            y = Math.Round(b.Y, 3),
                            width = Math.Round(b.Width, 3),
                            height = Math.Round(b.Height, 3)
                        }).ToArray(),
                        modelCircles = _circles.ToDictionary(kv => kv.Key, kv => new
                        {
                            x = Math.Round(kv.Value.X, 3),
                            y = Math.Round(kv.Value.Y, 3),
                            width = Math.Round(kv.Value.Width, 3),
                            height = Math.Round(kv.Value.Height, 3),
                            centerX = Math.Round(kv.Value.X + kv.Value.Width / 2d, 3),
                            centerY = Math.Round(kv.Value.Y + kv.Value.Height / 2d, 3),
                            radius = Math.Round((kv.Value.Width + kv.Value.Height) / 4d, 3)
                        })
                    };
                    json = JsonSerializer.Serialize(profile, new JsonSerializerOptions { WriteIndented = true });
                }

                // Each call overwrites the whole file; write errors are swallowed so editing
                // continues even if saving fails.
                File.WriteAllText(AlignmentProfileStore.ProfilePath, json, Encoding.UTF8);
            }
            catch
            {
            }
        }

        private void SetStatus(string msg)
        {
            StatusText.Text = msg;
        }

        private static AvBitmap ToAvaloniaBitmap(SysBitmap bmp)
        {
            using (var ms = new MemoryStream())
            {
                // Passes the pixels to Avalonia through an in-memory PNG; the stream is rewound so
                // decoding starts at its beginning.
                bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                ms.Position = 0;
                return new AvBitmap(ms);
            }
        }

        private static Color WithAlpha(Color color, byte alpha)
        {
            // Keeps the RGB channels and replaces only the alpha, used for the translucent fills.
            return Color.FromArgb(alpha, color.R, color.G, color.B);
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnDetachedFromVisualTree(e);
            // Releases the document and every bitmap this control owns when it is removed from the
            // visual tree.
            _pdf?.Dispose();
            _pageSdBmp?.Dispose();
            _pageAvBmp?.Dispose();
            foreach (var thumb in _thumbCache)
                thumb?.Dispose();
        }

        /// <summary>
        /// Undo and redo entry: the box list and the ellipse dictionary as they stood at one
        /// moment.
        /// </summary>
        private record CalibSnapshot(List<AlignBox> Boxes, Dictionary<string, ModelCircleData> Circles);

        /// <summary>
        /// Property names are lower-case to mirror the written JSON, though reading also ignores
        /// case.
        /// </summary>
        private sealed class AlignmentJsonModel
        {
            public double pageWidthPt { get; set; }
            public double pageHeightPt { get; set; }
            public List<AlignmentBoxJson> alignmentBoxes { get; set; }
            public Dictionary<string, AlignmentCircleJson> modelCircles { get; set; }
        }

        private sealed class AlignmentBoxJson
        {
            public double x { get; set; }
            public double y { get; set; }
            public double width { get; set; }
            public double height { get; set; }
            /// <summary>
            /// Defaults to empty so a missing label reaches the blank check in ApplyAlignmentJson
            /// as empty text.
            /// </summary>
            public string label { get; set; } = string.Empty;
        }

        private sealed class AlignmentCircleJson
        {
            public double x { get; set; }
            public double y { get; set; }
            public double width { get; set; }
            public double height { get; set; }
        }

        /// <summary>
        /// The four model values each map to one key, "A" to "D", in the _circles dictionary.
        /// </summary>
        private enum CalibTool
        {
            AlignBox = 0,
            ModelA = 1,
            ModelB = 2,
            ModelC = 3,
            ModelD = 4
        }
    }
}
