/*
 * Exposes five tool pages declared in the markup and shows exactly one of them at a time, chosen
 * by its position in a fixed list.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace PdfGeneratorAvalonia.Controls
{
    public partial class ToolsPage : UserControl
    {
        public BubbleStamperPage Stamper => StamperPage;
        public PdfSorterPage Sorter => SorterPage;
        public CalibrationPage Calibration => CalibratePage;
        public C12ReaderPage C12Reader => C12Page;
        public ScannerPage Scanner => ScanPage;

        /// <summary>
        /// All child pages, in the order used by NavigateTo.
        /// </summary>
        private Control[] _subPages;

        public ToolsPage()
        {
            InitializeComponent();
            // Built after InitializeComponent, which assigns the named pages; this order fixes the
            // indexes, so 0 is the stamper, 3 the C12 reader and 4 the scanner.
            _subPages = new Control[]
            {
                StamperPage,
                SorterPage,
                CalibratePage,
                C12Page,
                ScanPage,
            };
        }

        public void NavigateTo(int index)
        {
            // An out-of-range index leaves every page's visibility unchanged.
            if (index < 0 || index >= _subPages.Length) return;
            for (int i = 0; i < _subPages.Length; i++)
            {
                // NavigateTo(2) shows the calibration page and hides the other four.
                _subPages[i].IsVisible = (i == index);
            }
        }
    }
}
