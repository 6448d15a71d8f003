/*
 * The students page; it binds to the StudentsViewModel that the shell gives it as DataContext.
 */
using System.Windows.Controls;

namespace StudentExamStudio.Views.Sections;

public partial class StudentsView : UserControl
{
    public StudentsView() { InitializeComponent(); }
}
