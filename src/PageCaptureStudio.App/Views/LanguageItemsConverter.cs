using System.Globalization;
using System.Windows.Data;

namespace PageCaptureStudio.App.Views;

/// <summary>
/// WPF cannot bind the fields of a ValueTuple, so the (Code, Name) languages become key/value
/// pairs a ComboBox can show by Value and select by Key.
/// </summary>
public sealed class LanguageItemsConverter : IValueConverter
{
    public object? Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => (value as IEnumerable<(string Code, string Name)>)?
            .Select(l => new KeyValuePair<string, string>(l.Code, l.Name)).ToList();

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
