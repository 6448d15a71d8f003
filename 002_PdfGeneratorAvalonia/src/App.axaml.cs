/*
 * Checks the stored licence before any window appears. A valid licence opens the main window
 * directly. Otherwise the activation window is shown, and startup waits until it closes, then
 * either opens the main window or shuts down. Shutdown stays explicit until the main window
 * exists, so closing the activation window alone never ends the process.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Core;
using Avalonia.Data.Core.Plugins;
using System.Threading.Tasks;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using PdfGeneratorAvalonia.Services;
using PdfGeneratorAvalonia.ViewModels;

namespace PdfGeneratorAvalonia;

public partial class App : Application
{
    private const string ProductCode = "CFLOW";

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Without this, closing the activation window could end the application before its
            // outcome is read.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            // This call is not awaited, so startup continues asynchronously after this method
            // returns.
            StartApplicationAsync(desktop);
        }

        base.OnFrameworkInitializationCompleted();
    }

    private static async Task StartApplicationAsync(IClassicDesktopStyleApplicationLifetime desktop)
    {
        var licenseService = new LicenseService();
        bool hasValidLicense = await licenseService.ValidateStoredLicenseAsync(ProductCode);

        if (hasValidLicense)
        {
            OpenMainWindow(desktop);
            return;
        }

        var activationWindow = new ActivationWindow(licenseService, ProductCode);
        desktop.MainWindow = activationWindow;
        activationWindow.Show();

        var activationClosed = new TaskCompletionSource();
        // This completes when the window closes, whether through Close after success or by the
        // user closing it.
        activationWindow.Closed += (_, _) => activationClosed.SetResult();

        await activationClosed.Task;

        if (activationWindow.IsActivated)
        {
            OpenMainWindow(desktop);
        }
        else
        {
            // Because the shutdown mode is explicit, the process ends only through this call when
            // activation failed.
            desktop.Shutdown();
        }
    }

    // 打开主窗口的逻辑，封装在这里便于复用
    private static void OpenMainWindow(IClassicDesktopStyleApplicationLifetime desktop)
    {
        // From here on, closing the main window ends the application.
        desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
        desktop.MainWindow = new MainWindow();
        desktop.MainWindow.Show();
    }
}
