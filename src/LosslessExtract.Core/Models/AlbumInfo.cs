namespace LosslessExtract.Core.Models;

/// <summary>An album identified by acoustic fingerprint, resolved to its MusicBrainz release.</summary>
public partial class AlbumInfo
{
    public string Artist { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string ReleaseMBID { get; set; } = string.Empty;
    /// <summary>The release's tracks in play order.</summary>
    public List<TrackMetadata> Tracks { get; set; } = new();
}
