/*
 * The corrections page; it binds to the OmrViewModel that the shell gives it as DataContext.
 */
using System.Windows.Controls;

namespace StudentExamStudio.Views.Sections;

public partial class OmrView : UserControl
{
    public OmrView() { InitializeComponent(); }
}
