using LosslessExtract.Core.Models;
using LosslessExtract.Core.Services.Community;
using LosslessExtract.Core.Services.Extraction;
using LosslessExtract.Core.Services.Metadata;
using LosslessExtract.Core.Services.Shared;
using LosslessExtract.Services;

namespace LosslessExtract.ViewModels;

public partial class MainViewModel
{
    private readonly CommunityMetadataService _communityService;
    private readonly ICommunityCredentials _communityCredentials;

    // Per-session community state, keyed by disc ID: lookups started, entries the server no longer
    // has, streams whose verdict came from the local cache, pending debounced submits.
    private readonly HashSet<string> _communityLookupStarted = new();
    private readonly HashSet<string> _communityEntryAbsent = new();
    private readonly Dictionary<string, HashSet<int>> _communityCacheLoadedStreams = new();
    private readonly Dictionary<string, CancellationTokenSource> _communitySubmitDebounce = new();
    private bool _communitySubmitInFlight;

    private const string SubmitFailedTitle = "Could not submit tags";

    /// <summary>Raised when a file's badges or tags changed outside the row's own bindings.</summary>
    public event Action<MediaFile>? FilesChanged;

    private bool IsCommunityBusy => CommunityActivity != null;

    private static string SubmissionVersion() => UpdateService.Instance.GetCurrentVersion();

    /// <summary>
    /// The entry this machine would submit for a disc: the saved album fields and one playlist per
    /// chapter key set whose saved titles are all real. A set with a missing or placeholder title is
    /// left out with a note; the whole disc is excluded when it has nothing to name.
    /// </summary>
    private (CommunityMetadataDocument document, string? exclusion, List<string> abandoned) BuildCommunityDocument(MediaFile file, string discId)
    {
        var store = ChapterMetadataManager.Shared;
        var abandoned = new List<string>();
        var document = new CommunityMetadataDocument
        {
            DiscId = discId,
            DiscType = CommunityDiscId.DiscTypeFor(discId) ?? string.Empty,
            GeneratedBy = "LosslessExtract " + SubmissionVersion() + " (win)",
        };

        var keySets = store.ChapterKeySets(file);
        if (keySets.Count == 0)
            return (document, "this source has no chapters to name", abandoned);

        string? Real(string? value) => CommunityTitleRules.IsTransmittableTitle(value) && !CommunityTitleRules.IsPlaceholderTitle(value!)
            ? value!.Trim() : null;
        var album = new CommunityAlbum
        {
            Artist = Real(store.GetAlbumArtistWithDiscID(discId)),
            Title = Real(store.GetAlbumTitleWithDiscID(discId)),
            Year = Real(store.GetAlbumYearWithDiscID(discId)),
        };
        if (store.GetReleaseReference(discId) is { } reference && CommunityTitleRules.IsFetchableReleaseId(reference.Item1, reference.Item2))
            album.ReleaseReference = reference;
        document.Album = album.IsEmpty ? null : album;

        foreach (var keySet in keySets)
        {
            var titles = keySet.Keys.Select(k => store.StoredTitle(discId, k)?.Trim() ?? string.Empty).ToList();
            // A set nobody named says nothing; it is skipped without a note.
            if (titles.All(string.IsNullOrEmpty)) continue;
            var bad = titles.Count(t => Real(t) == null);
            if (bad > 0)
            {
                abandoned.Add($"Community tags: left out {keySet.Label} — {bad} of its {titles.Count} title(s) are missing or placeholders.\n");
                continue;
            }
            // Sets that cover the same tracks carry the same titles; one copy is enough.
            if (document.Playlists.Any(p => p.Titles.SequenceEqual(titles, StringComparer.Ordinal))) continue;
            document.Playlists.Add(new CommunityPlaylist { ChapterCount = titles.Count, Titles = titles });
        }
        return (document, null, abandoned);
    }

    /// <summary>
    /// After community titles are applied, the cover of the release the entry names is fetched, unless
    /// the source already has artwork of its own.
    /// </summary>
    private async Task FetchCommunityArtworkAsync(MediaFile file, CommunityMetadataDocument document)
    {
        if (ChapterMetadataManager.Shared.GetArtwork(file) != null) return;
        if (document.Album?.ReleaseReference is not { } reference
            || !CommunityTitleRules.IsFetchableReleaseId(reference.Item1, reference.Item2))
            return;
        try
        {
            var cover = await _tagService.FetchArtworkAsync(reference.Item1, reference.Item2);
            if (cover == null) return;
            ArtworkData = cover;
            _tagService.SetUserArtwork(cover);
            ChapterMetadataManager.Shared.SaveArtwork(cover, file);
        }
        catch (Exception ex)
        {
            // The cover is optional: the titles are already applied.
            AppendLog($"Community tags: no cover art — {ex.Message}\n");
        }
    }

    /// <summary>
    /// Reads the decoded slices of one SACD area, one per track in order. Runs inside the area's
    /// queued job, so it uses the probe that does not queue again.
    /// </summary>
    private async Task<List<(double, UpsampledDetector.Finding)>> ProbeSACDAreaSlicesAsync(IReadOnlyList<SacdProbeSlice> slices)
    {
        var perTrack = new List<(double, UpsampledDetector.Finding)>();
        foreach (var slice in slices.OrderBy(s => s.TrackNumber))
        {
            var outcome = await UpsampledProbeService.Shared.ProbeDsdUngatedAsync(slice.WavPath).ConfigureAwait(false);
            if (outcome.Finding?.ContentStopsKHz is double kHz)
                perTrack.Add((kHz, outcome.Finding));
        }
        return perTrack;
    }
}
