using System.Text.Json.Nodes;
using LosslessExtract.Core.Models;
using LosslessExtract.Core.Services.Core;
using static LosslessExtract.Core.Services.Identification.WebServiceClient;

namespace LosslessExtract.Core.Services.Identification;

/// <summary>
/// Names an album from a stretch of its audio: chromaprint's fpcalc fingerprints the sample,
/// AcoustID finds the recordings that sound like it, and MusicBrainz gives the release they
/// share with its full tracklist.
/// </summary>
public partial class AcoustIDService
{
    private readonly HttpClient _httpClient;
    private readonly MusicBrainzService _musicBrainz;

    public AcoustIDService(MusicBrainzService musicBrainz) : this(new HttpClient(), musicBrainz)
    {
    }

    public AcoustIDService(HttpClient httpClient, MusicBrainzService musicBrainz)
    {
        _httpClient = httpClient;
        _musicBrainz = musicBrainz;
    }

    /// <summary>
    /// Fingerprints the sample and identifies its album. <paramref name="trackSeconds"/> is the
    /// length of the whole track the sample was cut from, which AcoustID compares against; 0 uses
    /// the sample's own length. Null when nothing matches.
    /// </summary>
    public async Task<AlbumInfo?> IdentifyAsync(string samplePath, int trackSeconds, CancellationToken ct = default)
    {
        var (fingerprint, sampleSeconds) = await FingerprintAsync(samplePath, ct);
        return await LookupAsync(fingerprint, trackSeconds > 0 ? trackSeconds : sampleSeconds, ct);
    }

    /// <summary>Runs fpcalc on the file: its chromaprint fingerprint and duration in seconds.</summary>
    public async Task<(string fingerprint, int seconds)> FingerprintAsync(string audioPath, CancellationToken ct = default)
    {
        var run = await FFmpegService.RunAsync(BundledTool.Find("fpcalc", "chromaprint"), ["-json", audioPath], null, null, ct);
        // Some fpcalc builds exit non-zero on a clean end of file ("Error decoding audio frame (End
        // of file)") after printing a good result, so the printed fingerprint decides, not the code.
        var json = run.StdOut.TrimStart().StartsWith('{') ? JsonNode.Parse(run.StdOut) : null;
        var fingerprint = Text(json?["fingerprint"]);
        if (string.IsNullOrEmpty(fingerprint))
        {
            throw new InvalidOperationException($"fpcalc failed: {run.StdErr.Trim()}");
        }
        return (fingerprint, (int)Math.Round((double?)json?["duration"] ?? 0));
    }

    /// <summary>
    /// Looks the fingerprint up on AcoustID and resolves the best match to a MusicBrainz release:
    /// of the top-scoring result's recordings, the release that most of them appear on.
    /// </summary>
    public async Task<AlbumInfo?> LookupAsync(string fingerprint, int seconds, CancellationToken ct = default)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, $"{Trimmed(SettingsManager.Instance.AcoustIdBaseUrl)}/v2/lookup")
        {
            // A fingerprint is too long for a query string, so the form goes in the body.
            Content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["client"] = SettingsManager.Instance.AcoustIdClientKey,
                ["meta"] = "recordings releaseids",
                ["duration"] = seconds.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["fingerprint"] = fingerprint,
                ["format"] = "json"
            })
        };
        request.Headers.UserAgent.ParseAdd(UserAgent);
        var json = await SendForJsonAsync(_httpClient, request, ct, "AcoustID");
        if (Text(json?["status"]) != "ok")
        {
            throw new InvalidOperationException(
                $"AcoustID: {Text((json?["error"] as JsonObject)?["message"]) ?? "lookup failed"}");
        }

        var releaseId = (json?["results"]?.AsArray() ?? new JsonArray()).OfType<JsonNode>()
            .OrderByDescending(r => (double?)r["score"] ?? 0)
            .Select(r => (r["recordings"]?.AsArray() ?? new JsonArray()).OfType<JsonNode>()
                .SelectMany(rec => (rec["releases"]?.AsArray() ?? new JsonArray()).Select(rel => Text(rel?["id"])))
                .OfType<string>()
                .GroupBy(id => id)
                .OrderByDescending(g => g.Count())
                .Select(g => g.Key)
                .FirstOrDefault())
            .FirstOrDefault(id => id is not null);
        if (releaseId is null)
        {
            return null;
        }

        var release = await _musicBrainz.FetchReleaseAsync(releaseId, null, ct);
        if (release is null)
        {
            return null;
        }
        return new AlbumInfo
        {
            Artist = release.Artist,
            Title = release.Title,
            ReleaseMBID = releaseId,
            Tracks = release.Tracks
        };
    }
}
