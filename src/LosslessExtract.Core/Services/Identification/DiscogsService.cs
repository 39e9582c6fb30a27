/*
 * Queries the Discogs database API and turns its JSON into AlbumMetadata and CoverArtImage values.
 * Both search methods build a query fragment and share SearchAsync, which maps each hit to an
 * album with no tracklist. FetchReleaseAsync reads one release in full: it joins the artist
 * credits, filters the tracklist, counts formats and lists images. Every request is built by
 * Request, which adds the token header when the settings hold one. Artist names pass through
 * CleanArtist to drop the numeric suffix.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using LosslessExtract.Core.Models;
using static LosslessExtract.Core.Services.Identification.WebServiceClient;

namespace LosslessExtract.Core.Services.Identification;

/// <summary>
/// Client of the Discogs database API: release search by artist and title or by barcode, and a
/// release with its tracklist and images.
/// </summary>
public partial class DiscogsService
{
    private readonly HttpClient _httpClient;

    public DiscogsService() : this(new HttpClient())
    {
    }

    public DiscogsService(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    /// <summary>
    /// Read from the settings on each access, so a changed base URL applies to the next request.
    /// </summary>
    private static string ApiBase => Trimmed(SettingsManager.Instance.DiscogsBaseUrl);

    // Discogs tells same-named artists apart with " (2)", " (3)"; tags carry the plain name.
    [GeneratedRegex(@"\s+\(\d+\)$")]
    private static partial Regex Disambiguation();

    public Task<List<AlbumMetadata>> SearchReleasesAsync(string artist, string album, CancellationToken ct = default) =>
        SearchAsync($"artist={Uri.EscapeDataString(artist)}&release_title={Uri.EscapeDataString(album)}", ct);

    public Task<List<AlbumMetadata>> SearchByBarcodeAsync(string barcode, CancellationToken ct = default) =>
        SearchAsync($"barcode={Uri.EscapeDataString(barcode)}", ct);

    private async Task<List<AlbumMetadata>> SearchAsync(string terms, CancellationToken ct)
    {
        // Only the first page of at most 25 hits is asked for; no further pages are fetched.
        var json = await SendForJsonAsync(_httpClient, Request($"{ApiBase}/database/search?type=release&{terms}&per_page=25"),
            ct, "Discogs");
        var results = new List<AlbumMetadata>();
        foreach (var hit in json?["results"]?.AsArray() ?? new JsonArray())
        {
            if (hit is null)
            {
                continue;
            }
            // A search hit's title reads "Artist - Album".
            var full = Text(hit["title"]) ?? string.Empty;
            var split = full.IndexOf(" - ", StringComparison.Ordinal);
            // The split needs " - " past position 0, so "Artist (2) - Album" gives artist "Artist"
            // and title "Album", while a title without it becomes the whole album title with a
            // null artist.
            var artist = split > 0 ? CleanArtist(full[..split]) : null;
            var title = split > 0 ? full[(split + 3)..] : full;
            // Duplicates are dropped at the join, so ["CD", "Album", "CD"] becomes "CD, Album",
            // and no formats gives null.
            var formats = (hit["format"]?.AsArray() ?? new JsonArray()).Select(f => Text(f)).OfType<string>();
            var genre = (hit["genre"]?.AsArray() ?? new JsonArray()).Select(g => Text(g)).FirstOrDefault();
            results.Add(new AlbumMetadata(Text(hit["id"]) ?? string.Empty, TagSource.Discogs, title, artist ?? "",
                Text(hit["year"]), Text(hit["cover_image"]) ?? Text(hit["thumb"]), null,
                NullIfEmpty(string.Join(", ", formats.Distinct())), artist, genre));
        }
        return results;
    }

    /// <summary>A release with its tracks (headings and index entries left out) and every image,
    /// the primary one marked as front.</summary>
    public async Task<(AlbumMetadata album, List<CoverArtImage> images)> FetchReleaseAsync(string id, CancellationToken ct = default)
    {
        // A null reply is turned into an exception here, so callers never get a null album.
        var json = await SendForJsonAsync(_httpClient, Request($"{ApiBase}/releases/{Uri.EscapeDataString(id)}"), ct, "Discogs")
            ?? throw new InvalidOperationException($"Discogs has no release {id}");

        // A non-empty anv replaces the name; credits A with join "&" and B with join "" give "A &
        // B", the trailing space is trimmed, and no credits gives null.
        var artist = NullIfEmpty(string.Concat((json["artists"]?.AsArray() ?? new JsonArray()).OfType<JsonNode>()
            .Select(a => CleanArtist(Text(a["anv"]) is { Length: > 0 } anv ? anv : Text(a["name"]) ?? "")
                         + JoinOf(Text(a["join"])))).Trim());
        var tracks = new List<TrackMetadata>();
        foreach (var entry in (json["tracklist"]?.AsArray() ?? new JsonArray()).OfType<JsonNode>())
        {
            // Entries without type_ count as tracks, and numbers come from the kept entries only,
            // so a skipped heading leaves no gap.
            if ((Text(entry["type_"]) ?? "track") == "track")
            {
                tracks.Add(new TrackMetadata(tracks.Count + 1, Text(entry["title"]) ?? ""));
            }
        }
        // A quantity above 1 prefixes the name, so qty "2" with "CD" and a DVD entry join as "2×CD
        // + DVD".
        var formats = (json["formats"]?.AsArray() ?? new JsonArray()).OfType<JsonNode>()
            .Select(f => (int.TryParse(Text(f["qty"]), out var qty) && qty > 1 ? $"{qty}×" : "") + Text(f["name"]));
        var released = Text(json["released"]);
        // Discogs writes unknown month or day as "00", as in "1997-00-00".
        released = released?.Replace("-00", "");
        var year = Text(json["year"]);
        // The release date wins; when it is empty, the year is used unless it is missing or "0".
        var album = new AlbumMetadata(id, TagSource.Discogs, Text(json["title"]) ?? "", artist ?? "",
            NullIfEmpty(released) ?? (year is null or "0" ? null : year), null, tracks,
            NullIfEmpty(string.Join(" + ", formats)), artist,
            (json["genres"]?.AsArray() ?? new JsonArray()).Select(g => Text(g)).FirstOrDefault());

        var images = new List<CoverArtImage>();
        foreach (var image in (json["images"]?.AsArray() ?? new JsonArray()).OfType<JsonNode>())
        {
            var uri = Text(image["uri"]);
            if (string.IsNullOrEmpty(uri))
            {
                continue;
            }
            bool primary = Text(image["type"]) == "primary";
            // The image id is its position among kept images; the small URL falls back to the full
            // one, which also serves both larger sizes.
            images.Add(new CoverArtImage($"{images.Count}", primary, Text(image["uri150"]) ?? uri, uri, uri,
                primary ? "Front" : null));
        }
        // The primary image's large URL, else the first image's, else null when the release has
        // none.
        album.CoverArtUrl = images.FirstOrDefault(i => i.IsFront)?.LargeUrl ?? images.FirstOrDefault()?.LargeUrl;
        return (album, images);
    }

    private static HttpRequestMessage Request(string url)
    {
        var request = Get(url);
        var token = SettingsManager.Instance.DiscogsToken;
        // With no token the request goes out without an Authorization header.
        if (!string.IsNullOrWhiteSpace(token))
        {
            request.Headers.TryAddWithoutValidation("Authorization", $"Discogs token={token.Trim()}");
        }
        return request;
    }

    /// <summary>
    /// Only a trailing suffix is removed after trimming, so "Artist (2)" becomes "Artist" but
    /// "Artist (2) Band" stays as it is.
    /// </summary>
    private static string CleanArtist(string name) => Disambiguation().Replace(name.Trim(), "");

    // Discogs joins are bare ("&", ","), so spacing is added, except after a comma.
    private static string JoinOf(string? join) => join switch
    {
        null or "" => "",
        "," => ", ",
        _ => $" {join.Trim()} "
    };
}
