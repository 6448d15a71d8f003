/*
 * Drives a two-panel page picker. Loading a PDF with Pdfium renders one thumbnail per page. After
 * every change, both panels are rebuilt from scratch: source cards for pages not yet chosen, and
 * export cards for the ordered source indices in _sorted. Transfer buttons snapshot _sorted
 * through PushUndo before editing it, and undo or redo swap whole list copies between two stacks.
 * Export reads the original file again with iTextSharp and copies pages in the chosen order, or in
 * source order when nothing was chosen. Source selection is keyed by page index, export selection
 * by list position.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Platform.Storage;
using PdfiumViewer;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Color = Avalonia.Media.Color;
using Button = Avalonia.Controls.Button;
using Image = Avalonia.Controls.Image;
using Orientation = Avalonia.Layout.Orientation;
using Bitmap = System.Drawing.Bitmap;

namespace PdfGeneratorAvalonia.Controls
{
    // ─── Data model for one page thumbnail ───────────────────────────────────
    internal sealed class PageThumbData : IDisposable
    {
        /// <summary>
        /// Zero-based page index in the loaded PDF. LoadPdfAsync adds entries in page order, so it
        /// equals the entry's position in _pages. PdfW and PdfH hold the page size in points as
        /// Pdfium reports it.
        /// </summary>
        public int SourceIndex { get; init; }
        public float PdfW { get; init; }
        public float PdfH { get; init; }
        public Bitmap? SdBitmap { get; init; }
        public Avalonia.Media.Imaging.Bitmap? AvBitmap { get; init; }
        /// <summary>
        /// Frees both copies of the thumbnail: the System.Drawing render and the Avalonia bitmap
        /// decoded from it. Called on reload and on detach.
        /// </summary>
        public void Dispose()
        {
            SdBitmap?.Dispose();
            AvBitmap?.Dispose();
        }
    }

    // ─────────────────────────────────────────────────────────────────────────
    public partial class PdfSorterPage : UserControl
    {
        // ── Thumb layout ─────────────────────────────────────────────────────
        private const int ThumbW = 80;
        /// <summary>
        /// Cards always show the thumbnail at 80 by 110 whatever the page's aspect ratio; ThumbDpi
        /// is the points-per-inch divisor used when sizing the render.
        /// </summary>
        private const int ThumbH = 110;
        private const float ThumbDpi = 72f;

        // ── State ─────────────────────────────────────────────────────────────
        private List<PageThumbData> _pages = new();
        /// <summary>
        /// Export order as zero-based source indices. The transfer code keeps each index at most
        /// once, and pages listed here are hidden from the source panel.
        /// </summary>
        private List<int> _sorted = new();
        private readonly HashSet<int> _srcSelected = new();   // selected in source panel
        private readonly HashSet<int> _sortedSelected = new(); // selected in sorted panel by position

        /// <summary>
        /// Each entry is a full copy of _sorted taken before a change. Undo and redo move whole
        /// lists between the two stacks and leave the selection sets untouched.
        /// </summary>
        private readonly Stack<List<int>> _undoStack = new();
        private readonly Stack<List<int>> _redoStack = new();

        // ── PDF document ─────────────────────────────────────────────────────
        private PdfiumViewer.PdfDocument? _pdf;
        /// <summary>
        /// Kept beside _pdf because export reopens the file from this path with iTextSharp and the
        /// status bar reads its size from disk.
        /// </summary>
        private string? _pdfPath;

        // ── Sort vs Copy mode ─────────────────────────────────────────────────
        private bool _sortMode = true;

        // ─────────────────────────────────────────────────────────────────────
        public PdfSorterPage()
        {
            // Must run first, because SetModeHighlight and UpdateStatusBar write to controls named
            // in the markup.
            InitializeComponent();
            SetModeHighlight();
            UpdateStatusBar();
        }

        // ─── Public API ───────────────────────────────────────────────────────
        public void LoadPdfFromExternal(string pdfPath) => _ = LoadPdfAsync(pdfPath);

        // ─── Toolbar handlers ─────────────────────────────────────────────────
        private async void OpenPdfButton_Click(object? sender, RoutedEventArgs e)
        {
            var top = TopLevel.GetTopLevel(this);
            if (top == null) return;
            // Only one local path is passed on. Cancelling the picker yields an empty list and
            // leaves the current document loaded.
            var files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Open PDF",
                AllowMultiple = false,
                FileTypeFilter = new[] { new FilePickerFileType("PDF files") { Patterns = new[] { "*.pdf" } } }
            });
            if (files.Count > 0)
                await LoadPdfAsync(files[0].Path.LocalPath);
        }

        /// <summary>
        /// Save writes beside the original without a dialog, while Export asks for a path; both go
        /// through ExportAsync.
        /// </summary>
        private async void SaveButton_Click(object? sender, RoutedEventArgs e)
            => await ExportAsync(prompt: false);

        private async void ExportButton_Click(object? sender, RoutedEventArgs e)
            => await ExportAsync(prompt: true);

        private void SortModeButton_Click(object? sender, RoutedEventArgs e)
        {
            _sortMode = true;
            SetModeHighlight();
        }

        private void CopyModeButton_Click(object? sender, RoutedEventArgs e)
        {
            // Only switches which button is highlighted; nothing else here reads _sortMode, so
            // transfers and export behave the same in both modes.
            _sortMode = false;
            SetModeHighlight();
            SetStatus("وضع نسخ الجزء — قريباً.");
        }

        private void UndoButton_Click(object? sender, RoutedEventArgs e)
        {
            // Saves a copy of the current list for redo, then adopts the popped snapshot as
            // _sorted itself; it has left the stack, so no further copy is needed.
            if (_undoStack.Count == 0) return;
            _redoStack.Push(new List<int>(_sorted));
            _sorted = _undoStack.Pop();
            RefreshBothPanels();
        }

        private void RedoButton_Click(object? sender, RoutedEventArgs e)
        {
            if (_redoStack.Count == 0) return;
            // Mirror of undo; redo does not clear the undo stack, so repeated redo steps replay in
            // turn.
            _undoStack.Push(new List<int>(_sorted));
            _sorted = _redoStack.Pop();
            RefreshBothPanels();
        }

        // ─── Transfer controls ────────────────────────────────────────────────
        /// <summary>Move selected source pages to the end of the sorted list.</summary>
        private void MoveSelectedButton_Click(object? sender, RoutedEventArgs e)
        {
            // An empty click adds no undo entry, so history stays intact.
            if (_srcSelected.Count == 0) return;
            PushUndo();
            // Keep the pages in increasing source-index order, skipping any already sorted.
            foreach (int idx in _srcSelected.OrderBy(x => x))
                if (!_sorted.Contains(idx))
                    _sorted.Add(idx);
            // Moved pages leave the source panel, so their selection is dropped. Export-panel
            // positions stay valid because pages are only appended.
            _srcSelected.Clear();
            RefreshBothPanels();
        }

        /// <summary>Move ALL source pages to the end of the sorted list.</summary>
        private void MoveAllButton_Click(object? sender, RoutedEventArgs e)
        {
            PushUndo();
            // Rebuilds the list in plain source order, discarding any order already chosen: with
            // four pages and _sorted = [2, 0] it becomes [0, 1, 2, 3]. Undo restores the earlier
            // order.
            _sorted = Enumerable.Range(0, _pages.Count).ToList();
            _srcSelected.Clear();
            _sortedSelected.Clear();
            RefreshBothPanels();
        }

        /// <summary>Remove selected pages from the sorted list (making them appear again in source).</summary>
        private void RemoveSelectedButton_Click(object? sender, RoutedEventArgs e)
        {
            if (_sortedSelected.Count == 0) return;
            PushUndo();
            // Remove in reverse order so indices don't shift
            foreach (int pos in _sortedSelected.OrderByDescending(x => x).ToList())
            {
                // Skips positions past the list end. Example: positions {1, 3} in [5, 2, 7, 0]
                // remove 3 first, giving [5, 2, 7], then 1, giving [5, 7].
                if (pos >= 0 && pos < _sorted.Count)
                    _sorted.RemoveAt(pos);
            }
            _sortedSelected.Clear();
            RefreshBothPanels();
        }

        /// <summary>Remove ALL pages from the sorted list.</summary>
        private void RemoveAllButton_Click(object? sender, RoutedEventArgs e)
        {
            // The snapshot is taken even when the list is already empty, so this always adds an
            // undo step.
            PushUndo();
            _sorted.Clear();
            _srcSelected.Clear();
            _sortedSelected.Clear();
            RefreshBothPanels();
        }

        // ─── Load PDF ─────────────────────────────────────────────────────────
        private async System.Threading.Tasks.Task LoadPdfAsync(string path)
        {
            SetStatus("جارٍ تحميل الملف...");

            // Releases the old document and every thumbnail bitmap, and resets lists, selections
            // and history, before the new file is opened; the cards that show those thumbnails go
            // with them.
            _pdf?.Dispose();
            foreach (var p in _pages) p.Dispose();
            _pages.Clear();
            _sorted.Clear();
            _srcSelected.Clear();
            _sortedSelected.Clear();
            _undoStack.Clear();
            _redoStack.Clear();
            SourceWrapPanel.Children.Clear();
            SortedWrapPanel.Children.Clear();

            _pdfPath = path;

            try
            {
                // Opening runs off the UI thread. The loop below awaits each page in turn, so
                // entries join _pages in page order.
                _pdf = await System.Threading.Tasks.Task.Run(() =>
                    PdfiumViewer.PdfDocument.Load(path));

                for (int i = 0; i < _pdf.PageCount; i++)
                {
                    var sz = _pdf.PageSizes[i];
                    // Pixels per inch chosen so the page width maps to 80 pixels; height in points
                    // times dpi over 72 gives the matching height. For a 612 by 792 point page,
                    // dpi = 80 / 8.5 ≈ 9.41 and th = 792 × 9.41 / 72 ≈ 103.
                    float dpi = (float)ThumbW / (float)(sz.Width / 72.0);
                    int tw = ThumbW;
                    // Math.Max keeps the render at least one pixel tall for very short pages.
                    int th = Math.Max(1, (int)(sz.Height * dpi / ThumbDpi));

                    int idx = i;
                    var (sdBmp, avBmp) = await System.Threading.Tasks.Task.Run(() =>
                    {
                        // Rendering and the PNG round trip in ToAvaloniaBitmap both run on a
                        // worker thread.
                        var sd = (Bitmap)_pdf.Render(idx, tw, th, dpi, dpi, false);
                        var av = ToAvaloniaBitmap(sd);
                        return (sd, av);
                    });

                    _pages.Add(new PageThumbData
                    {
                        SourceIndex = i,
                        PdfW = sz.Width,
                        PdfH = sz.Height,
                        SdBitmap = sdBmp,
                        AvBitmap = avBmp
                    });
                }

                FileNameText.Text = Path.GetFileName(path);
                SetStatus($"تم التحميل — {_pdf.PageCount} صفحة");
                // Panels are built once, after every page is rendered. This also calls
                // UpdateStatusBar, which rewrites the text block SetStatus just used.
                RefreshBothPanels();
            }
            catch (Exception ex)
            {
                // Any failure while opening or rendering ends here. Pages rendered before the
                // failure stay in _pages and are shown, before the error.
                RefreshBothPanels();
                SetStatus("خطأ: " + ex.Message);
            }
        }

        // ─── Panel population ─────────────────────────────────────────────────
        private void RefreshBothPanels()
        {
            // Every list edit calls this because both panels are rebuilt from _sorted; the status
            // bar is updated last.
            RefreshSourcePanel();
            RefreshSortedPanel();
            UpdateStatusBar();
        }

        private void RefreshSourcePanel()
        {
            SourceWrapPanel.Children.Clear();
            // A set makes each membership check constant time while walking all pages.
            var sortedSet = new HashSet<int>(_sorted);
            for (int i = 0; i < _pages.Count; i++)
            {
                // Relies on _pages[i].SourceIndex equalling i, so i doubles as the source index.
                if (sortedSet.Contains(i)) continue;   // already in sorted panel
                // A fresh variable per iteration, so each card's click handler toggles its own
                // page.
                int capturedIndex = i;
                var card = MakeThumbCard(_pages[i], capturedIndex, _srcSelected.Contains(i),
                    isFromSorted: false, onClick: () => ToggleSourceSelect(capturedIndex));
                SourceWrapPanel.Children.Add(card);
            }
            // Correct because _sorted holds no duplicates: 10 pages with 3 chosen shows 7.
            SourceCountBadge.Text = (_pages.Count - sortedSet.Count).ToString();
        }

        private void RefreshSortedPanel()
        {
            SortedWrapPanel.Children.Clear();
            for (int pos = 0; pos < _sorted.Count; pos++)
            {
                // Cards follow export order. Selection here is looked up by position, so a card is
                // highlighted by where it sits, not by which page it shows.
                int srcIdx = _sorted[pos];
                int captPos = pos;
                var page = _pages.FirstOrDefault(p => p.SourceIndex == srcIdx);
                // An index with no loaded page gets no card, though the badge below still counts
                // it.
                if (page == null) continue;
                var card = MakeThumbCard(page, srcIdx, _sortedSelected.Contains(pos),
                    isFromSorted: true, onClick: () => ToggleSortedSelect(captPos));
                SortedWrapPanel.Children.Add(card);
            }
            SortedCountBadge.Text = _sorted.Count.ToString();
        }

        // ─── Thumb card builder ───────────────────────────────────────────────
        private Control MakeThumbCard(PageThumbData page, int sourceIdx,
            bool selected, bool isFromSorted, Action onClick)
        {
            // Stretch.Fill forces the rendered thumbnail into the fixed 80 by 110 box.
            var image = new Image
            {
                Source = page.AvBitmap,
                Width = ThumbW,
                Height = ThumbH,
                Stretch = Avalonia.Media.Stretch.Fill,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            var label = new TextBlock
            {
                Text = (page.SourceIndex + 1).ToString(),
                FontSize = 9,
                Foreground = selected
                    ? new SolidColorBrush(Color.Parse("#00C46F"))
                    : new SolidColorBrush(Color.Parse("#6B7280")),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Avalonia.Thickness(0, 2, 0, 0)
            };
            var inner = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Spacing = 0,
                Children = { image, label }
            };

            // The outer size adds room for padding and the label: 88 by 132 around the 80 by 110
            // image.
            var card = new Border
            {
                Width = ThumbW + 8,
                Height = ThumbH + 22,
                Padding = new Avalonia.Thickness(4, 4, 4, 2),
                Margin = new Avalonia.Thickness(2),
                CornerRadius = new Avalonia.CornerRadius(8),
                Background = selected
                    ? new SolidColorBrush(Color.Parse("#E6FBF2"))
                    : new SolidColorBrush(Color.Parse("#FFFFFF")),
                BorderBrush = selected
                    ? new SolidColorBrush(Color.Parse("#00D97E"))
                    : new SolidColorBrush(Color.Parse("#E2E8F0")),
                BorderThickness = selected
                    ? new Avalonia.Thickness(2)
                    : new Avalonia.Thickness(1),
                Child = inner,
                Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand)
            };

            // Any pointer press toggles selection. The next refresh discards and recreates the
            // card, so handlers are not kept.
            card.PointerPressed += (_, _) => onClick();
            return card;
        }

        // ─── Selection helpers ────────────────────────────────────────────────
        private void ToggleSourceSelect(int sourceIdx)
        {
            // Only the source panel is rebuilt, since the export panel does not show source
            // selection.
            if (_srcSelected.Contains(sourceIdx)) _srcSelected.Remove(sourceIdx);
            else _srcSelected.Add(sourceIdx);
            RefreshSourcePanel();
            UpdateStatusBar();
        }

        private void ToggleSortedSelect(int sortedPos)
        {
            if (_sortedSelected.Contains(sortedPos)) _sortedSelected.Remove(sortedPos);
            else _sortedSelected.Add(sortedPos);
            RefreshSortedPanel();
            UpdateStatusBar();
        }

        // ─── Export ───────────────────────────────────────────────────────────
        private async System.Threading.Tasks.Task ExportAsync(bool prompt)
        {
            // Export needs the loaded document and its path, because pages are copied from the
            // file on disk.
            if (_pdf == null || string.IsNullOrWhiteSpace(_pdfPath))
            {
                SetStatus("افتح ملف PDF أولاً.");
                return;
            }

            // With nothing chosen, every page is exported in source order, so the empty check
            // below only fires for a document with no pages. The chosen order is copied, so a
            // transfer made while the export runs does not change it.
            var order = _sorted.Count > 0 ? _sorted.ToList() : Enumerable.Range(0, _pages.Count).ToList();
            if (order.Count == 0)
            {
                SetStatus("لا توجد صفحات للتصدير.");
                return;
            }

            string outPath;
            // report.pdf gives report_sorted.pdf, placed beside the original on Save or offered as
            // the dialog's suggestion on Export.
            string defaultName = Path.GetFileNameWithoutExtension(_pdfPath) + "_sorted.pdf";

            if (!prompt)
            {
                // "حفظ": save next to original (no dialog)
                outPath = Path.Combine(Path.GetDirectoryName(_pdfPath) ?? string.Empty, defaultName);
            }
            else
            {
                var top = TopLevel.GetTopLevel(this);
                if (top == null) return;

                var saveFile = await top.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
                {
                    Title = "تصدير PDF",
                    SuggestedFileName = defaultName,
                    FileTypeChoices = new[] { new FilePickerFileType("PDF files") { Patterns = new[] { "*.pdf" } } }
                });
                // Cancelling the dialog returns null; nothing is exported and the status text is
                // unchanged.
                if (saveFile == null) return;
                outPath = saveFile.Path.LocalPath;
            }

            SetStatus("جارٍ التصدير...");

            try
            {
                // The copy runs on a worker thread with a second reader of the original file; the
                // Pdfium document is not used here.
                await System.Threading.Tasks.Task.Run(() =>
                {
                    using var reader = new PdfReader(_pdfPath);
                    // FileMode.Create replaces any file already at outPath.
                    using var fs = new FileStream(outPath, FileMode.Create, FileAccess.Write);
                    using var doc = new iTextSharp.text.Document();
                    var copy = new PdfCopy(doc, fs);
                    doc.Open();

                    foreach (var srcIdx in order)
                    {
                        var pageData = _pages.FirstOrDefault(p => p.SourceIndex == srcIdx);
                        if (pageData == null) continue;
                        // iTextSharp numbers pages from one, so source index 0 is page 1.
                        int srcPage1Based = pageData.SourceIndex + 1;
                        copy.AddPage(copy.GetImportedPage(reader, srcPage1Based));
                    }
                    // Closing the document finishes the output; the using declarations then
                    // release document, stream and reader in reverse order.
                    doc.Close();
                });

                SetStatus("تم التصدير: " + Path.GetFileName(outPath));
            }
            catch (Exception ex)
            {
                SetStatus("خطأ في التصدير: " + ex.Message);
            }
        }

        // ─── Undo / Redo ──────────────────────────────────────────────────────
        private void PushUndo()
        {
            // Copies the list so later edits to _sorted cannot alter the snapshot. A new edit
            // clears redo, because the undone states no longer follow from it.
            _undoStack.Push(new List<int>(_sorted));
            _redoStack.Clear();
        }

        // ─── Status bar ───────────────────────────────────────────────────────
        private void UpdateStatusBar()
        {
            int total = _pages.Count;
            long sizeBytes = 0;
            // Size is read from disk on every refresh; a dash is shown when the file is missing or
            // empty.
            if (!string.IsNullOrWhiteSpace(_pdfPath) && System.IO.File.Exists(_pdfPath))
                sizeBytes = new System.IO.FileInfo(_pdfPath).Length;

            StatusTotalText.Text = $"إجمالي الصفحات: {total}";
            StatusSizeText.Text = sizeBytes > 0 ? "الحجم: " + FormatSize(sizeBytes) : "الحجم: —";
            // Sums the selections of both panels.
            int selCount = _srcSelected.Count + _sortedSelected.Count;
            StatusSelectedText.Text = selCount > 0 ? $"محدد: {selCount}" : "صفحة محددة: —";
        }

        /// <summary>
        /// Status messages reuse the selection text block, so the next UpdateStatusBar replaces
        /// them.
        /// </summary>
        private void SetStatus(string msg) => StatusSelectedText.Text = msg;

        // ─── Mode highlight ───────────────────────────────────────────────────
        private void SetModeHighlight()
        {
            var activeColor = Color.Parse("#E6FBF2");
            var activeBorder = Color.Parse("#00C46F");
            var inactive = Color.Parse("#FFFFFF");
            var inactiveBorder = Color.Parse("#DCE3EA");

            // The active mode gets the filled colours and the other is reset, so exactly one
            // button stays highlighted after any mode change.
            SortModeButton.Background = new SolidColorBrush(_sortMode ? activeColor : inactive);
            SortModeButton.BorderBrush = new SolidColorBrush(_sortMode ? activeBorder : inactiveBorder);
            CopyModeButton.Background = new SolidColorBrush(!_sortMode ? activeColor : inactive);
            CopyModeButton.BorderBrush = new SolidColorBrush(!_sortMode ? activeBorder : inactiveBorder);
        }

        // ─── Helpers ──────────────────────────────────────────────────────────
        private static string FormatSize(long bytes)
        {
            // Binary units with at most one decimal place: 1536 gives 1.5 KB and 1048576 gives 1
            // MB.
            if (bytes < 1024) return $"{bytes} B";
            if (bytes < 1024 * 1024) return $"{bytes / 1024.0:0.#} KB";
            return $"{bytes / (1024.0 * 1024.0):0.#} MB";
        }

        private static Avalonia.Media.Imaging.Bitmap ToAvaloniaBitmap(Bitmap bmp)
        {
            using var ms = new MemoryStream();
            // PNG keeps the render lossless. The stream is rewound so Avalonia decodes from its
            // start, and the source bitmap is left for the caller to keep.
            bmp.Save(ms, ImageFormat.Png);
            ms.Position = 0;
            return new Avalonia.Media.Imaging.Bitmap(ms);
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnDetachedFromVisualTree(e);
            // Releases the Pdfium document and every thumbnail when the page leaves the visual
            // tree.
            _pdf?.Dispose();
            _pdf = null;
            foreach (var p in _pages) p.Dispose();
        }

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            // A page attached again after its release loads its file anew, thumbnails and all.
            if (_pdf == null && _pages.Count > 0)
                _ = LoadPdfAsync(_pdfPath!);
        }
    }
}
