using System.Text.Json.Nodes;
using static LosslessExtract.Core.Services.Identification.WebServiceClient;

namespace LosslessExtract.Core.Services.Identification;

/// <summary>The release MusicBrainz files an audio CD's disc ID under, with the disc's tracks.</summary>
public sealed record MusicBrainzDiscRelease(string ReleaseId, string? Title, string? Artist, string? Genre,
    IReadOnlyList<MusicBrainzDiscTrack> Tracks);

public sealed record MusicBrainzDiscTrack(int Position, string? Title, string? Artist);

public partial class MusicBrainzService
{
    /// <summary>
    /// Looks a disc ID up (/ws/2/discid). The TOC lets MusicBrainz fall back to releases with a
    /// matching table of contents when the ID itself is not attached anywhere. Of the first
    /// release, the medium carrying this disc ID is taken, else the one with as many tracks as
    /// the TOC. Null when nothing matches.
    /// </summary>
    public async Task<MusicBrainzDiscRelease?> LookupDiscIdAsync(string discId, string toc, CancellationToken ct = default)
    {
        var json = await GetMusicBrainzAsync(
            $"{ApiBase}/discid/{Uri.EscapeDataString(discId)}?toc={toc}&cdstubs=no&inc=artist-credits+recordings+genres&fmt=json", ct);
        if ((json?["releases"]?.AsArray() ?? new JsonArray()).OfType<JsonNode>().FirstOrDefault() is not { } release)
        {
            return null;
        }

        var tocParts = toc.Split('+');
        var trackCount = tocParts.Length > 1 && int.TryParse(tocParts[1], out var last) && int.TryParse(tocParts[0], out var first)
            ? last - first + 1
            : 0;
        var media = (release["media"]?.AsArray() ?? new JsonArray()).OfType<JsonNode>().ToList();
        var medium = media.FirstOrDefault(m => (m["discs"]?.AsArray() ?? new JsonArray()).Any(d => Text(d?["id"]) == discId))
            ?? media.FirstOrDefault(m => m["tracks"]?.AsArray().Count == trackCount)
            ?? media.FirstOrDefault();

        var albumArtist = ArtistCredit(release["artist-credit"]);
        var tracks = (medium?["tracks"]?.AsArray() ?? new JsonArray()).OfType<JsonNode>()
            .Select((t, i) => new MusicBrainzDiscTrack(
                (int?)t["position"] ?? i + 1,
                Text(t["title"]) ?? Text(t["recording"]?["title"]),
                ArtistCredit(t["artist-credit"]) ?? albumArtist))
            .ToList();

        return new MusicBrainzDiscRelease(Text(release["id"]) ?? string.Empty, Text(release["title"]), albumArtist,
            TopGenre(release["genres"]), tracks);
    }
}
