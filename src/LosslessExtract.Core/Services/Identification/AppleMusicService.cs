using System.Text.Json.Nodes;
using LosslessExtract.Core.Models;
using static LosslessExtract.Core.Services.Identification.WebServiceClient;

namespace LosslessExtract.Core.Services.Identification;

/// <summary>
/// Client of Apple's iTunes Search and Lookup API: album search, and an album with its songs and
/// cover. Apple has no barcode search.
/// </summary>
public partial class AppleMusicService
{
    private readonly HttpClient _httpClient;

    public AppleMusicService() : this(new HttpClient())
    {
    }

    public AppleMusicService(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    private static string ApiBase => Trimmed(SettingsManager.Instance.AppleMusicBaseUrl);
    private static string Country => Uri.EscapeDataString(SettingsManager.Instance.AppleMusicCountry);

    public async Task<List<AlbumMetadata>> SearchAlbumsAsync(string artist, string album, CancellationToken ct = default)
    {
        var term = Uri.EscapeDataString($"{artist} {album}".Trim());
        var json = await SendForJsonAsync(_httpClient,
            Get($"{ApiBase}/search?term={term}&media=music&entity=album&country={Country}&limit=25"), ct, "Apple Music");
        return (json?["results"]?.AsArray() ?? new JsonArray()).OfType<JsonNode>()
            .Where(r => Text(r["wrapperType"]) == "collection")
            .Select(r => ToAlbum(r, null))
            .ToList();
    }

    /// <summary>
    /// The album with its songs in disc and track order, and its cover in three sizes. When the
    /// album has several discs and exactly one of them holds <paramref name="preferredTrackCount"/>
    /// songs, that disc alone is taken.
    /// </summary>
    public async Task<(AlbumMetadata album, List<CoverArtImage> images)> FetchAlbumAsync(string id, int? preferredTrackCount,
        CancellationToken ct = default)
    {
        var json = await SendForJsonAsync(_httpClient,
            Get($"{ApiBase}/lookup?id={Uri.EscapeDataString(id)}&entity=song&country={Country}&limit=200"), ct, "Apple Music");
        var results = (json?["results"]?.AsArray() ?? new JsonArray()).OfType<JsonNode>().ToList();
        var collection = results.FirstOrDefault(r => Text(r["wrapperType"]) == "collection")
            ?? throw new InvalidOperationException($"Apple Music has no album {id}");

        var songs = results.Where(r => Text(r["wrapperType"]) == "track")
            .OrderBy(s => (int?)s["discNumber"] ?? 1).ThenBy(s => (int?)s["trackNumber"] ?? 0).ToList();
        var discs = songs.GroupBy(s => (int?)s["discNumber"] ?? 1).ToList();
        var matching = discs.Where(d => d.Count() == preferredTrackCount).ToList();
        if (discs.Count > 1 && matching.Count == 1)
        {
            songs = matching[0].ToList();
        }
        var tracks = songs.Select((s, i) => new TrackMetadata(i + 1, Text(s["trackName"]) ?? "")).ToList();

        var album = ToAlbum(collection, tracks);
        var artwork = Text(collection["artworkUrl100"]);
        var images = new List<CoverArtImage>();
        if (!string.IsNullOrEmpty(artwork))
        {
            // Apple serves any size by the last path segment, e.g. ".../100x100bb.jpg".
            images.Add(new CoverArtImage("front", true, Resized(artwork, 200), Resized(artwork, 600),
                Resized(artwork, 3000), "Front"));
        }
        return (album, images);
    }

    private static AlbumMetadata ToAlbum(JsonNode collection, List<TrackMetadata>? tracks)
    {
        var artist = Text(collection["artistName"]);
        var date = Text(collection["releaseDate"]);
        // "1997-05-12T07:00:00Z": the date part is kept.
        if (date is { Length: > 10 })
        {
            date = date[..10];
        }
        var artwork = Text(collection["artworkUrl100"]);
        return new AlbumMetadata(Text(collection["collectionId"]) ?? string.Empty, TagSource.AppleMusic,
            Text(collection["collectionName"]) ?? "", artist ?? "", date, artwork is null ? null : Resized(artwork, 600),
            tracks, "Digital Media", artist, Text(collection["primaryGenreName"]));
    }

    internal static string Resized(string artworkUrl, int size)
    {
        var slash = artworkUrl.LastIndexOf('/');
        return slash < 0 ? artworkUrl : $"{artworkUrl[..(slash + 1)]}{size}x{size}bb.jpg";
    }
}
