namespace LosslessExtract.Core.Services;

// Addresses and keys of the tag-search and identification web services. Each is a setting so
// that a test or a mirror can point the clients elsewhere.
public partial class SettingsManager
{
    public string MusicBrainzBaseUrl { get; set; } = "https://musicbrainz.org";
    public string CoverArtArchiveBaseUrl { get; set; } = "https://coverartarchive.org";
    public string DiscogsBaseUrl { get; set; } = "https://api.discogs.com";
    /// <summary>Discogs personal access token; its database search refuses anonymous callers.</summary>
    public string DiscogsToken { get; set; } = string.Empty;
    public string AppleMusicBaseUrl { get; set; } = "https://itunes.apple.com";
    /// <summary>iTunes store country the search and lookup ask (ISO 3166 code).</summary>
    public string AppleMusicCountry { get; set; } = "US";
    public string AcoustIdBaseUrl { get; set; } = "https://api.acoustid.org";
    /// <summary>AcoustID application (client) key; lookups fail with the service's own error without one.</summary>
    public string AcoustIdClientKey { get; set; } = string.Empty;
}
