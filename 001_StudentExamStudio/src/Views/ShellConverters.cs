/*
 * Converters of the main window. SameValueConverter tells whether two bound values read the same,
 * so a navigation button whose Tag holds its page index is marked while ActivePage has that index.
 * SettingsViewConverter builds the settings page for its view model, since SettingsView is made
 * with the view model it shows rather than by a parameterless constructor.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using StudentExamStudio.ViewModels;
using StudentExamStudio.Views.Sections;

namespace StudentExamStudio.Views;

public sealed class SameValueConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        => values.Length == 2 && Equals(values[0]?.ToString(), values[1]?.ToString());

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

public sealed class SettingsViewConverter : IValueConverter
{
    public object? Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is SettingsViewModel vm ? new SettingsView(vm) : DependencyProperty.UnsetValue;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
