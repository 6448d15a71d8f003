/*
 * Implements the dialog service with the WPF message box. Every helper funnels into Show, which
 * passes its arguments straight through, and each helper only fixes the button set and icon.
 */
using System.Windows;

namespace StudentExamStudio.Services;

public sealed class WpfDialogService : IDialogService
{
    public MessageBoxResult Show(string message, string title, MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage image = MessageBoxImage.None)
        => MessageBox.Show(message, title, buttons, image);

    /// <summary>
    /// Returns true only for Yes; any other result counts as a refusal.
    /// </summary>
    public bool Confirm(string message, string title)
        => Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;

    public void ShowInfo(string message, string title)
        => Show(message, title, MessageBoxButton.OK, MessageBoxImage.Information);

    public void ShowWarning(string message, string title)
        => Show(message, title, MessageBoxButton.OK, MessageBoxImage.Warning);

    public void ShowError(string message, string title)
        => Show(message, title, MessageBoxButton.OK, MessageBoxImage.Error);
}
