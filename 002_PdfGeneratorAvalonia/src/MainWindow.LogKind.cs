/*
 * Declares the severity kinds that a message shown in the main window can carry.
 */
using Avalonia.Controls;

namespace PdfGeneratorAvalonia
{
    public partial class MainWindow : Window
    {
        public enum LogKind
        {
            Info = 0,
            Success = 1,
            Error = 2,
            Warning = 3
        }
    }
}
