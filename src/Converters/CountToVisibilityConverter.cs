using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;

namespace LosslessExtract.Converters;

/// <summary>
/// The parameter is the count that shows the element: "0" shows it only for an empty list (the
/// empty-list panel), any other number N shows it once the count reaches N (the file list).
/// </summary>
public class CountToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        int count = value is int n ? n : 0;
        int threshold = parameter is string p && int.TryParse(p, out int t) ? t : 1;
        bool visible = threshold == 0 ? count == 0 : count >= threshold;
        return visible ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        throw new NotSupportedException();
    }
}
