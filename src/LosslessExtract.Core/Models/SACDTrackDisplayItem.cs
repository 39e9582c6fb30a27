/*
 * Shows one SACD track as a selectable row and keeps two records of its selection in step: the
 * stream's own IsSelected flag and the parent file's SelectedStreamIndices. Its title is looked up
 * in the shared chapter metadata by track number. RefreshNames re-raises the title once names
 * change.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using LosslessExtract.Core.Services.Metadata;

namespace LosslessExtract.Core.Models;

/// <summary>Row of one SACD track in its area's list.</summary>
public partial class SACDTrackDisplayItem : ObservableObject
{
    public SACDTrackDisplayItem(MediaFile parentFile, AudioStream stream)
    {
        ParentFile = parentFile;
        Stream = stream;
    }

    public MediaFile ParentFile { get; }
    public AudioStream Stream { get; }
    public string? Area => Stream.Area;
    /// <summary>
    /// This number builds both the metadata key and the edit key, so the two always name the same
    /// track. When TrackNumber is null it takes Stream.Index as it stands.
    /// </summary>
    private int TrackNumber => Stream.TrackNumber ?? Stream.Index;

    [ObservableProperty]
    private bool _isPlaying;

    [ObservableProperty]
    private bool _isEnabled = true;

    public bool IsSelected
    {
        get => Stream.IsSelected;
        set
        {
            // Returning here on no change keeps the set and the count notification from being
            // touched twice for one state.
            if (value == Stream.IsSelected) return;
            Stream.IsSelected = value;
            if (value) ParentFile.SelectedStreamIndices.Add(Stream.Index);
            else ParentFile.SelectedStreamIndices.Remove(Stream.Index);
            OnPropertyChanged();
            ParentFile.NotifySelectionCountChanged();
        }
    }

    /// <summary>
    /// The fallback pads to two digits, so track 3 gives "Track 03".
    /// </summary>
    public string Title => ChapterMetadataManager.Shared.DisplayTitleFor(ParentFile,
        ChapterMetadataManager.TrackKey(TrackNumber), Stream.Title, $"Track {TrackNumber:D2}");
    public string FormattedDuration => Stream.FormattedDuration;

    /// <summary>
    /// A new object is built on each read, so it always carries the current Title.
    /// </summary>
    public ChapterEditInfo EditInfo => new()
    {
        EditKey = $"sacd_{TrackNumber}",
        File = ParentFile,
        CurrentTitle = Title
    };

    public void RaiseIsSelectedChanged() => OnPropertyChanged(nameof(IsSelected));

    /// <summary>
    /// EditInfo is raised with Title because it copies Title into CurrentTitle.
    /// </summary>
    internal void RefreshNames()
    {
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(EditInfo));
    }
}
