/*
 * Takes a licence key, checks it with the licence service for a given product code, and shows the
 * result in the window. After the window closes, the caller reads IsActivated to decide what to do
 * next.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using PdfGeneratorAvalonia.Services;

namespace PdfGeneratorAvalonia;

public partial class ActivationWindow : Window
{
    private readonly LicenseService _licenseService;
    private readonly string _productCode;

    /// <summary>
    /// The parameterless constructor uses a new service and the same product code that App passes.
    /// </summary>
    public ActivationWindow()
        : this(new LicenseService(), "CFLOW")
    {
    }

    public ActivationWindow(LicenseService licenseService, string productCode)
    {
        InitializeComponent();
        _licenseService = licenseService;
        _productCode = productCode;

    }

    /// <summary>
    /// Becomes true only after a successful check, so closing the window any other way leaves it
    /// false.
    /// </summary>
    public bool IsActivated { get; private set; }

    private async void ActivateButton_Click(object? sender, RoutedEventArgs e)
    {
        // The button is disabled during the await so a second click cannot start a parallel check.
        // It is re-enabled only on failure.
        ActivateButton.IsEnabled = false;
        ErrorTextBlock.Text = string.Empty;
        ErrorTextBlock.Foreground = Brushes.Firebrick;

        var result = await _licenseService.CheckLicenseAsync(LicenseKeyTextBox.Text ?? string.Empty, _productCode);

        if (result.Active)
        {
            ErrorTextBlock.Foreground = Brushes.ForestGreen;
            ErrorTextBlock.Text = "Activated successfully";
            await Task.Delay(800);
            // This is set before Close so that Closed handlers already see true.
            IsActivated = true;
            Close();
            return;
        }


        ErrorTextBlock.Text = "Activation failed. Please check your license key.";
        ActivateButton.IsEnabled = true;
    }

}
