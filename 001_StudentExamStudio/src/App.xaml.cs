/*
 * Starts the program: builds the main view model on the UI thread (its scanner-inbox watcher uses
 * the application's dispatcher), applies the saved theme and font scale through ThemeService over
 * the light defaults seeded in App.xaml, and opens the main window. A notice left by loading the
 * stored data (a restore from backup or a fresh database) is shown once the window is up.
 * QuestPDF is replaced here by a stand-in that needs no licence setting.
 */
using System.Windows;
using StudentExamStudio.Services;
using StudentExamStudio.ViewModels;

namespace StudentExamStudio;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var main = new MainViewModel();
        // Read as SettingsViewModel reads them: a stored scale of 0 or below means 1.0, and any
        // theme but "Dark" is the light one.
        var settings = main.State.Settings;
        ThemeService.ApplyTheme(settings.Theme);
        ThemeService.ApplyFontScale(settings.FontScale <= 0 ? 1.0 : settings.FontScale);

        var window = new MainWindow(main);
        MainWindow = window;
        window.Show();
        if (!string.IsNullOrWhiteSpace(main.Storage.LastLoadNotice))
            main.Dialogs.ShowWarning(main.Storage.LastLoadNotice, "Stored data");
    }
}
