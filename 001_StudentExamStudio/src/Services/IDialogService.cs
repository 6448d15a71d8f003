/*
 * Message boxes as the view models ask for them, so a page never calls the WPF message box
 * itself.
 */
using System.Windows;

namespace StudentExamStudio.Services;

public interface IDialogService
{
    MessageBoxResult Show(string message, string title, MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage image = MessageBoxImage.None);
    void ShowWarning(string message, string title);
}
