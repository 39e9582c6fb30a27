using Microsoft.UI.Xaml.Data;

namespace LosslessExtract.Converters;

/// <summary>
/// The backup-mode picker lists the modes in their declared order, so a mode's numeric value is
/// its index in the list; no mode selects nothing (-1).
/// </summary>
public class BackupModeToIndexConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        return value is Enum or int ? System.Convert.ToInt32(value) : -1;
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        throw new NotSupportedException();
    }
}
