/*
 * Holds an album release as one tag source reports it, with its tracks as position-and-title
 * pairs. Both classes are plain data: only the constructors set defaults.
 */
namespace LosslessExtract.Core.Models;

/// <summary>Where a release's metadata came from.</summary>
public enum TagSource
{
    MusicBrainz,
    Discogs,
    AppleMusic
}

/// <summary>An album release as a tag source describes it.</summary>
public partial class AlbumMetadata
{
    public AlbumMetadata() { }

    /// <summary>
    /// Omitted optional arguments stay null, except tracks, which becomes an empty list, so this
    /// constructor never leaves Tracks null.
    /// </summary>
    public AlbumMetadata(string id, TagSource source, string title, string artist, string? releaseDate = null,
        string? coverArtUrl = null, List<TrackMetadata>? tracks = null, string? format = null,
        string? albumArtist = null, string? genre = null)
    {
        Id = id;
        Source = source;
        Title = title;
        Artist = artist;
        ReleaseDate = releaseDate;
        CoverArtUrl = coverArtUrl;
        Tracks = tracks ?? new();
        Format = format;
        AlbumArtist = albumArtist;
        Genre = genre;
    }

    /// <summary>
    /// The parameterless constructor leaves Id, Title and Artist as empty strings and Source at its
    /// first member, MusicBrainz.
    /// </summary>
    public string Id { get; set; } = "";
    public TagSource Source { get; set; }
    public string Title { get; set; } = "";
    public string Artist { get; set; } = "";
    public string? ReleaseDate { get; set; }
    public string? CoverArtUrl { get; set; }
    public List<TrackMetadata> Tracks { get; set; } = new();
    public string? Format { get; set; }
    public string? AlbumArtist { get; set; }
    public string? Genre { get; set; }
}

/// <summary>One track of a release; Position is 1-based.</summary>
public partial class TrackMetadata
{
    /// <summary>
    /// No check is made on position, so zero or negative values are kept as given; Title can later
    /// be set to null.
    /// </summary>
    public TrackMetadata(int position, string title)
    {
        Position = position;
        Title = title;
    }

    public int Position { get; set; }
    public string? Title { get; set; }
}
