namespace LosslessExtract.Core.Services;

// Addresses and keys of the tag-search and identification web services. Each is a setting so
// that a test or a mirror can point the clients elsewhere.
public partial class SettingsManager
{
    public string MusicBrainzBaseUrl { get => Get(nameof(MusicBrainzBaseUrl), "https://musicbrainz.org"); set => Set(nameof(MusicBrainzBaseUrl), value); }
    public string CoverArtArchiveBaseUrl { get => Get(nameof(CoverArtArchiveBaseUrl), "https://coverartarchive.org"); set => Set(nameof(CoverArtArchiveBaseUrl), value); }
    public string DiscogsBaseUrl { get => Get(nameof(DiscogsBaseUrl), "https://api.discogs.com"); set => Set(nameof(DiscogsBaseUrl), value); }
    /// <summary>Discogs personal access token; its database search refuses anonymous callers.</summary>
    public string DiscogsToken { get => Get(nameof(DiscogsToken), ""); set => Set(nameof(DiscogsToken), value); }
    public string AppleMusicBaseUrl { get => Get(nameof(AppleMusicBaseUrl), "https://itunes.apple.com"); set => Set(nameof(AppleMusicBaseUrl), value); }
    /// <summary>iTunes store country the search and lookup ask (ISO 3166 code).</summary>
    public string AppleMusicCountry { get => Get(nameof(AppleMusicCountry), "US"); set => Set(nameof(AppleMusicCountry), value); }
    public string AcoustIdBaseUrl { get => Get(nameof(AcoustIdBaseUrl), "https://api.acoustid.org"); set => Set(nameof(AcoustIdBaseUrl), value); }
    /// <summary>AcoustID application (client) key; lookups fail with the service's own error without one.</summary>
    public string AcoustIdClientKey { get => Get(nameof(AcoustIdClientKey), ""); set => Set(nameof(AcoustIdClientKey), value); }
}
