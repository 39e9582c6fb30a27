using System.Net;
using System.Text.Json.Nodes;
using LosslessExtract.Core.Models;
using static LosslessExtract.Core.Services.Identification.WebServiceClient;

namespace LosslessExtract.Core.Services.Identification;

/// <summary>
/// Client of the MusicBrainz web service (JSON, /ws/2) and of the Cover Art Archive.
/// </summary>
public partial class MusicBrainzService
{
    private readonly HttpClient _httpClient;
    // MusicBrainz allows one request per second per client; requests are spaced to keep to it.
    private readonly SemaphoreSlim _rateGate = new(1, 1);
    private DateTime _lastRequestUtc = DateTime.MinValue;

    public MusicBrainzService() : this(new HttpClient())
    {
    }

    public MusicBrainzService(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    private static string ApiBase => Trimmed(SettingsManager.Instance.MusicBrainzBaseUrl) + "/ws/2";
    private static string CoverArtBase => Trimmed(SettingsManager.Instance.CoverArtArchiveBaseUrl);

    /// <summary>Releases whose artist and title match, best match first.</summary>
    public Task<List<AlbumMetadata>> SearchReleasesAsync(string artist, string album, CancellationToken ct = default) =>
        SearchAsync($"artist:{Quote(artist)} AND release:{Quote(album)}", ct);

    /// <summary>Releases carrying this UPC/EAN barcode.</summary>
    public Task<List<AlbumMetadata>> SearchByBarcodeAsync(string barcode, CancellationToken ct = default) =>
        SearchAsync($"barcode:{Quote(barcode)}", ct);

    private async Task<List<AlbumMetadata>> SearchAsync(string query, CancellationToken ct)
    {
        var json = await GetMusicBrainzAsync($"{ApiBase}/release/?query={Uri.EscapeDataString(query)}&limit=25&fmt=json", ct);
        var results = new List<AlbumMetadata>();
        foreach (var release in json?["releases"]?.AsArray() ?? new JsonArray())
        {
            if (release is not null)
            {
                results.Add(ToAlbum(release, tracks: null));
            }
        }
        return results;
    }

    /// <summary>
    /// A release with its tracklist and genre. When the release has several media and one of them
    /// holds exactly <paramref name="preferredTrackCount"/> tracks, that medium alone is taken, so
    /// a two-disc set can name one disc's chapters. Null when the release does not exist.
    /// </summary>
    public async Task<AlbumMetadata?> FetchReleaseAsync(string releaseId, int? preferredTrackCount = null, CancellationToken ct = default)
    {
        var json = await GetMusicBrainzAsync(
            $"{ApiBase}/release/{Uri.EscapeDataString(releaseId)}?inc=recordings+artist-credits+genres&fmt=json", ct);
        if (json is null)
        {
            return null;
        }

        var media = (json["media"]?.AsArray() ?? new JsonArray()).OfType<JsonNode>().ToList();
        var matching = media.Where(m => m["tracks"]?.AsArray().Count == preferredTrackCount).ToList();
        if (media.Count > 1 && matching.Count == 1)
        {
            media = matching;
        }
        var tracks = new List<TrackMetadata>();
        foreach (var track in media.SelectMany(m => (m["tracks"]?.AsArray() ?? new JsonArray()).OfType<JsonNode>()))
        {
            // Positions run across media, so disc 2's first track follows disc 1's last.
            tracks.Add(new TrackMetadata(tracks.Count + 1, Text(track["title"]) ?? Text(track["recording"]?["title"]) ?? ""));
        }

        var album = ToAlbum(json, tracks);
        album.Genre = TopGenre(json["genres"]);
        return album;
    }

    /// <summary>The most voted genre, which names the album; MusicBrainz gives genres in lower case.</summary>
    internal static string? TopGenre(JsonNode? genres) =>
        (genres?.AsArray() ?? new JsonArray()).OfType<JsonNode>()
            .OrderByDescending(g => (int?)g["count"] ?? 0)
            .Select(g => Text(g["name"]))
            .FirstOrDefault(n => !string.IsNullOrEmpty(n)) is { } genre
                ? System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(genre)
                : null;

    private AlbumMetadata ToAlbum(JsonNode release, List<TrackMetadata>? tracks)
    {
        var id = Text(release["id"]) ?? string.Empty;
        var artist = ArtistCredit(release["artist-credit"]);
        return new AlbumMetadata(id, TagSource.MusicBrainz, Text(release["title"]) ?? "", artist ?? "",
            NullIfEmpty(Text(release["date"])), $"{CoverArtBase}/release/{id}/front-250", tracks,
            FormatOf(release["media"]), artist);
    }

    /// <summary>"Artist A & Artist B": each credited name followed by its join phrase.</summary>
    internal static string? ArtistCredit(JsonNode? credit)
    {
        var parts = (credit?.AsArray() ?? new JsonArray()).OfType<JsonNode>()
            .Select(c => (Text(c["name"]) ?? Text(c["artist"]?["name"])) + Text(c["joinphrase"]));
        return NullIfEmpty(string.Concat(parts).Trim());
    }

    /// <summary>"CD", "2×CD", "CD + DVD-Video": the media formats, counted.</summary>
    private static string? FormatOf(JsonNode? media)
    {
        var formats = (media?.AsArray() ?? new JsonArray()).OfType<JsonNode>()
            .Select(m => Text(m["format"]) ?? "Unknown").ToList();
        var groups = formats.GroupBy(f => f).Select(g => g.Count() > 1 ? $"{g.Count()}×{g.Key}" : g.Key);
        return NullIfEmpty(string.Join(" + ", groups));
    }

    /// <summary>Every image the Cover Art Archive holds for the release, front first as listed;
    /// empty when it holds none.</summary>
    public async Task<List<CoverArtImage>> FetchCoverArtIndexAsync(string releaseId, CancellationToken ct = default)
    {
        var json = await SendForJsonAsync(_httpClient, Get($"{CoverArtBase}/release/{Uri.EscapeDataString(releaseId)}"),
            ct, "Cover Art Archive");
        var images = new List<CoverArtImage>();
        foreach (var image in json?["images"]?.AsArray() ?? new JsonArray())
        {
            var original = Text(image?["image"]);
            if (image is null || original is null)
            {
                continue;
            }
            var thumbs = image["thumbnails"];
            var types = (image["types"]?.AsArray() ?? new JsonArray()).Select(t => Text(t)).OfType<string>();
            var label = NullIfEmpty(string.Join(", ", types)) ?? NullIfEmpty(Text(image["comment"]));
            images.Add(new CoverArtImage(
                Text(image["id"]) ?? original,
                (bool?)image["front"] ?? false,
                Text(thumbs?["250"]) ?? Text(thumbs?["small"]) ?? original,
                Text(thumbs?["500"]) ?? Text(thumbs?["large"]) ?? original,
                original,
                label));
        }
        return images;
    }

    /// <summary>The release's front cover (500 px), or null when the archive has none.</summary>
    public async Task<byte[]?> FetchCoverArtAsync(string releaseMbid, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(releaseMbid))
        {
            return null;
        }
        using var response = await _httpClient.SendAsync(
            Get($"{CoverArtBase}/release/{Uri.EscapeDataString(releaseMbid)}/front-500"), ct);
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsByteArrayAsync(ct);
    }

    /// <summary>The bytes behind any image address: Cover Art Archive, Discogs or Apple.</summary>
    public async Task<byte[]> FetchImageDataAsync(string url, CancellationToken ct = default)
    {
        using var response = await _httpClient.SendAsync(Get(url), ct);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsByteArrayAsync(ct);
    }

    /// <summary>A MusicBrainz API call, spaced by the rate limit; 503 becomes MusicBrainzBusyException.</summary>
    private async Task<JsonNode?> GetMusicBrainzAsync(string url, CancellationToken ct)
    {
        await _rateGate.WaitAsync(ct);
        try
        {
            var wait = _lastRequestUtc.AddSeconds(1) - DateTime.UtcNow;
            if (wait > TimeSpan.Zero)
            {
                await Task.Delay(wait, ct);
            }
            _lastRequestUtc = DateTime.UtcNow;
            return await SendForJsonAsync(_httpClient, Get(url), ct, "MusicBrainz");
        }
        catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.ServiceUnavailable)
        {
            throw new MusicBrainzBusyException();
        }
        finally
        {
            _rateGate.Release();
        }
    }

    /// <summary>A Lucene phrase: quotes and backslashes escaped.</summary>
    private static string Quote(string text) =>
        "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
}
