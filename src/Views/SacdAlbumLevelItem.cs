namespace LosslessExtract.Views;

/// <summary>A row of the SACD album-level list (MainView.Helpers.cs): the level's name, and whether it shows its glyph.</summary>
public sealed record SacdAlbumLevelItem(string Name, bool ShowsGlyph);
