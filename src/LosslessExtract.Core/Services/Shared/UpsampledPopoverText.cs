using System.Globalization;
using LosslessExtract.Core.Models;

namespace LosslessExtract.Core.Services.Shared;

/// <summary>The words of the upsampled badge's popover, from a finding and its stream.</summary>
public static class UpsampledPopoverText
{
    /// <summary>"24-bit · 96 kHz · TrueHD": the codec comes last so the view can colour it.</summary>
    public static string FormatLine(AudioStream stream)
        => string.Join(" · ", new[] { stream.FormattedBitDepth, stream.FormattedSampleRate, stream.DisplayCodecName }
            .Where(s => !string.IsNullOrEmpty(s)));

    /// <summary>What the stream claims: "24-bit / 96 kHz".</summary>
    public static string DeclaredLine(AudioStream stream)
    {
        var parts = new[] { stream.FormattedBitDepth, stream.FormattedSampleRate }.Where(s => !string.IsNullOrEmpty(s)).ToList();
        return parts.Count > 0 ? string.Join(" / ", parts) : stream.DisplayCodecName;
    }

    public static string Lede(UpsampledDetector.Finding finding, AudioStream stream)
    {
        var declared = string.IsNullOrEmpty(stream.FormattedSampleRate) ? "hi-res" : stream.FormattedSampleRate;
        if (finding.ContentStopsKHz is not double stop)
            return $"This {declared} stream holds no more than a lower sample rate could carry.";
        var original = OriginalRateKHz(stop);
        return original is double rate
            ? string.Format(CultureInfo.InvariantCulture,
                "The music stops at {0:F1} kHz, the limit of a {1:0.#} kHz recording. The {2} stream adds samples, not detail.", stop, rate, declared)
            : string.Format(CultureInfo.InvariantCulture,
                "The music stops at {0:F1} kHz, well short of what {1} can carry.", stop, declared);
    }

    /// <summary>A guess at how the stream was made, when the reading supports one; otherwise null.</summary>
    public static string? LikelyCause(UpsampledDetector.Finding finding, AudioStream stream)
    {
        if (finding.BitGridFraction is > 0.5)
            return "A 16-bit master, padded to more bits and converted up: most likely the CD master.";
        return (finding.ContentStopsKHz is double stop ? OriginalRateKHz(stop) : null) switch
        {
            44.1 => "A 44.1 kHz master converted up, such as the CD-rate master of the album.",
            48 => "A 48 kHz master converted up, common for film, video and digital studio work.",
            _ => null,
        };
    }

    // The lowest standard rate whose band (with a resampler's transition band) reaches the stop, as the detector reads it.
    private static double? OriginalRateKHz(double stopKHz)
        => UpsampledDetector.LowerBandEdgesKHz.Where(edge => stopKHz <= edge * UpsampledDetector.EdgeTolerance)
            .Select(edge => (double?)(edge * 2)).FirstOrDefault();
}
