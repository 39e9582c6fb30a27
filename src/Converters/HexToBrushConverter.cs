using Microsoft.UI;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;

namespace LosslessExtract.Converters;

/// <summary>
/// Turns a "#RRGGBB" or "#AARRGGBB" string (as the true-peak readout gives its pill colours) into
/// a brush. Anything else gives a transparent brush, so a missing colour draws nothing.
/// </summary>
public class HexToBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        if (value is string hex)
        {
            hex = hex.TrimStart('#');
            if (hex.Length == 6)
            {
                hex = "FF" + hex;
            }
            if (hex.Length == 8 && uint.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out uint argb))
            {
                return new SolidColorBrush(ColorHelper.FromArgb(
                    (byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb));
            }
        }
        return new SolidColorBrush(Colors.Transparent);
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        throw new NotSupportedException();
    }
}
