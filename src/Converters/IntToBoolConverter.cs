/*
 * Lets several checkable controls bind to one integer. Each control compares the integer with its
 * ConverterParameter, and a checked control writes its parameter back.
 */
using Microsoft.UI.Xaml.Data;

namespace LosslessExtract.Converters;

public class IntToBoolConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        if (value is int intValue && parameter is string paramString)
        {
            if (int.TryParse(paramString, out int targetValue))
            {
                return intValue == targetValue;
            }
        }
        // A non-int value, a missing parameter or an unparsable parameter all count as not
        // selected.
        return false;
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        if (value is bool boolValue && boolValue && parameter is string paramString)
        {
            if (int.TryParse(paramString, out int intValue))
            {
                return intValue;
            }
        }
        // Returns UnsetValue when the control is unchecked or the parameter is unusable, so the
        // binding leaves the source value unchanged.
        return Microsoft.UI.Xaml.DependencyProperty.UnsetValue;
    }
}
