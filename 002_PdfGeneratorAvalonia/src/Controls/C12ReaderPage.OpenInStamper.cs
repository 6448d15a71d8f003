/*
 * Builds a pointer-press handler that releases this page's PDF handles, then asks subscribers to
 * open the item's page in the stamper, showing any exception as status text.
 */
using Avalonia.Controls;
using Avalonia.Input;
using System;

namespace PdfGeneratorAvalonia.Controls;

internal record AlignBox(string Label, double X, double Y, double Width, double Height);
internal record ModelCircleData(double X, double Y, double Width, double Height);

public partial class C12ReaderPage : UserControl
{
    private EventHandler<PointerPressedEventArgs> CreateOpenInStamperHandler(C12PageItem item)
        => async (sender, e) =>
        {
            try
            {
                ReleasePdfHandles();
                // Nothing is raised without subscribers; if the release throws, the request is
                // never sent.
                OpenInStamperRequested?.Invoke(item.PdfPath, item.PageIndex);
            }
            catch (Exception ex)
            {
                SetAnalysisStatus(ex.Message);
            }
        };
}
