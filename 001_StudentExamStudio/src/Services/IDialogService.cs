/*
 * Message boxes as the view models ask for them, so a page never calls the WPF message box
 * itself.
 */
using System.Windows;

namespace StudentExamStudio.Services;

public interface IDialogService
{
    MessageBoxResult Show(string message, string title, MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage image = MessageBoxImage.None);
    bool Confirm(string message, string title);
    void ShowInfo(string message, string title);
    void ShowWarning(string message, string title);
    void ShowError(string message, string title);
}
