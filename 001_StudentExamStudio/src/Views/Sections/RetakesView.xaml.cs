/*
 * The retakes page; it binds to the RetakesViewModel that the shell gives it as DataContext.
 */
using System.Windows.Controls;

namespace StudentExamStudio.Views.Sections;

public partial class RetakesView : UserControl
{
    public RetakesView() { InitializeComponent(); }
}
