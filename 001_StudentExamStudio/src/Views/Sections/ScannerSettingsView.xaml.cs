/*
 * Section 7 of the settings page; it binds to the ScannerSettingsViewModel that SettingsView hands it.
 */
using System.Windows.Controls;

namespace StudentExamStudio.Views.Sections;

public partial class ScannerSettingsView : UserControl
{
    public ScannerSettingsView() { InitializeComponent(); }
}
