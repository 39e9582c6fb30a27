using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;

namespace LosslessExtract.Converters;

/// <summary>
/// False (or a non-bool) shows the element; true collapses it.
/// </summary>
public class InverseBoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        return value is true ? Visibility.Collapsed : Visibility.Visible;
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        return value is not Visibility.Visible;
    }
}
