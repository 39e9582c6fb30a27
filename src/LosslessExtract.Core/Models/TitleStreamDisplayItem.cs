using CommunityToolkit.Mvvm.ComponentModel;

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

    public bool ShowsMonoBadge => ParentFile.MonoByStreamIndex.TryGetValue(StreamIndex, out var mono) && mono;

    public void NotifyFormatChanged() => OnPropertyChanged(nameof(SelectedFormatIndex));
    public void RefreshMonoBadge() => OnPropertyChanged(nameof(ShowsMonoBadge));
}
