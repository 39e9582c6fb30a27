using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LosslessExtract.Core.Models;
using LosslessExtract.Core.Services.Identification;

namespace LosslessExtract.Core.Services.Metadata;

/// <summary>
/// The album-tag state the tag dialog and the main view share: the last search and its results,
/// the chosen release, and the artwork that extraction and "Save Tags" embed, with whether the
/// user supplied that artwork and for which source.
/// </summary>
public partial class TagService : ObservableObject
{
    private readonly HttpClient _httpClient;
    private readonly MusicBrainzService _musicBrainz;
    private readonly DiscogsService _discogs;
    private readonly AppleMusicService _appleMusic;

    public TagService(HttpClient httpClient, MusicBrainzService musicBrainz, DiscogsService discogs,
        AppleMusicService appleMusic)
    {
        _httpClient = httpClient;
        _musicBrainz = musicBrainz;
        _discogs = discogs;
        _appleMusic = appleMusic;
    }

    /// <summary>Where progress and failures are written; the view model points it at its log.</summary>
    public Action<string>? Log { get; set; }

    [ObservableProperty]
    private AlbumMetadata? _selectedAlbum;

    [ObservableProperty]
    private byte[]? _albumArtwork;

    /// <summary>The source's own artwork, which a release without a cover puts back: what AlbumArtwork
    /// last held that no release's cover put there, or what <see cref="UseSourceArtwork"/> set.</summary>
    public byte[]? SourceArtwork { get; private set; }
    private bool _puttingReleaseCover;

    partial void OnAlbumArtworkChanged(byte[]? value)
    {
        if (!_puttingReleaseCover) SourceArtwork = value;
    }

    /// <summary>Makes a release's cover the AlbumArtwork; a release without one (null) puts back the
    /// source's own artwork, not an earlier release's cover.</summary>
    public void UseReleaseCover(byte[]? cover)
    {
        _puttingReleaseCover = true;
        AlbumArtwork = cover ?? SourceArtwork;
        _puttingReleaseCover = false;
    }

    /// <summary>Makes <paramref name="artwork"/> the source's own artwork, and the AlbumArtwork too
    /// unless a release's cover is in use.</summary>
    public void UseSourceArtwork(byte[]? artwork)
    {
        if (AlbumArtwork == SourceArtwork) AlbumArtwork = artwork;
        SourceArtwork = artwork;
    }

    public List<AlbumMetadata> SearchResults { get; set; } = new();
    public string LastSearchArtist { get; set; } = string.Empty;
    public string LastSearchAlbum { get; set; } = string.Empty;
    public string? LastSelectedReleaseId { get; set; }
    public string? LastScannedBarcode { get; set; }

    /// <summary>True while AlbumArtwork was put there by the user (dropped, dragged or picked), not
    /// read from the source itself.</summary>
    public bool IsUserDraggedArtwork { get; private set; }
    public bool ArtworkIsUserSet => IsUserDraggedArtwork;
    /// <summary>The source the user-set artwork belongs to; null when it belongs to none in particular.</summary>
    public Guid? DraggedArtworkOwnerId { get; set; }

    public void ClearUserArtworkFlag() => IsUserDraggedArtwork = false;

    public void SetUserArtwork(byte[] artwork)
    {
        // Set here too, as a fetched cover the caller adopts is already the AlbumArtwork.
        SourceArtwork = AlbumArtwork = artwork;
        IsUserDraggedArtwork = true;
    }

    /// <summary>Searches MusicBrainz and replaces SearchResults.</summary>
    public async Task SearchAlbumAsync(string artist, string album)
    {
        Log?.Invoke($"🔎 Searching MusicBrainz for {artist} – {album}...\n");
        SearchResults = await _musicBrainz.SearchReleasesAsync(artist, album);
        Log?.Invoke($"Found {SearchResults.Count} release(s)\n");
    }

    /// <summary>Searches MusicBrainz by UPC/EAN and replaces SearchResults.</summary>
    public async Task SearchAlbumByBarcodeAsync(string barcode)
    {
        SearchResults = await _musicBrainz.SearchByBarcodeAsync(barcode);
    }

    /// <summary>Loads a MusicBrainz release with its tracks into SelectedAlbum.</summary>
    public async Task FetchAlbumDetailsAsync(string releaseId, int? preferredTrackCount)
    {
        var album = await _musicBrainz.FetchReleaseAsync(releaseId, preferredTrackCount)
            ?? throw new InvalidOperationException("MusicBrainz has no such release");
        SelectedAlbum = album;
    }

    /// <summary>
    /// The front cover of a release from its own service, also made the current AlbumArtwork.
    /// Null, with the source's own artwork put back, when the release has no cover.
    /// </summary>
    public async Task<byte[]?> FetchArtworkAsync(string releaseId, TagSource source = TagSource.MusicBrainz)
    {
        byte[]? artwork;
        if (source == TagSource.MusicBrainz)
        {
            artwork = await _musicBrainz.FetchCoverArtAsync(releaseId, default);
        }
        else
        {
            var (_, images) = source == TagSource.Discogs
                ? await _discogs.FetchReleaseAsync(releaseId)
                : await _appleMusic.FetchAlbumAsync(releaseId, null);
            var front = images.FirstOrDefault(i => i.IsFront) ?? images.FirstOrDefault();
            artwork = front is null ? null : await _httpClient.GetByteArrayAsync(front.LargeUrl);
        }
        artwork = artwork is { Length: > 0 } ? artwork : null;
        UseReleaseCover(artwork);
        return artwork;
    }

    /// <summary>
    /// The Tags button: takes the remembered release (or the first result of the last search,
    /// searching again when no results are kept), loads its details and cover.
    /// </summary>
    [RelayCommand]
    private async Task FetchTagsAsync()
    {
        try
        {
            if (SearchResults.Count == 0 && !string.IsNullOrWhiteSpace(LastSearchArtist)
                && !string.IsNullOrWhiteSpace(LastSearchAlbum))
            {
                await SearchAlbumAsync(LastSearchArtist, LastSearchAlbum);
            }
            var release = SearchResults.FirstOrDefault(r => r.Id == LastSelectedReleaseId) ?? SearchResults.FirstOrDefault();
            if (release is null)
            {
                Log?.Invoke("⚠️ No release to fetch tags from. Search for the album first.\n");
                return;
            }
            LastSelectedReleaseId = release.Id;
            SelectedAlbum = release.Source switch
            {
                TagSource.Discogs => (await _discogs.FetchReleaseAsync(release.Id)).album,
                TagSource.AppleMusic => (await _appleMusic.FetchAlbumAsync(release.Id, null)).album,
                _ => await _musicBrainz.FetchReleaseAsync(release.Id) ?? release
            };
            await FetchArtworkAsync(release.Id, release.Source);
            Log?.Invoke($"✅ Tags loaded: {SelectedAlbum.Artist} – {SelectedAlbum.Title}\n");
        }
        catch (Exception ex)
        {
            Log?.Invoke($"⚠️ Could not fetch tags: {ex.Message}\n");
        }
    }
}
