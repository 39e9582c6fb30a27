using System.Globalization;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using LosslessExtract.Core.Services.Core;
using LosslessExtract.Core.Services.Metadata;

namespace LosslessExtract.Core.Models;

/// <summary>Row of one audio stream inside an expanded DVD title.</summary>
public partial class TitleStreamDisplayItem : ObservableObject
{
    public TitleStreamDisplayItem(MediaFile parentFile, AudioStream stream)
    {
        ParentFile = parentFile;
        Stream = stream;
    }

    public MediaFile ParentFile { get; }
    public AudioStream Stream { get; }
    public int StreamIndex => Stream.Index;

    public string Title => !string.IsNullOrWhiteSpace(Stream.Title) ? Stream.Title! : $"Stream {StreamIndex + 1}";
    public string DisplayLabel => Title;
    public string DisplayInfo => string.Join(" · ", new[] { Stream.DisplayCodecName, Stream.FormattedSampleRate,
        Stream.FormattedBitDepth, Stream.FormattedChannelLayout }.Where(s => !string.IsNullOrEmpty(s)));
    public string FormattedDuration => Stream.FormattedDuration;
    public string FileExtension => ParentFile.FileExtension;

    public bool IsSelected
    {
        get => ParentFile.SelectedStreamIndices.Contains(StreamIndex);
        set
        {
            if (value == IsSelected) return;
            if (value) ParentFile.SelectedStreamIndices.Add(StreamIndex);
            else ParentFile.SelectedStreamIndices.Remove(StreamIndex);
            Stream.IsSelected = value;
            OnPropertyChanged();
            ParentFile.NotifySelectionCountChanged();
        }
    }

    [ObservableProperty]
    private bool _isEnabled = true;

    [ObservableProperty]
    private bool _isCurrentTrack;

    public List<string> AvailableFormatNames => MediaFile.FormatNames(ParentFile.GetAvailableFormats(Stream));
    public int SelectedFormatIndex => MediaFile.IndexOfFormat(AvailableFormatNames,
        ParentFile.StreamFormats.TryGetValue(StreamIndex, out var f) ? f : ParentFile.SelectedOutputFormat);

    /// <summary>The artist stored for the stream's title: its own album fields where it has them, else the disc's.</summary>
    public string? Artist => ChapterMetadataManager.Shared.GetAlbumArtist(ParentFile, $"title_{Stream.TitleNumber}");

    /// <summary>What a read of the stream found (see FFmpegService.SketchAsync); null until the row's probe ran.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(FormattedBitrate), nameof(FormattedBitrateReadDuration), nameof(WaveformBarsData))]
    private AudioSketch? _sketch;

    // PCM's rate follows from its format; a coded stream's is measured over the read.
    private bool IsPcm => Stream.CodecName.StartsWith("pcm", StringComparison.OrdinalIgnoreCase);

    private long? BitRate => IsPcm
        ? double.TryParse(Stream.SampleRate, NumberStyles.Float, CultureInfo.InvariantCulture, out var hz)
          && int.TryParse(Stream.BitDepth, out var bits) ? (long)(hz * bits * Stream.Channels) : null
        : Sketch?.BitRate;

    public string FormattedBitrate => BitRate is > 0 and var bps ? $"{bps / 1000} kbps" : "";

    /// <summary>The span of the stream the bit rate was measured over.</summary>
    public string FormattedBitrateReadDuration => !IsPcm && Sketch is { } s ? $"over {MediaFormat.Duration(s.Seconds)}" : "";

    /// <summary>The read's level as path data: one centred vertical bar per span, 3 px apart, in a 66 × 30 box.</summary>
    public string WaveformBarsData
    {
        get
        {
            if (Sketch is not { } s) return "";
            var data = new StringBuilder();
            for (int i = 0; i < s.Bars.Count; i++)
            {
                // Silence still draws a dot, so the bars show where the read was.
                var half = Math.Max(0.5, s.Bars[i] * 14);
                data.Append(CultureInfo.InvariantCulture, $"M{1.5 + i * 3},{15 - half:0.##} V{15 + half:0.##} ");
            }
            return data.ToString().TrimEnd();
        }
    }

    public bool ShowsMonoBadge => ParentFile.MonoByStreamIndex.TryGetValue(StreamIndex, out var mono) && mono;

    public void NotifyFormatChanged() => OnPropertyChanged(nameof(SelectedFormatIndex));
    public void RefreshMonoBadge() => OnPropertyChanged(nameof(ShowsMonoBadge));
    internal void RefreshNames() => OnPropertyChanged(nameof(Artist));
}
