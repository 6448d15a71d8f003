/*
 * Runs the tests on Avalonia's headless platform with the program's own App, one test at a time,
 * with the settings, logs and exam exchange folders of this process under a temporary folder.
 */
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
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
}
