/*
 * The halls page; it binds to the HallsViewModel that the shell gives it as DataContext.
 */
using System.Windows.Controls;

namespace StudentExamStudio.Views.Sections;

public partial class HallsView : UserControl
{
    public HallsView() { InitializeComponent(); }
}
