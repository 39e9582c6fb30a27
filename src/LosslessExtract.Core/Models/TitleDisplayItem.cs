/*
 * Shows one DVD title as an expandable row, with its chapter rows and one row per audio stream.
 * The title's format picker is keyed to the first stream. Ticking the title cascades to every
 * chapter and then to every stream through TickTitleStreams. Format, badge and name changes are
 * likewise pushed down from here to the child rows.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using LosslessExtract.Core.Services;
using LosslessExtract.Core.Services.Shared;

namespace LosslessExtract.Core.Models;

/// <summary>Row of one DVD title: its chapters, and its audio streams beneath.</summary>
public partial class TitleDisplayItem : ObservableObject
{
    public TitleDisplayItem(MediaFile parentFile, int titleNumber, List<AudioStream> streams)
    {
        ParentFile = parentFile;
        TitleNumber = titleNumber;
        // The title needs at least one stream. An empty list throws here.
        FirstStream = streams[0];
        StreamItems = streams.Select(s => new TitleStreamDisplayItem(parentFile, s)).ToList();
        // A title missing from TitleChapters gets no chapter rows. Its tick then follows the first
        // stream alone.
        var chapters = parentFile.TitleChapters.TryGetValue(titleNumber, out var list) ? list : new List<ChapterInfo>();
        ChapterItems = chapters.Select(c => new ChapterDisplayItem(this, c)).ToList();
    }

    public MediaFile ParentFile { get; }
    public int TitleNumber { get; }
    public AudioStream FirstStream { get; }
    public List<TitleStreamDisplayItem> StreamItems { get; }
    public List<ChapterDisplayItem> ChapterItems { get; }

    /// <summary>The StreamFormats key of the title's format picker: its first stream.</summary>
    public int FormatKey => FirstStream.Index;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ChevronGlyph))]
    private bool _isExpanded;

    public string ChevronGlyph => MediaFormat.Chevron(IsExpanded);

    /// <summary>Ticking a title selects its chapters and its streams; unticking clears them.</summary>
    public bool IsSelected
    {
        // With chapters, the title shows ticked only when every chapter is ticked. One unticked
        // chapter clears it.
        get => ChapterItems.Count > 0
            ? ChapterItems.All(c => c.IsSelected)
            : ParentFile.SelectedStreamIndices.Contains(FirstStream.Index);
        set
        {
            // Chapters are set first, then the streams. TickTitleStreams then raises IsSelected
            // and the count once for the whole change.
            foreach (var chapter in ChapterItems) chapter.IsSelected = value;
            TickTitleStreams(value);
        }
    }

    public string DisplayTitle
    {
        get
        {
            // Chapter lengths of 60 s and 125.4 s sum to 185.4, which displays as "3:05". A sum of
            // 0 or less, such as with no chapters, falls back to the first stream's length.
            var duration = ChapterItems.Sum(c => c.Chapter.Duration.TotalSeconds);
            if (duration <= 0) duration = FirstStream.Duration ?? 0;
            return $"Title {TitleNumber} · {ChapterItems.Count} chapters · {MediaFormat.Duration(duration)}";
        }
    }

    public string Title => $"Title {TitleNumber}";
    /// <summary>
    /// This property tries the stream's length first and the chapter sum second, the reverse of
    /// DisplayTitle's order.
    /// </summary>
    public string FormattedDuration => MediaFormat.Duration(FirstStream.Duration ?? ChapterItems.Sum(c => c.Chapter.Duration.TotalSeconds));

    public bool HasMultipleFormats => StreamItems.Count > 1;
    public List<string> AvailableFormatNames => MediaFile.FormatNames(ParentFile.GetAvailableFormats(FirstStream));
    public int SelectedFormatIndex => MediaFile.IndexOfFormat(AvailableFormatNames,
        ParentFile.StreamFormats.TryGetValue(FormatKey, out var f) ? f : ParentFile.SelectedOutputFormat);

    public UpsampledDetector.Finding? UpsampledFinding => ParentFile.EffectiveUpsampledFinding(FirstStream);
    public bool ShowsUpsampledBadge => SettingsManager.Instance.ShowUpsampledBadge && UpsampledFinding?.IsUpsampled == true;
    public bool ShowsMonoBadge => ParentFile.MonoByStreamIndex.TryGetValue(FirstStream.Index, out var mono) && mono;

    /// <summary>Selects or clears the title's streams along with its chapters.</summary>
    public void TickTitleStreams(bool isChecked)
    {
        // Each stream row is set directly, without its own IsSelected setter. So each stream row
        // raises no change itself, and the file is told only once at the end.
        foreach (var item in StreamItems)
        {
            item.Stream.IsSelected = isChecked;
            if (isChecked) ParentFile.SelectedStreamIndices.Add(item.StreamIndex);
            else ParentFile.SelectedStreamIndices.Remove(item.StreamIndex);
        }
        RaiseIsSelectedChanged();
        ParentFile.NotifySelectionCountChanged();
    }

    public void NotifyFormatChanged()
    {
        OnPropertyChanged(nameof(SelectedFormatIndex));
        // The stream rows read the same StreamFormats map, so they are re-raised along with the
        // title.
        foreach (var item in StreamItems) item.NotifyFormatChanged();
    }

    /// <summary>
    /// Despite its name, this also re-raises the title's upsampled badge. The stream rows are only
    /// given their mono badge.
    /// </summary>
    public void RefreshMonoBadge()
    {
        OnPropertyChanged(nameof(ShowsMonoBadge));
        OnPropertyChanged(nameof(UpsampledFinding));
        OnPropertyChanged(nameof(ShowsUpsampledBadge));
        foreach (var item in StreamItems) item.RefreshMonoBadge();
    }

    internal void RaiseIsSelectedChanged() => OnPropertyChanged(nameof(IsSelected));

    /// <summary>
    /// The chapter rows refresh their names, and the stream rows refresh their artist.
    /// </summary>
    internal void RefreshNames()
    {
        foreach (var chapter in ChapterItems) chapter.RefreshNames();
        foreach (var item in StreamItems) item.RefreshNames();
    }
}
