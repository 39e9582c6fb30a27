using System.Globalization;

namespace LosslessExtract.Core.Models;

/// <summary>Display formatting shared by the row models.</summary>
internal static class MediaFormat
{
    public static string Duration(double seconds)
    {
        if (double.IsNaN(seconds) || seconds < 0) seconds = 0;
        var t = TimeSpan.FromSeconds(Math.Round(seconds));
        return t.TotalHours >= 1
            ? t.ToString(@"h\:mm\:ss", CultureInfo.InvariantCulture)
            : t.ToString(@"m\:ss", CultureInfo.InvariantCulture);
    }

    // Segoe Fluent chevrons: down when open, right when closed.
    public static string Chevron(bool expanded) => expanded ? "\uE70D" : "\uE76C";
}
