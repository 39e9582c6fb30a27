using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using LosslessExtract.Core.Services;
using LosslessExtract.Core.Services.Core;
using LosslessExtract.Core.Services.Extraction;

namespace LosslessExtract.Core.Models;

/// <summary>What the source's row shows beside its streams: icon, size, badges, the disc-menu, gapless and backup controls, and the SACD areas' true-peak readouts.</summary>
public partial class MediaFile
{
    /// <summary>The source's kind as its icon (one of Assets/FileIcons).</summary>
    public string FileIconPath => "ms-appx:///Assets/FileIcons/" + (IsSACD ? "sacd" : IsBDMV ? "bluray" : IsAudioTS || IsVideoTS ? "dvd" : IsAudioCD ? "cd" : "file") + ".png";

    public string FileFormatName => (IsSACD ? (IsDsdFolder ? "DSD files" : "SACD") : IsBDMV ? "Blu-ray (BDMV)" : IsAudioTS ? "DVD-Audio (AUDIO_TS)"
        : IsVideoTS ? "DVD-Video (VIDEO_TS)" : IsAudioCD ? "Audio CD" : FileExtension.TrimStart('.').ToUpperInvariant())
        + (FileExtension.Equals(".iso", StringComparison.OrdinalIgnoreCase) ? " image" : "");

    private long? _sourceBytes;

    /// <summary>Size of the source: its file, all files of its folder, or a CD's audio sectors (2,352 bytes each).</summary>
    public string FileSizeString
    {
        get
        {
            var bytes = IsAudioCD ? CdTracks.Sum(t => t.EndLBA - t.StartLBA + 1) * 2352 : _sourceBytes ??= SourceBytes(FilePath);
            return bytes <= 0 ? ""
                : bytes >= 1L << 30 ? (bytes / (double)(1L << 30)).ToString("0.0", CultureInfo.InvariantCulture) + " GB"
                : (bytes / (double)(1 << 20)).ToString("0.#", CultureInfo.InvariantCulture) + " MB";
        }
    }

    private static long SourceBytes(string path)
    {
        try
        {
            return File.Exists(path) ? new FileInfo(path).Length
                : Directory.Exists(path) ? new DirectoryInfo(path).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length) : 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return 0;
        }
    }

    /// <summary>The row's disc-menu button shows for a disc whose menu the player can open (a DVD's, not a Blu-ray's).</summary>
    public bool ShowsDiscMenuButton => HasDiscMenu && PlaybackService.HasOpenableDiscMenu(this);

    /// <summary>This source's menu is the one on the plate now.</summary>
    [ObservableProperty]
    private bool _isDiscMenuUp;

    /// <summary>
    /// Gapless can join parts of this source: a CD's tracks, an SACD area's tracks (a DSD folder's files stay apart),
    /// a DVD title's or a Blu-ray/MKV stream's chapters.
    /// </summary>
    public bool CanGapless => IsAudioCD ? CdTracks.Count > 1
        : IsSACD ? !IsDsdFolder && (SACDTrackDisplayItems2CH.Count > 1 || SACDTrackDisplayItems6CH.Count > 1)
        : TitleDisplayItems.Any(t => t.ChapterItems.Count > 1) || StreamDisplayItems.Any(s => s.ChapterItems.Count > 1);

    /// <summary>The view model's gapless choice (ExtractAsGapless), which covers every source.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsGapless))]
    private bool _gaplessChosen;

    /// <summary>This source's parts go out joined: gapless is chosen and the source has parts to join.</summary>
    public bool IsGapless => GaplessChosen && CanGapless;

    /// <summary>The disc's folders can be copied beside its audio (the backups DiscFolderBackup makes).</summary>
    public bool ShowsBackupButton => IsBDMV || IsAudioTS || IsVideoTS;

    public string MultichannelAreaLabel => FirstStream6CH is { } s ? $"Multichannel {s.FormattedChannelLayout}" : "Multichannel";

    public bool ShowsUpsampledBadge2CH => ShowsUpsampledBadgeFor(FirstStream2CH);
    public bool ShowsUpsampledBadge6CH => ShowsUpsampledBadgeFor(FirstStream6CH);

    private bool ShowsUpsampledBadgeFor(AudioStream? stream) =>
        stream != null && SettingsManager.Instance.ShowUpsampledBadge && EffectiveUpsampledFinding(stream)?.IsUpsampled == true;

    public SacdTruePeakReadout TruePeakReadout2CH { get; } = new("Stereo");
    public SacdTruePeakReadout TruePeakReadout6CH { get; } = new("Multichannel");

    /// <summary>Both areas show a readout, so each is labelled with its area.</summary>
    public bool HasTwoTruePeakReadouts => TruePeakReadout2CH.IsVisible && TruePeakReadout6CH.IsVisible;

    /// <summary>
    /// Measures the true peak of each SACD area, the two side by side. Start it on the UI thread once the streams
    /// are known: the readouts are bound.
    /// </summary>
    public async Task MeasureTruePeaksAsync(SACDExtractor sacd)
    {
        var both = Task.WhenAll(
            TruePeakReadout2CH.MeasureAsync(sacd, FilePath, SACDTrackDisplayItems2CH.Select(t => t.Stream).ToList()),
            TruePeakReadout6CH.MeasureAsync(sacd, FilePath, SACDTrackDisplayItems6CH.Select(t => t.Stream).ToList()));
        OnPropertyChanged(nameof(HasTwoTruePeakReadouts));
        await both;
        OnPropertyChanged(nameof(HasTwoTruePeakReadouts));
    }
}
