/*
 * The licence check as App and ActivationWindow use it: with no key configured it refuses.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using PdfGeneratorAvalonia.Services;
using Xunit;

namespace PdfGeneratorAvalonia.Tests;

/// <summary>
/// Builds a LicenseService with no key configured and checks it refuses both directly and through
/// the activation window's button click.
/// </summary>
public class LicenseTests
{
    [Fact]
    public async Task Without_a_configured_key_the_check_is_inactive_and_nothing_is_stored()
    {
        var service = new LicenseService();

        // A refused check still returns a response, with Active false and a message, rather than
        // throwing.
        var response = await service.CheckLicenseAsync("ABCD-1234", "CFLOW");

        Assert.False(response.Active);
        Assert.Contains("not configured", response.Message);
        // The failed check left nothing stored for the product, so stored validation also fails.
        Assert.False(await service.ValidateStoredLicenseAsync("CFLOW"));
    }

    [AvaloniaFact]
    public void Activating_a_typed_key_shows_the_failure_and_keeps_the_button_usable()
    {
        var window = new ActivationWindow(new LicenseService(), "CFLOW");
        window.Show();
        window.FindControl<TextBox>("LicenseKeyTextBox")!.Text = "ABCD-1234";
        var button = window.FindControl<Button>("ActivateButton")!;

        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Running the dispatcher's queued jobs lets the asynchronous click handler finish before
        // the asserts.
        Dispatcher.UIThread.RunJobs();

        Assert.Contains("Activation failed", window.FindControl<TextBlock>("ErrorTextBlock")!.Text);
        // The button is enabled again after the failure, so the user can retry.
        Assert.True(button.IsEnabled);
        Assert.False(window.IsActivated);
    }
}
