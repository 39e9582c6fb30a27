using System.Buffers.Binary;
using System.Net;

namespace LosslessExtract.Core.Services.Optical;

/// <summary>What the AccurateRip database holds for one disc.</summary>
public abstract record AccurateRipDiscStatus
{
    /// <summary>One entry per pressing the database knows, each with a result per audio track.</summary>
    public sealed record Found(IReadOnlyList<AccurateRipPressing> Pressings) : AccurateRipDiscStatus;

    public sealed record NotFound : AccurateRipDiscStatus;

    public sealed record Unavailable(string Reason) : AccurateRipDiscStatus;
}

public sealed record AccurateRipPressing(IReadOnlyList<AccurateRipTrackResult> Tracks);

/// <summary>How many rips agreed, their CRC, and the CRC of frame 450 used to find a drive's offset.</summary>
public sealed record AccurateRipTrackResult(int Confidence, uint Crc, uint Frame450Crc);

/// <summary>Looks a disc up in the AccurateRip database (its base address is a setting).</summary>
public static class AccurateRipService
{
    // One client for the app's lifetime, as HttpClient is meant to be used.
    internal static readonly HttpClient Http = new();

    public static async Task<AccurateRipDiscStatus> LookupAsync(AccurateRipTOC toc, CancellationToken cancellationToken = default)
    {
        try
        {
            var url = new Uri(new Uri(SettingsManager.Instance.AccurateRipBaseUrl), toc.DatabasePath);
            using var response = await Http.GetAsync(url, cancellationToken);
            if (response.StatusCode == HttpStatusCode.NotFound)
                return new AccurateRipDiscStatus.NotFound();
            if (!response.IsSuccessStatusCode)
                return new AccurateRipDiscStatus.Unavailable($"AccurateRip answered {(int)response.StatusCode}.");
            var pressings = ParseDatabaseFile(await response.Content.ReadAsByteArrayAsync(cancellationToken), toc);
            return pressings.Count > 0 ? new AccurateRipDiscStatus.Found(pressings) : new AccurateRipDiscStatus.NotFound();
        }
        catch (HttpRequestException ex)
        {
            return new AccurateRipDiscStatus.Unavailable(ex.Message);
        }
    }

    /// <summary>
    /// A dBAR file is a run of pressings, each a 13-byte header {track count, disc ID 1, disc ID 2,
    /// CDDB ID, little-endian} and 9 bytes per track {confidence, CRC, frame-450 CRC}. Pressings
    /// filed under other IDs (a hash collision of the path) are skipped.
    /// </summary>
    internal static List<AccurateRipPressing> ParseDatabaseFile(ReadOnlySpan<byte> data, AccurateRipTOC toc)
    {
        var pressings = new List<AccurateRipPressing>();
        var at = 0;
        while (at + 13 <= data.Length)
        {
            int count = data[at];
            var end = at + 13 + count * 9;
            if (count == 0 || end > data.Length) break;
            var matches = count == toc.AudioTrackCount
                && BinaryPrimitives.ReadUInt32LittleEndian(data[(at + 1)..]) == toc.DiscId1
                && BinaryPrimitives.ReadUInt32LittleEndian(data[(at + 5)..]) == toc.DiscId2
                && BinaryPrimitives.ReadUInt32LittleEndian(data[(at + 9)..]) == toc.CddbId;
            if (matches)
            {
                var tracks = new List<AccurateRipTrackResult>(count);
                for (var t = at + 13; t < end; t += 9)
                    tracks.Add(new AccurateRipTrackResult(data[t],
                        BinaryPrimitives.ReadUInt32LittleEndian(data[(t + 1)..]),
                        BinaryPrimitives.ReadUInt32LittleEndian(data[(t + 5)..])));
                pressings.Add(new AccurateRipPressing(tracks));
            }
            at = end;
        }
        return pressings;
    }
}
