/*
 * Negates a bool in both directions.
 */
using Microsoft.UI.Xaml.Data;

namespace LosslessExtract.Converters;

public class InverseBoolConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        if (value is bool boolValue)
        {
            return !boolValue;
        }
        // A non-bool input gives true here but false in ConvertBack.
        return true;
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        if (value is bool boolValue)
        {
            return !boolValue;
        }
        return false;
    }
}
