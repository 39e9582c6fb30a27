using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;

namespace LosslessExtract.Converters;

/// <summary>
/// Shows the element only when there is a value; an empty string counts as no value, so an
/// analysis error line stays hidden until there is text to show.
/// </summary>
public class NullToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        return value is null || value is string { Length: 0 } ? Visibility.Collapsed : Visibility.Visible;
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        throw new NotSupportedException();
    }
}
