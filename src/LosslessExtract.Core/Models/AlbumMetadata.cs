namespace LosslessExtract.Core.Models;

/// <summary>
/// One release as a metadata service describes it: a search result (no tracks yet) or a
/// fetched release (with tracks). The tag dialog binds Title, Artist and ReleaseDate.
/// </summary>
public partial class AlbumMetadata
{
    public AlbumMetadata()
    {
    }

    // Title comes before artist here, as the tag dialog builds it.
    public AlbumMetadata(string id, TagSource source, string? title, string? artist,
        string? releaseDate = null, string? coverArtUrl = null, List<TrackMetadata>? tracks = null,
        string? format = null, string? albumArtist = null, string? genre = null)
    {
        Id = id;
        Source = source;
        Title = title;
        Artist = artist;
        ReleaseDate = releaseDate;
        CoverArtUrl = coverArtUrl;
        Tracks = tracks;
        Format = format;
        AlbumArtist = albumArtist;
        Genre = genre;
    }

    public string Id { get; set; } = string.Empty;
    public TagSource Source { get; set; }
    public string? Title { get; set; }
    public string? Artist { get; set; }
    /// <summary>"1997", "1997-05" or "1997-05-12", as the service gives it.</summary>
    public string? ReleaseDate { get; set; }
    public string? CoverArtUrl { get; set; }
    public List<TrackMetadata>? Tracks { get; set; }
    /// <summary>Medium description such as "CD", "2×CD" or "Blu-ray".</summary>
    public string? Format { get; set; }
    public string? AlbumArtist { get; set; }
    public string? Genre { get; set; }
}

/// <summary>One track of a release; Position is 1-based across the whole release.</summary>
public partial class TrackMetadata
{
    public TrackMetadata(int position, string? title)
    {
        Position = position;
        Title = title;
    }

    public int Position { get; set; }
    public string? Title { get; set; }
}
