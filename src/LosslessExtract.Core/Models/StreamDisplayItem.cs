/*
 * Shows one MKV or Blu-ray stream as an expandable row, with one chapter row per chapter.
 * Selection is read from the parent file's SelectedStreamIndices set. Ticking writes the set
 * first, mirrors the result onto the stream, then notifies the file. The row's format picker,
 * badges and name are all read live from the file and the settings. The owner calls
 * NotifyFormatChanged, RefreshBadges or RefreshNames to make the view re-read them.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using LosslessExtract.Core.Services;
using LosslessExtract.Core.Services.Shared;

namespace LosslessExtract.Core.Models;

/// <summary>Row of one MKV/Blu-ray stream, with its chapters beneath it.</summary>
public partial class StreamDisplayItem : ObservableObject
{
    public StreamDisplayItem(MediaFile parentFile, AudioStream stream, List<ChapterInfo> chapters)
    {
        ParentFile = parentFile;
        Stream = stream;
        // The chapter rows are built once from the given list. This row never rebuilds them.
        ChapterItems = chapters.Select(c => new MKVChapterDisplayItem(parentFile, stream, c)).ToList();
    }

    public MediaFile ParentFile { get; }
    public AudioStream Stream { get; }
    public int StreamIndex => Stream.Index;
    public List<MKVChapterDisplayItem> ChapterItems { get; }
    public bool HasChapters => ChapterItems.Count > 0;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ChevronGlyph))]
    private bool _isExpanded;

    public string ChevronGlyph => MediaFormat.Chevron(IsExpanded);

    public bool IsSelected
    {
        // The file's set decides the tick, not Stream.IsSelected. A row built after a selection
        // change therefore shows that change.
        get => ParentFile.SelectedStreamIndices.Contains(StreamIndex);
        set
        {
            if (value == IsSelected) return;
            if (value) ParentFile.SelectedStreamIndices.Add(StreamIndex);
            else ParentFile.SelectedStreamIndices.Remove(StreamIndex);
            Stream.IsSelected = value;
            OnPropertyChanged();
            // A group toggle rebuilds the rows before it sets this, so the rows now shown are told too.
            ParentFile.NotifySelectionChanged();
        }
    }

    public string DisplayName
    {
        get
        {
            // Index is zero-based, so the fallback for stream 0 is "Track 1".
            var name = !string.IsNullOrWhiteSpace(Stream.Title) ? Stream.Title! : $"Track {StreamIndex + 1}";
            // Empty parts are dropped. If all three are empty, the name is shown without brackets.
            var details = string.Join(" · ", new[] { Stream.DisplayCodecName, Stream.FormattedSampleRate, Stream.FormattedChannelLayout }
                .Where(s => !string.IsNullOrEmpty(s)));
            return details.Length > 0 ? $"{name} ({details})" : name;
        }
    }

    public List<string> AvailableFormatNames => MediaFile.FormatNames(ParentFile.GetAvailableFormats(Stream));

    /// <summary>
    /// A per-stream choice in StreamFormats wins. Without one, the file-wide SelectedOutputFormat
    /// is used.
    /// </summary>
    public int SelectedFormatIndex => MediaFile.IndexOfFormat(AvailableFormatNames,
        ParentFile.StreamFormats.TryGetValue(StreamIndex, out var f) ? f : ParentFile.SelectedOutputFormat);

    public string FormatPickerToolTip => $"Output format for {DisplayName}";

    public UpsampledDetector.Finding? UpsampledFinding => ParentFile.EffectiveUpsampledFinding(Stream);
    public bool ShowsUpsampledBadge => SettingsManager.Instance.ShowUpsampledBadge && UpsampledFinding?.IsUpsampled == true;
    /// <summary>
    /// A stream with no entry in MonoByStreamIndex shows no mono badge.
    /// </summary>
    public bool ShowsMonoBadge => ParentFile.MonoByStreamIndex.TryGetValue(StreamIndex, out var mono) && mono;

    public void NotifyFormatChanged() => OnPropertyChanged(nameof(SelectedFormatIndex));

    public void RaiseIsSelectedChanged() => OnPropertyChanged(nameof(IsSelected));

    /// <summary>Re-reads badges after a probe finished.</summary>
    public void RefreshBadges()
    {
        OnPropertyChanged(nameof(UpsampledFinding));
        OnPropertyChanged(nameof(ShowsUpsampledBadge));
        OnPropertyChanged(nameof(ShowsMonoBadge));
    }

    internal void RefreshNames()
    {
        // DisplayName reads the stream directly, so only the chapter rows need re-raising.
        foreach (var chapter in ChapterItems) chapter.RefreshNames();
    }
}
