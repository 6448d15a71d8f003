/*
 * Appends one colour-coded entry to the window's activity log and scrolls so the newest entry
 * stays in view.
 */
using Avalonia.Controls;

namespace PdfGeneratorAvalonia;

public partial class MainWindow : Window
{
    public void AppendLog(string text, LogKind kind = LogKind.Info)
    {
        // Success, Error and Warning each get their own colour; any other kind, including the
        // default Info, falls to the light neutral one.
        var color = kind switch
        {
            LogKind.Success => Avalonia.Media.Color.Parse("#4ADE80"),
            LogKind.Error => Avalonia.Media.Color.Parse("#F87171"),
            LogKind.Warning => Avalonia.Media.Color.Parse("#FBBF24"),
            _ => Avalonia.Media.Color.Parse("#E2E8F0")
        };

        // Inlines is created only when it is null, so the first call sets up the collection and
        // later calls keep adding to it.
        LogTextBlock.Inlines ??= new Avalonia.Controls.Documents.InlineCollection();
        // Each call adds its own Run ending in a newline, so every entry starts on a new line and
        // keeps its own colour.
        LogTextBlock.Inlines.Add(new Avalonia.Controls.Documents.Run
        {
            Text = text + Environment.NewLine,
            Foreground = new Avalonia.Media.SolidColorBrush(color, 1d)
        });
        // Scrolling only after the Run is added brings the new entry into view.
        LogScrollViewer.ScrollToEnd();
    }
}
