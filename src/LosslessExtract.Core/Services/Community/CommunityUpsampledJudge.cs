using LosslessExtract.Core.Models;
using LosslessExtract.Core.Services.Shared;

namespace LosslessExtract.Core.Services.Community;

/// <summary>
/// Turns the server's upsampling section into per-stream findings and this machine's measurements
/// into a section to submit.
/// </summary>
public static class CommunityUpsampledJudge
{
    /// <summary>
    /// A stream reads upsampled when a strict majority of its reports say so; a stream without
    /// reports, or a tie, gives no finding.
    /// </summary>
    public static IEnumerable<(int StreamIndex, UpsampledDetector.Finding Finding)> Findings(CommunityUpsampledSection section)
    {
        foreach (var entry in section.Streams)
        {
            if (entry.Reports <= 0 || entry.UpsampledReports * 2 == entry.Reports) continue;
            yield return (entry.StreamIndex, new UpsampledDetector.Finding
            {
                IsUpsampled = entry.UpsampledReports * 2 > entry.Reports,
                Reason = "community",
                NyquistKHz = entry.NyquistKHz,
                ContentStopsKHz = entry.ContentStopsKHz,
                AudioEndsKHz = entry.AudioEndsKHz,
                CapturedFloorDB = entry.CapturedFloorDB,
                BitGridFraction = entry.BitGridFraction,
                BandwidthUsedFraction = entry.ContentStopsKHz is double stop && entry.NyquistKHz > 0
                    ? Math.Min(1, stop / entry.NyquistKHz) : null,
                TracksMeasured = entry.TracksMeasured,
                TracksAffected = entry.TracksAffected,
                TracksPlanned = entry.TracksMeasured,
            });
        }
    }

    /// <summary>
    /// One entry per measured stream that still exists and carries a reading; null when nothing is
    /// worth sending.
    /// </summary>
    public static CommunityUpsampledSection? BuildSection(IReadOnlyDictionary<int, UpsampledDetector.Finding> measurements,
                                                          IEnumerable<AudioStream> streams)
    {
        var byIndex = streams.GroupBy(s => s.Index).ToDictionary(g => g.Key, g => g.First());
        var section = new CommunityUpsampledSection();
        foreach (var (index, finding) in measurements.OrderBy(kv => kv.Key))
        {
            // A finding without a measured stop (an empty verdict) carries no evidence.
            if (!byIndex.TryGetValue(index, out var stream) || finding.ContentStopsKHz == null || finding.NyquistKHz <= 0) continue;
            section.Streams.Add(new CommunityUpsampledStream
            {
                StreamIndex = index,
                Key = stream.UpsampleKey,
                Codec = stream.CodecName,
                SampleRate = stream.SampleRate,
                Upsampled = finding.IsUpsampled,
                Reports = 1,
                UpsampledReports = finding.IsUpsampled ? 1 : 0,
                NyquistKHz = Math.Round(finding.NyquistKHz, 3),
                ContentStopsKHz = Round(finding.ContentStopsKHz),
                AudioEndsKHz = Round(finding.AudioEndsKHz),
                CapturedFloorDB = Round(finding.CapturedFloorDB),
                BitGridFraction = Round(finding.BitGridFraction),
                TracksMeasured = finding.TracksMeasured,
                TracksAffected = finding.TracksAffected,
            });
        }
        return section.Streams.Count > 0 ? section : null;
    }

    private static double? Round(double? value) => value is double v ? Math.Round(v, 3) : null;
}
