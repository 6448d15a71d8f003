/*
 * The shell window: a navigation column, the current page's title, the page itself and the status
 * line, all bound to the MainViewModel it is given. Once the native window exists, its handle goes
 * to the corrections page's view model, which the TWAIN scanner needs to connect.
 */
using System.Windows;
using System.Windows.Interop;
using StudentExamStudio.ViewModels;

namespace StudentExamStudio;

public partial class MainWindow : Window
{
    public MainWindow(MainViewModel vm)
    {
        DataContext = vm;
        InitializeComponent();
        SourceInitialized += (_, _) => vm.Omr.SetWindowHandle(new WindowInteropHelper(this).Handle);
    }
}
