/*
 * Shows one audio CD track as a list row. Its selection lives in the parent MediaFile's
 * SelectedTracks set, keyed by track number, so the row keeps no selection state of its own. Its
 * title comes from the shared metadata store and falls back to the CD-Text title or "Track NN".
 * The parent calls RaiseIsSelectedChanged after it replaces the set, and RefreshNames after titles
 * change.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using LosslessExtract.Core.Services.Metadata;

namespace LosslessExtract.Core.Models;

/// <summary>Row of one audio CD track; selected by track number in MediaFile.SelectedTracks.</summary>
public partial class CDTrackDisplayItem : ObservableObject
{
    public CDTrackDisplayItem(MediaFile parentFile, CDTrack track)
    {
        ParentFile = parentFile;
        Track = track;
    }

    public MediaFile ParentFile { get; }
    public CDTrack Track { get; }

    [ObservableProperty]
    private bool _isPlaying;

    [ObservableProperty]
    private bool _isEnabled = true;

    public bool IsSelected
    {
        get => ParentFile.SelectedTracks.Contains(Track.TrackNumber);
        set
        {
            // Add returns false when the number is already present and Remove returns false when
            // it is absent, so a no-op change raises nothing. For example, ticking track 3 twice
            // notifies only once.
            if (value ? !ParentFile.SelectedTracks.Add(Track.TrackNumber) : !ParentFile.SelectedTracks.Remove(Track.TrackNumber)) return;
            OnPropertyChanged();
            ParentFile.NotifySelectionCountChanged();
        }
    }

    // CD titles are stored per disc ID; without one the CD-Text title is all there is.
    public string DisplayTitle => ChapterMetadataManager.Shared.DisplayTitleFor(ParentFile,
        ChapterMetadataManager.TrackKey(Track.TrackNumber), null, Track.DisplayTitle);

    /// <summary>
    /// A new object is built on each read, so the key and title always match the currently stored
    /// name.
    /// </summary>
    public ChapterEditInfo EditInfo => new()
    {
        EditKey = $"cd_{ParentFile.Id}_track_{Track.TrackNumber}",
        File = ParentFile,
        CurrentTitle = DisplayTitle
    };

    public void RaiseIsSelectedChanged() => OnPropertyChanged(nameof(IsSelected));

    internal void RefreshNames()
    {
        OnPropertyChanged(nameof(DisplayTitle));
        OnPropertyChanged(nameof(EditInfo));
    }
}
