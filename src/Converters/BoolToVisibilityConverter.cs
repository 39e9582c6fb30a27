using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;

namespace LosslessExtract.Converters;

/// <summary>
/// True shows the element. The parameter "not" inverts it, as the title templates use it to hide
/// the bitrate figures on the playing row.
/// </summary>
public class BoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        bool visible = value is true;
        if (parameter is string p && p.Equals("not", StringComparison.OrdinalIgnoreCase))
        {
            visible = !visible;
        }
        return visible ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        bool visible = value is Visibility.Visible;
        return parameter is string p && p.Equals("not", StringComparison.OrdinalIgnoreCase) ? !visible : visible;
    }
}
