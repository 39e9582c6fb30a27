namespace LosslessExtract.Core.Models;

public static class TagSourceExtensions
{
    /// <summary>Where the service's images are hosted, for captions such as "12 images on Discogs".</summary>
    public static string? ArtworkHostName(this TagSource source) => source switch
    {
        TagSource.MusicBrainz => "Cover Art Archive",
        TagSource.Discogs => "Discogs",
        TagSource.AppleMusic => "Apple Music",
        _ => null
    };
}
