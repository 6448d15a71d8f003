/*
 * The exams page; it binds to the ExamsViewModel that the shell gives it as DataContext.
 */
using System.Windows.Controls;

namespace StudentExamStudio.Views.Sections;

public partial class ExamsView : UserControl
{
    public ExamsView() { InitializeComponent(); }
}
