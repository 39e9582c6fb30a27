/*
 * Shows one chapter listed under an MKV or Blu-ray audio stream. The selection set depends on the
 * parent's IsBDMV flag, read on each access. The key pairs the stream index with the chapter
 * number, so the same chapter under two streams is selected separately. For Blu-ray streams with a
 * title index, names are looked up by title index and chapter number. Otherwise they are looked up
 * by zero-based chapter position, falling back to the chapter's title, then "Chapter N".
 */
using CommunityToolkit.Mvvm.ComponentModel;
using LosslessExtract.Core.Services.Metadata;

namespace LosslessExtract.Core.Models;

/// <summary>
/// Row of one chapter under an MKV or Blu-ray stream. Its selection key is "streamIndex:chapterNumber"
/// in SelectedBdmvChapters (Blu-ray) or SelectedMkvChapters (MKV).
/// </summary>
public partial class MKVChapterDisplayItem : ObservableObject
{
    private readonly AudioStream _stream;

    public MKVChapterDisplayItem(MediaFile parentFile, AudioStream stream, ChapterInfo chapter)
    {
        ParentFile = parentFile;
        _stream = stream;
        Chapter = chapter;
    }

    public MediaFile ParentFile { get; }
    public ChapterInfo Chapter { get; }
    public int StreamIndex => _stream.Index;
    public int? TitleIndex => _stream.TitleIndex;
    /// <summary>
    /// Example: an unnumbered chapter at Index 0 is chapter 1. Under stream 2 its key is "2:1", and
    /// its MKV name key uses position 0.
    /// </summary>
    private int ChapterNumber => Chapter.ChapterNumber ?? Chapter.Index + 1;
    private string SelectionKey => $"{StreamIndex}:{ChapterNumber}";
    private HashSet<string> SelectionSet => ParentFile.IsBDMV ? ParentFile.SelectedBdmvChapters : ParentFile.SelectedMkvChapters;

    [ObservableProperty]
    private bool _isPlaying;

    [ObservableProperty]
    private bool _isEnabled = true;

    public bool IsSelected
    {
        get => SelectionSet.Contains(SelectionKey);
        set
        {
            // Add or Remove returning false means the set already had the wanted state, so no
            // notification is raised.
            if (value ? !SelectionSet.Add(SelectionKey) : !SelectionSet.Remove(SelectionKey)) return;
            OnPropertyChanged();
            ParentFile.NotifySelectionCountChanged();
        }
    }

    // Blu-ray titles are stored per title index and chapter number; MKV chapters per 0-based chapter.
    public string DisplayName => ChapterMetadataManager.Shared.DisplayTitleFor(ParentFile,
        ParentFile.IsBDMV && TitleIndex is int t
            ? ChapterMetadataManager.TitleChapterKey(t, ChapterNumber)
            : ChapterMetadataManager.ChapterKey(ChapterNumber - 1),
        Chapter.Title, $"Chapter {ChapterNumber}");

    /// <summary>
    /// The prefix follows IsBDMV, so a Blu-ray stream 2, chapter 1 edits "bdmv_2_1".
    /// </summary>
    public ChapterEditInfo EditInfo => new()
    {
        EditKey = $"{(ParentFile.IsBDMV ? "bdmv" : "mkv")}_{StreamIndex}_{ChapterNumber}",
        File = ParentFile,
        CurrentTitle = DisplayName
    };

    public string FormattedDuration => Chapter.FormattedDuration;

    /// <summary>
    /// The parent's NotifySelectionChanged calls this when a selection set is replaced, so bound
    /// views re-read IsSelected.
    /// </summary>
    public void RaiseIsSelectedChanged() => OnPropertyChanged(nameof(IsSelected));

    internal void RefreshNames()
    {
        OnPropertyChanged(nameof(DisplayName));
        OnPropertyChanged(nameof(EditInfo));
    }
}
