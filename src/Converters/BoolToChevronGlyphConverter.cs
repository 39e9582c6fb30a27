using Microsoft.UI.Xaml.Data;

namespace LosslessExtract.Converters;

/// <summary>
/// Expanded rows show a down chevron, collapsed rows a right chevron (Segoe Fluent Icons).
/// </summary>
public class BoolToChevronGlyphConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        return value is true ? "\uE70D" : "\uE76C";
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        throw new NotSupportedException();
    }
}
