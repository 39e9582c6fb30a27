namespace LosslessExtract.Converters;

/// <summary>
/// The file row's chevron looks it up under this key; it draws the same glyphs as the area rows.
/// </summary>
public class ChevronConverter : BoolToChevronGlyphConverter
{
}
