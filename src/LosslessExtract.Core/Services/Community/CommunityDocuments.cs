using System.Text.Json.Serialization;
using LosslessExtract.Core.Models;

namespace LosslessExtract.Core.Services.Community;

/// <summary>
/// One disc's entry on the community metadata server: its titles per playlist, album facts and
/// the upsampling measurements. Sent and received as camelCase JSON.
/// </summary>
public sealed class CommunityMetadataDocument
{
    public string DiscId { get; set; } = string.Empty;
    /// <summary>"sacd", "bluray" or "dvdaudio" (<see cref="CommunityDiscId.DiscTypeFor"/>).</summary>
    public string DiscType { get; set; } = string.Empty;
    public string? GeneratedBy { get; set; }
    public CommunityAlbum? Album { get; set; }
    public List<CommunityPlaylist> Playlists { get; set; } = new();
    public CommunityUpsampledSection? Upsampled { get; set; }
    public CommunityDisc? Disc { get; set; }
}

public sealed class CommunityAlbum
{
    public string? Artist { get; set; }
    public string? Title { get; set; }
    public string? Year { get; set; }
    /// <summary>Release the titles were taken from, e.g. a MusicBrainz release ID.</summary>
    public string? ReleaseId { get; set; }
    /// <summary>Name of the <see cref="TagSource"/> the release ID belongs to.</summary>
    public string? ReleaseSource { get; set; }

    /// <summary>The release ID with its source, when both are present and the source is known.</summary>
    [JsonIgnore]
    public (string, TagSource)? ReleaseReference
    {
        get => !string.IsNullOrEmpty(ReleaseId) && Enum.TryParse<TagSource>(ReleaseSource, true, out var source)
            ? (ReleaseId, source) : null;
        set
        {
            ReleaseId = value?.Item1;
            ReleaseSource = value?.Item2.ToString();
        }
    }

    [JsonIgnore]
    public bool IsEmpty => string.IsNullOrWhiteSpace(Artist) && string.IsNullOrWhiteSpace(Title)
                           && string.IsNullOrWhiteSpace(Year) && string.IsNullOrEmpty(ReleaseId);
}

/// <summary>Titles of one playlist (Blu-ray), title (DVD-Audio) or area (SACD), in chapter order.</summary>
public sealed class CommunityPlaylist
{
    public int ChapterCount { get; set; }
    public List<string> Titles { get; set; } = new();
}

/// <summary>SACD master TOC facts that tell pressings apart.</summary>
public sealed class CommunityDisc
{
    public string? CatalogNumber { get; set; }
    public string? DiscCatalogNumber { get; set; }
    public string? CreationDate { get; set; }
    public bool? Hybrid { get; set; }
}

/// <summary>Upsampling measurements for a disc's streams.</summary>
public sealed class CommunityUpsampledSection
{
    public List<CommunityUpsampledStream> Streams { get; set; } = new();
}

public sealed class CommunityUpsampledStream
{
    public int StreamIndex { get; set; }
    public string? Key { get; set; }
    public string? Codec { get; set; }
    public string? SampleRate { get; set; }
    public bool Upsampled { get; set; }
    /// <summary>How many measurements the server holds for this stream, and how many of them read upsampled.</summary>
    public int Reports { get; set; } = 1;
    public int UpsampledReports { get; set; }
    public double NyquistKHz { get; set; }
    public double? ContentStopsKHz { get; set; }
    public double? AudioEndsKHz { get; set; }
    public double? CapturedFloorDB { get; set; }
    public double? BitGridFraction { get; set; }
    public int TracksMeasured { get; set; }
    public int TracksAffected { get; set; }
}

public sealed record CommunityFetchResult(CommunityMetadataDocument? Document, string? Error);

/// <summary>Result of looking up a disc's upsampling measurements.</summary>
public abstract record UpsampledLookupOutcome
{
    public sealed record Found(CommunityUpsampledSection Section) : UpsampledLookupOutcome;
    /// <summary>The server answered and has no measurements for the disc.</summary>
    public sealed record Absent : UpsampledLookupOutcome;
    /// <summary>No usable answer (network, server error): nothing may be concluded.</summary>
    public sealed record Unknown : UpsampledLookupOutcome;
}

public abstract record CommunitySubmitOutcome
{
    public sealed record Published : CommunitySubmitOutcome;
    /// <summary>Accepted for review (the disc's entry is verified and pinned).</summary>
    public sealed record Queued : CommunitySubmitOutcome;
    /// <summary>The server (or the client's own gate) declined the submission.</summary>
    public sealed record Refused(string Message) : CommunitySubmitOutcome;
    public sealed record Failed(string Message) : CommunitySubmitOutcome;
}

/// <summary>What a submission carries to identify its sender.</summary>
public interface ICommunityCredentials
{
    /// <summary>True while the program is licensed or in an active trial.</summary>
    bool MayAttemptSubmission { get; }
    /// <summary>The licence serial, or the machine fingerprint during a trial; the server checks it.</summary>
    string? SubmitterKey { get; }
}
