/*
 * Gives an item a faint tinted background while it is playing and a transparent one otherwise.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;

namespace LosslessExtract.Converters;

public class IsPlayingToBackgroundConverter : IValueConverter
{
    /// <summary>
    /// An alpha of 26 out of 255 is about 10% opacity. Both brushes are static, so every instance
    /// returns the same two objects.
    /// </summary>
    private static readonly SolidColorBrush PlayingBrush = new(ColorHelper.FromArgb(26, 0, 122, 255));
    private static readonly SolidColorBrush TransparentBrush = new(Colors.Transparent);

    public object Convert(object value, Type targetType, object parameter, string language)
    {
        if (value is bool isPlaying && isPlaying)
        {
            return PlayingBrush;
        }
        return TransparentBrush;
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        throw new NotSupportedException();
    }
}
