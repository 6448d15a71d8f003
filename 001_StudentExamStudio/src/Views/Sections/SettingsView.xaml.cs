/*
 * Binds the settings screen to the given SettingsViewModel as its DataContext.
 */
using System.Windows.Controls;
using StudentExamStudio.ViewModels;

namespace StudentExamStudio.Views.Sections;

public partial class SettingsView : UserControl
{
    public SettingsView(SettingsViewModel vm) { DataContext = vm; InitializeComponent(); }
}
