using Microsoft.UI.Xaml.Data;

namespace LosslessExtract.Converters;

/// <summary>
/// Enabled rows draw at full opacity, disabled ones dimmed but still readable.
/// </summary>
public class BoolToOpacityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        return value is false ? 0.4 : 1.0;
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        throw new NotSupportedException();
    }
}
