/*
 * Runs the tests on Avalonia's headless platform with the program's own App, one test at a time,
 * with the settings, logs and exam exchange folders of this process under a temporary folder.
 */
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.Threading;
using PdfGeneratorAvalonia.Tests;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(TestSetup))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PdfGeneratorAvalonia.Tests;

public static class TestSetup
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "valsalin-tests-" + Environment.ProcessId);

    [ModuleInitializer]
    internal static void UseTemporaryFolders()
    {
        // The folders must exist: otherwise GetFolderPath gives an empty path here.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Root, "config")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Root, "data")).FullName);
        Environment.SetEnvironmentVariable(StudentExamStudio.Services.LicenseEncryptionProvider.KeyEnvironmentVariable, null);
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    /// <summary>
    /// A new empty folder under the temporary root.
    /// </summary>
    public static string NewFolder(string name)
    {
        var path = Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N")[..6]);
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// Opens the main window as App does after the licence check, on fresh settings unless kept.
    /// </summary>
    public static MainWindow OpenMainWindow(bool keepSettings = false)
    {
        var settings = Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!, "PdfMerger", "settings.json");
        if (File.Exists(settings) && !keepSettings) File.Delete(settings);
        var window = new MainWindow();
        window.Show();
        return window;
    }

    public static T Get<T>(Control scope, string name) where T : Control => scope.FindControl<T>(name)!;

    public static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// Runs the UI thread's jobs until the condition holds, for at most 30 seconds.
    /// </summary>
    public static void WaitFor(Func<bool> done)
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!done() && DateTime.UtcNow < deadline)
        {
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(20);
        }
        Assert.True(done());
    }
}
