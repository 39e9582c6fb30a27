using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;

namespace LosslessExtract.Converters;

/// <summary>
/// Turns path markup ("M1.5,10 V20 …", as a title stream's WaveformBarsData gives it) into a Geometry for Path.Data.
/// A binding does not parse the markup itself, so it goes through the XAML reader; empty text draws nothing.
/// </summary>
public class PathDataToGeometryConverter : IValueConverter
{
    public object? Convert(object value, Type targetType, object parameter, string language)
    {
        if (value is not string { Length: > 0 } data)
        {
            return null;
        }
        return XamlReader.Load($"<Geometry xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">{data}</Geometry>");
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        throw new NotSupportedException();
    }
}
