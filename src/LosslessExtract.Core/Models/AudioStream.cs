using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace LosslessExtract.Core.Models;

/// <summary>One audio stream of a source: an MKV/M2TS track, a DVD title's audio, an SACD area track, a DSF file.</summary>
public partial class AudioStream : ObservableObject
{
    public int Index { get; set; }
    public string? Title { get; set; }
    /// <summary>SACD area: "2CH" or the multichannel area's name; null elsewhere.</summary>
    public string? Area { get; set; }
    public int? TrackNumber { get; set; }
    /// <summary>DVD title number, or the Blu-ray playlist's title number.</summary>
    public int? TitleNumber { get; set; }
    /// <summary>Blu-ray: the key of the title's chapter list in MediaFile.BdmvChaptersByTitle.</summary>
    public int? TitleIndex { get; set; }
    public int? TitlesetNumber { get; set; }
    /// <summary>Stable key of the stream inside its title/playlist (playlist file and stream PID, or the MKV track id).</summary>
    public string? TitleStreamKey { get; set; }
    /// <summary>Seconds.</summary>
    public double? Duration { get; set; }
    /// <summary>Seconds at which the stream's first decoded sample plays (ffprobe's start_time; a decoder drops what lies before 0).</summary>
    public double StartTime { get; set; }
    public int Channels { get; set; }
    public string? ChannelLayout { get; set; }
    /// <summary>Hz as text, as ffprobe reports it ("96000").</summary>
    public string? SampleRate { get; set; }
    public string? BitDepth { get; set; }
    public string CodecName { get; set; } = "";
    /// <summary>The clip file (.m2ts) the stream is read from; for DSD folders the .dsf file.</summary>
    public string? SourceM2TSPath { get; set; }

    [ObservableProperty]
    private bool _isSelected;

    private static readonly HashSet<string> LossyCodecs = new(StringComparer.OrdinalIgnoreCase)
    {
        "ac3", "eac3", "dts", "mp3", "mp2", "aac", "opus", "vorbis", "wmav2", "wmapro"
    };

    public bool IsLossyCodec => LossyCodecs.Contains(CodecName);

    /// <summary>
    /// Key of the stream's stored upsampled/mono verdict. SACD tracks share their area's verdict,
    /// so the key is the area's; other streams use their title key, or their index.
    /// </summary>
    public string UpsampleKey => !string.IsNullOrEmpty(Area) ? $"area_{Area}"
        : !string.IsNullOrEmpty(TitleStreamKey) ? TitleStreamKey! : $"stream_{Index}";

    public string DisplayCodecName => CodecName.ToLowerInvariant() switch
    {
        "truehd" => "TrueHD",
        "mlp" => "MLP",
        "pcm_s16le" or "pcm_s24le" or "pcm_s32le" or "pcm_s16be" or "pcm_s24be" or "pcm_bluray" or "pcm_dvd" => "LPCM",
        "dsd_lsbf" or "dsd_msbf" or "dsd_lsbf_planar" or "dsd_msbf_planar" or "dsd" => "DSD",
        "dst" => "DST",
        "flac" => "FLAC",
        "alac" => "ALAC",
        "" => "Unknown",
        var other => other.ToUpperInvariant()
    };

    public string DisplayCodecNameWithRate => $"{DisplayCodecName} {FormattedSampleRate}".Trim();

    public string FormattedSampleRate
    {
        get
        {
            if (!double.TryParse(SampleRate?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var hz) || hz <= 0)
                return "";
            // DSD rates are shown as DSD64/128/... rather than MHz.
            if (hz >= 2_822_400) return $"DSD{Math.Round(hz / 44_100)}";
            return (hz / 1000).ToString("0.#", CultureInfo.InvariantCulture) + " kHz";
        }
    }

    public string FormattedBitDepth => int.TryParse(BitDepth, out var bits) && bits > 0 ? $"{bits}-bit" : "";

    public string FormattedChannelLayout => Channels switch
    {
        <= 0 => ChannelLayout ?? "",
        1 => "Mono",
        2 => "Stereo",
        6 => "5.1",
        8 => "7.1",
        var n => !string.IsNullOrEmpty(ChannelLayout) ? ChannelLayout! : $"{n} ch"
    };

    public string FormattedDuration => MediaFormat.Duration(Duration ?? 0);
}
