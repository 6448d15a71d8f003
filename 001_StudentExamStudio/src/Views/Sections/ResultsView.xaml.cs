/*
 * The results page; it binds to the ResultsViewModel that the shell gives it as DataContext.
 */
using System.Windows.Controls;

namespace StudentExamStudio.Views.Sections;

public partial class ResultsView : UserControl
{
    public ResultsView() { InitializeComponent(); }
}
