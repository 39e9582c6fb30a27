using LosslessExtract.Core.Models;

namespace LosslessExtract.Core.Services.Metadata;

/// <summary>
/// Groups source codecs by what they can be written to losslessly, so each group has its own
/// default-format setting. DSD can stay DSD (DSF/DFF, DST for compressed masters) or become PCM;
/// PCM-family codecs go to any PCM container; lossy codecs only go to a container that keeps the
/// bitstream untouched (MKA, or M4A for AAC).
/// </summary>
public static class CodecBuckets
{
    public const string Dsd = "dsd";
    public const string Dst = "dst";
    public const string Pcm = "pcm";
    public const string CdAudio = "cd";
    public const string LosslessPacked = "lossless";
    public const string Aac = "aac";
    public const string Lossy = "lossy";

    /// <summary>The bucket of a stream's codec; with no codec, the bucket of the source as a whole.</summary>
    public static string Resolve(string? codecName, MediaFile file)
    {
        if (file.IsAudioCD) return CdAudio;
        var codec = (codecName ?? "").ToLowerInvariant();
        if (codec.Length == 0)
            return file.IsSACD || file.IsDsdFolder ? Dsd : Pcm;
        if (codec == "dst") return Dst;
        if (codec.StartsWith("dsd", StringComparison.Ordinal)) return Dsd;
        if (codec.StartsWith("pcm", StringComparison.Ordinal)) return Pcm;
        if (codec is "truehd" or "mlp" or "flac" or "alac" or "wavpack" or "ape") return LosslessPacked;
        if (codec == "aac") return Aac;
        return Lossy;
    }

    public static IReadOnlyList<OutputFormat> CapableFormats(string bucket) => bucket switch
    {
        Dsd => [OutputFormat.DSF, OutputFormat.DFF, OutputFormat.FLAC, OutputFormat.WAV, OutputFormat.ALAC],
        // No DST decoder is at hand, so a DST-coded area stays DST in DFF (SACDExtractor).
        Dst => [OutputFormat.DSC, OutputFormat.DFF],
        CdAudio => [OutputFormat.BestAvailable, OutputFormat.FLAC, OutputFormat.WAV, OutputFormat.ALAC, OutputFormat.M4A],
        Pcm or LosslessPacked => [OutputFormat.FLAC, OutputFormat.WAV, OutputFormat.ALAC, OutputFormat.MKA, OutputFormat.M4A],
        Aac => [OutputFormat.M4A, OutputFormat.MKA],
        _ => [OutputFormat.MKA],
    };

    /// <summary>BestAvailable is a CD-only choice (the rip picks by what the drive delivers).</summary>
    public static IEnumerable<OutputFormat> FilterForSource(IEnumerable<OutputFormat> formats, bool isAudioCD) =>
        isAudioCD ? formats : formats.Where(f => f != OutputFormat.BestAvailable);

    public static string SettingsKey(string bucket) => bucket;

    public static OutputFormat AutoDefault(string bucket) => bucket switch
    {
        Dsd => OutputFormat.DSF,
        Dst => OutputFormat.DSC,
        CdAudio => OutputFormat.FLAC,
        Pcm or LosslessPacked => OutputFormat.FLAC,
        Aac => OutputFormat.M4A,
        _ => OutputFormat.MKA,
    };
}
