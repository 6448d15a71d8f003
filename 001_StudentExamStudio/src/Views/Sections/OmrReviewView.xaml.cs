/*
 * The review page; it binds to the OmrReviewViewModel that the shell gives it as DataContext.
 */
using System.Windows.Controls;

namespace StudentExamStudio.Views.Sections;

public partial class OmrReviewView : UserControl
{
    public OmrReviewView() { InitializeComponent(); }
}
