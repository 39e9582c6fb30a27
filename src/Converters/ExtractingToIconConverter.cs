/*
 * Picks the stop icon while an extraction runs and the waveform icon otherwise, including for
 * non-bool values.
 */
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media.Imaging;

namespace LosslessExtract.Converters;

public class ExtractingToIconConverter : IValueConverter
{
    /// <summary>
    /// Static, so every converter instance shares one image per icon. Each image is created on
    /// first use and reused after that.
    /// </summary>
    private static BitmapImage? _extractIcon;
    private static BitmapImage? _cancelIcon;

    public object Convert(object value, Type targetType, object parameter, string language)
    {
        if (value is bool isExtracting)
        {
            if (isExtracting)
            {
                _cancelIcon ??= new BitmapImage(new Uri("ms-appx:///Assets/Icons/stop_circle_fill.png"));
                return _cancelIcon;
            }
            _extractIcon ??= new BitmapImage(new Uri("ms-appx:///Assets/Icons/waveform_circle_fill.png"));
            return _extractIcon;
        }
        // Null or non-bool input falls back to the extract icon rather than showing nothing.
        _extractIcon ??= new BitmapImage(new Uri("ms-appx:///Assets/Icons/waveform_circle_fill.png"));
        return _extractIcon;
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        throw new NotSupportedException();
    }
}
