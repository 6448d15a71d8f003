/*
 * Groups the per-page values used while reordering into one disposable object, so the
 * System.Drawing and Avalonia preview bitmaps are both released by a single Dispose call.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using PdfiumViewer;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Button   = Avalonia.Controls.Button;
using Color    = Avalonia.Media.Color;
using Control  = Avalonia.Controls.Control;
using Grid     = Avalonia.Controls.Grid;
using Path     = System.IO.Path;
using SdColor  = System.Drawing.Color;
using SdPoint  = System.Drawing.Point;
using SdResize = System.Drawing.Drawing2D.InterpolationMode;

namespace PdfGeneratorAvalonia.Controls
{
    // ── 内部数据类 ──
    internal sealed class PageThumbData : IDisposable
    {
        /// <summary>
        /// Plain settable property; nothing here checks it against the document's page count.
        /// </summary>
        public int     SourceIndex { get; set; }
        public float   PdfW        { get; set; }
        public float   PdfH        { get; set; }
        public Bitmap? SdBitmap    { get; set; }
        public Avalonia.Media.Imaging.Bitmap? AvBitmap { get; set; }

        public void Dispose()
        {
            // Null-conditional calls let Dispose succeed when either bitmap was never assigned.
            SdBitmap?.Dispose();
            AvBitmap?.Dispose();
        }
    }
}
