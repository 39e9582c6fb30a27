/*
 * Turns a bound selection flag into an opaque fill brush for one-way display; binding a brush back
 * to the source throws.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;

namespace LosslessExtract.Converters;

public class SelectedToColorConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        // Green when true; false, null or non-bool input gives orange.
        if (value is bool boolValue && boolValue)
        {
            // Each call builds a fresh brush rather than reusing a static one, so no brush
            // instance is shared between bindings.
            return new SolidColorBrush(ColorHelper.FromArgb(255, 48, 209, 88));
        }
        return new SolidColorBrush(ColorHelper.FromArgb(255, 255, 149, 0));
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        throw new NotSupportedException();
    }
}
