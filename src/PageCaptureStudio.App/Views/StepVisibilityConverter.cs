using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace PageCaptureStudio.App.Views;

/// <summary>
/// Shows an element only on the wizard steps whose digits the parameter lists, e.g. "7" or
/// "234567" (steps run 1..7, so one digit each; a comma would split the markup extension).
/// </summary>
public sealed class StepVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => $"{parameter}".Contains($"{value}") ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
