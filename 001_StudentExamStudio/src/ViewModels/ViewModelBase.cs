/*
 * Base of every view model and notifying row: it raises PropertyChanged for the bindings, and
 * SetProperty stores a value and notifies only when it really changed. OnActivated is called when
 * the page is shown and after the state is reloaded; pages that show state override it.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace StudentExamStudio.ViewModels;

public abstract class ViewModelBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>
    /// Returns false and raises nothing when the value equals the stored one.
    /// </summary>
    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    public virtual void OnActivated() { }
}
