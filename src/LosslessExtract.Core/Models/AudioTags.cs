namespace LosslessExtract.Core.Models;

/// <summary>The tags written into one output file. Null fields are left out of the file.</summary>
public partial class AudioTags
{
    public AudioTags(string? title, string? artist, string? album, string? albumArtist, int track,
        int? year, byte[]? artwork, string? genre)
    {
        Title = title;
        Artist = artist;
        Album = album;
        AlbumArtist = albumArtist;
        Track = track;
        Year = year;
        Artwork = artwork;
        Genre = genre;
    }

    public string? Title { get; set; }
    public string? Artist { get; set; }
    public string? Album { get; set; }
    public string? AlbumArtist { get; set; }
    /// <summary>1-based track number; 0 leaves the track tag out.</summary>
    public int Track { get; set; }
    public int? Year { get; set; }
    public byte[]? Artwork { get; set; }
    public string? Genre { get; set; }
}
