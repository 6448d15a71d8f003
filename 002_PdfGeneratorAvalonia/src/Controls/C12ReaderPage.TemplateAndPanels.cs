/*
 * Builds an alignment template from the first usable calibration profile, then solves, inverts and
 * applies plane homographies with a small least-squares solver, and redraws the page list, info
 * panel, model counts and unresolved-page list. These parts share state held in fields: _pages,
 * _analyses keyed by page position, _thumbCache, _pdfCache, _pageIndex and the current page
 * bitmaps. Clicking a page-list row sets _pageIndex, fetches the PDF through the cache, awaits
 * the render, then redraws the page list and the info panel, in that order; clicking an
 * unresolved row opens that page in the stamper. When the control leaves the visual tree, the
 * thumbnails, cached documents and page bitmaps are disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using PdfiumViewer;
using AvPath = Avalonia.Controls.Shapes.Path;
using SdColor = System.Drawing.Color;
using SdGraphics = System.Drawing.Graphics;
using SdBitmap = System.Drawing.Bitmap;
using SdImage = System.Drawing.Image;
using SdInterpolationMode = System.Drawing.Drawing2D.InterpolationMode;

namespace PdfGeneratorAvalonia.Controls
{
    public partial class C12ReaderPage : UserControl
    {
        // ── BUILD TEMPLATE from alignment boxes ──────────────

        private bool TryBuildCalibTemplate(float dpi, out C12TemplateSet? result)
        {
            // The out value starts as null so that every path that returns false without parsing a
            // profile leaves the caller with no template.
            result = null;

            // Candidate paths are tried in order and the first profile that parses with at least
            // four boxes wins. Later candidates are never read.
            foreach (string path in PdfGeneratorAvalonia.Services.AlignmentProfileStore.CandidatePaths)
            {
                if (!File.Exists(path)) continue;

                try
                {
                    var json   = File.ReadAllText(path, System.Text.Encoding.UTF8);
                    var calib  = JsonSerializer.Deserialize<C12CalibrationData>(json,
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                    // Four point pairs are the minimum that pins down the eight homography
                    // unknowns, so profiles with fewer boxes are skipped rather than failing
                    // later.
                    if (calib?.alignmentBoxes == null || calib.alignmentBoxes.Count < 4) continue;

                    // Profile coordinates are in 72-per-inch units and are converted to pixels at
                    // the render DPI. For example, at 200 DPI a box with x=100 and width=20 has
                    // its centre at 110 × 200/72 ≈ 305.6 px, and its search radius is 20 × 2.78 ×
                    // 2.5 ≈ 139 px.
                    float scale = dpi / 72f;

                    // Alignment boxes → C12TemplatePoints (first six boxes)
                    var outer = calib.alignmentBoxes.Take(6).Select(b => new C12TemplatePoint
                    {
                        Name   = string.IsNullOrWhiteSpace(b.label) ? "Align" : b.label,
                        Point  = new System.Drawing.PointF(
                            (float)(b.x + b.width  / 2.0) * scale,
                            (float)(b.y + b.height / 2.0) * scale),
                        Radius = Math.Max((float)b.width, (float)b.height) * scale * 2.5f
                    }).ToList();

                    // Model circles as reference points
                    var modelPts = calib.modelCircles == null
                        ? new List<C12TemplatePoint>()
                        : calib.modelCircles
                            .OrderBy(kv => kv.Key)
                            .Select(kv => new C12TemplatePoint
                            {
                                Name   = kv.Key,
                                Point  = new System.Drawing.PointF(
                                    (float)kv.Value.centerX * scale,
                                    (float)kv.Value.centerY * scale),
                                Radius = Math.Max(4f, (float)kv.Value.radius * scale * 1.4f)
                            }).ToList();

                    // Model circles are ordered by key so their list order is stable between runs.
                    // Their radii are widened by 1.4 and never fall below 4 px.
                    result = new C12TemplateSet
                    {
                        Outer      = outer,
                        Inner      = new List<C12TemplatePoint>(),
                        ModelCircles = modelPts
                    };

                    // The box count is already at least four and Take(6) keeps between four and
                    // six, so this returns true whenever a profile reaches this point.
                    return outer.Count >= 4;
                }
                catch (Exception ex)
                {
                    // A read or parse failure is logged and the loop moves on to the next
                    // candidate path.
                    PdfGeneratorAvalonia.Services.AppLog.Warning("c12.profile.invalid", "Skipped an invalid C12 alignment profile.", ex, new { path });
                }
            }

            // Reached only when no candidate file exists or every one was skipped.
            return false;
        }

        private static System.Drawing.PointF ScaledPoint(float x, float y, float s) =>
            new System.Drawing.PointF(x * s, y * s);

        private static float GetSearchRadius(float dpi, bool outer)
        {
            // The base radii of 55 and 38 scale linearly with dpi/BaseDpi, so the search area
            // stays the same physical size at any resolution.
            float scale = dpi / BaseDpi;
            return outer ? 55f * scale : 38f * scale;
        }

        // ── HOMOGRAPHY ───────────────────────────────────────

        private static double[] SolveHomography(
            List<System.Drawing.PointF> src, List<System.Drawing.PointF> dst)
        {
            // Each correspondence yields two linear equations in eight unknowns, with h[8] fixed
            // at 1. At least four pairs are needed, and src and dst must have matching lengths.
            int n = src.Count;
            int nEq = n * 2;
            var A = new double[nEq, 8];
            var b = new double[nEq];

            for (int i = 0; i < n; i++)
            {
                double x = src[i].X, y = src[i].Y;
                double u = dst[i].X, v = dst[i].Y;
                // Rows come from u = (h0·x + h1·y + h2)/(h6·x + h7·y + 1), multiplied out so that
                // they are linear in h. The v row is built the same way using h3 to h5.
                int r = i * 2;
                A[r, 0] = x;  A[r, 1] = y;  A[r, 2] = 1;
                A[r, 6] = -u * x;  A[r, 7] = -u * y;  b[r] = u;
                A[r+1, 3] = x;  A[r+1, 4] = y;  A[r+1, 5] = 1;
                A[r+1, 6] = -v * x;  A[r+1, 7] = -v * y;  b[r+1] = v;
            }

            // This forms the normal equations AᵀA·h = Aᵀb. With exactly four pairs they give the
            // exact solution, and with more pairs they give the least-squares fit.
            var AtA = new double[8, 8];
            var Atb = new double[8];
            for (int r = 0; r < nEq; r++)
                for (int i = 0; i < 8; i++)
                {
                    Atb[i] += A[r, i] * b[r];
                    for (int j = 0; j < 8; j++) AtA[i, j] += A[r, i] * A[r, j];
                }

            // Degenerate input, such as repeated points, makes AᵀA singular, and SolveLinear then
            // throws.
            var h8 = SolveLinear(AtA, Atb);
            // The ninth entry is the fixed scale of 1, which completes the row-major 3×3 matrix.
            return new double[] { h8[0],h8[1],h8[2],h8[3],h8[4],h8[5],h8[6],h8[7], 1.0 };
        }

        private static double[] SolveLinear(double[,] a, double[] b)
        {
            int n = b.Length;
            // This is Gauss-Jordan elimination on the augmented matrix [a | b].
            var m = new double[n, n + 1];
            for (int i = 0; i < n; i++)
            { for (int j = 0; j < n; j++) m[i, j] = a[i, j]; m[i, n] = b[i]; }

            for (int i = 0; i < n; i++)
            {
                int piv = i;
                // Partial pivoting moves the row with the largest absolute value in this column
                // into place, which limits rounding error.
                for (int k = i+1; k < n; k++) if (Math.Abs(m[k,i]) > Math.Abs(m[piv,i])) piv = k;
                if (piv != i) for (int j = 0; j <= n; j++) { var t=m[i,j];m[i,j]=m[piv,j];m[piv,j]=t; }
                double d = m[i,i];
                // A pivot near zero after pivoting means the column has no usable value, so the
                // system has no unique solution.
                if (Math.Abs(d) < 1e-12) throw new InvalidOperationException("Singular matrix");
                // After the pivot row is normalised, this column is eliminated from every other
                // row, above and below. The left block becomes the identity, so the last column
                // holds x.
                for (int j = i; j <= n; j++) m[i,j] /= d;
                for (int k = 0; k < n; k++)
                    if (k != i) { double f=m[k,i]; for (int j=i;j<=n;j++) m[k,j]-=f*m[i,j]; }
            }
            var x = new double[n];
            for (int i = 0; i < n; i++) x[i] = m[i, n];
            return x;
        }

        private static double[] InvertHomography(double[] h)
        {
            double a=h[0],b=h[1],c=h[2],d=h[3],e=h[4],f=h[5],g=h[6],hh=h[7],i=h[8];
            // The determinant is found by cofactor expansion along the first row.
            double det = a*(e*i-f*hh) - b*(d*i-f*g) + c*(d*hh-e*g);
            if (Math.Abs(det) < 1e-12) throw new InvalidOperationException("Non-invertible");
            // The inverse is the adjugate divided by the determinant. Its last entry is generally
            // not 1, which does not matter because ApplyHomography divides by w.
            return new double[] {
                (e*i-f*hh)/det,(c*hh-b*i)/det,(b*f-c*e)/det,
                (f*g-d*i)/det, (a*i-c*g)/det,  (c*d-a*f)/det,
                (d*hh-e*g)/det,(b*g-a*hh)/det, (a*e-b*d)/det
            };
        }

        private static System.Drawing.PointF ApplyHomography(double[] h, System.Drawing.PointF p)
        {
            // This is the projective divide. When w is near zero the point maps to infinity, and
            // the input point is returned unchanged instead.
            double w = h[6]*p.X + h[7]*p.Y + h[8];
            if (Math.Abs(w) < 1e-12) return p;
            return new System.Drawing.PointF(
                (float)((h[0]*p.X + h[1]*p.Y + h[2])/w),
                (float)((h[3]*p.X + h[4]*p.Y + h[5])/w));
        }

        private static int Clamp(int v, int lo, int hi) =>
            v < lo ? lo : (v > hi ? hi : v);

        // ── PAGE LIST UI ─────────────────────────────────────

        private void RefreshPageList()
        {
            // The whole list is rebuilt on every call, including after each click, so row visuals
            // always match the current _pageIndex and _analyses.
            UpdateNavButtons();
            PageListPanel.Children.Clear();
            PagesCountBadge.Text = _pages.Count.ToString();
            if (_pages.Count == 0) return;
            // The filter is a case-insensitive substring match against either the display name or
            // the full PDF name.
            string filter = PageSearchBox.Text?.ToLowerInvariant() ?? "";

            for (int i = 0; i < _pages.Count; i++)
            {
                var item    = _pages[i];
                // PageIndex is zero-based, so it is shown plus one.
                string name = $"{Path.GetFileNameWithoutExtension(item.PdfName)} · p{item.PageIndex+1}";
                if (!string.IsNullOrWhiteSpace(filter) &&
                    !name.ToLowerInvariant().Contains(filter) &&
                    !item.PdfName.ToLowerInvariant().Contains(filter)) continue;

                bool isCurrent = i == _pageIndex;
                // Pages that have no analysis entry get a title but no badges.
                bool analyzed  = _analyses.TryGetValue(i, out var ra);

                var thumb = new Image
                {
                    Width=36,Height=50,Stretch=Stretch.Fill,
                    Source= i < _thumbCache.Count ? _thumbCache[i] : null
                };

                var title = new TextBlock
                {
                    Text=name, FontSize=9,
                    Foreground=new SolidColorBrush(Color.Parse("#1F2937")),
                    VerticalAlignment=VerticalAlignment.Center
                };

                var badgeRow = new StackPanel
                {
                    Orientation=Avalonia.Layout.Orientation.Horizontal, Spacing=3
                };

                if (analyzed)
                {
                    // Model H uses grey badges and every other model uses teal.
                    string tBg  = ra!.Template=="H" ? "#F7FAFC" : "#CCFBF1";
                    string tBrd = ra.Template=="H" ? "#DCE3EA" : "#5EEAD4";
                    string tTxt = ra.Template=="H" ? "#6B7280" : "#0F766E";
                    badgeRow.Children.Add(MakeBadge(ra.Template, tBg, tBrd, tTxt));

                    // A confidence of 90 or more is shown green, and anything lower is shown
                    // amber.
                    bool hi = ra.Confidence>=90;
                    badgeRow.Children.Add(MakeBadge($"{ra.Confidence}%",
                        hi?"#F0FDF4":"#FFF7ED", hi?"#86EFAC":"#FED7AA", hi?"#16A34A":"#D97706"));
                }

                var stack = new StackPanel
                {
                    Orientation=Avalonia.Layout.Orientation.Vertical,
                    Spacing=2,
                    VerticalAlignment=VerticalAlignment.Center
                };
                stack.Children.Add(title);
                stack.Children.Add(badgeRow);

                var row = new StackPanel
                {
                    Orientation=Avalonia.Layout.Orientation.Horizontal,
                    Spacing=8,
                    Margin=new Avalonia.Thickness(8,4)
                };
                row.Children.Add(thumb);
                row.Children.Add(stack);

                var border = new Border
                {
                    Background  = isCurrent
                        ? new SolidColorBrush(Color.Parse("#E6FBF2"))
                        : new SolidColorBrush(Colors.White),
                    BorderBrush = new SolidColorBrush(isCurrent
                        ? Color.Parse("#A7F3D0") : Color.Parse("#F1F5F9")),
                    BorderThickness = new Avalonia.Thickness(0,0,0,1),
                    Cursor = new Cursor(StandardCursorType.Hand),
                    Child  = row
                };

                // A for-loop variable is shared across iterations, so the handler captures this
                // copy. Without it, every row would open the index left after the loop ends.
                int capturedIndex = i;
                border.PointerPressed += async (_, _) =>
                {
                    _pageIndex  = capturedIndex;
                    // GetPdf returns null when the file cannot be loaded.
                    _currentPdf = GetPdf(_pages[_pageIndex].PdfPath);
                    // The render is awaited before the info panel is redrawn because
                    // RefreshInfoPanel reads _pageSdBmp for the size and orientation.
                    await RenderCurrentPageAsync();
                    RefreshPageList();
                    RefreshInfoPanel(_analyses.TryGetValue(capturedIndex, out var a) ? a : null);
                };

                PageListPanel.Children.Add(border);
            }
        }

        private static Avalonia.Controls.Border MakeBadge(string text, string backHex, string borderHex, string textHex) =>
            new Avalonia.Controls.Border
            {
                Background      = new SolidColorBrush(Color.Parse(backHex)),
                BorderBrush     = new SolidColorBrush(Color.Parse(borderHex)),
                BorderThickness = new Avalonia.Thickness(1),
                CornerRadius    = new Avalonia.CornerRadius(5),
                Padding         = new Avalonia.Thickness(3,1),
                Child = new TextBlock
                {
                    Text       = text,
                    FontSize   = 8,
                    FontWeight = Avalonia.Media.FontWeight.SemiBold,
                    Foreground = new SolidColorBrush(Color.Parse(textHex))
                }
            };

        // ── INFO PANEL ───────────────────────────────────────

        private void RefreshInfoPanel(C12PageAnalysis? analysis)
        {
            int total = _pages.Count;
            // pageItem stays null when _pageIndex is out of range, and the file-size field then
            // shows "--".
            var pageItem = (_pageIndex >= 0 && _pageIndex < _pages.Count) ? _pages[_pageIndex] : null;

            InfoPageNumber.Text = total > 0 ? $"{_pageIndex+1} / {total}" : "--";
            // A page with no analysis shows "H" whenever any pages are loaded.
            InfoTemplateText.Text = analysis?.Template ?? (total > 0 ? "H" : "--");
            InfoConfidenceText.Text = analysis != null ? $"{analysis.Confidence}%" : "--";
            InfoType.Text = "Student Model";
            InfoDimensions.Text = _pageSdBmp != null
                ? $"{_pageSdBmp.Width} × {_pageSdBmp.Height} px" : "--";
            InfoOrientation.Text = _pageSdBmp != null
                ? (_pageSdBmp.Width >= _pageSdBmp.Height ? "Landscape" : "Portrait") : "--";
            InfoDpi.Text = $"{(int)_analysisDpi}";

            try
            {
                // FileInfo can throw on access problems, and any failure simply shows "--".
                InfoFileSize.Text = pageItem != null && File.Exists(pageItem.PdfPath)
                    ? FormatSize(new FileInfo(pageItem.PdfPath).Length) : "--";
            }
            catch { InfoFileSize.Text = "--"; }

            // Colours
            if (analysis!=null)
            {
                // Badge colours change only when an analysis exists. Otherwise the colours from
                // the previously shown page stay in place.
                bool hi = analysis.Confidence>=90;
                InfoConfidenceBadge.Background  = new SolidColorBrush(Color.Parse(hi?"#F0FDF4":"#FFF7ED"));
                InfoConfidenceBadge.BorderBrush = new SolidColorBrush(Color.Parse(hi?"#86EFAC":"#FED7AA"));
                InfoConfidenceText.Foreground   = new SolidColorBrush(Color.Parse(hi?"#16A34A":"#D97706"));

                bool isH = analysis.Template=="H";
                InfoTemplateBadge.Background  = new SolidColorBrush(Color.Parse(isH?"#F7FAFC":"#CCFBF1"));
                InfoTemplateBadge.BorderBrush = new SolidColorBrush(Color.Parse(isH?"#DCE3EA":"#5EEAD4"));
                InfoTemplateText.Foreground   = new SolidColorBrush(Color.Parse(isH?"#6B7280":"#0F766E"));
            }

            // The unresolved list is rebuilt on every info refresh, so it follows changes to
            // _analyses.
            RefreshUnresolvedPanel();
        }

        private void UpdateSummaryBar()
        {
            int total = _pages.Count;
            // Only analysed pages are counted, so the model counts can add up to less than the
            // total page count.
            int countA = _analyses.Values.Count(a => a.Template == "A");
            int countB = _analyses.Values.Count(a => a.Template == "B");
            int countC = _analyses.Values.Count(a => a.Template == "C");
            int countD = _analyses.Values.Count(a => a.Template == "D");
            int countH = _analyses.Values.Count(a => a.Template == "H");

            TotalPagesStatusText.Text = $"Total Pages: {total}";

            // Model CountBadges
            ACountBadge.Text = countA.ToString();
            BCountBadge.Text = countB.ToString();
            CCountBadge.Text = countC.ToString();
            DCountBadge.Text = countD.ToString();
            HCountBadge.Text = countH.ToString();

            // Unresolved count mirror
            UnresolvedCountBadge.Text = countH.ToString();
        }

        private void RefreshUnresolvedPanel()
        {
            UnresolvedPanel.Children.Clear();

            // Unresolved rows are listed in ascending page order, by their position in _pages.
            var hPages = _analyses.Where(kv => kv.Value.Template == "H").OrderBy(kv => kv.Key).Select(kv => kv.Key).ToList();
            if (hPages.Count == 0)
            {
                UnresolvedPanel.Children.Add(new TextBlock
                {
                    Text = "No unresolved pages.",
                    FontSize = 9,
                    Foreground = new SolidColorBrush(Color.Parse("#94A3B8"))
                });
                return;
            }

            foreach (int idx in hPages)
            {
                UnresolvedPanel.Children.Add(MakeUnresolvedRow(idx));
            }
        }

        private Border MakeUnresolvedRow(int pageIndex)
        {
            // pageIndex comes from the keys of _analyses and must still be a valid index into
            // _pages.
            var item = _pages[pageIndex];
            
            var titleText = new TextBlock
            {
                Text = $"{Path.GetFileNameWithoutExtension(item.PdfName)} · page {item.PageIndex + 1}",
                FontSize = 9,
                FontWeight = Avalonia.Media.FontWeight.SemiBold,
                Foreground = new SolidColorBrush(Color.Parse("#1F2937"))
            };

            var badgeLabel = new TextBlock
            {
                Text = "Model H - click to open",
                FontSize = 8,
                Foreground = new SolidColorBrush(Color.Parse("#DC2626"))
            };

            var stack = new StackPanel
            {
                Spacing = 1
            };
            stack.Children.Add(titleText);
            stack.Children.Add(badgeLabel);

            var border = new Border
            {
                Background = new SolidColorBrush(Colors.White),
                BorderBrush = new SolidColorBrush(Color.Parse("#FECACA")),
                BorderThickness = new Avalonia.Thickness(1),
                CornerRadius = new Avalonia.CornerRadius(6),
                Padding = new Avalonia.Thickness(6, 4),
                Cursor = new Cursor(StandardCursorType.Hand),
                Child = stack
            };

            // As the label says, a click opens this page in the stamper: the handler releases this
            // page's PDF handles and raises OpenInStamperRequested with the row's file and page.
            border.PointerPressed += CreateOpenInStamperHandler(item);

            return border;
        }

        private void SetAnalysisStatus(string msg)
        {
            AnalysisStatusText.Text = msg;
        }

        private static string FormatSize(long bytes)
        {
            // For example, 1536 bytes gives "1.5 KB" and 1048576 bytes gives "1 MB". The cut-offs
            // use powers of 1024.
            if (bytes < 1024)         return $"{bytes} B";
            if (bytes < 1024 * 1024)  return $"{bytes/1024.0:0.#} KB";
            return $"{bytes/1024.0/1024.0:0.#} MB";
        }

        // ── Helpers ──────────────────────────────────────────

        private static Bitmap ToAvaloniaBitmap(SdBitmap bmp)
        {
            using var ms = new MemoryStream();
            // The image goes through PNG bytes in memory to convert from a System.Drawing bitmap
            // to an Avalonia one. The caller owns the returned bitmap.
            bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
            ms.Position = 0;
            return new Bitmap(ms);
        }

        private PdfDocument? GetPdf(string pdfPath)
        {
            // Documents are cached by path. A failed load is not cached, so the next call tries to
            // open the file again.
            if (_pdfCache.TryGetValue(pdfPath, out var doc)) return doc;
            try { doc = PdfDocument.Load(pdfPath); _pdfCache[pdfPath] = doc; return doc; }
            catch { return null; }
        }

        private void DisposeAll()
        {
            // Every cached document is disposed, and _currentPdf is cleared because it points to
            // one of them.
            foreach (var d in _pdfCache.Values) d.Dispose();
            _pdfCache.Clear();
            _currentPdf = null;
            _pages.Clear();
            _thumbCache.Clear();
            _analyses.Clear();
        }

        // ── Lifecycle ─────────────────────────────────────────

        protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
        {
            base.OnDetachedFromVisualTree(e);
            // Thumbnails are disposed before DisposeAll clears the list, because Clear only drops
            // the references.
            foreach (var b in _thumbCache) b?.Dispose();
            DisposeAll();
            _pageSdBmp?.Dispose(); _pageAvBmp?.Dispose();
        }

    }
}
