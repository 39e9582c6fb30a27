using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;

namespace LosslessExtract.Converters;

/// <summary>
/// An empty or missing string collapses the element, so a status label takes no room until it
/// has text.
/// </summary>
public class StringIsEmptyToCollapsedConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        return string.IsNullOrEmpty(value as string) ? Visibility.Collapsed : Visibility.Visible;
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        throw new NotSupportedException();
    }
}
