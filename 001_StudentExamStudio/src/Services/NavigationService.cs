/*
 * Switches the shell's page. Navigating first activates the page's view model, so it reloads from
 * the current state, and then tells the shell the page index, title and view model to show.
 */
using StudentExamStudio.ViewModels;

namespace StudentExamStudio.Services;

public sealed record NavigationTarget(int Page, string Title, ViewModelBase ViewModel);

public interface INavigationService
{
    event Action<NavigationTarget>? Navigated;
    void Navigate(int page, string title, ViewModelBase viewModel);
}

public sealed class NavigationService : INavigationService
{
    public event Action<NavigationTarget>? Navigated;

    public void Navigate(int page, string title, ViewModelBase viewModel)
    {
        viewModel.OnActivated();
        Navigated?.Invoke(new NavigationTarget(page, title, viewModel));
    }
}
