namespace LosslessExtract.Converters;

/// <summary>
/// A status label looks it up under this key: an empty or missing string collapses it, as
/// NullToVisibilityConverter does, so it takes no room until it has text.
/// </summary>
public class StringIsEmptyToCollapsedConverter : NullToVisibilityConverter
{
}
